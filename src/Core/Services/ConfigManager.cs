using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;

namespace mimeNo.Core.Services;

/// <summary>
/// The agent's local settings, kept in <c>%LocalAppData%\daldaRel\config.json</c>. The agent key
/// is not in that file: it lives in the protected credential store (CredStore) and is loaded into
/// <see cref="AgentConfig.AgentKey"/> by <see cref="Load"/>.
/// </summary>
public sealed class ConfigManager
{
    /// <summary>CredentialStore name of the agent key.</summary>
    private const string AgentKeyCredential = "AgentKey";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    private readonly object _lock = new();

    private string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "daldaRel", "config.json");

    private AgentConfig? _current;

    /// <summary>The settings in force; the first read loads the saved settings (<see cref="Load"/>).</summary>
    public AgentConfig Current
    {
        get { if (_current == null) Load(); return _current!; }
        private set => _current = value;
    }

    /// <summary>
    /// While true (a walk-in session's backend-minted customer token), <see cref="Save"/> writes
    /// the customer token, refresh token and username as empty, so the minted token stays in
    /// memory only.
    /// </summary>
    public bool SuppressTokenPersist { get; set; }

    /// <summary>
    /// Reads the config file (defaults when it is missing or unreadable) and the agent key from
    /// the CredStore.
    /// </summary>
    public void Load()
    {
        var path = FilePath;
        AgentConfig? loaded = null;
        try
        {
            if (File.Exists(path))
                loaded = JsonSerializer.Deserialize<AgentConfig>(File.ReadAllText(path), JsonOptions);
        }
        catch (Exception ex)
        {
            AgentLogger.Warn($"Config file unreadable ({path}): {ex.Message} — using defaults.");
        }

        var cfg = loaded ?? new AgentConfig();
        cfg.Normalize();
        cfg.AgentKey = CredentialStore.TryRead(AgentKeyCredential, out var key) ? key.Trim() : string.Empty;
        lock (_lock) Current = cfg;
        AgentLogger.Info($"Config loaded from {path} (file {(loaded != null ? "present" : "absent")}, agent key {(cfg.AgentKey.Length > 0 ? "set" : "not set")}).");
    }

    /// <summary>
    /// Writes <see cref="Current"/> to the config file (through a temp file, so a crash never
    /// leaves half a file). Throws on failure: callers roll their change back on an exception.
    /// </summary>
    public void Save()
    {
        lock (_lock)
        {
            var json = JsonSerializer.Serialize(Current, JsonOptions);
            if (SuppressTokenPersist)
            {
                var copy = JsonSerializer.Deserialize<AgentConfig>(json, JsonOptions)!;
                copy.AuthToken = null;
                copy.RefreshToken = null;
                copy.LoggedInUsername = null;
                json = JsonSerializer.Serialize(copy, JsonOptions);
            }

            var path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, path, overwrite: true);
        }
    }

    /// <summary>
    /// Stores the agent key in the CredStore and, once stored, in <see cref="Current"/>. Returns
    /// false when the key is blank or could not be stored.
    /// </summary>
    public bool SetAgentKey(string key)
    {
        key = key?.Trim() ?? string.Empty;
        if (key.Length == 0) return false;
        if (!CredentialStore.Write(AgentKeyCredential, key)) return false;
        Current.AgentKey = key;
        return true;
    }

    /// <summary>Removes the agent key from the CredStore and from <see cref="Current"/>.</summary>
    public void ClearAgentKey()
    {
        CredentialStore.Delete(AgentKeyCredential);
        Current.AgentKey = string.Empty;
    }

    /// <summary>Sets the local games folder and saves.</summary>
    public void SetGamesDirectory(string path)
    {
        Current.GamesDirectory = string.IsNullOrWhiteSpace(path) ? null : path.Trim();
        Save();
        AgentLogger.Info($"Games directory set to '{Current.GamesDirectory}'.");
    }

    /// <summary>
    /// Decommission: forgets the agent key and every setting and token. The fresh default
    /// config is saved keeping only the autostart choice made for this reset.
    /// </summary>
    public void ResetToFactory()
    {
        ClearAgentKey();
        SuppressTokenPersist = false;
        var autostart = Current.Autostart;
        lock (_lock) Current = new AgentConfig { Autostart = autostart };
        Save();
        AgentLogger.Warn("Config reset to factory defaults (agent key, tokens and settings wiped).");
    }
}

/// <summary>
/// Every local setting the agent reads. Intervals are in seconds unless the name says
/// otherwise.
/// </summary>
public sealed class AgentConfig
{
    // ---- Backend and identity ----
    /// <summary>Backend base URL. Empty until configured: every backend call then fails as unreachable.</summary>
    public string ServerUrl { get; set; } = string.Empty;
    /// <summary>Kept in the CredStore, never in the file (see ConfigManager).</summary>
    [JsonIgnore] public string AgentKey { get; internal set; } = string.Empty;
    public string? EnrollToken { get; set; }
    public string? MachineId { get; set; }
    public string? PcLabel { get; set; }

    // ---- Customer login ----
    public string? AuthToken { get; set; }
    public string? RefreshToken { get; set; }
    public string? LoggedInUsername { get; set; }

    // ---- Kiosk and station behaviour ----
    public string? AdminPin { get; set; }
    public bool KioskMode { get; set; } = true;
    public bool KioskFailClosed { get; set; }
    public bool KioskAutoLaunchSteam { get; set; }
    public bool Autostart { get; set; } = true;
    public bool AutoUpdate { get; set; } = true;
    public bool AutoResumeGames { get; set; } = true;
    public bool LockOnSessionExpiry { get; set; } = true;
    public bool SleepInsteadOfShutdown { get; set; }
    /// <summary>Set to 1 once the operator has chosen the shutdown behaviour explicitly.</summary>
    public int ShutdownPolicyVersion { get; set; }
    public bool UpsMonitorEnabled { get; set; }

    // ---- Monitoring and logs ----
    public bool EnableHardwareMonitor { get; set; } = true;
    public bool UseNvml { get; set; } = true;
    public bool VerboseLogging { get; set; }
    public string LogDirectory { get; set; } = DefaultLogDirectory;
    public bool LogRetentionEnabled { get; set; } = true;
    public int LogRetentionDays { get; set; } = 14;

    // ---- Games and apps ----
    public string? GamesDirectory { get; set; }
    public List<AppRule> AppRules { get; set; } = new();

    // ---- Intervals ----
    public int AppCheckIntervalSeconds { get; set; } = 5;
    public int GameTrackingIntervalSeconds { get; set; } = 5;
    public int HardwareReportIntervalSeconds { get; set; } = 10;
    public int GpuPollIntervalSeconds { get; set; } = 30;
    public int StationReconcileIntervalSeconds { get; set; } = 30;
    public int BillingSoftLockGraceSeconds { get; set; } = 30;
    public int UpdateCheckIntervalMinutes { get; set; } = 60;

    // ---- Power estimate and disk ----
    /// <summary>0 = unknown (the monitor then assumes 65 W).</summary>
    public double CpuTdpWatts { get; set; }
    public double PowerPsuEfficiency { get; set; } = 0.88;
    public double PowerBaselineWatts { get; set; } = 40;
    public double PowerMonitorWatts { get; set; } = 25;
    /// <summary>Free space (GB) on the system drive under which shader caches are purged.</summary>
    public int LowDiskShaderCacheGb { get; set; } = 20;

    // ---- Launch policy ----
    /// <summary>Extra folders (besides the games folder and Steam libraries) executables may start from.</summary>
    public List<string> LaunchAllowedRoots { get; set; } = new();
    /// <summary>URI schemes a launch may use; the defaults are the launchers the agent itself opens.</summary>
    public List<string> LaunchAllowedUriSchemes { get; set; } = new() { "steam", "com.epicgames.launcher", "microsoft-edge" };
    /// <summary>Off: refusals are only reported (see LaunchPolicy.Enforce). Read once at start-up.</summary>
    public bool LaunchPolicyEnforced { get; set; }
    public bool LaunchRootsEnforced { get; set; }
    public bool AllowServerElevatedLaunch { get; set; }

    // ---- Updates ----
    public bool RequireUpdateChecksum { get; set; } = true;
    public bool AllowInsecureUpdateTransport { get; set; }
    public List<string> UpdateHostAllowlist { get; set; } = new();
    /// <summary>"warnonly" or "off"; anything else (or nothing) enforces signatures.</summary>
    public string? UpdateSignaturePolicy { get; set; }

    private static string DefaultLogDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "daldaRel", "Logs");

    /// <summary>Fills what a hand-edited or older file left null.</summary>
    internal void Normalize()
    {
        ServerUrl ??= string.Empty;
        if (string.IsNullOrWhiteSpace(LogDirectory)) LogDirectory = DefaultLogDirectory;
        AppRules ??= new();
        LaunchAllowedRoots ??= new();
        LaunchAllowedUriSchemes ??= new();
        UpdateHostAllowlist ??= new();
    }
}
