/*
 * Hosts the kiosk shell. A side navigation swaps content pages in ContentFrame. A header shows the
 * title, user chip, language pills and notifications. A dock holds the clock, running-app tiles,
 * volume and brightness sliders, and tray actions. Loaded wires the subscriptions, navigates to
 * the dashboard, starts the one-second clock and the four-second app poll, and restores per-player
 * settings; the two Unloaded handlers undo these. The _suppressSliderEvents flag is shared state:
 * code that mirrors device levels into the dock sliders sets it, so their ValueChanged handlers
 * neither write back to the device nor save the value.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using mimeNo.Core.Helpers;
using mimeNo.Core.Services;
using mimeNo.UI.Dialogs;
using mimeNo.UI.Services;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;
using static mimeNo.Core.Services.DockSystem;
using PageFrame = Microsoft.UI.Xaml.Controls.Frame;
using WinGrid = Microsoft.UI.Xaml.Controls.Grid;

namespace mimeNo.UI.Pages
{
    public sealed partial class ShellPage : Page
    {
        /// <summary>
        /// Static handle to the live shell, so other code can reach it. The constructor sets it,
        /// and Unloaded clears it only while it still points at this instance, so an older page
        /// unloading after a newer one was constructed leaves the newer reference in place.
        /// </summary>
        public static ShellPage? Current { get; private set; }
        /// <summary>
        /// The constructor only wires handlers; all UI work waits for Loaded, when the named
        /// elements and XamlRoot exist.
        /// </summary>
        public ShellPage()
        {
            InitializeComponent();
            Current = this;
            // Cancelling the token dismisses any open lock confirmation. The guard then sees the
            // cancellation, and Current no longer equals this page, so an unloaded shell does not
            // sign out.
            Unloaded += (_, _) =>
            {
                try { _lockConfirmCts?.Cancel(); } catch { }
                if (Current == this) Current = null;
                App.CustomerProfileStore.ProfileChanged -= OnShellProfileChanged;
            };
            Loaded += (_, _) =>
            {
                // Maps the current language code to the index used by ApplyLangPills, ApplyTitle
                // and LoadAnnouncementsAsync: UZ gives 1, EN gives 2, and anything else gives 0.
                _lang = Localizer.Language switch { "UZ" => 1, "EN" => 2, _ => 0 };
                ApplyLangPills();
                // _screen already holds dashboard here, but ContentFrame has no content yet, so
                // SelectScreen's early return does not apply and the first page really is
                // navigated.
                SelectScreen("dashboard");
                StartDockClock();

                // Unsubscribing before subscribing keeps one handler per event when Loaded fires
                // again after the page was unloaded and re-shown; the size, profile and volume
                // events below follow the same pattern.
                App.GameTracker.GameActivityChanged -= OnGameActivityChanged;
                App.GameTracker.GameActivityChanged += OnGameActivityChanged;

                // InitDockSystem reads the named dock elements and re-arms the slider handlers, so
                // it runs here rather than in the constructor; AttachNavHover and ApplyUserChip
                // likewise need the loaded tree.
                InitDockSystem();
                AttachNavHover();
                ApplyUserChip();
                // Dock segments respond to shell width.
                SizeChanged -= OnShellSizeChanged;
                SizeChanged += OnShellSizeChanged;
                // ActualWidth can still be 0 before the first layout pass; ApplyDockDensity treats
                // 0 as wide, so the controls start visible until SizeChanged reports a real width.
                ApplyDockDensity(ActualWidth);
                App.CustomerProfileStore.ProfileChanged -= OnShellProfileChanged;
                App.CustomerProfileStore.ProfileChanged += OnShellProfileChanged;
                // Fire-and-forget: the refreshed profile arrives through ProfileChanged, whose
                // handler updates the chip and title on the UI thread.
                _ = App.CustomerProfileStore.RefreshAsync();
                _ = LoadAnnouncementsAsync();

                // Runs after InitDockSystem, so the server-restored levels it mirrors into the
                // sliders replace the initial dock values, not the other way round.
                _ = ApplyCustomerSettingsAsync();
                App.AudioMonitor.VolumeChanged -= OnSystemVolumeChanged;
                App.AudioMonitor.VolumeChanged += OnSystemVolumeChanged;
            };
            // Second unload handler: it stops both timers so no tick touches the page after it
            // leaves the tree, and it detaches the audio and game events; the first handler
            // detaches the profile event.
            Unloaded += (_, _) =>
            {
                _appsTimer?.Stop();
                _dockClock?.Stop();
                App.AudioMonitor.VolumeChanged -= OnSystemVolumeChanged;
                App.GameTracker.GameActivityChanged -= OnGameActivityChanged;
            };
        }

        /// <summary>
        /// Language index 0, 1 or 2 that selects from the three-element title, subtitle,
        /// profile-format and pill arrays.
        /// </summary>
        int _lang;
        /// <summary>
        /// Key of the screen currently shown; it matches the Tag strings on nav borders and the
        /// keys of Titles, and OnNavEnter/OnNavExit compare against it.
        /// </summary>
        string _screen = "dashboard";
        /// <summary>
        /// Starts true, so slider value changes made while the XAML loads or while InitDockSystem
        /// seeds the brightness are ignored by OnVolumeChanged and OnBrightnessChanged.
        /// </summary>
        bool _suppressSliderEvents = true;
        /// <summary>
        /// Decoded taskbar icons keyed by process name, compared case-insensitively;
        /// BuildAppTileAsync clears it whenever it reaches 64 entries.
        /// </summary>
        readonly Dictionary<string, BitmapImage> _iconCache = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Public entry for other pages to switch the shell screen; the rules match a nav click,
        /// including the no-op when the key is already shown.
        /// </summary>
        public void NavigateScreen(string key) => SelectScreen(key);

        /// <summary>
        /// Order state changed for the open session → if the orders page is
        /// the page currently hosted in the shell, make it refresh from the server
        /// (its multi-order model re-renders Active/Ready/History).
        /// </summary>
        public void RefreshOrdersIfOpen()
        {
            // Acts only when the orders page is the hosted one; otherwise nothing happens, and the
            // orders page loads its data when it is next navigated to.
            if (ContentFrame.Content is OrdersContentPage ordersPage)
                ordersPage.Reload();
        }

        /// <summary>
        /// Shows in the dock the chord that opens the in-game overlay (time left, extend, order);
        /// an empty chord hides the chip.
        /// </summary>
        public void ApplyOverlayConfig(Core.Models.OverlayConfig config)
        {
            // The tooltip is formatted with the chord even when the chord is blank; in that case
            // the chip is collapsed, so the tooltip never shows.
            OverlayHotkeyText.Text = config.Hotkey;
            ToolTipService.SetToolTip(OverlayHotkeyChip, string.Format(Localizer.L("toast.extendHint"), config.Hotkey));
            OverlayHotkeyChip.Visibility = string.IsNullOrWhiteSpace(config.Hotkey) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Pointer and click sign-outs both go through App.LogoutToLogin, so every sign-out in the
        /// shell takes the same path.
        /// </summary>
        void OnLogoutPressed(object sender, PointerRoutedEventArgs e) =>
            App.LogoutToLogin();

        // Terminal sign-out from the dock quick action.
        void OnEndSession(object sender, RoutedEventArgs e) =>
            App.LogoutToLogin();

        /// <summary>
        /// Gate for OnDockLock: true from the moment a confirmation opens until its finally block
        /// runs, so repeated presses return immediately.
        /// </summary>
        bool _lockConfirmOpen;
        // Only the most recent dock-lock confirmation may proceed.
        CancellationTokenSource? _lockConfirmCts;

        /// <summary>
        /// The dock Lock was a session-private page (no PIN, no policy —
        /// any player could "lock" the station without ever ending billing). A lock must not be a
        /// convenient way to avoid sign-out: reuse the existing shell confirm dialog and, on
        /// confirm, sign out through the SAME LogoutToLogin path as every other sign-out.
        /// </summary>
        async void OnDockLock(object sender, RoutedEventArgs e)
        {
            // Without a XamlRoot the dialog cannot be shown, so the press is ignored and the gate
            // stays closed.
            if (_lockConfirmOpen || XamlRoot == null) return;
            _lockConfirmOpen = true;
            // At most ONE confirmation is live (_lockConfirmOpen gate) and _lockConfirmCts always
            // points at that one while it runs; its `finally` clears the back-reference only if still pointing
            // at itself, so a stale callback can never clear the reference of a newer operation.
            var cts = new CancellationTokenSource();
            _lockConfirmCts = cts;
            // Bind the sign-out to the exact session visible when the dialog opens.
            string? sessionAtOpen = App.LatestBilling?.SessionId;
            try
            {
                // Default = primary ("yes"/Да/Ha) = confirm sign-out; the dialog's X is Cancel.
                bool confirmed = await ConfirmDialog.ShowAsync(XamlRoot,
                    Localizer.L("shell.lockLogoutQ"),
                    Localizer.L("shell.lockLogoutBody"),
                    Localizer.L("shell.lockLogoutOk"),
                    danger: true,
                    dismiss: cts.Token);
                // The pure DockSignOutGuard may sign out only when the
                // confirmed dialog is NOT cancelled + still the newest confirmation + this page is
                // the one the player saw + the player actually confirmed, and the live session is
                // still the one visible at open — otherwise a dialog left open across a session
                // switch would sign the player out of a session they never confirmed for.
                if (DockSignOutGuard.MaySignOut(confirmed,
                        cts.IsCancellationRequested,
                        Current == this,
                        sessionAtOpen,
                        App.LatestBilling?.SessionId))
                {
                    // Example: the dialog opened during session A, the player confirms while A is
                    // still live, this page is still Current, and nothing cancelled the token;
                    // MaySignOut then allows it and this branch signs out.
                    AgentLogger.Info("Dock lock: player confirmed - signing out to the login page (no lock screen).");
                    App.LogoutToLogin();
                }
                else if (confirmed)
                {
                    // Reached when the player confirmed but the guard refused, for instance after
                    // the billing session switched from A to B while the dialog was open; only the
                    // log line results.
                    AgentLogger.Info("Dock lock: confirmation ignored - the session/page changed while the dialog was open.");
                }
            }
            catch (Exception ex)
            {
                // A failure from the dialog or the guard is only logged; the finally block still
                // reopens the gate and disposes the source.
                AgentLogger.Warn("Dock lock confirm: " + ex.Message);
            }
            finally
            {
                _lockConfirmOpen = false;
                // Clearing only while the field references this operation's source keeps a newer
                // confirmation's token reachable for the Unloaded cancel.
                if (ReferenceEquals(_lockConfirmCts, cts)) _lockConfirmCts = null;
                cts.Dispose();
            }
        }

        void ApplyUserChip()
        {
            try
            {
                var name = DisplayName();
                UserName.Text = name;
                // The avatar letter is the first non-space character of the display name,
                // upper-cased with invariant rules. Any exception, such as from an empty name, is
                // swallowed and the chip keeps its previous text.
                UserAvatarInitial.Text = char.ToUpperInvariant(name.TrimStart()[0]).ToString();
            }
            catch { }
        }

        /// <summary>
        /// Resolves the shown name by falling back in order: profile Name, profile Username, the
        /// configured logged-in username, then the localized guest label. A whitespace-only value
        /// counts as missing at each step.
        /// </summary>
        static string DisplayName()
        {
            var profile = App.CustomerProfileStore?.Current;
            var n = profile?.Name;
            if (string.IsNullOrWhiteSpace(n)) n = profile?.Username;
            if (string.IsNullOrWhiteSpace(n)) n = App.ConfigManager?.Current?.LoggedInUsername;
            return string.IsNullOrWhiteSpace(n) ? Localizer.L("reserve.guest") : n;
        }

        private void OnShellProfileChanged(Core.Models.CustomerProfile _)
        {
            // The handler updates UI elements, so the work is queued to this page's dispatcher
            // instead of running on whatever thread raised ProfileChanged.
            DispatcherQueue.TryEnqueue(() =>
            {
                ApplyUserChip();
                ApplyTitle();
            });
        }

        void OnNotifyPressed(object sender, PointerRoutedEventArgs e)
        {
            // The flyout is attached in XAML to the pressed element. A sender that is not a
            // FrameworkElement skips the flyout but still triggers mark-read and clears the dot.
            if (sender is FrameworkElement fe)
                Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase.ShowAttachedFlyout(fe);
            // count read → reset badge (best-effort background)
            _ = Task.Run(async () => { try { await App.CustomerService.MarkNotificationsReadAsync(null); } catch { } });
            // The dot is hidden at once, without waiting for the server. A failed mark-read is
            // swallowed, and the next LoadAnnouncementsAsync sets the dot again from the server's
            // unread count.
            NotifyDot.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Rebuilds the notification flyout from two sources: account notifications first, then
        /// operator announcements in the current language. The empty-state text and the unread dot
        /// are derived from both, so any active announcement keeps the dot lit even after every
        /// notification is read.
        /// </summary>
        async Task LoadAnnouncementsAsync()
        {
            try
            {
                // Clearing first makes each call a full rebuild, so a reload after a language
                // change does not duplicate rows.
                NotificationsList.Children.Clear();
                // any records whether at least one row of either kind was added; unread comes from
                // the server's count, not from counting rows.
                bool any = false;
                int unread = 0;

                // 1) LB-идентифицированные уведомления (JWT — billing.local)
                try
                {
                    // A failure here is logged at debug level only and does not stop the
                    // announcement fetch below.
                    var ln = await App.CustomerService.GetNotificationsAsync(unreadOnly: false, limit: 20);
                    if (ln != null)
                    {
                        unread = ln.UnreadCount;
                        foreach (var n in ln.Items)
                        {
                            NotificationsList.Children.Add(BuildNotifRow(n));
                            any = true;
                        }
                    }
                }
                catch (Exception ex) { AgentLogger.Debug("Notifications load: " + ex.Message); }

                // 2) Операторские анонсы (анонимные) — дополнительная лента
                var lang = _lang switch { 1 => "uz", 2 => "en", _ => "ru" };
                // The code comes from _lang as mapped just above (1 uz, 2 en, else ru). An
                // exception from this call skips the visibility updates below and is caught by the
                // outer handler, which leaves the dot as it was.
                var ann = await App.AgentApi.GetActiveAnnouncementsAsync(lang);
                if (ann != null && ann.Length > 0)
                {
                    foreach (var a in ann)
                    {
                        NotificationsList.Children.Add(BuildAnnouncementRow(a));
                        any = true;
                    }
                }

                NotificationsEmpty.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
                // Example: zero unread notifications and two active announcements give two rows, a
                // collapsed empty text and a visible dot.
                NotifyDot.Visibility = (unread > 0 || (ann != null && ann.Length > 0))
                    ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex) { AgentLogger.Warn("Announcements load failed: " + ex.Message); }
        }

        // LB-идентифицированное уведомление (billing.local /customer/notifications)
        FrameworkElement BuildNotifRow(Core.Models.CustomerNotificationDto n)
        {
            // Builds one flyout row: a small status dot beside a column holding the title and,
            // when present, a body limited to three lines with an ellipsis.
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing     = 11,
            };
            // A null ReadAt marks the item unread and selects the first dot color; read items get
            // the second.
            var isNew = n.ReadAt == null;
            row.Children.Add(new Ellipse
            {
                Width = 9, Height = 9, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 5, 0, 0),
                Fill = new SolidColorBrush(Hx(isNew ? "#FF3B3B" : "#5B8BFF")),
            });
            var col = new StackPanel { Spacing = 2 };
            col.Children.Add(new TextBlock
            {
                Text = n.Title, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                FontSize = 13.5, Foreground = new SolidColorBrush(Hx("#FFFFFF")),
                TextWrapping = TextWrapping.Wrap,
            });
            // A blank body adds no second text line, so the row shrinks to the title alone.
            if (!string.IsNullOrWhiteSpace(n.Body))
                col.Children.Add(new TextBlock
                {
                    Text = n.Body, FontSize = 12,
                    Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"],
                    TextWrapping = TextWrapping.Wrap, MaxLines = 3,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });
            row.Children.Add(col);
            return row;
        }

                /// <summary>
                /// Same row shape as BuildNotifRow, but the dot color follows Pinned instead of
                /// read state, and the body wraps with no line limit.
                /// </summary>
                FrameworkElement BuildAnnouncementRow(Core.Models.AgentAnnouncementDto a)
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing     = 11,
            };
            row.Children.Add(new Ellipse
            {
                Width = 9, Height = 9,
                Fill = new SolidColorBrush(Hx(a.Pinned ? "#FF3B3B" : "#5B8BFF")),
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 5, 0, 0),
            });
            var col = new StackPanel { Spacing = 2 };
            col.Children.Add(new TextBlock
            {
                Text = a.Title, FontSize = 13, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Hx("#E6FFFFFF")),
                TextWrapping = TextWrapping.Wrap,
            });
            if (!string.IsNullOrWhiteSpace(a.Body))
                col.Children.Add(new TextBlock
                {
                    Text = a.Body, FontSize = 12.5,
                    Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"],
                    TextWrapping = TextWrapping.Wrap,
                });
            row.Children.Add(col);
            return row;
        }


        /// <summary>
        /// Tapping the user chip opens the profile screen through the normal SelectScreen path.
        /// </summary>
        void OnUserChipPressed(object sender, PointerRoutedEventArgs e) =>
            SelectScreen("profile");

        /// <summary>
        /// Hover dims any chip to 0.82 opacity; OnChipHoverExit restores full opacity.
        /// </summary>
        void OnChipHoverEnter(object sender, PointerRoutedEventArgs e)
        {
            if (sender is UIElement u) u.Opacity = 0.82;
        }

        void OnChipHoverExit(object sender, PointerRoutedEventArgs e)
        {
            if (sender is UIElement u) u.Opacity = 1.0;
        }

        // Tray icons open the audio modals — no shutdown/power-off
        // from the kiosk. Settings icon → operator panel (peek) instead of power controls.
        async void OnTrayHeadphones(object sender, PointerRoutedEventArgs e)
            => await ShowAudioModalAsync(false);

        /// <summary>
        /// Opens the operator panel rather than offering any power control.
        /// </summary>
        void OnTraySettings(object sender, PointerRoutedEventArgs e)
            => App.RequestOperatorPanel();

        async void OnTrayMic(object sender, PointerRoutedEventArgs e)
            => await ShowAudioModalAsync(true);

        /// <summary>
        /// Sends a call-operator assist request. A false result shows an error toast, while an
        /// exception is only logged and shows no toast.
        /// </summary>
        async void OnTrayPhone(object sender, PointerRoutedEventArgs e)
        {
            try
            {
                if (await App.AgentApi.RequestAssistAsync("CALL_OPERATOR", null, default))
                {
                    NotificationService.ShowSuccess(Localizer.L("op.called"), Localizer.L("op.calledBody"));
                    return;
                }
                NotificationService.ShowError(Localizer.L("op.callFailed"), Localizer.L("common.tryAgain"));
            }
            catch (Exception ex) { AgentLogger.Warn("Call operator failed: " + ex.Message); }
        }

        /// <summary>
        /// Short local alias for ColorUtil.Hex, used by every hard-coded color string in this page.
        /// </summary>
        static Color Hx(string hex) => ColorUtil.Hex(hex);

        /// <summary>
        /// Bounds every audio read: load must not hang
        /// and the modal must not fail to open on a stuck WarmDeviceAsync.
        /// </summary>
        static async Task<T> AudioRead<T>(Task<T> read, T fallback, int timeoutSeconds = 3)
        {
            // Example: a read still pending after 3 s makes WaitAsync throw TimeoutException; the
            // catch logs it, observes the still-running read and returns the fallback. This
            // overload serves reads with no shared deadline, such as a fresh device enumeration
            // after a click.
            try { return await read.WaitAsync(TimeSpan.FromSeconds(timeoutSeconds)); }
            catch (Exception ex)
            {
                AgentLogger.Debug("Audio read timed out/failed: " + ex.Message);
                // The abandoned read keeps running; attaching the observer keeps a later fault
                // from surfacing as an unobserved task exception.
                Observe(read);
                return fallback;
            }
        }

        /// <summary>
        /// A timeout/cancel may ABANDON the awaited task
        /// (e.g. the default-capture SetDefaultDevice) — it must never surface as an
        /// unobserved task exception at a GC finalizer. Handlers re-register later.
        /// </summary>
        static void Observe(Task task)
            => task.ContinueWith(t => t.Exception,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled
                | TaskContinuationOptions.ExecuteSynchronously);

        /// <summary>
        /// Shared per-modal 3 s budget for the initial load reads.
        /// The deadline task is created BEFORE the reads start, so no read
        /// outlives one shared budget (no extra delay appended per read).
        /// </summary>
        static async Task<T> AudioRead<T>(Task<T> read, T fallback, Task deadline)
        {
            try
            {
                // WhenAny yields whichever finishes first. Example: with the deadline made at t=0,
                // a device list done at 1 s returns its result, while a state read still pending
                // at 3 s loses and yields the fallback. The total wait across all reads is 3 s,
                // not 3 s each.
                if (!ReferenceEquals(await Task.WhenAny(read, deadline), read))
                {
                    AgentLogger.Debug("Audio read exceeded the modal's shared budget; using the default.");
                    Observe(read);
                    return fallback;
                }
                // The read won the race; awaiting it returns its value or rethrows its fault,
                // which the catch turns into the fallback.
                return await read;
            }
            catch (Exception ex)
            {
                AgentLogger.Debug("Audio read failed: " + ex.Message);
                return fallback;
            }
        }

        async Task ShowAudioModalAsync(bool isMic)
        {
            // Gate so a second tray press while a modal is open returns without opening another
            // dialog; the finally reopens it even when the modal fails.
            if (_audioModalOpen) return;
            _audioModalOpen = true;
            try { await ShowAudioModalCoreAsync(isMic); }
            finally { _audioModalOpen = false; }
        }

        async Task ShowAudioModalCoreAsync(bool isMic)
        {
            try
            {
                // Created before any read is awaited, so the three-second budget counts from here
                // for the device list, the state and the sessions alike.
                var audioBudget = Task.Delay(TimeSpan.FromSeconds(3)); // one shared budget for all initial reads
                // START awaits — without them a slow
                // WarmDeviceAsync stalls the whole modal behind the global
                // COM gate and traffic/music never appear (load-control).
                var devicesTask = isMic ? DockSystem.ListInputsAsync() : DockSystem.ListOutputsAsync();
                // All reads start here, before the UI is built, so they run while the header is
                // constructed; each is awaited later against audioBudget.
                var stateTask   = isMic ? DockSystem.GetMicStateAsync() : DockSystem.GetOutputStateAsync();
                // The microphone modal has no per-app levels, so an already completed empty list
                // is used and the sessions section is skipped later.
                var sessionsTask = isMic ? Task.FromResult(new List<AudioSession>())
                                         : DockSystem.ListAudioSessionsAsync(); // app levels = output only

                // The accent differs per modal and tints the header icon box and the default
                // device row.
                var accent = isMic ? Hx("#A06BFF") : Hx("#34D399");

                // A fixed 360 px width keeps the dialog the same size however long the device
                // names are; those names trim with an ellipsis.
                var root = new StackPanel { Width = 360, Spacing = 18 };

                // header
                var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
                // The background reuses the accent's RGB with alpha 34, so the box is a faint tint
                // of the accent.
                var iconBox = new Border
                {
                    Width = 44, Height = 44, CornerRadius = new CornerRadius(13),
                    Background = new SolidColorBrush(Color.FromArgb(34, accent.R, accent.G, accent.B)),
                };
                iconBox.Child = new FontIcon
                {
                    Glyph = isMic ? "\uE720" : "\uE7F6", FontSize = 20,
                    Foreground = new SolidColorBrush(accent),
                };
                header.Children.Add(iconBox);
                header.Children.Add(new TextBlock
                {
                    Text = isMic ? Localizer.L("audio.mic") : Localizer.L("audio.sound"),
                    FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)Application.Current.Resources["HeadingFont"],
                    FontWeight = Microsoft.UI.Text.FontWeights.Bold, FontSize = 20,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = new SolidColorBrush(Hx("#FFFFFF")),
                });
                root.Children.Add(header);

                // device list
                var devList = new StackPanel { Spacing = 6 };
                // Fills the device list from the prefetched enumeration under the shared budget;
                // later row clicks rebuild the same panel in place.
                await BuildDeviceListAsync(devList, isMic, devicesTask, audioBudget);
                root.Children.Add(devList);

                // current state (bounded — never let it block the modal open)
                var (vol, muted) = await AudioRead(stateTask, (0, false), audioBudget);

                // volume slider
                var slider = new Slider { Minimum = 0, Maximum = 100, Value = vol, StepFrequency = 1,
                                          IsThumbToolTipEnabled = false };
                var pct = new TextBlock
                {
                    Text = $"{vol}%", FontSize = 13, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Width = 42,
                    TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    Foreground = new SolidColorBrush(Hx("#C8FFFFFF")),
                };
                // The handler is attached after the initial Value is set, so opening the modal
                // does not push the read value back to the device. Each later move applies the
                // level and saves it, to separate mic and output settings. If the state read ran
                // out of budget, vol is 0 and the slider starts there.
                slider.ValueChanged += (_, ev) =>
                {
                    // The range is 0–100 with step 1, so the cast to int loses nothing.
                    int v = (int)ev.NewValue;
                    pct.Text = $"{v}%";
                    if (isMic) { DockSystem.SetMicVolume(v); App.CustomerSettings.SaveMicVolume(v); }
                    else       { DockSystem.SetOutputVolume(v); App.CustomerSettings.SaveVolume(v); }
                };
                // Name the role explicitly — а bare speaker/mic
                // glyph next to a bare percent read as ambiguous.
                var ctlGrid = new WinGrid();
                // Three columns: the icon and the percent label size to their content, and the
                // slider takes the rest.
                ctlGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                ctlGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                ctlGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var iconGlyph = new FontIcon
                {
                    Glyph = isMic ? "\uE720" : "\uE767", FontSize = 16,
                    Foreground = new SolidColorBrush(Hx("#99FFFFFF")),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 10, 0),
                };
                WinGrid.SetColumn(iconGlyph, 0);
                WinGrid.SetColumn(slider, 1);
                WinGrid.SetColumn(pct, 2);
                ctlGrid.Children.Add(iconGlyph);
                ctlGrid.Children.Add(slider);
                ctlGrid.Children.Add(pct);
                root.Children.Add(ctlGrid);

                // mute button
                var dialog = new ContentDialog
                {
                    XamlRoot       = XamlRoot,
                    Background     = new SolidColorBrush(Hx("#14171B")),   // dark panel
                    CornerRadius   = new CornerRadius(22),
                    RequestedTheme = ElementTheme.Dark,
                };
                var muteBtn = new Button
                {
                    Height = 46, CornerRadius = new CornerRadius(13),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    BorderThickness = new Thickness(1),
                };
                // Rebuilds the button's brushes, icon and label from scratch for the given state;
                // when muted, the label offers unmute.
                void SetMuteBtn(bool m)
                {
                    muteBtn.Background  = new SolidColorBrush(m ? Hx("#22FF3B3B") : Hx("#0FFFFFFF"));
                    muteBtn.BorderBrush = new SolidColorBrush(m ? Hx("#44FF3B3B") : Hx("#1FFFFFFF"));
                    var mStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9, HorizontalAlignment = HorizontalAlignment.Center };
                    mStack.Children.Add(new FontIcon
                    {
                        Glyph = m ? "\uE74F" : "\uE767", FontSize = 15,
                        Foreground = new SolidColorBrush(m ? Hx("#FF6B6B") : Hx("#D8FFFFFF")),
                    });
                    mStack.Children.Add(new TextBlock
                    {
                        Text = m ? Localizer.L("audio.unmute") : Localizer.L("audio.mute"),
                        FontSize = 14,
                        Foreground = new SolidColorBrush(m ? Hx("#FF8A8A") : Hx("#D8FFFFFF")),
                        VerticalAlignment = VerticalAlignment.Center,
                    });
                    muteBtn.Content = mStack;
                }
                // The initial state comes from the bounded read; if that read fell back, the
                // button starts unmuted.
                SetMuteBtn(muted);

                // Local toggle captured by the click handler; it starts from the read state and
                // flips on each click.
                bool isMuted = muted;
                muteBtn.Click += (_, _) =>
                {
                    isMuted = !isMuted;
                    // Only the microphone mute is saved to player settings; output mute is applied
                    // to the device alone.
                    if (isMic) { DockSystem.SetMicMute(isMuted); App.CustomerSettings.SaveMicMuted(isMuted); }
                    else       { DockSystem.SetOutputMute(isMuted); /* LB не хранит mute — per-session */ }
                    SetMuteBtn(isMuted);
                };
                root.Children.Add(muteBtn);

                // per-app volume (output only)
                if (!isMic)
                {
                    // Awaited against the same budget; if the budget has already expired, this
                    // returns at once with the empty list and the section is omitted.
                    var sessions = await AudioRead(sessionsTask, new List<AudioSession>(), audioBudget);
                    if (sessions.Count > 0)
                    {
                        root.Children.Add(new TextBlock
                        {
                            Text = Localizer.L("audio.appVolume"), FontSize = 12.5,
                            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                            Foreground = new SolidColorBrush(Hx("#88FFFFFF")),
                            Margin = new Thickness(2, 2, 0, 0),
                        });
                        // App-volume list (scrolls if many) — one ScrollViewer,
                        // single-child content, so XAML stays clean.
                        var appsList = new StackPanel { Spacing = 12 };
                        // Rows are built one after another because each may decode an icon
                        // asynchronously.
                        foreach (var ses in sessions)
                            appsList.Children.Add(await BuildSessionRowAsync(ses));
                        // MaxHeight 210 caps the list, and the viewer scrolls vertically when more
                        // rows exist.
                        root.Children.Add(new ScrollViewer
                        {
                            Content = appsList,
                            MaxHeight = 210,
                            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                            HorizontalScrollMode        = ScrollMode.Disabled,
                        });
                    }
                }

                // close — inside the panel, secondary token fill.
                var closeBtn = new Button
                {
                    Content = Localizer.L("common.close"), Height = 46, CornerRadius = new CornerRadius(13),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Background      = new SolidColorBrush(Hx("#0FFFFFFF")),
                    BorderBrush     = new SolidColorBrush(Hx("#1FFFFFFF")),
                    BorderThickness = new Thickness(1),
                    Foreground      = new SolidColorBrush(Hx("#D8FFFFFF")),
                    FontSize        = 15,
                };
                // Hiding the dialog completes the ShowAsync awaited below, which ends the modal
                // and lets ShowAudioModalAsync reopen its gate.
                closeBtn.Click += (_, _) => dialog.Hide();
                root.Children.Add(closeBtn);

                dialog.Content = root;
                // ShowAsync throws when another content dialog is already open on the same root;
                // the catch logs that and the modal does not appear.
                await dialog.ShowAsync();
            }
            catch (Exception ex) { AgentLogger.Warn("Audio modal failed: " + ex.Message); }
        }

        // Rebuilds the device list in place. Updates
        // IsDefault on click (no close/reopen) and Bluetooth/AirPods devices
        // that appear later show up without reopening the modal.
        async Task BuildDeviceListAsync(StackPanel devList, bool isMic, Task<List<AudioDevice>>? prefetched = null, Task? audioBudget = null)
        {
            // Only the first open passes a prefetched task; click refreshes pass none and so
            // enumerate again under their own 3 s bound.
            devList.Children.Clear();
            // a fresh enumeration gets its own 3 s bound; a prefetched one shares the modal's budget
            var devices = prefetched == null
                ? await AudioRead(isMic ? DockSystem.ListInputsAsync() : DockSystem.ListOutputsAsync(), new List<AudioDevice>())
                : await AudioRead(prefetched, new List<AudioDevice>(), audioBudget ?? Task.Delay(TimeSpan.FromSeconds(3)));
            var accent = isMic ? Hx("#A06BFF") : Hx("#34D399");
            // Each device becomes a bordered row; the default device gets the accent tint, a
            // brighter name and a check icon in the second column.
            foreach (var d in devices)
            {
                var row = new Border
                {
                    CornerRadius    = new CornerRadius(11),
                    Padding         = new Thickness(13, 11, 13, 11),
                    Background      = new SolidColorBrush(d.IsDefault ? Color.FromArgb(30, accent.R, accent.G, accent.B) : Hx("#0AFFFFFF")),
                    BorderBrush     = new SolidColorBrush(d.IsDefault ? Color.FromArgb(85, accent.R, accent.G, accent.B) : Hx("#14FFFFFF")),
                    BorderThickness = new Thickness(1),
                };
                var rg = new WinGrid();
                // The name takes the remaining width and trims; the check, when present, sits in
                // the auto-sized column.
                rg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                rg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var name = new TextBlock
                {
                    Text = d.Name, FontSize = 13.5, TextTrimming = TextTrimming.CharacterEllipsis,
                    Foreground = new SolidColorBrush(d.IsDefault ? Hx("#FFFFFF") : Hx("#C8FFFFFF")),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                rg.Children.Add(name);
                if (d.IsDefault)
                {
                    var check = new FontIcon { Glyph = "\uE73E", FontSize = 14, Foreground = new SolidColorBrush(accent) };
                    WinGrid.SetColumn(check, 1);
                    rg.Children.Add(check);
                }
                row.Child = rg;
                // The id and name are held in locals that the click handler below captures for
                // this row.
                var id  = d.Id;
                var devName = d.Name;
                // A click switches the default with a 3 s bound; a timeout or failure is only
                // logged and the list is still rebuilt, so the highlight shows whatever the fresh
                // enumeration reports.
                row.PointerPressed += async (_, _) =>
                {
                    // Bounded — a hung default switch must not freeze the modal.
                    try { await DockSystem.SetDefaultDeviceAsync(id).WaitAsync(TimeSpan.FromSeconds(3)); }
                    catch (Exception rex) { AgentLogger.Debug("SetDefaultDevice timed out/failed: " + rex.Message); }
                    // Only output choices are saved, by device name; microphone choices are not
                    // persisted here.
                    if (!isMic) App.CustomerSettings.SaveOutputDevice(devName);
                    await BuildDeviceListAsync(devList, isMic); // refresh IsDefault highlight
                };
                devList.Children.Add(row);
            }
        }

        /// <summary>
        /// Builds one per-app row: an icon or initial, the name with a slider beneath it, and a
        /// percent label on the right. Moving the slider sets that process's session volume without
        /// saving it.
        /// </summary>
        async Task<FrameworkElement> BuildSessionRowAsync(AudioSession ses)
        {
            var grid = new WinGrid { ColumnSpacing = 11 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var icon = new Border
            {
                Width = 30, Height = 30, CornerRadius = new CornerRadius(8),
                Background = new SolidColorBrush(Hx("#12FFFFFF")),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The PNG bytes are written into an in-memory stream, rewound to 0 and decoded by
            // SetSourceAsync; any failure leaves icon.Child null for the fallback below.
            if (ses.IconPng is { Length: > 0 })
            {
                try
                {
                    var ms = new Windows.Storage.Streams.InMemoryRandomAccessStream();
                    using (var dw = new Windows.Storage.Streams.DataWriter(ms.GetOutputStreamAt(0)))
                    {
                        dw.WriteBytes(ses.IconPng);
                        await dw.StoreAsync();
                    }
                    ms.Seek(0);
                    var bmp = new BitmapImage();
                    await bmp.SetSourceAsync(ms);
                    icon.Child = new Image { Width = 20, Height = 20, Source = bmp };
                }
                catch { /* fall back to initial letter */ }
            }
            // Fallback is the first character of the session name upper-cased, or a question mark
            // for a null or empty name.
            if (icon.Child == null)
                icon.Child = new TextBlock
                {
                    Text = string.IsNullOrEmpty(ses.Name) ? "?" : ses.Name.Substring(0, 1).ToUpperInvariant(),
                    FontWeight = Microsoft.UI.Text.FontWeights.Bold, FontSize = 12,
                    Foreground = new SolidColorBrush(Hx("#FFFFFF")),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                };
            WinGrid.SetColumn(icon, 0);
            grid.Children.Add(icon);

            var pct = new TextBlock
            {
                Text = $"{ses.Volume}%", FontSize = 12,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Width = 38,
                TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Hx("#A0FFFFFF")),
            };
            // Negative vertical margins pull the slider close to the name above it.
            var slider = new Slider { Minimum = 0, Maximum = 100, Value = ses.Volume, StepFrequency = 1,
                                      IsThumbToolTipEnabled = false, Margin = new Thickness(0, -8, 0, -8) };
            slider.ValueChanged += (_, ev) =>
            {
                int v = (int)ev.NewValue;
                pct.Text = $"{v}%";
                // Keyed by the process id of this session.
                DockSystem.SetSessionVolume(ses.ProcessId, v);
            };
            var col = new StackPanel { Spacing = 0, VerticalAlignment = VerticalAlignment.Center };
            col.Children.Add(new TextBlock
            {
                Text = ses.Name, FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = new SolidColorBrush(Hx("#D2FFFFFF")),
            });
            col.Children.Add(slider);
            WinGrid.SetColumn(col, 1);
            grid.Children.Add(col);

            WinGrid.SetColumn(pct, 2);
            grid.Children.Add(pct);
            return grid;
        }

        /// <summary>
        /// Active and inactive nav icon colors; OnNavExit also restores InactiveColor.
        /// </summary>
        static readonly Windows.UI.Color ActiveColor   = Windows.UI.Color.FromArgb(0xFF, 0xFF, 0x3B, 0x3B);
        static readonly Windows.UI.Color InactiveColor = Windows.UI.Color.FromArgb(0x80, 0xFF, 0xFF, 0xFF);

        /// <summary>
        /// Per-screen header texts, each array indexed by _lang (0, 1, 2). The keys also decide
        /// which tagged borders count as nav buttons in EnumerateNavButtons, so a screen missing
        /// here gets no recoloring and no title. Every subtitle except profile's passes through the
        /// name replacement in ApplyTitle.
        /// </summary>
        static readonly Dictionary<string, (string[] title, string[] subtitle)> Titles = new()
        {
            ["dashboard"]   = (new[] { "Главная", "Bosh sahifa", "Home" },
                               new[] { "Добро пожаловать, Alex · ПК 38", "Xush kelibsiz, Alex · PK 38", "Welcome, Alex · PC 38" }),
            ["games"]       = (new[] { "Игры и приложения", "O‘yinlar va ilovalar", "Games & apps" },
                               new[] { "Библиотека станции · 248 тайтлов", "Stansiya kutubxonasi · 248 ta", "Station library · 248 titles" }),
            ["tournaments"] = (new[] { "Турниры", "Turnirlar", "Tournaments" },
                               new[] { "3 активных · призовой фонд 12.5М UZS", "3 faol · sovrin 12.5M UZS", "3 active · 12.5M UZS pool" }),
            ["booking"]     = (new[] { "Бронирование ПК", "PK bandlash", "Book a PC" },
                               new[] { "Зал A · 64 станции · свободно 19", "A zal · 64 stansiya · bo‘sh 19", "Hall A · 64 stations · 19 free" }),
            ["leaders"]     = (new[] { "Рейтинг клуба", "Klub reytingi", "Club ranking" },
                               new[] { "Сезон 4 · до сброса 12 дней", "4-mavsum · 12 kun qoldi", "Season 4 · 12 days left" }),
            ["rewards"]     = (new[] { "Награды", "Mukofotlar", "Rewards" },
                               new[] { "Battle Pass · Сезон 4 · уровень 24", "Battle Pass · 4-mavsum · 24-daraja", "Battle Pass · Season 4 · level 24" }),
            ["shop"]        = (new[] { "Магазин", "Do‘kon", "Shop" },
                               new[] { "Пополнение, тарифы и бонусы", "To‘ldirish, tariflar va bonuslar", "Top-ups, plans & perks" }),
            ["profile"]     = (new[] { "Профиль", "Profil", "Profile" },
                               new[] { "Alex · Уровень 24", "Alex · 24-daraja", "Alex · Level 24" }),
            ["wallet"]      = (new[] { "Кошелёк", "Hamyon", "Wallet" },
                               new[] { "История транзакций", "Tranzaksiyalar tarixi", "Transaction history" }),
            ["orders"]      = (new[] { "Заказы", "Buyurtmalar", "Orders" },
                               new[] { "История заказов", "Buyurtmalar tarixi", "Order history" }),
        };

        /// <summary>
        /// Nav borders carry their screen key in Tag; a sender without a string Tag is ignored.
        /// </summary>
        void OnNavPressed(object sender, PointerRoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is string key) SelectScreen(key);
        }

        void SelectScreen(string key)
        {
            // Returns early only when the key is already shown and a page is hosted, so
            // re-selecting the current screen keeps that page's state.
            if (_screen == key && ContentFrame.Content != null) return;
            AgentLogger.Info("Shell: navigate → " + key);

            _screen = key;

            // Every nav button is recolored on each change: active for the matching Tag, inactive
            // for the rest.
            foreach (var nav in EnumerateNavButtons())
            {
                var active = nav.Tag as string == key;
                RecolorNav(nav, active);
            }
            ApplyTitle();

            // Keys without a dedicated page, such as booking, fall through to
            // RedesignPlaceholderPage.
            var page = key switch
            {
                "dashboard"   => typeof(DashboardContentPage),
                "games"       => typeof(GamesContentPage),
                "shop"        => typeof(ShopContentPage),
                "profile"     => typeof(ProfileContentPage),
                "tournaments" => typeof(TournamentsContentPage),
                "leaders"     => typeof(LeadersContentPage),
                "wallet"      => typeof(WalletContentPage),
                "orders"      => typeof(OrdersContentPage),
                "rewards"     => typeof(RewardsContentPage),
                _             => typeof(RedesignPlaceholderPage),
            };
            AgentLogger.Diag("ShellPage.SelectScreen: BEFORE ContentFrame.Navigate(" + page.Name + ")");
            // The key goes along as the navigation parameter, so the target page can tell which
            // screen opened it.
            ContentFrame.Navigate(page, key);
            AgentLogger.Diag("ShellPage.SelectScreen: AFTER ContentFrame.Navigate(" + page.Name + ") returned");
        }

        /// <summary>
        /// Walks the page's whole visual tree on each call; only borders whose string Tag is a
        /// Titles key qualify.
        /// </summary>
        IEnumerable<Border> EnumerateNavButtons()
        {
            foreach (var d in Descendants(this))
                if (d is Border b && b.Tag is string k && Titles.ContainsKey(k))
                    yield return b;
        }

        /// <summary>
        /// Recolors a nav item's shapes. A rectangle tagged bar is the active marker and is only
        /// shown or hidden. Shapes tagged f take the color as Fill, and every other shape takes it
        /// as Stroke.
        /// </summary>
        static void RecolorNav(Border nav, bool active)
        {
            var brush = new SolidColorBrush(active ? ActiveColor : InactiveColor);
            foreach (var d in Descendants(nav))
            {
                // Rectangle is itself a Shape, so the continue keeps the bar out of the color
                // branch below.
                if (d is Microsoft.UI.Xaml.Shapes.Rectangle r && (r.Tag as string) == "bar")
                {
                    r.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
                    continue;
                }
                if (d is Microsoft.UI.Xaml.Shapes.Shape s)
                {
                    if ((s.Tag as string) == "f") s.Fill = brush; else s.Stroke = brush;
                }
            }
        }

        /// <summary>
        /// Brushes shared by every app tile, so a refresh does not allocate new ones for each tile.
        /// </summary>
        static readonly SolidColorBrush TileIdleBrush  = new(Color.FromArgb(20, 255, 255, 255));
        static readonly SolidColorBrush TileHoverBrush = new(Color.FromArgb(44, 255, 255, 255));
        static readonly SolidColorBrush TileBorderBrush = new(Color.FromArgb(22, 255, 255, 255));
        static readonly SolidColorBrush TileTextBrush  = new(Color.FromArgb(255, 255, 255, 255));
        static readonly SolidColorBrush CloseIdleBrush  = new(Color.FromArgb(230, 232, 56, 74));   // #E8384A
        static readonly SolidColorBrush CloseHoverBrush = new(Color.FromArgb(255, 255, 77, 94));   // #FF4D5E

        // Running-app taskbar — clickable tiles (bring to front) with icon + close.
        async Task<FrameworkElement> BuildAppTileAsync(RunningApp app)
        {
            // A 52×52 grid layers the tile border and a close badge, which sits in the top-right
            // corner offset outward by 6 px.
            var tile = new WinGrid { Width = 52, Height = 52 };
            ToolTipService.SetToolTip(tile, app.Title);

            var border = new Border
            {
                Width = 52, Height = 52, CornerRadius = new CornerRadius(13),
                Background = TileIdleBrush,
                BorderBrush = TileBorderBrush, BorderThickness = new Thickness(1),
            };
            // The process id is captured for both the activate and the close handlers.
            int pid = app.ProcessId;
            // Tile click: RESTORE если свёрнуто или синий flash если на виду —
            // ActivateApp определяет сам. Runs off the UI thread.
            border.PointerPressed += (_, _) => _ = Task.Run(async () =>
            {
                await Task.Delay(60); // let layout mode settle
                DockSystem.ActivateApp(pid);
            });

            // Icon: real associated .exe icon (cached per ProcessName) → glyph fallback.
            tile.Children.Add(border);

            var close = new Border
            {
                Width = 19, Height = 19, CornerRadius = new CornerRadius(10),
                Background = CloseIdleBrush,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, -6, -6, 0), Visibility = Visibility.Collapsed,
                Child = new TextBlock { Text = "✕", FontSize = 10, FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255)),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            };
            close.PointerEntered += (_, _) => close.Background = CloseHoverBrush;
            close.PointerExited += (_, _) => close.Background = CloseIdleBrush;
            // Handled stops the press from bubbling further. Closing starts an immediate refresh
            // instead of waiting for the next 4 s tick, but that refresh returns at once if
            // another one is still running.
            close.PointerPressed += (_, e) => { e.Handled = true; DockSystem.CloseApp(pid); _ = LoadRunningAppsAsync(); };
            tile.Children.Add(close);

            // The close badge is visible only while the pointer is over the tile.
            tile.PointerEntered += (_, _) => { border.Background = TileHoverBrush; close.Visibility = Visibility.Visible; };
            tile.PointerExited += (_, _) => { border.Background = TileIdleBrush; close.Visibility = Visibility.Collapsed; };

            // Icon lookup is by process name; a null name makes the dictionary throw, and the
            // catch below turns that into the glyph path.
            if (app.IconPng is { Length: > 0 })
            {
                try
                {
                    // cache BitmapImage by ProcessName (same exe = same icon)
                    if (!_iconCache.TryGetValue(app.ProcessName, out var bmp))
                    {
                        var ms = new Windows.Storage.Streams.InMemoryRandomAccessStream();
                        using (var dw = new Windows.Storage.Streams.DataWriter(ms.GetOutputStreamAt(0)))
                        {
                            dw.WriteBytes(app.IconPng);
                            await dw.StoreAsync();
                        }
                        ms.Seek(0);
                        bmp = new BitmapImage();
                        await bmp.SetSourceAsync(ms);
                        // When 64 entries exist, the whole cache is dropped before adding, so its
                        // size never exceeds 64.
                        if (_iconCache.Count >= 64) _iconCache.Clear();
                        _iconCache[app.ProcessName] = bmp;
                    }
                    border.Child = new Image { Width = 32, Height = 32, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform, Source = bmp };
                    // Returns early with the image, so the glyph fallback below is skipped.
                    return tile;
                }
                catch { /* fall through to glyph */ }
            }
            // Glyph fallback is the first character of the process name upper-cased, or a question
            // mark.
            var glyph = string.IsNullOrEmpty(app.ProcessName) ? "?" : app.ProcessName.Substring(0, 1).ToUpperInvariant();
            border.Child = new TextBlock
            {
                Text = glyph, FontWeight = Microsoft.UI.Text.FontWeights.Bold, FontSize = 18,
                Foreground = TileTextBrush,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            };
            return tile;
        }

        void OnVolumeChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            // While _suppressSliderEvents is true, slider changes come from code that mirrors device state.
            // They must not reach SetVolume or be saved. The field starts true so nothing is
            // written before InitDockSystem re-arms it.
            if (_suppressSliderEvents) return;
            // Updates the label, applies the level to the device, then saves it for the player, in
            // that order.
            int v = (int)e.NewValue;
            VolumeText.Text = $"{v}%";
            DockSystem.SetVolume(v);
            App.CustomerSettings.SaveVolume(v);   // persist per-player (login → restore)
        }

        // Keep the dock slider in sync when
        // volume changes externally (taskbar, general volume control,
        // another app). Marshaled to the dispatcher.
        void OnSystemVolumeChanged(int vol, bool muted)
        {
            // The event is marshaled to the UI thread; the muted flag is not reflected in the
            // dock.
            DispatcherQueue.TryEnqueue(() =>
            {
                try
                {
                    // Skips when the slider already shows the level, so repeated events leave it
                    // untouched.
                    if (VolumeSlider == null || (int)VolumeSlider.Value == vol) return;
                    // Suppression around the assignment keeps OnVolumeChanged from writing the
                    // same value back to the device and saving it.
                    _suppressSliderEvents = true;
                    VolumeSlider.Value = vol;
                    VolumeText.Text = $"{vol}%";
                    _suppressSliderEvents = false;
                }
                catch { _suppressSliderEvents = false; }
            });
        }

        /// <summary>
        /// Same guard and persist path as OnVolumeChanged, applied to display brightness.
        /// </summary>
        void OnBrightnessChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_suppressSliderEvents) return;
            int b = (int)e.NewValue;
            BrightnessText.Text = $"{b}%";
            DockSystem.SetBrightness(b);
            App.CustomerSettings.SaveBrightness(b);   // persist per-player
        }

        /// <summary>
        /// Gate for ShowAudioModalAsync.
        /// </summary>
        bool _audioModalOpen;
        /// <summary>
        /// One-second timer for the clock; it is created once and restarted on each Loaded.
        /// </summary>
        DispatcherTimer? _dockClock;
        /// <summary>
        /// Four-second poll for running apps; it is paused while a game runs.
        /// </summary>
        DispatcherTimer? _appsTimer;
        int _appsBusy; // refresh gate, taken with Interlocked
        /// <summary>
        /// Signature of the last rendered app list; null forces the next refresh to rebuild the
        /// tiles.
        /// </summary>
        string? _appsSignature;

        void StartDockClock()
        {
            // Updates at once, so the clock is not blank for the first second.
            UpdateDockClock();
            if (_dockClock == null)
            {
                _dockClock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _dockClock.Tick += (_, _) => UpdateDockClock();
            }
            _dockClock.Start();
        }

        void UpdateDockClock()
        {
            // Local time, formatted as hours:minutes and day.month.year.
            var now = DateTime.Now;
            DockClock.Text = now.ToString("HH:mm");
            DockDate.Text  = now.ToString("dd.MM.yyyy");
        }

        /// <summary>
        /// Pauses the app poll while a game runs and resumes it with an immediate refresh when the
        /// game stops. A null timer means the dock has not been initialized yet, so the event is
        /// ignored.
        /// </summary>
        void OnGameActivityChanged(bool running)
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                if (_appsTimer == null) return;
                if (running) { _appsTimer.Stop(); }
                else { _appsTimer.Start(); _ = LoadRunningAppsAsync(); }
            });
        }

        void OnShellSizeChanged(object sender, SizeChangedEventArgs e) =>
            ApplyDockDensity(e.NewSize.Width);

        /// <summary>
        /// Under a compressed (Snap Layout) width the right
        /// status segment drops its Volume/Screen controls — they stay reachable in the
        /// audio modal and the CC brightness sheet; restored when wide (restore-owner
        /// rule: the kiosk default density comes back the moment there is room).
        /// </summary>
        void ApplyDockDensity(double width)
        {
            // Example: width 1280 keeps both boxes visible, 900 collapses them, and 0 (before
            // layout) counts as wide.
            bool compact = width > 0 && width < 1000.0;
            if (VolumeDockBox != null)
                VolumeDockBox.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            if (BrightnessDockBox != null)
                BrightnessDockBox.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        }

        void InitDockSystem()
        {
            try
            {
                // Brightness is reset to 100 at start. The slider is set while
                // _suppressSliderEvents is still true from its initializer, so OnBrightnessChanged
                // does not save 100 as the player's choice.
                DockSystem.SetBrightness(100);
                BrightnessSlider.Value = 100;
                BrightnessText.Text = "100%";
                // A dash shows until the real volume arrives from the background read.
                VolumeText.Text = "—";
                // Setting _suppressSliderEvents to false here re-arms both dock slider handlers for user
                // input, even if the volume read below never completes.
                _suppressSliderEvents = false; // re-arm handlers FIRST — apply await blocked on UI_THREAD_BRIDGE (~9s) left them bypassed

                // Read the real volume off-thread; our set-slider handler has no
                // user listener yet, so no feedback loop.
                _ = DockSystem.GetVolumeAsync().ContinueWith(t =>
                {
                    // A faulted read leaves the dash and the slider at its default value.
                    if (t.IsFaulted) return;
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        // Suppress: this just mirrors the real volume into the slider, so the ValueChanged must NOT
                        // re-assign it back to the device.
                        // Wrapped in try/finally so _suppressSliderEvents is ALWAYS re-armed (a set-handler throw would otherwise
                        // leave it true and pin the dock in display-only mode for the whole shell lifetime).
                        _suppressSliderEvents = true;
                        try
                        {
                            // The continuation runs only after the task finished, so reading
                            // t.Result here does not block.
                            VolumeSlider.Value = t.Result;
                            VolumeText.Text = $"{t.Result}%";
                        }
                        finally { _suppressSliderEvents = false; }
                    });
                });

                // The timer is created once; later Loaded calls reuse it.
                if (_appsTimer == null)
                {
                    _appsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
                    _appsTimer.Tick += async (_, _) => await LoadRunningAppsAsync();
                }
                // The poll starts only when no game is running; OnGameActivityChanged handles
                // later transitions.
                if (!App.IsGameRunning)
                {
                    _ = LoadRunningAppsAsync();
                    _appsTimer.Start();
                }
            }
            catch (Exception ex)
            {
                _suppressSliderEvents = false;   // init failed: sliders stay default but handlers aren't bypassed
                AgentLogger.Warn("Dock init failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Applies the player's server-stored settings, then mirrors the resulting device levels
        /// into the dock and switches the language if the profile supplies one.
        /// </summary>
        async Task ApplyCustomerSettingsAsync()
        {
            try
            {
                var lang = await App.CustomerSettings.ApplyOnLoginAsync();   // server profile → agent.local
                // The restored levels must be mirrored into the sliders without their ValueChanged
                // sending them back to the device: suppress first, then mirror the device's REAL
                // levels — including the restored BRIGHTNESS.
                _suppressSliderEvents = true;
                try
                {
                    // Each read has its own try, so a volume failure still lets the brightness be
                    // mirrored and the handlers be re-armed below.
                    var vol = await DockSystem.GetVolumeAsync();
                    VolumeSlider.Value = vol;
                    VolumeText.Text = $"{vol}%";
                }
                catch { }
                try
                {
                    BrightnessSlider.Value = DockSystem.GetBrightness();
                    BrightnessText.Text = $"{(int)BrightnessSlider.Value}%";
                }
                catch { }
                // Re-armed after both mirrors; a null or blank language leaves the current
                // language untouched.
                _suppressSliderEvents = false;
                if (!string.IsNullOrWhiteSpace(lang))
                {
                    // The code is lower-cased before mapping, so UZ and uz both give 1; unknown
                    // codes fall to 0.
                    _lang = lang.ToLowerInvariant() switch { "uz" => 1, "en" => 2, _ => 0 };
                    ApplyLangPills();
                    Localizer.SetLanguage(lang);   // apply server-profile language at once
                    ApplyTitle();
                    _ = LoadAnnouncementsAsync();   // re-pull announcements in the new language
                }
            }
            catch (Exception ex) { AgentLogger.Warn("Apply customer settings (UI): " + ex.Message); }
        }

        async Task LoadRunningAppsAsync()
        {
            // Only one refresh runs at a time. Exchange sets the flag and returns its old value,
            // so a call arriving while another holds it returns immediately instead of queueing.
            if (Interlocked.Exchange(ref _appsBusy, 1) == 1) return;
            try
            {
                // The game tracker's list of running games is passed into the enumeration, which
                // runs on a pool thread to keep the UI responsive.
                var apps = await Task.Run(() => DockSystem.GetRunningApps(App.GameTracker.RunningGamesForDisplay()));
                var sb = new System.Text.StringBuilder();
                // The signature joins pid, process name and title with a unit separator and ends
                // each app with a record separator. Example: the same two apps in the same order
                // give the same string, so the tiles are kept; a changed title or a closed app
                // changes it.
                foreach (var a in apps) sb.Append(a.ProcessId).Append('\u001F').Append(a.ProcessName).Append('\u001F').Append(a.Title).Append('\u001E');
                var sig = sb.ToString();
                if (sig == _appsSignature) return;                // unchanged → keep tiles, no flicker
                RunningAppsPanel.Children.Clear();
                // Tiles are built one after another, since each may decode an icon asynchronously.
                foreach (var app in apps)
                    RunningAppsPanel.Children.Add(await BuildAppTileAsync(app));
                NoAppsText.Visibility = apps.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                // Stored only after every tile was built, so a failure midway leaves the signature
                // unset and forces a rebuild.
                _appsSignature = sig;
            }
            catch (Exception ex)
            {
                _appsSignature = null;   // transient failure must not pin a stale signature
                AgentLogger.Warn("Dock apps refresh: " + ex.Message);
            }
            finally { Interlocked.Exchange(ref _appsBusy, 0); }
        }

        void OnLangClick(object sender, RoutedEventArgs e)
        {
            // Tags carry lower-case codes; an unknown tag selects index 0 but is still passed on
            // to Localizer and saved.
            if (sender is Button b && b.Tag is string t)
            {
                _lang = t switch { "uz" => 1, "en" => 2, _ => 0 };   // onboarding pills ("ru"/"uz"/"en")
                ApplyLangPills();
                Localizer.SetLanguage(t);
                ApplyTitle();
                _ = LoadAnnouncementsAsync();   // notifications follow the chosen language
                // Saves the choice for the player, in addition to the immediate Localizer switch.
                App.CustomerSettings.SaveLanguage(t);   // persist per-player
            }
        }

        /// <summary>
        /// Adds hover handlers to every nav button and to the logout button; false means events
        /// already marked handled do not reach them.
        /// </summary>
        void AttachNavHover()
        {
            foreach (var nav in EnumerateNavButtons())
            {
                nav.AddHandler(PointerEnteredEvent, new PointerEventHandler(OnNavEnter), false);
                nav.AddHandler(PointerExitedEvent,  new PointerEventHandler(OnNavExit),  false);
            }
            if (LogoutBtn != null)
            {
                LogoutBtn.AddHandler(PointerEnteredEvent, new PointerEventHandler(OnNavEnter), false);
                LogoutBtn.AddHandler(PointerExitedEvent,  new PointerEventHandler(OnNavExit),  false);
            }
        }

        // Nav hover: a faint fill; inactive items also lift their icon to white.
        static readonly SolidColorBrush NavHoverBg = new(Color.FromArgb(0x24, 0xFF, 0xFF, 0xFF));
        static readonly SolidColorBrush NavClearBg = new(Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF)); // transparent — no chip
        /// <summary>
        /// Hover lifts inactive nav icons to this color.
        /// </summary>
        static readonly Windows.UI.Color HoverColor = Windows.UI.Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF);

        void OnNavEnter(object sender, PointerRoutedEventArgs e)
        {
            if (sender is not Border nav) return;
            nav.Background = NavHoverBg;
            // The active item keeps its active color on hover; only the background changes.
            if ((nav.Tag as string) != _screen) SetNavIconStroke(nav, HoverColor);
        }

        void OnNavExit(object sender, PointerRoutedEventArgs e)
        {
            if (sender is not Border nav) return;
            nav.Background = NavClearBg;
            // Inactive items drop back to InactiveColor; the comparison uses _screen, which
            // SelectScreen has already updated on navigation.
            if ((nav.Tag as string) != _screen) SetNavIconStroke(nav, InactiveColor);
        }

        /// <summary>
        /// Like RecolorNav, but it skips the bar rectangle entirely and so never changes its
        /// visibility.
        /// </summary>
        static void SetNavIconStroke(Border nav, Windows.UI.Color color)
        {
            var brush = new SolidColorBrush(color);
            foreach (var d in Descendants(nav))
            {
                if (d is Microsoft.UI.Xaml.Shapes.Rectangle r && (r.Tag as string) == "bar") continue;
                if (d is Microsoft.UI.Xaml.Shapes.Shape s)
                {
                    if ((s.Tag as string) == "f") s.Fill = brush; else s.Stroke = brush;
                }
            }
        }

        /// <summary>
        /// Depth-first, parent before its children, recursing through VisualTreeHelper; an element
        /// with no visual children yields nothing.
        /// </summary>
        static IEnumerable<DependencyObject> Descendants(DependencyObject root)
        {
            var n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var c = VisualTreeHelper.GetChild(root, i);
                yield return c;
                foreach (var f in Descendants(c)) yield return f;
            }
        }

        /// <summary>
        /// Exactly one pill is active for index 0, 1 or 2.
        /// </summary>
        void ApplyLangPills()
        {
            SetPill(LangRu, _lang == 0);
            SetPill(LangUz, _lang == 1);
            SetPill(LangEn, _lang == 2);
        }

        /// <summary>
        /// The active pill gets a diagonal gradient and dark text; inactive pills get a transparent
        /// background and translucent white text.
        /// </summary>
        static void SetPill(Button pill, bool active)
        {
            if (active)
            {
                pill.Background = new Microsoft.UI.Xaml.Media.LinearGradientBrush
                {
                    StartPoint = new Windows.Foundation.Point(0, 0),
                    EndPoint   = new Windows.Foundation.Point(1, 1),
                    GradientStops =
                    {
                        new Microsoft.UI.Xaml.Media.GradientStop { Color = Windows.UI.Color.FromArgb(255, 255, 59, 59), Offset = 0 },
                        new Microsoft.UI.Xaml.Media.GradientStop { Color = Windows.UI.Color.FromArgb(255, 204, 31, 31), Offset = 1 },
                    },
                };
                pill.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 10, 10, 12));
            }
            else
            {
                pill.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
                pill.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(140, 255, 255, 255));
            }
        }

        void ApplyTitle()
        {
            // Screens without a Titles entry leave the header text as it was.
            if (!Titles.TryGetValue(_screen, out var t)) return;
            PageTitle.Text    = t.title[_lang];
            if (_screen == "profile")
            {
                // The profile subtitle is formatted from ProfileSubtitle with the name and level;
                // with no loaded profile it shows level 1.
                int level = App.CustomerProfileStore.Current?.Level ?? 1;
                PageSubtitle.Text = string.Format(ProfileSubtitle[_lang], DisplayName(), level);
            }
            else
            {
                // Subtitles carry a baked-in placeholder name. Personalise with
                // the logged-in customer so the kiosk shows THIS customer everywhere.
                PageSubtitle.Text = t.subtitle[_lang].Replace("Alex", DisplayName());
            }
        }
        /// <summary>
        /// Format strings by language index: {0} is the display name and {1} the level.
        /// </summary>
        static readonly string[] ProfileSubtitle = { "{0} · Уровень {1}", "{0} · {1}-daraja", "{0} · Level {1}" };
    }
}
