using System.Collections.Generic;
using System.Diagnostics;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;

namespace mimeNo.Core.Services;

/// <summary>
/// Application controller — manages app rules (whitelist/blacklist) and process lifecycle.
/// </summary>
public sealed class AppController : IDisposable
{
    // Swapped atomically: rule updates write, the enforce timer reads.
    private volatile HashSet<string> _blocked = new(StringComparer.OrdinalIgnoreCase);

    private Timer? _timer;
    private int _enforcing; // guards against overlapping sweeps if one runs long

    // Raised when an admin-blocked app had to be killed.
    public event Action<string>? AppTerminated;

    /// <summary>
    /// Update the app rules (from sync response). Builds a new block-set and
    /// swaps it in atomically for the enforcement timer.
    /// </summary>
    public void UpdateRules(List<AppRule> rules)
    {
        // A null rule list clears all blocks.
        var list = rules ?? new List<AppRule>();
        // A fresh set is built and published with a single reference write. It is never mutated
        // afterwards, so the timer reads it without a lock. Replace strips ".exe" anywhere in the
        // name, case-insensitively, to match Process.ProcessName, which has no extension.
        _blocked = list
            .Where(r => r.Type == RuleType.Block && !string.IsNullOrWhiteSpace(r.ProcessName))
            .Select(r => r.ProcessName.Replace(".exe", "", StringComparison.OrdinalIgnoreCase))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The count includes non-block rules.
        AgentLogger.Info($"App rules updated: {list.Count} rules.");
    }

    /// <summary>
    /// Start monitoring for blocked applications.
    /// </summary>
    public void Start(int intervalSeconds)
    {
        // The first sweep runs one interval after Start, not immediately.
        _timer = new Timer(EnforceRules, null,
            TimeSpan.FromSeconds(intervalSeconds),
            TimeSpan.FromSeconds(intervalSeconds));
        AgentLogger.Info("AppController started.");
    }

    /// <summary>
    /// Launch an application by executing it.
    /// </summary>
    public bool LaunchApp(string executablePath, string? arguments = null)
    {
        try
        {
            var psi = new ProcessStartInfo(executablePath)
            {
                Arguments = arguments ?? string.Empty,
                UseShellExecute = true
            };
            Process.Start(psi);
            AgentLogger.Info("Launched: " + executablePath);
            return true;
        }
        catch (Exception ex)
        {
            AgentLogger.Error("Failed to launch " + executablePath, ex);
            return false;
        }
    }

    /// <summary>
    /// Terminate a running process by name, with the critical-process safeguard.
    /// </summary>
    public bool TerminateApp(string processName)
    {
        var name = processName.Replace(".exe", "", StringComparison.OrdinalIgnoreCase);

        // Critical-process safeguard (shell, compositor, our own agent
        // processes) — never kill these.
        if (ProcessGuard.IsCritical(name))
        {
            AgentLogger.Warn("Refusing to terminate critical/shell process: " + processName);
            return false;
        }

        try
        {
            var processes = Process.GetProcessesByName(name);
            try
            {
                foreach (var p in processes)
                {
                    // If one Kill throws, the remaining matches are skipped and the method returns
                    // false. The finally block still disposes every handle.
                    p.Kill(entireProcessTree: true);
                    AgentLogger.Info($"Terminated: {processName} (PID {p.Id})");
                }
                // Returns true only when at least one process matched. Nothing running means
                // false.
                return processes.Length > 0;
            }
            finally
            {
                foreach (var p in processes) p.Dispose();
            }
        }
        catch (Exception ex)
        {
            AgentLogger.Error("Failed to terminate " + processName, ex);
            return false;
        }
    }

    private void EnforceRules(object? state)
    {
        var rules = _blocked; // atomic reference read — no lock needed
        // The empty check runs before the flag, so an idle sweep never toggles it.
        if (rules.Count == 0) return;
        // Skip this sweep if the previous one is still enumerating.
        if (Interlocked.Exchange(ref _enforcing, 1) == 1) return;
        using var perf = PerfScope.Begin("app-rules", slowMs: 300);
        try
        {
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    if (!rules.Contains(p.ProcessName)) continue;

                    // Critical-process safeguard — never kill the shell /
                    // compositor / our own processes.
                    if (ProcessGuard.IsCritical(p.ProcessName)) continue;

                    p.Kill(entireProcessTree: true);
                    AgentLogger.Warn($"Blocked app killed: {p.ProcessName} (PID {p.Id})");
                    // Subscribers are invoked on a thread-pool timer thread.
                    AppTerminated?.Invoke(p.ProcessName);
                }
                catch { /* process may have exited */ }
                finally
                {
                    // Release the process handle immediately instead of waiting
                    // for finalization.
                    p.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            AgentLogger.Error("App rule enforcement error", ex);
        }
        finally { Interlocked.Exchange(ref _enforcing, 0); }
    }

    /// <summary>
    /// Disposing the timer does not wait for a sweep already running.
    /// </summary>
    public void Dispose() => _timer?.Dispose();
}
