using System.Text.Json.Serialization;
using LiteDB;

namespace mimeNo.Core.Models;

/// <summary>
/// One game session seen on this PC, as reported to the backend and kept in the offline buffer
/// (LiteDB collection game_sessions). The agent-minted <see cref="ClientSessionUuid"/> is the
/// document id, so re-buffering the same session overwrites it.
/// </summary>
public sealed class GameSessionRecord
{
    [BsonId] public string ClientSessionUuid { get; set; } = string.Empty;
    public string ProcessName { get; set; } = string.Empty;
    /// <summary>The billing session the game ran in, when one was known.</summary>
    public string? PcSessionId { get; set; }
    public string? CustomerId { get; set; }
    public DateTime StartedAt { get; set; }
    /// <summary>Null while the game is still running.</summary>
    public DateTime? EndedAt { get; set; }

    /// <summary>Whole seconds from start to end; 0 while the game is still running.</summary>
    [BsonIgnore]
    public int DurationSeconds => EndedAt is { } end ? Math.Max(0, (int)(end - StartedAt).TotalSeconds) : 0;
}

/// <summary>One hardware snapshot of this PC (HardwareMonitor).</summary>
public sealed class HardwareStats
{
    public DateTime Timestamp { get; set; }
    public float CpuUsagePercent { get; set; }
    /// <summary>0 when unknown.</summary>
    public float CpuTemperatureCelsius { get; set; }
    /// <summary>Estimated from the rated TDP and the load.</summary>
    public float CpuPowerWatts { get; set; }
    public float GpuUsagePercent { get; set; }
    public float GpuTemperatureCelsius { get; set; }
    public float GpuPowerWatts { get; set; }
    public float GpuMemoryUsedMb { get; set; }
    public long RamUsedMb { get; set; }
    public long RamTotalMb { get; set; }
    public float DiskReadMbPerSec { get; set; }
    public float DiskWriteMbPerSec { get; set; }
    /// <summary>Estimated wall draw of the PC and its monitor.</summary>
    public float EstimatedTotalWatts { get; set; }
}

/// <summary>An app rule of the agent config: a process name and whether it is allowed or blocked.</summary>
public sealed class AppRule
{
    /// <summary>The process name, with or without ".exe".</summary>
    [JsonPropertyName("processName")] public string ProcessName { get; set; } = string.Empty;
    [JsonPropertyName("type")] public RuleType Type { get; set; }
}

/// <summary>The current billing session, with whether the read succeeded.</summary>
public sealed record BillingResult(BillingStatus Status, CurrentBillingDto? Billing);

/// <summary>
/// The result of a session start. Balance and Required come with InsufficientBalance when the
/// backend sends them; Reason with Conflict (for example "active_elsewhere").
/// </summary>
public sealed record SessionStartResult(SessionStartOutcome Outcome, string? Reason, long? Balance, long? Required);

/// <summary>The package picker's result; TariffId names the package for a package choice.</summary>
public sealed record PackageChoice(PackageChoiceKind Kind, string? TariffId = null);
