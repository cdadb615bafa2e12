/*
 * Shows a leaderboard page with three metric tabs, and the current user's row is pinned in a
 * separate slot. Navigation or a tab click records the chosen metric in _metric, restyles the tabs
 * and starts LoadAsync without awaiting it. LoadAsync fetches up to 50 rows for the "WEEK" period
 * and finds the largest value, which the share bars are scaled against. It then rebuilds every row
 * tile in code. Row content, share bars and value text all read _metric and _maxValue, so both
 * must be set before rows are built.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;

namespace mimeNo.UI.Pages
{
    /// <summary>
    /// "Все лидеры" — полный рейтинг клубных геймеров с личной позицией сверху.
    /// Собственные плитки строк: настоящий рейтинг, “ты” под выбранной меткой.
    /// </summary>
    public sealed partial class LeadersContentPage : Page
    {
        /// <summary>Макс. значение метрики на странице — нормировка полосы доли.</summary>
        private long _maxValue;

        public LeadersContentPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The metric code sent to the API. ApplyTabState and FormatValue recognise "PLAYTIME",
        /// "SPENT" and "POINTS", and "SPENT" is the tab selected when the page opens.
        /// </summary>
        private string _metric = "SPENT";

        protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Tabs and subtitle are styled before the data arrives, so the header is correct while
            // the request is still running.
            ApplyTabState();
            _ = LoadAsync();
        }

        private void OnMetricClick(object sender, RoutedEventArgs e)
        {
            // Only a Button whose Tag holds a metric string different from the current one
            // triggers a reload. Clicking the tab that is already active does nothing.
            if (sender is Button b && b.Tag is string m && m != _metric)
            {
                _metric = m;
                ApplyTabState();
                _ = LoadAsync();
            }
        }

        /// <summary>Активная вкладка метрики — акцент бренда; подпись под заголовком.</summary>
        private void ApplyTabState()
        {
            SetTab(TabPlaytime, _metric == "PLAYTIME");
            SetTab(TabSpent, _metric == "SPENT");
            SetTab(TabLoyalty, _metric == "POINTS");
            // Any metric other than "SPENT" or "POINTS" falls through to the playtime subtitle.
            SubtitleText.Text = _metric switch
            {
                "SPENT" => Localizer.L("lead.bySpent"),
                "POINTS" => Localizer.L("lead.byPoints"),
                _ => Localizer.L("lead.byPlaytime"),
            };
        }

        private static void SetTab(Button b, bool active)
        {
            // Inactive tabs get a fully transparent brush, because the leading 00 in the
            // eight-digit form is parsed as alpha by Solid.
            b.Background = active
                ? (Brush)Microsoft.UI.Xaml.Application.Current.Resources["BrandRedTintBrush"]
                : Solid("#00000000");
            b.Foreground = active
                ? (Brush)Microsoft.UI.Xaml.Application.Current.Resources["BrandRedBrightBrush"]
                : (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextSecondaryBrush"];
        }

        private async Task LoadAsync()
        {
            // The metric is captured before the await so the check below can tell whether this
            // response still matches the selected tab.
            var metric = _metric;
            var b = await App.AgentApi.GetLeaderboardAsync(metric, 50, "WEEK");
            // Another tab was selected while this request ran; that tab's own load fills the list.
            if (metric != _metric) return;
            // The list is cleared only after the staleness check, so an outdated response cannot
            // wipe the rows of the newer load.
            RowsList.Children.Clear();
            MeRow.Visibility = Visibility.Collapsed;

            // For a null result or an empty row list, the list stays empty, the pinned row stays
            // collapsed and only the empty state is shown.
            if (b == null || b.Rows.Count == 0)
            {
                EmptyState.Visibility = Visibility.Visible;
                return;
            }
            EmptyState.Visibility = Visibility.Collapsed;

            // The maximum must be known before any row is built, because BuildShareBar divides by
            // it. Starting from 0 means that if no value is above zero, _maxValue stays 0 and
            // every bar is drawn empty.
            _maxValue = 0;
            foreach (var r in b.Rows)
                if (r.Value > _maxValue) _maxValue = r.Value;

            foreach (var r in b.Rows)
                RowsList.Children.Add(BuildRow(r, b.Me != null && r.Rank == b.Me.Rank));

            if (b.Me != null)
            {
                // The pinned row gets the bare content grid with the "you" badge and no tile
                // border. Its share bar is scaled against the maximum of the listed rows.
                MeRow.Child = RowContent(b.Me, true);
                MeRow.Visibility = Visibility.Visible;
            }
        }

        /// <summary>Плитка строки: ранг · аватар · имя+бейдж · полоса доли · значение.</summary>
        private FrameworkElement BuildRow(AgentLeaderboardRowDto r, bool highlight) =>
            new Border
            {
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(16, 12, 16, 12),
                Background = highlight
                    ? (Brush)Microsoft.UI.Xaml.Application.Current.Resources["BrandRedTintBrush"]
                    : (Brush)Microsoft.UI.Xaml.Application.Current.Resources["SurfaceBrush"],
                BorderBrush = highlight
                    ? (Brush)Microsoft.UI.Xaml.Application.Current.Resources["BrandRedBorderBrush"]
                    : (Brush)Microsoft.UI.Xaml.Application.Current.Resources["SurfaceBorderBrush"],
                BorderThickness = new Thickness(1),
                Child = RowContent(r, false),
            };

        /// <summary>
        /// Builds a four-column grid: rank, avatar, then name with the share bar in a star column
        /// that takes the leftover width, then the formatted value.
        /// </summary>
        private UIElement RowContent(AgentLeaderboardRowDto r, bool isMe)
        {
            var grid = new Grid { ColumnSpacing = 14 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Ranks 1, 2 and 3 each get their own colour, and every other rank shares one.
            var rankColor = r.Rank switch { 1 => "#FFC24B", 2 => "#C8D2E0", 3 => "#E0884B", _ => "#8A93A6" };
            var rank = new TextBlock
            {
                Text = $"#{r.Rank}", MinWidth = 40, VerticalAlignment = VerticalAlignment.Center,
                FontFamily = (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["HeadingFontBlack"],
                FontWeight = FontWeights.Black, FontSize = 17,
                Foreground = Solid(rankColor),
            };
            Grid.SetColumn(rank, 0);
            grid.Children.Add(rank);

            // The avatar shows the first UTF-16 character of the name, upper-cased, or "?" when
            // the name is null or whitespace. A name starting with a space yields a blank avatar.
            var init = string.IsNullOrWhiteSpace(r.DisplayName) ? "?" : r.DisplayName[..1];
            var ava = new Border
            {
                Width = 36, Height = 36, CornerRadius = new CornerRadius(11),
                VerticalAlignment = VerticalAlignment.Center,
                Background = Solid("#1AFFFFFF"),
                Child = new TextBlock
                {
                    Text = init.ToUpperInvariant(), FontWeight = FontWeights.Bold,
                    Foreground = Solid("#FFFFFF"),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            };
            Grid.SetColumn(ava, 1);
            grid.Children.Add(ava);

            var nameRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
            nameRow.Children.Add(new TextBlock
            {
                Text = r.DisplayName, FontSize = 14.5, FontWeight = FontWeights.SemiBold,
                Foreground = Solid("#FFFFFF"),
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            });
            // The badge is added only for the pinned row. Listed rows pass false even when
            // highlighted.
            if (isMe)
                nameRow.Children.Add(new Border
                {
                    Background = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["BrandRedBorderBrush"],
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(7, 2, 7, 2),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = Localizer.L("lead.you"), FontSize = 10.5, FontWeight = FontWeights.SemiBold,
                        Foreground = Solid("#FFFFFF"),
                    },
                });

            var col = new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            col.Children.Add(nameRow);
            // The bar sits under the name, inside the same column, so it stretches with that star
            // width up to the track's MaxWidth.
            col.Children.Add(BuildShareBar(r.Value));
            Grid.SetColumn(col, 2);
            grid.Children.Add(col);

            var amount = new TextBlock
            {
                Text = FormatValue(r.Value), VerticalAlignment = VerticalAlignment.Center,
                FontFamily = (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["HeadingFontBlack"],
                FontWeight = FontWeights.Black, FontSize = 16,
                Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["BrandRedBrightBrush"],
            };
            Grid.SetColumn(amount, 3);
            grid.Children.Add(amount);

            return grid;
        }

        /// <summary>Полоска доли: заливка пропорциональна value/max.</summary>
        private FrameworkElement BuildShareBar(long value)
        {
            // Example: with max 2000 and value 500 the share is 0.25, so the columns become 0.25*
            // and 0.75* and the fill covers a quarter of the track. The clamp limits the pinned
            // value to a full bar when it exceeds the list maximum and limits negatives to an
            // empty bar. With max 0 the share is 0.
            var share = _maxValue > 0 ? Math.Clamp(value / (double)_maxValue, 0, 1) : 0;
            var track = new Grid { Height = 4, MaxWidth = 320, HorizontalAlignment = HorizontalAlignment.Left };
            track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(share, GridUnitType.Star) });
            track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - share, GridUnitType.Star) });
            var bg = new Border { CornerRadius = new CornerRadius(2), Background = Solid("#14FFFFFF") };
            // The background spans both columns so the whole track is visible. The fill is added
            // after it, so it draws on top, in column 0 only.
            Grid.SetColumnSpan(bg, 2);
            track.Children.Add(bg);
            var fill = new Border
            {
                CornerRadius = new CornerRadius(2),
                Background = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["BrandRedBrightBrush"],
            };
            Grid.SetColumn(fill, 0);
            track.Children.Add(fill);
            return track;
        }

        /// <summary>
        /// Formatting depends on _metric at call time. Spending uses the station theme's currency,
        /// which may be null through the ?. access. Playtime treats the value as seconds and shows
        /// hours with at most one decimal, so 5400 gives "1.5" and 7200 gives "2" followed by the
        /// short hour label. Points go through CurrencyFormatter.Num.
        /// </summary>
        private string FormatValue(long value) => _metric switch
        {
            "SPENT" => CurrencyFormatter.Format(value, App.StationContext.Theme?.Currency),
            "PLAYTIME" => $"{value / 3600.0:0.#} {Localizer.L("common.hourShort")}",
            _ => CurrencyFormatter.Num(value),
        };

        /// <summary>
        /// Expects "#RRGGBB" or "#AARRGGBB". With six digits alpha defaults to 0xFF. With eight,
        /// the first pair becomes alpha and is stripped, so "#80112233" gives alpha 0x80 with red
        /// 0x11, green 0x22 and blue 0x33.
        /// </summary>
        private static Microsoft.UI.Xaml.Media.SolidColorBrush Solid(string hex)
        {
            hex = hex.TrimStart('#');
            byte a = 0xFF;
            if (hex.Length == 8) { a = Convert.ToByte(hex.Substring(0, 2), 16); hex = hex.Substring(2); }
            return new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(
                a,
                Convert.ToByte(hex.Substring(0, 2), 16),
                Convert.ToByte(hex.Substring(2, 2), 16),
                Convert.ToByte(hex.Substring(4, 2), 16)));
        }
    }
}
