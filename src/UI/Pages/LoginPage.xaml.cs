/*
 * Runs the lock-screen sign-in page. The sign-in, register and set-password-by-code forms copy
 * their fields into a LoginViewModel, await it, and on success raise LoginSucceeded and call
 * App.ShowShell. The constructor starts a one-second clock. Loaded attaches the language, theme
 * and station handlers and starts a cancellable QR loop; Unloaded detaches them, cancels the loop
 * and stops the clock. Before each rotation the loop waits for whatever delay the previous
 * RefreshLoginQrAsync call returned. The username box also accepts UZ phones, reformatting them as
 * typed and normalizing them to '+998…' digits on submit.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;
using mimeNo.Core.Services;
using mimeNo.UI.ViewModels;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using WinRT.Interop;
using Windows.Storage.Streams;

namespace mimeNo.UI.Pages
{
    public sealed partial class LoginPage : Page
    {
        /// <summary>
        /// Each submit handler copies its control values in here, then reads back the error or info
        /// strings afterwards. It is created with the page and never replaced.
        /// </summary>
        public LoginViewModel ViewModel { get; } = new LoginViewModel();

        /// <summary>
        /// These brushes are static, so every field and every page instance shares one instance of
        /// each. OnFieldFocus and OnFieldBlur swap a field's border between the focus pair and the
        /// default pair.
        /// </summary>
        private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush FocusBorderBrush =
            new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(0xCC, 0xFF, 0x3B, 0x3B)); // Red (BrandRed)
        private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush DefaultBorderBrush =
            new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(0x2E, 0xFF, 0xFF, 0xFF));
        private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush FocusBackground =
            new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF));
        private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush DefaultBackground =
            new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(0x16, 0xFF, 0xFF, 0xFF));

        /// <summary>
        /// Records which of the two sign-in password controls is visible. ExecuteLoginAsync reads
        /// the password from the control this flag selects.
        /// </summary>
        private bool _isPasswordVisible;
        /// <summary>
        /// Same role as _isPasswordVisible, for the register form; ExecuteRegisterAsync reads the
        /// password from the control this flag selects.
        /// </summary>
        private bool _isRegPasswordVisible;

        /// <summary>
        /// Owned by StartLoginQr and StopLoginQr. Each start cancels and disposes the previous
        /// source before creating a new one, so an older loop is told to stop before a new one
        /// begins.
        /// </summary>
        private CancellationTokenSource _loginQrCts;
        /// <summary>
        /// UTC moment at which the QR on screen stops being usable. ShowQrRefreshFailure compares
        /// against it to decide whether the old image may stay visible. Each restart resets it to
        /// DateTime's default.
        /// </summary>
        private DateTime _loginQrExpiresAtUtc;
        /// <summary>
        /// True while LoginQrImage shows a QR produced by RefreshLoginQrAsync. While it is set,
        /// ShowQrWorking leaves that image in place instead of switching to the spinner.
        /// </summary>
        private bool _hasLoginQr;

        /// <summary>
        /// Created in StartClock from the constructor; OnPageUnloaded stops it and clears it.
        /// </summary>
        private DispatcherTimer _clockTimer;

        /// <summary>
        /// The last localization key passed to SetQrStatus, kept so ApplyLanguage can redraw the QR
        /// status line in a newly chosen language.
        /// </summary>
        private string _loginQrStatusKey = "login.qrPreparing";

        /// <summary>
        /// Raised on each success path (password login, set-password, registration) just before
        /// App.ShowShell is called.
        /// </summary>
        public event Action LoginSucceeded;

        public LoginPage()
        {
            // The watchdog is armed before the XAML is built and disarmed at the top of
            // OnPageLoaded, so it brackets the span from construction to first load.
            RenderWatchdog.Arm("login", 10000);
            InitializeComponent();
            // Fills the PC label once at construction; OnPageLoaded, ApplyLanguage and station
            // changes fill it again later.
            ApplyPcLabel();
            // The clock starts here rather than in OnPageLoaded, so it ticks from construction on.
            StartClock();

            // Every event subscription and the QR loop live between these two handlers. Loaded
            // re-attaches them each time the page is shown, and Unloaded tears them down.
            Loaded += OnPageLoaded;
            Unloaded += OnPageUnloaded;
        }

        // ─── Login QR — rotate nonce and render the agent QR while this page is visible ─
        private void OnPageLoaded(object sender, RoutedEventArgs e)
        {
            RenderWatchdog.Disarm();
            RunEntranceAnimation();
            // Resets the busy state, so a page that is shown again never starts with the sign-in
            // spinner running or the submit guard set.
            SetLoginBusy(false);

            // Removing before adding keeps exactly one subscription even when Loaded fires more
            // than once for this page instance; removing a handler that isn't attached does
            // nothing.
            Localizer.Changed -= OnLangChanged;
            Localizer.Changed += OnLangChanged;
            ApplyLanguage();
            ApplyUiLangPills();

            // The power buttons are hidden while a session is active.
            var dockPower = App.HasActiveSession ? Visibility.Collapsed : Visibility.Visible;
            // This visibility is read on each load from App.HasActiveSession and is not updated
            // while the page stays loaded.
            DockShutdownBtn.Visibility = dockPower;
            DockRestartBtn.Visibility = dockPower;

            App.ThemeApplier.Applied -= OnThemeApplied;
            App.ThemeApplier.Applied += OnThemeApplied;
            // The returned task is not awaited. ApplyThemeAsync catches and logs its own failures.
            ApplyThemeAsync(App.StationContext.Theme);

            // Station updates refresh the PC label and restart the QR.
            App.StationContext.Changed -= OnStationChanged;
            App.StationContext.Changed += OnStationChanged;
            ApplyPcLabel();

            // Runs after the station handler is attached, so any later station update restarts the
            // QR with fresh station data.
            StartLoginQr();

            // Focus must be set after the page is loaded and layout is complete
            DispatcherQueue.TryEnqueue(() =>
            {
                // Queued on the dispatcher so it runs after the current layout pass. The
                // foreground call and the focus call are wrapped separately, so a failure in
                // either is ignored and the other still runs.
                try
                {
                    if (App.MainWindow is { } w)
                        WinApiHelper.ForceForeground(WindowNative.GetWindowHandle(w));
                }
                catch { }

                try { UsernameBox?.Focus(FocusState.Programmatic); } catch { }
            });
        }

        /// <summary>
        /// Mirrors OnPageLoaded. Detaching the three handlers stops events from reaching a page
        /// that is no longer shown, and StopLoginQr cancels the loop so it stops rotating nonces.
        /// </summary>
        private void OnPageUnloaded(object sender, RoutedEventArgs e)
        {
            App.ThemeApplier.Applied -= OnThemeApplied;
            Localizer.Changed -= OnLangChanged;
            App.StationContext.Changed -= OnStationChanged;
            StopLoginQr();
            // The timer is stopped and dropped so its Tick closure no longer updates this page.
            if (_clockTimer != null)
            {
                _clockTimer.Stop();
                _clockTimer = null;
            }
        }

        private void OnStationChanged(AgentStationDto station)
        {
            // The station event is marshalled onto the page's dispatcher before any control is
            // touched. The QR restart then re-reads station data on its first pass.
            DispatcherQueue.TryEnqueue(() =>
            {
                ApplyPcLabel();
                // Any station update may change IBronLocationId — restart the QR.
                StartLoginQr();
            });
        }

        private void ApplyPcLabel()
        {
            // Falls back to the localized generic PC name when the station label is blank. The
            // waiting subtitle is re-localized on every call.
            var pcLabel = App.StationContext.PcLabel;
            PcLabel.Text = string.IsNullOrWhiteSpace(pcLabel) ? Localizer.L("common.pc") : pcLabel;
            PcStatusSub.Text = Localizer.L("login.dockWaiting");
        }

        // ─── Lock-screen power buttons (hidden during an active session) ────

        private void OnDockPowerClick(object sender, RoutedEventArgs e) =>
            App.RequestDockPower("shutdown", XamlRoot);

        /// <summary>
        /// Same path as the shutdown button, with "restart" as the action name passed along with
        /// this page's XamlRoot.
        /// </summary>
        private void OnDockRestartClick(object sender, RoutedEventArgs e) =>
            App.RequestDockPower("restart", XamlRoot);

        // Staff/operator panel, reachable from the lock screen too.
        private void OnDockOperatorClick(object sender, RoutedEventArgs e) =>
            App.RequestOperatorPanel();

        /// <summary>
        /// A thin wrapper so the modal and status code can write colors as hex strings.
        /// </summary>
        private static Windows.UI.Color Hex(string hex) => ColorUtil.Hex(hex);

        /// <summary>
        /// A choice modal: dark card with rounded corners.
        /// </summary>
        private ContentDialog NewModalDialog()
        {
            // The dialog is bound to this page's XamlRoot, which a WinUI ContentDialog needs
            // before it can be shown. The caller fills in its content.
            return new ContentDialog
            {
                XamlRoot = XamlRoot,
                RequestedTheme = ElementTheme.Dark,
                Background = new SolidColorBrush(Hex("#14171B")),
                CornerRadius = new CornerRadius(22),
            };
        }

        /// <summary>
        /// Filled accent button for the committed choice. BuildModalCard sets its horizontal
        /// alignment, so its width comes from the card layout.
        /// </summary>
        private Button ModalPrimary(string text) => new Button
        {
            Content = text,
            Height = 48,
            CornerRadius = new CornerRadius(13),
            Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["BrandRedGradient"],
            Foreground = new SolidColorBrush(Hex("#0A0A0C")),
            BorderThickness = new Thickness(0),
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            FontSize = 15,
        };

        /// <summary>
        /// Outlined, translucent counterpart to ModalPrimary. It has the same height and corner
        /// radius, so the two line up in one row.
        /// </summary>
        private Button ModalGhost(string text) => new Button
        {
            Content = text,
            Height = 48,
            CornerRadius = new CornerRadius(13),
            Background = new SolidColorBrush(Hex("#0FFFFFFF")),
            BorderBrush = new SolidColorBrush(Hex("#1FFFFFFF")),
            BorderThickness = new Thickness(1),
            Foreground = new SolidColorBrush(Hex("#D8FFFFFF")),
            FontSize = 15,
        };

        /// <summary>
        /// Composes a choice-modal card: an optional semantic bubble + title, an optional
        /// description, arbitrary body elements, and buttons laid out edge-to-edge on one
        /// row for two, or stretched full width for one.
        /// </summary>
        private FrameworkElement BuildModalCard(string glyph, Windows.UI.Color accent,
            string title, UIElement[] bodyItems, Button[] buttons, string desc = null)
        {
            // The card has a fixed 392-pixel width. Every child below, including the button row,
            // lays out inside it with 18 pixels between children.
            var card = new StackPanel { Width = 392, Spacing = 18 };

            // The title sits beside icon bubble whenever a glyph is supplied. The bubble
            // carries the semantic accent, so the title stays plain white.
            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 14,
            };

            // With no glyph, the header holds only the title. Otherwise the bubble tints its
            // background with the accent at alpha 34 of 255 and draws the glyph in the full
            // accent.
            if (!string.IsNullOrWhiteSpace(glyph))
            {
                header.Children.Add(new Border
                {
                    Width = 44,
                    Height = 44,
                    CornerRadius = new CornerRadius(13),
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = new SolidColorBrush(Windows.UI.Color.FromArgb(34, accent.R, accent.G, accent.B)),
                    Child = new FontIcon
                    {
                        Glyph = glyph,
                        FontSize = 20,
                        Foreground = new SolidColorBrush(accent),
                    },
                });
            }

            header.Children.Add(new TextBlock
            {
                Text = title,
                FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)Application.Current.Resources["HeadingFont"],
                FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                FontSize = 20,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Hex("#FFFFFF")),
            });
            card.Children.Add(header);

            // Optional supporting line beneath the title.
            if (desc != null)
            {
                // Only a null desc skips this line. An empty string still adds an empty TextBlock,
                // and its spacing, to the card.
                card.Children.Add(new TextBlock
                {
                    Text = desc,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 14,
                    Foreground = new SolidColorBrush(Hex("#88FFFFFF")),
                });
            }

            // Body items are added in array order, between the header block and the buttons.
            foreach (var item in bodyItems) card.Children.Add(item);

            // Exactly one button is stretched across the full card width. Any other count,
            // including zero, goes to the grid, where each button takes the column at its own
            // index.
            if (buttons.Length == 1)
            {
                buttons[0].HorizontalAlignment = HorizontalAlignment.Stretch;
                card.Children.Add(buttons[0]);
            }
            else
            {
                // Two committed actions sit edge-to-edge on one row, not stacked.
                var row = new Grid { ColumnSpacing = 12 };
                // Two equal star columns split the row evenly, so two buttons get the same width
                // whatever their labels.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                for (int i = 0; i < buttons.Length; i++)
                {
                    buttons[i].HorizontalAlignment = HorizontalAlignment.Stretch;
                    Grid.SetColumn(buttons[i], i);
                    row.Children.Add(buttons[i]);
                }
                card.Children.Add(row);
            }

            return card;
        }

        /// <summary>Decodes a PNG byte[] into a BitmapImage for WinUI Image.Source.</summary>
        private static async Task<BitmapImage> PngToBitmapAsync(byte[] png)
        {
            // The PNG bytes are copied into an in-memory stream because BitmapImage.SetSourceAsync
            // takes a random-access stream, not a byte array.
            var ms = new InMemoryRandomAccessStream();
            using (var writer = new DataWriter(ms.GetOutputStreamAt(0)))
            {
                writer.WriteBytes(png);
                // StoreAsync commits the buffered bytes to the stream before the writer is
                // disposed at the end of the using block.
                await writer.StoreAsync();
            }
            // Rewinds to the first byte so the decoder reads the whole image.
            ms.Seek(0);

            var bmp = new BitmapImage();
            await bmp.SetSourceAsync(ms);
            return bmp;
        }

        // ─── Login QR rotation support ────────────────────────────────────

        private void StartLoginQr()
        {
            // Cancels any running loop first, then clears the QR flag, expiry and image, so a
            // previous loop's state is not shown as current.
            StopLoginQr();

            _hasLoginQr = false;
            _loginQrExpiresAtUtc = default;
            LoginQrImage.Source = null;
            LoginQrCard.Visibility = Visibility.Visible;
            // With _hasLoginQr just cleared, this shows the placeholder and spinner in the
            // preparing state.
            ShowQrWorking("login.qrPreparing");

            _loginQrCts = new CancellationTokenSource();
            // Fire-and-forget: the loop's own catch blocks handle failures and cancellation. The
            // token captured here ties the loop to this source alone.
            _ = RunLoginQrLoopAsync(_loginQrCts.Token);
        }

        private void StopLoginQr()
        {
            // The field is cleared before cancelling. A later StartLoginQr or repeated StopLoginQr
            // then sees null and does not cancel or dispose the same source twice.
            var cts = _loginQrCts;
            _loginQrCts = null;
            if (cts == null) return;
            cts.Cancel();
            cts.Dispose();
        }

        private async Task RunLoginQrLoopAsync(CancellationToken cancellationToken)
        {
            // Zero on the first pass, so the QR is requested at once. After that, each wait is
            // whatever the previous refresh returned.
            var delay = TimeSpan.Zero;

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    if (delay > TimeSpan.Zero)
                        await Task.Delay(delay, cancellationToken);

                    // RefreshLoginQrAsync returns the next wait: 5 s while the station is not
                    // ready, 30 s when it is not linked, 8 s after a failed rotation, or 10 to 45
                    // s after success.
                    delay = await RefreshLoginQrAsync(cancellationToken);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // Only cancellation of this loop's own token ends the loop. The filter sends
                    // an OperationCanceledException raised for any other reason to the generic
                    // handler below, which retries.
                    break;
                }
                catch (Exception ex)
                {
                    // Any other failure is logged and reflected in the status through
                    // ShowQrRefreshFailure. The loop then retries after 8 seconds instead of
                    // ending.
                    AgentLogger.Warn("Login QR loop failed: " + ex.Message);
                    ShowQrRefreshFailure();
                    delay = TimeSpan.FromSeconds(8);
                }
            }
        }

        private async Task<TimeSpan> RefreshLoginQrAsync(CancellationToken cancellationToken)
        {
            // Station and station id are read fresh on each pass, so the next pass picks up new
            // values even without a restart.
            var station = App.StationContext.Current;
            string locationId = station?.IBronLocationId;
            string stationId = App.AgentAuth.StationId;

            // Without a station or a station id, the QR cannot be built yet. The card keeps
            // showing 'preparing' and polls again in 5 seconds.
            if (station == null || string.IsNullOrWhiteSpace(stationId))
            {
                ShowQrWorking("login.qrPreparing");
                return TimeSpan.FromSeconds(5);
            }

            // A station without a location id is shown as unavailable (not linked) and checked
            // again every 30 seconds.
            if (string.IsNullOrWhiteSpace(locationId))
            {
                ShowQrUnavailable("login.qrNotLinked");
                return TimeSpan.FromSeconds(30);
            }

            var (status, nonce) = await App.AgentApi.RotateQrNonceAsync(cancellationToken);
            // Checked after each await, so a loop cancelled while a call was in flight does not
            // write to the UI of a stopped or restarted QR.
            cancellationToken.ThrowIfCancellationRequested();
            // A non-success status, a missing result or a blank nonce each count as a failed
            // rotation.
            if (status != QrRotateStatus.Success || nonce == null || string.IsNullOrWhiteSpace(nonce.Nonce))
            {
                ShowQrRefreshFailure();
                return TimeSpan.FromSeconds(8); // transient — keeps the current QR, retries soon
            }

            // The QR encodes the location id, the station id and the fresh nonce. The payload is
            // rendered to PNG, then decoded into a bitmap for the Image.
            var payload = LoginQrPayload.Build(locationId, stationId, nonce.Nonce);

            var bmp = await PngToBitmapAsync(QrRotator.GenerateQrPng(payload));
            cancellationToken.ThrowIfCancellationRequested();

            // Success switches the card to its ready state: the image is shown, the placeholder
            // and unavailable icon are hidden, and the spinner stops.
            LoginQrImage.Source = bmp;
            LoginQrImage.Visibility = Visibility.Visible;
            LoginQrPlaceholder.Visibility = Visibility.Collapsed;
            LoginQrProgress.IsActive = false;
            LoginQrUnavailableIcon.Visibility = Visibility.Collapsed;
            LoginQrStatusDot.Fill = new SolidColorBrush(Hex("#34D399"));
            SetQrStatus("login.qrReady");

            _hasLoginQr = true;
            // A non-positive TTL falls back to 60 seconds.
            int ttl = nonce.TtlSeconds > 0 ? nonce.TtlSeconds : 60;
            _loginQrExpiresAtUtc = DateTime.UtcNow.AddSeconds(ttl);
            // Rotates 15 seconds before expiry, held between 10 and 45 seconds. Worked values: TTL
            // 60 gives 45; TTL 20 gives 5, raised to 10; TTL 120 gives 105, capped at 45.
            int refreshSeconds = Math.Clamp(ttl - 15, 10, 45);
            AgentLogger.Debug($"Login QR ready — rotate in {refreshSeconds}s (ttl={ttl}s).");
            return TimeSpan.FromSeconds(refreshSeconds);
        }

        private void ShowQrWorking(string statusKey)
        {
            // An existing QR stays on screen while work is in progress, and only when there is
            // none does the placeholder with spinner replace it. The status dot and text change in
            // both cases.
            if (!_hasLoginQr)
            {
                LoginQrImage.Visibility = Visibility.Collapsed;
                LoginQrPlaceholder.Visibility = Visibility.Visible;
                LoginQrProgress.IsActive = true;
                LoginQrProgress.Visibility = Visibility.Visible;
                LoginQrUnavailableIcon.Visibility = Visibility.Collapsed;
            }
            LoginQrStatusDot.Fill = new SolidColorBrush(Hex("#FFC24B"));
            SetQrStatus(statusKey);
        }

        private void ShowQrUnavailable(string statusKey)
        {
            // Clears both the image and _hasLoginQr. The next ShowQrWorking then shows the spinner
            // again, and a later failure cannot fall back to an old image.
            _hasLoginQr = false;
            LoginQrImage.Source = null;
            LoginQrImage.Visibility = Visibility.Collapsed;
            LoginQrPlaceholder.Visibility = Visibility.Visible;
            LoginQrProgress.IsActive = false;
            LoginQrProgress.Visibility = Visibility.Collapsed;
            LoginQrUnavailableIcon.Visibility = Visibility.Visible;
            LoginQrStatusDot.Fill = new SolidColorBrush(Hex("#FF6B6B"));
            SetQrStatus(statusKey);
        }

        private void ShowQrRefreshFailure()
        {
            // After a failed rotation, the old QR may stay visible only while it exists and has
            // not expired. Otherwise the card drops to unavailable with a retrying message.
            if (!_hasLoginQr || DateTime.UtcNow >= _loginQrExpiresAtUtc)
            {
                ShowQrUnavailable("login.qrRetrying");
                return;
            }

            // Keeps the current image and changes only the status dot and text.
            LoginQrStatusDot.Fill = new SolidColorBrush(Hex("#FFC24B"));
            SetQrStatus("login.qrRefreshFailed");
        }

        private void SetQrStatus(string statusKey)
        {
            // The key is stored before rendering, so ApplyLanguage can re-localize it later.
            _loginQrStatusKey = statusKey;
            LoginQrStatusText.Text = Localizer.L(statusKey);
        }

        private void OnLangChanged()
        {
            // Language changes are marshalled to the dispatcher before any control is touched.
            DispatcherQueue.TryEnqueue(() =>
            {
                ApplyLanguage();
                ApplyUiLangPills();
            });
        }

        private void OnUiLangClick(object sender, RoutedEventArgs e)
        {
            // Each pill's Tag holds its language code. A click from a non-Button, or from a pill
            // without a string Tag, is ignored.
            if (sender is Button pill && pill.Tag is string code)
                Localizer.SetLanguage(code);
        }

        /// <summary>Highlights the active UI-language pill (RU / UZ / EN).</summary>
        private void ApplyUiLangPills()
        {
            // Compares exact upper-case codes, so any language other than RU, UZ or EN leaves all
            // three pills inactive.
            var lang = Localizer.Language;
            SetUiLangPill(UiLangRu, lang == "RU");
            SetUiLangPill(UiLangUz, lang == "UZ");
            SetUiLangPill(UiLangEn, lang == "EN");
        }

        private static void SetUiLangPill(Button pill, bool active)
        {
            // Inactive pills get a fully transparent background, so only the active pill shows the
            // tint.
            pill.Background = active
                ? (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["BrandRedTintBrush"]
                : new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0));
            pill.Foreground = active
                ? (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["BrandRedBrightBrush"]
                : (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextSecondaryBrush"];
        }

        /// <summary>
        /// Re-reads every localized string on the page. It runs on each load and after each
        /// language change.
        /// </summary>
        private void ApplyLanguage()
        {
            HeroTitle.Text = Localizer.L("login.heroTitle1");
            HeroAccent.Text = Localizer.L("login.heroTitle2");
            SubtitleText.Text = Localizer.L("login.subtitle");
            DockStatusText.Text = Localizer.L("login.dockWaiting");
            // ApplyPcLabel also localizes the fallback PC name and the dock subtitle.
            ApplyPcLabel();

            TabSignIn.Content = Localizer.L("login.tabSignIn");
            TabRegister.Content = Localizer.L("login.tabRegister");
            LoginBtnText.Text = Localizer.L("login.signInBtn");
            RegisterBtnText.Text = Localizer.L("reg.createBtn");

            // ── Sign-in ──
            SignInLoginLabel.Text = Localizer.L("login.loginLabel");
            SignInPwdLabel.Text = Localizer.L("login.passwordLabel");
            UsernameBox.PlaceholderText = Localizer.L("login.loginPlaceholder");
            PasswordInput.PlaceholderText = Localizer.L("login.passwordPlaceholder");
            PasswordVisibleBox.PlaceholderText = Localizer.L("login.passwordPlaceholder");

            // ── Register ──
            RegPhoneLabel.Text = Localizer.L("reg.phoneLabel");
            RegNameLabel.Text = Localizer.L("reg.nameLabel");
            RegLoginLabel.Text = Localizer.L("reg.loginLabel");
            RegPwdLabel.Text = Localizer.L("reg.passwordLabel");
            NameBox.PlaceholderText = Localizer.L("reg.namePlaceholder");
            RegUsernameBox.PlaceholderText = Localizer.L("reg.loginPlaceholder");
            RegPasswordInput.PlaceholderText = Localizer.L("reg.passwordPlaceholder");
            RegPasswordVisibleBox.PlaceholderText = Localizer.L("reg.passwordPlaceholder");

            // ── QR status ──
            LoginQrStatusText.Text = Localizer.L(_loginQrStatusKey);
        }

        private void OnThemeApplied(ThemeDto theme)
        {
            // Theme events are marshalled to the dispatcher, and the task ApplyThemeAsync returns
            // is not awaited.
            DispatcherQueue.TryEnqueue(() => ApplyThemeAsync(theme));
        }

        private async Task ApplyThemeAsync(ThemeDto theme)
        {
            // A null theme leaves the page as it is.
            if (theme == null) return;
            try
            {
                // Blank text fields keep what the page already shows instead of clearing it.
                if (!string.IsNullOrWhiteSpace(theme.DisplayName))
                    ClubNameText.Text = theme.DisplayName;
                if (!string.IsNullOrWhiteSpace(theme.Tagline))
                    TaglineText.Text = theme.Tagline;

                // A logo that loads as null leaves the default icon border visible. A loaded logo
                // replaces that border.
                var logo = await RemoteImageCache.LoadAsync(theme.LogoUrl, 0);
                if (logo != null)
                {
                    LogoImage.Source = logo;
                    LogoImage.Visibility = Visibility.Visible;
                    LogoIconBorder.Visibility = Visibility.Collapsed;
                }

                // A loaded wallpaper is shown at 0.30 opacity; a null result leaves the current
                // wallpaper untouched.
                var wp = await RemoteImageCache.LoadAsync(theme.WallpaperUrl, 0);
                if (wp != null)
                {
                    WallpaperImage.Source = wp;
                    WallpaperImage.Opacity = 0.30;
                }
            }
            catch (Exception ex)
            {
                // Any failure while theming is logged and otherwise ignored, so the page stays
                // usable with whatever was applied before the failure.
                AgentLogger.Warn("LoginPage ApplyTheme failed: " + ex.Message);
            }
        }

        private void StartClock()
        {
            // Draws the time once immediately, so the clock is not blank during the first second,
            // then redraws it every second.
            UpdateClock();
            _clockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _clockTimer.Tick += (_, _) => UpdateClock();
            _clockTimer.Start();
        }

        private void UpdateClock()
        {
            // Local time, shown as 24-hour hours:minutes:seconds and as day.month.four-digit-year.
            var now = DateTime.Now;
            ClockText.Text = now.ToString("HH:mm:ss");
            DateText.Text = now.ToString("dd.MM.yyyy");
        }

        // ─── Field focus feedback ─────────────────────────────────────────

        private void OnFieldFocus(object sender, RoutedEventArgs e)
        {
            // Each field names its border through its Tag. An unknown or missing Tag makes this
            // handler a no-op.
            var border = FindFieldBorder(sender as FrameworkElement);
            if (border == null) return;
            border.BorderBrush = FocusBorderBrush;
            border.Background = FocusBackground;
        }

        private void OnFieldBlur(object sender, RoutedEventArgs e)
        {
            var border = FindFieldBorder(sender as FrameworkElement);
            if (border == null) return;
            border.BorderBrush = DefaultBorderBrush;
            border.Background = DefaultBackground;
        }

        /// <summary>
        /// Maps a Tag string to the named border element. Any other string, a non-string Tag or a
        /// null element gives null.
        /// </summary>
        private Border FindFieldBorder(FrameworkElement element)
        {
            var tag = element?.Tag as string;
            if (tag == null) return null;
            return tag switch
            {
                "UsernameFieldBorder" => UsernameFieldBorder,
                "PasswordFieldBorder" => PasswordFieldBorder,
                "PhoneFieldBorder" => PhoneFieldBorder,
                "NameFieldBorder" => NameFieldBorder,
                "RegUsernameFieldBorder" => RegUsernameFieldBorder,
                "RegPasswordFieldBorder" => RegPasswordFieldBorder,
                _ => null
            };
        }

        // ─── Password eye toggle ──────────────────────────────────────────

        private void OnEyeToggle(object sender, RoutedEventArgs e)
        {
            // The text is copied across on every toggle, so the visible control always holds the
            // current password. ExecuteLoginAsync reads whichever one is showing.
            _isPasswordVisible = !_isPasswordVisible;
            if (_isPasswordVisible)
            {
                PasswordVisibleBox.Text = PasswordInput.Password;
                PasswordVisibleBox.Visibility = Visibility.Visible;
                PasswordInput.Visibility = Visibility.Collapsed;
                EyeIcon.Glyph = "\uE890"; // ViewHide icon
            }
            else
            {
                PasswordInput.Password = PasswordVisibleBox.Text;
                PasswordInput.Visibility = Visibility.Visible;
                PasswordVisibleBox.Visibility = Visibility.Collapsed;
                EyeIcon.Glyph = "\uED1A"; // RedEye icon
            }
        }

        // ─── Username/phone field behaviour ───────────────────────────────
        // The username field handles both logins and UZ phones. A valid UZ phone is
        // reformatted as the operator types, and the field swaps its user glyph for a
        // phone glyph (the two glyphs stack in the same spot, cross-faded).
        // This lets the same field be used to sign in with phone + password.

        // True once the username looks like an entered UZ phone (drives the icon swap).
        private bool _usernameLooksLikePhone;
        // Guards our own Text writes against re-entering the change handler.
        private bool _suppressUsernameFormat;
        private bool _suppressPhoneFormat;                 // guards Register phone formatting
        private bool _phoneOptOut;                         // operator explicitly chose "log in plainly"
        /// <summary>
        /// Read by UndoPhoneDecoration, which strips a leading '+' along with the spaces only when
        /// this flag is set.
        /// </summary>
        private bool _autoPlus;                            // '+' was auto-added as a prefix hint

        /// <summary>
        /// True when the trimmed input starts like a UZ phone: an explicit '+' prefix,
        /// or a 998… digit run (with or without spaces).
        /// A typed plain login (letters/digits/dots/@/_) fails both tests and stays a login.
        /// </summary>
        private static bool LooksLikePhone(string raw)
        {
            // After an optional leading '+', only digits and spaces may follow. A leading '+'
            // alone is enough ('+', '+1 2'). Without it the digits must start with 998, so '99890'
            // is a phone but '99' and '90 123' are not.
            var t = raw.Trim();
            if (t.Length == 0) return false;
            int start = t[0] == '+' ? 1 : 0;
            for (int i = start; i < t.Length; i++)
                if (!char.IsDigit(t[i]) && t[i] != ' ') return false;
            if (start == 1) return true;                   // "+…"
            return Digits(t).StartsWith("998", StringComparison.Ordinal);
        }

        /// <summary>Keeps only the ASCII digits of a string (drops spaces and '+').</summary>
        private static string Digits(string s) =>
            new string(s.Where(char.IsDigit).ToArray());

        /// <summary>
        /// While the field holds a phone, reformat it as the operator types (keeping the
        /// caret in a sensible spot) and swap the leading glyph to a phone icon. Once the
        /// input no longer looks like a phone, snap back to the user glyph.
        /// </summary>
        private void OnUsernameTextChanged(object sender, TextChangedEventArgs e)
        {
            // Set around this handler's own Text writes below, so the TextChanged those writes
            // trigger returns immediately instead of reformatting again.
            if (_suppressUsernameFormat) return;

            // Only leading whitespace is dropped; the phone checks and the formatter work on this
            // value.
            string raw = UsernameBox.Text.TrimStart();
            bool wasPhone = _usernameLooksLikePhone;

            // The operator's own "plain login" intent is sticky:
            //   - an empty field or a leading '+' clears it — phone formatting is back;
            //   - deleting the leading '+' of a recognised phone sets it.
            if (raw.Length == 0 || raw[0] == '+') _phoneOptOut = false;
            else if (wasPhone && LooksLikePhone(raw)) _phoneOptOut = true;

            // Example: typing '998' becomes '+998'. If the operator then deletes the '+', raw is
            // '998', the field was a phone and still looks like one, so _phoneOptOut is set. The
            // field then stays a plain login until it is emptied or a '+' is typed first.
            bool isNowPhone = !_phoneOptOut && LooksLikePhone(raw);
            // The icons cross-fade only when the state changes, not on every keystroke.
            if (isNowPhone != wasPhone)
            {
                _usernameLooksLikePhone = isNowPhone;
                FadeTo(isNowPhone ? UsernameIconPhone : UsernameIconUser, 1.0, 180);
                FadeTo(isNowPhone ? UsernameIconUser : UsernameIconPhone, 0.0, 180);
            }

            if (!isNowPhone)
            {
                // A login again: strip any phone decoration we added (the '+' hint and
                // spaces) so "+998 90 123" returns to "99890123".
                if (wasPhone) UndoPhoneDecoration();
                return;
            }

            string formatted = FormatUzPhone(raw);    // Text is already trimmed above
            // Text that is already in formatted shape, such as '+998 90', is left untouched, caret
            // included.
            if (formatted == UsernameBox.Text) return;

            // Records whether the text being formatted lacked its own '+', meaning the '+' about
            // to appear comes from the formatter.
            _autoPlus = !(raw[0] == '+');
            _suppressUsernameFormat = true;
            // Example: pasting '99890' into an empty field leaves the caret at 5 with length 5.
            // The formatted '+998 90' has length 7, so the caret moves to 5 + 2 = 7, still at the
            // end.
            int rawCaret = UsernameBox.SelectionStart;
            int oldLen = UsernameBox.Text.Length;
            UsernameBox.Text = formatted;
            // Keep the caret at the same distance from the end.
            int newCaret = rawCaret + (formatted.Length - oldLen);
            // Clamped because the shifted position can fall outside the new text when characters
            // are added or removed around a caret in the middle.
            UsernameBox.SelectionStart = Math.Clamp(newCaret, 0, formatted.Length);
            _suppressUsernameFormat = false;
        }

        /// <summary>
        /// Strips the phone decorations back to the bare digit run the operator was
        /// actually typing as a login ("+998 90 123" → "99890123"). The caret is
        /// remapped so it keeps pointing at the same digit.
        /// </summary>
        private void UndoPhoneDecoration()
        {
            string text = UsernameBox.Text;
            int caret = UsernameBox.SelectionStart;
            // A leading '+' is stripped only when _autoPlus says the formatter added it; a '+' the
            // operator typed stays. The flag is cleared either way.
            bool wasAutoPlus = _autoPlus;
            _autoPlus = false;
            var sb = new StringBuilder(text.Length);
            int newCaret = caret;
            for (int i = 0; i < text.Length; i++)
            {
                // Each character removed before the caret pulls the caret one place left. Example:
                // '+998 90 123' with an auto '+' and the caret at 11 loses the '+' and two spaces,
                // giving '99890123' with the caret at 8.
                bool decoration = text[i] == ' ' ||
                    (i == 0 && wasAutoPlus && text[i] == '+');
                if (decoration)
                {
                    if (i < caret) newCaret--;
                }
                else sb.Append(text[i]);
            }
            string cleaned = sb.ToString();
            // When there is nothing to strip, neither the text nor the caret is written.
            if (cleaned == text) return;
            _suppressUsernameFormat = true;
            UsernameBox.Text = cleaned;
            UsernameBox.SelectionStart = Math.Clamp(newCaret, 0, cleaned.Length);
            _suppressUsernameFormat = false;
        }

        /// <summary>
        /// Reformats the Register-tab phone as the operator types
        /// (+998 OO NNN NN NN), keeping the caret in a sensible spot. Mirrors the
        /// phone handling on the login username field.
        /// </summary>
        private void OnPhoneTextChanged(object sender, TextChangedEventArgs e)
        {
            // Same reentry guard as the username field, with its own flag, so the two fields do
            // not suppress each other.
            if (_suppressPhoneFormat) return;

            // Unlike the username field, this has no phone test or opt-out. Letters vanish, since
            // only digits survive FormatUzPhone, while a short prefix of 998 such as '99' stays as
            // typed.
            string formatted = FormatUzPhone(PhoneBox.Text);
            if (formatted == PhoneBox.Text) return;

            _suppressPhoneFormat = true;
            int rawCaret = PhoneBox.SelectionStart;
            int oldLen = PhoneBox.Text.Length;
            PhoneBox.Text = formatted;
            // The caret keeps its distance from the end, using the same rule as the username
            // field.
            int newCaret = rawCaret + (formatted.Length - oldLen);
            PhoneBox.SelectionStart = Math.Clamp(newCaret, 0, formatted.Length);
            _suppressPhoneFormat = false;
        }

        // ─── Navigation: Username/Phone → Password → Login ────────────────

        // Whatever the operator typed into the login field may be a phone, so
        // normalize it into the same '+998XXXXXXXXX' shape as Register. Anything
        // that doesn't look like a phone is treated as a real username and
        // passed through unchanged.
        private string NormalizeLoginInput(string raw)
        {
            // Example: '+998 90 123 45 67' becomes '+998901234567'. Inputs such as 'john.doe' and
            // '90 123' do not look like phones and pass through trimmed.
            var trimmed = raw.Trim();
            if (trimmed.Length == 0) return trimmed;
            if (_phoneOptOut && trimmed[0] != '+') return trimmed;   // "log in plainly" — keep the typed login as is
            if (!LooksLikePhone(trimmed)) return trimmed;
            return NormalizePhone(trimmed);
        }

        /// <summary>
        /// Digits to normalize from a raw field value: typed fragments are
        /// completed to a full UZ number, while an explicit '+' is authoritative —
        /// "+1 …" must not silently become +9981…
        /// </summary>
        private static string PhoneDigitsForSubmit(string input)
        {
            // Example: '90 123 45 67' gives '998901234567', '+1 555' keeps '1555', and text with
            // no digits gives an empty string.
            string digits = Digits(input);
            if (digits.Length == 0) return digits;
            bool hasPlus = input.TrimStart().StartsWith('+');
            if (!hasPlus && !digits.StartsWith("998", StringComparison.Ordinal))
                digits = "998" + digits;
            return digits;
        }

        private static string NormalizePhone(string raw)
        {
            // Prefixes '+' to the submit digits; input with no digits becomes an empty string
            // rather than a lone '+'.
            var digits = PhoneDigitsForSubmit(raw);
            return digits.Length > 0 ? "+" + digits : string.Empty;
        }

        // Formats a (possibly partial) UZ phone for display in the input box.
        // Empty stays empty; digits without the country code get "998" prepended.
        // Partial input shows as much of the UZ template as is typed so far.
        private static string FormatUzPhone(string input)
        {
            // The template groups the digits after '+' as 3-2-3-2-2. Example: '901234567' gets
            // '998' prepended and becomes '+998 90 123 45 67'.
            string digits = Digits(input);
            bool hasPlus = input.TrimStart().StartsWith('+');

            // A lone '+' survives, so the operator can keep typing after it.
            if (digits.Length == 0)
                return hasPlus ? "+" : string.Empty;

            if (!hasPlus && !digits.StartsWith("998", StringComparison.Ordinal))
            {
                // A fragment that is still a prefix of 998, such as '9' or '99', is returned bare.
                // Typing the country code by hand is therefore not disrupted by an early prefix.
                if ("998".StartsWith(digits, StringComparison.Ordinal))
                    return digits;
                digits = "998" + digits;
            }

            var sb = new StringBuilder("+");
            int i = 0, n;
            // Each group appends only the digits that remain, so partial input ends mid-template.
            // Digits past the twelfth are never appended, so a thirteenth digit typed at the end
            // disappears on reformat.
            n = Math.Min(3, digits.Length - i); sb.Append(digits.Substring(i, n)); i += n;
            if (digits.Length > 3) { sb.Append(' '); n = Math.Min(2, digits.Length - i); sb.Append(digits.Substring(i, n)); i += n; }
            if (digits.Length > 5) { sb.Append(' '); n = Math.Min(3, digits.Length - i); sb.Append(digits.Substring(i, n)); i += n; }
            if (digits.Length > 8) { sb.Append(' '); n = Math.Min(2, digits.Length - i); sb.Append(digits.Substring(i, n)); i += n; }
            if (digits.Length > 10) { sb.Append(' '); n = Math.Min(2, digits.Length - i); sb.Append(digits.Substring(i, n)); i += n; }
            return sb.ToString();
        }

        /// <summary>
        /// Animates an element's opacity to <paramref name="target"/> over
        /// <paramref name="ms"/> milliseconds.
        /// </summary>
        private static void FadeTo(UIElement element, double target, int ms)
        {
            // A new storyboard is built on each call. With no From set, the animation starts from
            // the element's current opacity, so a fade interrupted part-way continues from where
            // it is.
            var sb = new Storyboard();
            var fade = new DoubleAnimation
            {
                To = target,
                Duration = TimeSpan.FromMilliseconds(ms),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(fade, element);
            Storyboard.SetTargetProperty(fade, "Opacity");
            sb.Children.Add(fade);
            sb.Begin();
        }

        private void OnUsernameKeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Enter moves focus to whichever password control is visible rather than submitting.
            if (e.Key == Windows.System.VirtualKey.Enter)
            {
                if (_isPasswordVisible)
                    PasswordVisibleBox.Focus(FocusState.Keyboard);
                else
                    PasswordInput.Focus(FocusState.Keyboard);
            }
        }

        private void OnPasswordKeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Enter submits; a submit that overlaps one already running, from Enter or the button,
            // is stopped by the _loginBusy check.
            if (e.Key == Windows.System.VirtualKey.Enter)
                _ = ExecuteLoginAsync();
        }

        private void OnLoginClick(object sender, RoutedEventArgs e) => _ = ExecuteLoginAsync();

        private async Task ExecuteLoginAsync()
        {
            // Rejects a second submit while one is in flight.
            if (_loginBusy)
                return;

            // The username is normalized (phones to '+998…') and the password is taken from the
            // visible control first. The view model therefore holds the current input even when
            // the backend check below returns early.
            ViewModel.Username = NormalizeLoginInput(UsernameBox.Text);
            ViewModel.Password = _isPasswordVisible
                ? PasswordVisibleBox.Text
                : PasswordInput.Password;

            // When the app already knows the backend is down, the error is shown without calling
            // the view model, and the busy state never turns on.
            if (App.IsBackendDown)
            {
                ShowSignInError(Localizer.L("login.serverUnavailable"));
                return;
            }

            SetLoginBusy(true);
            HideSignInError();

            bool success = false;
            try
            {
                success = await ViewModel.LoginAsync();
            }
            catch (Exception ex)
            {
                // An unexpected exception is logged and turned into the server-unavailable
                // message, which the error path below then shows.
                AgentLogger.Warn("Login failed unexpectedly: " + ex.Message);
                ViewModel.ErrorMessage = Localizer.L("login.serverUnavailable");
            }
            finally
            {
                // Runs on success, failure and exception alike, so the submit guard is always
                // released.
                SetLoginBusy(false);
            }

            if (success)
            {
                // Listeners hear about the success before the shell replaces this page.
                LoginSucceeded?.Invoke();
                App.ShowShell();
            }
            else
            {
                ShowSignInError(ViewModel.ErrorMessage);
            }
        }

        // ─── Forgot-password view ────────────────────────────────────

        private void OnShowSetPw(object sender, TappedRoutedEventArgs e)
        {
            // Hides both tab panels directly, with no animation, and clears any earlier status
            // from this view.
            SignInPanel.Visibility = Visibility.Collapsed;
            RegisterPanel.Visibility = Visibility.Collapsed;
            SetPwPanel.Visibility = Visibility.Visible;
            PwStatusText.Text = string.Empty;
        }

        private void OnBackFromSetPw(object sender, TappedRoutedEventArgs e)
        {
            // Returns to sign-in whichever tab was showing before, and the register panel stays
            // collapsed.
            SetPwPanel.Visibility = Visibility.Collapsed;
            SignInPanel.Visibility = Visibility.Visible;
        }

        private async void OnGetPwCodeClick(object sender, RoutedEventArgs e)
        {
            // The phone is normalized the same way as on the register tab, so '90 123 45 67' is
            // sent as '+998901234567'.
            ViewModel.PwPhone = NormalizePhone(PwPhoneBox.Text ?? string.Empty);
            // Disabled for the duration of the request; the finally block re-enables it even if
            // the request throws.
            PwGetCodeBtn.IsEnabled = false;
            try
            {
                await ViewModel.RequestPasswordOtpAsync();
            }
            finally
            {
                PwGetCodeBtn.IsEnabled = true;
            }
            ShowPwStatus();
        }

        private async void OnSetPwClick(object sender, RoutedEventArgs e)
        {
            ViewModel.PwPhone = NormalizePhone(PwPhoneBox.Text ?? string.Empty);
            // The code is trimmed, while the new password is taken exactly as typed.
            ViewModel.PwCode = PwCodeBox.Text?.Trim() ?? string.Empty;
            ViewModel.PwNewPassword = PwPasswordBox.Password;

            SetPwBusy(true);
            bool ok = await ViewModel.SetPasswordAndLoginAsync();
            SetPwBusy(false);

            if (ok)
            {
                LoginSucceeded?.Invoke();
                App.ShowShell();
            }
            else
            {
                ShowPwStatus();
            }
        }

        private void ShowPwStatus()
        {
            // An error wins over info, and with neither set the status line is cleared. Error and
            // info each get their own foreground color.
            if (!string.IsNullOrEmpty(ViewModel.PwError))
            {
                PwStatusText.Text = ViewModel.PwError;
                PwStatusText.Foreground = new SolidColorBrush(Hex("#FF9B9B"));
            }
            else if (!string.IsNullOrEmpty(ViewModel.PwInfo))
            {
                PwStatusText.Text = ViewModel.PwInfo;
                PwStatusText.Foreground = new SolidColorBrush(Hex("#34D399"));
            }
            else PwStatusText.Text = string.Empty;
        }

        private void SetPwBusy(bool busy)
        {
            SetPwProgress.IsActive = busy;
            SetPwProgress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            // Both buttons are locked together, so a code request and a set-password call cannot
            // overlap from this view.
            SetPwBtn.IsEnabled = !busy;
            PwGetCodeBtn.IsEnabled = !busy;
        }

        // ─── Busy/error state helpers ─────────────────────────────────────

        private bool _loginBusy;
        /// <summary>
        /// Guard flags checked at the top of ExecuteLoginAsync and ExecuteRegisterAsync and set
        /// through their Set…Busy helpers.
        /// </summary>
        private bool _registerBusy;

        private void SetLoginBusy(bool busy)
        {
            _loginBusy = busy;
            LoginProgress.IsActive = busy;
            LoginProgress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            // Leaving busy restores the sign-in caption in the current language.
            if (!busy)
                LoginBtnText.Text = Localizer.L("login.signInBtn");
        }

        private void ShowSignInError(string message)
        {
            SignInErrorText.Text = message;
            ErrorBorder.Visibility = Visibility.Visible;
            // The border is made visible first, then faded in while sliding down from 8 pixels
            // above its resting place.
            BuildFadeSlide(ErrorBorder, ErrorBorderTransform, 0, 1, -8, 0, 220).Begin();
        }

        private void HideSignInError()
        {
            // If the border is already hidden there is nothing to animate. Otherwise it stays
            // visible until the fade-out completes and is then collapsed.
            if (ErrorBorder.Visibility == Visibility.Collapsed) return;
            var sb = BuildFadeSlide(ErrorBorder, ErrorBorderTransform, 1, 0, 0, -8, 160);
            sb.Completed += (_, _) => ErrorBorder.Visibility = Visibility.Collapsed;
            sb.Begin();
        }

        // ─── Tab switching ────────────────────────────────────────────────

        private void OnTabSignIn(object sender, RoutedEventArgs e) => ShowSignInTab();
        private void OnTabRegister(object sender, RoutedEventArgs e) => ShowRegisterTab();

        /// <summary>
        /// Looks up a Style by key in the application resources; both tab methods pass the active
        /// or inactive tab style key.
        /// </summary>
        private static Style TabStyle(string key) => (Style)Application.Current.Resources[key];

        private void ShowSignInTab()
        {
            // Already on this tab means no restyle and no animation.
            if (SignInPanel.Visibility == Visibility.Visible) return;

            TabSignIn.Style = TabStyle("LoginTabActiveButtonStyle");
            TabRegister.Style = TabStyle("LoginTabButtonStyle");

            // Restores the sign-in subtitle; the register path leaves the subtitle unchanged.
            SubtitleText.Text = Localizer.L("login.subtitle");

            HideRegisterError();
            // A fromX of -30 makes the register panel leave toward +30 while sign-in enters from
            // -30. This mirrors ShowRegisterTab's +30.
            AnimatePanelSwap(RegisterPanel, RegisterPanelTransform, SignInPanel, SignInPanelTransform, -30);
        }

        private void ShowRegisterTab()
        {
            if (RegisterPanel.Visibility == Visibility.Visible) return;

            TabSignIn.Style = TabStyle("LoginTabButtonStyle");
            TabRegister.Style = TabStyle("LoginTabActiveButtonStyle");

            HideSignInError();
            AnimatePanelSwap(SignInPanel, SignInPanelTransform, RegisterPanel, RegisterPanelTransform, 30);
        }

        private void AnimatePanelSwap(
            FrameworkElement outgoing,
            Microsoft.UI.Xaml.Media.CompositeTransform outTransform,
            FrameworkElement incoming,
            Microsoft.UI.Xaml.Media.CompositeTransform inTransform,
            double fromX)
        {
            // The outgoing panel fades and slides to -fromX over 180 ms. Only when that finishes
            // is it collapsed and the incoming panel shown and animated in from fromX over 260 ms,
            // so the two panels are never both laid out at once.
            var outSb = BuildFadeSlideX(outgoing, outTransform, 1, 0, 0, -fromX, 180);
            outSb.Completed += (_, _) =>
            {
                outgoing.Visibility = Visibility.Collapsed;
                incoming.Visibility = Visibility.Visible;
                BuildFadeSlideX(incoming, inTransform, 0, 1, fromX, 0, 260).Begin();
            };
            outSb.Begin();
        }

        // ─── Eye toggle (Register password) ──────────────────────────────

        private void OnRegEyeToggle(object sender, RoutedEventArgs e)
        {
            // Same copy-across scheme as the sign-in eye toggle, for the register password;
            // ExecuteRegisterAsync reads whichever control is visible.
            _isRegPasswordVisible = !_isRegPasswordVisible;
            if (_isRegPasswordVisible)
            {
                RegPasswordVisibleBox.Text = RegPasswordInput.Password;
                RegPasswordVisibleBox.Visibility = Visibility.Visible;
                RegPasswordInput.Visibility = Visibility.Collapsed;
                RegEyeIcon.Glyph = "\uE890"; // ViewHide
            }
            else
            {
                RegPasswordInput.Password = RegPasswordVisibleBox.Text;
                RegPasswordInput.Visibility = Visibility.Visible;
                RegPasswordVisibleBox.Visibility = Visibility.Collapsed;
                RegEyeIcon.Glyph = "\uED1A"; // RedEye
            }
        }

        // ─── Register form submit ─────────────────────────────────────────

        private void OnRegPasswordKeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Enter submits the registration; repeated presses are absorbed by the _registerBusy
            // guard.
            if (e.Key == Windows.System.VirtualKey.Enter)
                _ = ExecuteRegisterAsync();
        }

        private void OnRegisterClick(object sender, RoutedEventArgs e) => _ = ExecuteRegisterAsync();

        private void OnGetCodeClick(object sender, RoutedEventArgs e) => _ = ExecuteGetCodeAsync();

        private async Task ExecuteGetCodeAsync()
        {
            // The view model's own flag guards against overlapping code requests.
            if (ViewModel.IsRequestingOtp) return;

            // Normalized like the login phone, so a bare '90 123 45 67' is requested as
            // '+998901234567'.
            ViewModel.RegPhone = NormalizePhone(PhoneBox.Text);

            HideRegisterError();
            // Any previous 'code sent' note and error are cleared before the new request.
            OtpInfoText.Visibility = Visibility.Collapsed;

            // The spinner replaces the button text for the duration of the request.
            GetCodeProgress.IsActive = true;
            GetCodeProgress.Visibility = Visibility.Visible;
            GetCodeBtnText.Visibility = Visibility.Collapsed;

            await ViewModel.RequestOtpAsync();

            GetCodeProgress.IsActive = false;
            GetCodeProgress.Visibility = Visibility.Collapsed;
            GetCodeBtnText.Visibility = Visibility.Visible;

            // Info takes precedence over an error; with neither set, nothing further is shown.
            if (!string.IsNullOrEmpty(ViewModel.OtpInfo))
            {
                OtpInfoText.Text = ViewModel.OtpInfo;
                OtpInfoText.Visibility = Visibility.Visible;
            }
            else if (!string.IsNullOrEmpty(ViewModel.RegisterError))
            {
                ShowRegisterError(ViewModel.RegisterError);
            }
        }

        private async Task ExecuteRegisterAsync()
        {
            if (_registerBusy) return;

            // All five fields are collected before the call. The phone is normalized; the name,
            // login and code are trimmed; the password is taken as typed from the visible control.
            ViewModel.RegPhone = NormalizePhone(PhoneBox.Text);
            ViewModel.RegName = NameBox.Text.Trim();
            ViewModel.RegUsername = RegUsernameBox.Text.Trim();
            ViewModel.RegPassword = _isRegPasswordVisible
                ? RegPasswordVisibleBox.Text
                : RegPasswordInput.Password;
            ViewModel.RegCode = RegCodeBox.Text.Trim();

            SetRegisterBusy(true);
            HideRegisterError();

            bool success = await ViewModel.RegisterAsync();

            SetRegisterBusy(false);

            if (success)
            {
                LoginSucceeded?.Invoke();
                App.ShowShell();
            }
            else
            {
                ShowRegisterError(ViewModel.RegisterError);
            }
        }

        private void SetRegisterBusy(bool busy)
        {
            // Sets the guard flag and the spinner together.
            _registerBusy = busy;
            RegisterProgress.IsActive = busy;
            RegisterProgress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ShowRegisterError(string message)
        {
            RegErrorText.Text = message;
            RegErrorBorder.Visibility = Visibility.Visible;
            // Uses the same fade-and-slide entrance as the sign-in error.
            BuildFadeSlide(RegErrorBorder, RegErrorBorderTransform, 0, 1, -8, 0, 220).Begin();
        }

        private void HideRegisterError()
        {
            if (RegErrorBorder.Visibility == Visibility.Collapsed) return;
            var sb = BuildFadeSlide(RegErrorBorder, RegErrorBorderTransform, 1, 0, 0, -8, 160);
            sb.Completed += (_, _) => RegErrorBorder.Visibility = Visibility.Collapsed;
            sb.Begin();
        }

        // ─── Animations ───────────────────────────────────────────────────

        private void RunEntranceAnimation()
        {
            // The right panel starts 120 ms after the form, so the two arrive staggered.
            PlayEntrance(FormRoot,      FormRootTransform,      delayMs: 0);
            PlayEntrance(RightPanelRoot, RightPanelTransform,   delayMs: 120);
        }

        private static void PlayEntrance(UIElement target, Microsoft.UI.Xaml.Media.CompositeTransform transform, int delayMs)
        {
            // BeginTime delays the whole storyboard. Opacity goes from 0 to 1 over 520 ms while
            // the transform slides up from 24 pixels below over 560 ms, so the movement ends just
            // after the fade.
            var sb = new Storyboard { BeginTime = TimeSpan.FromMilliseconds(delayMs) };

            var opacityAnim = new DoubleAnimation
            {
                From = 0, To = 1,
                Duration = TimeSpan.FromMilliseconds(520),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(opacityAnim, target);
            Storyboard.SetTargetProperty(opacityAnim, "Opacity");

            var slideAnim = new DoubleAnimation
            {
                From = 24, To = 0,
                Duration = TimeSpan.FromMilliseconds(560),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(slideAnim, transform);
            Storyboard.SetTargetProperty(slideAnim, "TranslateY");

            sb.Children.Add(opacityAnim);
            sb.Children.Add(slideAnim);
            sb.Begin();
        }

        private static Storyboard BuildFadeSlide(UIElement element,
            Microsoft.UI.Xaml.Media.CompositeTransform transform,
            double fromOpacity, double toOpacity, double fromY, double toY, int ms)
        {
            // Returned unstarted, so callers can hook Completed before calling Begin, as the hide
            // helpers do. Both animations share one duration and easing.
            var sb = new Storyboard();

            var opacityAnim = new DoubleAnimation
            {
                From = fromOpacity, To = toOpacity,
                Duration = TimeSpan.FromMilliseconds(ms),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(opacityAnim, element);
            Storyboard.SetTargetProperty(opacityAnim, "Opacity");

            var slideAnim = new DoubleAnimation
            {
                From = fromY, To = toY,
                Duration = TimeSpan.FromMilliseconds(ms),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(slideAnim, transform);
            Storyboard.SetTargetProperty(slideAnim, "TranslateY");

            sb.Children.Add(opacityAnim);
            sb.Children.Add(slideAnim);
            return sb;
        }

        /// <summary>Panel swap animation — X-axis slide.</summary>
        private static Storyboard BuildFadeSlideX(UIElement element,
            Microsoft.UI.Xaml.Media.CompositeTransform transform,
            double fromOpacity, double toOpacity, double fromX, double toX, int ms)
        {
            // Same as BuildFadeSlide but drives TranslateX, for the sideways panel swap.
            var sb = new Storyboard();

            var opacityAnim = new DoubleAnimation
            {
                From = fromOpacity, To = toOpacity,
                Duration = TimeSpan.FromMilliseconds(ms),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(opacityAnim, element);
            Storyboard.SetTargetProperty(opacityAnim, "Opacity");

            var slideAnim = new DoubleAnimation
            {
                From = fromX, To = toX,
                Duration = TimeSpan.FromMilliseconds(ms),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(slideAnim, transform);
            Storyboard.SetTargetProperty(slideAnim, "TranslateX");

            sb.Children.Add(opacityAnim);
            sb.Children.Add(slideAnim);
            return sb;
        }
    }
}
