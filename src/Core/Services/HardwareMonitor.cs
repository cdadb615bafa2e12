using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;

namespace mimeNo.Core.Services;

/// <summary>
/// Collects CPU/RAM/GPU/disk metrics per interval and exposes the latest snapshot.
///
/// GPU: read in-process via NVML when available, otherwise via <c>nvidia-smi</c>
/// at a coarser poll interval. CPU/disk come from performance counters, RAM from
/// the Win32 memory status.
/// </summary>
public sealed class HardwareMonitor : IDisposable
{
    private Timer? _timer;
    private PerformanceCounter? _cpuCounter;
    private PerformanceCounter? _diskReadCounter;
    private PerformanceCounter? _diskWriteCounter;
    private bool _gpuAvailable; // fallback path — only probed when NVML is absent
    private NvmlGpu? _nvml; // preferred GPU reader: nvml.dll in-process (no nvidia-smi.exe spawn)

    /// <summary>Latest hardware snapshot.</summary>
    public HardwareStats Current { get; private set; } = new();

    /// <summary>Fires on every collection tick (for live UI binding).</summary>
    public event Action<HardwareStats>? StatsUpdated;

    /// <summary>Starts the background collection loop.</summary>
    public void Start(int intervalSeconds)
    {
        // If counter creation fails, the fields stay null and CPU and disk read zero on every
        // tick.
        InitPerformanceCounters();

        // Times only the NVML open, for the startup log.
        var nvmlTimer = Stopwatch.StartNew();
        bool useNvml = true;
        try
        {
            useNvml = App.ConfigManager.Current.UseNvml;
        }
        catch { /* default on */ }

        // This text survives only when NVML is off by config; TryCreate overwrites it otherwise.
        string nvmlErr = "disabled by config (UseNvml=false)";

        // Gates the late retries in Collect; when false, NVML is never opened.
        _nvmlWanted = useNvml;
        if (useNvml)
            _nvml = NvmlGpu.TryCreate(out nvmlErr);

        // Only retry when nvml.dll EXISTS but loading failed. No GPU at all → never retry.
        bool nvmlRetryable = useNvml && _nvml == null &&
            !nvmlErr.Contains("not found", StringComparison.OrdinalIgnoreCase);
        // Without this, _nvmlRetryAt stays MaxValue and Collect never retries.
        if (nvmlRetryable) _nvmlRetryAt = DateTime.UtcNow.AddSeconds(60);

        long nvmlMs = nvmlTimer.ElapsedMilliseconds;

        // The probe spawns nvidia-smi with a 2.5 s cap, so Start can block that long when NVML is
        // absent.
        _gpuAvailable = _nvml != null || ProbeNvidiaSmi();
        int gpuPoll;
        // Floor of 5 s; 30 s when the config cannot be read.
        try { gpuPoll = Math.Max(5, App.ConfigManager.Current.GpuPollIntervalSeconds); }
        catch { gpuPoll = 30; }
        var gpuMode = _nvml != null
            ? $"nvml (in-process, init {nvmlMs}ms)"
            : _gpuAvailable ? $"nvidia-smi every {gpuPoll}s (nvml unavailable: {nvmlErr})" : "none";
        AgentLogger.Info($"HardwareMonitor started (driverless; gpu={gpuMode}, interval={intervalSeconds}s).");

        // The 1 s delay leaves a gap after the priming reads, so the first real sample is not
        // zero.
        _timer = new Timer(Collect, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(intervalSeconds));
    }

    private void InitPerformanceCounters()
    {
        try
        {
            _cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total", true);
            _diskReadCounter = new PerformanceCounter("PhysicalDisk", "Disk Read Bytes/sec", "_Total", true);
            _diskWriteCounter = new PerformanceCounter("PhysicalDisk", "Disk Write Bytes/sec", "_Total", true);

            // First read is always 0 — prime the counters.
            _cpuCounter.NextValue();
            _diskReadCounter.NextValue();
            _diskWriteCounter.NextValue();
        }
        catch (Exception ex)
        {
            AgentLogger.Warn("Performance counters unavailable: " + ex.Message);
        }
    }

    // Reentrancy guard: if a collection tick ever outruns the timer period (e.g. a
    // hung counter read), skip the overlapping tick instead of stacking work.
    private int _collecting;

    // In-process NVML: next (re)try time after a failed init / read streak, the
    // armed-and-unfired probe flag, and a good-reads counter that resets the
    // reopen budget (a healthy session must not eventually lose NVML).
    private DateTime _nvmlRetryAt = DateTime.MaxValue;
    private bool _nvmlWanted;
    private int _nvmlFailures;
    private int _nvmlReopens;
    // Monotonic flag: disposing the timer does not wait for an already-running
    // callback, so Collect could otherwise re-create NVML after Dispose ran.
    private volatile bool _disposed;
    private int _nvmlGoodReads;

    // Cached nvidia-smi readings between the coarser GPU polls (fallback path).
    private float _gpuTempC, _gpuUsagePct, _gpuPowerW, _gpuMemMb;
    private DateTime _lastGpuRead = DateTime.MinValue;

    private void Collect(object? state)
    {
        // One tick at a time: the Interlocked flag makes overlapping ticks a no-op.
        if (Interlocked.Exchange(ref _collecting, 1) == 1) return;
        using var perf = PerfScope.Begin("hw-collect", 300);
        try
        {
            var stats = new HardwareStats { Timestamp = DateTime.UtcNow };

            // RAM (driverless — Win32 GlobalMemoryStatusEx).
            var (ramUsed, ramTotal) = WinApiHelper.GetMemoryInfo();
            stats.RamUsedMb = ramUsed;
            stats.RamTotalMb = ramTotal;

            // CPU % and disk rates (driverless — performance counters). A failing
            // counter must not abort the whole snapshot.
            try
            {
                if (_cpuCounter != null) stats.CpuUsagePercent = _cpuCounter.NextValue();
                if (_diskReadCounter != null)
                    stats.DiskReadMbPerSec = _diskReadCounter.NextValue() / (1024f * 1024f);
                if (_diskWriteCounter != null)
                    stats.DiskWriteMbPerSec = _diskWriteCounter.NextValue() / (1024f * 1024f);
            }
            catch { /* keep prior/zero CPU & disk values */ }

            // Late-open retry: NVML may have failed to open at startup or been
            // closed after a failed read streak.
            if (!_disposed && _nvml == null && _nvmlWanted && DateTime.UtcNow >= _nvmlRetryAt
                && !LaunchTiming.IsLaunching) // never open it during a game launch
            {
                _nvml = NvmlGpu.TryCreate(out string? retryErr);
                _nvmlGoodReads = 0; // any open starts a fresh healthy-streak budget
                // Reopens 1 to 5 each schedule another attempt 60 s later. The sixth failure sets
                // MaxValue, and the budget resets only on good NVML reads, so retries stop for
                // good.
                if (_nvml == null)
                {
                    // Bounded retries: give up after 5 re-opens.
                    _nvmlRetryAt = ++_nvmlReopens <= 5
                        ? DateTime.UtcNow.AddSeconds(60)
                        : DateTime.MaxValue;
                }
                AgentLogger.Info(_nvml != null
                    ? "NVML re-opened - in-process GPU readings resumed."
                    : "NVML still unavailable (" + retryErr + ") - nvidia-smi meanwhile.");
            }

            // GPU: nvml.dll in-process every tick (cheap calls); falls back to the
            // cached nvidia-smi reader below when NVML is unavailable.
            if (_nvml != null)
            {
                // On a failed read, the GPU fields keep the snapshot's defaults for this tick.
                if (_nvml.TryRead(out float t, out float u, out float pw, out float mem))
                {
                    _nvmlFailures = 0;
                    // Equality fires once per streak; 30 consecutive good ticks are needed before
                    // the budget clears.
                    if (++_nvmlGoodReads == 30) _nvmlReopens = 0; // sustained health clears the open budget
                    stats.GpuTemperatureCelsius = t;
                    stats.GpuUsagePercent = u;
                    stats.GpuPowerWatts = pw;
                    stats.GpuMemoryUsedMb = mem;
                }
                else if (++_nvmlFailures >= 3)
                {
                    // Free the instance and re-open on retries; nvidia-smi keeps GPU
                    // stats meanwhile.
                    AgentLogger.Warn("NVML stopped answering (3 reads in a row) - closing it; nvidia-smi until it re-opens.");
                    try { _nvml.Dispose(); } catch { /* no-op */ }
                    _nvml = null;
                    _nvmlFailures = 0;
                    _nvmlGoodReads = 0; // the struggling streak must not reset the reopen budget
                    _nvmlRetryAt = ++_nvmlReopens <= 5
                        ? DateTime.UtcNow.AddSeconds(60)
                        : DateTime.MaxValue;
                    // When NVML opened at startup, nvidia-smi was never probed, so it must be
                    // checked now.
                    _gpuAvailable = ProbeNvidiaSmi();
                }
            }
            // Runs in the same tick that NVML was closed. During a game launch, the GPU fields
            // stay at their defaults.
            if (_nvml == null && _gpuAvailable && !LaunchTiming.IsLaunching)
            {
                // Fallback path refreshes at the coarse GpuPollIntervalSeconds cadence
                // and serves cached values on the ticks in between.
                int gpuPoll;
                // Read each tick so config changes apply without restarting; the 5 s floor is
                // applied below.
                try { gpuPoll = App.ConfigManager.Current.GpuPollIntervalSeconds; }
                catch { gpuPoll = 30; }
                // _lastGpuRead starts at MinValue, so the first fallback tick polls at once. The
                // timestamp is set even on a failed read, so a broken nvidia-smi is not respawned
                // every tick.
                if ((DateTime.UtcNow - _lastGpuRead) >= TimeSpan.FromSeconds(Math.Max(5, gpuPoll)))
                {
                    ReadNvidiaGpu(stats);
                    _lastGpuRead = DateTime.UtcNow;
                    _gpuTempC = stats.GpuTemperatureCelsius;
                    _gpuUsagePct = stats.GpuUsagePercent;
                    _gpuPowerW = stats.GpuPowerWatts;
                    _gpuMemMb = stats.GpuMemoryUsedMb;
                }
                else
                {
                    stats.GpuTemperatureCelsius = _gpuTempC;
                    stats.GpuUsagePercent = _gpuUsagePct;
                    stats.GpuPowerWatts = _gpuPowerW;
                    stats.GpuMemoryUsedMb = _gpuMemMb;
                }
            }

            // Estimated wall-draw: CPU scaled by the rated TDP and load, plus GPU
            // power, plus a fixed baseline, through the PSU efficiency, plus the
            // monitor's flat cost. CPU is estimated, so the total is an ESTIMATE.
            try
            {
                var cfg = App.ConfigManager.Current;
                // A TDP of 65 W at 50% load gives 32.5 W.
                double tdp = cfg.CpuTdpWatts > 0 ? cfg.CpuTdpWatts : 65d;
                stats.CpuPowerWatts = (float)(Math.Max(0f, stats.CpuUsagePercent) / 100f * tdp);
                // Values of 0.1 or less count as unset. Example: (32.5 + 150 GPU + 40 baseline) /
                // 0.88 ≈ 252.8, plus 25 monitor ≈ 277.8 W.
                double psu = cfg.PowerPsuEfficiency > 0.1 ? cfg.PowerPsuEfficiency : 0.88;
                stats.EstimatedTotalWatts = (float)((stats.CpuPowerWatts + stats.GpuPowerWatts
                    + cfg.PowerBaselineWatts) / psu + cfg.PowerMonitorWatts);
            }
            catch { /* no-op - power readings are best-effort */ }

            Current = stats; // atomic reference swap — readers see a complete snapshot.
            // Handlers run synchronously on the timer thread while the reentrancy flag is held, so
            // a slow handler causes later ticks to be skipped.
            StatsUpdated?.Invoke(stats);
        }
        catch (Exception ex)
        {
            AgentLogger.Error("Hardware collection error", ex);
        }
        finally
        {
            // Cleared in finally; a flag left set would turn every later tick into a no-op.
            Interlocked.Exchange(ref _collecting, 0);
        }
    }

    /// <summary>True when nvidia-smi is on the PATH (i.e. an NVIDIA GPU + driver is present).</summary>
    private static bool ProbeNvidiaSmi()
    {
        // Throws, and so returns false, when nvidia-smi cannot be started.
        try { return !string.IsNullOrWhiteSpace(RunNvidiaSmi("--query-gpu=name --format=csv,noheader")); }
        catch { return false; }
    }

    /// <summary>
    /// One nvidia-smi query: temperature, utilization, power draw, memory used.
    /// Output like "55, 12, 47.83, 1234" — unsupported fields read "[N/A]" and are skipped.
    /// </summary>
    private static void ReadNvidiaGpu(HardwareStats stats)
    {
        try
        {
            string? line = RunNvidiaSmi("--query-gpu=temperature.gpu,utilization.gpu,power.draw,memory.used --format=csv,noheader,nounits");
            if (string.IsNullOrWhiteSpace(line)) return;

            // "55, 12, 47.83, 1234" fills all four fields; an "[N/A]" field fails TryParseFloat and is left
            // unchanged. Only the first GPU's line arrives here.
            string[] f = line.Split(',');
            if (f.Length >= 1 && TryParseFloat(f[0], out float t)) stats.GpuTemperatureCelsius = t;
            if (f.Length >= 2 && TryParseFloat(f[1], out float u)) stats.GpuUsagePercent = u;
            if (f.Length >= 3 && TryParseFloat(f[2], out float p)) stats.GpuPowerWatts = p;
            if (f.Length >= 4 && TryParseFloat(f[3], out float m)) stats.GpuMemoryUsedMb = m;
        }
        catch (Exception ex) { AgentLogger.Debug("nvidia-smi read: " + ex.Message); }
    }

    private static string? RunNvidiaSmi(string args)
    {
        using var p = Process.Start(new ProcessStartInfo
        {
            FileName = "nvidia-smi",
            Arguments = args,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        });
        if (p == null) return null;
        // Both pipes are drained before waiting, so a full output buffer cannot stall the child.
        var stdoutTask = p.StandardOutput.ReadToEndAsync();
        var stderrTask = p.StandardError.ReadToEndAsync();
        // Watchdog: nvidia-smi can be slow or hang — bound it and move on.
        if (!p.WaitForExit(2500))
        {
            // The process may exit between the timeout and Kill, which then throws.
            try { p.Kill(entireProcessTree: true); } catch { }
            return null;
        }
        string stdout = stdoutTask.Wait(500) ? stdoutTask.Result : string.Empty;
        // Trim also removes the '\r' from Windows line endings.
        return stdout.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);
    }

    private static bool TryParseFloat(string s, out float value) =>
        float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    /// <summary>Stops background collection and releases the NVML handle.</summary>
    public void Dispose()
    {
        _disposed = true; // before disposing the timer: catches a callback already in flight
        _timer?.Dispose();
        _nvml?.Dispose();
        _cpuCounter?.Dispose();
        _diskReadCounter?.Dispose();
        _diskWriteCounter?.Dispose();
    }
}
