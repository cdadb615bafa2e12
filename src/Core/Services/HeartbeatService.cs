using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;
using Microsoft.Win32;

namespace mimeNo.Core.Services;

/// <summary>
/// Background heartbeat loop. Sends a beat every <see cref="IntervalSeconds"/> seconds until
/// stopped. Failures are logged and retried on the next cycle — it never throws past its own task.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class HeartbeatService : IDisposable
{
    private readonly AgentApiClient _api;
    private readonly AgentAuthService _auth;
    private readonly HardwareMonitor _hardware;

    private CancellationTokenSource? _cts;
    private Task? _loop;
    private readonly object _lock = new();        // guards _cts / _loop lifecycle
    private readonly object _runtimeSettingsChangeLock = new();
    private string? _pendingRuntimeSettingsChangeId;
    private string? _pendingRuntimeSettingsChangeSource;
    private bool _disposed;

    /// <summary>Seconds between heartbeats. Default 10s so the dashboard's realtime stream
    /// relays within ~10s of any change on the agent.</summary>
    public int IntervalSeconds { get; set; } = 10;

    // Network sampling state (bps computed as delta between two heartbeats — no perf counters needed).
    private long _lastRxBytes;
    private long _lastTxBytes;
    private DateTime _lastNetSampleUtc = DateTime.MinValue;

    /// <summary>
    /// UTC instant of the most recent heartbeat the backend actually acknowledged —
    /// null until the first one lands. Read by the UI via polling; long/Interlocked keeps the
    /// cross-thread read tear-free without a lock.
    /// </summary>
    public DateTime? LastSuccessUtc
    {
        get
        {
            long ticks = System.Threading.Interlocked.Read(ref _lastSuccessUtcTicks);
            // Zero means "never", because a real UtcNow never has zero ticks.
            return ticks == 0 ? null : new DateTime(ticks, DateTimeKind.Utc);
        }
    }

    /// <summary>
    /// True only when a heartbeat succeeded within <paramref name="window"/> — a loop that is
    /// merely running but failing every cycle (network down, endpoint rejecting) returns false,
    /// so a watchdog can see "running but useless" instead of just "alive".
    /// </summary>
    public bool HttpHealthyWithin(TimeSpan window)
    {
        long ticks = System.Threading.Interlocked.Read(ref _lastSuccessUtcTicks);
        return ticks != 0 && DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc) < window;
    }

    /// <summary>Set by App: whether kiosk mode is currently degraded.</summary>
    public static Func<bool>? KioskDegradedProvider { get; set; }

    /// <summary>Set by App. Reports the agent's current local runtime state to the dashboard:
    /// Kiosk Mode and whether this machine's own daldaRel autostart is on.</summary>
    public static Func<(bool kioskMode, bool autostart)>? RuntimeSettingsProvider { get; set; }

    /// <summary>
    /// Set by App. Reports the in-app self-update state to the dashboard as a structured
    /// status/target/reason triple so a failed update shows its reason.
    /// </summary>
    public static Func<(string? status, string? targetVersion, string? reason)>? UpdateStatusProvider { get; set; }

    /// <summary>
    /// Set by App: whether the machine currently runs on battery. null means undetectable and
    /// rides as a missing key, never a false value.
    /// </summary>
    public static Func<bool?>? OnBatteryProvider { get; set; }

    public HeartbeatService(AgentApiClient api, AgentAuthService auth, HardwareMonitor hardware)
    {
        _api = api;
        _auth = auth;
        _hardware = hardware;
    }

    public bool IsRunning
    {
        get
        {
            var cts = _cts;
            // Read without _lock, so the answer can be stale by the time the caller acts. Start
            // re-checks it under the lock.
            return cts is not null && !cts.IsCancellationRequested && _loop is { IsCompleted: false };
        }
    }

    /// <summary>
    /// Records a locally changed runtime setting. The next heartbeat carries it and the
    /// heartbeat that the backend acknowledges clears it.
    /// </summary>
    public void MarkRuntimeSettingsChanged(string? source)
    {
        lock (_runtimeSettingsChangeLock)
        {
            // Each toggle gets a fresh id, so toggles in quick succession collapse into the latest
            // one. Any source other than "operator", including null, is reported as "dashboard".
            _pendingRuntimeSettingsChangeId = Guid.NewGuid().ToString("N");
            _pendingRuntimeSettingsChangeSource =
                string.Equals(source, "operator", StringComparison.OrdinalIgnoreCase)
                    ? "operator"
                    : "dashboard";
        }
    }

    /// <summary>
    /// Starts the loop. <c>_cts</c>/<c>_loop</c> are replaced under <c>_lock</c> so concurrent
    /// start/stop/dispose calls cannot leak a second loop.
    /// </summary>
    public void Start()
    {
        CancellationToken token;
        lock (_lock)
        {
            // Starting a disposed service fails loudly instead of silently doing nothing.
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(HeartbeatService));
            }

            if (IsRunning)
            {
                return;
            }

            // Dispose a cancelled (or completed) CTS before reassigning so none leaks.
            try { _cts?.Cancel(); _cts?.Dispose(); } catch { }
            _cts = new CancellationTokenSource();
            token = _cts.Token;
            // Passing the token means a stop that lands before the task is scheduled cancels it
            // without running LoopAsync.
            _loop = Task.Run(async () =>
            {
                await LoopAsync(token);
                // A loop that ended WITHOUT a stop request means the backend sees this PC as
                // offline and nothing will restart it — logged at error level.
                if (!token.IsCancellationRequested)
                {
                    AgentLogger.Error("HeartbeatService loop ended WITHOUT a stop request — the backend will see this PC as offline.", new InvalidOperationException("heartbeat loop exited"));
                }
            }, token);
            AgentLogger.Info($"HeartbeatService started (every {IntervalSeconds}s).");
        }
    }

    /// <summary>
    /// Sends a heartbeat at once, outside the interval, so a sustained kiosk degrade reaches the
    /// dashboard without waiting for the next cycle.
    /// </summary>
    public void ReportKioskDegradedNow()
    {
        if (!_auth.IsConfigured || !IsRunning) return;
        _ = Task.Run(async () =>
        {
            try { await SendOnceAsync(CancellationToken.None); }
            catch (Exception ex) { AgentLogger.Warn($"Immediate heartbeat (kiosk degraded) failed: {ex.Message}"); }
        });
    }

    public void Stop()
    {
        lock (_lock)
        {
            // Does not wait for the loop. An in-flight send observes the cancellation and the loop
            // exits on its own.
            if (_cts is null) return;
            _cts.Cancel();
            _cts.Dispose();
            _cts = null;
        }
        AgentLogger.Info("HeartbeatService stopped.");
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        // Short initial delay so a freshly-paired machine appears without waiting a full interval.
        try { await Task.Delay(TimeSpan.FromSeconds(2), ct); } catch (OperationCanceledException) { return; }

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // An unconfigured machine sends nothing but keeps cycling, so a key added later is
                // picked up without a restart.
                if (_auth.IsConfigured)
                {
                    await SendOnceAsync(ct);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                AgentLogger.Warn($"Heartbeat send failed: {ex.Message}");
            }

            try
            {
                // IntervalSeconds is re-read every cycle, so a change applies from the next wait.
                // Zero sends back to back. A negative value makes Task.Delay throw outside this
                // catch, which ends the loop.
                await Task.Delay(TimeSpan.FromSeconds(IntervalSeconds), ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Sends one heartbeat, with numeric hardware metrics under `hwMetrics`. The agent owns
    /// unit conversion: RAM in GB (HardwareMonitor reports MB — divide by 1024), temps in °C.
    /// Network rates come from a RxBytes/TxBytes delta across two heartbeats, in kbps.
    /// </summary>
    internal async Task SendOnceAsync(CancellationToken ct)
    {
        var hw = _hardware.Current;
        var (broadcast, ip, mac) = WakeOnLanService.GetPrimaryNetwork();
        var version = AgentVersion;
        var osInfo = OsInfo;

        // Update status as a structured status/targetVersion/statusReason triple; all null when
        // no provider is set.
        var update = UpdateStatusProvider?.Invoke()
            ?? (status: (string?)null, targetVersion: (string?)null, reason: (string?)null);
        string? runtimeChangeId;
        string? runtimeChangeSource;
        lock (_runtimeSettingsChangeLock)
        {
            // The id is snapshotted here so the acknowledgement can be matched against exactly
            // what was sent.
            runtimeChangeId = _pendingRuntimeSettingsChangeId;
            runtimeChangeSource = _pendingRuntimeSettingsChangeSource;
        }
        var req = new HeartbeatRequest
        {
            AgentVersion = version, OsInfo = osInfo, MacAddress = mac, IpAddress = ip, BroadcastAddress = broadcast,
            KioskDegraded = KioskDegradedProvider?.Invoke(),
            KioskMode = RuntimeSettingsProvider?.Invoke().kioskMode ?? false,
            Autostart = RuntimeSettingsProvider?.Invoke().autostart ?? false,
            // Present while a change is pending; retransmitted after a failed heartbeat and
            // absent again once acknowledged.
            RuntimeSettingsChanged = runtimeChangeId is null ? null : true,
            RuntimeSettingsChangeId = runtimeChangeId,
            RuntimeSettingsChangeSource = runtimeChangeSource,
            UpdateStatus = update.status,
            UpdateTargetVersion = update.targetVersion,
            UpdateStatusReason = update.reason,
            AgentRollbackSupported = true,
            // null from the provider means this host can't tell — honest absence, not false.
            OnBattery = OnBatteryProvider?.Invoke()
        };

        // Only attach metrics when RamTotalMb is populated — otherwise the field is omitted so the
        // backend keeps its previous values instead of showing "0 GB / 0 %".
        if (hw.RamTotalMb != 0)
        {
            req.HwMetrics = new HwMetricsDto
            {
                CpuUsage = ClampPercent(hw.CpuUsagePercent),
                CpuTemp = hw.CpuTemperatureCelsius > 0 ? hw.CpuTemperatureCelsius : null,
                GpuTemp = hw.GpuTemperatureCelsius > 0 ? hw.GpuTemperatureCelsius : null,
                GpuUsage = ClampPercent(hw.GpuUsagePercent),
                RamUsage = MbToGb(hw.RamUsedMb),
                RamTotal = MbToGb(hw.RamTotalMb),
                // Disk %: sample the system drive; skipped when the drive isn't ready.
                DiskUsage = SampleDiskUsagePercent(),
                Network = SampleNetwork(),
                // Estimated total draw, rounded to 0.1 W. null while unknown, since 0 is a lie here.
                PowerWatts = hw.EstimatedTotalWatts > 0 ? Math.Round(hw.EstimatedTotalWatts, 1) : null,
                // Per-device estimates; null when unknown rather than a fake number.
                CpuPowerWatts = hw.CpuPowerWatts > 0 ? Math.Round(hw.CpuPowerWatts, 1) : null,
                GpuPowerWatts = hw.GpuPowerWatts > 0 ? Math.Round(hw.GpuPowerWatts, 1) : null
            };
        }

        // SendHeartbeatAsync returns false on an HTTP failure (the normal
        // while-backend-is-down case) as well as an unconfigured API key.
        if (await _api.SendHeartbeatAsync(req, ct))
        {
            // Only an acknowledged heartbeat counts as success, not merely a sent one.
            Interlocked.Exchange(ref _lastSuccessUtcTicks, DateTime.UtcNow.Ticks);

            // Retire only the exact change this payload carried. If another toggle replaced
            // it while the request was in flight, leave the newer one intact.
            if (runtimeChangeId is not null)
            {
                lock (_runtimeSettingsChangeLock)
                {
                    // Compare-and-clear: a newer id set during the request survives and rides the
                    // next heartbeat.
                    if (_pendingRuntimeSettingsChangeId == runtimeChangeId)
                    {
                        _pendingRuntimeSettingsChangeId = null;
                        _pendingRuntimeSettingsChangeSource = null;
                    }
                }
            }
        }
    }

    // Wall time of the most recent acknowledged heartbeat (UTC ticks); 0 until the first one
    // lands. Polled rather than published through an event so stop/start cycles cannot leak
    // subscriptions.
    private long _lastSuccessUtcTicks;

    /// <summary>
    /// Example: 16384 MB → 16.0 GB, 8000 MB → 7.81 GB. A negative input floors to 0.
    /// </summary>
    private static double MbToGb(long mb) => Math.Max(0, Math.Round(mb / 1024.0, 2));

    /// <summary>
    /// Bounds every percent field to 0..100 so a sensor glitch cannot make the backend reject
    /// the whole heartbeat.
    /// </summary>
    private static double ClampPercent(double v) => Math.Clamp(v, 0, 100);

    private static double? SampleDiskUsagePercent()
    {
        try
        {
            var systemDrive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
            if (string.IsNullOrEmpty(systemDrive)) return null;
            var drive = new DriveInfo(systemDrive);
            if (!drive.IsReady || drive.TotalSize <= 0) return null;
            // Example: 500 GB total with 125 GB free → 75.0 %. The TotalSize > 0 check above keeps
            // this division defined.
            return Math.Round(Math.Clamp((double)(drive.TotalSize - drive.TotalFreeSpace) / drive.TotalSize * 100.0, 0, 100), 1);
        }
        catch (Exception ex)
        {
            AgentLogger.Debug($"Disk usage sample failed: {ex.Message}");
            return null;
        }
    }

    private NetworkMetricsDto? SampleNetwork()
    {
        try
        {
            long totalRx = 0, totalTx = 0;
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only interfaces that are up and not loopback count. The total therefore changes
                // when interfaces come or go, which the clamp below absorbs.
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                var stats = nic.GetIPv4Statistics();
                totalRx += stats.BytesReceived;
                totalTx += stats.BytesSent;
            }

            var now = DateTime.UtcNow;
            NetworkMetricsDto? result = null;
            // The first sample only seeds the baseline and reports no network rate. A rate needs
            // two samples.
            if (_lastNetSampleUtc != DateTime.MinValue)
            {
                var elapsed = (now - _lastNetSampleUtc).TotalSeconds;
                if (elapsed > 0)
                {
                    // The network wire unit is kbps (kilobits/s), never bytes/s.
                    double rxKbps = Math.Max(0, (totalRx - _lastRxBytes) * 8.0) / 1000.0 / elapsed;
                    double txKbps = Math.Max(0, (totalTx - _lastTxBytes) * 8.0) / 1000.0 / elapsed;
                    result = new NetworkMetricsDto { RxKbps = Math.Round(rxKbps, 1), TxKbps = Math.Round(txKbps, 1) };
                }
            }

            // The baseline advances even when elapsed ≤ 0, so the next delta is measured from this
            // sample.
            _lastRxBytes = totalRx;
            _lastTxBytes = totalTx;
            _lastNetSampleUtc = now;
            return result;
        }
        catch (Exception ex)
        {
            AgentLogger.Debug($"Network sample failed: {ex.Message}");
            return null;
        }
    }

    public void Dispose()
    {
        // Dispose is idempotent. After it, Start throws instead of restarting.
        if (_disposed) return;
        _disposed = true;
        Stop();
    }

    // The SemVer string the agent reports.
    private static readonly string AgentVersion =
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
    /// <summary>
    /// Both values are computed once per process.
    /// </summary>
    private static readonly string OsInfo = System.Runtime.InteropServices.RuntimeInformation.OSDescription;
}
