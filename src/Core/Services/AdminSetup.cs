using System.IO;
using mimeNo.Core.Helpers;

namespace mimeNo.Core.Services;

/// <summary>
/// Operator action: makes the account the kiosk runs under a permanent administrator (member of
/// Administrators, UAC off) so the lockdown works fully after the next reboot. Runs the bundled
/// admin-setup.ps1 elevated; Windows asks for confirmation when the agent isn't elevated.
/// </summary>
public static class AdminSetup
{
    public enum Outcome { Success, Cancelled, NotBundled, Failed }

    public sealed record Result(Outcome Outcome, string Detail);

    /// <summary>Written on success; SecurityManager keeps UAC off on stations that have it.</summary>
    internal static string DoneMarkerPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "daldaRel", "admin-setup.done");

    public static Result ApplyNow()
    {
        // The elevated process may run under another admin's credentials, so the kiosk account
        // is named explicitly.
        var user = Environment.UserDomainName + "\\" + Environment.UserName;
        var run = BundledScript.Execute("admin-setup.ps1", elevate: true, ("User", user));
        switch (run.Status)
        {
            case BundledScript.Status.NotBundled:
                AgentLogger.Warn("Admin setup: " + run.Output);
                return new Result(Outcome.NotBundled, run.Output);
            case BundledScript.Status.Cancelled:
                AgentLogger.Info("Admin setup cancelled at the UAC prompt.");
                return new Result(Outcome.Cancelled, run.Output);
        }

        if (run.Status == BundledScript.Status.Completed && run.ExitCode == 0)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(DoneMarkerPath)!);
                File.WriteAllText(DoneMarkerPath, user);
            }
            catch (Exception ex) { AgentLogger.Warn("Admin setup: marker not written: " + ex.Message); }
            AgentLogger.Info($"Admin setup done for {user} — effective after reboot.");
            return new Result(Outcome.Success, LastLine(run.Output));
        }

        AgentLogger.Warn($"Admin setup failed (exit {run.ExitCode}): {run.Output}");
        return new Result(Outcome.Failed, LastLine(run.Output));
    }

    private static string LastLine(string output)
        => output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault() ?? "";
}
