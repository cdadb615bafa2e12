/*
 * Shows the customer's orders as a vertical list of card rows built in code. On navigation or an
 * outside Reload call, LoadAsync requests orders from the app's customer service with arguments 1
 * and 50, clears the list, and then either shows the empty-state element or adds one card per
 * order. BuildRow lays out each card using theme brushes and fonts from the application resources,
 * and StatusBadge and Solid supply colors that depend on the order's status.
 */
using System.Linq;
using mimeNo.Core.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using A = Microsoft.UI.Xaml.Application;

#pragma warning disable CS8618
namespace mimeNo.UI.Pages;

public sealed partial class OrdersContentPage : Page
{
    public OrdersContentPage() => InitializeComponent();

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Loading is started without being awaited, so navigation finishes before the rows appear.
        LoadAsync();
    }

    public void Reload() => LoadAsync();

    private async System.Threading.Tasks.Task LoadAsync()
    {
        var result = await App.CustomerService.GetOrdersAsync(1, 50);
        // The list is cleared only after the await, so old rows stay visible until new data
        // arrives, and each reload replaces the rows instead of adding to them.
        RowsList.Children.Clear();

        // A null result is handled the same way as an empty one.
        if (result == null || result.Items.Count == 0)
        {
            EmptyState.Visibility = Visibility.Visible;
            return;
        }

        EmptyState.Visibility = Visibility.Collapsed;
        foreach (var o in result.Items)
            RowsList.Children.Add(BuildRow(o));
    }

    private FrameworkElement BuildRow(CustomerOrderDto o)
    {
        // Currency is null when no theme is set, and it is passed to the formatter as it is.
        var cur = App.StationContext.Theme?.Currency;
        var grid = new Grid { ColumnSpacing = 14 };
        // The star column gives the remaining width to the details, and the auto column sizes
        // itself to the total so the amount is not squeezed.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        head.Children.Add(new TextBlock
        {
            Text = o.CreatedAt.ToLocalTime().ToString("dd MMM yyyy · HH:mm"),
            FontSize = 13,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = Solid("#FFFFFF"),
            VerticalAlignment = VerticalAlignment.Center
        });
        if (!string.IsNullOrWhiteSpace(o.Status))
            head.Children.Add(StatusBadge(o.Status));
        left.Children.Add(head);

        // At most four items are listed. For example, six items give four "Name ×Qty" entries
        // joined by " · ", and the next line adds " …".
        var items = string.Join(" · ", o.Items.Take(4).Select(it => $"{it.Name} ×{it.Quantity}"));
        if (o.Items.Count > 4) items += " …";
        left.Children.Add(new TextBlock
        {
            Text = items,
            FontSize = 12.5,
            Foreground = Res("TextSecondaryBrush"),
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        Grid.SetColumn(left, 0);
        grid.Children.Add(left);

        var total = new TextBlock
        {
            Text = mimeNo.Core.Helpers.CurrencyFormatter.Format(o.Total, cur),
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = (FontFamily)A.Current.Resources["HeadingFontBlack"],
            FontWeight = Microsoft.UI.Text.FontWeights.Black,
            FontSize = 16,
            Foreground = (Brush)A.Current.Resources["BrandRedBrightBrush"]
        };
        Grid.SetColumn(total, 1);
        grid.Children.Add(total);

        return new Border
        {
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(18, 14, 18, 14),
            Background = (Brush)A.Current.Resources["SurfaceBrush"],
            BorderBrush = (Brush)A.Current.Resources["SurfaceBorderBrush"],
            BorderThickness = new Thickness(1),
            Child = grid
        };
    }

    private static FrameworkElement StatusBadge(string status)
    {
        // Upper-casing makes the match case-insensitive, and any unrecognized status falls back to
        // blue.
        var hex = status.ToUpperInvariant() switch
        {
            "COMPLETED" or "DELIVERED" or "PAID" => "#34D399",
            "CANCELLED" or "FAILED" => "#FF6B6B",
            _ => "#5B8BFF"
        };
        // The "#22" prefix makes an eight-digit hex string, so Solid reads 0x22 as alpha. For
        // example, "#34D399" becomes "#2234D399", a faint tint behind text drawn in the full
        // color.
        return new Border
        {
            Background = Solid("#22" + hex.TrimStart('#')),
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(9, 3, 9, 3),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = status.ToUpperInvariant(),
                FontSize = 10.5,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = Solid(hex),
                CharacterSpacing = 40
            }
        };
    }

    /// <summary>
    /// The resource under the key must be a SolidColorBrush, otherwise the cast throws.
    /// </summary>
    private static SolidColorBrush Res(string key) => (SolidColorBrush)A.Current.Resources[key];

    private static SolidColorBrush Solid(string hex)
    {
        hex = hex.TrimStart('#');
        byte a = 255;
        // Six digits are read as opaque RRGGBB and eight as AARRGGBB. For example, "22FF6B6B"
        // gives alpha 0x22 (34) and leaves "FF6B6B" for the color channels.
        if (hex.Length == 8)
        {
            a = System.Convert.ToByte(hex[..2], 16);
            hex = hex[2..];
        }
        return new SolidColorBrush(Color.FromArgb(
            a,
            System.Convert.ToByte(hex.Substring(0, 2), 16),
            System.Convert.ToByte(hex.Substring(2, 2), 16),
            System.Convert.ToByte(hex.Substring(4, 2), 16)));
    }
}
