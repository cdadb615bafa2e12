namespace mimeNo.Core.Helpers;

/// <summary>Fire-and-forget for tasks nobody awaits: a fault is logged instead of going unobserved.</summary>
public static class TaskExtensions
{
    public static void Forget(this Task task)
    {
        // Only a faulted task is logged; a cancelled or finished one needs nothing.
        task.ContinueWith(t => AgentLogger.Error("Fire-and-forget task failed", t.Exception?.GetBaseException()),
            CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
    }
}
