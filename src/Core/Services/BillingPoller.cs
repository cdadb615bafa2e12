using System;
using System.Threading;
using System.Threading.Tasks;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;

namespace mimeNo.Core.Services
{
    /// <summary>
    /// Periodically calls <see cref="AgentApiClient.GetCurrentBillingResultAsync"/>
    /// while an active session exists.
    ///
    /// Events:
    ///   Updated → backend reported an active session
    ///   Cleared → backend reported no session (once, latched; re-armed by
    ///             the next active result)
    ///   SessionEndedDetected → backend has reported "no session" for
    ///             ≥ ~30s while polling — the lock/ended event was
    ///             likely lost; callers treat it as a soft-lock trigger
    /// </summary>
    public sealed class BillingPoller : IDisposable
    {
        private readonly AgentApiClient _api;
        private CancellationTokenSource? _cts;
        private bool _disposed;

        // Edge-detection latch for Cleared, so the loop fires it once per
        // session rather than once per poll while no session exists.
        private bool _clearedLatched;

        // Consecutive polls (this session) that came back NoSession.
        // Reset by any Active result.
        private int _noSessionStreak;

        // Edge-detection latch for SessionEndedDetected, mirroring
        // _clearedLatched: fire once per no-session streak, re-arm on Active.
        private bool _softLockLatched;

        private Task? _loop;

        public event Action<CurrentBillingDto>? Updated;
        public event Action? Cleared;
        public event Action? SessionEndedDetected;

        /// <summary>
        /// True while the poll loop is live.
        /// </summary>
        public bool IsRunning =>
            _cts is { IsCancellationRequested: false } && _loop is not null
            && !_loop.IsCompleted;

        /// <summary>True when the last poll attempt failed (e.g. the backend
        /// is unreachable), so there is no billing data at all.
        /// Distinct from "polled fine, backend says NoSession".</summary>
        public bool IsStale { get; private set; }

        /// <summary>Fires on every Stale transition (true = last poll failed,
        /// false = recovered).</summary>
        public event Action<bool>? StaleChanged;

        private void SetStale(bool stale)
        {
            // Fires only on transitions. IsStale starts false, so a first successful poll raises
            // nothing.
            if (IsStale == stale) return;
            IsStale = stale;
            try { StaleChanged?.Invoke(stale); } catch { /* UI handler errors isolated */ }
        }

        /// <summary>
        /// Number of consecutive "no session" polls that make the poller
        /// signal a likely-lost event. Computed from the configured interval
        /// so the grace window stays accurate regardless of IntervalSeconds.
        /// </summary>
        private int SoftLockThresholdTicks =>
            Math.Max(2, (int)Math.Ceiling((double)SoftLockGraceSeconds / Math.Max(1, IntervalSeconds)));

        /// <summary>
        /// Read on every pass, so a change applies from the next wait. With the defaults the
        /// soft-lock threshold is ceil(30 / 10) = 3 ticks. At 60s, ceil(0.5) = 1 is raised to the
        /// floor of 2 ticks, about 120s. A value of 0 is divided as 1.
        /// </summary>
        public int IntervalSeconds { get; set; } = 10;
        public int SoftLockGraceSeconds { get; set; } = 30;

        private readonly object _lock = new();

        public BillingPoller(AgentApiClient api) => _api = api;

        public void Start()
        {
            CancellationToken token;
            lock (_lock)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(BillingPoller));
                if (IsRunning) return;
                // All latches are reset here, so the first NoSession poll of a new run raises
                // Cleared again.
                _clearedLatched = false;
                _noSessionStreak = 0;
                _softLockLatched = false;

                // A source left behind by a loop that has already ended is cancelled and released
                // before it is replaced.
                try { _cts?.Cancel(); _cts?.Dispose(); }
                catch { /* swallow */ }

                _cts = new CancellationTokenSource();
                token = _cts.Token;
                _loop = Task.Run(() => LoopAsync(token), token);
                AgentLogger.Info($"BillingPoller started (every {IntervalSeconds}s).");
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                if (_cts is null) return;
                _cts.Cancel();
                _cts.Dispose();
                _cts = null;
            }
            // Raised outside the lock so that handlers don't run while it is held. It is never
            // raised if the poller was never started.
            Cleared?.Invoke();
            AgentLogger.Info("BillingPoller stopped.");
        }

        private async Task LoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var result = await _api.GetCurrentBillingResultAsync(ct);
                    switch (result.Status)
                    {
                        case BillingStatus.Active:
                            SetStale(false);
                            _clearedLatched = false;
                            _noSessionStreak = 0;
                            _softLockLatched = false;
                            // Updated fires on every Active poll, not only when the billing data
                            // changes.
                            Updated?.Invoke(result.Billing!);
                            break;

                        case BillingStatus.NoSession:
                            SetStale(false);
                            if (!_clearedLatched)
                            {
                                _clearedLatched = true;
                                Cleared?.Invoke();
                            }
                            // After a sustained "no session" streak, tell the
                            // tray to soft-lock once.
                            _noSessionStreak++;
                            if (!_softLockLatched && _noSessionStreak >= SoftLockThresholdTicks)
                            {
                                _softLockLatched = true;
                                // With the defaults this logs "~30s" after 3 × 10s. The figure
                                // counts polls, not wall time.
                                AgentLogger.Warn(
                                    $"Billing shows no session for ~{_noSessionStreak * IntervalSeconds}s while polling — " +
                                    "a lock/ended event was likely lost; signalling soft-lock.");
                                try { SessionEndedDetected?.Invoke(); }
                                catch (Exception ex)
                                {
                                    AgentLogger.Warn("SessionEndedDetected handler: " + ex.Message);
                                }
                            }
                            break;

                        // Error polls and thrown exceptions leave _noSessionStreak untouched, so
                        // an outage in the middle of a no-session streak neither extends it nor
                        // breaks it.
                        case BillingStatus.Error:
                            // Backend unreachable: no billing data — go stale,
                            // but deliberately don't raise Cleared.
                            SetStale(true);
                            break;
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (Exception ex)
                {
                    // Only cancellation of ct exits quietly. Any other cancellation lands here and
                    // counts as a failed poll.
                    AgentLogger.Warn("Billing poll failed: " + ex.Message);
                    SetStale(true);
                }

                // Cancelling during the wait ends the loop without another poll.
                try { await Task.Delay(TimeSpan.FromSeconds(IntervalSeconds), ct); }
                catch (OperationCanceledException) { break; }
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            // Set before Stop so that a Start after disposal throws. A second Dispose is a no-op.
            _disposed = true;
            Stop();
        }
    }
}
