using System.Collections.Concurrent;

namespace mimeNo.Core.Services;

public sealed record CommandResult(bool Success, string Status, string? Error = null);

public sealed class CommandExecution
{
    /// <summary>
    /// Lazy with ExecutionAndPublication ensures that, even if GetOrAdd races and builds two
    /// wrappers, only the published one starts the handler. Concurrent callers then share its task.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<CommandResult>>> _runs = new();

    public Task<CommandResult> RunAsync(string? commandId, string command, Func<Task> run, string status = "completed")
    {
        // Without a stable identity, retain the direct local behavior.
        if (string.IsNullOrWhiteSpace(commandId)) return ExecuteAsync(run, status);

        // Bounds the registry: once it holds 256 entries, completed runs are discarded.
        if (_runs.Count >= 256)
            foreach (var (key, entry) in _runs)
                if (entry.IsValueCreated && entry.Value.IsCompleted)
                    _runs.TryRemove(key, out _);

        // Keyed by command and id: either return the in-flight/successful run
        // or atomically start the handler. Failures are removed so a retry can succeed.
        var cacheKey = command + ":" + commandId;
        return _runs.GetOrAdd(cacheKey, _ => new Lazy<Task<CommandResult>>(
                async () =>
                {
                    var result = await ExecuteAsync(run, status);
                    // Removal happens only after completion. Callers already holding this task
                    // still see the failure, while later calls with the same id run afresh.
                    if (!result.Success) _runs.TryRemove(cacheKey, out var _);
                    return result;
                }, LazyThreadSafetyMode.ExecutionAndPublication))
            .Value;
    }

    private static async Task<CommandResult> ExecuteAsync(Func<Task> run, string status)
    {
        try
        {
            await run();
            return new CommandResult(true, status);
        }
        catch (Exception ex)
        {
            return new CommandResult(false, "failed", ex.Message);
        }
    }

    /// <summary>
    /// Handlers run one after another, and the first exception stops the rest. Having no subscriber
    /// is an error, not a silent success.
    /// </summary>
    public static async Task InvokeAsync<T>(Func<T, Task>? handlers, T payload)
    {
        if (handlers is null) throw new InvalidOperationException("command_handler_unavailable");
        // Await every subscribed handler in turn.
        foreach (Delegate handler in handlers.GetInvocationList())
            await ((Func<T, Task>)handler)(payload);
    }
}
