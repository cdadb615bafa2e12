using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace mimeNo.Core.Helpers;

/// <summary>
/// Hides the Windows taskbar for the kiosk and brings it back. Hiding also starts the exit guard:
/// a small hidden PowerShell process that outlives the agent and, once the agent is gone, gives
/// the desktop back (explorer started, taskbar shown) — after a crash or kill that no relaunched
/// agent took over from, or after any exit once <see cref="ArmExitGuard"/> was called. An exit
/// marked with <see cref="MarkCleanExit"/> is left alone unless the guard was armed.
/// </summary>
public sealed class ShellTaskbarController
{
    private const int SW_HIDE = 0, SW_SHOW = 5;

    private readonly object _lock = new();
    private bool _guardStarted;

    private static string RuntimeDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "daldaRel", "runtime");
    private static string CleanMarker => Path.Combine(RuntimeDir, $"exit-clean.{Environment.ProcessId}");
    private static string ArmedMarker => Path.Combine(RuntimeDir, $"exit-guard-armed.{Environment.ProcessId}");

    public void Hide()
    {
        SetTaskbarsVisible(false);
        StartExitGuard();
    }

    public void Show() => SetTaskbarsVisible(true);

    /// <summary>The guard restores the desktop when the agent exits, however it exits.</summary>
    public void ArmExitGuard()
    {
        try
        {
            Directory.CreateDirectory(RuntimeDir);
            File.WriteAllText(ArmedMarker, DateTime.UtcNow.ToString("O"));
        }
        catch (Exception ex) { AgentLogger.Warn("Exit guard: arm marker not written: " + ex.Message); }
        StartExitGuard();
        AgentLogger.Info("Exit guard armed — the desktop is restored when the agent exits.");
    }

    /// <summary>This exit is intentional: the agent has handled the shell itself.</summary>
    public static void MarkCleanExit()
    {
        try
        {
            Directory.CreateDirectory(RuntimeDir);
            File.WriteAllText(CleanMarker, DateTime.UtcNow.ToString("O"));
        }
        catch (Exception ex) { AgentLogger.Debug("Exit guard: clean-exit marker not written: " + ex.Message); }
    }

    private static void SetTaskbarsVisible(bool visible)
    {
        var count = 0;
        // The primary taskbar plus one secondary taskbar per extra monitor.
        EnumWindows((hwnd, _) =>
        {
            var cls = new System.Text.StringBuilder(64);
            GetClassName(hwnd, cls, cls.Capacity);
            var name = cls.ToString();
            if (name == "Shell_TrayWnd" || name == "Shell_SecondaryTrayWnd")
            {
                ShowWindow(hwnd, visible ? SW_SHOW : SW_HIDE);
                count++;
            }
            return true;
        }, 0);
        AgentLogger.Info($"Taskbar {(visible ? "shown" : "hidden")} ({count} window(s)).");
    }

    private void StartExitGuard()
    {
        lock (_lock)
        {
            if (_guardStarted) return;
            try
            {
                Directory.CreateDirectory(RuntimeDir);
                var scriptPath = Path.Combine(RuntimeDir, "exit-guard.ps1");
                File.WriteAllText(scriptPath, GuardScript);
                var psi = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                foreach (var a in new[]
                {
                    "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-WindowStyle", "Hidden",
                    "-File", scriptPath,
                    "-AgentPid", Environment.ProcessId.ToString(),
                    "-Session", Process.GetCurrentProcess().SessionId.ToString(),
                    "-AgentName", Process.GetCurrentProcess().ProcessName,
                    "-CleanMarker", CleanMarker,
                    "-ArmedMarker", ArmedMarker,
                })
                    psi.ArgumentList.Add(a);
                using var guard = Process.Start(psi);
                _guardStarted = guard != null;
                if (_guardStarted) AgentLogger.Info($"Exit guard started (pid {guard!.Id}).");
            }
            catch (Exception ex) { AgentLogger.Warn("Exit guard not started: " + ex.Message); }
        }
    }

    /// <summary>
    /// Waits for the agent, then decides: a clean, unarmed exit needs nothing; after a crash a
    /// relaunched agent owns the taskbar again; otherwise explorer is started, or its taskbars shown.
    /// </summary>
    private const string GuardScript = """
        param([int]$AgentPid, [int]$Session, [string]$AgentName, [string]$CleanMarker, [string]$ArmedMarker)
        $ErrorActionPreference = 'SilentlyContinue'
        Wait-Process -Id $AgentPid
        $clean = Test-Path -LiteralPath $CleanMarker
        $armed = Test-Path -LiteralPath $ArmedMarker
        Remove-Item -LiteralPath $CleanMarker, $ArmedMarker
        if ($clean -and -not $armed) { exit }
        if (-not $armed) {
            Start-Sleep -Seconds 10
            if (Get-Process -Name $AgentName | Where-Object { $_.SessionId -eq $Session }) { exit }
        }
        if (-not (Get-Process -Name explorer | Where-Object { $_.SessionId -eq $Session })) {
            Start-Process explorer.exe
            exit
        }
        Add-Type -Namespace ExitGuard -Name User32 -MemberDefinition @'
        [DllImport("user32.dll")] public static extern System.IntPtr FindWindowEx(System.IntPtr parent, System.IntPtr after, string cls, string title);
        [DllImport("user32.dll")] public static extern bool ShowWindow(System.IntPtr hwnd, int cmd);
        '@
        foreach ($cls in 'Shell_TrayWnd', 'Shell_SecondaryTrayWnd') {
            $h = [System.IntPtr]::Zero
            while (($h = [ExitGuard.User32]::FindWindowEx([System.IntPtr]::Zero, $h, $cls, $null)) -ne [System.IntPtr]::Zero) {
                [void][ExitGuard.User32]::ShowWindow($h, 5)
            }
        }
        """;

    private delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hWnd, System.Text.StringBuilder className, int maxCount);
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);
}
