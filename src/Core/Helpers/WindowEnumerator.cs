using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace mimeNo.Core.Helpers;

/// <summary>One window the Alt-Tab switcher offers: its handle, owning process and title.</summary>
public sealed record SwitchWindow(IntPtr Hwnd, int Pid, string Title);

/// <summary>
/// Top-level window enumeration for the agent's own Alt-Tab switcher and the lock-face
/// sweep: which windows a user can switch to, switching to one, and minimising every window
/// of a set of processes.
/// </summary>
public static class WindowEnumerator
{
    private const int GWL_EXSTYLE = -20;
    private const long WS_EX_TOOLWINDOW = 0x00000080L;
    private const long WS_EX_APPWINDOW = 0x00040000L;
    private const long WS_EX_NOACTIVATE = 0x08000000L;
    private const uint GW_OWNER = 4;
    private const int DWMWA_CLOAKED = 14;
    private const int SW_MINIMIZE = 6;

    /// <summary>Shell surfaces that are visible top-level windows but never switch targets.</summary>
    private static readonly HashSet<string> ShellClasses = new(StringComparer.Ordinal)
    {
        "Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd",
    };

    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextLength(IntPtr hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr hWnd, StringBuilder className, int maxCount);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(IntPtr hwnd, int attr, out int value, int size);

    /// <summary>The agent's main (kiosk) window; never offered as a switch target.</summary>
    public static IntPtr AgentWindow { get; set; }

    /// <summary>
    /// The switch rule: a visible, uncloaked window with a title that sits on the taskbar —
    /// unowned and not a tool window, or one that asks for a taskbar button (WS_EX_APPWINDOW) —
    /// takes activation, is not a shell surface and belongs to another process.
    /// </summary>
    public static bool IsSwitchable(bool visible, bool cloaked, bool owned, long exStyle,
                                    string title, string className, bool ownProcess)
    {
        if (!visible || cloaked || ownProcess) return false;
        if (string.IsNullOrWhiteSpace(title)) return false;
        if (ShellClasses.Contains(className)) return false;
        if ((exStyle & WS_EX_NOACTIVATE) != 0) return false;
        bool appWindow = (exStyle & WS_EX_APPWINDOW) != 0;
        if (appWindow) return true;
        return !owned && (exStyle & WS_EX_TOOLWINDOW) == 0;
    }

    /// <summary>Switchable windows in Z-order, topmost first (the Alt-Tab order).</summary>
    public static List<SwitchWindow> ListSwitchable()
    {
        var result = new List<SwitchWindow>();
        int self = Environment.ProcessId;
        EnumWindows((hwnd, _) =>
        {
            if (hwnd == AgentWindow) return true;
            GetWindowThreadProcessId(hwnd, out uint pid);
            bool visible = IsWindowVisible(hwnd);
            // The cheap checks run first; title, class and DWM reads only for visible windows.
            if (!visible) return true;
            string title = ReadTitle(hwnd);
            string cls = ReadClass(hwnd);
            bool cloaked = DwmGetWindowAttribute(hwnd, DWMWA_CLOAKED, out int c, sizeof(int)) == 0 && c != 0;
            bool owned = GetWindow(hwnd, GW_OWNER) != IntPtr.Zero;
            long ex = GetWindowLongPtr(hwnd, GWL_EXSTYLE).ToInt64();
            if (IsSwitchable(visible, cloaked, owned, ex, title, cls, pid == (uint)self))
                result.Add(new SwitchWindow(hwnd, (int)pid, title));
            return true;
        }, IntPtr.Zero);
        return result;
    }

    /// <summary>
    /// Restores the target if minimised and forces it to the foreground. When that fails, the
    /// window that was in front when the switcher opened (<paramref name="fallback"/>, zero for
    /// none) is brought back, so the player is not left without a focused window.
    /// </summary>
    public static void SwitchTo(IntPtr target, IntPtr fallback)
    {
        try
        {
            if (!IsWindow(target))
            {
                AgentLogger.Debug("Switcher: target window is gone.");
                if (fallback != IntPtr.Zero && IsWindow(fallback)) WinApiHelper.ForceForeground(fallback);
                return;
            }
            // ForceForeground restores a minimised target first.
            if (WinApiHelper.ForceForeground(target)) return;
            AgentLogger.Debug("Switcher: foreground switch refused by Windows.");
            if (fallback != IntPtr.Zero && fallback != target && IsWindow(fallback))
                WinApiHelper.ForceForeground(fallback);
        }
        catch (Exception ex) { AgentLogger.Warn("Switcher: switch failed: " + ex.Message); }
    }

    /// <summary>
    /// Minimises every visible, not yet minimised top-level window of the given processes and
    /// returns how many were minimised. ShowWindowAsync never blocks on a hung game thread.
    /// </summary>
    public static int MinimizeWindowsOf(IEnumerable<int> pids)
    {
        var set = new HashSet<int>(pids);
        int count = 0;
        EnumWindows((hwnd, _) =>
        {
            GetWindowThreadProcessId(hwnd, out uint pid);
            if (set.Contains((int)pid) && IsWindowVisible(hwnd) && !IsIconic(hwnd)
                && ShowWindowAsync(hwnd, SW_MINIMIZE))
                count++;
            return true;
        }, IntPtr.Zero);
        return count;
    }

    private static string ReadTitle(IntPtr hwnd)
    {
        int len = GetWindowTextLength(hwnd);
        if (len <= 0) return string.Empty;
        var sb = new StringBuilder(len + 1);
        GetWindowText(hwnd, sb, sb.Capacity);
        return sb.ToString();
    }

    private static string ReadClass(IntPtr hwnd)
    {
        var sb = new StringBuilder(256);
        return GetClassName(hwnd, sb, sb.Capacity) > 0 ? sb.ToString() : string.Empty;
    }
}
