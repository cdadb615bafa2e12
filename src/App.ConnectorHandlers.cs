/*
 * Handles the operator panel's stop and factory-reset actions, builds the static graph of services
 * the rest of the app reads through App, and relays connector signals into the UI. Stop and reset
 * both go through a confirm dialog. They share the _shuttingDown flag, so only the first to pass
 * it ends the session, tears down kiosk and shell state, and then reboots Windows or kills the
 * process. Most signal handlers run their work on the UI thread through _dispatcher.TryEnqueue.
 * While _dispatcher is null, those signals are dropped without any effect.
 */
using System.Diagnostics;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Win32;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;
using mimeNo.Core.Services;
using mimeNo.UI.Dialogs;
using mimeNo.UI.Pages;
using mimeNo.UI.Services;
using System.Linq;

namespace mimeNo;

public partial class App : Application
{
    /// <summary>
    /// Needs a FrameworkElement as window content, because the dialog is hosted on its XamlRoot.
    /// Without one, the method returns without asking or stopping anything. The dialog body differs
    /// when shell replacement is active, since stopping then restores the desktop and reboots.
    /// </summary>
    private async Task ConfirmStopAgentInnerAsync()
    {
        if (_mainWindow?.Content is not FrameworkElement root) return;

        var body = ShellManager.IsCustomShell
            ? Localizer.L("app.stopAgentBodyShell")
            : Localizer.L("app.stopAgentBody");
        // A cancelled or dismissed dialog returns here and the agent keeps running.
        if (!await ConfirmDialog.ShowAsync(root.XamlRoot, Localizer.L("app.stopAgentQ"), body,
                Localizer.L("app.stopAgentBtn"), null, true))
            return;

        AgentLogger.Info("Agent stop requested from operator panel — exiting.");
        ShutdownAgent();
    }

    /// <summary>
    /// Static entry for callers without an App instance. If Application.Current is not this App,
    /// the returned task is already complete and no dialog is shown.
    /// </summary>
    public static Task OperatorFactoryResetAsync()
        => Current is App app ? app.ConfirmFactoryResetInnerAsync() : Task.CompletedTask;

    /// <summary>
    /// Returns whole prepaid minutes still left on a package session, or null when there is no
    /// billing, the session is not a package, or no full minute remains. The reset dialog uses it
    /// to warn that resetting forfeits paid time.
    /// </summary>
    private static int? RemainingPrepaidMinutes()
    {
        var billing = LatestBilling;
        if (billing == null) return null;

        // Any one of three signals marks a package: a non-blank EndTimeSource, a billing type of
        // PACKAGE (the tariff's type is used first, the billing's own as fallback), or a positive
        // PackageDuration.
        var isPackage = !string.IsNullOrWhiteSpace(billing.EndTimeSource)
                        || string.Equals(billing.Tariff?.BillingType ?? billing.BillingType, "PACKAGE",
                            StringComparison.OrdinalIgnoreCase)
                        || billing.Tariff?.PackageDuration is > 0;
        if (!isPackage) return null;

        double remaining;
        // The live end time wins when known. Otherwise the length is derived: a 120-minute package
        // with 95.5 minutes used gives 24.5. A package with neither an end time nor a duration
        // yields null.
        if (SessionEndsAt is { } endsAt)
            remaining = (endsAt - DateTime.UtcNow).TotalMinutes;
        else if (billing.Tariff?.PackageDuration is int duration && duration > 0)
            remaining = duration - billing.TotalMinutes;
        else
            return null;

        // Flooring never overstates what is left. With an end 90 seconds away, 1.5 becomes 1. With
        // 40 seconds left, 0.67 becomes 0, which returns null, so no warning is shown.
        var minutes = (int)Math.Floor(remaining);
        return minutes > 0 ? minutes : null;
    }

    /// <summary>
    /// Confirms, then ends the session, reverts kiosk, autostart and shell settings, wipes config,
    /// and schedules a reboot. It falls back to killing the process if scheduling fails.
    /// </summary>
    private async Task ConfirmFactoryResetInnerAsync()
    {
        if (_mainWindow?.Content is not FrameworkElement root) return;

        var body = Localizer.L("app.resetAgentBody");
        // The prepaid-time warning goes above the normal body, so the operator reads what will be
        // lost before the reset text.
        if (RemainingPrepaidMinutes() is int left && left > 0)
            body = string.Format(Localizer.L("app.resetAgentPackageWarn"), left) + "\n\n" + body;

        if (!await ConfirmDialog.ShowAsync(root.XamlRoot, Localizer.L("app.resetAgentQ"), body,
                Localizer.L("app.resetAgentBtn"), null, true))
            return;

        // The flag is checked only after the dialog closes. A stop that started while the dialog
        // was open therefore wins, and this reset does nothing.
        if (_shuttingDown) return;
        _shuttingDown = true;

        AgentLogger.Warn("FULL RESET (decommission) requested from operator panel — wiping key/tokens/config + reboot.");
        // The session is ended with reason operator_reset before local state is wiped.
        await EndSessionForOperatorExitAsync("operator_reset");
        // One try covers the whole teardown, so a throw in any step skips the steps after it, but
        // the exit still goes ahead. The autostart write has its own catch so that its failure
        // cannot skip the shell restore or the config reset.
        try
        {
            DisableKiosk();
            SetSecondaryDisplaysBlanked(false);
            try { ConfigManager.Current.Autostart = false; } catch { }
            ShellManager.TrySetShellDirect(false);
            ConfigManager.ResetToFactory();
        }
        catch (Exception ex)
        {
            AgentLogger.Error("Factory-reset teardown failed", ex);
        }

        // Marked before the reboot is scheduled, so the mark is in place whether the method
        // returns after scheduling or falls through to the kill.
        ShellTaskbarController.MarkCleanExit();
        try
        {
            // shutdown.exe /r /t 3 restarts Windows after three seconds with the quoted comment.
            // On success the method returns and the process stays alive until the restart takes it
            // down.
            Process.Start(new ProcessStartInfo
            {
                FileName = "shutdown.exe",
                Arguments = "/r /t 3 /c \"daldaRel: agent reset — returning to Windows\"",
                UseShellExecute = false,
                CreateNoWindow = true
            });
            AgentLogger.Info("Factory reset — reboot scheduled.");
            return;
        }
        catch (Exception ex)
        {
            AgentLogger.Warn("reset reboot schedule failed: " + ex.Message);
        }

        // Reached only when the reboot could not be scheduled. Logs are flushed first because the
        // kill that follows gives Serilog no chance to flush.
        try { Serilog.Log.CloseAndFlush(); } catch { }
        CrashDetector.StopForIntentionalExit(() => Process.GetCurrentProcess().Kill());
    }

    /// <summary>
    /// Turns off autostart, removes the mimeNo Run value from both hives, then switches the shell
    /// back and reboots. Returns true once the shell switch succeeds, even if the reboot itself
    /// failed to schedule. Otherwise returns whatever RequestDesktopRestart reports.
    /// </summary>
    private static bool TryRestoreDesktopShellAndReboot(string rebootMsg)
    {
        try
        {
            ConfigManager.Current.Autostart = false;
            ConfigManager.Save();
        }
        catch { }

        // Each hive has its own try. Opening HKLM for write can throw without admin rights, and
        // that must not stop the HKCU value from being removed.
        foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            try
            {
                using var run = hive.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true);
                // The value is read before deleting only so the removal can be logged. DeleteValue
                // with false also tolerates a value that is already gone.
                if (run?.GetValue("mimeNo") != null)
                {
                    run.DeleteValue("mimeNo", false);
                    AgentLogger.Info("Removed autostart Run key mimeNo (" + hive.Name + ").");
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Debug("Run-key clear (" + hive.Name + "): " + ex.Message);
            }
        }

        // A reboot is scheduled only when the shell was switched back; rebooting into the
        // replacement shell would just relaunch the kiosk.
        if (ShellManager.TrySetShellDirect(false))
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "shutdown.exe",
                    Arguments = "/r /t 3 /c \"" + rebootMsg + "\"",
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
            }
            catch (Exception ex)
            {
                AgentLogger.Warn("reboot schedule failed: " + ex.Message);
            }
            // A failed reboot schedule is only logged. True is still returned because the shell
            // change already happened.
            return true;
        }

        return ShellManager.RequestDesktopRestart();
    }

    /// <summary>
    /// Runs synchronously and can block its caller for about ten seconds: up to 4 s for the session
    /// end, then up to 6 s for cleanup. Each async call runs through Task.Run so its continuations
    /// stay off the blocked UI thread.
    /// </summary>
    private void ShutdownAgent()
    {
        if (_shuttingDown) return;
        _shuttingDown = true;

        try
        {
            // Wait returns false on timeout but does not cancel the task, which keeps running in
            // the background. A fault inside the task surfaces here as an AggregateException and
            // is caught below.
            if (!Task.Run(() => AgentApi.EndCurrentSessionAsync("agent_stopped")).Wait(TimeSpan.FromSeconds(4)))
                AgentLogger.Warn("session/end on agent-stop exceeded 4s — continuing shutdown (backend auto-end covers it).");
        }
        catch (Exception ex)
        {
            AgentLogger.Warn("session/end on agent-stop failed: " + ex.Message);
        }

        try
        {
            // The argument false is passed as-is to the cleanup run.
            if (!Task.Run(() => Cleanup.RunAsync(false)).Wait(TimeSpan.FromSeconds(6)))
                AgentLogger.Warn("cleanup on agent-stop exceeded 6s — continuing shutdown (finishes in background).");
        }
        catch (Exception ex)
        {
            AgentLogger.Warn("cleanup on agent-stop failed: " + ex.Message);
        }

        try
        {
            DisableKiosk();
            SetSecondaryDisplaysBlanked(false);
            // In shell-replacement mode, leaving the process without a reboot would strand the
            // user with no desktop. A successful restore returns here and leaves the process alive
            // until the restart.
            if (ShellManager.IsCustomShell)
            {
                AgentLogger.Info("Shell-replacement stop → restore explorer shell + reboot.");
                if (TryRestoreDesktopShellAndReboot("daldaRel: stopping — returning to Windows desktop"))
                {
                    ShellTaskbarController.MarkCleanExit();
                    return;
                }
                AgentLogger.Warn("Shell-mode stop could not reboot — falling back to exit-guard.");
                // When no reboot could be arranged, the exit guard is armed before the hard exit
                // below.
                TaskbarController.ArmExitGuard();
            }
            else
            {
                // In normal mode the taskbar is shown again and Explorer is made sure to be
                // running, so the desktop is usable right after the process dies.
                TaskbarController.Show();
                ShellManager.EnsureExplorer();
            }
        }
        catch (Exception ex)
        {
            AgentLogger.Error("Shutdown teardown failed", ex);
        }

        // Every path that gets here ends in a process kill, not a normal Application exit.
        AgentLogger.Info("Agent shutting down (hard exit).");
        ShellTaskbarController.MarkCleanExit();
        try { Serilog.Log.CloseAndFlush(); } catch { }
        CrashDetector.StopForIntentionalExit(() => Process.GetCurrentProcess().Kill());
    }

    /// <summary>
    /// Bundles recent logs into a zip, uploads it with the reason, and deletes the zip afterwards
    /// whether or not the upload worked. Every failure is only logged at debug level, so callers
    /// can fire and forget.
    /// </summary>
    private static async Task TryUploadLogsAsync(string reason, DateTime? dirtyAt = null, NativeCrashInfo? crash = null)
    {
        try
        {
            // The third argument is true only when reason is crash. The value 2 is passed through
            // unchanged.
            var zipPath = LogExporter.BundleRecentLogs(ConfigManager.Current.LogDirectory, 2, reason == "crash");
            // An empty path or a missing file means nothing was bundled, and nothing is uploaded.
            if (string.IsNullOrEmpty(zipPath) || !File.Exists(zipPath)) return;

            // Read right after bundling, since it refers to the bundle just made. The hang dump is
            // deleted only when the upload reports success, so a failed upload keeps it for a
            // later try.
            var hangDump = LogExporter.LastBundledHangDump;
            var bytes = await File.ReadAllBytesAsync(zipPath);
            if (await AgentApi.UploadLogsAsync(bytes, reason, dirtyAt, crash) && hangDump != null)
                HangDump.DeleteUploaded(hangDump);

            try { File.Delete(zipPath); } catch { }
        }
        catch (Exception ex)
        {
            AgentLogger.Debug("log upload prep failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Static services are created by initializers in the order written here, and many take earlier
    /// ones as constructor arguments. A service must therefore stay below every service it is
    /// given, or it would receive null.
    /// </summary>
    public static ConfigManager ConfigManager { get; } = new();
    public static HardwareMonitor HardwareMonitor { get; } = new();
    public static AppController AppController { get; } = new();
    public static TokenManager TokenManager { get; } = new(ConfigManager,
        cfg => new AuthService(cfg));
    public static CustomerService CustomerService { get; } = new(ConfigManager, TokenManager);
    public static CustomerProfileStore CustomerProfileStore { get; } = new(CustomerService);
    public static CustomerSettingsService CustomerSettings { get; } = new(CustomerService);
    public static ShellTaskbarController TaskbarController { get; } = new();
    public static AudioMonitor AudioMonitor { get; } = new();
    public static AgentAuthService AgentAuth { get; } = new(ConfigManager);
    public static EnrollService Enroll { get; } = new(ConfigManager);
    public static AgentApiClient AgentApi { get; } = new(ConfigManager, AgentAuth);
    public static ReservationStore ReservationStore { get; } = new();
    public static ReservationConnector ReservationConnector { get; } = new(AgentAuth, AgentApi, ConfigManager, ReservationStore);
    public static QrRotator QrRotator { get; } = new(AgentApi, AgentAuth);
    public static HeartbeatService Heartbeat { get; } = new(AgentApi, AgentAuth, HardwareMonitor);
    public static ProcessDiagnosticsService ProcessDiagnostics { get; } = new(ReservationConnector, HardwareMonitor);
    public static BillingPoller BillingPoller { get; } = new(AgentApi);
    public static StationContext StationContext { get; } = new(AgentApi, ConfigManager);
    public static ThemeApplier ThemeApplier { get; } = new(StationContext);
    public static HotkeyService Hotkeys { get; } = new();
    public static GameSessionBuffer GameSessionBuffer { get; } = new();
    public static GameTracker GameTracker { get; } = new(ReservationConnector, AgentApi, GameSessionBuffer);
    public static GameSyncService GameSyncService { get; } = new(ReservationConnector, ConfigManager);
    public static GameFleetService GameFleet { get; } = new(AgentApi, ConfigManager);
    public static QuickAppsService QuickApps { get; } = new(AgentApi);
    public static WakeOnLanService WakeOnLan { get; } = new();
    public static SteamManager Steam { get; } = new();
    public static CleanupService Cleanup { get; } = new(AgentApi, Steam);
    public static ConfigSyncService ConfigSync { get; } = new(AgentApi, CustomerService);
    public static GlobalHotkeyService OverlayHotkey { get; } = new();
    public static GameLauncher GameLauncher { get; } = new(AgentApi, GameSyncService, Steam);
    public static DiskSpaceReporter DiskSpaceReporter { get; } = new(ReservationConnector);
    /// <summary>
    /// The value 20 is passed through unchanged to the monitor.
    /// </summary>
    public static PowerMonitorService PowerMonitor { get; } = new(20);
    public static SystemRestrictionManager Restrictions { get; } = new();
    public static DownloadGuard DownloadGuard { get; } = new();
    public static UpdateService Updater { get; } = new(AgentApi);
    public static SecondaryDisplayBlanker DisplayBlanker { get; } = new();

    private static readonly TimeSpan BackendDownGrace = TimeSpan.FromSeconds(15);
    /// <summary>
    /// The lock screen's connectivity indicator treats a successful heartbeat HTTP call within the
    /// last 35 seconds as being online.
    /// </summary>
    private static readonly TimeSpan HttpHealthyWindow = TimeSpan.FromSeconds(35);

    /// <summary>
    /// Connector callbacks can arrive off the UI thread. Handlers that touch pages or UI-bound
    /// state queue their work on _dispatcher instead of running it in place.
    /// </summary>
    private void OnReservationShowSignal(ReservationCommand cmd)
        => _dispatcher?.TryEnqueue(() => OnReservationShow(cmd));

    private void OnReservationUpdatedSignal(ReservationUpdate u)
    {
        _dispatcher?.TryEnqueue(() =>
            GetLockScreen()?.UpdateReservationTimes(u.StartTime, u.EndTime));
    }

    private void OnReservationCancelSignal(ReservationCancel c)
        => _dispatcher?.TryEnqueue(() => OnReservationCancelled(c));

    /// <summary>
    /// The second delegate is true only for a pre-order unlock while the launcher has a game to
    /// start or resume.
    /// </summary>
    private async Task OnUnlockedSignalAsync(UnlockPayload p) =>
        await DispatchNavigationCommandAsync(
            () => OnUnlocked(p),
            () => p.PreOrder == true && (GameLauncher.HasStartableGame || GameLauncher.HasResumableGame));

    /// <summary>
    /// The second delegate is true when the frame already shows the lock, login or session-ending
    /// page.
    /// </summary>
    private Task OnLockedSignalAsync(LockPayload payload) =>
        DispatchNavigationCommandAsync(() => OnLocked(payload),
            () => _mainWindow?.AppFrame.Content is LockScreen
                  || _mainWindow?.AppFrame.Content is LoginPage
                  || _mainWindow?.AppFrame.Content is SessionEndingPage);

    /// <summary>
    /// Connecting notifies the updater, and disconnecting stops process diagnostics. The lock
    /// screen still shows online while heartbeat HTTP succeeded in the last 35 seconds, so a
    /// dropped push link alone does not show as offline.
    /// </summary>
    private void OnConnectivityChanged(bool isConnected)
    {
        if (isConnected)
        {
            Updater.NotifyConnected();
        }
        else
        {
            ProcessDiagnostics.Stop();
        }
        _dispatcher?.TryEnqueue(() =>
            GetLockScreen()?.SetConnectivity(isConnected || Heartbeat.HttpHealthyWithin(HttpHealthyWindow)));
    }

    private void OnReconciledSignal(AgentStationDto station, ReservationCommand? merged)
    {
        _dispatcher?.TryEnqueue(() =>
        {
            // The station is applied first, so the recovery and reconcile steps read the updated
            // station context.
            StationContext.Apply(station);
            OnBackendRecovered();
            OnReconciled(station, merged);
        });
    }

    private Task OnStationRuntimeSettingsChangedAsync(StationRuntimeSettingsPayload settings)
        => ApplyDashboardRuntimeSettingsAsync(settings);

    private void OnSessionOrderStatusSignal(OrderStatusPayload p)
        => _dispatcher?.TryEnqueue(() => OnOrderStatusChanged(p));

    private Task OnLockBillingStop(LockPayload _)
    {
        // Skipped while SwitchingPackage is set, so the lock that is part of a package switch does
        // not stop billing updates.
        if (!SwitchingPackage) BillingPoller.Stop();
        return Task.CompletedTask;
    }

    /// <summary>
    /// All billing state changes happen on the UI thread. A non-default EndTime becomes the UTC
    /// countdown target. An open-ended PER_MINUTE billing clears an existing countdown. Any other
    /// billing leaves SessionEndsAt as it was. Listeners are notified before the expiry check runs.
    /// </summary>
    private void OnLiveBillingCore(CurrentBillingDto? billing)
    {
        _dispatcher?.TryEnqueue(() =>
        {
            LatestBilling = billing;
            if (billing?.EndTime is { } et && et != default)
                SessionEndsAt = mimeNo.Core.Helpers.UtcTime.AsUtc(et);
            else if (billing != null
                     && string.Equals(billing.Tariff?.BillingType ?? billing.BillingType, "PER_MINUTE",
                            StringComparison.OrdinalIgnoreCase)
                     && string.IsNullOrWhiteSpace(billing.EndTimeSource))
            {
                // Per-minute wallet continuation clears the open package countdown.
                if (SessionEndsAt != null)
                {
                    AgentLogger.Info("Session now open-ended PER_MINUTE (endTime=null) — clearing package countdown (wallet continuation).");
                    SessionEndsAt = null;
                    // Runs only on the change from a countdown to open-ended, not on each later
                    // per-minute update, because SessionEndsAt is already null by then.
                    OfferPackageEndChoice();
                }
            }
            LatestBillingChanged?.Invoke(billing);
            CheckPackageExpiry(billing);
        });
    }

    private void OnBillingCleared()
    {
        _dispatcher?.TryEnqueue(() =>
        {
            // Billing and countdown are cleared together, and listeners get null so they can reset
            // their display.
            LatestBilling = null;
            SessionEndsAt = null;
            LatestBillingChanged?.Invoke(null);
        });
    }

    private void OnSessionEndedFromServer()
        => _dispatcher?.TryEnqueue(OnServerSessionEndedDetected);

    private void OnDegradedToKiosk()
        => _dispatcher?.TryEnqueue(OnSustainedKioskDegrade);

    private void OnInsufficientBalance()
    {
        _dispatcher?.TryEnqueue(async () =>
            await ShowInsufficientBalanceAsync());
    }

    private void OnGameLaunchFailedSignal(GameLauncher.LaunchFailure reason)
        => _dispatcher?.TryEnqueue(() => OnGameLaunchFailed(reason));

    private void OnGameLaunchBusy()
        => _dispatcher?.TryEnqueue(() =>
            NotificationService.ShowInfo(Localizer.L("launch.busyTitle"), Localizer.L("launch.busyBody")));

    private void OnGameLaunchSteamSignIn()
    {
        // The launch gate is cleared and progress is set on the calling thread. Only the
        // notification is queued for the UI.
        GameLauncher.ClearLaunchGate();
        LaunchProgress.Set(LaunchStage.SteamSignIn);
        _dispatcher?.TryEnqueue(() =>
            NotificationService.ShowInfo(Localizer.L("launch.steamSigninTitle"), Localizer.L("launch.steamSigninBody")));
    }

    /// <summary>
    /// Only the PNG is used. The string and time arguments are ignored.
    /// </summary>
    private void OnQrUpdate(byte[] png, string _, DateTime __)
        => _dispatcher?.TryEnqueue(async () =>
        {
            var ls = GetLockScreen();
            if (ls != null) await ls.UpdateQrAsync(png);
        });

    private void OnQrInvalidated()
        => _dispatcher?.TryEnqueue(() => GetLockScreen()?.ClearQr());

    private void OnMaintenance(MaintenancePayload m)
        => _dispatcher?.TryEnqueue(() => OnMaintenanceChanged(m));

    private void OnSessionWarningUi(SessionWarningPayload w)
        => _dispatcher?.TryEnqueue(() => OnSessionWarning(w));

    /// <summary>
    /// Without a title, the localized default is shown. The body falls back to Message when Body is
    /// null.
    /// </summary>
    private void OnMessageSignalUi(MessagePayload m)
        => _dispatcher?.TryEnqueue(() =>
            NotificationService.ShowInfo(m.Title ?? Localizer.L("app.message"), m.Body ?? m.Message));

    private void OnLowBalanceUi(MessagePayload p)
        => _dispatcher?.TryEnqueue(() => OnLowBalance(p));

    private void OnBalanceUpdateSignalUi(BalanceUpdatedPayload p)
        => _dispatcher?.TryEnqueue(() => OnBalanceUpdated(p));

    private Task OnPowerRestartSignalAsync(PowerCommandPayload p) =>
        DispatchCommandAsync(() => OnPowerCommand("restart", p, reportFailure: true));

    private Task OnPowerShutdownSignalAsync(PowerCommandPayload p) =>
        DispatchCommandAsync(() => OnPowerCommand("shutdown", p, reportFailure: true));

    private void OnUpdateAvailable(UpdateAvailablePayload _) => _dispatcher?.TryEnqueue(OnUpdateCommandRequested);

    private void OnCleanupPolicyUpdated() => RefreshCleanupPolicyAsync();

    /// <summary>
    /// A lock or unlock push is the backend confirming that the session the agent asked to end is
    /// over, so its end-intent is released and the next session's end claims afresh.
    /// </summary>
    private void OnBackendConfirmedSessionEnded() => SessionEndGate.Release();

    /// <summary>The operator asked for this station's logs: bundle and upload them.</summary>
    private void OnCollectLogsRequested() => _ = Task.Run(() => TryUploadLogsAsync("collect_logs"));

    /// <summary>
    /// Null interval or count values are passed through as-is.
    /// </summary>
    private void OnDiagnosticsStartRequested(int? intervalSec, int? topN) => ProcessDiagnostics.Start(intervalSec, topN);

    private void OnDiagnosticsStopRequested() => ProcessDiagnostics.Stop();

    /// <summary>POS / web-panel LAUNCH: start the game on the UI thread, as a player's click would.</summary>
    private void OnLaunchGameRequested(LaunchGamePayload p)
        => _dispatcher?.TryEnqueue(async () =>
        {
            // The ! asserts a non-null GameId. A launch failure is logged so it does not escape
            // into the dispatcher queue.
            try { await GameLauncher.LaunchAsync(p.GameId!, p.EnsureSynced); }
            catch (Exception ex) { AgentLogger.Warn($"LaunchGame {p.GameId} failed: {ex.Message}"); }
        });

    /// <summary>
    /// The sync task is discarded, so its result and any fault are not observed here.
    /// </summary>
    private void OnSyncGameRequested(SyncGamePayload p) => _ = GameSyncService.SyncAsync(p.GameId!, p.Force);

    private void OnCancelGameSyncRequested(CancelGameSyncPayload p) => GameSyncService.Cancel(p.GameId!);

    /// <summary>Manifest re-check without a download: the library and the tracked games are read again.</summary>
    private void OnUpdateGameManifestsRequested(UpdateGameManifestsPayload p)
        => _ = Task.Run(async () =>
        {
            // The library is refreshed first, because the tracked games are read again from it.
            await GameLauncher.RefreshLibraryAsync();
            await GameTracker.RefreshTrackedFromLibraryAsync();
        });

    private void OnBecomeContentSourceRequested() => _ = GameFleet.EnsureShareAndReportAsync();

    /// <summary>
    /// Returns the send result straight to the connector caller, with no UI involved.
    /// </summary>
    private WakeSendResult OnWakeStationRequested(WakeStationPayload p) => WakeOnLan.Send(p);

    /// <summary>
    /// The zero-balance gate: shows the top-up gate and waits for the money. Without onStart the
    /// usual top-up wait retries the session start itself; with it, the wait polls the balance
    /// and runs onStart once the customer has funds.
    /// </summary>
    private async Task ShowZeroBalanceGateAsync(string customerId, Func<Task>? onStart = null)
    {
        var minBalance = StationContext.Theme?.PaygMinBalance;
        // The current balance is shown only after the profile store has loaded it, otherwise null
        // is passed.
        ShowNoBalanceGate(CustomerProfileStore.BalanceLoaded ? CustomerProfileStore.Balance : null, minBalance);
        if (onStart == null) { StartTopUpWait(customerId); return; }
        // Any earlier wait is cancelled first, so only one polling loop runs at a time.
        _topUpWaitCts?.Cancel();
        var token = (_topUpWaitCts = new CancellationTokenSource()).Token;
        try
        {
            // The gate's Back action and an unlock cancel the wait. It ends once the balance is
            // above 0, or reaches the station's minimum when one is set.
            do await Task.Delay(TimeSpan.FromSeconds(45), token);
            // The first check comes after a 45-second delay, and a null balance counts as 0. With
            // a minimum of 5, the loop goes on while the balance is below 5. With no minimum or 0,
            // it goes on while the balance is 0 or less.
            while ((await AgentApi.GetCustomerBalanceAsync(customerId, token) ?? 0) is var b
                   && (minBalance is > 0 ? b < minBalance : b <= 0));
        }
        catch (OperationCanceledException) { return; }
        // The gate is closed before onStart runs, so the start does not happen behind it.
        CloseNoBalanceGate();
        await onStart();
    }

    /// <summary>Explains why no session could open: a title, a lead line and numbered steps.</summary>
    private async Task ShowPackagesNotAvailableScreenAsync(string title, string lead, string[] steps)
    {
        var xamlRoot = _mainWindow?.AppFrame?.XamlRoot;
        // Without a XamlRoot there is no dialog, only a warning toast with the title and lead, and
        // the steps are dropped.
        if (xamlRoot == null) { NotificationService.ShowWarning(title, lead); return; }
        // Steps are numbered from 1: ["Top up", "Retry"] becomes "1. Top up" and "2. Retry" on
        // separate lines below the lead.
        var body = lead + "\n\n" + string.Join("\n", steps.Select((step, i) => $"{i + 1}. {step}"));
        await ConfirmDialog.ShowAsync(xamlRoot, title, body, Localizer.L("common.ok"), null);
    }
}
