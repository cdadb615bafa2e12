/*
 * Lists tournaments from App.AgentApi as code-built cards, rebuilt each time the page is navigated
 * to. LoadAsync clears the list, then either shows the empty state or adds one card per tournament
 * from BuildCard. Each card holds a status badge, optional game name, title, optional meta chips
 * and, for upcoming tournaments, a register button carrying the tournament id in its Tag.
 * OnRegisterClick reads that id back to call App.CustomerService. Colors come from application
 * resources via Res or from hex strings parsed by Solid.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;
using mimeNo.UI.Services;
using Windows.UI;

namespace mimeNo.UI.Pages
{
    public sealed partial class TournamentsContentPage : Page
    {
        public TournamentsContentPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // The task is discarded, so navigation does not wait for the load and the page gives
            // it no error handling of its own.
            _ = LoadAsync();
        }

        private async Task LoadAsync()
        {
            var tournaments = await App.AgentApi.GetTournamentsAsync("ACTIVE,UPCOMING,FINISHED");
            // Clearing after the await means each navigation rebuilds the list rather than
            // appending to the previous cards.
            TournList.Children.Clear();

            // A null result and an empty array are treated the same: empty state shown, count
            // zero.
            if (tournaments == null || tournaments.Length == 0)
            {
                EmptyState.Visibility = Visibility.Visible;
                CountText.Text = "0";
                return;
            }

            EmptyState.Visibility = Visibility.Collapsed;
            CountText.Text = tournaments.Length.ToString();

            foreach (var t in tournaments)
                TournList.Children.Add(BuildCard(t));
        }

        private FrameworkElement BuildCard(AgentTournamentDto t)
        {
            // Theme may be null, in which case a null currency is passed to CurrencyFormatter.
            var currency = App.StationContext.Theme?.Currency;

            var card = new Border
            {
                CornerRadius = new CornerRadius(18),
                Padding = new Thickness(20),
                Background = (Brush)Application.Current.Resources["SurfaceBrush"],
                BorderBrush = (Brush)Application.Current.Resources["SurfaceBorderBrush"],
                BorderThickness = new Thickness(1)
            };

            var grid = new Grid { ColumnSpacing = 18 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = new StackPanel { Spacing = 8, VerticalAlignment = VerticalAlignment.Center };

            // Status + game row
            var topRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            // A missing status counts as UPCOMING, and the value is upper-cased, so lowercase
            // statuses still match the badge switch and the register check below.
            var status = (t.Status ?? "UPCOMING").ToUpperInvariant();
            topRow.Children.Add(StatusBadge(status));
            if (!string.IsNullOrWhiteSpace(t.Game))
                topRow.Children.Add(new TextBlock
                {
                    Text = t.Game,
                    FontSize = 12.5,
                    Foreground = Res("TextSecondaryBrush"),
                    VerticalAlignment = VerticalAlignment.Center
                });
            left.Children.Add(topRow);

            // Title
            left.Children.Add(new TextBlock
            {
                Text = t.Title,
                FontFamily = (FontFamily)Application.Current.Resources["HeadingFont"],
                FontWeight = FontWeights.Bold,
                FontSize = 19,
                Foreground = Solid("#FFFFFF"),
                TextTrimming = TextTrimming.CharacterEllipsis
            });

            // Meta chips
            var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18 };
            // The pattern "is > 0" skips the chip when the value is null as well as when it is
            // zero or negative.
            if (t.PrizePool is > 0)
                meta.Children.Add(MetaChip("\uE735", Localizer.L("tourn.prize") + ": " + CurrencyFormatter.Format(t.PrizePool.Value, currency), "#FFC24B"));
            // The localized slots text is a format string receiving SlotsTaken as argument 0 and
            // SlotsTotal as argument 1.
            if (t.SlotsTotal is > 0)
                meta.Children.Add(MetaChip("\uE716", string.Format(Localizer.L("tourn.slots"), t.SlotsTaken, t.SlotsTotal), "#9EE9C9"));
            // StartAt is shown converted to the machine's local time zone.
            if (t.StartAt is { } start)
                meta.Children.Add(MetaChip("\uE787", start.ToLocalTime().ToString("dd MMM · HH:mm"), "#B3FFFFFF"));
            left.Children.Add(meta);

            Grid.SetColumn(left, 0);
            grid.Children.Add(left);

            // Right — register button for upcoming
            if (status == "UPCOMING")
            {
                // Only an exact UPCOMING status gets this button; an unrecognised status still
                // shows the upcoming badge from StatusBadge but no button. Tag holds the id that
                // OnRegisterClick reads back.
                var btn = new Button
                {
                    Content = Localizer.L("tourn.register"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = (Brush)Application.Current.Resources["BrandRedGradient"],
                    Foreground = Solid("#FFFFFF"),
                    BorderThickness = new Thickness(0),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(22, 12, 22, 12),
                    FontFamily = (FontFamily)Application.Current.Resources["BodyFontSemiBold"],
                    FontSize = 14,
                    Tag = t.Id
                };
                btn.Click += OnRegisterClick;
                Grid.SetColumn(btn, 1);
                grid.Children.Add(btn);
            }

            card.Child = grid;
            return card;
        }

        private async void OnRegisterClick(object sender, RoutedEventArgs e)
        {
            // The handler proceeds only when the sender is a Button whose Tag is a string;
            // otherwise it returns without any feedback.
            if (sender is not Button btn || btn.Tag is not string tid) return;
            // The button is disabled during the request to block repeat clicks. After success it
            // stays disabled with a registered label, and it is re-enabled only on failure.
            btn.IsEnabled = false;
            var result = await App.CustomerService.RegisterTournamentAsync(tid);
            if (result.Ok)
            {
                btn.Content = Localizer.L("tourn.registered");
                NotificationService.ShowSuccess(Localizer.L("tourn.registerOk"));
            }
            else
            {
                btn.IsEnabled = true;
                NotificationService.ShowError(Localizer.L("common.error"), Localizer.L("common.tryAgain"));
            }
        }

        private static FrameworkElement StatusBadge(string status)
        {
            // ACTIVE and FINISHED have their own label and color; every other value, including
            // UPCOMING, falls to the upcoming style.
            var (text, hex) = status switch
            {
                "ACTIVE"   => (Localizer.L("tourn.stActive"), "#34D399"),
                "FINISHED" => (Localizer.L("tourn.stFinished"), "#8A93A6"),
                _          => (Localizer.L("tourn.stUpcoming"), "#5B8BFF"),
            };
            // The background reuses the text color with an alpha byte of hex 22 prepended. For
            // example, "#34D399" becomes "#2234D399", alpha 34 of 255, a faint tint of the same
            // hue.
            return new Border
            {
                Background = Solid("#22" + hex.TrimStart('#')),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 4, 10, 4),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = text,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Solid(hex),
                    CharacterSpacing = 60
                }
            };
        }

        private static FrameworkElement MetaChip(string glyph, string text, string hex)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, VerticalAlignment = VerticalAlignment.Center };
            panel.Children.Add(new FontIcon { Glyph = glyph, FontSize = 13, Foreground = Solid(hex) });
            panel.Children.Add(new TextBlock
            {
                Text = text,
                FontSize = 12.5,
                Foreground = Res("TextSecondaryBrush"),
                VerticalAlignment = VerticalAlignment.Center
            });
            return panel;
        }

        /// <summary>
        /// The resource must be a SolidColorBrush, or the cast throws.
        /// </summary>
        private static SolidColorBrush Res(string key) => (SolidColorBrush)Application.Current.Resources[key];

        private static SolidColorBrush Solid(string hex)
        {
            // Accepts six hex digits (opaque) or eight with a leading alpha pair, with or without
            // '#'. For "#B3FFFFFF" the alpha is 0xB3, which is 179, and the remaining six digits
            // give white. Fewer than six digits make the substring calls throw.
            hex = hex.TrimStart('#');
            byte a = 255;
            if (hex.Length == 8) { a = Convert.ToByte(hex[..2], 16); hex = hex[2..]; }
            return new SolidColorBrush(Color.FromArgb(a,
                Convert.ToByte(hex[..2], 16),
                Convert.ToByte(hex.Substring(2, 2), 16),
                Convert.ToByte(hex.Substring(4, 2), 16)));
        }
    }
}
