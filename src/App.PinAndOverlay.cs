/*
 * Part of the App class that handles several agent-side chores: matching the login screen against
 * the server's station status, gating actions behind an admin PIN dialog, applying the overlay
 * config and its hotkey to the shell, re-seeding game tracking from billing, picking a games
 * folder and re-sweeping game processes after a lock. Most methods catch and log their own
 * failures instead of throwing. UI work started from async or background code is marshalled
 * through _dispatcher. ReconcileIdleAsync, ApplyOverlayToShell and WaitThenKillSurvivorsAsync
 * branch on whether the main frame currently shows LoginPage or ShellPage, so navigation drives
 * their behaviour.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Dispatching;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;
using mimeNo.UI.Pages;
using mimeNo.UI.Services;

namespace mimeNo
{
    public partial class App : Application
    {
        /// <summary>
        /// Calls OnReconciled with the refreshed station when the server reports ACTIVE or
        /// MAINTENANCE while the agent still shows the login page.
        /// </summary>
        private async Task ReconcileIdleAsync()
        {
            // Exchange sets the flag to 1 and returns the old value. A 1 means another reconcile
            // is already running, so an overlapping call returns at once instead of fetching
            // twice.
            if (Interlocked.Exchange(ref _idleReconcileBusy, 1) == 1) return;
            try
            {
                // Returns inside this try still run the finally, so the busy flag is cleared on
                // every exit path, including the early ones and the fetch failure.
                if (CrashSafeMode) return;
                if (_mainWindow?.AppFrame.Content is not LoginPage) return;

                AgentStationDto? s = null;
                try { s = await StationContext.RefreshAsync(); }
                catch (Exception ex) { AgentLogger.Debug($"Idle reconcile fetch failed: {ex.Message}"); return; }

                if (s == null) return;
                // Checked again after the await because the frame may have navigated away from
                // LoginPage while the fetch was in flight.
                if (_mainWindow?.AppFrame.Content is not LoginPage) return;

                // Any other status leaves the login page untouched.
                if (s.Status == "ACTIVE" || s.Status == "MAINTENANCE")
                {
                    AgentLogger.Info($"Idle reconcile: server shows {s.Status} but the " +
                        "agent is on the login face — reconciling (an unlock/maintenance " +
                        "push was likely lost).");
                    OnReconciled(s, null);
                }
            }
            finally
            {
                Interlocked.Exchange(ref _idleReconcileBusy, 0);
            }
        }

        private static Microsoft.UI.Xaml.Media.SolidColorBrush ColorOf(string hex) => new(ColorUtil.Hex(hex));

        private async Task<bool> VerifyPinAsync(XamlRoot xamlRoot, string title)
        {
            // The local lockout is consulted up front only while _backendDown is set. Otherwise a
            // lockout surfaces later as the LockedOut outcome. Remaining time is rounded up, e.g.
            // 4.2 s shows as 5.
            if (_backendDown)
            {
                var lockout = Restrictions.PinLockoutRemaining;
                if (lockout.TotalSeconds > 0)
                {
                    NotificationService.ShowError(string.Format(Localizer.L("pin.lockedOut"), (int)Math.Ceiling(lockout.TotalSeconds)), Localizer.L("app.accessDenied"));
                    return false;
                }
            }

            var pinBox = new PasswordBox
            {
                PlaceholderText = "Admin PIN",
                Background = ColorOf("#16FFFFFF"),
                Foreground = ColorOf("#FFFFFF"),
                BorderBrush = ColorOf("#20FFFFFF"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(13),
                Padding = new Thickness(14, 12, 14, 12),
                Height = 52,
                FontSize = 16
            };
            // Kill the default rainbow focus box: recolour the template brushes.
            pinBox.Resources["TextControlBorderThemeThicknessFocused"] = new Thickness(1);
            pinBox.Resources["TextControlBorderBrushFocused"] = ColorOf("#33FFFFFF");
            pinBox.Resources["TextControlBackgroundFocused"] = ColorOf("#16FFFFFF");
            pinBox.Resources["TextControlBorderBrushPointerOver"] = ColorOf("#33FFFFFF");
            pinBox.Resources["TextControlBackgroundPointerOver"] = ColorOf("#16FFFFFF");

            var gate = new ContentDialog
            {
                XamlRoot = xamlRoot,
                RequestedTheme = ElementTheme.Dark,
                Background = ColorOf("#14171B"),
                CornerRadius = new CornerRadius(22)
            };
            var next = new Button
            {
                Content = Localizer.L("app.next"),
                Height = 48,
                CornerRadius = new CornerRadius(13),
                Background = (Microsoft.UI.Xaml.Media.Brush)Resources["BrandRedGradient"],
                Foreground = ColorOf("#0A0A0C"),
                BorderThickness = new Thickness(0),
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                FontSize = 15,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            var cancel = new Button
            {
                Content = Localizer.L("common.cancel"),
                Height = 48,
                CornerRadius = new CornerRadius(13),
                Background = ColorOf("#0FFFFFFF"),
                BorderBrush = ColorOf("#1FFFFFFF"),
                BorderThickness = new Thickness(1),
                Foreground = ColorOf("#D8FFFFFF"),
                FontSize = 15,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            // The first of Next, Enter, Cancel or Closing to call TrySetResult decides the
            // outcome, because later calls on a completed tcs are ignored.
            var confirmed = false;
            var tcs = new TaskCompletionSource<bool>();
            try
            {
                if (_mainWindow != null)
                {
                    // Must be foreground/active so the keyboard reaches the dialog.
                    WinApiHelper.ForceForeground(WinRT.Interop.WindowNative.GetWindowHandle(_mainWindow));
                }
            }
            catch { }
            // Next and Enter set true before Hide, so the false set by the Closing handler arrives
            // too late to override it. Cancel can hide first because its result is false either
            // way.
            next.Click += (_, _) => { tcs.TrySetResult(true); gate.Hide(); };
            cancel.Click += (_, _) => { gate.Hide(); tcs.TrySetResult(false); };
            gate.Closing += (_, _) => tcs.TrySetResult(false);
            // Pressing Enter in the PIN box acts the same as the Next button.
            pinBox.KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter) { tcs.TrySetResult(true); gate.Hide(); } };

            const string IconError = "\uE72E";
            var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 13 };
            var iconBadge = new Border { Width = 44, Height = 44, CornerRadius = new CornerRadius(13), Background = ColorOf("#24FF3B3B") };
            iconBadge.Child = new FontIcon { Glyph = IconError, FontSize = 19, Foreground = ColorOf("#FF3B3B") };
            header.Children.Add(iconBadge);
            header.Children.Add(new TextBlock { Text = title, FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)Resources["HeadingFont"], FontWeight = Microsoft.UI.Text.FontWeights.Bold, FontSize = 18, MaxWidth = 270, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, Foreground = ColorOf("#FFFFFF") });
            var actions = new Grid { ColumnSpacing = 12 };
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(cancel, 0);
            Grid.SetColumn(next, 1);
            actions.Children.Add(cancel);
            actions.Children.Add(next);

            gate.Content = new StackPanel
            {
                Width = 360,
                Spacing = 18,
                Children = { header, pinBox, actions }
            };

            // Focus the PIN BOX (not the dialog title). Poll briefly because the
            // ContentDialog host can take a beat to become focusable after ShowAsync.
            pinBox.Loaded += (_, _) =>
            {
                // Tries focusing ten times, 60 ms apart (about 600 ms in all). Each attempt is
                // queued to the UI thread because XAML controls may only be touched there. The
                // loop keeps going even after focus succeeds.
                _ = Task.Run(async () =>
                {
                    for (var i = 0; i < 10; i++)
                    {
                        try
                        {
                            _dispatcher?.TryEnqueue(() =>
                            {
                                if (_mainWindow != null)
                                {
                                    WinApiHelper.ForceForeground(WinRT.Interop.WindowNative.GetWindowHandle(_mainWindow));
                                }
                                pinBox.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);
                            });
                        }
                        catch { }
                        await Task.Delay(60);
                    }
                });
            };

            // ShowAsync is started without awaiting it, the result is taken from tcs, and only
            // then is the show task awaited with its errors swallowed. This lets the dialog finish
            // closing before the PIN is read.
            try { var showing = gate.ShowAsync(); confirmed = await tcs.Task; try { await showing; } catch { } }
            catch (Exception ex) { AgentLogger.Error("Admin-PIN gate failed", ex); return false; }

            if (!confirmed) return false;

            // A blank or whitespace-only entry is reported as a wrong PIN without calling
            // VerifyOperatorAsync.
            var pin = pinBox.Password;
            if (string.IsNullOrWhiteSpace(pin))
            {
                NotificationService.ShowError(Localizer.L("pin.wrong"), Localizer.L("app.accessDenied"));
                return false;
            }
            switch (await VerifyOperatorAsync(pin))
            {
                case GateOutcome.Granted:
                    return true;
                case GateOutcome.LockedOut:
                {
                    // Math.Max keeps the shown count at 1 or more. A lockout that ran out between
                    // the check and this line, e.g. 0.3 s or 0 s, still reads as 1 second.
                    var lc = (int)Math.Max(1, Math.Ceiling(Restrictions.PinLockoutRemaining.TotalSeconds));
                    AgentLogger.Warn($"Admin-PIN gate — locked out ({lc}s left).");
                    NotificationService.ShowError(string.Format(Localizer.L("pin.lockedOut"), lc), Localizer.L("app.accessDenied"));
                    return false;
                }
                case GateOutcome.Throttled:
                    AgentLogger.Warn("Admin-PIN gate — server throttled (429).");
                    NotificationService.ShowError(Localizer.L("pin.throttled"), Localizer.L("app.accessDenied"));
                    return false;
                // Any outcome not listed above is reported as a wrong PIN.
                default:
                    AgentLogger.Warn("Admin-PIN gate — wrong PIN.");
                    NotificationService.ShowError(Localizer.L("pin.wrong"), Localizer.L("app.accessDenied"));
                    return false;
            }
        }

        /// <summary>
        /// Fetches the overlay config, then applies it to the shell on the UI thread. A fetch
        /// failure is only logged as a warning.
        /// </summary>
        private async Task ApplyOverlayConfigAsync()
        {
            try
            {
                // A null response keeps the previous config, so an empty reply does not wipe it.
                // The shell is re-applied either way.
                _overlayConfig = await AgentApi.GetOverlayConfigAsync() ?? _overlayConfig;
                _dispatcher?.TryEnqueue(DispatcherQueuePriority.Normal, ApplyOverlayToShell);
            }
            catch (Exception ex)
            {
                AgentLogger.Warn("overlay config apply failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs when the overlay config arrives and on every navigation of the main frame, so the
        /// dock chip and the chord follow the session's shell.
        /// </summary>
        private void ApplyOverlayToShell()
        {
            // Only a ShellPage receives the config. Every call re-evaluates the current frame
            // content, which is how registration and release follow navigation.
            if (_mainWindow?.AppFrame.Content is ShellPage sp) sp.ApplyOverlayConfig(_overlayConfig);
            // While the shell shows and the backend has sent a chord, it toggles the in-game HUD
            // from anywhere, a running game included; leaving the shell (logout, session end,
            // lock) releases it and hides a HUD left open.
            if (_mainWindow?.AppFrame.Content is ShellPage && !string.IsNullOrWhiteSpace(_overlayConfig.Hotkey))
                OverlayHotkey.Register(_overlayConfig.Hotkey, () => _dispatcher?.TryEnqueue(ToggleHud));
            else OverlayHotkey.Dispose();
            if (_mainWindow?.AppFrame.Content is not ShellPage) _hud?.HideHud();
        }

        /// <summary>
        /// Re-seeds GameTracker from the server's current billing session. It does nothing when
        /// there is no bill or the bill has an empty session id.
        /// </summary>
        private async Task RestoreGameTrackerFromBillingAsync()
        {
            try
            {
                var bill = await AgentApi.GetCurrentBillingAsync();
                if (bill == null || string.IsNullOrEmpty(bill.SessionId)) return;
                // GameTracker is updated on the UI thread rather than on the thread that finished
                // the API call.
                _dispatcher?.TryEnqueue(() =>
                {
                    // The larger of the two pids is passed. For example, GamePid 0 with ClientPid
                    // 4120 gives 4120.
                    GameTracker.RestoreActiveSession(bill.SessionId, Math.Max(bill.GamePid, bill.ClientPid));
                    AgentLogger.Info($"Restored game tracker from active billing session {bill.SessionId} (pid {bill.GamePid})");
                });
            }
            catch (Exception ex)
            {
                AgentLogger.Debug("Restore game tracker from billing failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Shows a folder picker owned by the main window and stores the chosen path as the games
        /// directory. Cancelling returns a null folder and changes nothing.
        /// </summary>
        private async Task PickGamesDirectoryAsync()
        {
            if (_mainWindow == null) return;
            var picker = new Windows.Storage.Pickers.FolderPicker();
            // FolderPicker needs at least one entry in FileTypeFilter before it can be shown. "*"
            // admits every type.
            picker.FileTypeFilter.Add("*");
            var hWnd = WinRT.Interop.WindowNative.GetWindowHandle(_mainWindow);
            // In a desktop WinUI app the picker must be tied to a window handle before it is
            // shown, otherwise PickSingleFolderAsync fails.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, hWnd);
            try
            {
                var folder = await picker.PickSingleFolderAsync();
                if (folder == null) return;
                ConfigManager.SetGamesDirectory(folder.Path);
                NotificationService.ShowInfo(Localizer.L("app.gamesFolderSaved"), folder.Path);
            }
            catch (Exception ex)
            {
                AgentLogger.Error("Games folder picker failed", ex);
                NotificationService.ShowError(Localizer.L("common.error"), Localizer.L("app.gamesFolderFailed"));
            }
        }

        /// <summary>
        /// Sweeps once a second for 15 seconds, killing every game GameTracker still reports as
        /// running. This catches processes that appear after the initial lock. It stops early once
        /// the frame shows ShellPage again.
        /// </summary>
        private async Task WaitThenKillSurvivorsAsync(string reason)
        {
            for (int i = 0; i < 15; i++)
            {
                // The delay comes first, so the first sweep runs one second after the call and the
                // last about fifteen seconds in.
                await Task.Delay(1000);
                if (_mainWindow?.AppFrame.Content is ShellPage) return;
                foreach (var (processId, exe) in GameTracker.RunningGamesForKill())
                {
                    AgentLogger.Info($"Post-lock re-sweep ({reason}): killing late-spawned game {exe} (pid {processId}).");
                    TryKillProcess(processId);
                }
            }
        }
    }
}
