using System;
using System.Threading;
using System.Threading.Tasks;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;

namespace mimeNo.Core.Services;

/// <summary>
/// Canonical, in-memory snapshot of this PC as the server describes it —
/// reservation context and visual theme arrive together (see
/// <see cref="AgentStationDto"/>).
///
/// This is the single place that holds the parsed `/agent/station` response, so every
/// consumer draws from one source of truth instead of keeping its own copy. Each
/// successful refresh or apply raises <see cref="Changed"/>.
/// </summary>
public sealed class StationContext
{
    private readonly AgentApiClient _api;
    private readonly ConfigManager _config;

    /// <summary>
    /// Guards one refresh at a time, so an older in-flight response cannot overwrite
    /// a newer one.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Guards the whole apply operation, not only the final reference assignment,
    /// so the saved labels and <see cref="Current"/> always come from the same response.
    /// </summary>
    private readonly object _applyLock = new();

    /// <summary>Most recent station snapshot. Null until the first successful refresh.</summary>
    public AgentStationDto? Current { get; private set; }

    /// <summary>
    /// Visual identity for the player chrome. Null when the server has no theme for
    /// this PC or there is no snapshot yet.
    /// </summary>
    public ThemeDto? Theme => Current?.Theme;

    /// <summary>
    /// Availability status as the dashboard defines it, independent of whether a
    /// reservation is running. "UNKNOWN" until the first snapshot.
    /// </summary>
    public string Status => Current?.Status ?? "UNKNOWN";

    /// <summary>True while there is an active reservation to count down from.</summary>
    public bool HasActiveReservation => Current?.Reservation != null;

    /// <summary>
    /// The PC's display name — the server's label. Falls through to the value already
    /// reconciled into `PcLabel` when there is no snapshot yet.
    /// </summary>
    public string PcLabel => Resolve(Current, _config.Current.PcLabel);

    /// <summary>Raised after every successful refresh/apply.</summary>
    public event Action<AgentStationDto>? Changed;

    public StationContext(AgentApiClient api, ConfigManager config)
    {
        _api = api;
        _config = config;
    }

    /// <summary>
    /// Fetch `/agent/station`, reconcile the label, and notify subscribers.
    ///
    /// Returns null when the call yields nothing; the previous snapshot then stays in place.
    /// </summary>
    public async Task<AgentStationDto?> RefreshAsync(CancellationToken ct = default)
    {
        // The wait sits before the try, so a wait cancelled through ct throws without releasing a
        // gate it never took.
        await _gate.WaitAsync(ct);
        try
        {
            var payload = await _api.GetStationAsync(ct);
            if (payload == null)
            {
                AgentLogger.Warn("StationContext.Refresh: GET /agent/station returned null");
                // The previous snapshot stays, and Changed is not raised.
                return null;
            }

            ApplyInternal(payload);
            return payload;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Replace the snapshot with one that already came off the wire. Subscribers are
    /// responsible for marshalling back to the UI thread.
    /// </summary>
    public void Apply(AgentStationDto? station)
    {
        // A null station is ignored without raising Changed.
        if (station == null) return;
        ApplyInternal(station);
    }

    private void ApplyInternal(AgentStationDto station)
    {
        string label;
        bool purgeLogs;
        lock (_applyLock)
        {
            // Current is set inside the lock, so a concurrent apply cannot slip its station
            // between this assignment and the label and retention saves below.
            Current = station;

            label = Resolve(station, _config.Current.PcLabel);
            // The config is saved only when the resolved label differs, so repeated identical
            // snapshots cause no writes.
            if (_config.Current.PcLabel != label)
            {
                _config.Current.PcLabel = label;
                _config.Save();
            }

            // This runs under the same lock, so the retention settings always match the station
            // held in Current.
            purgeLogs = ApplyLogRetention(station);
        }

        // The purge runs after the lock is released, so deleting files never holds up another
        // apply.
        if (purgeLogs)
            AgentLogger.PurgeOldLogs(_config.Current.LogRetentionDays);

        AgentLogger.Debug(
            $"StationContext updated — status={station.Status} label={label} theme={(station.Theme == null ? "off" : "on")}");
        // Handlers run on whichever thread applied the snapshot, and during RefreshAsync they run
        // while the gate is still held.
        Changed?.Invoke(station);
    }

    /// <summary>
    /// Take over the server's log-retention policy. Returns true when the policy changed
    /// and retention is enabled, i.e. when old logs should be purged now.
    /// </summary>
    private bool ApplyLogRetention(AgentStationDto station)
    {
        var changed = false;

        // A null value means the server sent no setting, and the local one is kept.
        if (station.LogRetentionEnabled is bool enabled
            && _config.Current.LogRetentionEnabled != enabled)
        {
            _config.Current.LogRetentionEnabled = enabled;
            changed = true;
        }

        if (station.LogRetentionDays is int days)
        {
            // Values outside the range are clamped before comparing, e.g. 0 becomes 1 and 400
            // becomes 365. A value that clamps to the stored one counts as unchanged.
            days = Math.Clamp(days, 1, 365);
            if (_config.Current.LogRetentionDays != days)
            {
                _config.Current.LogRetentionDays = days;
                changed = true;
            }
        }

        if (changed)
        {
            _config.Save();
            AgentLogger.Info(
                $"Log retention policy from server: {_config.Current.LogRetentionDays}d, " +
                $"enabled={_config.Current.LogRetentionEnabled}.");
        }

        // A policy change with retention disabled saves the config but never triggers a purge.
        return changed && _config.Current.LogRetentionEnabled;
    }

    /// <summary>The dashboard's display label, falling back to the number-derived PC name.</summary>
    private static string Resolve(AgentStationDto? station, string fallback)
    {
        if (station == null) return fallback;
        if (string.IsNullOrWhiteSpace(station.Label))
            return $"PC-{station.Number:00}";
        return station.Label.Trim();
    }
}

/// <summary>
/// What to do about this PC's identity after comparing a fresh machine
/// fingerprint with the value persisted on its last start.
/// </summary>
public static class StationIdentity
{
    /// <summary>
    /// Decide what to do based on both values. Equality needs no special case —
    /// a match means nothing changed.
    /// </summary>
    public static IdentityAction Decide(string? storedHw, string? currentHw)
    {
        // Missing or colon-less values, different sources and equal values all give Keep. Only a
        // changed value from the same source gives Reset.
        if (SameSourceButDifferent(storedHw, currentHw)) return IdentityAction.Reset;
        return IdentityAction.Keep;
    }

    /// <summary>
    /// Turn a measured fingerprint ("source:value") into a UUID-shaped machine id:
    /// SHA-256 of a versioned prefix plus the fingerprint, rendered in lowercase
    /// 8-4-4-4-12 form with version 8 and the RFC variant bits.
    ///
    /// Null when the fingerprint is missing, malformed, or not from a "uuid" or
    /// "board" source.
    /// </summary>
    public static string? DeriveMachineId(string? fingerprint)
    {
        if (string.IsNullOrEmpty(fingerprint)) return null;

        var colon = fingerprint.IndexOf(':');
        // Rejects an empty source (":x") and an empty value ("uuid:").
        if (colon <= 0 || colon >= fingerprint.Length - 1) return null;

        // Only a fingerprint from a hardware identifier may stand in as a key.
        var source = fingerprint[..colon];
        if (!source.Equals("uuid", StringComparison.OrdinalIgnoreCase)
            && !source.Equals("board", StringComparison.OrdinalIgnoreCase))
            return null;

        // Lowercase hex, spelled out explicitly: this is a key, so the rendering is the contract.
        using var hash = System.Security.Cryptography.SHA256.Create();
        // Changing this prefix changes every derived id.
        var raw = hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes($"daldarel/machine-id/v1:{fingerprint}"));
        var hex = System.BitConverter.ToString(raw).Replace("-", string.Empty).ToLowerInvariant();
        // The low two bits of hex char 16 pick from "89ab", so the variant nibble always has the
        // form 10xx. For example 'e' (14) & 3 = 2 gives 'a'.
        var variant = "89ab"[System.Convert.ToInt32(hex.Substring(16, 1), 16) & 3];
        // Chars 12 and 16 are replaced by the version '8' and the variant. Only the first 32 of
        // the 64 hex chars are used.
        return $"{hex[..8]}-{hex.Substring(8, 4)}-8{hex.Substring(13, 3)}-{variant}{hex.Substring(17, 3)}-{hex.Substring(20, 12)}";
    }

    /// <summary>
    /// Both values present, from the same source, and not the same value.
    /// </summary>
    public static bool SameSourceButDifferent(string? stored, string? current)
    {
        if (string.IsNullOrEmpty(stored) || string.IsNullOrEmpty(current)) return false;

        var storedColon   = stored.IndexOf(':');
        var currentColon  = current.IndexOf(':');
        // Colon at index 0 or no colon at all means there is no source to compare.
        if (storedColon <= 0 || currentColon <= 0) return false;

        // The source match is ordinal and case-sensitive, so "UUID:a" and "uuid:b" count as
        // different sources.
        if (!stored.AsSpan(0, storedColon).SequenceEqual(current.AsSpan(0, currentColon))) return false;

        // The value comparison ignores case, so "uuid:ABC" and "uuid:abc" count as the same.
        return !string.Equals(stored, current, StringComparison.OrdinalIgnoreCase);
    }
}
