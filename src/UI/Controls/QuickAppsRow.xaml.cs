/*
 * Builds a row of equal-width quick-app cards from App.QuickApps and rebuilds it whenever the
 * service raises AppsChanged. The handler is attached on Loaded and detached on Unloaded. Each
 * build re-resolves the list, clears the grid and adds one star column and one card per app, and
 * it collapses the control when the list is empty. A card's icon comes from PNG bytes, then from
 * an absolute URL, then from the first letter of the app's name. Pressing a card launches the app
 * stored in its Tag.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;
using mimeNo.Core.Services;

namespace mimeNo.UI.Controls;

/// <summary>
/// An evenly-spaced row of quick-app cards: a stretched grid of equal columns with
/// tinted rounded icon plates and name labels beneath. Populated from QuickAppsService.
/// </summary>
public sealed partial class QuickAppsRow : UserControl
{
    public QuickAppsRow()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            // Removing before adding means a control that loads more than once keeps a single
            // subscription.
            App.QuickApps.AppsChanged -= OnAppsChanged;
            App.QuickApps.AppsChanged += OnAppsChanged;
            await BuildAsync();
        };
        Unloaded += (_, _) => App.QuickApps.AppsChanged -= OnAppsChanged;
    }

    /// <summary>
    /// The list passed with the event is ignored, and the rebuild is queued on this control's
    /// dispatcher so that BuildAsync re-resolves the apps itself.
    /// </summary>
    private void OnAppsChanged(List<QuickAppsService.QuickApp> _) =>
        DispatcherQueue.TryEnqueue(async () => await BuildAsync());

    private async Task BuildAsync()
    {
        var apps = await App.QuickApps.ResolveAsync(false);
        AppsGrid.Children.Clear();
        AppsGrid.ColumnDefinitions.Clear();
        if (apps.Count == 0) { Visibility = Visibility.Collapsed; return; }
        Visibility = Visibility.Visible;
        // One star column per app splits the width equally, so four apps each get a quarter.
        for (int i = 0; i < apps.Count; i++)
            AppsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Cards are built one at a time, each awaiting its icon decode before it is placed in
        // column i.
        for (int i = 0; i < apps.Count; i++)
        {
            var card = await BuildCardAsync(apps[i]);
            Grid.SetColumn(card, i);
            AppsGrid.Children.Add(card);
        }
    }

    private async Task<FrameworkElement> BuildCardAsync(QuickAppsService.QuickApp app)
    {
        var card = new Border
        {
            Tag = app,
            CornerRadius = new CornerRadius(15),
            Height = 118,
            Padding = new Thickness(12),
            Background = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["SurfaceBrush"],
            BorderBrush = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["SurfaceBorderBrush"],
            BorderThickness = new Thickness(1)
        };
        // Launch happens on pointer press, and hover only dims the card to 85% opacity.
        card.PointerPressed += OnAppClick;
        card.PointerEntered += (s, _) => { if (s is UIElement u) u.Opacity = 0.85; };
        card.PointerExited += (s, _) => { if (s is UIElement u) u.Opacity = 1.0; };

        var sp = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Spacing = 7 };

        var iconBox = new Border
        {
            Width = 48, Height = 48, CornerRadius = new CornerRadius(14),
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = Solid("#26" + app.AccentHex.TrimStart('#'))   // 15% tint
        };
        // Embedded PNG bytes win, and a URL is tried only when they are missing or fail to decode.
        BitmapImage? img = app.IconPng is { Length: > 0 } ? await DecodeAsync(app.IconPng) : null;
        if (img is null && !string.IsNullOrWhiteSpace(app.IconUrl) && Uri.TryCreate(app.IconUrl, UriKind.Absolute, out var u))
        { try { img = new BitmapImage(u); } catch { img = null; } }
        if (img is not null)
            iconBox.Child = new Microsoft.UI.Xaml.Controls.Image { Width = 30, Height = 30, Source = img, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
        else
            iconBox.Child = new TextBlock
            {
                Text = string.IsNullOrEmpty(app.Name) ? "?" : app.Name[..1].ToUpperInvariant(),
                FontWeight = FontWeights.Bold, FontSize = 20, Foreground = Solid("#FFFFFF"),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
        sp.Children.Add(iconBox);
        sp.Children.Add(new TextBlock
        {
            Text = app.Name, FontFamily = (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["HeadingFont"],
            FontWeight = FontWeights.Bold, FontSize = 13.5, Foreground = Solid("#FFFFFF"),
            HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
        });
        sp.Children.Add(new TextBlock
        {
            Text = app.Subtitle, FontSize = 10.5,
            Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextTertiaryBrush"],
            HorizontalAlignment = HorizontalAlignment.Center
        });
        card.Child = sp;
        return card;
    }

    private void OnAppClick(object sender, PointerRoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is QuickAppsService.QuickApp app)
            App.QuickApps.Launch(app);
    }

    /// <summary>
    /// Copies the PNG bytes into an in-memory stream and decodes them from there; any failure
    /// returns null so that the card falls back to a URL or a letter.
    /// </summary>
    private static async Task<BitmapImage?> DecodeAsync(byte[] png)
    {
        try
        {
            var ras = new InMemoryRandomAccessStream();
            using (var w = new DataWriter(ras.GetOutputStreamAt(0)))
            {
                // StoreAsync commits the written bytes to the stream before the writer is
                // disposed.
                w.WriteBytes(png); await w.StoreAsync();
            }
            // The stream is rewound so that SetSourceAsync reads the image from its first byte.
            ras.Seek(0);
            var bmp = new BitmapImage();
            await bmp.SetSourceAsync(ras);
            return bmp;
        }
        catch { return null; }
    }

    /// <summary>
    /// Parses "#RRGGBB" with full alpha or "#AARRGGBB"; "#26FF5500" gives A=38, R=255, G=85, B=0,
    /// and strings shorter than six digits throw from Substring.
    /// </summary>
    private static SolidColorBrush Solid(string hex)
    {
        hex = hex.TrimStart('#'); byte a = 255;
        if (hex.Length == 8) { a = Convert.ToByte(hex.Substring(0, 2), 16); hex = hex.Substring(2); }
        return new SolidColorBrush(Windows.UI.Color.FromArgb(a, Convert.ToByte(hex.Substring(0, 2), 16), Convert.ToByte(hex.Substring(2, 2), 16), Convert.ToByte(hex.Substring(4, 2), 16)));
    }

}
