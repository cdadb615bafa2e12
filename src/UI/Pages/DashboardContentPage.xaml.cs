/*
 * Drives the kiosk dashboard: it shows the session clock, tariff line and running amount, the
 * balance with a one-shot low-balance alert, promo banners, popular games and tariff tiles.
 * OnLoaded attaches handlers for balance, billing and launch-progress events, starts a one-second
 * tick and starts four independent async loads, and OnUnloaded detaches all of them. The last
 * billing snapshot (_billing, _baseActiveMs, _baseAtUtc) is set only by ApplyBilling, and the tick
 * reads it to advance the clock locally. _launchingPopular is shared by the play-click handler and
 * the launch-progress handler, so only one popular card shows launch progress at a time.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;
using mimeNo.Core.Services;
using mimeNo.UI.Services;
using Microsoft.UI.Xaml.Automation;

namespace mimeNo.UI.Pages;

/// <summary>
/// Главный экран киоска: карта сессии (таймер, тариф, сумма, продление), баланс с
/// предупреждением о низком остатке, быстрые категории, баннеры акций, популярные игры, тарифы.
/// У агента нет enum-категорий, поэтому плитки-ссылки ведут на соответствующие экраны навигации.
/// </summary>
public sealed partial class DashboardContentPage : Page
{
    // Low-balance threshold (balance < 5000).
    private static readonly decimal LowBalanceThreshold = 5000m;

    // Session clock: the current session's elapsed time is ticked client-side off the last
    // known billing snapshot (once per second) so the dashboard clock advances between
    // LatestBilling events.
    private readonly DispatcherTimer _sessionTick = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Wall-clock moment the current snapshot was applied; CurrentElapsedMs adds the time since
    /// this to _baseActiveMs, so ApplyBilling must reset both together.
    /// </summary>
    private DateTime _baseAtUtc = DateTime.UtcNow;
    /// <summary>
    /// Last billing snapshot; null means no session, which puts the page in connect mode and makes
    /// UpdateTimerText and UpdateSessionAmountText return early.
    /// </summary>
    private mimeNo.Core.Models.CurrentBillingDto? _billing;
    /// <summary>
    /// ActiveMs of the snapshot at the moment it was applied, or 0 when there is no snapshot.
    /// </summary>
    private long _baseActiveMs;
    /// <summary>
    /// Captured by the field initializer on the constructing thread, which is the UI thread, so
    /// LoadCoverAsync can hand image assignments back to it.
    /// </summary>
    private readonly DispatcherQueue _dispatcher = DispatcherQueue.GetForCurrentThread();
    /// <summary>
    /// Items bound to PopularGamesGrid; each load replaces the list rather than editing it, and the
    /// click handler receives these same instances through the button Tag.
    /// </summary>
    private List<PopularGameItem> _popular = new();
    /// <summary>
    /// Tiles bound to TariffsGrid; it stays empty until LoadTariffsAsync succeeds, so
    /// HighlightActiveTariff does nothing before then.
    /// </summary>
    private List<TariffItem> _tariffs = new();
    /// <summary>
    /// Latch for the low-balance toast and sound: set when the alert fires, cleared only when a
    /// known balance is back at or above the threshold.
    /// </summary>
    private bool _lowBalanceSignalled;

    /// <summary>
    /// Arms the render watchdog before XAML is built and leaves disarming to OnLoaded, so a page
    /// that never reaches the visual tree is left armed.
    /// </summary>
    public DashboardContentPage()
    {
        Core.Helpers.AgentLogger.Diag("DashboardContentPage.ctor: ENTER (before InitializeComponent)");
        Core.Helpers.RenderWatchdog.Arm("dashboard", 3_000);
        InitializeComponent();
        Core.Helpers.AgentLogger.Diag("DashboardContentPage.ctor: after InitializeComponent");

        // Global subscriptions are made in Loaded rather than here, so they exist only while the
        // page is on screen and are paired with the removals in OnUnloaded.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        Core.Helpers.AgentLogger.Diag("DashboardContentPage.ctor: DONE");
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // OnLoaded — page is in the visual tree → cancel watchdog.
        Core.Helpers.RenderWatchdog.Disarm();
        Core.Helpers.AgentLogger.Diag("DashboardContentPage.OnLoaded: ENTER (page rendered) — before ApplyLiveData");
        // Loaded can fire more than once for one page instance, so each handler is removed before
        // it is added, which keeps at most one subscription per event.
        LaunchProgress.Changed -= OnLaunchProgress;
        LaunchProgress.Changed += OnLaunchProgress;
        // Shows the stored balance at once instead of waiting for the next BalanceChanged event.
        ApplyLiveData();
        Core.Helpers.AgentLogger.Diag("DashboardContentPage.OnLoaded: after ApplyLiveData");
        App.CustomerProfileStore.BalanceChanged -= OnBalanceChanged;
        App.CustomerProfileStore.BalanceChanged += OnBalanceChanged;
        App.LatestBillingChanged -= OnBillingChanged;
        App.LatestBillingChanged += OnBillingChanged;

        // Session/balance clock — tick the displayed elapsed time from the last snapshot.
        _sessionTick.Tick -= OnSessionTick;
        _sessionTick.Tick += OnSessionTick;
        _sessionTick.Start();

        // Seeds the snapshot from the app's latest billing so the timer and tariff line are filled
        // in before the first LatestBillingChanged event.
        ApplyBilling(App.LatestBilling);
        // The four loads run concurrently and are not awaited; each catches its own errors, and
        // their continuations resume on the UI thread, which lets them set controls directly.
        _ = LoadPopularGamesAsync();
        _ = LoadGamesCountAsync();
        _ = LoadPromosAsync();
        _ = LoadTariffsAsync();
        Core.Helpers.AgentLogger.Diag("DashboardContentPage.OnLoaded: DONE (async loads kicked off)");
    }

    /// <summary>Тарифы → типизированные плитки (ПОЧАСОВОЙ/ПАКЕТ/ОКНО + цена, активный
    /// бордовый). Пустой список или ошибка — секция скрыта.</summary>
    private async Task LoadTariffsAsync()
    {
        try
        {
            // Hides the whole section when the server returns null or no tariffs.
            var dtos = await App.AgentApi.GetTariffsAsync(default);
            if (dtos == null || dtos.Length == 0) { TariffsSection.Visibility = Visibility.Collapsed; return; }
            var currency = App.StationContext.Theme?.Currency;
            // Tiles follow the server SortOrder; currency may be null when the theme has none.
            _tariffs = dtos.OrderBy(t => t.SortOrder).Select(t => TariffItem.From(t, currency)).ToList();
            TariffsGrid.ItemsSource = _tariffs;
            TariffsSection.Visibility = Visibility.Visible;
            // Highlighting is done here as well as in ApplyBilling because either the tariffs or
            // the billing snapshot may arrive first.
            HighlightActiveTariff();
        }
        catch (Exception ex)
        {
            AgentLogger.Warn("Tariffs load failed: " + ex.Message);
            TariffsSection.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>Активен тариф сессии — плитка помечается (бордовая рамка + ACTIVE).</summary>
    private void HighlightActiveTariff()
    {
        // A missing or empty session tariff id leaves every tile inactive; otherwise exactly the
        // tiles whose Id matches, ignoring case, become active.
        var id = _billing?.Tariff?.Id;
        foreach (var t in _tariffs)
            t.IsActive = !string.IsNullOrEmpty(id) && string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Активные акции → до двух баннеров в "VipPromoGradient" /
    /// "FriendPromoGradient". Пустой список — секция скрыта.</summary>
    private async Task LoadPromosAsync()
    {
        try
        {
            var list = await App.AgentApi.GetActivePromosAsync(default);
            if (list is null || list.Length == 0) { PromoBanners.Visibility = Visibility.Collapsed; return; }
            // At most two banners are built, e.g. five active promos give two columns holding the
            // first two.
            var count = Math.Min(2, list.Length);
            // Children and columns are cleared before the rebuild so repeated loads don't stack
            // extra cards or columns.
            PromoBanners.Children.Clear();
            PromoBanners.ColumnDefinitions.Clear();
            // Equal star columns: one promo fills the full width, two split it in half.
            for (int i = 0; i < count; i++)
                PromoBanners.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (int i = 0; i < count; i++)
            {
                var card = BuildPromoCard(list[i], i);
                Grid.SetColumn(card, i);
                PromoBanners.Children.Add(card);
            }
            PromoBanners.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            AgentLogger.Warn("Promos load failed: " + ex.Message);
            PromoBanners.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Builds one banner card; index 0 takes the VIP gradient resource and any later index takes
    /// the friend gradient.
    /// </summary>
    private FrameworkElement BuildPromoCard(mimeNo.Core.Models.AgentPromoDto p, int index)
    {
        var gradKey = index == 0 ? "VipPromoGradient" : "FriendPromoGradient";
        var card = new Border
        {
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(28),
            Height = 128,
            Background = (Brush)Microsoft.UI.Xaml.Application.Current.Resources[gradKey],
        };
        // A single-cell Grid overlays the text stack and the right-aligned CTA button in the same
        // area.
        var dock = new Grid();
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 7 };
        // A null title shows as an empty line; the text is upper-cased with invariant rules so the
        // result does not depend on the current culture.
        text.Children.Add(new TextBlock
        {
            Text = (p.Title ?? string.Empty).ToUpperInvariant(),
            FontFamily = (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["HeadingFont"],
            FontWeight = FontWeights.Bold,
            FontSize = 19,
            Foreground = Solid("#FFFFFF"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        // The description line is added only when there is real text, wraps, and is limited to two
        // lines.
        if (!string.IsNullOrWhiteSpace(p.Description))
            text.Children.Add(new TextBlock
            {
                Text = p.Description,
                FontFamily = (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["BodyFont"],
                FontSize = 13,
                Foreground = Solid("#CCFFFFFF"),
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 2,
            });
        dock.Children.Add(text);
        // The CTA button exists only when CtaText is non-blank; its Tag carries CtaUrl, which may
        // be null and is validated in OnPromoCta.
        if (!string.IsNullOrWhiteSpace(p.CtaText))
        {
            var btn = new Button
            {
                Content = p.CtaText,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Background = Solid("#26000000"),
                Foreground = Solid("#FFFFFF"),
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(11),
                Padding = new Thickness(18, 11, 18, 11),
                FontSize = 13,
                Tag = p.CtaUrl,
            };
            btn.Click += OnPromoCta;
            dock.Children.Add(btn);
        }
        card.Child = dock;
        return card;
    }

    /// <summary>
    /// The click is ignored when the Tag is not a non-blank string or not an absolute URI, e.g. a
    /// relative "promo/1" fails TryCreate; launch errors are only logged.
    /// </summary>
    private async void OnPromoCta(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not string url || string.IsNullOrWhiteSpace(url)) return;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
        try { await Windows.System.Launcher.LaunchUriAsync(uri); }
        catch (Exception ex) { AgentLogger.Warn("Promo CTA launch failed: " + ex.Message); }
    }

    /// <summary>
    /// Counts library entries that have a Game attached; a null library shows 0, and on failure the
    /// text keeps whatever it showed before.
    /// </summary>
    private async Task LoadGamesCountAsync()
    {
        try
        {
            var lib = await App.AgentApi.GetLibraryAsync(default);
            GamesCountText.Text = CurrencyFormatter.Num(lib?.Count(i => i.Game != null) ?? 0);
        }
        catch (Exception ex)
        {
            AgentLogger.Warn("Games count load failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Mirrors OnLoaded: it removes every handler it added and stops the tick, so an off-screen
    /// page gets no updates.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        LaunchProgress.Changed -= OnLaunchProgress;
        App.CustomerProfileStore.BalanceChanged -= OnBalanceChanged;
        App.LatestBillingChanged -= OnBillingChanged;
        _sessionTick.Tick -= OnSessionTick;
        _sessionTick.Stop();
    }

    /// <summary>
    /// The argument is ignored because ApplyLiveData rereads the store; the work is queued on the
    /// page's dispatcher so it runs on the UI thread whichever thread raised the event.
    /// </summary>
    private void OnBalanceChanged(long _)
        => DispatcherQueue.TryEnqueue(ApplyLiveData);

    private void ApplyLiveData() => UpdateBalanceText();

    // ──────────────────────────────────────────────
    // БАЛАНС
    private void UpdateBalanceText()
    {
        // When the store is missing or not loaded yet, the labels show dashes and the low-balance
        // state gets null, which hides the warning without touching the latch.
        try
        {
            var store = App.CustomerProfileStore;
            if (store == null || !store.BalanceLoaded)
            {
                BalanceText.Text = "—";
                ShopBalanceShort.Text = "—";
                ApplyLowBalanceState(null);
                return;
            }
            // A negative balance is shown as 0, which also counts as low.
            decimal totalBalance = (decimal)store.Balance;
            if (totalBalance < 0) totalBalance = 0;

            // Показываем чистый баланс в UZS.
            BalanceText.Text = CurrencyFormatter.Num(totalBalance) + " UZS";
            // Short label, e.g. 12500 gives "12.5K", 12000 gives "12K", 12345 gives "12.3K";
            // values under 1000 use the full number format.
            ShopBalanceShort.Text = totalBalance >= 1000m
                ? $"{(totalBalance / 1000m):0.#}K"
                : CurrencyFormatter.Num(totalBalance);
            ApplyLowBalanceState(totalBalance);
        }
        catch { /* fail-soft: keep previous text */ }
    }

    /// <summary>
    /// Visual+signal cue: when balance &lt; 5000 UZS, the balance label turns red and the
    /// warning label appears. Also fires a single warning toast + alert sound per crossing
    /// (guarded so it only re-arms after the balance recovers).
    /// </summary>
    private void ApplyLowBalanceState(decimal? shownOrNull)
    {
        // A null (unknown) balance is never treated as low.
        decimal shown = shownOrNull ?? 0m;
        bool low = shownOrNull.HasValue && shown < LowBalanceThreshold;
        // Null checks guard against the named elements not existing yet.
        if (LowBalanceWarn is not null)
            LowBalanceWarn.Visibility = low ? Visibility.Visible : Visibility.Collapsed;
        if (BalanceText is not null)
        {
            // A new brush is created on each call; this runs every second through the session
            // tick.
            BalanceText.Foreground = new SolidColorBrush(low
                ? Windows.UI.Color.FromArgb(0xFF, 0xFF, 0x3B, 0x3B)   // red accent (low balance)
                : Windows.UI.Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF));
        }

        // One-shot notification when balance first drops below 5000; re-arms once the
        // balance recovers.
        if (shownOrNull.HasValue && low && !_lowBalanceSignalled)
        {
            // The latch is set before the notification is shown, so a throwing toast or sound is
            // logged once and not retried every second.
            _lowBalanceSignalled = true;
            try
            {
                NotificationService.ShowWarning(
                    Localizer.L("dash.lowBalanceTitle"),
                    Localizer.L("dash.lowBalanceBody"));
                AlertSound.Play();
            }
            catch (Exception ex) { AgentLogger.Debug("low-balance signal: " + ex.Message); }
        }
        else if (shownOrNull.HasValue && !low && _lowBalanceSignalled)
        {
            // Re-arms only on a known balance of at least 5000, e.g. 6000 then 4000 alerts, 3000
            // stays quiet, 5000 re-arms, and 4999 alerts again.
            _lowBalanceSignalled = false;
        }
    }

    // ──────────────────────────────────────────────
    // Session amount — TotalAmount of the current billing snapshot.
    private void UpdateSessionAmountText()
    {
        try
        {
            // Without a snapshot the previous text stays; the amount block is already collapsed in
            // that case by ApplyBilling.
            var b = _billing; if (b is null) return;
            SessionAmountText.Text = CurrencyFormatter.Format(b.TotalAmount, App.StationContext.Theme?.Currency);
        }
        catch { /* fail-soft */ }
    }

    // ──────────────────────────────────────────────
    // Session timer — client-side tick off the last billing snapshot.
    // ──────────────────────────────────────────────
    /// <summary>Elapsed time for the current session: last snapshot base + wall-clock since it
    /// arrived, frozen while PAUSED. Clamped to be non-negative so the clock never jumps back
    /// when the server clock runs slightly ahead of ours.</summary>
    private long CurrentElapsedMs()
    {
        // Returns 0 when there is no session.
        if (_billing is null) return 0L;
        // While paused the server ActiveMs is shown as is, with no local time added; a negative
        // value is shown as 0.
        if (string.Equals(_billing.Status, "PAUSED", StringComparison.OrdinalIgnoreCase))
            return _billing.ActiveMs >= 0 ? _billing.ActiveMs : 0L;
        // Example: a snapshot with ActiveMs 600000 applied 2.5 seconds ago gives 602500.
        long live = _baseActiveMs + (long)(DateTime.UtcNow - _baseAtUtc).TotalMilliseconds;
        return live < 0 ? 0L : live;
    }

    /// <summary>
    /// Every snapshot from the app event goes straight through ApplyBilling, so the clock base is
    /// reset on each one.
    /// </summary>
    private void OnBillingChanged(mimeNo.Core.Models.CurrentBillingDto billing)
        => ApplyBilling(billing);

    /// <summary>
    /// Stores the snapshot and restarts the local clock from its ActiveMs; a null snapshot switches
    /// the labels to connect mode and hides the amount.
    /// </summary>
    private void ApplyBilling(mimeNo.Core.Models.CurrentBillingDto? billing)
    {
        _billing = billing;
        _baseActiveMs = billing?.ActiveMs ?? 0L;
        _baseAtUtc = DateTime.UtcNow;

        if (billing is null)
        {
            // Нет активной сессии — дашборд возвращается в connect-режим.
            SessionLabel.Text = Localizer.L("dash.sessionInactive");
            SessionTimer.Text = "—";
            TariffText.Text = Localizer.L("dash.connectTariff");
            SessionAmountBlock.Visibility = Visibility.Collapsed;
            return;
        }

        // Status is compared ignoring case, the same way CurrentElapsedMs does, so the label and
        // the frozen clock agree.
        bool isPaused = string.Equals(billing.Status, "PAUSED", StringComparison.OrdinalIgnoreCase);
        SessionLabel.Text = isPaused ? Localizer.L("dash.sessionPause") : Localizer.L("dash.session");
        TariffText.Text = BuildTariffLine(billing);
        SessionAmountBlock.Visibility = Visibility.Visible;
        // Refreshes the timer at once instead of waiting up to a second for the next tick; this
        // also refreshes the balance and amount.
        UpdateTimerText();
        HighlightActiveTariff();
    }

    /// <summary>
    /// Runs once per second while the page is loaded; with no snapshot UpdateTimerText returns
    /// early, so the balance is then refreshed only by BalanceChanged.
    /// </summary>
    private void OnSessionTick(object? sender, object e)
    {
        UpdateTimerText();
    }

    // ──────────────────────────────────────────────
    // Extend-minutes popup — toast on success/fail.
    // MenuFlyoutItem.Tag holds the minutes.

    private async void OnExtendMinutes(object sender, RoutedEventArgs e)
    {
        // The Tag must be a string holding whole minutes, e.g. "30"; any other Tag does nothing.
        if (sender is not MenuFlyoutItem btn) return;
        if (btn.Tag is not string s || !int.TryParse(s, out var minutes)) return;
        var (ok, msg) = await App.AgentApi.ExtendSessionAsync(minutes, default);
        if (ok)
        {
            // The success toast formats the minutes into the localized body; then a fresh snapshot
            // is fetched, and if that fetch fails the old snapshot stays.
            NotificationService.ShowInfo(Localizer.L("dash.extended"), string.Format(Localizer.L("dash.extendedBody"), minutes));
            // Refresh the billing snapshot so the FE shows the new end-time without waiting
            // for the next billing event.
            try { ApplyBilling(await App.AgentApi.GetCurrentBillingAsync(default)); } catch { }
        }
        else
        {
            // The server message is shown when there is one; otherwise a generic localized failure
            // text is used.
            NotificationService.ShowError(Localizer.L("common.error"), string.IsNullOrEmpty(msg) ? Localizer.L("dash.extendFailed") : msg);
        }
    }

    /// <summary>Timer label: closes-at countdown (PACKAGE / known end time) or elapsed time.
    /// The countdown is clamped at zero and the label switches to "ended".</summary>
    private void UpdateTimerText()
    {
        // With no session neither the timer nor the balance and amount are refreshed here.
        if (_billing is null) return;
        long elapsedMs = CurrentElapsedMs();

        // Backend EndTime has priority.
        long? msLeft = null;
        // A known end time from App.SessionEndsAt wins; it is subtracted from UtcNow, e.g. an end
        // 90 seconds ahead gives 90000 ms left.
        if (App.SessionEndsAt is { } endsAt)
        {
            msLeft = (long)(endsAt - DateTime.UtcNow).TotalMilliseconds;
        }
        else if ((_billing.Tariff?.BillingType ?? _billing.BillingType ?? "").ToUpperInvariant() == "PACKAGE"
                 && _billing.Tariff?.PackageDuration is int pkgMin && pkgMin > 0)
        {
            // Fallback: package duration minus elapsed time.
            msLeft = (long)pkgMin * 60_000L - elapsedMs;
        }

        // Package fallback example: 60 minutes with 45:30 elapsed gives 3600000 − 2730000 = 870000
        // ms, shown as "00:14:30".
        if (msLeft is long remainingMs)
        {
            // An overrun is shown as 00:00:00 and the label switches to ended; it stays that way
            // until ApplyBilling sets the label again.
            var remaining = Math.Max(remainingMs, 0);
            var ts = TimeSpan.FromMilliseconds(remaining);
            // Hours come from TotalHours so they don't wrap at a day, e.g. 26 hours shows as
            // "26:00:00".
            SessionTimer.Text = $"{(int)ts.TotalHours:00}:{ts.Minutes:00}:{ts.Seconds:00}";
            if (remaining <= 0) SessionLabel.Text = Localizer.L("dash.sessionEnded");
        }
        else
        {
            // Count-up mode is used when there is no end time and the session is not a package
            // with a positive duration, e.g. per-minute sessions.
            var ts = TimeSpan.FromMilliseconds(elapsedMs);
            SessionTimer.Text = $"{(int)ts.TotalHours:00}:{ts.Minutes:00}:{ts.Seconds:00}";
        }

        // Running these every tick also re-checks the low-balance state each second.
        UpdateBalanceText();
        UpdateSessionAmountText();
    }

    /// <summary>"{TariffName} · {price} / {unit}".</summary>
    private static string BuildTariffLine(mimeNo.Core.Models.CurrentBillingDto b)
    {
        // The name falls back from the tariff name to the billing type and then to a localized
        // generic label.
        var name = b.Tariff?.Name ?? b.BillingType ?? Localizer.L("dash.tariff");
        string? currency = App.StationContext.Theme?.Currency;
        // The tariff's billing type takes precedence over the snapshot's.
        var bt = (b.Tariff?.BillingType ?? b.BillingType ?? string.Empty).ToUpperInvariant();
        // Per-minute tariffs show the hourly price; without EffHourly they fall through to the
        // session-total line.
        if (bt == "PER_MINUTE" && b.Tariff?.EffHourly is int hourly)
            return $"{name} · {CurrencyFormatter.Format(hourly, currency)} / {Localizer.L("dash.perHour")}";
        // Packages show the price per N minutes when a duration is known, and the price alone
        // otherwise.
        if (bt == "PACKAGE" && b.Tariff?.EffPackage is int pkg)
        {
            return b.Tariff?.PackageDuration is int minutes
                ? $"{name} · {CurrencyFormatter.Format(pkg, currency)} / {minutes} {Localizer.L("common.minShort")}"
                : $"{name} · {CurrencyFormatter.Format(pkg, currency)}";
        }
        if (bt == "TIME_WINDOW" && b.Tariff?.EffWindow is int win)
            return $"{name} · {CurrencyFormatter.Format(win, currency)}";
        // Fallback for unknown types or missing prices: the session total, e.g. a per-minute
        // snapshot with no hourly price.
        return $"{name} · {CurrencyFormatter.Format(b.TotalAmount, currency)}";
    }

    // Kiosk-friendly: clicking a category navigates to its main screen via shell sidebar tag.
    private void OnCategoryPressed(object sender, PointerRoutedEventArgs e)
    {
        // The element's string Tag is the screen key handed to the shell; nothing happens when
        // there is no tag or no current shell.
        if (sender is FrameworkElement fe && fe.Tag is string tag)
        {
            ShellPage.Current?.NavigateScreen(tag);
        }
    }

    // Popular games — top games, filtered client-side to the games present in the library.
    private async Task LoadPopularGamesAsync()
    {
        try
        {
            // Asks for the top 8 games; the count can shrink after the library filter.
            var top = await App.AgentApi.GetTopGamesAsync(8, default);
            if (top != null && top.Length > 0)
            {
                // Зоно-фильтр: оставляем только игры, которые есть в библиотеке станции.
                try
                {
                    // If the library fetch fails, the unfiltered top list is kept; a null library
                    // also leaves it unfiltered.
                    var lib = await App.AgentApi.GetLibraryAsync(default);
                    if (lib != null)
                    {
                        // Matching on GameId ignores case.
                        var allowed = new HashSet<string>(lib.Select(g => g.GameId), StringComparer.OrdinalIgnoreCase);
                        top = top.Where(t => allowed.Contains(t.GameId)).ToArray();
                    }
                }
                catch (Exception ex)
                {
                    AgentLogger.Warn("Popular games zone-filter skipped: " + ex.Message);
                }
            }
            // The section is hidden when nothing is left after filtering.
            if (top == null || top.Length == 0)
            {
                // Nothing played recently — hide the whole section (no static fallback now
                // that the strip is backend-driven).
                PopularGamesHeader.Visibility = Visibility.Collapsed;
                PopularGamesGrid.Visibility = Visibility.Collapsed;
                return;
            }

            // The two brushes are shared by all items: the first three ranks get red dots and the
            // rest gray.
            var red = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xFF, 0x3B, 0x3B));
            var gray = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x9A, 0x9A, 0xA5));

            _popular = new List<PopularGameItem>();
            for (int i = 0; i < top.Length; i++)
            {
                var t = top[i];
                // Name falls back from Name to Slug to "—"; Genre holds the localized play count
                // and Badge holds the play time.
                _popular.Add(new PopularGameItem
                {
                    GameId = t.GameId,
                    Name = string.IsNullOrWhiteSpace(t.Name) ? (string.IsNullOrWhiteSpace(t.Slug) ? "—" : t.Slug) : t.Name,
                    Genre = string.Format(Localizer.L("dash.sessionsCount"), t.PlayCount),
                    Badge = FormatPlayTime(t.TotalSeconds),
                    IconUrl = t.IconUrl,
                    DotColor = i < 3 ? red : gray,
                });
            }

            PopularGamesGrid.ItemsSource = _popular;
            PopularGamesHeader.Visibility = Visibility.Visible;
            // Covers are then fetched one per item without awaiting, so the grid appears before
            // its images.
            PopularGamesGrid.Visibility = Visibility.Visible;

            // Fire-and-forget cover downloads.
            foreach (var item in _popular)
                _ = LoadCoverAsync(item);
        }
        catch (Exception ex)
        {
            AgentLogger.Warn("Popular games load failed: " + ex.Message);
            PopularGamesHeader.Visibility = Visibility.Collapsed;
            PopularGamesGrid.Visibility = Visibility.Collapsed;
        }
    }

    // Единый прогресс запуска — карточка с ИДУЩИМ запуском.
    private PopularGameItem? _launchingPopular;

    /// <summary>
    /// Only the card in _launchingPopular reacts; Idle clears its ring and status and releases it,
    /// and other stages show the localized text for the stage, or nothing if the stage has no key.
    /// </summary>
    private void OnLaunchProgress(Core.Services.LaunchStage stage)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            var item = _launchingPopular;
            if (item is null) return;
            if (stage == Core.Services.LaunchStage.Idle)
            {
                item.IsLaunching = false;
                item.LaunchStatus = "";
                _launchingPopular = null;
                return;
            }
            var key = Core.Services.LaunchProgress.TextKey(stage);
            item.LaunchStatus = key is null ? "" : Core.Helpers.Localizer.L(key);
        });
    }

    // Dashboard popular piniyasi bosilganda cover dots rotate + foot text statusga almashadi.
    private async void OnGamePlayClick(object sender, RoutedEventArgs e)
    {
        // The Tag holds the bound PopularGameItem itself; items without a GameId are ignored.
        if (sender is not FrameworkElement fe) return;
        if (fe.Tag is not PopularGameItem item || string.IsNullOrEmpty(item.GameId)) return;

        // Bitta vaqtda bitta launch.
        if (_launchingPopular == item) return;
        // A second click on the card already launching returns above; a click on another card
        // resets the previous card's visuals, and the earlier handler then skips its own reset
        // because it no longer owns _launchingPopular.
        var prev = _launchingPopular;
        if (prev != null)
        {
            prev.IsLaunching = false;
            prev.LaunchStatus = "";
        }
        _launchingPopular = item;
        item.IsLaunching = true;
        item.LaunchStatus = Core.Helpers.Localizer.L("launch.stage.starting");

        try
        {
            AgentLogger.Info($"Dashboard: launch popular game {item.GameId}.");
            await App.GameLauncher.LaunchAsync(item.GameId, true);
            // Polls every 250 ms until a game is running, launch progress goes inactive, another
            // card takes over, or the LaunchProgress.Ceiling deadline passes.
            var deadline = DateTime.UtcNow + Core.Services.LaunchProgress.Ceiling;
            while (DateTime.UtcNow < deadline
                   && !App.IsGameRunning && Core.Services.LaunchProgress.IsActive
                   && _launchingPopular == item)
                await Task.Delay(250);
            // Resets the card only if it still owns the launch slot, so it doesn't clear a newer
            // launch.
            if (_launchingPopular == item)
            {
                item.IsLaunching = false;
                item.LaunchStatus = "";
                _launchingPopular = null;
            }
        }
        catch (Exception ex)
        {
            AgentLogger.Warn($"Popular game launch failed: {ex.Message}");
            // The same ownership check as on success, so a failure doesn't clear another card's
            // progress.
            if (_launchingPopular == item)
            {
                item.IsLaunching = false;
                item.LaunchStatus = "";
                _launchingPopular = null;
            }
        }
    }

    /// <summary>
    /// Does nothing for a blank URL or a null image; the assignment is queued on the UI dispatcher,
    /// and the Cover setter raises PropertyChanged so the bound image updates.
    /// </summary>
    private async Task LoadCoverAsync(PopularGameItem item)
    {
        if (string.IsNullOrWhiteSpace(item.IconUrl)) return;
        try
        {
            var img = await Core.Helpers.RemoteImageCache.LoadAsync(item.IconUrl);
            if (img is null) return;
            _dispatcher.TryEnqueue(() => { item.Cover = img; });
        }
        catch (Exception ex)
        {
            AgentLogger.Warn($"Cover load failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Examples: 0 gives "0 min"; 125 gives "2 min" by integer division; 3600 gives "1 h"; 5400
    /// gives "1.5 h".
    /// </summary>
    private static string FormatPlayTime(long totalSeconds)
    {
        if (totalSeconds <= 0) return "0 " + Localizer.L("common.minShort");
        if (totalSeconds < 3600) return $"{totalSeconds / 60} {Localizer.L("common.minShort")}";
        return $"{totalSeconds / 3600.0:0.#} {Localizer.L("common.hourShort")}";
    }

    // ──────────────────────────────────────────────
    // Display item — popular games strip.
    // ──────────────────────────────────────────────
    public sealed class PopularGameItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Display row for one popular game: the init-only fields are fixed at creation, while
        /// Cover, IsLaunching and LaunchStatus change later and raise PropertyChanged for the bound
        /// template.
        /// </summary>
        public string GameId { get; init; } = string.Empty;
        public string? IconUrl { get; init; } // remote URL — loaded lazily in LoadCoverAsync

        private ImageSource? _cover;
        /// <summary>
        /// Assigning the same instance again raises nothing.
        /// </summary>
        public ImageSource? Cover { get => _cover; set { if (ReferenceEquals(_cover, value)) return; _cover = value; Raise(nameof(Cover)); } }

        public string Name { get; init; } = string.Empty;
        public string Genre { get; init; } = string.Empty;
        public string Badge { get; init; } = string.Empty;            // play time, e.g. "4 h"
        public Brush DotColor { get; init; } = new SolidColorBrush(Windows.UI.Color.FromArgb(0xff, 0x9a, 0x9a, 0xa5));

        public int ProgressPercent => 0;
        public Visibility ProgressVisibility => Visibility.Collapsed;

        private bool _isLaunching;
        public string ActionGlyph => "\uE768"; // Play triangle
        public string ActionLabel => Localizer.L("act.play");
        public bool IsLaunching
        {
            get => _isLaunching;
            set
            {
                // The two visibility properties derive from _isLaunching, so all three
                // notifications are raised on each real change.
                if (_isLaunching == value) return;
                _isLaunching = value;
                Raise(nameof(IsLaunching));
                Raise(nameof(LaunchRingVisibility));
                Raise(nameof(ActionContentVisibility));
            }
        }
        /// <summary>
        /// The ring and the normal play content are mutually exclusive: exactly one is visible.
        /// </summary>
        public Visibility LaunchRingVisibility => _isLaunching ? Visibility.Visible : Visibility.Collapsed;
        public Visibility ActionContentVisibility => _isLaunching ? Visibility.Collapsed : Visibility.Visible;

        // Карточка ИДУЩЕГО запуска — этап («Загрузка…»/«Синхронизация…»).
        private string _launchStatus = "";
        /// <summary>
        /// Set to a localized stage text during a launch and to empty when it ends; unchanged
        /// values raise nothing.
        /// </summary>
        public string LaunchStatus
        {
            get => _launchStatus;
            set { if (_launchStatus == value) return; _launchStatus = value; Raise(nameof(LaunchStatus)); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Raise(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    // Типизированная плитка тарифа. Id/Активность — для подсветки тарифа сессии.
    public sealed class TariffItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Tile view model for one tariff: the text fields are fixed by From, only IsActive
        /// changes, and the unit line collapses when UnitText is empty.
        /// </summary>
        public Visibility UnitVisibility => string.IsNullOrEmpty(UnitText) ? Visibility.Collapsed : Visibility.Visible;
        public string Id { get; init; } = "";
        public string Name { get; init; } = "";
        public string TypeBadge { get; init; } = "";
        public string PriceText { get; init; } = "";
        public string UnitText { get; init; } = "";
        public Brush BadgeBg { get; init; } = new SolidColorBrush(Windows.UI.Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF));
        public Brush BadgeFg { get; init; } = new SolidColorBrush(Windows.UI.Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF));

        private bool _active;
        public bool IsActive
        {
            get => _active;
            // The border and ACTIVE marker derive from _active, so each change notifies all four
            // bindings.
            set { if (_active == value) return; _active = value; Raise(nameof(IsActive)); Raise(nameof(BorderBrush)); Raise(nameof(BorderThickness)); Raise(nameof(ActiveVisibility)); }
        }
        /// <summary>
        /// The brush resources are looked up on each read, which happens after every IsActive
        /// notification.
        /// </summary>
        public Brush BorderBrush => _active
            ? (Brush)Microsoft.UI.Xaml.Application.Current.Resources["BrandRedBrush"]
            : (Brush)Microsoft.UI.Xaml.Application.Current.Resources["SurfaceBorderBrush"];
        public Thickness BorderThickness => new(_active ? 2 : 1);
        public Visibility ActiveVisibility => _active ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Maps a tariff to badge, price and unit texts by its billing type, upper-cased so the
        /// match ignores case; missing prices show as 0.
        /// </summary>
        public static TariffItem From(mimeNo.Core.Models.TariffDto t, string? currency)
        {
            string badge, price, unit;
            var type = (t.BillingType ?? "").ToUpperInvariant();
            switch (type)
            {
                case "PER_MINUTE":
                    badge = Localizer.L("tariff.perMinute");
                    price = CurrencyFormatter.Format(t.EffHourly ?? 0, currency);
                    // The unit line names the per-minute price only when it is positive; otherwise
                    // a variant without a minute price is used.
                    unit = t.EffPerMinute is > 0
                        ? string.Format(Localizer.L("tariff.descPerMinute"), CurrencyFormatter.Format(t.EffPerMinute.Value, currency))
                        : Localizer.L("tariff.descPerMinuteNoMin");
                    break;
                case "PACKAGE":
                    badge = Localizer.L("tariff.package");
                    price = CurrencyFormatter.Format(t.EffPackage ?? 0, currency);
                    // The package unit line uses FormatDuration, e.g. 90 minutes becomes "1.5 h";
                    // without a duration it is empty and hidden.
                    unit = t.PackageDuration is int mins
                        ? string.Format(Localizer.L("tariff.descPackage"), FormatDuration(mins))
                        : "";
                    break;
                case "TIME_WINDOW":
                    badge = Localizer.L("tariff.window");
                    price = CurrencyFormatter.Format(t.EffWindow ?? 0, currency);
                    // The window line appears only when both ends of the window are given.
                    unit = !string.IsNullOrEmpty(t.WindowFrom) && !string.IsNullOrEmpty(t.WindowTo)
                        ? string.Format(Localizer.L("tariff.descWindow"), t.WindowFrom, t.WindowTo)
                        : "";
                    break;
                default:
                    // Unknown types show their raw upper-cased name as the badge, and the price is
                    // EffHourly, then EffPackage, then 0.
                    badge = string.IsNullOrEmpty(type) ? Localizer.L("dash.tariff") : type;
                    price = CurrencyFormatter.Format(t.EffHourly ?? t.EffPackage ?? 0, currency);
                    unit = "";
                    break;
            }
            return new TariffItem
            {
                Id = t.Id,
                Name = string.IsNullOrWhiteSpace(t.Name) ? Localizer.L("dash.tariff") : t.Name!,
                TypeBadge = badge,
                PriceText = price,
                UnitText = unit,
            };
        }

        /// <summary>
        /// Examples: 45 gives "45 min", 60 gives "1 h", 150 gives "2.5 h".
        /// </summary>
        private static string FormatDuration(int minutes)
            => minutes < 60 ? $"{minutes} {Localizer.L("common.minShort")}"
                            : $"{minutes / 60.0:0.#} {Localizer.L("common.hourShort")}";

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Raise(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    // ──────────────────────────────────────────────
    // Color helpers.
    // ──────────────────────────────────────────────
    private static SolidColorBrush Solid(string hex) => new(Hx(hex));
    /// <summary>
    /// Solid builds a new brush on each call from the hex text parsed by ColorUtil.Hex.
    /// </summary>
    private static Windows.UI.Color Hx(string hex) => mimeNo.Core.Helpers.ColorUtil.Hex(hex);
}
