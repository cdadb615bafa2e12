using System;
using System.Threading.Tasks;
using mimeNo.Core.Helpers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace mimeNo.UI.Dialogs;

/// <summary>What the customer picked when their package ran out.</summary>
public enum PackageEndChoice
{
    /// <summary>Keep playing, charged per minute from the balance: back to the game.</summary>
    Continue,
    /// <summary>Pick and buy a new package.</summary>
    BuyNew,
    /// <summary>End the session and log out.</summary>
    Finish,
}

/// <summary>The "package ended" prompt in the dark dialog look of <see cref="ConfirmDialog"/>: new package,
/// continue from balance, or finish. Closing it any other way counts as <see cref="PackageEndChoice.Continue"/>.</summary>
public static class PackageEndDialog
{
    private static SolidColorBrush Brush(string hex) => new(ColorUtil.Hex(hex));

    public static async Task<PackageEndChoice> ShowAsync(XamlRoot xamlRoot)
    {
        var tcs = new TaskCompletionSource<PackageEndChoice>();
        var dlg = new ContentDialog { XamlRoot = xamlRoot, RequestedTheme = ElementTheme.Dark, Background = Brush("#14171B"), CornerRadius = new CornerRadius(22) };

        Button Choice(string labelKey, PackageEndChoice choice, bool primary)
        {
            var b = primary
                ? new Button { Background = (Brush)Application.Current.Resources["BrandRedGradient"], Foreground = Brush("#0A0A0C"), BorderThickness = new Thickness(0), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold }
                : new Button { Background = Brush("#0FFFFFFF"), BorderBrush = Brush("#1FFFFFFF"), BorderThickness = new Thickness(1), Foreground = Brush("#D8FFFFFF") };
            b.Content = Localizer.L(labelKey);
            b.Height = 48;
            b.CornerRadius = new CornerRadius(13);
            b.FontSize = 15;
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
            // The result is set before Hide because Hide raises Closing, which would otherwise
            // resolve the prompt as Continue first.
            b.Click += (_, _) => { tcs.TrySetResult(choice); dlg.Hide(); };
            return b;
        }
        dlg.Closing += (_, _) => tcs.TrySetResult(PackageEndChoice.Continue);

        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 13 };
        head.Children.Add(new Border { Width = 44, Height = 44, CornerRadius = new CornerRadius(13), Background = Brush("#1FFF3B3B"), Child = new FontIcon { Glyph = "\uE823", FontSize = 19, Foreground = Brush("#FF3B3B") } });
        head.Children.Add(new TextBlock { Text = Localizer.L("pkgend.title"), FontFamily = (FontFamily)Application.Current.Resources["HeadingFont"], FontWeight = Microsoft.UI.Text.FontWeights.Bold, FontSize = 18, MaxWidth = 280, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, Foreground = Brush("#FFFFFF") });

        var text = new TextBlock { Text = Localizer.L("pkgend.body"), FontSize = 14, Foreground = Brush("#A8B0BA"), TextWrapping = TextWrapping.Wrap, LineHeight = 20 };

        dlg.Content = new StackPanel
        {
            Width = 380, Spacing = 18,
            Children =
            {
                head, text,
                new StackPanel
                {
                    Spacing = 10,
                    Children =
                    {
                        Choice("pkgend.buyNew", PackageEndChoice.BuyNew, primary: true),
                        Choice("pkgend.continue", PackageEndChoice.Continue, primary: false),
                        Choice("pkgend.finish", PackageEndChoice.Finish, primary: false),
                    },
                },
            },
        };

        try
        {
            var shown = dlg.ShowAsync();
            var result = await tcs.Task;
            try { _ = await shown; } catch { }
            return result;
        }
        catch (Exception ex) { AgentLogger.Warn($"PackageEndDialog failed: {ex.Message}"); return PackageEndChoice.Continue; }
    }
}
