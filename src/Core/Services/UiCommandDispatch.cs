namespace mimeNo.Core.Services
{
    /// <summary>
    /// Runs a socket-driven work item on the UI thread and AWAITS its
    /// completion, without ever blocking a thread.
    ///
    /// Contract:
    ///  - The returned Task completes when the dispatched action has finished.
    ///  - `enqueue` (production: the window's DispatcherQueue) returning false —
    ///    no UI window/dispatcher — also returns promptly. Same for an action
    ///    that throws, or a `timeout` expiry (default 15s): the caller is never
    ///    wedged.
    ///
    /// Pure .NET, no WinUI inside.
    /// </summary>
    public static class UiCommandDispatch
    {
        public static Task RunAsync(
            Func<Action, bool> enqueue,
            Action action,
            TimeSpan? timeout = null)
            => RunAsync(
                enqueue,
                () => { action(); return Task.CompletedTask; },
                timeout);

        /// <summary>
        /// Waits, without blocking the UI thread, until isComplete reports true, polling every
        /// 50 ms. The wait gives up quietly after maxWait (default 5 s, inside RunAsync's 15 s
        /// deadline): the action has already run, this only lets its navigation settle.
        /// </summary>
        public static async Task WaitForAsync(Func<bool> isComplete, TimeSpan? maxWait = null)
        {
            var until = DateTime.UtcNow + (maxWait ?? TimeSpan.FromSeconds(5));
            while (!isComplete() && DateTime.UtcNow < until)
                await Task.Delay(50);
        }

        /// <summary>
        /// Async-action overload: the action returns a Task and may await inside;
        /// the returned Task holds until that Task finished, faulted, the
        /// dispatcher was unavailable, or the timeout expired.
        /// </summary>
        public static async Task RunAsync(
            Func<Action, bool> enqueue,
            Func<Task> action,
            TimeSpan? timeout = null)
        {
            // Continuations run asynchronously, so the awaiting caller does not resume inline on
            // the UI thread inside TrySetResult.
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using var deadline = new CancellationTokenSource(timeout ?? TimeSpan.FromSeconds(15));
            // On timeout the caller gets a TimeoutException, but an action already running on the
            // UI thread is not cancelled and carries on.
            using var reg = deadline.Token.Register(
                () => done.TrySetException(new TimeoutException("ui_command_timeout")));

            // async void is used because the dispatcher takes an Action. Every exception is caught
            // inside, so none reach the dispatcher.
            async void Run()
            {
                // When the deadline passed before the queue reached this item, the action is
                // skipped entirely.
                if (done.Task.IsCompleted) return;
                // TrySet calls ignore a completion that arrives after the timeout already faulted
                // the task.
                try { await action(); done.TrySetResult(true); }
                catch (Exception ex) { done.TrySetException(ex); }
            }

            // Enqueue returning false faults the task at once with InvalidOperationException.
            if (!enqueue(Run)) done.TrySetException(new InvalidOperationException("ui_dispatch_unavailable"));

            // Awaiting rethrows the timeout, dispatch failure or action exception to the caller.
            await done.Task;
        }
    }
}
