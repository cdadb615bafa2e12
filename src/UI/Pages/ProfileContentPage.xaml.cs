/*
 * Fills the profile page from a profile store and two service calls, building the session list in
 * code. The constructor paints whatever profile is cached and subscribes to change pushes, which
 * are marshalled to the UI thread. Once the page is loaded, it refreshes the profile, then loads
 * the stat tiles, then the first page of sessions, in that order. Populate owns the identity card
 * and XP bar, and LoadStatsAsync may overwrite the spent tile. LoadSessionsAsync adds rows 20 at a
 * time and appends a button that fetches the next page, while static helpers turn raw numbers,
 * times and hex strings into display text and brushes.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;
using Windows.UI;

namespace mimeNo.UI.Pages;

/// <summary>
/// Full Profile page in the panel's content column: avatar identity card, tier
/// badge, XP-to-next-level progress, stat tiles and session history. All live,
/// from <see cref="App.CustomerProfileStore"/> — push-driven plus a pull on load.
/// </summary>
public sealed partial class ProfileContentPage : Page
{
    /// <summary>
    /// The pending show-more button, if any. It is kept so the next page load can remove it before
    /// appending rows, which leaves at most one at the end of the list.
    /// </summary>
    private Button? _loadMoreBtn;
    /// <summary>
    /// Captured on the constructing thread, which is the page's UI thread, so store pushes can be
    /// posted back to it.
    /// </summary>
    private readonly DispatcherQueue _dispatcher = DispatcherQueue.GetForCurrentThread();
    /// <summary>
    /// Total page count from the latest sessions response. It decides whether the last row gets a
    /// separator and whether a show-more button is added.
    /// </summary>
    private int _sessionsTotalPages = 1;

    public ProfileContentPage()
    {
        InitializeComponent();
        // Show the cached profile right away, then keep it fresh.
        Populate(App.CustomerProfileStore.Current);
        // Unloaded removes this handler, so the store holds no reference to the page once it
        // leaves the tree.
        App.CustomerProfileStore.ProfileChanged += OnProfileChanged;
        Unloaded += (_, _) => App.CustomerProfileStore.ProfileChanged -= OnProfileChanged;
        Loaded += async (_, _) =>
        {
            try { await App.CustomerProfileStore.RefreshAsync(); } catch { /* offline → cached */ }
            // Stats and sessions run one after the other, and each catches and logs its own
            // errors, so a failed stats call still lets the history load.
            await LoadStatsAsync();
            await LoadSessionsAsync(1);
        };
    }

    /// <summary>
    /// TryEnqueue posts Populate to the captured dispatcher, so controls are touched only on the
    /// thread that owns them.
    /// </summary>
    private void OnProfileChanged(CustomerProfile p) =>
        _dispatcher.TryEnqueue(() => Populate(p));

    private void Populate(CustomerProfile? p)
    {
        // Prefer the profile name; fall back to the logged-in username.
        var cfg = App.ConfigManager.Current;
        var username = (!string.IsNullOrWhiteSpace(p?.Name)) ? p!.Name! : (cfg.LoggedInUsername ?? "—");
        ProfileName.Text = username;
        // Takes the first character after leading whitespace and uppercases it; a blank username,
        // such as an empty login, falls back to the dash.
        AvatarInitial.Text = char.ToUpperInvariant(username.TrimStart() is { Length: > 0 } t ? t[0] : '—').ToString();

        // Any non-blank tier shows the pro label, whatever its value.
        ProBadgeText.Text = !string.IsNullOrWhiteSpace(p?.Tier)
            ? Localizer.L("profile.proPlayer") : Localizer.L("profile.playerWord");

        var since = p is not null ? MemberSince(p.CreatedAt) : "—";
        // Without a profile, the line reads level 1, rank 0 and a dash for membership time.
        var level = p?.Level ?? 1;
        var rank = p?.GlobalRank ?? 0;
        MetaLine.Text = string.Format(Localizer.L("profile.levelLine"), level, rank, since);

        SpentTotalText.Text = p is not null ? FormatSpent(p.TotalSpent) : "—";

        // XP progress bar (horizontal, proportional via star columns).
        var xp = p?.Xp ?? 0;
        var next = p?.XpForNextLevel ?? 0;
        XpText.Text = $"{CurrencyFormatter.Num(xp)} XP";
        // Remaining XP is floored at 0, and the text is empty when no next-level threshold is
        // known.
        XpNextText.Text = next > 0
            ? string.Format(Localizer.L("profile.toNextLevel"), level + 1, Math.Max(0L, next - xp))
            : "";
        // Example: 300 XP of 1200 gives 25, so the columns split 25 to 75 stars. The floor of 2
        // keeps a visible sliver at zero XP or when there is no threshold, and XP past the
        // threshold clamps to 100, leaving the rest column at zero.
        var fillPercent = next > 0 ? Math.Clamp(xp / (double)next * 100.0, 2.0, 100.0) : 2.0;
        XpFillCol.Width = new GridLength(fillPercent, GridUnitType.Star);
        XpRestCol.Width = new GridLength(100.0 - fillPercent, GridUnitType.Star);
    }

    private async Task LoadStatsAsync()
    {
        try
        {
            var dto = await App.AgentApi.GetCustomerStatsAsync();
            // Null or empty data returns early, which leaves the overlay visible and the tiles as
            // they were.
            if (dto is null || !dto.HasData) return;
            TotalHoursText.Text = $"{dto.TotalHours ?? 0:0.#} {Localizer.L("common.hourShort")}";
            SessionsText.Text = CurrencyFormatter.Num(dto.SessionCount ?? 0);
            PointsText.Text = CurrencyFormatter.Num(dto.LoyaltyPoints ?? 0);
            // This replaces the profile-based spent total, but a later profile push runs Populate
            // and writes the profile value again.
            if (dto.TotalSpent.HasValue) SpentTotalText.Text = FormatSpent(dto.TotalSpent.Value);
            StatsOverlay.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            AgentLogger.Warn("Profile stats load failed: " + ex.Message);
        }
    }

    private async Task LoadSessionsAsync(int page)
    {
        try
        {
            // Asks for 20 sessions per page. If this call throws or returns null, nothing below
            // runs, so an existing show-more button stays in place and can be clicked again.
            var result = await App.CustomerService.GetSessionsAsync(page, 20);
            if (result is null) return;

            // Remove “Show more” before appending new rows (initial state may have a trailing item).
            if (_loadMoreBtn is not null)
            {
                SessionHistoryList.Children.Remove(_loadMoreBtn);
                _loadMoreBtn = null;
            }

            // Page 1 rebuilds the list from scratch, dropping any earlier rows or empty-state
            // text.
            if (page == 1)
                SessionHistoryList.Children.Clear();

            var pg = result.Pagination;
            // Server pagination wins; without it, the requested page and a total of 1 are assumed,
            // so no further button appears.
            var currentPage = pg?.Page ?? page;
            _sessionsTotalPages = pg?.TotalPages ?? 1;

            var items = result.Items;
            if (page == 1 && items.Count == 0)
            {
                SessionHistoryList.Children.Add(new TextBlock
                {
                    Text = Localizer.L("profile.noSessions"),
                    Foreground = Res("TextTertiaryBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 24, 0, 24),
                });
                return;
            }

            for (int i = 0; i < items.Count; i++)
            {
                var s = items[i];
                // Only the last item of the last page goes without a separator.
                var isLast = i == items.Count - 1 && currentPage >= _sessionsTotalPages;
                AddSessionRow(
                    s.StationLabel ?? "—",
                    FormatWhen(s.StartedAt),
                    FormatDuration(s.DurationSeconds),
                    FormatAmount(s.Amount),
                    isLast);
            }

            // “Load more” if there are further pages.
            if (currentPage < _sessionsTotalPages)
            {
                // Copied into a local, so the click handler asks for the page after the one just
                // shown.
                var next = currentPage + 1;
                _loadMoreBtn = new Button
                {
                    Content = Localizer.L("profile.showMore"),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    Background = Solid("#0FFFFFFF"),
                    Foreground = Res("TextSecondaryBrush"),
                    BorderBrush = Solid("#1FFFFFFF"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(11),
                    Padding = new Thickness(0, 11, 0, 11),
                    FontSize = 13,
                    Margin = new Thickness(8, 8, 8, 6),
                };
                // Each click starts a load that removes this button before adding rows, so the new
                // button replaces it rather than stacking below it.
                _loadMoreBtn.Click += async (_, _) => await LoadSessionsAsync(next);
                SessionHistoryList.Children.Add(_loadMoreBtn);
            }
        }
        catch (Exception ex)
        {
            AgentLogger.Warn("Sessions load failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Sessions older than yesterday are formatted with this culture, so month names come out in
    /// Russian whatever Localizer's language is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Ru = new("ru-RU");

    private static string FormatWhen(DateTimeOffset dt)
    {
        var local = dt.ToLocalTime();
        var today = DateTimeOffset.Now.Date;
        // Today and yesterday are calendar-date matches in local time, not 24-hour windows.
        if (local.Date == today) return string.Format(Localizer.L("profile.today"), local.ToString("HH:mm"));
        if (local.Date == today.AddDays(-1)) return string.Format(Localizer.L("profile.yesterday"), local.ToString("HH:mm"));
        return local.ToString("d MMMM · HH:mm", Ru);
    }

    private static string FormatDuration(long seconds)
    {
        // Example: 3725 seconds gives h 1 and m 2, shown as 1 with the hour unit and 02 with the
        // minute unit. Under an hour only minutes show, so 59 seconds reads as 0 minutes.
        var h = seconds / 3600;
        var m = (seconds % 3600) / 60;
        return h > 0 ? $"{h}{Localizer.L("common.hourShort")} {m:00}{Localizer.L("common.minShort")}" : $"{m}{Localizer.L("common.minShort")}";
    }

    private static string FormatAmount(long minorUnits)
    {
        // Minor units = 1/100 UZS → whole UZS.
        var uzs = minorUnits / 100.0m;
        return uzs.ToString("N0", CurrencyFormatter.SpaceGrouped) + " UZS";
    }

    /// <summary>
    /// One session row: a red tile, “PC N” + date, duration + amount.
    /// A separator follows unless it’s last.
    /// </summary>
    private void AddSessionRow(string pc, string when, string dur, string amount, bool last)
    {
        // The tile and details columns size to content while the star label column takes the
        // remaining width, which pushes the details to the right edge.
        var grid = new Grid { Padding = new Thickness(14) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // tile
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // label
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // details

        // 40px red tile.
        var tile = new Border
        {
            Width = 40,
            Height = 40,
            CornerRadius = new CornerRadius(11),
            Background = Solid("#26FF3B3B"),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new FontIcon { Glyph = "\uE7F4", FontSize = 16, Foreground = Res("BrandRedBrush") },
        };
        Grid.SetColumn(tile, 0);

        var name = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        name.Children.Add(new TextBlock { Text = pc, FontWeight = Microsoft.UI.Text.FontWeights.Bold, FontSize = 14, Foreground = Solid("#FFFFFF") });
        name.Children.Add(new TextBlock { Text = when, FontSize = 12, Foreground = Res("TextTertiaryBrush") });
        Grid.SetColumn(name, 1);

        var detail = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        detail.Children.Add(new TextBlock { Text = dur, FontWeight = Microsoft.UI.Text.FontWeights.Bold, FontSize = 14, Foreground = Res("BrandRedBrightBrush"), HorizontalAlignment = HorizontalAlignment.Right });
        detail.Children.Add(new TextBlock { Text = amount, FontSize = 12, Foreground = Res("TextTertiaryBrush"), HorizontalAlignment = HorizontalAlignment.Right });
        Grid.SetColumn(detail, 2);

        grid.Children.Add(tile);
        grid.Children.Add(name);
        grid.Children.Add(detail);
        SessionHistoryList.Children.Add(grid);
        // The separator is a 1-pixel Border added after the row as a sibling in the same list.
        if (!last)
            SessionHistoryList.Children.Add(new Border { Height = 1, Background = Solid("#10FFFFFF") });
    }

    /// <summary>
    /// Elapsed time as “X лет Y месяцев”, computed from the server's CreatedAt and
    /// the local clock. The year/month boundary hinges on the day-of-month: if we
    /// haven't reached the registration day yet this month, the current month
    /// doesn't count.
    /// Under a month shows “&lt;1 месяц”; under a year drops the years part.
    /// </summary>
    private static string MemberSince(DateTimeOffset created)
    {
        var now = DateTimeOffset.Now;
        // Example: created on day 15 of month 3, and now day 10 of month 1 two years later.
        // Twenty-four minus 2 gives 22, the day check drops it to 21, and the result is 1 year 9
        // months.
        var months = (now.Year - created.Year) * 12 + (now.Month - created.Month);
        if (now.Day < created.Day) months--;   // year/month threshold on the day-of-month
        // A creation time ahead of the local clock gives a negative count; clamping it makes the
        // text fall back to the under-a-month label.
        if (months < 0) months = 0;
        var years = months / 12;
        months %= 12;

        var parts = new List<string>();
        // Russian uses Plural's three forms, while every other language takes a single localized
        // unit word whatever the count.
        if (years > 0) parts.Add($"{years} {(Localizer.Language == "RU" ? Plural(years, "год", "года", "лет") : Localizer.L("profile.yearUnit"))}");
        if (months > 0) parts.Add($"{months} {(Localizer.Language == "RU" ? Plural(months, "месяц", "месяца", "месяцев") : Localizer.L("profile.monthUnit"))}");
        if (parts.Count == 0) parts.Add(Localizer.L("profile.lessMonth"));
        return string.Join(" ", parts);
    }

    static string Plural(int n, string one, string few, string many)
    {
        // Numbers ending in 1 (1, 21, 101) take the first form, and endings 2 to 4 (2, 22, 34)
        // take the second. The mod100 checks send 11 to 14 to the third form, which also covers 0
        // and 5 to 20.
        var mod10 = n % 10; var mod100 = n % 100;
        if (mod10 == 1 && mod100 != 11) return one;
        if (mod10 >= 2 && mod10 <= 4 && (mod100 < 10 || mod100 >= 20)) return few;
        return many;
    }

    /// <summary>
    /// Takes whole UZS as given, unlike FormatAmount's minor units. Example: 45 600 gives 45.6K
    /// UZS, while 999 stays as a grouped number.
    /// </summary>
    private static string FormatSpent(decimal v)
    {
        // The tile is narrow, so compress large totals (1 250 000 → “1.3M”) to
        // avoid wrapping to a second line. Whole sums just get space grouping.
        if (v >= 1_000_000m) return $"{v / 1_000_000m:0.#}M UZS";
        if (v >= 1000m) return $"{v / 1000m:0.#}K UZS";
        return $"{CurrencyFormatter.Num(v)} UZS";
    }

    private static SolidColorBrush Solid(string hex)
    {
        // Expects six or eight hex digits after an optional #. With eight, the first pair is
        // alpha; otherwise alpha stays fully opaque.
        hex = hex.TrimStart('#');
        byte a = 255;
        if (hex.Length == 8) { a = Convert.ToByte(hex[..2], 16); hex = hex[2..]; }
        return new SolidColorBrush(Color.FromArgb(a, Convert.ToByte(hex[..2], 16), Convert.ToByte(hex[2..4], 16), Convert.ToByte(hex[4..6], 16)));
    }

    /// <summary>
    /// Looks the key up in the application resources and casts the result, so the key must name a
    /// Brush or the cast throws.
    /// </summary>
    private static Brush Res(string key) => (Brush)Microsoft.UI.Xaml.Application.Current.Resources[key];
}
