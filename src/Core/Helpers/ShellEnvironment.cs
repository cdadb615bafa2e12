using System.Diagnostics;
using System.Runtime.InteropServices;

namespace mimeNo.Core.Helpers;

/// <summary>
/// With the agent as the shell nothing has started explorer, and WinUI's composition renders
/// badly without it. Before any window exists, explorer is started and given a bounded wait to
/// bring up its shell windows.
/// </summary>
public static class ShellEnvironment
{
    /// <summary>True when this run started explorer (shell-replacement mode).</summary>
    public static bool StartedExplorer { get; private set; }

    /// <summary>How long the wait for explorer's shell windows took, in ms.</summary>
    public static long WaitMs { get; private set; }

    public static void EnsureExplorerForComposition(TimeSpan maxWait)
    {
        if (ShellManager.IsExplorerRunning()) return;
        if (!ShellManager.StartExplorer()) return;
        StartedExplorer = true;

        // Ready once the taskbar window exists (explorer has set up the shell); bounded either way.
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed < maxWait && FindWindow("Shell_TrayWnd", null) == 0)
            Thread.Sleep(50);
        WaitMs = sw.ElapsedMilliseconds;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint FindWindow(string? className, string? windowName);
}
