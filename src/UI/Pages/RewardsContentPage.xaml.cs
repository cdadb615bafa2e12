/*
 * Shows the customer's loyalty point balance and a grid of reward cards fetched from the agent
 * API, with each card built in code rather than from a XAML template. On navigation the page
 * writes the cached balance at once and starts the fetch without waiting for it. The fetch then
 * either shows the empty state or hands a list of finished cards to the grid. Each card's redeem
 * button carries its reward id in Tag; the click handler reads that id to redeem the reward, then
 * refreshes the profile store and rewrites the balance. Two small helpers turn resource keys or
 * hex strings into solid brushes.
 */
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;
using mimeNo.UI.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace mimeNo.UI.Pages;

public sealed partial class RewardsContentPage : Page
{
    public RewardsContentPage() => InitializeComponent();

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // A missing store, profile or points value shows 0, so the balance appears from cached
        // data before any network call.
        PointsText.Text = CurrencyFormatter.Num(App.CustomerProfileStore?.Current?.LoyaltyPoints ?? 0);
        // The task is discarded so navigation completes without waiting for the rewards fetch; the
        // grid fills in when the fetch returns.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        var rewards = await App.AgentApi.GetRewardsAsync();
        // A null response and a zero-length one are handled the same way: the empty state appears
        // and any earlier cards are cleared from the grid.
        if (rewards == null || rewards.Length == 0)
        {
            EmptyState.Visibility = Visibility.Visible;
            RewardsGrid.ItemsSource = null;
            return;
        }

        EmptyState.Visibility = Visibility.Collapsed;

        // Cards are fully built here and passed as finished elements, so the grid shows them
        // directly instead of generating items from data.
        var cards = new List<FrameworkElement>();
        foreach (var r in rewards) cards.Add(BuildCard(r));
        RewardsGrid.ItemsSource = cards;
    }

    /// <summary>
    /// Builds a fixed 240 by 300 card with four rows: a 150-pixel image area, the title, a
    /// star-sized description row, and the cost and redeem row.
    /// </summary>
    private FrameworkElement BuildCard(AgentRewardDto r)
    {
        var card = new Border
        {
            Width = 240,
            Height = 300,
            CornerRadius = new CornerRadius(18),
            Margin = new Thickness(0, 0, 16, 16),
            Background = (Brush)Application.Current.Resources["SurfaceBrush"],
            BorderBrush = (Brush)Application.Current.Resources["SurfaceBorderBrush"],
            BorderThickness = new Thickness(1),
        };

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(150) });        // image
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });            // title
        // The star row takes whatever height the other rows leave, which keeps the bottom row at
        // the card's base even when no description is added.
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // desc
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });            // bottom

        // Image (no emoji — just a subtle gradient backdrop when nothing to show).
        var imageArea = new Border
        {
            CornerRadius = new CornerRadius(18, 18, 0, 0),
        };
        // Only a non-blank string that parses as an absolute URI becomes the image; a blank,
        // relative or malformed value falls through to the placeholder.
        if (!string.IsNullOrWhiteSpace(r.ImageUrl) &&
            Uri.TryCreate(r.ImageUrl, UriKind.Absolute, out var uri))
        {
            imageArea.Background = new ImageBrush
            {
                ImageSource = new BitmapImage(uri),
                Stretch = Stretch.UniformToFill,
            };
        }
        else
        {
            // Gold-gradient placeholder with an icon so the card never
            // looks empty — and never shows emoji.
            imageArea.Background = (Brush)Application.Current.Resources["GoldGradient"];
            imageArea.Child = new FontIcon
            {
                Glyph = "\uEB51",
                FontSize = 44,
                Foreground = Solid("#5A3A00"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
        }
        Grid.SetRow(imageArea, 0);
        grid.Children.Add(imageArea);

        // Title
        var titleText = new TextBlock
        {
            Text = r.Title,
            Margin = new Thickness(16, 12, 16, 2),
            FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)Application.Current.Resources["HeadingFont"],
            FontWeight = FontWeights.Bold,
            FontSize = 15,
            Foreground = Solid("#FFFFFF"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 2,
        };
        Grid.SetRow(titleText, 1);
        grid.Children.Add(titleText);

        // Description
        if (!string.IsNullOrWhiteSpace(r.Description))
        {
            // A blank description adds nothing here, so row 2 stays empty and the star sizing
            // simply absorbs its space.
            var descText = new TextBlock
            {
                Text = r.Description,
                Margin = new Thickness(16, 0, 16, 0),
                FontSize = 12,
                Foreground = Res("TextSecondaryBrush"),
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 3,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetRow(descText, 2);
            grid.Children.Add(descText);
        }

        // Bottom row: points cost · redeem button
        var bottom = new Grid
        {
            Margin = new Thickness(16, 10, 16, 14),
            ColumnSpacing = 10,
        };
        bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var costPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        costPanel.Children.Add(new FontIcon
        {
            Glyph = "\uEB51",
            FontSize = 14,
            Foreground = Res("GoldBrush"),
        });
        // The localized cost template receives CostPoints as its first format argument.
        costPanel.Children.Add(new TextBlock
        {
            Text = string.Format(Localizer.L("rewards.cost"), r.CostPoints),
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            Foreground = Res("GoldBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        Grid.SetColumn(costPanel, 0);
        bottom.Children.Add(costPanel);

        // An unavailable reward gets the out-of-stock label and a disabled button, so its click
        // handler cannot run.
        var redeemBtn = new Button
        {
            Content = r.Available ? Localizer.L("rewards.redeem") : Localizer.L("rewards.outOfStock"),
            IsEnabled = r.Available,
            Background = (Brush)Application.Current.Resources["BrandRedGradient"],
            Foreground = Solid("#FFFFFF"),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 8, 14, 8),
            FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)Application.Current.Resources["BodyFontSemiBold"],
            FontSize = 13,
            Tag = r.Id,
        };
        // OnRedeemClick reads the reward id from this button's Tag and requires it to be a string.
        redeemBtn.Click += OnRedeemClick;
        Grid.SetColumn(redeemBtn, 1);
        bottom.Children.Add(redeemBtn);

        Grid.SetRow(bottom, 3);
        grid.Children.Add(bottom);

        card.Child = grid;
        return card;
    }

    private async void OnRedeemClick(object sender, RoutedEventArgs e)
    {
        // Any sender that is not a button with a string id is ignored.
        if (sender is not Button btn || btn.Tag is not string id) return;
        // Disabling the button before the await stops repeated clicks from sending a second redeem
        // request while the first is still pending.
        btn.IsEnabled = false;

        var (ok, _) = await App.CustomerService.RedeemRewardAsync(id);
        // On success the button stays disabled with the redeemed label, so the same card cannot be
        // redeemed again until the page reloads.
        if (ok)
        {
            btn.Content = Localizer.L("rewards.redeemed");
            NotificationService.ShowSuccess(Localizer.L("rewards.redeemed"), "");
            // Refresh balance readouts on this page.
            try
            {
                // Any exception from the refresh or the balance update is swallowed, which leaves
                // the earlier balance on screen.
                await App.CustomerProfileStore.RefreshAsync();
                PointsText.Text = CurrencyFormatter.Num(App.CustomerProfileStore?.Current?.LoyaltyPoints ?? 0);
            }
            catch { }
        }
        else
        {
            // On failure the button is re-enabled so the user can retry the redemption.
            btn.IsEnabled = true;
            NotificationService.ShowError(Localizer.L("common.error"), Localizer.L("common.tryAgain"));
        }
    }

    /// <summary>
    /// The resource under the key must be a SolidColorBrush; a gradient or any other brush type
    /// throws InvalidCastException.
    /// </summary>
    private static SolidColorBrush Res(string key) => (SolidColorBrush)Application.Current.Resources[key];

    /// <summary>
    /// Parses "#RRGGBB" or "#AARRGGBB". With six digits the alpha stays 0xFF, so "#FFFFFF" gives
    /// opaque white with alpha, red, green and blue all at 255.
    /// </summary>
    private static SolidColorBrush Solid(string hex)
    {
        hex = hex.TrimStart('#');
        byte a = 0xFF, r, g, b;
        // With eight digits the first pair becomes alpha and is dropped, so the remaining six
        // parse as red, green and blue just as a six-digit input does; fewer than six digits make
        // Substring throw.
        if (hex.Length == 8) { a = Convert.ToByte(hex.Substring(0, 2), 16); hex = hex.Substring(2); }
        r = Convert.ToByte(hex.Substring(0, 2), 16);
        g = Convert.ToByte(hex.Substring(2, 2), 16);
        b = Convert.ToByte(hex.Substring(4, 2), 16);
        return new SolidColorBrush(Windows.UI.Color.FromArgb(a, r, g, b));
    }
}
