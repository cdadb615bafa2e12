/*
 * Runs the operator page. On each Loaded it fills the status bar with the assembly version,
 * station label and status, a masked agent key, the local IPv4 address, process uptime and the
 * connection state. It then starts following the app updater and shows a banner after a finished
 * update. Tiles and buttons carry a string Tag that RunActionAsync maps to a kiosk toggle, a page
 * navigation or an App-level operator action, most of them behind a confirmation dialog. Three
 * pairs of text boxes edit the station's login stats, which are saved through App.AgentApi and
 * followed by a station context refresh. The updater handler is attached on Loaded and detached on
 * Unloaded, and updater events reach the UI through the DispatcherQueue.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.ApplicationModel.DataTransfer;
using mimeNo.Core.Helpers;
using mimeNo.Core.Services;
using mimeNo.UI.Dialogs;
using mimeNo.UI.Services;

namespace mimeNo.UI.Pages
{
    /// <summary>
    /// Operator Panel — kafelki akcji operatora + pasek statusu
    /// (wersja / łączność / stan aktualizacji).
    /// </summary>
    public sealed partial class OperatorPanelPage : Page
    {
        public OperatorPanelPage()
        {
            this.InitializeComponent();
            // Every Loaded runs population again and subscribes again; the matching unsubscribe on
            // Unloaded keeps handlers from piling up. Rendering App.Updater.Status right after
            // subscribing shows the current phase without waiting for the next StatusChanged.
            this.Loaded += (_, _) =>
            {
                Populate();
                App.Updater.StatusChanged += OnUpdateStatusChanged;
                RenderUpdateState(App.Updater.Status);
                RenderUpdateBanner();
            };
            // Removing the same method group detaches the handler added in Loaded, so the updater
            // no longer calls into a page that has left the tree.
            this.Unloaded += (_, _) => App.Updater.StatusChanged -= OnUpdateStatusChanged;
        }

        /// <summary>
        /// Banner po zakończonej aktualizacji — widoczny tylko, gdy updater zna
        /// wersję, z której nastąpiła aktualizacja.
        /// </summary>
        private void RenderUpdateBanner()
        {
            // Any exception is logged at debug level only, and the banner keeps whatever
            // visibility the XAML gave it.
            try
            {
                var fromVersion = App.Updater.UpdatedFromVersion;
                if (fromVersion is null) return; // brak świeżo-zakończonego update

                var toVersion = System.Reflection.Assembly.GetExecutingAssembly()
                    .GetName().Version?.ToString(3) ?? "0.0.0";

                // The op.updatedDesc text gets the previous version as {0} and the running version
                // as {1}.
                var desc = string.Format(
                    Localizer.L("op.updatedDesc"), fromVersion.ToString(3), toVersion);
                // The timestamp is held in UTC, so it is converted to local time before being
                // appended as day.month hour:minute.
                if (App.Updater.UpdatedAtUtc is DateTime ts)
                {
                    desc += $" · {ts.ToLocalTime():dd.MM HH:mm}";
                }

                UpdateBannerDesc.Text    = desc;
                UpdateBannerVerText.Text = "v" + toVersion;
                UpdateBanner.Visibility  = Microsoft.UI.Xaml.Visibility.Visible;
            }
            catch (Exception ex)
            { AgentLogger.Debug("RenderUpdateBanner: " + ex.Message); }
        }

        /// <summary>
        /// Subscriber na AppUpdater.StatusChanged. Event może przyjść z background
        /// threadu, więc dispatchujemy na UI thread. Uwaga: handler samoskasowuje
        /// przy Unloaded — bez tego kolejne instancje panelu by się mnożyły.
        /// </summary>
        private void OnUpdateStatusChanged(UpdateStatusInfo status)
        {
            // The bool returned by TryEnqueue is not checked, so a status that cannot be queued is
            // never rendered.
            DispatcherQueue.TryEnqueue(() => RenderUpdateState(status));
        }

        /// <summary>
        /// Renderuje wizualny stan updatera w top bar Operator Panelu:
        /// dot color (gray/amber/green/red) + text per UpdatePhase.
        /// </summary>
        private void RenderUpdateState(UpdateStatusInfo s)
        {
            try
            {
                // Phases whose text includes a version show "?" when TargetVersion is null.
                string target = s.TargetVersion ?? "?";
                (string text, string color) match = s.Phase switch
                {
                    UpdatePhase.Checking      => (Localizer.L("op.updChecking"),                 "#FBBF24"),
                    UpdatePhase.Downloading   => (string.Format(Localizer.L("op.updDownloading"), target), "#FBBF24"),
                    UpdatePhase.ReadyDeferred => (string.Format(Localizer.L("op.updReady"), target),          "#FBBF24"),
                    UpdatePhase.Applying      => (string.Format(Localizer.L("op.updApplying"), target),"#34D399"),
                    UpdatePhase.UpToDate      => (Localizer.L("op.updUpToDate"),                 "#34D399"),
                    UpdatePhase.Failed        => (Localizer.L("op.updFailed"),                  "#E8384A"),
                    _                         => (Localizer.L("op.updIdle"),                      "#6B7280"),
                };

                // Checking, Downloading and ReadyDeferred share one color, Applying and UpToDate
                // share another, and Failed has its own. Any phase not listed falls to the idle
                // text and its color.
                UpdStateText.Text = match.text;
                // Color turns the "#RRGGBB" string into an opaque color, and a new brush is
                // created on each render.
                UpdDot.Fill       = new Microsoft.UI.Xaml.Media.SolidColorBrush(Color(match.color));
            }
            catch (Exception ex)
            { AgentLogger.Debug("RenderUpdateState: " + ex.Message); }
        }

        // ---------- Setup ----------

        private void Populate()
        {
            // One try covers every step. An exception part way through only logs a warning and
            // skips the rest, including the kiosk card and the login stats, so those controls keep
            // their earlier or XAML values.
            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                var version = asm.GetName().Version?.ToString(3) ?? "0.0.0";
                // The op.kioskModeVer text gets the three-part version as {0}.
                HeaderSubtitle.Text = string.Format(Localizer.L("op.kioskModeVer"), version);
                VersionText.Text    = version;

                PcLabelText.Text = App.StationContext.PcLabel;
                StatusText.Text  = MapStatus(App.StationContext.Status);

                // Both key fields come from MaskKey, and the second adds five more dots. The blank
                // check is needed because MaskKey itself returns "—", which would otherwise become
                // "—·····".
                var key = App.ConfigManager.Current.AgentKey;
                AgentKeyShort.Text  = MaskKey(key);
                AgentKeyMasked.Text = string.IsNullOrWhiteSpace(key) ? "—" : MaskKey(key) + "·····";

                // LocalIp and Uptime catch their own errors and return "—", so these two lines do
                // not end the try.
                MetaTopText.Text    = "IP " + LocalIp();
                MetaBottomText.Text = "Uptime " + Uptime();

                // IsConnected is read once here, and only Populate writes ConnText, so the
                // indicator shows the state at load time.
                var connected = App.ReservationConnector.IsConnected;
                ConnText.Text = connected ? "online" : "offline";
                ConnDot.Fill  = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                    connected ? Color("#34D399") : Color("#6B7280"));

                // The session count and revenue fields are always set to a dash here.
                SessionsTodayText.Text = "—";
                RevenueText.Text       = "—";
                ApplyKioskCardState();
                PopulateLoginStats();
            }
            catch (Exception ex)
            {
                AgentLogger.Warn("Operator panel populate failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Wstrzykuje zapisane statystyki stanowiska do siatki edycyjnej —
        /// pusta siatka dla tenantów / pcs / lokalizacji bez skonfigurowanego widgetu.
        /// </summary>
        private void PopulateLoginStats()
        {
            // A null Theme or a null LoginStats list leaves all three slots as they are.
            var stats = App.StationContext.Theme?.LoginStats;
            FillStatSlot(0, Stat0Value, Stat0Label, stats);
            FillStatSlot(1, Stat1Value, Stat1Label, stats);
            FillStatSlot(2, Stat2Value, Stat2Label, stats);

            // A slot is filled only when the list has more than i entries. A two-entry list fills
            // slots 0 and 1 and leaves slot 2's text untouched rather than clearing it.
            static void FillStatSlot(int i, TextBox v, TextBox l, System.Collections.Generic.List<Core.Models.LoginStatDto>? list)
            {
                if (list is null || i >= list.Count) return;
                v.Text = list[i].Value ?? string.Empty;
                l.Text = list[i].Label ?? string.Empty;
            }
        }

        private async void OnSaveLoginStats(object sender, RoutedEventArgs e)
        {
            // Slots with a blank value are skipped, so the saved list is compacted. If only slot 2
            // has a value, it is saved at index 0 and comes back into slot 0 on the next load.
            var stats = new System.Collections.Generic.List<Core.Models.LoginStatDto>();
            AddStatSlot(Stat0Value, Stat0Label, stats);
            AddStatSlot(Stat1Value, Stat1Label, stats);
            AddStatSlot(Stat2Value, Stat2Label, stats);
            await SaveLoginStatsAsync(stats);

            static void AddStatSlot(TextBox v, TextBox l, System.Collections.Generic.List<Core.Models.LoginStatDto> list)
            {
                // A whitespace-only label is saved as null; any other label is trimmed.
                var value = v.Text?.Trim();
                if (string.IsNullOrEmpty(value)) return;
                list.Add(new Core.Models.LoginStatDto
                {
                    Value = value,
                    Label = string.IsNullOrWhiteSpace(l.Text) ? null : l.Text.Trim(),
                });
            }
        }

        private async void OnClearLoginStats(object sender, RoutedEventArgs e)
        {
            // The boxes are cleared before the save, so they stay empty even if saving the empty
            // list fails.
            Stat0Value.Text = Stat0Label.Text = string.Empty;
            Stat1Value.Text = Stat1Label.Text = string.Empty;
            Stat2Value.Text = Stat2Label.Text = string.Empty;
            await SaveLoginStatsAsync(new System.Collections.Generic.List<Core.Models.LoginStatDto>());
        }

        /// <summary>
        /// Zapis listy statystyk (pustej lub niepustej) + natychmiastowe odświeżenie
        /// kontekstu stanowiska, żeby zmiana była widoczna od razu.
        /// </summary>
        private async Task SaveLoginStatsAsync(System.Collections.Generic.List<Core.Models.LoginStatDto> stats)
        {
            // Both buttons stay disabled for the whole save so a second save cannot start; finally
            // re-enables them on every path.
            SaveLoginStatsBtn.IsEnabled = ClearLoginStatsBtn.IsEnabled = false;
            try
            {
                // A false result shows the error without refreshing. If RefreshAsync throws after
                // a successful save, the catch below also reports the save error.
                if (await App.AgentApi.SaveLoginStatsAsync(stats))
                {
                    await App.StationContext.RefreshAsync();
                    NotificationService.ShowInfo(Localizer.L("op.loginStats"), Localizer.L("op.loginStatsSaved"));
                }
                else
                {
                    NotificationService.ShowError(Localizer.L("op.loginStats"), Localizer.L("op.loginStatsErr"));
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Warn("Save login stats failed: " + ex.Message);
                NotificationService.ShowError(Localizer.L("op.loginStats"), Localizer.L("op.loginStatsErr"));
            }
            finally
            {
                SaveLoginStatsBtn.IsEnabled = ClearLoginStatsBtn.IsEnabled = true;
            }
        }

        private async void OnRefreshClick(object sender, RoutedEventArgs e)
        {
            // The button is disabled and its content swapped for a progress label; the original
            // content is restored in finally.
            RefreshBtn.IsEnabled = false;
            var old = RefreshBtn.Content;
            RefreshBtn.Content = Localizer.L("op.refreshing");
            try
            {
                // RefreshAllAsync runs only when App.Current is this app's App type.
                if (App.Current is App app)
                    await app.RefreshAllAsync();
                NotificationService.ShowInfo(Localizer.L("op.refresh"), Localizer.L("op.refreshDone"));
            }
            catch (Exception ex) { AgentLogger.Warn("Refresh failed: " + ex.Message); }
            finally { RefreshBtn.Content = old; RefreshBtn.IsEnabled = true; }
        }

        /// <summary>Uruchamia konfigurację Wake-on-LAN na żądanie operatora.</summary>
        private async void OnWolSetupClick(object sender, RoutedEventArgs e)
        {
            WolSetupBtn.IsEnabled = false;
            var old = WolSetupBtn.Content;
            WolSetupBtn.Content = Localizer.L("op.scriptRunning");
            try
            {
                // Task.Run keeps WolSetup.ApplyNow off the UI thread. On failure, Tail(2) from the
                // result is appended to the error text.
                var r = await Task.Run(WolSetup.ApplyNow);
                if (r.Ok)
                    NotificationService.ShowSuccess(Localizer.L("op.wolSetup"), Localizer.L("op.wolSetupOk"));
                else
                    NotificationService.ShowError(Localizer.L("op.wolSetup"),
                        Localizer.L("op.wolSetupFail") + " " + r.Tail(2));
            }
            catch (Exception ex) { AgentLogger.Warn("WoL setup button failed: " + ex.Message); }
            finally { WolSetupBtn.Content = old; WolSetupBtn.IsEnabled = true; }
        }

        /// <summary>
        /// Po udanej konfiguracji konta admina pokazuje modal z wymuszonym restartem.
        /// </summary>
        private async void OnAdminSetupClick(object sender, RoutedEventArgs e)
        {
            // The confirmation comes first, so declining returns before the button is touched.
            if (!await ConfirmAsync(
                    Localizer.L("op.adminSetupQ"),
                    Localizer.L("op.adminSetupBody"),
                    Localizer.L("op.adminSetupBtn")))
                return;

            AdminSetupBtn.IsEnabled = false;
            var old = AdminSetupBtn.Content;
            AdminSetupBtn.Content = Localizer.L("op.scriptRunning");
            try
            {
                // AdminSetup.ApplyNow runs on a pool thread, and the outcome is handled back on
                // the UI context after the await.
                var r = await Task.Run(AdminSetup.ApplyNow);
                switch (r.Outcome)
                {
                    case AdminSetup.Outcome.Success:
                        // On success the page shows the forced-reboot dialog and hands it
                        // App.RebootNow as the action to run.
                        await ConfirmDialog.ShowForcedRebootAsync(
                            XamlRoot,
                            L("op.adminRebootTitle"),
                            L("op.adminSetupOk"),
                            L("op.adminRebootBtn"),
                            L("op.adminRebooting"),
                            L("op.adminRebootErr"),
                            App.RebootNow);
                        break;
                    case AdminSetup.Outcome.Cancelled:
                        NotificationService.ShowInfo(L("op.adminSetup"), L("op.adminSetupCancelled"));
                        break;
                    case AdminSetup.Outcome.NotBundled:
                        NotificationService.ShowError(L("op.adminSetup"), L("op.adminSetupNotBundled"));
                        break;
                    // Any other outcome shows the failure text with r.Detail appended.
                    default:
                        NotificationService.ShowError(L("op.adminSetup"),
                            L("op.adminSetupFail") + " " + r.Detail);
                        break;
                }
            }
            catch (Exception ex) { AgentLogger.Warn("Admin setup button failed: " + ex.Message); }
            finally { AdminSetupBtn.Content = old; AdminSetupBtn.IsEnabled = true; }
        }

        // ---------- Kiosk Card live state ----------

        private void ApplyKioskCardState()
        {
            // The current KioskMode picks whether the card offers unlock or enable. The method is
            // called again after a toggle so the card flips.
            var kiosk = App.ConfigManager.Current.KioskMode;
            KioskCardTitle.Text = L(kiosk ? "op.unlockKiosk" : "op.enableKiosk");
            KioskCardDesc.Text  = L(kiosk ? "op.unlockKioskDesc" : "op.enableKioskDesc");
            // 0xE785 Unlock / 0xE72E Lock (FontIcon Segoe MDL2).
            KioskCardIcon.Glyph = kiosk ? "\uE785" : "\uE72E";
        }

        // ---------- Tiles ----------

        private void OnBack(object sender, PointerRoutedEventArgs e)
        {
            // The back tile closes the panel through App rather than navigating the Frame.
            App.CloseOperatorPanel();
        }

        private async void OnAction(object sender, PointerRoutedEventArgs e)
        {
            // Pointer tiles and buttons share RunActionAsync. Senders without a string Tag are
            // ignored.
            if (sender is not FrameworkElement fe || fe.Tag is not string tag) return;
            await RunActionAsync(tag);
        }

        private async void OnActionButton(object sender, RoutedEventArgs e)
        {
            // The same Tag check as OnAction, for Click events from buttons.
            if (sender is not FrameworkElement fe || fe.Tag is not string tag) return;
            await RunActionAsync(tag);
        }

        /// <summary>
        /// A tag that matches no case does nothing. Any exception is logged with the tag, and no
        /// notification is shown.
        /// </summary>
        private async Task RunActionAsync(string action)
        {
            try
            {
                switch (action)
                {
                    case "unlock":
                        // The "unlock" tag works in both directions, based on the current
                        // KioskMode.
                        if (App.ConfigManager.Current.KioskMode)
                        {
                            var okQ = await ConfirmAsync(
                                Localizer.L("op.unlockKioskQ"),
                                Localizer.L("op.unlockKioskBody"),
                                Localizer.L("op.unlockBtn"));
                            // Declining leaves the switch before ApplyKioskCardState, so the card
                            // stays unchanged.
                            if (!okQ) break;
                            App.SetKioskMode(false, "operator");
                            NotificationService.ShowInfo(Localizer.L("op.kiosk"), Localizer.L("op.kioskOff"));
                        }
                        else
                        {
                            var okQLock = await ConfirmAsync(
                                Localizer.L("op.enableKioskQ"),
                                Localizer.L("op.enableKioskBody"),
                                Localizer.L("op.enableKioskBtn"));
                            if (!okQLock) break;
                            App.SetKioskMode(true, "operator");
                            NotificationService.ShowInfo(Localizer.L("op.kiosk"), Localizer.L("op.kioskOn"));
                        }
                        ApplyKioskCardState();
                        break;

                    case "games":
                        await App.OperatorGamesFolderAsync();
                        break;

                    case "settings":
                        // Settings opens in the same Frame.
                        Frame.Navigate(typeof(AgentSettingsPage));
                        break;

                    case "logs":
                        await App.OperatorExportLogsAsync();
                        break;

                    case "stop":
                        // The "stop" tag starts the factory reset without a confirmation on this
                        // page.
                        await App.OperatorFactoryResetAsync();
                        break;

                    case "apikey":
                        await App.OperatorApiKeyAsync(XamlRoot);
                        break;

                    case "desktop":
                        {
                            var okQDesktop = await ConfirmAsync(
                                Localizer.L("op.exitDesktopQ"),
                                Localizer.L("op.exitDesktopBody"),
                                Localizer.L("op.exitDesktopBtn"));
                            if (!okQDesktop) break;
                            await App.OperatorExitToDesktopAsync();
                            break;
                        }

                    case "lock":
                        {
                            var okQLock = await ConfirmAsync(
                                Localizer.L("op.lockStationQ"),
                                Localizer.L("op.lockStationBody"),
                                Localizer.L("op.lockBtn"));
                            if (!okQLock) break;
                            App.OperatorLock();
                            break;
                        }

                    case "copykey":
                        CopyAgentKey();
                        break;

                    case "gamecontrol":
                        Frame.Navigate(typeof(GameControlPage));
                        break;
                }
            }
            catch (Exception ex) { AgentLogger.Error($"Operator action '{action}'", ex); }
        }

        private Task<bool> ConfirmAsync(string title, string body, string okLabel)
        {
            // Supplies XamlRoot and the trailing ConfirmDialog.ShowAsync arguments, so callers
            // pass only the title, body and confirm label. The task is true when the user
            // confirms.
            return ConfirmDialog.ShowAsync(XamlRoot, title, body, okLabel, null, false, default);
        }

        /// <summary>
        /// Odczytuje AgentKey z konfiguracji agenta i kopiuje go do schowka Windows.
        /// </summary>
        private void CopyAgentKey()
        {
            // A blank key returns silently, with no notification.
            var key = App.ConfigManager.Current.AgentKey;
            if (string.IsNullOrWhiteSpace(key)) return;
            try
            {
                var pkg = new DataPackage();
                // The clipboard gets the full, unmasked key, not the masked text shown on the
                // page.
                pkg.SetText(key);
                Clipboard.SetContent(pkg);
                NotificationService.ShowInfo(Localizer.L("op.copied"), Localizer.L("op.copiedBody"));
            }
            catch (Exception ex) { AgentLogger.Warn("Copy AgentKey failed: " + ex.Message); }
        }

        private void OnCardHover(object sender, PointerRoutedEventArgs e)
        {
            // The dim on hover is undone by OnCardUnhover, which sets the opacity back to 1.
            if (sender is UIElement el) el.Opacity = 0.82;
        }

        private void OnCardUnhover(object sender, PointerRoutedEventArgs e)
        {
            if (sender is UIElement el) el.Opacity = 1;
        }

        // ---------- Helpers ----------

        private static string L(string key) => Localizer.L(key);

        private static string MapStatus(string s)
        {
            // Null becomes empty and the status is upper-cased invariantly, so "active" maps to
            // op.stInGame. An unknown non-blank status is shown as it is, and a blank one shows
            // "—".
            switch ((s ?? "").ToUpperInvariant())
            {
                case "READY":       return Localizer.L("op.stReady");
                case "ACTIVE":      return Localizer.L("op.stInGame");
                case "RESERVED":    return Localizer.L("op.stBooked");
                case "IDLE":        return Localizer.L("op.stFree");
                case "MAINTENANCE": return Localizer.L("op.stMaint");
                case "PAUSED":      return Localizer.L("op.stPause");
                default:            return string.IsNullOrWhiteSpace(s) ? "—" : s;
            }
        }

        private static string MaskKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return "—";
            // Only the first 8 characters are shown, in pairs joined by "·". "ABCDEFGHIJK" gives
            // "AB·CD·EF·GH····", while "ABCDE" gives pairs AB, CD and E, which makes "AB·CD·E"
            // with no suffix.
            var head = key.Length > 8 ? key.Substring(0, 8) : key;
            var pairs = Enumerable.Range(0, (head.Length + 1) / 2)
                .Select(i => head.Substring(i * 2, Math.Min(2, head.Length - i * 2)));
            var masked = string.Join("·", pairs);
            return key.Length <= 8 ? masked : masked + "····";
        }

        private static string LocalIp()
        {
            try
            {
                // Takes the first IPv4 address from the host's own DNS entry. A host with only
                // IPv6 addresses, or a failed lookup, shows "—".
                return Dns.GetHostEntry(Dns.GetHostName()).AddressList
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString() ?? "—";
            }
            catch
            {
                return "—";
            }
        }

        private static string Uptime()
        {
            try
            {
                // Measured from this process's start, not from system boot. 2 h 5 min gives the
                // hours and minutes with their localized suffixes; under an hour only minutes
                // show. The cast truncates, so 26.9 h shows 26.
                var span = DateTime.Now - Process.GetCurrentProcess().StartTime;
                return span.TotalHours >= 1
                    ? $"{(int)span.TotalHours}{Localizer.L("common.hourShort")} {span.Minutes}{Localizer.L("common.minShort")}"
                    : $"{span.Minutes}{Localizer.L("common.minShort")}";
            }
            catch
            {
                return "—";
            }
        }

        private static Windows.UI.Color Color(string hex)
        {
            // Expects six hex digits after an optional '#', with alpha fixed at 255: "#34D399"
            // splits into 34, D3 and 99. Shorter input throws from Substring.
            hex = hex.TrimStart('#');
            return Windows.UI.Color.FromArgb(255,
                Convert.ToByte(hex.Substring(0, 2), 16),
                Convert.ToByte(hex.Substring(2, 2), 16),
                Convert.ToByte(hex.Substring(4, 2), 16));
        }
    }
}
