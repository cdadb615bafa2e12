using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace mimeNo.Core.Helpers;

/// <summary>
/// Shell replacement: the agent as the Windows shell (Winlogon "Shell") instead of explorer.exe.
/// The machine-wide value needs admin rights; an unelevated change is left as a flag and applied
/// on the next start that has the rights. A per-user (HKCU) Shell value overrides the machine one
/// and needs no rights, which is how an unelevated agent still gets the desktop back.
/// </summary>
public static class ShellManager
{
    private const string WinlogonKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
    private const string ExplorerShell = "explorer.exe";

    private static readonly object _lock = new();
    private static bool _altTabConfigured;
    private static nint _hotkeyHwnd;
    private static WndProc? _hotkeyWndProc;     // rooted for the life of the window

    private static string FlagDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "daldaRel");
    private static string EnableFlagPath => Path.Combine(FlagDir, "shell-enable.flag");
    private static string RestoreFlagPath => Path.Combine(FlagDir, "shell-restore.flag");

    static ShellManager()
    {
        // A change an unelevated run could not make is made now, if this run has the rights.
        try
        {
            bool enable = File.Exists(EnableFlagPath);
            if (!enable && !File.Exists(RestoreFlagPath)) return;
            if (TrySetShellDirect(enable))
                AgentLogger.Info($"Shell: pending {(enable ? "enable" : "restore")} request applied.");
        }
        catch (Exception ex) { AgentLogger.Debug("Shell: pending flag not applied: " + ex.Message); }
    }

    /// <summary>True when the shell this account logs on to is not explorer.</summary>
    public static bool IsCustomShell
    {
        get
        {
            try
            {
                var shell = ReadShell(Registry.CurrentUser);
                if (string.IsNullOrWhiteSpace(shell)) shell = ReadShell(Registry.LocalMachine);
                return !string.IsNullOrWhiteSpace(shell) && !IsExplorer(shell);
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// Sets the machine-wide shell: the agent (<paramref name="enable"/>) or explorer. False when
    /// the agent lacks the rights. A per-user override would mask the machine value, so it is removed.
    /// </summary>
    public static bool TrySetShellDirect(bool enable)
    {
        var exe = Environment.ProcessPath;
        if (enable && string.IsNullOrEmpty(exe)) return false;
        try
        {
            using (var key = Registry.LocalMachine.OpenSubKey(WinlogonKey, writable: true))
            {
                if (key == null) return false;
                key.SetValue("Shell", enable ? "\"" + exe + "\"" : ExplorerShell, RegistryValueKind.String);
            }
            using (var user = Registry.CurrentUser.OpenSubKey(WinlogonKey, writable: true))
                user?.DeleteValue("Shell", throwOnMissingValue: false);
            DeleteFlags();
            AgentLogger.Info(enable ? "Shell: agent set as the Windows shell." : "Shell: explorer restored as the Windows shell.");
            return true;
        }
        catch (Exception ex)
        {
            AgentLogger.Warn($"Shell: cannot {(enable ? "set the agent as" : "restore explorer as")} the shell directly ({ex.Message}).");
            return false;
        }
    }

    /// <summary>Asks for the agent shell on the next start that has admin rights.</summary>
    public static void WriteEnableFlag() => WriteFlag(EnableFlagPath, RestoreFlagPath);

    /// <summary>Asks for explorer back on the next start that has admin rights.</summary>
    public static void WriteRestoreFlag() => WriteFlag(RestoreFlagPath, EnableFlagPath);

    /// <summary>
    /// Without admin rights: points this account's own shell at explorer (the per-user value wins
    /// over the machine one) and restarts the PC into the desktop. False when either step failed.
    /// </summary>
    public static bool RequestDesktopRestart()
    {
        try
        {
            using (var user = Registry.CurrentUser.CreateSubKey(WinlogonKey, writable: true))
                user.SetValue("Shell", ExplorerShell, RegistryValueKind.String);
            WriteRestoreFlag();
            using var proc = Process.Start(new ProcessStartInfo
            {
                FileName = "shutdown.exe",
                Arguments = "/r /t 3 /c \"daldaRel: returning to Windows desktop\"",
                UseShellExecute = false,
                CreateNoWindow = true
            });
            if (proc == null) return false;
            AgentLogger.Info("Shell: per-user explorer shell set — restarting into the desktop.");
            return true;
        }
        catch (Exception ex)
        {
            AgentLogger.Warn("Shell: desktop restart failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>Starts explorer when it is not running in this session.</summary>
    public static void EnsureExplorer()
    {
        if (IsExplorerRunning()) return;
        if (StartExplorer()) AgentLogger.Info("Shell: explorer started.");
    }

    /// <summary>
    /// With the agent as the shell, Alt+Tab / Alt+Shift+Tab / Win+Tab / Win+D are taken as hotkeys
    /// of the agent for the whole session, so they do nothing whichever window is in front (the
    /// kiosk keyboard hook sees keys before hotkeys, so its own switcher still works). Once per run.
    /// </summary>
    public static void ConfigureAltTabForShell()
    {
        lock (_lock)
        {
            if (_altTabConfigured) return;
            _altTabConfigured = true;
            if (!IsCustomShell) return;
            try
            {
                _hotkeyWndProc = (h, m, w, l) => m == WM_HOTKEY ? 0 : DefWindowProc(h, m, w, l);
                var wc = new WNDCLASS
                {
                    lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_hotkeyWndProc),
                    hInstance = GetModuleHandle(null),
                    lpszClassName = "daldaRelShellKeysWnd"
                };
                RegisterClass(ref wc);
                _hotkeyHwnd = CreateWindowEx(0, wc.lpszClassName, "", 0, 0, 0, 0, 0, HWND_MESSAGE, 0, wc.hInstance, 0);
                if (_hotkeyHwnd == 0)
                {
                    AgentLogger.Warn($"Shell: hotkey window not created (Win32 {Marshal.GetLastWin32Error()}).");
                    return;
                }
                var denied = new (uint mods, uint vk, string name)[]
                {
                    (MOD_ALT, VK_TAB, "Alt+Tab"), (MOD_ALT | MOD_SHIFT, VK_TAB, "Alt+Shift+Tab"),
                    (MOD_WIN, VK_TAB, "Win+Tab"), (MOD_WIN, 'D', "Win+D"),
                };
                for (int i = 0; i < denied.Length; i++)
                {
                    if (!RegisterHotKey(_hotkeyHwnd, 0xB100 + i, denied[i].mods, denied[i].vk))
                        AgentLogger.Debug($"Shell: {denied[i].name} not taken (Win32 {Marshal.GetLastWin32Error()}).");
                }
                AgentLogger.Info("Shell: window-switching keys denied for the shell session.");
            }
            catch (Exception ex) { AgentLogger.Warn("Shell: ConfigureAltTabForShell failed: " + ex.Message); }
        }
    }

    internal static bool IsExplorerRunning()
    {
        var session = Process.GetCurrentProcess().SessionId;
        foreach (var p in Process.GetProcessesByName("explorer"))
        {
            using (p)
            {
                try { if (p.SessionId == session) return true; }
                catch { }
            }
        }
        return false;
    }

    internal static bool StartExplorer()
    {
        try
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), ExplorerShell);
            using var p = Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = false });
            return p != null;
        }
        catch (Exception ex)
        {
            AgentLogger.Warn("Shell: explorer could not be started: " + ex.Message);
            return false;
        }
    }

    private static string? ReadShell(RegistryKey hive)
    {
        using var key = hive.OpenSubKey(WinlogonKey);
        return key?.GetValue("Shell") as string;
    }

    /// <summary>"explorer.exe", "C:\Windows\explorer.exe" or "explorer" — with or without quotes.</summary>
    private static bool IsExplorer(string shell)
    {
        var cmd = shell.Trim();
        string program;
        if (cmd.StartsWith('"'))
        {
            var end = cmd.IndexOf('"', 1);
            program = end > 0 ? cmd[1..end] : cmd.Trim('"');
        }
        else
        {
            // Unquoted "C:\Program Files\..." has spaces; the value is taken to be one path when
            // it ends in .exe, else up to the first space.
            program = cmd.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !cmd.Contains(' ')
                ? cmd : cmd[..cmd.IndexOf(' ')];
        }
        var name = Path.GetFileName(program);
        return name.Equals(ExplorerShell, StringComparison.OrdinalIgnoreCase)
               || name.Equals("explorer", StringComparison.OrdinalIgnoreCase);
    }

    private static void WriteFlag(string path, string opposite)
    {
        try
        {
            Directory.CreateDirectory(FlagDir);
            if (File.Exists(opposite)) File.Delete(opposite);
            File.WriteAllText(path, DateTime.UtcNow.ToString("O"));
            AgentLogger.Info($"Shell: {Path.GetFileName(path)} written — applied on the next start with admin rights.");
        }
        catch (Exception ex) { AgentLogger.Warn("Shell: flag not written: " + ex.Message); }
    }

    private static void DeleteFlags()
    {
        try
        {
            if (File.Exists(EnableFlagPath)) File.Delete(EnableFlagPath);
            if (File.Exists(RestoreFlagPath)) File.Delete(RestoreFlagPath);
        }
        catch { }
    }

    // ── Win32 ───────────────────────────────────────────────────────

    private const uint WM_HOTKEY = 0x0312;
    private const uint MOD_ALT = 0x1, MOD_SHIFT = 0x4, MOD_WIN = 0x8;
    private const uint VK_TAB = 0x09;
    private static readonly nint HWND_MESSAGE = -3;

    private delegate nint WndProc(nint hWnd, uint msg, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASS
    {
        public uint style; public nint lpfnWndProc; public int cbClsExtra;
        public int cbWndExtra; public nint hInstance; public nint hIcon;
        public nint hCursor; public nint hbrBackground;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpszMenuName;
        [MarshalAs(UnmanagedType.LPWStr)] public string lpszClassName;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ushort RegisterClass(ref WNDCLASS lpWndClass);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowEx(uint exStyle, string className, string windowName,
        uint style, int x, int y, int w, int h, nint parent, nint menu, nint hInstance, nint param);
    [DllImport("user32.dll")]
    private static extern nint DefWindowProc(nint hWnd, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? lpModuleName);
}
