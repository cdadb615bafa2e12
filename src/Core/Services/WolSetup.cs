using System.IO;
using System.Security.Cryptography;
using mimeNo.Core.Helpers;

namespace mimeNo.Core.Services;

/// <summary>
/// Prepares Windows so the PC can be woken from the dashboard (Wake-on-LAN): fast startup off,
/// wake on magic packet on every wired adapter. Runs the bundled wol-setup.ps1. At startup it is
/// applied once per script version when the agent is elevated; the operator button asks UAC.
/// </summary>
public static class WolSetup
{
    private const string ScriptName = "wol-setup.ps1";

    public sealed record Result(bool Ok, string Output)
    {
        /// <summary>The last <paramref name="lines"/> non-empty output lines, on one line.</summary>
        public string Tail(int lines)
            => string.Join(" ", Output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                      .TakeLast(lines));
    }

    private static string AppliedMarkerPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "daldaRel", "wol-setup.applied");

    public static Result ApplyNow() => Apply(elevate: true);

    /// <summary>Startup: applies the setup once per script version, only when already elevated.</summary>
    public static void EnsureApplied()
    {
        try
        {
            var version = ScriptVersion();
            if (version == null) { AgentLogger.Debug("WoL setup: script not bundled."); return; }
            if (File.Exists(AppliedMarkerPath) && File.ReadAllText(AppliedMarkerPath).Trim() == version) return;
            if (!SecurityManager.IsElevated)
            {
                AgentLogger.Info("WoL setup pending — the agent is not elevated (operator panel → remote power-on setup).");
                return;
            }
            Apply(elevate: false);
        }
        catch (Exception ex) { AgentLogger.Warn("WoL setup at startup failed: " + ex.Message); }
    }

    private static Result Apply(bool elevate)
    {
        var run = BundledScript.Execute(ScriptName, elevate);
        var ok = run.Status == BundledScript.Status.Completed && run.ExitCode == 0;
        if (ok)
        {
            AgentLogger.Info("WoL setup applied.");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(AppliedMarkerPath)!);
                File.WriteAllText(AppliedMarkerPath, ScriptVersion() ?? "");
            }
            catch (Exception ex) { AgentLogger.Debug("WoL setup: marker not written: " + ex.Message); }
        }
        else AgentLogger.Warn($"WoL setup failed ({run.Status}, exit {run.ExitCode}).");
        return new Result(ok, run.Output);
    }

    /// <summary>SHA-256 of the bundled script, so a changed script is applied again; null = not bundled.</summary>
    private static string? ScriptVersion()
    {
        var script = BundledScript.PathOf(ScriptName);
        return File.Exists(script) ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(script))) : null;
    }
}
