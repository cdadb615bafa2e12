using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Win32;
using Windows.Graphics;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;
using mimeNo.Core.Services;
using mimeNo.UI.Pages;
using mimeNo.UI;
using mimeNo.UI.Services;
using Windows.Storage.Pickers;
using Windows.UI;

namespace mimeNo;

public partial class App : Application
{
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    /// <summary>
    /// This mirrors Updater.SessionActive.
    /// </summary>
    public static bool HasActiveSession => Updater.SessionActive;

    // Latest billing state; LatestBillingChanged forwards it to the HUD.
    public static CurrentBillingDto? LatestBilling { get; private set; }

    // Resolved end time of the current session.
    public static DateTime? SessionEndsAt { get; private set; }

    public static event Action<CurrentBillingDto>? LatestBillingChanged;

    /// <summary>Raised by runtime-settings hot reload so an open Settings page can update
    /// its state.</summary>
    public static event Action<bool, bool>? RuntimeSettingsStateChanged;

    /// <summary>Raised when the device has been provisioned; the first occurrence continues
    /// the startup that waited on the agent gate.</summary>
    public static event Action? AgentProvisioned;

    public static void RaiseAgentProvisioned() => AgentProvisioned?.Invoke();

    public static MainWindow? MainWindow { get; private set; }

    /// <summary>True while the backend is considered down. Static accessor so callers
    /// without access to the App instance can check it directly.</summary>
    public static bool IsBackendDown => Current is App a && a._backendDown;

    /// <summary>True while the agent is in game mode (a launched game is tracked).</summary>
    public static bool IsGameRunning => (Current as App)?._gameRunning == true;

    public static bool CrashSafeMode { get; private set; }

    private MainWindow? _mainWindow;
    private mimeNo.UI.HudWindow? _hud;
    private mimeNo.UI.WindowSwitcherWindow? _switcher;
    private mimeNo.UI.GameToastWindow? _gameToast;
    private mimeNo.UI.MaintenanceBadgeWindow? _maintBadge;
    private DispatcherQueue? _dispatcher;
    private DispatcherQueueTimer? _connWatcher;
    private DateTime? _disconnectedSinceUtc;
    private bool _backendDown;
    private System.Threading.Timer? _idleReconcileTimer;   // background lock reconcile while locked
    private int _idleReconcileBusy;                        // re-entrancy guard for the above (1 = in flight)
    private volatile bool _gameRunning;                    // true while a game is tracked and game mode engaged
    private OverlayConfig _overlayConfig = OverlayConfig.Default();
    private DateTime _nextRecoveryProbeUtc = DateTime.MinValue;
    private CancellationTokenSource? _topUpWaitCts;
    private UI.Dialogs.NoBalanceGate? _noBalanceGate;
    private int _gateLatch;                               // 1 once the agent gate fired
    private bool _reservationFlowStarted;
    private int _recoveryBusy;
    private int _recoveryAttempt;
    private int _pkgEndChoiceBusy;
    private volatile System.Threading.Tasks.Task? _packageSwitchTask;
    private long _switchingPackageUntilTicks;
    private bool _endingSession;
    private bool _endingClearToken;
    private bool _walkInTokenActive;
    private System.Threading.Timer? _crashHeartbeat;       // CrashDetector heartbeat
    private bool _clockSkewWarned;

    // Whether any authed traffic has happened in this agent run.
    private bool _sessionAuthedThisRun;

    // True while a password re-auth modal opened by a resume is pending restore.
    private bool _pendingReauthRestore;

    private bool _updateCmdOverlay;
    // Set while a shell navigation is in progress; released when AppFrame navigation fails.
    private bool _shellNavPending;

    // Serialises the session-less lock path.
    private bool _sessionlessLockInProgress;

    // Re-entrancy guard for ShowStopAgentDialogAsync — repeated hotkey presses
    // would otherwise stack overlapping modals.
    private bool _stopDialogOpen;
    private bool _operatorPanelOpen;
    // The shell page the operator was on when the panel opened. Null = unknown.
    private Type? _operatorPanelReturnTo;

    // One-shot latches for auto-resuming interrupted games after an update relaunch.
    private static bool _resumeGamesDone;
    private static int _resumeGamesStarted;

    private bool _shuttingDown;

    public App()
    {
        InitializeComponent();
    }

    // Update-relaunch successor: waits for the process named by --wait-pid to exit,
    // then settles briefly before the UI is built.
    private static void WaitForPredecessorIfAsked(string[] args)
    {
        try
        {
            // The bound stops one short of the end so args[i + 1] is always in range; a trailing
            // "--wait-pid" with no value is ignored and no wait or settle happens.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (!string.Equals(args[i], "--wait-pid", StringComparison.OrdinalIgnoreCase))
                    continue;

                // A value that is not a number, is zero or negative, or names this process returns
                // at once, with no wait and no settle delay.
                if (!int.TryParse(args[i + 1], out int pid) || pid <= 0 || pid == Environment.ProcessId)
                    return;

                try
                {
                    using var predecessor = Process.GetProcessById(pid);
                    // The wait is capped at 15 s. If the predecessor is still alive after that,
                    // startup goes on anyway.
                    predecessor.WaitForExit(15000);
                }
                catch (ArgumentException) { /* already gone */ }

                // The settle delay runs whether the predecessor exited, timed out or was already
                // gone. Only the first "--wait-pid" is honoured.
                System.Threading.Thread.Sleep(500);
                return;
            }
        }
        catch { }
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Elevated applier mode: the updater may launch us elevated to apply an update.
        // Must run before single-instance / UI init.
        {
            // A non-null result means this launch was only the applier. The process exits with
            // that code before the single-instance lock or any UI exists.
            if (UpdateService.TryRunApplier(Environment.GetCommandLineArgs()) is int applierExit)
            {
                Environment.Exit(applierExit);
                return;
            }
        }

        // Update-relaunch successor: wait only for the named predecessor, then
        // apply one final settle delay.
        WaitForPredecessorIfAsked(Environment.GetCommandLineArgs());

        // This must come before any window is created, so a second launch exits with code 0 and
        // only asks the running instance to surface.
        if (!SingleInstance.TryAcquire())
        {
            SingleInstance.SignalExisting();
            Environment.Exit(0);
            return;
        }

        GpuPreference.PreferHighPerformance();

        try { ShellEnvironment.EnsureExplorerForComposition(TimeSpan.FromMilliseconds(1500)); }
        catch { }

        // GPU-device readiness, BEFORE any UI is created. Bounded; fail-open so we
        // never hang startup.
        try
        {
            AgentLogger.Diag("Waiting for a hardware GPU device before creating any UI...");
            GpuReadiness.WaitForHardwareGpu(TimeSpan.FromSeconds(30));
            AgentLogger.Diag("GPU-ready wait done — proceeding to build the UI.");
        }
        catch (Exception ex)
        {
            AgentLogger.Warn("GPU-ready wait failed: " + ex.Message);
        }

        _dispatcher = DispatcherQueue.GetForCurrentThread();

        // Notify the backend when the OS session ends; the handler gives up after 3 s.
        SystemEvents.SessionEnding += (_, e) =>
        {
            try
            {
                AgentLogger.Info($"OS session ending ({e.Reason}) — ending the agent session.");
                // The token and the Wait share the same 3 s limit, so the handler never holds up
                // session end for longer than that. A backend call that is still running is
                // abandoned.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(3));
                System.Threading.Tasks.Task.Run(() =>
                    AgentApi.EndCurrentSessionAsync("pc_shutdown", cts.Token))
                    .Wait(TimeSpan.FromSeconds(3));
            }
            catch (Exception ex)
            {
                AgentLogger.Warn("SessionEnding handler failed: " + ex.Message);
            }
        };

        // Register the runtime localization proxy for XAML resource references and
        // refresh it whenever the language changes.
        Resources["Loc"] = LocalizationProxy.Instance;
        // Language changes are queued to the UI thread before bindings are refreshed.
        Localizer.Changed += () =>
            _dispatcher?.TryEnqueue(() => LocalizationProxy.Instance.RaiseAll());

        _mainWindow = new MainWindow();
        MainWindow = _mainWindow;
        _mainWindow.Activate();
        StallMonitor.Start(_mainWindow.DispatcherQueue);

        // Hand the window-switcher its own hwnd so it can never list itself.
        try { mimeNo.Core.Helpers.WindowEnumerator.AgentWindow = WinRT.Interop.WindowNative.GetWindowHandle(_mainWindow); }
        catch (Exception ex) { AgentLogger.Debug("Switcher: agent hwnd unavailable: " + ex.Message); }
        // Closing the main window shuts down the whole agent.
        _mainWindow.Closed += (_, _) => ShutdownAgent();

        WirePowerMonitor();

        // Second-launch detector: a second launch signals this instance, which
        // surfaces its window.
        SingleInstance.StartListener(() =>
        {
            _dispatcher?.TryEnqueue(() =>
            {
                AgentLogger.Info("Second launch detected — surfacing the running agent window.");
                _mainWindow?.BringToFront();
            });
        });

        // A failed page navigation is handled here; drop the shell-nav latch too,
        // so shell navigation can't stall.
        _mainWindow.AppFrame.Navigated += OnAppFrameNavigated;
        _mainWindow.AppFrame.NavigationFailed += (_, e) =>
        {
            _shellNavPending = false;
            AgentLogger.Error($"AppFrame navigation to {e.SourcePageType?.Name} failed — shell-nav latch released.",
                              e.Exception);
            // Marking the failure handled keeps the navigation exception from propagating any
            // further.
            e.Handled = true;
        };
        Hotkeys.Attach(_mainWindow.AppFrame);
        Hotkeys.OpenSettings += () => OpenSettingsAsync();
        Hotkeys.SetApiKey    += () => _dispatcher?.TryEnqueue(async () => await OpenApiKeyDialogAsync());
        Hotkeys.PickGamesFolder += () => _dispatcher?.TryEnqueue(async () => await OpenGamesFolderPickerAsync());
        Hotkeys.ForceLock    += () => _dispatcher?.TryEnqueue(() => ShowLockScreen(Localizer.L("app.lockedHotkey")));
        Hotkeys.ToggleOverlay += () =>
            AgentLogger.Debug("Ctrl+Shift+I: in-game overlay is not implemented.");
        // Always prompt; the modal needs a confirm click.
        Hotkeys.StopAgent += () => _dispatcher?.TryEnqueue(async () =>
            await ShowStopAgentDialogAsync());
        Hotkeys.OperatorPanel += () => _dispatcher?.TryEnqueue(async () =>
            await ShowOperatorPanelAsync());

        // HUD updates are marshalled to the UI thread. Before the HUD exists, an update does
        // nothing.
        LatestBillingChanged += b => _dispatcher?.TryEnqueue(() => _hud?.Update(b));
        Updater.StatusChanged += OnUpdaterStatusChanged;

        WireGlobalExceptionHandlers();

        Restrictions.AdminUnlockRequested += () =>
            _dispatcher?.TryEnqueue(async () => await ShowAdminUnlockDialogAsync());
        Restrictions.AgentStopRequested += () =>
            _dispatcher?.TryEnqueue(async () => await ShowStopAgentDialogAsync());

        // Window switcher
        Restrictions.SwitcherNext   += backward => _dispatcher?.TryEnqueue(() => EnsureSwitcher().Next(backward: backward));
        Restrictions.SwitcherMove   += (dx, dy) => _dispatcher?.TryEnqueue(() => _switcher?.Move(dx, dy));
        Restrictions.SwitcherCommit += ()       => _dispatcher?.TryEnqueue(() => _switcher?.Commit());
        Restrictions.SwitcherCancel += ()       => _dispatcher?.TryEnqueue(() => _switcher?.Cancel());
        // This query answers on the caller's thread, unlike the switcher actions above, which are
        // queued to the dispatcher.
        Restrictions.IsSwitcherOpen  = () => _switcher?.IsOpen == true;

        _mainWindow.AppFrame.Navigate(typeof(SplashPage));

        // This is not awaited. OnLaunched returns with the splash page showing, and any exception
        // inside InitializeAsync does not reach this method.
        InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        ConfigManager.Load();
        var config = ConfigManager.Current;

        // Configure LaunchPolicy BEFORE any launch can happen. Rebuilt lazily on
        // every call so settings changes read fresh.
        LaunchPolicy.Configure(
            () => LaunchPolicy.BuildWindowsRoots(ConfigManager.Current.GamesDirectory,
                                                 SteamManager.LibraryRoots(),
                                                 ConfigManager.Current.LaunchAllowedRoots,
                                                 ConfigManager.Current.LaunchRootsEnforced),
            () => ConfigManager.Current.LaunchAllowedUriSchemes,
            () => ConfigManager.Current.AllowServerElevatedLaunch);
        // Enforce is read once here, unlike the root and scheme lambdas above, which re-read the
        // config on every check. Changing LaunchPolicyEnforced takes effect only on the next
        // start.
        LaunchPolicy.Enforce = ConfigManager.Current.LaunchPolicyEnforced;
        if (LaunchPolicy.Enforce)
            AgentLogger.Info("Launch policy: ENFORCING — a refused target will not launch.");

        AgentLogger.Initialize(
            config.LogDirectory,
            config.LogRetentionEnabled ? config.LogRetentionDays : null,
            logPrefix: "agent-");

        // Purging old logs runs off the startup path.
        if (config.LogRetentionEnabled)
            _ = Task.Run(() => AgentLogger.PurgeOldLogs(config.LogRetentionDays));

        AgentLogger.SetVerbose(config.VerboseLogging);
        // Forward every log line into the in-memory diagnostics buffer. Set before
        // the first Info below so the early-boot lines are captured too.
        AgentLogger.LogEntry += mimeNo.Core.Services.DiagnosticsBuffer.Ingest;

        AgentLogger.Info("=== daldaRel Agent starting ===");

        // One-time hardware/OS profile, best-effort, off the startup path.
        StationDiagnostics.LogProfileInBackground();
        AgentLogger.Diag(ShellEnvironment.StartedExplorer
            ? $"ShellEnvironment: started explorer for the composition environment (waited {ShellEnvironment.WaitMs}ms) — shell-replacement render fix active."
            : "ShellEnvironment: explorer already running (explorer-shell mode) — no action.");
        // Report the GPU-ready outcome (the blocking wait ran in OnLaunched before
        // the window was created).
        string gpuDesc = GpuReadiness.DescribeOutcome();
        // HardwareReady is nullable. Only an explicit false is logged as a warning; an unknown
        // (null) outcome is logged as Diag.
        if (GpuReadiness.HardwareReady == false)
            AgentLogger.Warn(gpuDesc);
        else
            AgentLogger.Diag(gpuDesc);
        // Native + managed crash capture.
        CrashDumps.Enable();
        NativeCrashHandler.Install();
        RegistryToggle.TryRestorePersisted();
        I18nService.LoadCache();
        Restrictions.SetAdminPin(config.AdminPin);

        if (config.Autostart)
            _ = Task.Run(StartupManager.EnsureAutostart);
        else
            _ = Task.Run(StartupManager.EnsureAutostartDisabled);
        _ = Task.Run(StartupManager.EnsureDesktopShortcut);
        _ = Task.Run(WolSetup.EnsureApplied);
        _ = Task.Run(DefenderExclusions.EnsureApplied);

        // Both readers clear their markers, so a crash record is reported by this launch only and
        // never again.
        var lastCrash = NativeCrashHandler.ReadAndClearMarker();
        string? managedCrash = CrashDetector.ReadAndClearManagedCrash();

        // Cleared-on-clean-exit marker (CrashDetector): present at startup =
        // previous run never shut down cleanly.
        bool dirtyShutdown = CrashDetector.CheckAndArm();

        // Keep re-stamping the marker so a task kill (no exception, no OnExit)
        // is caught by the next launch's verdict.
        _crashHeartbeat = new System.Threading.Timer(_ => CrashDetector.Heartbeat(),
            null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));

        // Clear the dirty marker on a clean Windows shutdown/restart.
        try { Microsoft.Win32.SystemEvents.SessionEnding += (_, e) =>
                { AgentLogger.Info($"Windows session ending ({e.Reason}) — marking this stop clean.");
                  // The heartbeat is disposed before Clear so a late tick can't re-stamp the
                  // marker after it has been cleared.
                  try { _crashHeartbeat?.Dispose(); } catch { /* process is exiting */ }
                  CrashDetector.Clear(); }; }
        catch (Exception ex) { AgentLogger.Debug("SessionEnding hook: " + ex.Message); }

        // "Confirmed crash" = a dirty shutdown with a native crash marker or a
        // managed exception record.
        bool confirmedCrash = dirtyShutdown
            && (lastCrash != null || managedCrash != null);

        // Feed the streak counter on EVERY launch (confirmed crash OR clean).
        CrashDetector.RecordCrashStreak(confirmedCrash);

        if (dirtyShutdown)
        {
            string reason; // "crash" | "unclean_exit"
            // The time is shown as "dd.MM HH:mm", for example 14.03 21:07. With no recorded time,
            // the localized "earlier" text is used instead.
            var since = CrashDetector.DirtyShutdownAt?.ToString("dd.MM HH:mm") ?? Localizer.L("app.earlier");

            if (lastCrash != null)
            {
                reason = "crash";
                AgentLogger.Error(
                    $"[FATAL] Previous run crashed — native {lastCrash.Code} at {lastCrash.Address} " +
                    $"in {lastCrash.Module ?? "unknown"} (accessed {lastCrash.Accessed}), {lastCrash.TimeUtc}, v{lastCrash.Version}.");
            }
            else if (managedCrash != null)
            {
                reason = "crash";
                AgentLogger.Error("[FATAL] Previous run crashed — managed exception: " + managedCrash.Replace("\n", " | "));
            }
            else
            {
                // No crash markers — reboot, power loss or kill.
                reason = "unclean_exit";
                AgentLogger.Warn("Previous run exited uncleanly with no crash marker — reboot / power-cut / kill (not a crash).");
            }

            // Toast only on a confirmed crash.
            if (confirmedCrash)
            {
                NotificationService.ShowWarning(Localizer.L("app.crashTitle"),
                    string.Format(Localizer.L("app.crashBody"), since));
            }

            // Upload diagnostics for every dirty shutdown, tagged with the reason.
            var dirtyAtCapture = CrashDetector.DirtyShutdownAt;
            _ = Task.Run(() => TryUploadLogsAsync(reason, dirtyAtCapture, lastCrash));
        }

        // Crash-loop safe mode: on a crash streak, end the active session to break
        // the loop.
        CrashSafeMode = CrashDetector.InCrashLoop;
        if (CrashSafeMode)
        {
            AgentLogger.Error($"[SAFE MODE] {CrashDetector.ConsecutiveCrashes} consecutive crashes — " +
                              $"suppressing session-UI restore and ending the active session to break the loop.");
            NotificationService.ShowWarning(Localizer.L("app.crashTitle"), Localizer.L("app.safeModeBody"));
            // Fire-and-forget: end the session so the next launch doesn't re-trigger the
            // same loop.
            _ = Task.Run(async () => { try { await AgentApi.EndCurrentSessionAsync("crash_loop_recovery"); } catch { } });
        }

        // After 90 s of stable running, mark this PC healthy and lift any safe mode.
        _ = Task.Delay(TimeSpan.FromSeconds(90)).ContinueWith(_ =>
        {
            CrashDetector.MarkHealthy();
            if (CrashSafeMode) { CrashSafeMode = false; AgentLogger.Info("[SAFE MODE] lifted — agent stable for 90s, sessions re-enabled."); }
        });

        SecurityManager.LogPrivilegeStatus();
        SecurityManager.EnsureKioskElevationPersists();

        TaskbarController.Hide();
        // The taskbar is hidden for the kiosk, and this handler shows it again whenever the
        // process exits.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => TaskbarController.Show();

        if (config.EnableHardwareMonitor)
            _ = Task.Run(() => HardwareMonitor.Start(config.HardwareReportIntervalSeconds));
        else
            AgentLogger.Info("HardwareMonitor disabled by config (EnableHardwareMonitor=false).");
        AudioMonitor.Start();

        AppController.UpdateRules(config.AppRules);
        AppController.Start(config.AppCheckIntervalSeconds);

        TokenManager.SessionLost += () =>
        {
            CustomerProfileStore.Clear();
            _dispatcher?.TryEnqueue(ShowLoginPage);
        };

        // The kiosk is locked before the agent gate. It is locked again in
        // ContinueAfterAgentGateAsync once the login page is shown.
        EnableKiosk();
        // The subscription comes before the gate runs, so a provisioning event raised during
        // CheckAuthorizationAsync still continues startup.
        AgentProvisioned += OnAgentProvisioned;
        await CheckAuthorizationAsync();
    }

    private void OnAgentProvisioned()
    {
        // Without a dispatcher the event is dropped and startup does not continue.
        if (_dispatcher == null) return;
        if (_dispatcher.HasThreadAccess) { _ = ContinueAfterAgentGateAsync(); return; }
        _dispatcher.TryEnqueue(async () => await ContinueAfterAgentGateAsync());
    }

    private async Task ContinueAfterAgentGateAsync()
    {
        // Only the first AgentProvisioned call gets past this point. Later provisioning events
        // return here.
        if (System.Threading.Interlocked.Exchange(ref _gateLatch, 1) != 0) return;   // fire once
        _ = ConfigManager.Current;                    // agentId now set
        // The token request is not awaited, so navigation to the login page does not wait on the
        // network.
        _ = TokenManager.EnsureValidAsync();          // first login-token acquisition
        _dispatcher?.TryEnqueue(() =>
        {
            // A provisioning SetupWindow closes itself once provisioned; the main window is back.
            MainWindow = _mainWindow;
            SetSecondaryDisplaysBlanked(true);
            _mainWindow.AppFrame.Navigate(typeof(mimeNo.UI.Pages.LoginPage));
            EnableKiosk();
        });
        // Reservation/activation flow — starts now that the config carries the agent key.
        StartReservationFlowAsync();
        I18nService.RefreshAsync(AgentApi);
        AgentLogger.Info("daldaRel Agent ready.");
    }

    /// <summary>
    /// Starts the reservation check-in flow when an agent key is configured, retrying
    /// with backoff until it starts.
    /// </summary>
    private async Task StartReservationFlowAsync()
    {
        if (!AgentAuth.IsConfigured)
        {
            AgentLogger.Info("Reservation flow disabled — AgentKey is empty.");
            return;
        }
        // The retry loop starts only when the first attempt returns false.
        if (!await TryStartReservationFlowOnceAsync())
            _ = RetryReservationFlowUntilStartedAsync();
    }

    private async Task RetryReservationFlowUntilStartedAsync()
    {
        // Successive waits are 5, 7.5, 11.25, 16.9, 25.3, 38 and 57 s, then stay at the 60 s cap.
        // Retries go on with no upper limit on attempts.
        double delaySeconds = 5;
        // The loop ends on a successful attempt, or when _reservationFlowStarted is already true
        // at the top of the loop.
        while (!_reservationFlowStarted)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(delaySeconds)); }
            catch { }

            delaySeconds = Math.Min(60, delaySeconds * 1.5);
            try
            {
                if (await TryStartReservationFlowOnceAsync())
                {
                    AgentLogger.Info("Reservation flow started on retry — network recovered.");
                    break;
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Debug("Reservation flow retry failed: " + ex.Message);
            }
        }
    }
}
