/*
 * Starts the backend-driven reservation flow once agent auth yields a token, wires handlers onto
 * connector, billing, launcher, tracker and QR events, and starts the background services that
 * depend on that wiring. A five-second dispatcher timer watches socket and HTTP health, shows a
 * no-connection badge after a grace period, and probes with jittered exponential backoff until
 * recovery. Session warnings and low-balance messages become notifications, HUD updates, over-game
 * toasts and a sound. At package end the player can buy, finish or keep playing, and buying runs
 * an end-then-start switch whose running task and 20-second hold keep SwitchingPackage true and so
 * block cleanup warming.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;
using mimeNo.Core.Services;
using mimeNo.UI;
using mimeNo.UI.Dialogs;
using mimeNo.UI.Pages;
using mimeNo.UI.Services;
using Windows.Graphics;

namespace mimeNo;

/// <summary>Kiosk-lite entry point.</summary>
public partial class App : Application
{
    /// <summary>
    /// Returns true when the flow is already running or starts now, and false when auth gives no
    /// token or throws; the started flag stays false in those cases, so a later call tries again.
    /// </summary>
    private async Task<bool> TryStartReservationFlowOnceAsync()
    {
        if (_reservationFlowStarted) return true;
        try
        {
            var token = await AgentAuth.EnsureValidAsync();
            if (string.IsNullOrEmpty(token))
            {
                AgentLogger.Warn("Agent auth returned no token — reservation flow deferred.");
                return false;
            }
        }
        catch (Exception ex)
        {
            AgentLogger.Warn($"Agent auth not reachable — reservation flow deferred: {ex.Message}");
            return false;
        }

        // Set before anything is subscribed, so every later call returns at the guard and the
        // handlers are never attached twice.
        _reservationFlowStarted = true;

        // Handlers are attached before the station refresh and before the connector starts, so no
        // early event arrives without a subscriber.
        WireReservationEvents();
        AgentStationDto? bootStation = null;
        try { bootStation = await StationContext.RefreshAsync(); }
        catch (Exception ex) { AgentLogger.Warn($"Initial /agent/station failed: {ex.Message}"); }
        // The hold has to be armed before ReservationConnector.StartAsync below, which is why this
        // check comes ahead of the connector start. The status is compared exactly here, while the
        // IDLE check below ignores case.
        if (bootStation?.Status == "ACTIVE" && !_sessionAuthedThisRun)
        {
            _pendingReauthRestore = true;
            AgentLogger.Info("Boot: backend shows station ACTIVE with no auth this run — arming re-auth hold before the socket connects.");
        }

        await Cleanup.RefreshPolicyAsync();
        // Warming is requested only when the backend reports the station idle; a null station from
        // a failed refresh skips it.
        if (string.Equals(bootStation?.Status, "IDLE", StringComparison.OrdinalIgnoreCase))
            Cleanup.EnsureWarmAsync("boot");

        Updater.IntervalMinutes = ConfigManager.Current.UpdateCheckIntervalMinutes;
        Updater.RequireBundleChecksum = ConfigManager.Current.RequireUpdateChecksum;
        // Insecure transport is forced off, and the config flag only produces a warning.
        Updater.AllowInsecureTransport = false;
        if (ConfigManager.Current.AllowInsecureUpdateTransport)
            AgentLogger.Warn("config.AllowInsecureUpdateTransport is ignored in release builds.");
        // A non-empty built-in allowlist wins; the configured list is used only when the built-in
        // one is empty.
        Updater.HostAllowlist = ReleaseTrust.UpdateHostAllowlist.Count > 0
            ? ReleaseTrust.UpdateHostAllowlist
            : ConfigManager.Current.UpdateHostAllowlist;
        // The value is trimmed and lower-cased first, so " WarnOnly " maps to WarnOnly; null,
        // empty or any other text falls back to Enforce.
        Updater.SignaturePolicy = ConfigManager.Current.UpdateSignaturePolicy?.Trim().ToLowerInvariant() switch
        {
            "warnonly" => UpdateService.SignatureEnforcement.WarnOnly,
            "off" => UpdateService.SignatureEnforcement.Off,
            _ => UpdateService.SignatureEnforcement.Enforce,
        };
        // Updater settings are applied either way, but the updater runs only with AutoUpdate on.
        if (ConfigManager.Current.AutoUpdate) Updater.Start();

        await ReservationConnector.StartAsync();
        StartConnectivityWatcher();
        DiskSpaceReporter.Start();
        // Heartbeat and billing poller share the hardware report interval.
        Heartbeat.IntervalSeconds = ConfigManager.Current.HardwareReportIntervalSeconds;
        Heartbeat.Start();
        BillingPoller.IntervalSeconds = ConfigManager.Current.HardwareReportIntervalSeconds;
        BillingPoller.SoftLockGraceSeconds = ConfigManager.Current.BillingSoftLockGraceSeconds;
        // The interval is floored at 10 seconds and converted to milliseconds: a configured 3
        // gives 10,000 ms, and 30 gives 30,000 ms.
        var reconcileMs = Math.Max(10, ConfigManager.Current.StationReconcileIntervalSeconds) * 1000;
        // The threading timer fires on a pool thread, so the reconcile is queued onto the
        // dispatcher; with no dispatcher the tick does nothing.
        _idleReconcileTimer = new Timer(_ => _dispatcher?.TryEnqueue(() => _ = ReconcileIdleAsync()),
            null, reconcileMs, reconcileMs);
        // Passes the customer id, or null when the profile is cleared, so tracked play is tied to
        // the logged-in customer.
        CustomerProfileStore.ProfileChanged += p => GameTracker.SetLoggedInCustomer(p?.Id);
        // Records game state for the quick-app handler below, clears the launch gate once a game
        // is up, and brings back the kiosk window when the last tracked game exits in kiosk or
        // custom-shell mode.
        GameTracker.GameActivityChanged += running =>
        {
            _gameRunning = running;
            if (running) GameLauncher.ClearLaunchGate();
            Restrictions.SetGameRunning(running);
            if (!running && (ConfigManager.Current.KioskMode || ShellManager.IsCustomShell))
            _dispatcher?.TryEnqueue(() =>
            {
                AgentLogger.Info("All tracked games exited — restoring the kiosk window.");
                _mainWindow?.RestoreKioskWindow();
            });
        };
        GameTracker.SessionlessPlayDetected += play => _dispatcher?.TryEnqueue(async () => await OnSessionlessPlayDetectedAsync(play));
        GameTracker.GamesDirectoryProvider = () => ConfigManager.Current.GamesDirectory;
        GameTracker.Start(ConfigManager.Current.GameTrackingIntervalSeconds);

        // Restores the kiosk window only when no game is running and the station is in kiosk or
        // custom-shell mode.
        QuickApps.AllAppsClosed += () => _dispatcher?.TryEnqueue(() =>
        {
            if (_gameRunning) return;
            if (!ConfigManager.Current.KioskMode && !ShellManager.IsCustomShell) return;
            AgentLogger.Info("All launched quick-apps closed — restoring the kiosk window.");
            _mainWindow?.RestoreKioskWindow();
        });

        AgentLogger.Info("Reservation flow started.");
        return true;
    }

    /// <summary>
    /// Attaches every subscription exactly once; nothing here unsubscribes, so it relies on the
    /// started flag to avoid duplicate handlers.
    /// </summary>
    private void WireReservationEvents()
    {
        ReservationConnector.ReservationShow += OnReservationShowSignal;
        ReservationConnector.ReservationUpdated += OnReservationUpdatedSignal;
        ReservationConnector.ReservationCancelled += OnReservationCancelSignal;
        ReservationConnector.Unlocked += OnUnlockedSignalAsync;
        ReservationConnector.Locked += OnLockedSignalAsync;
        // Locked has three subscribers, this one, the one above and the lambda below, and Unlocked
        // has two.
        ReservationConnector.Locked += OnLockBillingStop;
        ReservationConnector.ConnectivityChanged += OnConnectivityChanged;
        // Reconciled events with a null station are dropped before reaching the handler.
        ReservationConnector.Reconciled += (stat, active) => { if (stat != null) OnReconciledSignal(stat, active); };
        ReservationConnector.RuntimeSettingsUpdated += OnStationRuntimeSettingsChangedAsync;
        ReservationConnector.OrderStatusChanged += OnSessionOrderStatusSignal;
        // Both lock and unlock also queue the session-ended handling onto the dispatcher and
        // return a completed task at once.
        ReservationConnector.Unlocked += _ =>
        {
            _dispatcher?.TryEnqueue(() => OnBackendConfirmedSessionEnded());
            return Task.CompletedTask;
        };
        ReservationConnector.Locked += _ =>
        {
            _dispatcher?.TryEnqueue(() => OnBackendConfirmedSessionEnded());
            return Task.CompletedTask;
        };
        BillingPoller.Updated += OnLiveBillingCore;
        BillingPoller.Cleared += OnBillingCleared;
        BillingPoller.SessionEndedDetected += OnSessionEndedFromServer;
        // A launch counts as in-session whenever a billing snapshot exists.
        GameLauncher.ActiveSessionCheck = () => LatestBilling is not null;
        // Warming is allowed only with no billing snapshot and no package switch under way, or
        // within its hold.
        Cleanup.WarmAllowedCheck = () => LatestBilling is null && !SwitchingPackage;
        // Reports kiosk as on when either kiosk mode or a custom shell is active, paired with the
        // Steam auto-launch setting.
        HeartbeatService.RuntimeSettingsProvider = () =>
            (ConfigManager.Current.KioskMode || ShellManager.IsCustomShell, ConfigManager.Current.KioskAutoLaunchSteam);
        HeartbeatService.KioskDegradedProvider = () => _mainWindow?.KioskDegraded ?? false;

        // The two degrade handlers run in subscription order: the immediate heartbeat report
        // first, then the local fallback.
        Restrictions.SustainedKioskDegrade += () => Heartbeat.ReportKioskDegradedNow();
        Restrictions.SustainedKioskDegrade += OnDegradedToKiosk;

        HeartbeatService.UpdateStatusProvider = MapUpdateStatusForHeartbeat;
        GameLauncher.SessionBlocked += OnInsufficientBalance;
        GameLauncher.LaunchFailed += OnGameLaunchFailedSignal;
        // Each fired launch triggers an immediate reconcile so the backend state catches up.
        GameLauncher.LaunchFired += () => _dispatcher?.TryEnqueue(() => { _ = ReservationConnector.ReconcileNowAsync(); });
        GameLauncher.LaunchBusy += OnGameLaunchBusy;
        SteamManager.SignInRequired += OnGameLaunchSteamSignIn;
        QrRotator.QrUpdated += OnQrUpdate;
        QrRotator.QrCleared += OnQrInvalidated;
        ReservationConnector.MaintenanceChanged += OnMaintenance;
        ReservationConnector.SessionWarning += OnSessionWarningUi;
        ReservationConnector.MessageReceived += OnMessageSignalUi;
        ReservationConnector.LowBalanceWarning += OnLowBalanceUi;
        ReservationConnector.BalanceUpdated += OnBalanceUpdateSignalUi;
        ReservationConnector.RefreshRequested += TriggerRefreshAll;
        ReservationConnector.CollectLogsRequested += OnCollectLogsRequested;
        ReservationConnector.DiagnosticsStartRequested += (s, e) => OnDiagnosticsStartRequested(s, e);
        ReservationConnector.DiagnosticsStopRequested += OnDiagnosticsStopRequested;
        ReservationConnector.RestartRequested += OnPowerRestartSignalAsync;
        ReservationConnector.ShutdownRequested += OnPowerShutdownSignalAsync;
        ReservationConnector.LaunchGameRequested += OnLaunchGameRequested;
        ReservationConnector.UpdateGameManifestsRequested += OnUpdateGameManifestsRequested;
        ReservationConnector.SyncGameRequested += OnSyncGameRequested;
        ReservationConnector.BecomeContentSourceRequested += OnBecomeContentSourceRequested;
        ReservationConnector.WakeStationRequested += OnWakeStationRequested;
        ReservationConnector.UpdateAvailableRequested += OnUpdateAvailable;
        ReservationConnector.RestrictionsUpdated += () => _ = ApplyKioskProfileAsync();
        ReservationConnector.CleanupPolicyUpdated += OnCleanupPolicyUpdated;
        ReservationConnector.OverlayConfigUpdated += () => _dispatcher?.TryEnqueue(() => ApplyOverlayConfigAsync());
        ReservationConnector.CancelGameSyncRequested += OnCancelGameSyncRequested;

        // Initial fetches run after all subscriptions are in place; later pushes call the same
        // methods again.
        _ = ApplyKioskProfileAsync();

        _ = ApplyOverlayConfigAsync();
    }

    /// <summary>
    /// A null profile leaves the current restrictions as they are, and failures are logged only at
    /// debug level.
    /// </summary>
    private static async Task ApplyKioskProfileAsync()
    {
        try
        {
            var profile = await AgentApi.GetRestrictionsAsync();
            if (profile is not null) Restrictions.SetProfile(profile);
        }
        catch (Exception ex) { AgentLogger.Debug($"ApplyKioskProfile: {ex.Message}"); }
    }

    /// <summary>
    /// The lock screen is created first when maintenance starts, so the message has a target;
    /// ending maintenance only hides it if one exists.
    /// </summary>
    private void OnMaintenanceChanged(MaintenancePayload m)
    {
        if (m.Active)
        {
            EnsureLockScreen();
            GetLockScreen()?.ShowMaintenance(m.Message);
        }
        else GetLockScreen()?.HideMaintenance();
    }

    /// <summary>
    /// Repeat calls do nothing, and without a dispatcher no watcher is created; the timer ticks on
    /// the dispatcher thread.
    /// </summary>
    private void StartConnectivityWatcher()
    {
        if (_connWatcher is not null || _dispatcher is null) return;
        _connWatcher = _dispatcher.CreateTimer();
        _connWatcher.Interval = TimeSpan.FromSeconds(5);
        _connWatcher.Tick += (_, _) => OnConnectivityTick();
        _connWatcher.Start();
    }

    /// <summary>
    /// The backend counts as reachable when the socket is connected or an HTTP heartbeat succeeded
    /// within HttpHealthyWindow. This is async void, so every exception is caught here.
    /// </summary>
    private async void OnConnectivityTick()
    {
        try
        {
            var httpHealthy = Heartbeat.HttpHealthyWithin(HttpHealthyWindow);
            if (ReservationConnector.IsConnected || httpHealthy)
            {
                // Any healthy tick restarts the grace period from zero.
                _disconnectedSinceUtc = null;
                if (_backendDown)
                {
                    var act = BackendRecoveryPolicy.Evaluate(httpHealthy, ReservationConnector.IsConnected);
                    if (act == BackendRecoveryAction.Recovered) OnBackendRecovered();
                    else if (act == BackendRecoveryAction.Probe) await TryRecoveryProbeAsync();
                }
                return;
            }
            // The first unhealthy tick records when the outage began; the down state is declared
            // only after BackendDownGrace of unbroken unhealthy ticks.
            _disconnectedSinceUtc ??= DateTime.UtcNow;
            if (!_backendDown && DateTime.UtcNow - _disconnectedSinceUtc.Value >= BackendDownGrace)
            {
                _backendDown = true;
                // Backoff is reset so the first recovery probe may run on the next eligible tick.
                _recoveryAttempt = 0;
                _nextRecoveryProbeUtc = DateTime.MinValue;
                ShowBackendDownUi();
            }
        }
        catch (Exception ex)
        {
            AgentLogger.Warn($"Connectivity tick failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Probes are skipped until the backoff time has passed, and the Interlocked flag lets only one
    /// run at a time while ticks keep arriving during the await.
    /// </summary>
    private async Task TryRecoveryProbeAsync()
    {
        if (DateTime.UtcNow < _nextRecoveryProbeUtc) return;
        if (Interlocked.Exchange(ref _recoveryBusy, 1) == 1) return;
        try { await ReservationConnector.ReconcileNowAsync(); }
        catch (Exception ex) { AgentLogger.Debug($"Recovery reconcile failed: {ex.Message}"); }
        finally
        {
            // Backoff advances only while the down flag is still set after the reconcile.
            if (_backendDown)
            {
                _recoveryAttempt++;
                // Delay is 2 raised to the attempt count capped at 6, then at most 60 seconds:
                // attempt 1 gives 2 s, attempt 3 gives 8 s, and attempt 6 gives 64 capped to 60.
                // Up to 30% jitter is added, so 60 becomes 60 to 78 seconds.
                var delaySec = Math.Min(Math.Pow(2, Math.Min(_recoveryAttempt, 6)), 60);
                _nextRecoveryProbeUtc = DateTime.UtcNow.AddSeconds(delaySec + Random.Shared.NextDouble() * 0.3 * delaySec);
            }
            Interlocked.Exchange(ref _recoveryBusy, 0);
        }
    }

    /// <summary>
    /// The badge window is created once and reused, and its text depends on whether a session is
    /// active.
    /// </summary>
    private void ShowBackendDownUi()
    {
        AgentLogger.Warn("Backend unreachable beyond grace — showing the no-connection popup.");
        _maintBadge ??= new UI.MaintenanceBadgeWindow();
        _maintBadge.SetText(Localizer.L(Updater.SessionActive ? "conn.badge" : "conn.badgeIdle"));
        _maintBadge.ShowBadge();
    }

    /// <summary>
    /// Does nothing unless the backend was marked down, then clears the same state that the down
    /// transition set.
    /// </summary>
    private void OnBackendRecovered()
    {
        if (!_backendDown) return;
        _backendDown = false;
        _disconnectedSinceUtc = null;
        _recoveryAttempt = 0;
        _nextRecoveryProbeUtc = DateTime.MinValue;
        HideBackendDownUi();
        AgentLogger.Info("Backend recovered — technical-works UI dismissed.");
    }

    private void HideBackendDownUi() => _maintBadge?.HideBadge();

    /// <summary>
    /// Drops warnings aimed at another session; a warning without a session id is always accepted.
    /// </summary>
    private void OnSessionWarning(SessionWarningPayload w)
    {
        if (!string.IsNullOrEmpty(w.SessionId)
            && !string.Equals(w.SessionId, LatestBilling?.SessionId, StringComparison.OrdinalIgnoreCase))
        {
            AgentLogger.Warn($"session:warning for session {w.SessionId} ignored — this station's session " +
                             $"is {LatestBilling?.SessionId ?? "(none)"}.");
            return;
        }
        // A default EndTime means none was sent, so the previous end time is kept.
        if (w.EndTime != default) SessionEndsAt = UtcTime.AsUtc(w.EndTime);
        var mins = w.RemainingMin;

        var b = LatestBilling;
        // Active time is elapsed time minus paused time. Started 90 s ago with 40 s paused gives
        // 50,000 ms, under 60,000, so only the HUD updates.
        if (b is not null && (long)(DateTime.UtcNow - b.StartedAt).TotalMilliseconds - b.PausedMs < 60_000)
        {
            AgentLogger.Debug($"session:warning at session start ({mins} min left) — suppressing the toast (countdown covers it).");
            EnsureHud().SetRemaining(mins);
            return;
        }
        var head = mins <= 1 ? Localizer.L("app.sessionEnding") : string.Format(Localizer.L("app.minutesLeft"), mins);
        // Prefers the stored end time and falls back to the payload's.
        var endAt = SessionEndsAt is DateTime knownEnd ? knownEnd : w.EndTime;
        var detail = string.Format(Localizer.L("app.sessionEndsAt"), endAt.ToLocalTime().ToString("HH:mm"));
        NotificationService.ShowWarning(head, detail);
        EnsureHud().SetRemaining(mins);
        var toastHead = mins <= 1 ? Localizer.L("toast.sessionEnding") : string.Format(Localizer.L("toast.minutesLeft"), mins);
        // The tariff's billing type wins over the snapshot's own.
        var pkgBilling = LatestBilling?.Tariff?.BillingType ?? LatestBilling?.BillingType;
        var isPackage = string.Equals(pkgBilling, "PACKAGE", StringComparison.OrdinalIgnoreCase);
        var hasBalance = CustomerProfileStore.Balance > 0;
        // A package with a positive balance will roll on, so the extend-hotkey hint is shown only
        // otherwise, and only when the backend has sent a chord.
        var toastDetail = (isPackage && hasBalance)
            ? Localizer.L("toast.packageContinues")
            : string.IsNullOrWhiteSpace(_overlayConfig.Hotkey) ? ""
            : string.Format(Localizer.L("toast.extendHint"), _overlayConfig.Hotkey);
        (_gameToast ??= new UI.GameToastWindow()).Show("\uE823", toastHead, toastDetail, 6, ToastAccent(mins));
        AlertSound.Play();
    }

    /// <summary>
    /// Shows a toast over the game only while a game is running; false tells the caller to use its
    /// own toast, including after a failure.
    /// </summary>
    public static bool TryShowGameToast(string glyph, string title, string? detail, double seconds, Windows.UI.Color accent)
    {
        if (Current is not App app || !app._gameRunning) return false;
        try
        {
            (app._gameToast ??= new UI.GameToastWindow())
                .Show(glyph, title, detail ?? string.Empty, seconds, accent);
            return true;
        }
        catch (Exception ex)
        {
            AgentLogger.Error("Over-game toast failed — falling back to the in-window toast", ex);
            return false;
        }
    }

    /// <summary>
    /// Red for the last minute or less, amber otherwise.
    /// </summary>
    private static Windows.UI.Color ToastAccent(int minutes) => minutes <= 1
        ? Windows.UI.Color.FromArgb(255, 255, 77, 94)
        : Windows.UI.Color.FromArgb(255, 245, 179, 65);

    /// <summary>
    /// Takes the balance from the payload when present; missing minutes count as 0, which selects
    /// the "now" texts.
    /// </summary>
    private void OnLowBalance(MessagePayload p)
    {
        if (p.Balance is { } bal) CustomerProfileStore.SetBalance(bal);
        var mins = p.RemainingMinutes ?? 0;
        var head = mins <= 1 ? Localizer.L("app.lowBalanceNow") : string.Format(Localizer.L("app.lowBalanceMin"), mins);
        NotificationService.ShowWarning(head, Localizer.L("app.lowBalanceBody"));
        EnsureHud().SetRemaining(mins);
        var toastHead = mins <= 1 ? Localizer.L("toast.lowBalanceNow") : string.Format(Localizer.L("toast.lowBalanceMin"), mins);
        (_gameToast ??= new UI.GameToastWindow()).Show("", toastHead, Localizer.L("app.lowBalanceBody"), 6, ToastAccent(mins));
        AlertSound.Play();
    }

    /// <summary>
    /// True while a switch task is running or until the tick deadline set after a successful
    /// switch; Interlocked.Read gives an atomic read of the 64-bit value.
    /// </summary>
    private bool SwitchingPackage
    {
        get
        {
            var t = _packageSwitchTask;
            return (t is not null && !t.IsCompleted)
                || Environment.TickCount64 < Interlocked.Read(ref _switchingPackageUntilTicks);
        }
    }

    private void OfferPackageEndChoice()
    {
        // The busy flag keeps a second dialog from stacking while one is pending, and the finally
        // inside the queued work clears it.
        if (Interlocked.Exchange(ref _pkgEndChoiceBusy, 1) == 1) return;
        _dispatcher?.TryEnqueue(async () =>
        {
            try
            {
                var xr = _mainWindow?.AppFrame?.XamlRoot;
                if (xr is null) return;
                _mainWindow?.BringToFront();
                var choice = await PackageEndDialog.ShowAsync(xr);
                // Any result other than BuyNew or Finish returns focus to the running game.
                if (choice == PackageEndChoice.BuyNew) await BuyNewPackageAsync();
                else if (choice == PackageEndChoice.Finish) FinishAndReset();
                else GameTracker.FocusRunningGame();
            }
            catch (Exception ex) { AgentLogger.Warn($"package-end choice failed: {ex.Message}"); }
            finally { Interlocked.Exchange(ref _pkgEndChoiceBusy, 0); }
        });
    }

    /// <summary>
    /// Kills each tracked game; a failure is logged and the logout still happens.
    /// </summary>
    private void FinishAndReset()
    {
        try
        {
            foreach (var (pid, _) in GameTracker.RunningGamesForKill()) TryKillProcess(pid);
        }
        catch (Exception ex) { AgentLogger.Debug($"finish: kill games: {ex.Message}"); }
        LogoutToLogin();
    }

    private async Task BuyNewPackageAsync()
    {
        var customerId = CustomerProfileStore.Current?.Id;
        // Without a logged-in customer nothing is fetched or shown.
        if (string.IsNullOrEmpty(customerId)) return;

        var packages = await AgentApi.GetPackagesAsync(customerId);
        if (packages is null || packages.Length == 0)
        {
            NotificationService.ShowWarning(Localizer.L("pkgend.title"), Localizer.L("pkgend.noPackages"));
            return;
        }
        var choice = await ShowPackagePickerAsync(packages);
        // Logout exits straight to login, while any other non-Buy result, or a missing tariff,
        // just returns.
        if (choice.Kind == PackageChoiceKind.Logout)
        {
            AgentLogger.Info("Package-end picker: player chose to exit — logging out.");
            LogoutToLogin();
            return;
        }
        if (choice.Kind != PackageChoiceKind.Buy || string.IsNullOrEmpty(choice.TariffId)) return;

        // The switch receives the end-session and start-package calls as delegates, in that order.
        var switchTask = PackageSwitch.RunAsync(
            () => AgentApi.EndCurrentSessionAsync("switch_to_package"),
            () => AgentApi.StartPackageSessionAsync(customerId, choice.TariffId));
        // Storing the task keeps SwitchingPackage true while it runs, and the finally clears it
        // even when the switch throws.
        _packageSwitchTask = switchTask;
        SessionStartResult res;
        try { res = await switchTask; }
        finally { _packageSwitchTask = null; }
        // A successful switch keeps SwitchingPackage true for 20,000 ms after the task completes.
        if (res.Outcome == SessionStartOutcome.Success)
            Interlocked.Exchange(ref _switchingPackageUntilTicks, Environment.TickCount64 + 20_000);
        // When the end of the old session was not confirmed, the hold is cleared, the poller is
        // restarted and a warning is shown.
        if (res.Reason == "session_end_unconfirmed")
        {
            Interlocked.Exchange(ref _switchingPackageUntilTicks, 0);
            BillingPoller.Start();
            NotificationService.ShowWarning(Localizer.L("pkgend.title"), Localizer.L("pkgend.switchFailed"));
            return;
        }
        if (res.Outcome == SessionStartOutcome.Success)
        {
            try
            {
                // Binds the tracker to the new session id and end time; a failure here does not
                // undo the switch.
                var fresh = await AgentApi.GetCurrentBillingAsync();
                if (fresh is not null && !string.IsNullOrEmpty(fresh.SessionId))
                {
                    GameTracker.SetContext(fresh.SessionId, customerId);
                    SessionEndsAt = UtcTime.AsUtc(fresh.EndTime);
                }
            }
            catch (Exception ex) { AgentLogger.Debug($"post start-package billing: {ex.Message}"); }
            try { await CustomerProfileStore.RefreshBalanceAsync(); }
            catch (Exception ex) { AgentLogger.Debug($"post start-package balance refresh: {ex.Message}"); }
            BillingPoller.Start();
            NavigateToShell();
            AgentLogger.Info($"Switched to a new package (tariff={choice.TariffId}).");
        }
        else if (res.Outcome == SessionStartOutcome.InsufficientBalance)
        {
            // The hold is dropped, then the top-up gate is shown with the balance and the required
            // amount, and the top-up wait begins.
            Interlocked.Exchange(ref _switchingPackageUntilTicks, 0);
            AgentLogger.Info($"start-package after switch: insufficient balance (have {res.Balance}, need {res.Required}) — showing the top-up gate.");
            ShowNoBalanceGate(res.Balance, res.Required);
            StartTopUpWait(customerId);
        }
        else
        {
            // Any other outcome clears the hold and locks back to login.
            Interlocked.Exchange(ref _switchingPackageUntilTicks, 0);
            AgentLogger.Warn($"start-package after switch failed ({res.Outcome}); the wallet session was ended — locking to login.");
            LogoutToLogin();
        }
    }
}
