using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using WinRT;

namespace mimeNo;

public static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // Dash-commanded hang snapshot: hand off to the no-XAML console helper
        // and exit with its result.
        if (args.Length > 0 && string.Equals(args[0], "--hang-dump", StringComparison.Ordinal))
        {
            // Exits before COM wrappers and XAML start, so the helper runs without any UI.
            Environment.Exit(mimeNo.Core.Helpers.HangDump.RunHelper(args));
            return;
        }

        // Must run before Application.Start and any WinRT object creation.
        ComWrappersSupport.InitializeComWrappers();

        Microsoft.UI.Xaml.Application.Start((p) =>
        {
            // Route async continuations back onto the UI thread's dispatcher queue.
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            // App is created after the synchronization context is set, so its awaits resume on the
            // UI thread.
            new App();
        });
    }
}
