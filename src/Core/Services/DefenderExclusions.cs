using System.IO;
using System.Management;
using mimeNo.Core.Helpers;

namespace mimeNo.Core.Services;

/// <summary>
/// Keeps Microsoft Defender from scanning (and quarantining) the agent's own folders and the game
/// libraries: real-time scanning of game files slows launches, and the unsigned agent and its
/// staged updates get flagged. Only the folders the current list doesn't already cover are added
/// (<see cref="ExclusionCoverage"/>), through Defender's WMI provider; needs an elevated agent.
/// </summary>
public static class DefenderExclusions
{
    private const string Scope = @"root\Microsoft\Windows\Defender";
    private const string PreferenceClass = "MSFT_MpPreference";

    public static void EnsureApplied()
    {
        try
        {
            if (!SecurityManager.IsElevated)
            {
                AgentLogger.Info("Defender exclusions skipped — the agent is not elevated.");
                return;
            }

            var missing = ExclusionCoverage.Missing(WantedPaths(), CurrentExclusions());
            if (missing.Count == 0)
            {
                AgentLogger.Debug("Defender exclusions: all agent and game folders already covered.");
                return;
            }

            using (var preference = new ManagementClass(Scope, PreferenceClass, null))
            using (var input = preference.GetMethodParameters("Add"))
            {
                input["ExclusionPath"] = missing.ToArray();
                input["Force"] = true;
                using var output = preference.InvokeMethod("Add", input, null);
                AgentLogger.Debug($"Defender Add returned {output?["ReturnValue"]}.");
            }

            // Read back: an Add that didn't take (tamper protection, policy) leaves paths uncovered.
            var stillMissing = ExclusionCoverage.Missing(missing, CurrentExclusions());
            if (stillMissing.Count == 0)
                AgentLogger.Info($"Defender exclusions added: {string.Join(", ", missing)}");
            else
                AgentLogger.Warn($"Defender exclusions did not take for: {string.Join(", ", stillMissing)} " +
                                 "(tamper protection or a policy may manage them).");
        }
        catch (Exception ex)
        {
            AgentLogger.Warn("Defender exclusions not applied: " + ex.Message);
        }
    }

    private static IEnumerable<string> WantedPaths()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var wanted = new List<string>
        {
            AppContext.BaseDirectory,
            Path.Combine(local, "daldaRel"),     // update staging, runtime, buffers
            Path.Combine(common, "daldaRel"),
        };
        var games = App.ConfigManager.Current.GamesDirectory;
        if (!string.IsNullOrWhiteSpace(games)) wanted.Add(games);
        wanted.AddRange(SteamManager.LibraryRoots());
        return ExclusionCoverage.Distinct(wanted);
    }

    private static IReadOnlyList<string> CurrentExclusions()
    {
        using var preference = new ManagementClass(Scope, PreferenceClass, null);
        using var instances = preference.GetInstances();
        foreach (ManagementObject mp in instances)
            using (mp)
                return mp["ExclusionPath"] as string[] ?? Array.Empty<string>();
        return Array.Empty<string>();
    }
}
