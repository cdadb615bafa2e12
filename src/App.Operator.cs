/*
 * Operator-facing and session-edge behaviour of the application class. It keeps retrying or
 * waiting on session start, reacts to games run without billing, and switches kiosk mode and
 * autostart at runtime. It also drives the operator panel, exit to the desktop, resuming games
 * after a restart, power warnings and log export. Work that touches the UI is sent through
 * _dispatcher, while polling and resume checks run on background tasks. Several flags on the
 * instance (_topUpWaitCts, _sessionlessLockInProgress, _stopDialogOpen, _operatorPanelOpen,
 * _resumeGamesStarted/_resumeGamesDone) act as guards so each of these flows runs only once at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;
using mimeNo.Core.Services;
using mimeNo.UI;
using mimeNo.UI.Dialogs;
using mimeNo.UI.Pages;
using mimeNo.UI.Services;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using WinRT;
using WinRT.Interop;

namespace mimeNo
{
    public partial class App : global::Microsoft.UI.Xaml.Application, global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
    {
        /// <summary>
        /// Polls session start for the customer every 45 seconds in the background until it starts,
        /// hits a conflict, or the wait is cancelled by a newer call.
        /// </summary>
        private void StartTopUpWait(string customerId)
        {
            // Cancelling the earlier source stops any previous polling loop, so only the latest
            // customer's wait keeps running.
            _topUpWaitCts?.Cancel();
            // The token is taken from the new source right away, so this loop observes only its
            // own cancellation even after the field is replaced by a later call.
            var token = (_topUpWaitCts = new CancellationTokenSource()).Token;
            _ = Task.Run(async () =>
            {
                try
                {
                    while (!token.IsCancellationRequested)
                    {
                        SessionStartResult r;
                        // The wait comes before the request, so the first attempt happens 45
                        // seconds after the gate was shown; cancellation during the wait ends the
                        // loop quietly.
                        try { await Task.Delay(TimeSpan.FromSeconds(45), token); }
                        catch (OperationCanceledException) { return; }
                        // Any failure other than cancellation (for example a network error) skips
                        // to the next 45-second wait instead of ending the loop.
                        try { r = await AgentApi.RequestSessionStartAsync(customerId, token); }
                        catch (OperationCanceledException) { return; }
                        catch { continue; }
                        // Only Started and Conflict end the polling. InsufficientBalance and any
                        // outcome not listed here, such as NotAvailable, fall through to another
                        // iteration.
                        switch (r.Outcome)
                        {
                            case SessionStartOutcome.Started:
                                {
                                    return;
                                }
                            case SessionStartOutcome.InsufficientBalance:
                                continue;
                            case SessionStartOutcome.Conflict:
                                return;
                        }
                    }
                }
                catch {  }
            }, token);
        }
        /// <summary>
        /// The detail line is added only when both balance and required are given; with 120 and 500
        /// the body becomes the base text, a blank line, then the detail formatted with Num(120)
        /// and Num(500).
        /// </summary>
        private async Task ShowInsufficientBalanceAsync(long? balance = null, long? required = null)
        {
            var xamlRoot = _mainWindow?.AppFrame?.XamlRoot;
            // With no window or frame loaded yet nothing is shown, and the task just completes.
            if (xamlRoot == null) return;

            string body = Localizer.L("session.noBalanceBody");
            if (balance is long b && required is long r)
                body += "\n\n" + string.Format(Localizer.L("session.noBalanceDetail"), CurrencyFormatter.Num(b), CurrencyFormatter.Num(r));

            await ConfirmDialog.ShowAsync(xamlRoot, Localizer.L("session.noBalanceTitle"), body, Localizer.L("common.ok"), null);
        }
        private async Task ShowSessionConflictAsync(string reason)
        {
            var xamlRoot = _mainWindow?.AppFrame?.XamlRoot;
            if (xamlRoot == null) return;

            // Only the exact reason "active_elsewhere" selects the elsewhere text; null or any
            // other reason falls back to the generic busy body.
            string bodyKey = reason == "active_elsewhere" ? "session.busyElsewhereBody" : "session.busyBody";
            await ConfirmDialog.ShowAsync(xamlRoot, Localizer.L("session.busyTitle"),
                Localizer.L(bodyKey), Localizer.L("common.ok"), null);
        }
        /// <summary>
        /// Reacts to a game found running without a billing session by checking again with the
        /// server, then killing the game, warning the user and logging out to the login screen.
        /// </summary>
        private async Task OnSessionlessPlayDetectedAsync(SessionlessPlay play)
        {
            if (_endingSession)
            {
                AgentLogger.Info($"Sessionless-play signal for {play.ProcessName} ignored — a session-end is already in progress (teardown handles the game).");
                return;
            }
            // Re-entrancy guard: signals that arrive while a lock is in progress, or during its
            // 8-second cooldown below, are dropped.
            if (_sessionlessLockInProgress) return;
            _sessionlessLockInProgress = true;
            try
            {
                // If the race check throws, control falls through to the kill-and-lock path, so an
                // unreachable server still leads to a lock.
                try
                {
                    // A session may have started between detection and now, so the server's
                    // current billing decides whether this play is really unbilled.
                    var current = await AgentApi.GetCurrentBillingResultAsync(CancellationToken.None);
                    if (current.Status == BillingResultStatus.Data && current.Billing != null)
                    {
                        AgentLogger.Info($"Sessionless-play signal for {play.ProcessName} ignored — a billing session is active (raced session/start).");
                        return;
                    }
                }
                catch (Exception raceEx) { AgentLogger.Debug("sessionless race-check failed (fail-closed → lock): " + raceEx.Message); }
                AgentLogger.Warn($"Unbilled play confirmed ({play.ProcessName}, pid={play.Pid}) — killing the game and locking to login.");

                // The whole process tree is killed, so child processes started by the game go too.
                TryKillProcess(play.Pid);

                // A failing notification must not stop the logout that follows.
                try { NotificationService.ShowWarning(Localizer.L("unbilled.title"), Localizer.L("unbilled.body")); } catch { }

                LogoutToLogin();
            }
            finally
            {
                // Holding the flag for 8 more seconds keeps repeated detection signals for the
                // same play from starting a second kill and logout.
                try { await Task.Delay(TimeSpan.FromSeconds(8)); } catch { }
                _sessionlessLockInProgress = false;
            }
        }
        /// <summary>
        /// Best effort: if the process has already exited or access is denied, the exception is
        /// only logged at debug level.
        /// </summary>
        private static void TryKillProcess(int pid)
        {
            try
            {
                using var p = System.Diagnostics.Process.GetProcessById(pid);
                p.Kill(entireProcessTree: true);
                AgentLogger.Info($"Killed game process pid={pid}.");
            }
            catch (Exception ex) { AgentLogger.Debug($"TryKillProcess({pid}): {ex.Message}");  }
        }
        /// <summary>
        /// Makes up to three more start attempts after waits of 2, 4 and 8 seconds (14 seconds
        /// before the last one). It returns true once the server gives a handled outcome, and false
        /// only when every attempt threw or returned an outcome not handled below.
        /// </summary>
        private async Task<bool> RetrySessionStartAsync(string customerId)
        {

            foreach (var delay in new[] { 2, 4, 8 })
            {
                try { await Task.Delay(TimeSpan.FromSeconds(delay)); } catch { }
                SessionStartResult result;
                try { result = await AgentApi.RequestSessionStartAsync(customerId, CancellationToken.None); }
                catch (Exception ex) { AgentLogger.Debug("session/start retry error: " + ex.Message); continue; }

                switch (result.Outcome)
                {
                    case SessionStartOutcome.Started:
                        AgentLogger.Info("session/start succeeded on retry — engaging session.");
                        try
                        {
                            // The session id is needed to tag game tracking; if fetching it fails
                            // the poller is still started and true is returned.
                            var retrySess = await AgentApi.GetCurrentBillingAsync(CancellationToken.None);
                            if (retrySess != null && !string.IsNullOrEmpty(retrySess.SessionId))
                                GameTracker.SetContext(retrySess.SessionId, customerId);
                        }
                        catch (Exception ex) { AgentLogger.Debug("retry post-start billing: " + ex.Message); }
                        // If _dispatcher is null nothing is enqueued, but the method still reports
                        // the start as handled.
                        _dispatcher?.TryEnqueue(() => BillingPoller.Start());
                        return true;

                    case SessionStartOutcome.InsufficientBalance:
                        // The gate and the 45-second top-up polling are both started on the UI
                        // thread, using the balance figures from this response.
                        _dispatcher?.TryEnqueue(() =>
                        {
                            ShowNoBalanceGate(result.Balance, result.Required);
                            StartTopUpWait(customerId);
                        });
                        return true;

                    case SessionStartOutcome.Conflict:
                        // The conflict dialog is awaited inside the queued callback, so this
                        // method returns before the dialog closes.
                        _dispatcher?.TryEnqueue(async () => await ShowSessionConflictAsync(result.Reason));
                        return true;

                    // NotAvailable counts as final: no UI is shown and no further attempts are
                    // made.
                    case SessionStartOutcome.NotAvailable:
                        return true;
                }
            }
            // Reached only after all three attempts failed or gave unhandled outcomes.
            return false;
        }
        /// <summary>
        /// Does nothing unless kiosk mode is set in config; restrictions and the download guard
        /// each have their own try, so a failure in the first does not stop the second.
        /// </summary>
        private void EnableKiosk()
        {
            if (!ConfigManager.Current.KioskMode) return;
            try { Restrictions.EnableRestrictions(); }
            catch (Exception ex) { AgentLogger.Error("EnableKiosk failed", ex); }

            try { if (Restrictions.ShouldBlockDownloads) DownloadGuard.Start(); }
            catch (Exception ex) { AgentLogger.Error("DownloadGuard start failed", ex); }
        }
        /// <summary>
        /// Config and the latest billing are pushed into the HUD before toggling, so it shows
        /// current values when it appears.
        /// </summary>
        private void ToggleHud()
        {
            try
            {
                var h = EnsureHud();
                h.ApplyConfig(_overlayConfig);
                h.Update(LatestBilling);
                h.Toggle();
            }
            catch (Exception ex) { AgentLogger.Error("HUD toggle failed", ex); }
        }

        /// <summary>Creates the HUD and wires its Extend/Order navigation once.</summary>
        private HudWindow EnsureHud()
        {
            // Created lazily, so the two event handlers below are subscribed exactly once for the
            // lifetime of the HUD.
            if (_hud == null)
            {
                _hud = new HudWindow();
                // Top-up / order straight from the overlay → open the wallet or shop in the shell.
                _hud.ExtendRequested += () => _dispatcher?.TryEnqueue(() => OpenShellSection("wallet"));
                // Both overlay actions go through the dispatcher before navigating the shell.
                _hud.OrderRequested  += () => _dispatcher?.TryEnqueue(() => OpenShellSection("shop"));
            }
            return _hud;
        }
        /// <summary>
        /// Lazily creates a single switcher window and reuses it on later calls.
        /// </summary>
        private WindowSwitcherWindow EnsureSwitcher()
        {
            if (_switcher == null)
            {
                _switcher = new WindowSwitcherWindow();
            }
            return _switcher;
        }
        /// <summary>
        /// Runs the six refreshes in parallel; each is wrapped by SafeRun so one failure neither
        /// faults WhenAll nor stops the others, and the update check runs afterwards regardless.
        /// </summary>
        public async Task RefreshAllAsync()
        {
            AgentLogger.Info("RefreshAll: re-fetching server-driven config…");
            await Task.WhenAll(
                SafeRun(() => I18nService.RefreshAsync(AgentApi)),
                SafeRun(async () => await StationContext.RefreshAsync()),
                SafeRun(RefreshRestrictionsAsync),
                SafeRun(ApplyOverlayConfigAsync),
                SafeRun(RefreshCleanupPolicyAsync),
                SafeRun(async () => await QuickApps.ResolveAsync(forceRefresh: true)) );
            try { Updater.TriggerCheckNow(); } catch { }
            AgentLogger.Info("RefreshAll: done.");
        }
        /// <summary>
        /// Swallows and logs any exception from one refresh part at debug level.
        /// </summary>
        private static async Task SafeRun(Func<Task> part)
        {
            try { await part(); } catch (Exception ex) { AgentLogger.Debug("RefreshAll part failed: " + ex.Message); }
        }
        /// <summary>
        /// The new policy is loaded first; warming then runs only when no session is active.
        /// </summary>
        private async Task RefreshCleanupPolicyAsync()
        {
            await Cleanup.RefreshPolicyAsync();
            if (!Updater.SessionActive) await Cleanup.EnsureWarmAsync("policy refresh");
        }
        private async Task RefreshRestrictionsAsync()
        {
            var profile = await AgentApi.GetRestrictionsAsync();
            // A null profile leaves the current restrictions in place.
            if (profile != null) Restrictions.SetProfile(profile);
        }
        /// <summary>
        /// Static entry point: does nothing if the current application is not App, otherwise queues
        /// the refresh on the UI thread without waiting for it.
        /// </summary>
        public static void TriggerRefreshAll()
        {
            if (Current is App app)
                app._dispatcher?.TryEnqueue(async () => await app.RefreshAllAsync());
        }
        /// <summary>
        /// Hides the HUD, brings the shell window forward, makes sure ShellPage is loaded and then
        /// opens the requested section; any failure is logged as a warning.
        /// </summary>
        private void OpenShellSection(string key)
        {
            try
            {
                // Dismiss the overlay and show + activate the shell before navigating.
                _hud?.HideHud();
                if (_mainWindow == null) return;
                _mainWindow.Activate();                       // foreground the shell first
                // An extra attempt to bring the window to the foreground by handle; failures are
                // ignored.
                try { WinApiHelper.ForceForeground(WindowNative.GetWindowHandle(_mainWindow)); } catch { }
                // Navigates only when another page is shown, so an existing ShellPage keeps its
                // state and ShellPage.Current refers to it.
                if (_mainWindow.AppFrame.Content is not ShellPage)
                    _mainWindow.AppFrame.Navigate(typeof(ShellPage));
                ShellPage.Current?.NavigateScreen(key);
            }
            catch (Exception ex) { AgentLogger.Warn("OpenShellSection(" + key + "): " + ex.Message); }
        }
        /// <summary>
        /// Unlike EnableKiosk there is no KioskMode check, so restrictions are lifted and the guard
        /// stopped in every mode.
        /// </summary>
        private void DisableKiosk()
        {
            try { Restrictions.DisableRestrictions(); }
            catch (Exception ex) { AgentLogger.Error("DisableKiosk failed", ex); }
            try { DownloadGuard.Stop(); }
            catch (Exception ex) { AgentLogger.Error("DownloadGuard stop failed", ex); }
        }
        /// <summary>
        /// Blanking happens only in kiosk mode, while unblanking is always allowed.
        /// </summary>
        private void SetSecondaryDisplaysBlanked(bool blanked)
        {
            if (blanked && !ConfigManager.Current.KioskMode) return;
            try
            {
                if (blanked) DisplayBlanker.ShowAll();
                else DisplayBlanker.HideAll();
            }
            catch (Exception ex) { AgentLogger.Error("SetSecondaryDisplaysBlanked failed", ex); }
        }
        /// <summary>
        /// After a correct PIN only the restrictions are lifted; the download guard and the saved
        /// KioskMode setting are left as they are.
        /// </summary>
        private async Task ShowAdminUnlockDialogAsync()
        {
            if (!(_mainWindow?.Content is FrameworkElement root)) return;
            if (!await VerifyPinAsync(root.XamlRoot, Localizer.L("app.pinUnlock"))) return;
            Restrictions.DisableRestrictions();
            AgentLogger.Info("Kiosk unlocked by admin PIN.");
        }
        /// <summary>
        /// _stopDialogOpen blocks a second dialog while one is open and is cleared in finally, even
        /// after a wrong PIN or an error.
        /// </summary>
        private async Task ShowStopAgentDialogAsync()
        {
            if (_stopDialogOpen) return;   // double-fire guard
            if (!(_mainWindow?.Content is FrameworkElement root)) return;
            _stopDialogOpen = true;
            try
            {
                if (!await VerifyPinAsync(root.XamlRoot, Localizer.L("app.pinStopAgent"))) return;
                AgentLogger.Info("Agent stop requested by admin PIN — lifting lockdown and exiting.");
                ShutdownAgent();
            }
            catch (Exception ex) { AgentLogger.Error("Stop agent dialog failed", ex); }
            finally { _stopDialogOpen = false; }
        }
        /// <summary>
        /// Static entry point; completes at once when the current application is not App.
        /// </summary>
        public static System.Threading.Tasks.Task RequestStopFromProvisioningAsync()
        {
            if (Microsoft.UI.Xaml.Application.Current is not App app) return System.Threading.Tasks.Task.CompletedTask;
            return app.ShowStopAgentDialogAsync();
        }
        /// <summary>
        /// The flag is set only after a correct PIN, and the page shown before the panel is
        /// remembered so closing the panel can return there.
        /// </summary>
        private async Task ShowOperatorPanelAsync()
        {
            if (_operatorPanelOpen) return;
            if (!(_mainWindow?.Content is FrameworkElement root)) return;
            if (!await VerifyPinAsync(root.XamlRoot, Localizer.L("app.pinOperator"))) return;
            _operatorPanelOpen = true;
            // Falls back to ShellPage when the frame has no content.
            _operatorPanelReturnTo = _mainWindow.AppFrame.Content?.GetType() ?? typeof(ShellPage);
            _mainWindow.AppFrame.Navigate(typeof(OperatorPanelPage));
        }
        /// <summary>
        /// Clears the panel flag and navigates back to the remembered page, or to ShellPage if none
        /// was recorded.
        /// </summary>
        public static void CloseOperatorPanel()
        {
            if (Current is not App app) return;
            app._operatorPanelOpen = false;
            app._mainWindow?.AppFrame.Navigate(app._operatorPanelReturnTo ?? typeof(ShellPage));
        }
        /// <summary>
        /// Thin static wrappers that let the operator page start dialogs without holding an App
        /// reference.
        /// </summary>
        public static System.Threading.Tasks.Task OperatorApiKeyAsync(XamlRoot root)
            => ApiKeySetupDialog.RequestAsync(root);
        public static System.Threading.Tasks.Task OperatorGamesFolderAsync()
        {
            if (Current is not App app) return System.Threading.Tasks.Task.CompletedTask;
            return app.PickGamesDirectoryAsync();
        }
        public static System.Threading.Tasks.Task OperatorSettingsAsync()
        {
            if (Current is not App app) return System.Threading.Tasks.Task.CompletedTask;
            return app.OpenSettingsAsync();
        }
        /// <summary>
        /// Clears the panel flag before showing the lock screen with the operator-lock message.
        /// </summary>
        public static void OperatorLock()
        {
            if (Current is not App app) return;
            app._operatorPanelOpen = false;
            app.ShowLockScreen(Localizer.L("app.lockedOperator"));
        }
        /// <summary>
        /// Returns true without changes when the value already matches. The new value is saved
        /// first; if saving throws, the in-memory value goes back to the previous one and false is
        /// returned, so config and runtime stay in step.
        /// </summary>
        public static bool SetKioskMode(bool enabled, string changeSource = "dashboard")
        {
            if (Current is not App app) return false;
            if (ConfigManager.Current.KioskMode == enabled)
            {
                AgentLogger.Debug($"KioskMode already {enabled}; no runtime change needed.");
                return true;
            }

            var previous = ConfigManager.Current.KioskMode;
            try
            {
                ConfigManager.Current.KioskMode = enabled;
                ConfigManager.Save();
            }
            catch (Exception ex)
            {
                ConfigManager.Current.KioskMode = previous;
                AgentLogger.Warn("KioskMode save failed: " + ex.Message);
                return false;
            }

            // Enabling does not blank displays here, while disabling also unblanks the secondary
            // displays.
            if (enabled) app.EnableKiosk();
            else
            {
                app.DisableKiosk();
                app.SetSecondaryDisplaysBlanked(false);
            }

            AgentLogger.Info($"KioskMode set to {enabled} (persisted + applied).");
            Heartbeat.MarkRuntimeSettingsChanged(changeSource);
            // Listeners always receive both current settings, not only the one that changed.
            RuntimeSettingsStateChanged?.Invoke(ConfigManager.Current.KioskMode, ConfigManager.Current.Autostart);
            return true;
        }
        /// <summary>
        /// Saves the value, then updates the OS start mechanisms in turn: startup entry, logon task
        /// and shell; any exception along the way returns false.
        /// </summary>
        public static bool SetAutostart(bool enabled, string changeSource = "dashboard")
        {
            try
            {
                if (ConfigManager.Current.Autostart == enabled)
                {
                    AgentLogger.Debug($"Autostart already {enabled}; no OS change needed.");
                    return true;
                }

                ConfigManager.Current.Autostart = enabled;
                ConfigManager.Save();

                if (enabled) StartupManager.EnsureAutostart();
                else StartupManager.DisableAutostart();

                // A failed logon-task change only logs a warning and does not make the result
                // false.
                var taskChange = StartupManager.SetLogonTaskEnabled(enabled);
                if (taskChange == StartupManager.TaskChange.Failed)
                    AgentLogger.Warn("Could not update the daldaRel Agent logon task; elevation may be required.");

                // If the shell cannot be set directly, an enable or restore flag is written
                // instead.
                if (!ShellManager.TrySetShellDirect(enabled))
                {
                    if (enabled) ShellManager.WriteEnableFlag();
                    else ShellManager.WriteRestoreFlag();
                }

                AgentLogger.Info($"Autostart set to {enabled} (persisted + OS start mechanisms updated).");
                Heartbeat.MarkRuntimeSettingsChanged(changeSource);
                RuntimeSettingsStateChanged?.Invoke(ConfigManager.Current.KioskMode, ConfigManager.Current.Autostart);
                return true;
            }
            catch (Exception ex)
            {
                AgentLogger.Warn("Autostart update failed: " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Runs the apply on the UI thread and exposes the outcome as a task.
        /// RunContinuationsAsynchronously keeps awaiting code from running inline inside the TrySet
        /// call on the UI thread. A null payload completes at once; a missing dispatcher or failed
        /// enqueue faults with ui_dispatcher_unavailable.
        /// </summary>
        private Task ApplyDashboardRuntimeSettingsAsync(StationRuntimeSettingsPayload settings)
        {
            if (settings == null) return Task.CompletedTask;
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (_dispatcher == null || !_dispatcher.TryEnqueue(() =>
            {
                try
                {
                    if (!ApplyDashboardRuntimeSettings(settings))
                        throw new InvalidOperationException("runtime_settings_apply_failed");
                    completion.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    completion.TrySetException(ex);
                }
            }))
            {
                completion.TrySetException(new InvalidOperationException("ui_dispatcher_unavailable"));
            }
            return completion.Task;
        }
        private static bool ApplyDashboardRuntimeSettings(StationRuntimeSettingsPayload settings)
        {
            if (settings == null) return true;
            // Each nullable field is applied only when present and both are evaluated separately,
            // so autostart is still applied after a kiosk failure; for example KioskMode=true with
            // Autostart null returns SetKioskMode's result alone.
            var kioskOk = settings.KioskMode.HasValue
                ? SetKioskMode(settings.KioskMode.Value, "dashboard")
                : true;
            var autostartOk = settings.Autostart.HasValue
                ? SetAutostart(settings.Autostart.Value, "dashboard")
                : true;
            return kioskOk && autostartOk;
        }
        /// <summary>
        /// Ending the session is limited to 6 seconds; a timeout or error is only logged so the
        /// exit can continue.
        /// </summary>
        private static async Task EndSessionForOperatorExitAsync(string reason)
        {
            try
            {
                AgentLogger.Info("Operator exit — ending any active session first (" + reason + ").");
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
                await AgentApi.EndCurrentSessionAsync(reason, cts.Token);
            }
            catch (Exception ex) { AgentLogger.Warn("session/end before operator exit failed: " + ex.Message); }
        }
        /// <summary>
        /// Waits at most 6 seconds for cleanup; a slower wipe keeps running while the caller moves
        /// on.
        /// </summary>
        private static async Task RunSessionWipeBoundedAsync(string reason)
        {
            try
            {
                var wipe = Cleanup.RunAsync();
                if (await Task.WhenAny(wipe, Task.Delay(TimeSpan.FromSeconds(6))) != wipe) AgentLogger.Warn("cleanup on " + reason + " exceeded 6s — continuing (finishes in background).");
            }
            catch (Exception ex) { AgentLogger.Warn("cleanup on " + reason + " failed: " + ex.Message); }
        }
        /// <summary>
        /// Kiosk restrictions and display blanking are lifted first in both branches.
        /// </summary>
        public static async Task OperatorExitToDesktopAsync()
        {
            if (Current is not App app) return;
            app.DisableKiosk();
            app.SetSecondaryDisplaysBlanked(false);

            // With a custom shell, the session is ended and wiped, then the Explorer shell is
            // restored and the machine rebooted; if that fails, Explorer and the taskbar are
            // brought up in place and the window switches to desktop mode.
            if (ShellManager.IsCustomShell)
            {
                await EndSessionForOperatorExitAsync("operator_exit_desktop");
                await RunSessionWipeBoundedAsync("exit-to-desktop");
                AgentLogger.Info("Operator return-to-desktop (shell-replacement) → restore explorer shell + reboot.");
                if (TryRestoreDesktopShellAndReboot("daldaRel: returning to Windows desktop"))
                    return;
                AgentLogger.Warn("Reboot unavailable — falling back to in-place explorer launch.");
                ShellManager.EnsureExplorer();
                TaskbarController.Show();
                CloseOperatorPanel();
                app._mainWindow?.EnterDesktopMode();
                return;
            }

            // With Explorer as the shell the agent shuts down completely instead.
            AgentLogger.Info("Operator return-to-desktop (explorer-shell) → fully stopping the agent (kiosk lifted, real desktop revealed).");
            app.ShutdownAgent();
        }
        /// <summary>
        /// Hides the taskbar and re-applies kiosk restrictions, which EnableKiosk applies only when
        /// kiosk mode is on.
        /// </summary>
        public static void OnReturnedFromDesktop()
        {
            if (Current is not App app) return;
            AgentLogger.Info("Agent returned from desktop → re-securing station.");
            TaskbarController.Hide();
            app.EnableKiosk();
        }
        /// <summary>
        /// _resumeGamesDone is set when auto-resume is disabled or once games to resume are found;
        /// with an empty list the started flag is reset so a later call can check again.
        /// </summary>
        private void TryResumeGamesOnce(string sessionId)
        {
            if (_resumeGamesDone) return;
            if (!ConfigManager.Current.AutoResumeGames) { _resumeGamesDone = true; return; }

            // The atomic exchange lets only one caller start the background check at a time.
            if (Interlocked.Exchange(ref _resumeGamesStarted, 1) == 1) return;

            _ = Task.Run(async () =>
            {
                try
                {
                    var ids = await GameTracker.ReconcileAndGetResumeGamesAsync(sessionId);
                    if (ids.Count == 0) { Interlocked.Exchange(ref _resumeGamesStarted, 0); return; }

                    _resumeGamesDone = true;

                    // A game already running marks resume as done without relaunching anything.
                    if (GameTracker.RunningGames().Length > 0)
                    {
                        AgentLogger.Info("Resume: a game is already running — skipping auto-relaunch.");
                        return;
                    }
                    AgentLogger.Info($"Resume after restart: auto-relaunching {ids.Count} game(s) for session {sessionId}.");

                    await ResumeGamesAsync(ids);
                }
                catch (Exception ex) { AgentLogger.Debug("Resume check failed: " + ex.Message); }
            });
        }
        /// <summary>
        /// Waits 4 seconds, then launches the games in order with 2 seconds after each; three games
        /// start at about 4, 6 and 8 seconds plus launch time.
        /// </summary>
        private static async Task ResumeGamesAsync(IReadOnlyList<string> gameIds)
        {

            await Task.Delay(TimeSpan.FromSeconds(4));
            foreach (var id in gameIds)
            {
                // A failed launch is logged and the remaining games are still tried.
                try { await GameLauncher.LaunchAsync(id, ensureSynced: false); }
                catch (Exception ex) { AgentLogger.Warn("Resume relaunch failed for game " + id + ": " + ex.Message); }

                await Task.Delay(TimeSpan.FromSeconds(2));
            }
        }
        /// <summary>
        /// The battery provider is always set and the events always subscribed, but monitoring
        /// starts only when the UPS setting is on.
        /// </summary>
        private void WirePowerMonitor()
        {
            HeartbeatService.OnBatteryProvider = () => PowerMonitor.OnBatteryOrNull;

            PowerMonitor.AcLost          += () => _dispatcher?.TryEnqueue(OnAcLost);
            PowerMonitor.AcRestored      += () => _dispatcher?.TryEnqueue(OnAcRestored);
            // The battery percentage is captured in the closure and shown in the error text on the
            // UI thread.
            PowerMonitor.BatteryLow      += (int pct) => _dispatcher?.TryEnqueue(() => OnBatteryLow(pct));

            if (ConfigManager.Current.UpsMonitorEnabled) PowerMonitor.Start();
        }
        private void OnAcLost()
            => NotificationService.ShowWarning(Localizer.L("power.acLostTitle"), Localizer.L("power.acLostBody"));
        private void OnAcRestored()
            => NotificationService.ShowSuccess(Localizer.L("power.acRestoredTitle"), Localizer.L("power.acRestoredBody"));
        private void OnBatteryLow(int pct)
            => NotificationService.ShowError(Localizer.L("power.batteryLowTitle"), string.Format(Localizer.L("power.batteryLowBody"), pct));
    
        /// <summary>
        /// Static entry point; completes at once when the current application is not App.
        /// </summary>
        public static Task OperatorExportLogsAsync()
        {
            if (Current is not App app) return Task.CompletedTask;
            return app.ExportLogsInnerAsync();
        }
        private async Task ExportLogsInnerAsync()
        {
            try
            {

                // Bundles the last two days of logs without the queue; null means nothing was
                // found, and a warning is shown instead.
                var logsZip = LogExporter.BundleRecentLogs(ConfigManager.Current.LogDirectory, retentionDays: 2, includeQueue: false);
                if (logsZip == null)
                {
                    NotificationService.ShowWarning(Localizer.L("app.logs"), Localizer.L("app.noLogs"));
                    return;
                }
                LogExporter.RevealInExplorer(logsZip);
                NotificationService.ShowInfo(Localizer.L("app.logsExported"), logsZip);

                // The upload has its own try, so an upload failure still leaves the exported zip
                // and the path notification in place.
                try
                {
                    var bytes = await System.IO.File.ReadAllBytesAsync(logsZip);
                    var ok = await AgentApi.UploadLogsAsync(bytes, reason: "manual");
                    // A false result shows the same failure text as an exception, but nothing is
                    // logged.
                    NotificationService.ShowInfo(Localizer.L("app.logs"), Localizer.L(ok ? "app.logsUploaded" : "app.logsUploadFailed"));
                }
                catch (Exception upErr)
                {
                    AgentLogger.Warn("Log upload to backend failed: " + upErr.Message);
                    NotificationService.ShowWarning(Localizer.L("app.logs"), Localizer.L("app.logsUploadFailed"));
                }
            }
            catch (Exception ex) { AgentLogger.Error("Log export failed", ex); }
        }

        /// <summary>
        /// Static entry point for the stop-agent confirmation; completes at once when the current
        /// application is not App.
        /// </summary>
        public static Task OperatorStopAgentAsync()
        {
            if (Current is not App app) return Task.CompletedTask;
            return app.ConfirmStopAgentInnerAsync();
        }
        
    }
}
