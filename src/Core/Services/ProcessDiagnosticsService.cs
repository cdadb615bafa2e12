using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using mimeNo.Core.Helpers;

namespace mimeNo.Core.Services {
    /// <summary>
    /// On-demand, deadline-bounded process diagnostics stream. It ticks once
    /// per <c>intervalSec</c> and emits <c>diagnostics:processes</c> over
    /// the existing agent connection. Each subscribe refreshes the deadline;
    /// the loop self-stops when the deadline lapses (so a closed PC dashboard
    /// doesn't leak a tick loop in the background).
    ///
    /// <para>CPU % per process is computed as the delta of
    /// <see cref="Process.TotalProcessorTime"/> between two successive
    /// ticks. First tick will report 0% for every process because
    /// there's no previous sample.</para>
    /// </summary>
    public sealed class ProcessDiagnosticsService : IDisposable {
        private static readonly TimeSpan KeepaliveGrace = TimeSpan.FromSeconds(20);
        private readonly ReservationConnector _connector;
        private readonly HardwareMonitor _hw;

        private readonly object _lock = new();
        private CancellationTokenSource? _cts;
        private DateTime _deadlineUtc;
        private int _intervalSec = 2;
        private int _topN = 20;

        // Last-sample state for delta-CPU computation.
        private readonly Dictionary<int, (TimeSpan cpu, DateTime ts)> _prevCpu = new();

        // Sensible bound — 1 s tick at the very lowest. Higher = lighter
        // load but slower UI.
        private const int MinIntervalSec = 1;
        private const int MaxIntervalSec = 10;
        // Keeps the payload small.
        private const int MaxTopN = 60;

        public ProcessDiagnosticsService(ReservationConnector connector, HardwareMonitor hw) {
            _connector = connector;
            _hw = hw;
        }

        /// <summary>
        /// Start (or refresh the deadline of) the streamer. Subsequent
        /// calls update interval/topN and push the deadline out — this is
        /// the desired "subscribe again to keep listening" behaviour.
        /// </summary>
        public void Start(int? intervalSec = null, int? topN = null) {
            lock (_lock) {
                // A null argument keeps the previous value. Interval is held to 1..10 s and topN
                // to 1..60.
                _intervalSec = Math.Clamp(intervalSec ?? _intervalSec, MinIntervalSec, MaxIntervalSec);
                _topN        = Math.Clamp(topN        ?? _topN,        1, MaxTopN);
                // The deadline is one interval plus the 20 s grace from now. With intervalSec 2
                // the loop ends about 22 s after the last Start unless another Start pushes it
                // out.
                _deadlineUtc = DateTime.UtcNow + TimeSpan.FromSeconds(_intervalSec) + KeepaliveGrace;
                // If the loop is already running, only the settings and deadline change here. The
                // loop reads them under the lock at the start of its next tick.
                if (_cts != null && !_cts.IsCancellationRequested) return;
                _cts = new CancellationTokenSource();
                // A fresh loop starts without baselines, so its first tick reports 0% for every
                // process.
                _prevCpu.Clear();
                var token = _cts.Token;
                _ = Task.Run(() => LoopAsync(token));
                AgentLogger.Info($"ProcessDiagnostics streaming started (every {_intervalSec}s, top {_topN}).");
            }
        }

        /// <summary>Hard-stop the loop. Does nothing if not running.</summary>
        public void Stop() {
            lock (_lock) {
                if (_cts == null) return;
                try { _cts.Cancel(); _cts.Dispose(); } catch { /* ignore */ }
                _cts = null;
                _prevCpu.Clear();
                AgentLogger.Info("ProcessDiagnostics streaming stopped.");
            }
        }

        private async Task LoopAsync(CancellationToken ct) {
            while (!ct.IsCancellationRequested) {
                int interval, topN;
                lock (_lock) {
                    // The deadline is checked before each collection, so no snapshot is sent once
                    // the keepalive has lapsed.
                    if (DateTime.UtcNow > _deadlineUtc) break;
                    interval = _intervalSec;
                    topN     = _topN;
                }
                try {
                    var payload = Collect(topN);
                    await _connector.TryEmitAsync("diagnostics:processes", payload);
                }
                catch (Exception ex) {
                    AgentLogger.Debug("ProcessDiagnostics tick failed: " + ex.Message);
                }
                // The wait takes the token, so Stop ends it at once instead of after a full
                // interval.
                try { await Task.Delay(TimeSpan.FromSeconds(interval), ct); }
                catch (OperationCanceledException) { break; }
            }
            // Self-clean: only null out if we still own the cts (someone
            // may have restarted while we were exiting).
            lock (_lock) {
                // Token equality identifies the source. After a Stop and a new Start, the old loop
                // sees a different token and leaves the new source alone.
                if (_cts != null && _cts.Token == ct) {
                    try { _cts.Dispose(); } catch { }
                    _cts = null;
                    _prevCpu.Clear();
                    AgentLogger.Info("ProcessDiagnostics streaming stopped (keepalive lapsed).");
                }
            }
        }

        /// <summary>
        /// Builds one snapshot. Wraps per-process property reads in
        /// try/catch because some processes throw <see cref="InvalidOperationException"/>
        /// when their handle has been reaped between <c>GetProcesses()</c>
        /// and the property access — this is normal under high churn.
        /// </summary>
        private object Collect(int topN) {
            var now = DateTime.UtcNow;
            // At least one core, so the CPU divisor is never zero.
            int cores = Math.Max(1, Environment.ProcessorCount);
            var seen = new HashSet<int>();
            var raw = new List<(int pid, string name, double cpu, int ramMb)>(256);

            foreach (var p in Process.GetProcesses()) {
                try {
                    int pid = p.Id;
                    seen.Add(pid);
                    TimeSpan cpuTime;
                    long ws;
                    try {
                        cpuTime = p.TotalProcessorTime;
                        ws      = p.WorkingSet64;
                    } catch {
                        // Some system processes deny access — skip them so we
                        // don't pollute the list with "(0%, 0 MB)" rows.
                        continue;
                    }

                    double cpuPct = 0;
                    lock (_lock) {
                        if (_prevCpu.TryGetValue(pid, out var prev)) {
                            var deltaWallMs = (now - prev.ts).TotalMilliseconds;
                            if (deltaWallMs > 0) {
                                double deltaCpuMs = (cpuTime - prev.cpu).TotalMilliseconds;
                                // The CPU share is spread over all cores. For example, 600 ms of CPU
                                // over 2000 ms on 4 cores gives 600 / 8000 * 100 = 7.5. A reused PID
                                // can yield a negative delta, which is clamped to 0.
                                cpuPct = Math.Clamp(deltaCpuMs / (deltaWallMs * cores) * 100.0, 0, 100);
                            }
                        }
                        // The sample is stored even on first sight, so the next tick has a baseline.
                        _prevCpu[pid] = (cpuTime, now);
                    }

                    // Working set is truncated to whole MiB, so 1.9 MiB reports as 1.
                    raw.Add((pid, p.ProcessName, Math.Round(cpuPct, 1), (int)(ws / (1024 * 1024))));
                }
                catch { /* per-process access races; ignore */ }
                finally { try { p.Dispose(); } catch { } }
            }

            // Forget dead PIDs so the dictionary doesn't grow forever.
            lock (_lock) {
                foreach (var stalePid in _prevCpu.Keys.Where(k => !seen.Contains(k)).ToList())
                    _prevCpu.Remove(stalePid);
            }

            // Top N by CPU then RAM as tiebreaker.
            var processes = raw
                .OrderByDescending(r => r.cpu)
                .ThenByDescending(r => r.ramMb)
                .Take(topN)
                .Select(r => new { pid = r.pid, name = r.name, cpu = r.cpu, ramMb = r.ramMb })
                .ToArray();

            var hw = _hw.Current;
            return new {
                ts               = now.ToString("o"),
                cpuPercent       = Math.Round((double)Math.Clamp(hw.CpuUsagePercent, 0f, 100f), 1),
                gpuPercent       = Math.Round((double)Math.Clamp(hw.GpuUsagePercent, 0f, 100f), 1),
                ramUsedMb        = hw.RamUsedMb,
                ramTotalMb       = hw.RamTotalMb,
                processTotalCount = raw.Count,
                processes        = processes
            };
        }

        public void Dispose() => Stop();
    }
}
