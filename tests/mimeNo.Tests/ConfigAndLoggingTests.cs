using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using mimeNo.Core.Helpers;
using mimeNo.Core.Services;
using Xunit;

namespace mimeNo.Tests;

/// <summary>
/// Points LocalApplicationData (XDG_DATA_HOME off Windows) at a fresh temp folder before any test
/// runs, so nothing the program stores under %LocalAppData%\daldaRel touches the real profile.
/// </summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void IsolateLocalAppData()
    {
        if (OperatingSystem.IsWindows()) return;
        var dir = Path.Combine(Path.GetTempPath(), "mimeNo-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
    }
}

/// <summary>
/// Tests that use the program's shared local stores (config file, CredStore, runtime markers) run
/// in one collection, so they never run in parallel with each other.
/// </summary>
[Collection("LocalAppData")]
public class ConfigAndLoggingTests
{
    [Fact]
    public void ConfigRoundTripsAndAgentKeyLivesInCredStore()
    {
        var cfg = new ConfigManager();
        cfg.Load();
        cfg.Current.ServerUrl = "https://club.example";
        cfg.Current.KioskMode = false;
        cfg.Current.LaunchAllowedRoots.Add(@"D:\Games");
        cfg.Save();
        Assert.True(cfg.SetAgentKey("6f1c2a9e-0d4b-4c8e-9a51-3b7e2f0c1d22"));

        var again = new ConfigManager();
        again.Load();
        Assert.Equal("https://club.example", again.Current.ServerUrl);
        Assert.False(again.Current.KioskMode);
        Assert.Contains(@"D:\Games", again.Current.LaunchAllowedRoots);
        Assert.Equal("6f1c2a9e-0d4b-4c8e-9a51-3b7e2f0c1d22", again.Current.AgentKey);

        // The key is in the CredStore, not in the config file.
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "daldaRel", "config.json");
        Assert.DoesNotContain("6f1c2a9e", File.ReadAllText(file));

        again.ClearAgentKey();
        var third = new ConfigManager();
        third.Load();
        Assert.Equal("", third.Current.AgentKey);
    }

    [Fact]
    public void LogLinesReachTheFileAndTheDiagnosticsBuffer()
    {
        var dir = Path.Combine(Path.GetTempPath(), "mimeNo-logs-" + Guid.NewGuid().ToString("N"));
        AgentLogger.Initialize(dir, 14, "agent-");
        AgentLogger.LogEntry += DiagnosticsBuffer.Ingest;
        try
        {
            var marker = "disk low " + Guid.NewGuid().ToString("N");
            AgentLogger.Warn(marker);

            var log = Directory.GetFiles(dir, "agent-*.log").Single();
            using var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            Assert.Contains("[WRN] " + marker, reader.ReadToEnd());
            Assert.Contains(DiagnosticsBuffer.Snapshot(), e => e.Level == "WRN" && e.Message == marker);
        }
        finally
        {
            AgentLogger.LogEntry -= DiagnosticsBuffer.Ingest;
        }
    }

    [Fact]
    public void ThreeConfirmedCrashesInARowAreACrashLoop()
    {
        CrashDetector.RecordCrashStreak(false);
        CrashDetector.RecordCrashStreak(true);
        CrashDetector.RecordCrashStreak(true);
        Assert.False(CrashDetector.InCrashLoop);
        CrashDetector.RecordCrashStreak(true);
        Assert.True(CrashDetector.InCrashLoop);

        // 90 s of stable running ends the streak.
        CrashDetector.MarkHealthy();
        Assert.False(CrashDetector.InCrashLoop);
    }
}
