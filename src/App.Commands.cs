using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using mimeNo.Core.Models;
using mimeNo.UI.Pages;
using mimeNo.UI.Dialogs;
using mimeNo.UI.Services;
using Microsoft.UI.Dispatching;
using mimeNo.Core.Helpers;
using mimeNo.Core.Services;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Win32;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace mimeNo;

public partial class App : Application, IXamlMetadataProvider
{
    /// Map a launch-refusal reason to an intelligible operator toast.
    private void OnGameLaunchFailed(GameLauncher.LaunchFailure reason)
    {
        switch (reason)
        {
            case GameLauncher.LaunchFailure.Syncing:
                NotificationService.ShowInfo(Localizer.L("launch.syncingTitle"), Localizer.L("launch.syncingBody"));
                break;
            case GameLauncher.LaunchFailure.NotInLibrary:
                NotificationService.ShowWarning(Localizer.L("launch.notAvailTitle"), Localizer.L("launch.notAvailBody"));
                break;
            case GameLauncher.LaunchFailure.ExecutableMissing:
                NotificationService.ShowError(Localizer.L("launch.missingTitle"), Localizer.L("launch.missingBody"));
                break;
            case GameLauncher.LaunchFailure.PolicyDenied:
                NotificationService.ShowError(Localizer.L("launch.deniedTitle"), Localizer.L("launch.deniedBody"));
                break;
            default:
                NotificationService.ShowError(Localizer.L("launch.errorTitle"), Localizer.L("launch.errorBody"));
                break;
        }
    }

    private void OnBalanceUpdated(Core.Models.BalanceUpdatedPayload p)
    {
        // The update is dropped only when both ids are present and differ. If either is empty, it
        // is applied to the current profile.
        var cur = CustomerProfileStore.Current?.Id;
        if (!string.IsNullOrEmpty(cur) && !string.IsNullOrEmpty(p.CustomerId)
            && !string.Equals(cur, p.CustomerId, StringComparison.Ordinal))
        {
            AgentLogger.Warn($"balance:updated for {p.CustomerId} ≠ current customer {cur} — ignoring.");
            return;
        }
        AgentLogger.Info($"balance:updated applied — balance={p.Balance}");
        CustomerProfileStore.SetBalance(p.Balance);
    }

    /// <summary>
    /// Runs the action on the UI thread. A null dispatcher reports the enqueue as failed, and a
    /// missing frame throws ui_not_ready from inside the UI callback.
    /// </summary>
    private Task DispatchCommandAsync(Action action) =>
        UiCommandDispatch.RunAsync(callback =>
        _dispatcher?.TryEnqueue(() => callback()) ?? false, () =>
        {
            if (_mainWindow?.AppFrame == null)
                throw new InvalidOperationException("ui_not_ready");
            action();
        });
    /// <summary>
    /// Same as above, but also waits until isComplete reports true after the navigation action.
    /// </summary>
    private Task DispatchNavigationCommandAsync(Action action, Func<bool> isComplete) =>
        UiCommandDispatch.RunAsync(callback =>
        _dispatcher?.TryEnqueue(() => callback()) ?? false,
        async () =>
        {
            if (_mainWindow?.AppFrame == null)
                throw new InvalidOperationException("ui_not_ready");
            action();
            await UiCommandDispatch.WaitForAsync(isComplete);
        });

    private void OnPowerCommand(string kind, PowerCommandPayload p, bool reportFailure = false)
    {
        // A missing delay means 30 s. The dock path sends 0, which is why the log labels a 0 delay
        // as the operator dock.
        var delay = p.DelaySeconds ?? 30;
        AgentLogger.Info($"Power '{kind}' requested (delay {delay}s, source={(delay == 0 ? "operator dock" : "dashboard")}).");
        // No countdown toast for 0 or 1 s delays.
        if (delay > 1)
            NotificationService.ShowWarning(kind == "restart" ? Localizer.L("shell.restart") : Localizer.L("app.shutdownTitle"), string.Format(Localizer.L("app.inSeconds"), delay));

        // Shutdown → SLEEP instead, when configured (reliable WOL: S5 can leave a NIC/BMC WOL circuit
        // low-power and unable to see the magic packet; true S4 is even less reliable). Sleep keeps
        // the NIC wake path alive.
        if (kind != "restart" && ConfigManager.Current.SleepInsteadOfShutdown)
        {
            // Restart never takes this path. The delay is waited out on a background task, since
            // sleep has no shutdown.exe timer to carry it.
            AgentLogger.Info($"Power '{kind}' → SLEEP (S3) for reliable Wake-on-LAN (delay {delay}s).");
            _ = Task.Run(async () =>
            {
                try
                {
                    if (delay > 0) await Task.Delay(TimeSpan.FromSeconds(delay));
                    // If sleep reports failure, shutdown runs immediately, because the delay has
                    // already elapsed.
                    if (!Restrictions.SleepComputer())
                    {
                        AgentLogger.Warn("Sleep unavailable — falling back to a real shutdown.");
                        System.Diagnostics.Process.Start("shutdown.exe", "/s /t 0 /c \"daldaRel shutdown\"");
                    }
                }
                catch (Exception ex) { AgentLogger.Error("sleep failed", ex); }
            });
            // Returns before the task finishes. Its errors are only logged, so reportFailure never
            // applies to the sleep route.
            return;
        }

        var args = LocalPowerPolicy.WindowsPowerSwitch(kind == "restart");
        try
        {
            // Quotes are stripped from kind so it stays inside the quoted /c comment.
            using var proc = Process.Start("shutdown.exe", $"{args} /t {delay} /c \"daldaRel {kind?.Replace("\"", string.Empty)}\"");
            // A null process counts as a failure and goes to the same catch as a start exception.
            if (proc == null)
                throw new InvalidOperationException("power_command_not_started");
            AgentLogger.Info($"Power '{kind}': shutdown.exe {args} /t {delay} issued - Windows will stop this agent (a clean stop, not a crash).");
            // No walk-up dialog, no Application.Exit sweep. shutdown.exe delayed it. Killing
            // games/Electron and running Cleanup here made the host exit before the box
            // powered off - the watchdog then read that clean exit as menu quit and left
            // the box running.
        }
        catch (Exception ex)
        {
            AgentLogger.Error(kind + " failed", ex);
            // Callers that pass reportFailure see the exception; by default it is swallowed after
            // logging.
            if (reportFailure) throw;
        }
    }

    public static bool RebootNow()
    {
        try
        {
            System.Diagnostics.Process.Start("shutdown.exe", "/r /t 0 /c \"daldaRel admin-setup reboot\"");
            return true;
        }
        catch (Exception ex) { AgentLogger.Error("RebootNow failed", ex); return false; }
    }

    public static void RequestOperatorPanel()
    {
        if (Microsoft.UI.Xaml.Application.Current is App app)
            app._dispatcher?.TryEnqueue(async () => await app.ShowOperatorPanelAsync());
    }

    public static void RequestDockPower(string kind, XamlRoot xamlRoot)
    {
        // A XamlRoot is required to host the countdown dialog; without one the request is dropped
        // silently.
        if (Microsoft.UI.Xaml.Application.Current is not App app || xamlRoot == null) return;
        app._dispatcher?.TryEnqueue(async () =>
        {
            // The session check runs on the UI thread before the dialog and is not repeated after
            // the 30 s countdown.
            if (!LocalPowerPolicy.CanRequest(Updater.SessionActive))
            {
                AgentLogger.Warn($"Blocked local '{kind}' request while a customer session is active.");
                NotificationService.ShowWarning(Localizer.L("dash.session"), Localizer.L("shell.powerBlocked"));
                return;
            }
            var restart = kind == "restart";
            var confirm = await CountdownDialog.ShowAsync(xamlRoot, restart ? Localizer.L("app.restartQ") : Localizer.L("app.shutdownQ"),
                restart ? Localizer.L("app.restartCountdown") : Localizer.L("app.shutdownCountdown"),
                30, restart ? Localizer.L("app.restartBtn") : Localizer.L("app.shutdownBtn"), Localizer.L("common.cancel"), danger: true);
            // The dialog already showed the countdown, so the command is sent with delay 0 and
            // OnPowerCommand skips its own warning toast.
            if (confirm)
                app.OnPowerCommand(kind, new PowerCommandPayload { DelaySeconds = 0 });
        });
    }

    public static void LogoutToLogin()
    {
        if (Microsoft.UI.Xaml.Application.Current is not App app) return;
        // product rule: NOT signed in by default — logout clears the verified
        // customer identity (avatar/name/balance) and the login token.
        app._topUpWaitCts?.Cancel();
        // Teardown failures are logged but never stop the session end below. The top-up wait above
        // is cancelled on the calling thread before this is queued.
        app._dispatcher?.TryEnqueue(() =>
        {
            // Operator logout also ends the active shell immediately. Multi-
            // launcher cleanup watchers must stop before the wipe sweep runs.
            try
            {
                GameTracker.ClearContext();
                Updater.SessionActive = false;
                Updater.NotifyIdle();
                // session over → cover the secondary displays again.
                app.SetSecondaryDisplaysBlanked(true);
            }
            catch (Exception ex) { AgentLogger.Warn("Logout teardown: " + ex.Message); }
            // clearCustomerToken true forces the backend end call and token wipe even when no
            // walk-in token is active.
            _ = app.EndSessionWithLoaderAsync(clearCustomerToken: true);
        });
    }

    /// Session over (server/manual): show the session-closing loader immediately, then back up
    /// player configs and clean up before revealing the login screen.
    /// Fire-and-forget; one-at-a-time.
    private async Task EndSessionWithLoaderAsync(bool clearCustomerToken)
    {
        // Recorded before the re-entry guard. A logout that lands while a sweep is already running
        // still gets its token cleared if that sweep has not yet reached the token checks below.
        // The finally block resets the flag either way.
        if (clearCustomerToken)
            _endingClearToken = true;
        if (_endingSession) return;       // already running → no piled-up sweeps
        _endingSession = true;
        // earlier builds could reach the dashboard/shell with a
        // still-working session. On the next genuine unlock we must run the
        // customer flow again (identity + launcher context) instead of the
        // restored-shell fast path.
        _sessionAuthedThisRun = false;
        _pendingReauthRestore = false;
        AgentLogger.Info($"Session-end flow started (clearToken requested={clearCustomerToken}).");
        try
        {
            NavigateOnUi(typeof(SessionEndingPage));   // no lag — loader first
            // sync the cloud-saved configs back over the localized ones — BEFORE cleanup blocks
            // interactive players from launching, and capped so a flaky/slow network can
            // never hang the sweep it's separate work.
            try
            {
                AgentLogger.Info("Session-end: backing up player configs...");
                var b = ConfigSync.BackupAsync();
                // Together with the 5 s and 6 s caps below, the login face appears after about 26
                // s of waiting at most, whatever the network does. Work that times out keeps
                // running in the background.
                if (await Task.WhenAny(b, Task.Delay(TimeSpan.FromSeconds(15))) != b)
                    AgentLogger.Info("Session-end: config backup exceeded 15s — proceeding; it finishes in background.");
                else
                    AgentLogger.Info("Session-end: config backup done.");
            }
            catch (Exception ebkg) { AgentLogger.Debug("config-sync backup: " + ebkg.Message); }
            // this session is done — end it on the server and clear the customer token
            // from config, so the next unlock doesn't find a "still present" token
            // and offer to "restore a previous session".
            // End the current backend session BEFORE abandoning the token. Order
            // matters — ending first ensures the API has the session to target.
            if (_endingClearToken || _walkInTokenActive)
            {
                try
                {
                    var end = AgentApi.EndCurrentSessionAsync("customer_logout");
                    if (await Task.WhenAny(end, Task.Delay(TimeSpan.FromSeconds(5))) != end)
                        AgentLogger.Info("Session-end: backend session/end exceeded 5s — continuing.");
                }
                catch (Exception ex) { AgentLogger.Debug("session/end on logout: " + ex.Message); }
            }
            try
            {
                if (_endingClearToken || _walkInTokenActive)
                {
                    // SuppressTokenPersist is turned off before Save, undoing the walk-in setting
                    // from OnUnlocked.
                    var cfg = ConfigManager.Current;
                    cfg.AuthToken = null;
                    cfg.RefreshToken = null;
                    cfg.LoggedInUsername = null;
                    ConfigManager.SuppressTokenPersist = false;
                    ConfigManager.Save();
                    _walkInTokenActive = false;
                    AgentLogger.Info("Session-end: customer token cleared.");
                }
            }
            catch (Exception ex) { AgentLogger.Warn("Logout cleanup failed: " + ex.Message); }
            // Profile, tracker context and deadline are cleared whether or not the token was.
            CustomerProfileStore.Clear();
            GameTracker.ClearContext();
            SessionEndsAt = null;                      // backstop done — clear the deadline
            try
            {
                AgentLogger.Info("Session-end: running privacy wipe...");
                var c = Cleanup.RunAsync();
                if (await Task.WhenAny(c, Task.Delay(TimeSpan.FromSeconds(6))) != c)
                    AgentLogger.Info("Session-end: cleanup exceeded 6s — revealing login; wipe finishes in background.");
                else
                    AgentLogger.Info("Session-end: cleanup done.");
            }
            catch (Exception exx) { AgentLogger.Debug("cleanup: " + exx.Message); }
            NavigateOnUi(typeof(LoginPage), onlyIfOnLoader: true);  // no sticky loader
            AgentLogger.Info("Session-end flow complete — login revealed.");
        }
        catch (Exception ex) { AgentLogger.Error("Session-end flow failed", ex); }
        finally
        {
            // Reset in finally so a failed sweep never blocks the next one.
            _endingSession = false;
            _endingClearToken = false;
            // safety net: if an await above threw, drop the loader onto login.
            NavigateOnUi(typeof(LoginPage), onlyIfOnLoader: true);
        }
    }

    /// onlyIfOnLoader: only navigate if we're currently on the session-ending
    /// loader — so a slow backend privacy wipe never yanks a NEW player who's already
    /// onto the login screen back to the loader. The finishing call uses this.
    private void NavigateOnUi(Type page, bool onlyIfOnLoader = false)
    {
        // With no dispatcher, or when already on the UI thread, navigation runs inline.
        if (_dispatcher == null || _dispatcher.HasThreadAccess)
        {
            NavigateCore();
            return;
        }
        _dispatcher.TryEnqueue(NavigateCore);

        void NavigateCore()
        {
            var frame = _mainWindow?.AppFrame;
            if (frame == null) return;
            if (onlyIfOnLoader && frame.Content is not SessionEndingPage) return;
            frame.Navigate(page);
        }
    }

    private void OnSustainedKioskDegrade()
    {
        // Both conditions must hold: fail-closed must be enabled and a customer shell must be
        // showing.
        if (!ConfigManager.Current.KioskFailClosed) return;
        if (_mainWindow?.AppFrame?.Content is not ShellPage) return; // idle: nothing on it yet
        AgentLogger.Error("KioskFailClosed: lockdown degraded past grace during an active session — locking the station.");
        ShowLockScreen(LockReason.OperatorLocked);
    }

    /// Reservation countdown — show it on the lock screen; revert on expiry.
    private void OnReservationShow(ReservationCommand cmd)
    {
        // elevate the whole lock screen for a reserved slot; covers the secondary displays too.
        SetSecondaryDisplaysBlanked(true);
        EnsureLockScreen();
        var ls = GetLockScreen();
        if (ls != null)
        {
            // Unsubscribing first means repeated reservation commands leave exactly one handler on
            // the lock screen.
            ls.ReservationExpired -= OnReservationExpired;
            ls.ReservationExpired += OnReservationExpired;
            ls.ShowReservation(cmd);
        }
        QrRotator.Start();
    }

    /// Countdown hit zero: no backend event (intentionally — no phantom REST per hold),
    /// so the station drops its own hold back to the idle login face.
    private void OnReservationExpired()
    {
        // If the station left the lock screen before the countdown ended, expiry does nothing, and
        // QR rotation is left running.
        if (!(_mainWindow?.AppFrame?.Content is LockScreen)) return;
        AgentLogger.Info("Reservation ended — returning to idle login face.");
        OnReservationCleared();
        _mainWindow.AppFrame.Navigate(typeof(LoginPage));
    }

    private void OnReservationCleared()
    {
        QrRotator.Stop();
        GetLockScreen()?.HideReservation();
    }

    private void OnReservationCancelled(ReservationCancel payload)
    {
        AgentLogger.Info($"reservation:cancel — bookingId={payload?.BookingId} reason={payload?.Reason}");
        OnReservationCleared();
        if (_mainWindow?.AppFrame?.Content is not LoginPage)
            _mainWindow?.AppFrame?.Navigate(typeof(LoginPage));
    }

    private void OnLocked(LockPayload payload)
    {
        // Trimmed and lower-cased; a null reason stays null.
        var reason = payload.Reason?.Trim().ToLowerInvariant();
        // switch in progress → the lock/ended is the OLD process tearing
        // down. Do NOT blank/relock: the new billing is about to start.
        if (SwitchingPackage && (reason == "ended" || reason == "force_ended" || reason == "paused"))
        {
            AgentLogger.Info($"lock (reason={reason}) ignored — package switch in progress (old session teardown).");
            return;
        }
        // hold the session boundary IMMEDIATELY, before any dispatcher/task hop.
        // Otherwise a backend port-kill landing in the registry console could beat a
        // queued ended/locked event and briefly reopen the customer shell.
        Restrictions.SetLocked(true);
        // The station is already locked here even when this handler then ignores the event, so an
        // ignored lock still leaves Restrictions locked.
        if (_endingSession)
        {
            AgentLogger.Info($"lock (reason={reason ?? "null"}) ignored — a session-end/logout is already in progress.");
            return; // a session-end/logout is already running — don't double-handle or relaunch a loader
        }
        // Only these three reasons end the session. Paused maps to SessionPaused, and every other
        // reason, including null, shows the lock screen as ForceEnded without any wipe.
        if (reason == "ended" || reason == "force_ended" || reason == "transferred")
        {
            foreach (var (gamePid, gameName) in GameTracker.RunningGamesForKill())
            {
                AgentLogger.Info($"Session over ({reason}) — killing running game {gameName} (pid {gamePid}).");
                TryKillProcess(gamePid);
            }
            // resweep: catch a game still launching after the gate flipped.
            if (GameLauncher.LaunchInFlight)
            {
                // The gate is cleared before the resweep starts. The resweep catches a game that
                // was still starting when the kills above ran.
                GameLauncher.ClearLaunchGate();
                _ = WaitThenKillSurvivorsAsync(reason);
            }
            GameTracker.ClearContext();
            Updater.SessionActive = false;
            _sessionAuthedThisRun = false;
            _pendingReauthRestore = false;
            Updater.NotifyIdle();
            SetSecondaryDisplaysBlanked(true);
            // backup → profile wipe → token clear. Second screen stays covered.
            _ = EndSessionWithLoaderAsync(clearCustomerToken: false);
        }
        else
        {
            // blank the second monitor BEFORE the lock screen opens.
            SetSecondaryDisplaysBlanked(true);
            ShowLockScreen(reason == "paused" ? LockReason.SessionPaused : LockReason.ForceEnded);
        }
    }

    private void OnServerSessionEndedDetected()
    {
        if (SwitchingPackage) return; // switch in progress — see OnLocked note
        // the event check — we're still in-session but the API says
        // the customer's session is gone → the lock/ended was lost. Force the lock.
        if (!(_mainWindow?.AppFrame?.Content is ShellPage)) return; // already locked — nothing to do
        AgentLogger.Warn("Billing reconcile: session gone server-side but station still in-session — locking (lost lock event).");
        // The poller is stopped first; OnLocked then takes the full end path because of the ended
        // reason.
        BillingPoller.Stop();
        OnLocked(new LockPayload { Reason = "ended" });
    }

    /// warn once if PC clock drifts > WarnSkew (affects session/timed kiosk).
    private void WarnClockSkewOnce()
    {
        if (_clockSkewWarned) return;
        var skew = ServerClock.Offset;
        // Duration makes the check symmetric, so a clock running ahead or behind by WarnSkew warns
        // alike. The flag is set only when a warning is logged.
        if (skew.Duration() < ServerClock.WarnSkew) return;
        _clockSkewWarned = true;
        AgentLogger.Warn($"PC clock is {skew.TotalSeconds:+0;-0}s from the server (server − local, {ServerClock.Observations} samples). Session deadlines use the server clock; fix Windows time sync on this PC.");
    }

    /// <summary>
    /// Worked example: a legacy PACKAGE of 60 min, started at 10:00:00 server time with PausedMs
    /// 120000, expires once active time reaches 60 min + 45 s, i.e. at 11:02:45 server time. A
    /// server EndTime of 11:00:00 with a count-up cap expires at 11:00:03.
    /// </summary>
    private void CheckPackageExpiry(CurrentBillingDto billing)
    {
        if (billing == null) return;
        // pause freezes elapsed — the deadline (null while paused) must not end it.
        if (string.Equals(billing.Status, "PAUSED", StringComparison.OrdinalIgnoreCase)) return;
        // server TIMED_SESSION: has EndTime — enforce it (the API's background cron
        // is only a safety net; it can lag / skip).
        var serverTimed = !string.IsNullOrWhiteSpace(billing.EndTimeSource);
        // legacy PACKAGE: duration in tariff (no EndTime sent).
        var legacyPackage = string.Equals(billing.Tariff?.BillingType ?? billing.BillingType, "PACKAGE", StringComparison.OrdinalIgnoreCase)
            || (billing.Tariff?.PackageDuration is > 0);
        if (!serverTimed && !legacyPackage) return;
        // A 45 s grace for package caps and 3 s otherwise is added on top of the deadline before
        // the station ends the session itself.
        var graceMs = (string.Equals(billing.EndTimeSource, "PACKAGE", StringComparison.OrdinalIgnoreCase) || legacyPackage)
            ? 45_000L
            : 3_000L; // early end for count-up modes
        // Without a server-clock estimate no local decision is made, and the backend is left to
        // end the session.
        if (!ServerClock.IsSynced)
        {
            AgentLogger.Debug("CheckPackageExpiry: no server-clock estimate yet — deferring to the backend cron.");
            return;
        }
        WarnClockSkewOnce();
        var serverNow = ServerClock.UtcNow;
        bool expired;
        string detail;
        // A deadline carried from the unlock always wins over the tariff duration, so PausedMs
        // only counts on the duration path.
        if (SessionEndsAt is { } endUtc)
        {
            expired = serverNow >= endUtc.AddMilliseconds(graceMs);
            detail = $"endTime {endUtc:HH:mm:ss}Z (server now {serverNow:HH:mm:ss}Z, skew {ServerClock.Offset.TotalSeconds:+0.#;-0.#}s)";
        }
        else if (billing.Tariff?.PackageDuration is > 0 and var durMin)
        {
            if (string.Equals(billing.Tariff?.BillingType ?? billing.BillingType, "PACKAGE", StringComparison.OrdinalIgnoreCase))
            {
                var elapsed = serverNow - UtcTime.AsUtc(billing.StartedAt);
                var activeMs = (long)elapsed.TotalMilliseconds - billing.PausedMs;
                expired = activeMs >= durMin * 60_000L + graceMs;
                detail = $"duration {durMin}min";
            }
            else
            {
                return; // count-up types — no legacy expiry
            }
        }
        else
        {
            return;
        }
        if (!expired) return;
        // Ends only from the shell, so polls after the lock do not repeat the end call.
        if (!(_mainWindow?.AppFrame?.Content is ShellPage)) return; // already locked
        AgentLogger.Info($"Timed session over ({detail}, cap={billing.EndTimeSource ?? "legacy-package"}) — ending now (not waiting for the backend auto-end).");
        BillingPoller.Stop();
        // Not awaited; the local lock below proceeds whatever the API does.
        AgentApi.EndCurrentSessionAsync("package_expired");
        OnLocked(new LockPayload { Reason = "ended" });
    }

    private void OnUnlocked(UnlockPayload payload)
    {
        _topUpWaitCts?.Cancel();
        CloseNoBalanceGate();
        // carry the session deadline for the expiry backstop.
        SessionEndsAt = null;
        // A default EndTime counts as missing.
        if (payload.EndTime is { } et && et != default)
            SessionEndsAt = UtcTime.AsUtc(et);
        else if (!string.Equals(payload.Reason, "resumed", StringComparison.OrdinalIgnoreCase)
            && string.Equals(payload.Tariff?.BillingType ?? payload.BillingType, "PACKAGE", StringComparison.OrdinalIgnoreCase))
        {
            // legacy PACKAGE without endTime → client fallback
            if (payload.Tariff?.PackageDuration is > 0 and var d)
                SessionEndsAt = ServerClock.UtcNow.AddMinutes(d);
        }
        // Only unlocks that carry a session are refused in safe mode. An empty session id falls
        // through to the idle branch below.
        if (CrashSafeMode && !string.IsNullOrEmpty(payload.SessionId))
        {
            AgentLogger.Warn($"[SAFE MODE] Ignoring unlock (session {payload.SessionId}) — ending it and staying on login to break the crash loop. Operator can restart the session once the PC is stable.");
            AgentApi.EndCurrentSessionAsync("crash_loop_recovery");
            GetLockScreen()?.HideMaintenance();
            if (_mainWindow?.AppFrame?.Content is not LoginPage)
                _mainWindow?.AppFrame?.Navigate(typeof(LoginPage));
            return;
        }

        if (string.IsNullOrEmpty(payload.SessionId))
        {
            AgentLogger.Info("unlock with no sessionId — staying on the idle login face.");
            OnReservationCleared();
            GetLockScreen()?.HideMaintenance();
            if (_mainWindow?.AppFrame?.Content is not LoginPage)
                _mainWindow?.AppFrame?.Navigate(typeof(LoginPage));
            return;
        }

        // After a daemon/agent restart, a session message can replay and try to
        // restore a customer. Keep the station signed out until the customer
        // explicitly logs in with a fresh token.
        if (_pendingReauthRestore && !_sessionAuthedThisRun)
        {
            AgentLogger.Info($"Ignoring session-restore unlock (session {payload.SessionId}) — waiting for the customer to re-login after restart.");
            GetLockScreen()?.HideMaintenance();
            if (_mainWindow?.AppFrame?.Content is not LoginPage)
                _mainWindow?.AppFrame?.Navigate(typeof(LoginPage));
            return;
        }

        // session is live again — re-arm the special-Windows-process killer.
        Updater.SessionActive = true;
        _ = Cleanup.PrepareForPlayerAsync("player session starting");
        GameTracker.SetContext(payload.SessionId, payload.Customer?.Id);
        BillingPoller.Start();                   // billing of the pushed session, as after a self-service start
        TryResumeGamesOnce(payload.SessionId);   // resume any queued pick for this customer

        // A paused session resumes with the SAME customer token — don't re-run the
        // customer login, just return to the session shell.
        var isResumed = string.Equals(payload.Reason, "resumed", StringComparison.OrdinalIgnoreCase);

        // Shell already holding an authenticated party (extend, package switch)
        // → do NOT re-auth; keep the live shell.
        //
        // '_walkInTokenActive' is the critical guard: paused/resumed and leftover AuthToken
        // must never hijack a walk-in unlock (empty customer + token).
        var reuseSameParty = _sessionAuthedThisRun
            && !string.IsNullOrWhiteSpace(ConfigManager.Current.AuthToken)
            && !_walkInTokenActive;
        if (reuseSameParty)
        {
            // keep the live shell as it is.
        }
        // walk-in: backend minted a customer token for this session.
        else if (!string.IsNullOrWhiteSpace(payload.CustomerToken))
        {
            // Persistence of the minted token is suppressed. Session end and the unauthenticated
            // branch turn suppression back off when they clear the token.
            ConfigManager.SuppressTokenPersist = true;
            ConfigManager.Current.AuthToken = payload.CustomerToken;
            _walkInTokenActive = true;
            AgentLogger.Info("Walk-in customer token applied — shell will load the full profile.");
            if (payload.Customer != null && !string.IsNullOrEmpty(payload.Customer.Id))
                CustomerProfileStore.SeedFromSession(payload.Customer.Id, payload.Customer.Name, payload.Customer.Phone);
            else
                SeedIdentityFromBillingAsync();
        }
        else if (isResumed)
        {
            if (payload.Customer != null && !string.IsNullOrEmpty(payload.Customer.Id))
                CustomerProfileStore.SeedFromSession(payload.Customer.Id, payload.Customer.Name, payload.Customer.Phone);
            else
                SeedIdentityFromBillingAsync();
        }
        else
        {
            // UNAUTHENTICATED walk-in — ensure no credential retained (anonymous-shell fix).
            // Also clears walk-in token/SuppressTokenPersist from a prior session.
            if (!string.IsNullOrWhiteSpace(ConfigManager.Current.AuthToken) || _walkInTokenActive)
            {
                var cfg = ConfigManager.Current;
                cfg.AuthToken = null; cfg.RefreshToken = null; cfg.LoggedInUsername = null;
                ConfigManager.SuppressTokenPersist = false;
                _walkInTokenActive = false;
                ConfigManager.Save();
                AgentLogger.Info("Unlock without a customer token — purged a stale retained token so this session starts clean.");
            }
            CustomerProfileStore.Clear();
            if (payload.Customer != null && !string.IsNullOrEmpty(payload.Customer.Id))
            {
                CustomerProfileStore.SeedFromSession(payload.Customer.Id, payload.Customer.Name, payload.Customer.Phone);
                CustomerProfileStore.RefreshBalanceAsync();
            }
            else
            {
                SeedIdentityFromBillingAsync();
            }
        }
        // Set after every branch, so a later unlock in this run with a retained non-walk-in token
        // reuses the shell. The session-end flow and the ended lock reset it.
        _sessionAuthedThisRun = true;
        _pendingReauthRestore = false;
        EnableKiosk();
        GameLauncher.RefreshLibraryAsync();   // cache library for offline use
        Cleanup.RefreshPolicyAsync();
        ConfigSync.RestoreAsync();            // restore saved player configs
        Updater.SessionActive = true;
        SetSecondaryDisplaysBlanked(false);   // customer session → release the second monitor
        OnReservationCleared();               // customer arriving clears any booking hold's chrome
        GetLockScreen()?.HideMaintenance();   // proceeding to the shell — drop the maintenance chrome
        NavigateToShell();
    }
}
