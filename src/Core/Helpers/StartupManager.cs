using System.IO;

namespace mimeNo.Core.Helpers;

/// <summary>
/// Keeps the agent running: autostart at user logon, a desktop shortcut, crash auto-restart with a
/// crash-loop guard, and control over the enabled state of the scheduled logon task.
/// </summary>
public static class StartupManager
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "mimeNo";

    /// <summary>Crash-loop guard: never auto-relaunch more than this many times within RestartWindow.</summary>
    private const int MaxRestarts = 3;
    private static readonly TimeSpan RestartWindow = TimeSpan.FromMinutes(5);

    /// <summary>Name of the Task Scheduler logon task.</summary>
    private const string LogonTaskName = "daldaRel Agent";

    /// <summary>
    /// An empty string means the path is unknown, and every caller checks for it.
    /// </summary>
    private static string ExePath =>
        Environment.ProcessPath
        ?? System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName
        ?? string.Empty;

    /// <summary>Restart ring buffer (crash-loop guard), written under the agent data root.</summary>
    private static string RestartLogPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "daldaRel",
            "runtime",
            "restarts.log");

    /// <summary>
    /// Ensures this exe is registered in the current user's Run key to start automatically at logon.
    /// Safe to call on every startup. Logs but never throws on failure.
    /// </summary>
    public static void EnsureAutostart()
    {
        try
        {
            var exe = ExePath;
            // An unknown path would register an empty command, so nothing is written.
            if (string.IsNullOrEmpty(exe))
                return;

            // If the Run key does not exist, it is created. CreateSubKey returns a writable key.
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, writable: true)
                            ?? Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey);

            // Quote the path so paths with spaces (e.g. Program Files) launch correctly.
            var desired = $"\"{exe}\"";
            // A missing or non-string value reads as null, so it never matches and gets rewritten.
            var current = key?.GetValue(ValueName) as string;
            // The comparison is case-insensitive, as Windows paths are. Writing only on a mismatch
            // keeps repeat calls from rewriting the key or logging.
            if (key is not null && !string.Equals(current, desired, StringComparison.OrdinalIgnoreCase))
            {
                key.SetValue(ValueName, desired, Microsoft.Win32.RegistryValueKind.String);
                AgentLogger.Info($"Autostart registered: {desired}");
            }
        }
        catch (Exception ex)
        {
            AgentLogger.Warn($"Autostart register failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Creates a per-user desktop shortcut to the agent exe unless a public-desktop shortcut already
    /// exists (in which case a duplicate per-user shortcut is removed). An existing per-user shortcut
    /// that already points at this exe is left alone.
    /// </summary>
    public static void EnsureDesktopShortcut()
    {
        try
        {
            var exe = ExePath;
            if (string.IsNullOrEmpty(exe))
                return;

            // Prefer the all-users (public) desktop shortcut; fall back to the per-user desktop.
            var commonDesktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
            var publicShortcut = Path.Combine(commonDesktop, "daldaRel Agent.lnk");
            var userShortcut = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                "daldaRel Agent.lnk");

            if (File.Exists(publicShortcut))
            {
                // Failing to delete the per-user shortcut is ignored. The method still returns, so
                // no per-user shortcut is created while a public one exists.
                try
                {
                    if (File.Exists(userShortcut))
                    {
                        File.Delete(userShortcut);
                        AgentLogger.Info("Removed duplicate per-user desktop shortcut.");
                    }
                }
                catch { }
                return;
            }

            var exeDir = Path.GetDirectoryName(exe) ?? string.Empty;
            var iconPath = Path.Combine(exeDir, "Assets", "daldaRel.ico");
            // Index 0 selects the first icon. Without the bundled .ico, the exe's own embedded
            // icon is used.
            var iconLocation = File.Exists(iconPath) ? $"{iconPath},0" : $"{exe},0";

            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            // Without the WScript.Shell COM class, no shortcut is made and nothing is logged.
            if (shellType is null)
                return;

            dynamic shell = Activator.CreateInstance(shellType)!;
            // This loads an existing .lnk, or starts a blank one in memory. Nothing is written to
            // disk until Save.
            dynamic shortcut = shell.CreateShortcut(userShortcut);
            // A matching shortcut is kept as is, so its icon and working directory are not
            // refreshed.
            if (string.Equals((string)shortcut.TargetPath, exe, StringComparison.OrdinalIgnoreCase))
                return; // already points at this exe
            shortcut.TargetPath = exe;
            shortcut.WorkingDirectory = exeDir;
            shortcut.IconLocation = iconLocation;
            shortcut.Description = LogonTaskName;
            shortcut.Save();

            AgentLogger.Info($"Desktop shortcut created: {userShortcut}");
        }
        catch (Exception ex)
        {
            AgentLogger.Warn($"Desktop shortcut failed: {ex.Message}");
        }
    }

    /// <summary>Remove the autostart Run-key entry for this exe.</summary>
    public static void DisableAutostart()
    {
        try
        {
            // OpenSubKey returns null when the Run key is absent, and then there is nothing to
            // delete.
            using var key = Microsoft.Win32.Registry.CurrentUser
                .OpenSubKey(RunKey, writable: true);
            // A missing value is not an error, so repeated calls are harmless.
            key?.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch (Exception ex)
        {
            AgentLogger.Warn($"Autostart unregister failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Deliberate disable path: remove the autostart Run-key entry AND disable the logon task, so the
    /// agent no longer starts at logon by either route.
    /// </summary>
    public static void EnsureAutostartDisabled()
    {
        DisableAutostart();
        SetLogonTaskEnabled(false);
    }

    /// <summary>
    /// Toggles the logon task's enabled state via schtasks.
    /// </summary>
    public static TaskChange SetLogonTaskEnabled(bool enabled)
    {
        // Any failed query, including a timeout or a refused query, is reported as NotPresent, and
        // no change is attempted.
        if (!RunSchtasks($"/Query /TN \"{LogonTaskName}\"").ok)
            return TaskChange.NotPresent;

        var (ok, detail) = RunSchtasks($"/Change /TN \"{LogonTaskName}\" {(enabled ? "/ENABLE" : "/DISABLE")}");
        if (ok)
        {
            AgentLogger.Info($"Logon task '{LogonTaskName}' {(enabled ? "enabled" : "disabled")}.");
            return TaskChange.Changed;
        }

        // Usually "access denied" when the agent is not elevated.
        AgentLogger.Warn($"Could not {(enabled ? "enable" : "disable")} logon task '{LogonTaskName}' " +
                         $"(agent is probably not elevated): {detail}");
        // Failed covers any nonzero exit from /Change, not only access denied.
        return TaskChange.Failed;
    }

    private static (bool ok, string detail) RunSchtasks(string args)
    {
        try
        {
            using var sc = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName               = "schtasks.exe",
                Arguments              = args,
                UseShellExecute        = false,
                CreateNoWindow         = true,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
            });
            if (sc is null) return (false, "could not start schtasks.exe");
            var outTask = sc.StandardOutput.ReadToEndAsync();
            var errTask = sc.StandardError.ReadToEndAsync();
            // On timeout the child is killed and any kill error is ignored, because the process
            // may already have exited by then.
            if (!sc.WaitForExit(10000)) { try { sc.Kill(); } catch { } return (false, "schtasks timed out"); }
            if (!Task.WaitAll(new Task[] { outTask, errTask }, 10000)) return (false, "schtasks timed out");
            var output = outTask.Result;
            var err    = errTask.Result;
            // Stderr is preferred when it has text; otherwise stdout is used. Line breaks are
            // flattened so the detail fits on one log line.
            var detail = (err.Trim().Length > 0 ? err : output).Trim().Replace("\r\n", " ");
            return (sc.ExitCode == 0, detail);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Relaunch a fresh copy of this exe, then return — the caller should exit immediately after.
    /// Spawns <c>&lt;exe&gt; --wait-pid &lt;mypid&gt;</c>, which waits until this instance is gone and
    /// then starts the new instance, so the single-instance mutex is released. Guarded against crash-loops.
    /// </summary>
    public static bool RelaunchSelf()
    {
        try
        {
            // The check comes before the record, so a fourth attempt inside the window is refused.
            // For example, with restarts at 10:00, 10:02 and 10:04, a call at 10:04:30 is refused.
            // At 10:05:01 the 10:00 entry has aged out, and the relaunch is allowed.
            if (TooManyRecentRestarts())
            {
                AgentLogger.Error($"Crash-loop guard tripped — NOT relaunching the agent.", null);
                return false;
            }
            // The attempt is recorded before the path check and the launch, so attempts that then
            // fail still count toward the limit.
            RecordRestart();

            var exe = ExePath;
            if (string.IsNullOrEmpty(exe))
            {
                AgentLogger.Error("RelaunchSelf: own exe path unknown — cannot relaunch.", null);
                return false;
            }

            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = exe,
                Arguments = $"--wait-pid {Environment.ProcessId}",
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exe) ?? string.Empty,
            });
            AgentLogger.Info("Relaunch scheduled (the new instance starts once this one has exited).");
            return true;
        }
        catch (Exception ex)
        {
            AgentLogger.Error("RelaunchSelf failed", ex);
            return false;
        }
    }

    private static bool TooManyRecentRestarts()
    {
        try
        {
            var path = RestartLogPath;
            // If the file is missing or unreadable, the guard allows the relaunch.
            if (!File.Exists(path)) return false;
            var cutoff = DateTime.UtcNow - RestartWindow;
            // One ISO timestamp per line; count entries newer than the cutoff.
            var recent = File.ReadAllLines(path)
                .Select(l => DateTime.TryParse(l, null, System.Globalization.DateTimeStyles.RoundtripKind, out var t) ? t : DateTime.MinValue)
                .Count(t => t >= cutoff);
            return recent >= MaxRestarts;
        }
        catch { return false; }
    }

    private static void RecordRestart()
    {
        try
        {
            var path = RestartLogPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var cutoff = DateTime.UtcNow - RestartWindow;
            // Prune expired entries so the ring file never grows unbounded.
            var keep = (File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>())
                .Where(l => DateTime.TryParse(l, null, System.Globalization.DateTimeStyles.RoundtripKind, out var t) && t >= cutoff)
                .ToList();
            keep.Add(DateTime.UtcNow.ToString("O"));
            File.WriteAllLines(path, keep);
        }
        catch { }
    }

    /// <summary>Outcome of a logon-task toggle — lets the caller log WHY nothing happened.</summary>
    public enum TaskChange { NotPresent, Changed, Failed }
}
