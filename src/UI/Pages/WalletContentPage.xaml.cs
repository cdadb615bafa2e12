/*
 * Shows the customer's recent wallet transactions as a vertical list of cards. Each time the page
 * is navigated to, it fetches the first page of up to 50 transactions, clears the list and either
 * reveals the empty-state element or builds one bordered card per transaction. Each card puts the
 * type and local date on the left, and the signed amount and resulting balance on the right,
 * formatted in the station theme's currency.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using Microsoft.UI;
using mimeNo.Core.Models;
using mimeNo.Core.Services;
using System.Threading.Tasks;
using mimeNo.Core.Helpers;

namespace mimeNo.UI.Pages;

public sealed partial class WalletContentPage : Page
{
    public WalletContentPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The load is not awaited, so navigation finishes at once and the rows appear when the
        // fetch completes.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        var page = await App.CustomerService.GetTransactionsAsync(1, 50);
        // Clearing comes before the empty check, so rows from an earlier visit are removed even
        // when the new result is null or empty.
        RowsList.Children.Clear();
        if (page is null || page.Items.Count == 0)
        {
            EmptyState.Visibility = Visibility.Visible;
            return;
        }
        EmptyState.Visibility = Visibility.Collapsed;
        foreach (var t in page.Items) RowsList.Children.Add(BuildRow(t));
    }

    private FrameworkElement BuildRow(CustomerTransactionDto t)
    {
        var currency = App.StationContext.Theme?.Currency;
        // Zero counts as a credit, so a 0 amount shows as "+" in green.
        bool credit = t.Amount >= 0;
        var row = new Grid { ColumnSpacing = 14 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Left: type + date.
        var left = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(new TextBlock { Text = t.Type ?? "—", FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = Solid("#FFFFFF") });
        left.Children.Add(new TextBlock { Text = t.CreatedAt.ToLocalTime().ToString("dd MMM yyyy · HH:mm"), FontSize = 12, Foreground = Res("TextTertiaryBrush") });
        Grid.SetColumn(left, 0);
        row.Children.Add(left);

        // Right: amount + balance after.
        var right = new StackPanel { Spacing = 2, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        // The amount is formatted as its absolute value and the sign is added here: -25 becomes
        // "−" followed by the formatted 25. The same credit flag picks green or the brand red.
        string sign = credit ? "+" : "−";
        right.Children.Add(new TextBlock
        {
            Text = sign + CurrencyFormatter.Format(Math.Abs(t.Amount), currency),
            FontFamily = (FontFamily)Application.Current.Resources["HeadingFontBlack"],
            FontWeight = Microsoft.UI.Text.FontWeights.Black,
            FontSize = 15,
            HorizontalAlignment = HorizontalAlignment.Right,
            Foreground = credit ? Solid("#34D399") : (Brush)Application.Current.Resources["BrandRedBrightBrush"]
        });
        right.Children.Add(new TextBlock
        {
            Text = CurrencyFormatter.Format(t.BalanceAfter, currency),
            FontSize = 11.5,
            Foreground = Res("TextTertiaryBrush"),
            HorizontalAlignment = HorizontalAlignment.Right
        });
        Grid.SetColumn(right, 1);
        row.Children.Add(right);

        return new Border
        {
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(16, 12, 16, 12),
            Background = (Brush)Application.Current.Resources["SurfaceBrush"],
            BorderBrush = (Brush)Application.Current.Resources["SurfaceBorderBrush"],
            BorderThickness = new Thickness(1),
            Child = row
        };
    }

    /// <summary>
    /// The cast throws if the key is missing or the resource is not a solid brush.
    /// </summary>
    private static SolidColorBrush Res(string key) => (SolidColorBrush)Application.Current.Resources[key];
    private static SolidColorBrush Solid(string hex)
    {
        // Takes 6 or 8 hex digits, with or without a leading '#'. With 8 digits the first pair is
        // alpha; otherwise alpha is 255. Tracing "#34D399": a=255, r=0x34, g=0xD3, b=0x99.
        hex = hex.TrimStart('#'); byte a = 255;
        if (hex.Length == 8) { a = Convert.ToByte(hex[..2], 16); hex = hex[2..]; }
        return new SolidColorBrush(Windows.UI.Color.FromArgb(a, Convert.ToByte(hex[..2], 16), Convert.ToByte(hex[2..4], 16), Convert.ToByte(hex[4..6], 16)));
    }
}
