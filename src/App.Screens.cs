using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Navigation;
using mimeNo.UI.Pages;
using System.Diagnostics;
using System.Security.Principal;
using mimeNo.Core.Helpers;
using mimeNo.Core.Services;
using mimeNo.Core.Models;
using mimeNo.UI.Dialogs;
using mimeNo.UI.Services;
using LiteDB;
using System.Net.Http;
using System.Net.Http.Json;

namespace mimeNo
{
public partial class App : Application
{
    // On an order status update: a toast for the customer + refresh of the ShellPage orders view.
    private void OnOrderStatusChanged(OrderStatusPayload p)
    {
        // Statuses are matched case-sensitively. Any other value shows no toast but still
        // refreshes the orders view below.
        var titleKey = p.EffectiveStatus switch
        {
            "PREPARING" => "order.preparing",
            "READY" => "order.ready",
            "DELIVERED" => "order.delivered",
            "CANCELLED" => "order.cancelled",
            _ => null
        };
        if (titleKey != null)
        {
            string title = Localizer.L(titleKey);
            string body = null;
            // A null or zero ItemCount gives a title-only toast. A null Total is shown as 0.
            if (p.ItemCount is > 0)
                body = string.Format(Localizer.L("order.detail"), p.ItemCount, CurrencyFormatter.Num(p.Total ?? 0));
            if (p.EffectiveStatus == "CANCELLED") NotificationService.ShowWarning(title, body);
            else if (p.EffectiveStatus == "READY") NotificationService.ShowSuccess(title, body);
            else NotificationService.ShowInfo(title, body);
        }
        try
        {
            if (_mainWindow?.AppFrame.Content is ShellPage shell) shell.RefreshOrdersIfOpen();
        }
        catch (Exception ex) { AgentLogger.Debug("Orders refresh after status change: " + ex.Message); }
    }

    /// <summary>
    /// Applies a reconciled station snapshot: maintenance face, reservation face,
    /// active session or idle state.
    /// </summary>
    private void OnReconciled(AgentStationDto station, ReservationCommand merged)
    {
        // Maintenance takes precedence over reservation and session and returns before
        // HideMaintenance, so the maintenance face stays up.
        if (station.Status == "MAINTENANCE")
        {
            // Stop the QR rotation before painting the maintenance screen.
            QrRotator.Stop();
            EnsureLockScreen();
            // EnsureLockScreen navigates synchronously, so the lock face is normally current here.
            // The null checks cover a navigation that did not land.
            var maintLock = GetLockScreen();
            maintLock?.HideReservation();
            maintLock?.ShowMaintenance(null);
            return;
        }

        GetLockScreen()?.HideMaintenance();
        // A merged reservation takes precedence over both the ACTIVE and the idle handling.
        if (merged != null) { OnReservationShow(merged); return; }
        if (station.Status == "ACTIVE")
        {
            QrRotator.Stop();
            GetLockScreen()?.HideReservation();
            EnableKiosk();
            Updater.SessionActive = true;
            SetSecondaryDisplaysBlanked(false);
            BillingPoller.Start();
            _ = RestoreGameTrackerFromBillingAsync();
            // Only OnCustomerLoginSucceeded sets this flag. After an agent restart, an ACTIVE
            // station therefore lands on the login page rather than the dashboard.
            if (_sessionAuthedThisRun)
            {
                NavigateToShell();
            }
            else
            {
                // Active session but no login processed in this run: require a fresh login.
                AgentLogger.Info("Startup reconcile: session ACTIVE but no auth this run — requiring re-login before the dashboard.");
                _pendingReauthRestore = true;
                if (_mainWindow?.AppFrame.Content is not LoginPage) ShowLoginPage();
            }
        }
        else
        {
            GameTracker.ClearContext();
            EnableKiosk();
            Updater.SessionActive = false;
            // Apply update if one is pending and no session is active
            Updater.NotifyIdle();
            _ = Cleanup.EnsureWarmAsync("idle reconcile");
            SetSecondaryDisplaysBlanked(true);
            OnReservationCleared();
            if (_mainWindow?.AppFrame.Content is not LoginPage)
                _mainWindow?.AppFrame.Navigate(typeof(LoginPage));
        }
    }

    /// <summary>
    /// Navigate to the lock overlay unless one is already showing.
    /// </summary>
    private void EnsureLockScreen()
    {
        // Navigating again would build a fresh lock page and drop what the current one shows.
        if (_mainWindow?.AppFrame.Content is LockScreen) return;
        _mainWindow.AppFrame.Navigate(typeof(LockScreen));
    }

    private LockScreen GetLockScreen() => _mainWindow?.AppFrame.Content as LockScreen;

    /// <summary>
    /// A transport failure the agent can ride out by reconnecting.
    /// </summary>
    private static bool IsSocketTransportDrop(System.AggregateException agg) =>
        Core.Helpers.SocketTransportFailure.IsRecoverable(agg);

    /// <summary>
    /// An InvalidOperationException thrown from inside SocketIOClient code.
    /// </summary>
    private static bool IsSocketIoInternalRace(System.AggregateException agg)
    {
        // Flatten reaches nested aggregates. The stack trace is matched ordinally, and an
        // exception without a stack trace never matches.
        foreach (var ie in agg.Flatten().InnerExceptions)
            if (ie is System.InvalidOperationException
                && ie.StackTrace?.Contains("SocketIOClient.", System.StringComparison.Ordinal) == true)
                return true;
        return false;
    }

    private void WireGlobalExceptionHandlers()
    {
        // WinUI dispatcher level (XAML thread)
        this.UnhandledException += (_, e) =>
        {
            AgentLogger.Error($"[WinUI] Unhandled: {e.Message}", e.Exception);
            NotificationService.ShowError(Localizer.L("app.errorOccurred"), e.Exception?.Message);
            // Marking the exception handled keeps the app running after UI-thread failures; the
            // user sees an error toast instead.
            e.Handled = true;   // prevent process crash
        };

        // AppDomain everywhere (background threads)
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            var ex = e.ExceptionObject as Exception;
            AgentLogger.Error($"[AppDomain] Unhandled (terminating={e.IsTerminating}): {ex?.Message}", ex);

            // Runs only when the process is already dying. It records the crash, brings the
            // taskbar back and tries a relaunch. Flushing the log comes last so the earlier lines
            // reach disk, and its own failure is swallowed.
            if (e.IsTerminating)
            {
                CrashDetector.MarkManagedCrash(ex?.GetType().Name + ": " + ex?.Message);
                TaskbarController.Show();
                if (!StartupManager.RelaunchSelf())
                    AgentLogger.Error("Crash relaunch was refused/failed — the exit-guard is the remaining recovery.", null);
                try { Serilog.Log.CloseAndFlush(); } catch { }
            }
        };

        // Catch background Task exceptions
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            // Transport drops recover on their own: log a warning and mark observed.
            if (IsSocketTransportDrop(e.Exception))
            {
                // Transport drops get a warning only, with no error log and no toast.
                AgentLogger.Warn($"[Socket] transport dropped (reconnect handles it): {e.Exception.GetBaseException().Message}");
                e.SetObserved();
                return;
            }

            AgentLogger.Error($"[Task] Unobserved: {e.Exception.Message}", e.Exception);
            // SocketIOClient internal races are logged as errors but shown to no one.
            if (IsSocketIoInternalRace(e.Exception))
            {
                e.SetObserved();
                return;
            }
            NotificationService.ShowError(Localizer.L("app.bgTaskFailed"), e.Exception.InnerException?.Message);
            e.SetObserved(); // prevent process termination
        };
    }

    private void ShowLoginPage()
    {
        _mainWindow.AppFrame.Navigate(typeof(LoginPage));
    }

    public void ShowLockScreen(string message = null)
    {
        // Unlike the LockReason overload, this always navigates, even when a lock face is already
        // showing. The message applies only if the navigation landed on a LockScreen.
        _mainWindow.AppFrame.Navigate(typeof(LockScreen));
        if (message != null &&
            _mainWindow.AppFrame.Content is LockScreen lock1)
        {
            lock1.SetStatusMessage(message);
        }
        HideRunningGameWindows();
    }

    /// <summary>
    /// Minimises the windows of every running game process, off the UI thread.
    /// </summary>
    private void HideRunningGameWindows()
    {
        // Fire-and-forget. Failures are caught inside so none reach the unobserved-task handler.
        Task.Run(() =>
        {
            try
            {
                var running = GameTracker.RunningGamesForKill();
                int[] pids = new int[running.Length];
                for (int i = 0; i < running.Length; i++)
                    pids[i] = running[i].Item1;
                if (pids.Length == 0) return;
                int minimized = WindowEnumerator.MinimizeWindowsOf(pids);
                AgentLogger.Info($"Lock face: minimized {minimized} window(s) of {pids.Length} running game process(es).");
            }
            catch (Exception ex)
            {
                AgentLogger.Debug("HideRunningGameWindows: " + ex.Message);
            }
        });
    }

    /// <summary>
    /// Lock face with a structured reason. A lock face already showing applies
    /// the reason in place; otherwise the frame navigates to it.
    /// </summary>
    public void ShowLockScreen(LockReason reason)
    {
        // Applying the reason in place keeps the existing page instead of building a new one.
        if (_mainWindow?.AppFrame.Content is LockScreen lock1)
        {
            lock1.ApplyReason(reason);
            HideRunningGameWindows();
            return;
        }
        _mainWindow?.AppFrame.Navigate(typeof(LockScreen), reason);
        HideRunningGameWindows();
    }

    public async Task OpenSettingsAsync()
    {
        if (_mainWindow?.Content is not FrameworkElement root) return;
        if (!await VerifyPinAsync(root.XamlRoot, Localizer.L("app.pinSettings"))) return;
        _mainWindow.AppFrame.Navigate(typeof(AgentSettingsPage));
    }

    /// <summary>
    /// Opens the API key setup dialog behind the operator PIN gate.
    /// </summary>
    public async Task OpenApiKeyDialogAsync()
    {
        if (_mainWindow?.Content is not UIElement content) return;
        if (content is not FrameworkElement root) return;
        if (!await VerifyPinAsync(root.XamlRoot, Localizer.L("app.pinApiKey"))) return;
        await ApiKeySetupDialog.RequestAsync(root.XamlRoot);
    }

    /// <summary>
    /// Operator changes the games folder: PIN gate, folder picker, then the
    /// config update with a toast of the outcome.
    /// </summary>
    public async Task OpenGamesFolderPickerAsync()
    {
        if (_mainWindow?.Content is not FrameworkElement root) return;
        if (!await VerifyPinAsync(root.XamlRoot, Localizer.L("app.pinGamesFolder"))) return;
        await PickGamesDirectoryAsync();
    }

    /// <summary>
    /// Gate any operator action behind the operator PIN: verified server-side
    /// when the backend is reachable, otherwise against the local cache /
    /// emergency PIN with throttling and lockout.
    /// </summary>
    private async Task<bool> AdminPinGateAsync(XamlRoot xamlRoot, string title)
    {
        var word = Localizer.L("pin.word");
        // Only a wrong PIN re-prompts. Cancel, lockout and server throttling all return false.
        while (true)
        {
            var pin = await LoginPinDialog.ShowAsync(xamlRoot, title,
                string.Format(Localizer.L("app.enterPinOwed"), word));
            if (string.IsNullOrEmpty(pin)) return false; // cancelled
            switch (await VerifyOperatorAsync(pin))
            {
                case GateOutcome.Granted: return true;
                case GateOutcome.LockedOut:
                    NotificationService.ShowWarning(Localizer.L("app.settingsTitle"),
                        string.Format(Localizer.L("app.tooManyPinsWait"), word, Restrictions.FormatRemaining(Restrictions.PinLockoutRemaining)));
                    // Wait out the lockout instead of letting callers re-prompt at once.
                    await Task.Delay(Restrictions.PinLockoutRemaining);
                    return false;
                case GateOutcome.Throttled:
                    NotificationService.ShowWarning(Localizer.L("app.settingsTitle"),
                        string.Format(Localizer.L("app.serverBusyRetry"), word));
                    return false;
                case GateOutcome.Denied:
                    NotificationService.ShowWarning(Localizer.L("app.settingsTitle"),
                        string.Format(Localizer.L("app.wrongPinTryAgain"), word));
                    break;
            }
        }
    }

    private async Task<GateOutcome> VerifyOperatorAsync(string pin)
    {
        // When the backend is marked down, the server is skipped and only the local check runs.
        if (!_backendDown)
        {
            OperatorVerifyOutcome outcome;
            try
            {
                outcome = await AgentApi.VerifyOperatorPinDetailedAsync(pin);
            }
            catch (Exception ex)
            {
                AgentLogger.Debug($"Operator verify-pin threw: {ex.Message}");
                outcome = OperatorVerifyOutcome.Unreachable;
            }
            // Unreachable, and any outcome not listed, leaves the switch and falls to the local
            // check. A server rejection does not count toward the local lockout.
            switch (outcome)
            {
                case OperatorVerifyOutcome.Ok:
                    // Caching a server-verified PIN lets the same PIN pass offline later.
                    AdminPinCache.Remember(pin);
                    Restrictions.NotePinSuccess();
                    AgentLogger.Info("Operator PIN verified server-side.");
                    return GateOutcome.Granted;
                case OperatorVerifyOutcome.WrongPin:
                    AgentLogger.Warn("Operator PIN rejected by server.");
                    return GateOutcome.Denied;
                case OperatorVerifyOutcome.Throttled:
                    return GateOutcome.Throttled;
                    // Unreachable: fall through to the local path
            }
        }

        // Lockout is enforced only on the local path, so a reachable server still verifies during
        // a local lockout.
        if (Restrictions.PinLockoutRemaining > TimeSpan.Zero) return GateOutcome.LockedOut;

        // Offline fallback: cached PIN or emergency PIN
        if (AdminPinCache.Verify(pin) || (Restrictions.HasEmergencyPin && Restrictions.VerifyAdminPin(pin)))
        {
            Restrictions.NotePinSuccess();
            AgentLogger.Info("Admin PIN verified offline (cache / emergency).");
            return GateOutcome.Granted;
        }
        // NotePinFailure returns the lockout it imposed, if any. A positive value means this
        // failure started the lockout.
        return Restrictions.NotePinFailure() > TimeSpan.Zero ? GateOutcome.LockedOut : GateOutcome.Denied;
    }

    private void HideLockScreen()
    {
        _mainWindow.AppFrame.Navigate(typeof(ShellPage));
    }

    private void OnAppFrameNavigated(object sender, NavigationEventArgs e)
    {
        // Cleared by any settled navigation, not only one to ShellPage.
        _shellNavPending = false; // synchronous navigation settled; latch done
        AgentLogger.Diag($"OnAppFrameNavigated: settled on {e.Content?.GetType().Name ?? "null"}");
        // Every page except the ShellPage keeps the face above the taskbar.
        _mainWindow?.SetFaceTopmost(e.Content is not ShellPage);
        ApplyOverlayToShell();

        if (e.Content is LoginPage login)
        {
            login.LoginSucceeded += OnCustomerLoginSucceeded;
        }
    }

    // ── On-station update UX ──
    private void OnUpdaterStatusChanged(mimeNo.Core.Services.UpdateStatusInfo status)
    {
        // Status events come from ThreadPool continuations; the overlay is WinUI — marshal once here.
        _dispatcher?.TryEnqueue(() => ApplyUpdateOverlay(status));
    }

    /// <summary>
    /// Maps the updater state to the heartbeat's phase, target version and failure code.
    /// </summary>
    private static (string phase, string version, string failureCode) MapUpdateStatusForHeartbeat()
    {
        var s = Updater.Status;
        // A failure code is sent only in the Failed phase.
        var code = s.Phase == UpdatePhase.Failed ? UpdateFailureReason.Normalize(s.Detail) : null;
        return s.Phase switch
        {
            UpdatePhase.Downloading => ("downloading", s.TargetVersion, code),
            UpdatePhase.ReadyDeferred => ("pending_session_end", s.TargetVersion, code),
            UpdatePhase.Applying => ("applying", s.TargetVersion, code),
            UpdatePhase.Failed => (s.Detail == "blocked_app_control" ? "blocked_app_control" : "failed", s.TargetVersion, code),
            UpdatePhase.UpToDate => ("up_to_date", null, null),
            _ => (null, null, null)
        };
    }

    /// <summary>
    /// An update check was requested. Outside a session the checking overlay
    /// appears immediately.
    /// </summary>
    private void OnUpdateCommandRequested()
    {
        // The flag lets the following Checking status keep the overlay up. Without a command, idle
        // checks stay silent.
        if (Updater.IsRunning && !Updater.SessionActive)
        {
            _updateCmdOverlay = true;
            _mainWindow?.ShowUpdateOverlay(Localizer.L("update.overlayChecking"));
        }
        // The check is triggered even when no overlay is shown.
        Updater.TriggerCheckNow(true);
    }

    /// <summary>
    /// Shows the update overlay for the current phase; hides it otherwise.
    /// </summary>
    private void ApplyUpdateOverlay(mimeNo.Core.Services.UpdateStatusInfo s)
    {
        var w = _mainWindow;
        if (w == null) return;
        try
        {
            var target = s.TargetVersion ?? "?";
            switch (s.Phase)
            {
                case UpdatePhase.Checking:
                    // An idle check shows only when a command kicked it off.
                    if (_updateCmdOverlay && !Updater.SessionActive)
                        w.ShowUpdateOverlay(Localizer.L("update.overlayChecking"));
                    else
                    {
                        _updateCmdOverlay = false;
                        w.HideUpdateOverlay();
                    }
                    break;
                case UpdatePhase.Downloading:
                    if (!Updater.SessionActive)
                        w.ShowUpdateOverlay(string.Format(Localizer.L("update.overlayDownloading"), target));
                    else
                    {
                        _updateCmdOverlay = false;
                        w.HideUpdateOverlay();
                    }
                    break;
                // ReadyDeferred / UpToDate / Failed: no overlay
                case UpdatePhase.Applying:
                    w.ShowUpdateOverlay(string.Format(Localizer.L("update.overlayApplying"), target));
                    break;
                default:
                    // Resetting the flag keeps the next idle check from showing an overlay.
                    _updateCmdOverlay = false;
                    w.HideUpdateOverlay();
                    break;
            }
        }
        catch (Exception ex)
        {
            AgentLogger.Debug($"ApplyUpdateOverlay: {ex.Message}");
        }
    }

    /// <summary>
    /// Swap to the ShellPage in-place.
    /// </summary>
    public static void ShowShell()
    {
        if (Current is App app) app.NavigateToShell();
    }

    private void NavigateToShell()
    {
        var frame = _mainWindow?.AppFrame;
        if (frame == null) return;
        // The unlock happens even when the shell is already showing or a navigation is in flight.
        Restrictions.SetLocked(false);
        if (frame.Content is ShellPage) return;
        // Latch against re-entrant navigation; cleared by OnAppFrameNavigated when the
        // navigation settles, or here when the navigation is dropped.
        if (_shellNavPending) return;
        _shellNavPending = true;
        bool accepted;
        try
        {
            AgentLogger.Diag("NavigateToShell: BEFORE frame.Navigate(ShellPage)");
            // A false return means the navigation was dropped and Navigated will not fire, so the
            // latch is released below.
            accepted = frame.Navigate(typeof(ShellPage));
            AgentLogger.Diag($"NavigateToShell: AFTER frame.Navigate(ShellPage) returned ok={accepted}");
        }
        catch (Exception ex)
        {
            _shellNavPending = false;
            AgentLogger.Error("NavigateToShell: Navigate(ShellPage) threw — latch released so login can retry.", ex);
            return;
        }
        if (!accepted)
        {
            _shellNavPending = false;
            AgentLogger.Warn("NavigateToShell: Navigate(ShellPage) returned false — latch released so login can retry.");
        }
    }

    private void OnCustomerLoginSucceeded()
    {
        AgentLogger.Info("Customer logged in on-agent — engaging in-session lockdown.");
        // Lets later reconciles of an ACTIVE station go straight to the shell.
        _sessionAuthedThisRun = true;
        _pendingReauthRestore = false;   // this IS the fresh login, whichever path
        // Set before cleanup and kiosk so the updater already treats the station as in use.
        Updater.SessionActive = true;
        _ = Cleanup.PrepareForPlayerAsync("customer login");
        AgentLogger.Diag("OnCustomerLoginSucceeded: BEFORE EnableKiosk()");
        EnableKiosk();
        AgentLogger.Diag("OnCustomerLoginSucceeded: AFTER EnableKiosk()");
        SetSecondaryDisplaysBlanked(false);
        AgentLogger.Diag("OnCustomerLoginSucceeded: DONE (kiosk engaged, self-service starting)");
        _ = StartSelfServiceSessionAsync();
    }

    /// <summary>
    /// Shows the package picker on the UI thread. Resolves to Cancelled when no
    /// XamlRoot appears, the dialog fails or the dispatcher rejects the work.
    /// </summary>
    private Task<PackageChoice> ShowPackagePickerAsync(PackageDto[] packages)
    {
        var tcs = new TaskCompletionSource<PackageChoice>();
        // The task is completed exactly once through TrySetResult. A null dispatcher or a rejected
        // enqueue resolves to Cancelled at once, and the caller treats that as "pick again".
        if (_dispatcher?.TryEnqueue(async () =>
            {
                try
                {
                    var startRoot = _mainWindow?.AppFrame?.XamlRoot;
                    // Waits up to 20 × 50 ms, about one second, for the frame to get a XamlRoot
                    // before giving up with Cancelled.
                    for (int attempt = 0; attempt < 20 && startRoot == null; attempt++)
                    {
                        await System.Threading.Tasks.Task.Delay(50);
                        startRoot = _mainWindow?.AppFrame?.XamlRoot;
                    }
                    if (startRoot == null)
                    {
                        AgentLogger.Warn("package picker: no XamlRoot — falling back to pay-as-you-go.");
                        tcs.TrySetResult(new PackageChoice(PackageChoiceKind.Cancelled, null));
                        return;
                    }
                    string currency = StationContext.Theme?.Currency;
                    // Balance line only once the balance has loaded.
                    long? balance = CustomerProfileStore?.BalanceLoaded == true
                        ? CustomerProfileStore.Balance : null;
                    string paygSubtitle = null;
                    try
                    {
                        var tariffs = await AgentApi.GetTariffsAsync(CancellationToken.None);
                        paygSubtitle = PayAsYouGoSubtitle(tariffs, currency);
                    }
                    catch (Exception ex) { AgentLogger.Debug($"picker payg subtitle: {ex.Message}"); }
                    PackageChoice choice = await PackagePickerDialog.ShowAsync(
                        startRoot, packages, currency, balance, paygSubtitle);
                    tcs.TrySetResult(choice);
                }
                catch (Exception ex)
                {
                    AgentLogger.Warn($"package picker failed: {ex.Message}");
                    tcs.TrySetResult(new PackageChoice(PackageChoiceKind.Cancelled, null));
                }
            }) != true)
            tcs.TrySetResult(new PackageChoice(PackageChoiceKind.Cancelled, null));
        return tcs.Task;
    }

    /// <summary>
    /// PAYG price line for the picker subtitle: among per-minute tariffs, the best
    /// one matching today's day type and the current time window (overnight when
    /// from &gt; to); otherwise the best one by window and sort order. Null when none.
    /// </summary>
    private static string PayAsYouGoSubtitle(TariffDto[] tariffs, string currency)
    {
        if (tariffs == null || tariffs.Length == 0) return null;
        var now = DateTime.Now;
        bool isWeekend = now.DayOfWeek == DayOfWeek.Saturday || now.DayOfWeek == DayOfWeek.Sunday;
        TimeSpan time = now.TimeOfDay;

        TariffDto byDay = null;     // best day-matched window
        int byDayScore = int.MinValue;
        TariffDto fallback = null;  // best tariff regardless of day and window
        int fallbackScore = int.MinValue;
        foreach (var t in tariffs)
        {
            if (!string.Equals(t.BillingType, "PER_MINUTE", StringComparison.OrdinalIgnoreCase)) continue;
            bool hasWindow = !string.IsNullOrEmpty(t.WindowFrom) && !string.IsNullOrEmpty(t.WindowTo);
            // Windowed tariffs outrank unwindowed ones, and a lower SortOrder ranks higher. For
            // example, windowed with SortOrder 2 scores 998 and unwindowed with SortOrder 0 scores
            // 0. Strict comparisons keep the first of equal scores.
            int sort = (hasWindow ? 1000 : 0) - t.SortOrder;

            // The fallback ignores day type and window, so it can name a tariff that is not valid
            // right now.
            if (fallbackScore < sort) { fallbackScore = sort; fallback = t; }

            // A null DayType counts as EVERYDAY. Matching is by substring, so any value containing
            // EVERY fits every day.
            string day = (t.DayType ?? "EVERYDAY").ToUpperInvariant();
            bool dayOk = day.Contains("EVERY") || (isWeekend ? day.Contains("WEEKEND") : day.Contains("WEEKDAY"));
            bool winOk = !hasWindow || TimeInWindow(time, t.WindowFrom, t.WindowTo);
            if (dayOk && winOk && sort > byDayScore) { byDayScore = sort; byDay = t; }
        }

        var pick = byDay ?? fallback;
        if (pick == null) return null;
        string rate = null;
        // The per-hour rate is preferred over per-minute. With neither positive, the subtitle is
        // the tariff name alone.
        if (pick.EffPerHour is > 0) rate = CurrencyFormatter.Format(pick.EffPerHour.Value, currency) + "/" + Localizer.L("common.hourShort");
        else if (pick.EffPerMinute is > 0) rate = CurrencyFormatter.Format(pick.EffPerMinute.Value, currency) + "/" + Localizer.L("common.minShort");
        return rate == null ? pick.Name : pick.Name + " · " + rate;
    }

    /// <summary>True when `now` falls inside [from, to) (HH:mm); a from &gt; to window is overnight.</summary>
    private static bool TimeInWindow(TimeSpan now, string from, string to)
    {
        if (!TryParseHm(from, out var f) || !TryParseHm(to, out var t)) return false;
        // For an overnight window 22:00–06:00, 23:30 and 05:59 are inside and 06:00 is outside.
        // Equal from and to takes the first branch and never matches.
        return f <= t ? (now >= f && now < t) : (now >= f || now < t);
    }

    private static bool TryParseHm(string s, out TimeSpan ts)
    {
        ts = default;
        if (string.IsNullOrWhiteSpace(s)) return false;
        var parts = s.Split(':');
        // "9:30:00" is accepted and extra parts are ignored. "9" is rejected. Hours must be 0–23
        // and minutes 0–59.
        if (parts.Length < 2) return false;
        if (int.TryParse(parts[0], out int h) && int.TryParse(parts[1], out int m) &&
            h >= 0 && h < 24 && m >= 0 && m < 60)
        { ts = new TimeSpan(h, m, 0); return true; }
        return false;
    }

    // Shows the single insufficient-balance gate (a toast when no XamlRoot is available).
    // Its Back action cancels the top-up wait, closes the gate and logs out.
    private void ShowNoBalanceGate(long? balance, long? required)
    {
        // Only one gate is shown at a time. A call while it is open is ignored, and the amounts it
        // carries are not applied.
        if (_noBalanceGate != null) return;
        var root = _mainWindow?.AppFrame?.XamlRoot;
        // Without a XamlRoot only a toast is shown and the field stays null, so a later call can
        // still open the gate.
        if (root == null)
        {
            NotificationService.ShowWarning(Localizer.L("nobal.title"), Localizer.L("nobal.subtitle"));
            return;
        }
        _noBalanceGate = NoBalanceGate.Show(
            root, balance, required,
            StationContext.Theme?.Currency,
            StationContext.Theme?.TopUp,
            () => { _topUpWaitCts?.Cancel(); CloseNoBalanceGate(); LogoutToLogin(); });
    }

    private void CloseNoBalanceGate()
    {
        _noBalanceGate?.Close();
        // Nulling the field allows the next ShowNoBalanceGate to open a new gate.
        _noBalanceGate = null;
    }
}
}
