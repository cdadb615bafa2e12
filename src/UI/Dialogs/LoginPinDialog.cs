using System;
using System.Threading.Tasks;
using mimeNo.Core.Helpers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace mimeNo.UI.Dialogs;

/// <summary>The operator PIN prompt in the dark dialog look of <see cref="ConfirmDialog"/>: the caller's title and
/// prompt, a PIN box and Cancel / Enter. Returns the PIN as typed (trimmed), or <c>null</c> when cancelled or closed
/// any other way. Enter in the box submits. Checking the PIN is the caller's job.</summary>
public static class LoginPinDialog
{
    private static SolidColorBrush Brush(string hex) => new(ColorUtil.Hex(hex));

    public static async Task<string?> ShowAsync(XamlRoot xamlRoot, string title, string prompt)
    {
        var tcs = new TaskCompletionSource<string?>();
        var dlg = new ContentDialog { XamlRoot = xamlRoot, RequestedTheme = ElementTheme.Dark, Background = Brush("#14171B"), CornerRadius = new CornerRadius(22) };

        var pinBox = new PasswordBox { PlaceholderText = "PIN", Height = 48, FontSize = 18, CornerRadius = new CornerRadius(13) };
        var ok = new Button { Content = Localizer.L("pin.enterBtn"), Height = 48, CornerRadius = new CornerRadius(13), Background = (Brush)Application.Current.Resources["BrandRedGradient"], Foreground = Brush("#0A0A0C"), BorderThickness = new Thickness(0), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, FontSize = 15, HorizontalAlignment = HorizontalAlignment.Stretch };
        var cancel = new Button { Content = Localizer.L("common.cancel"), Height = 48, CornerRadius = new CornerRadius(13), Background = Brush("#0FFFFFFF"), BorderBrush = Brush("#1FFFFFFF"), BorderThickness = new Thickness(1), Foreground = Brush("#D8FFFFFF"), FontSize = 15, HorizontalAlignment = HorizontalAlignment.Stretch };

        // The result is set before Hide because Hide raises Closing, which would otherwise resolve
        // the prompt as cancelled first.
        void Submit() { tcs.TrySetResult(pinBox.Password?.Trim()); dlg.Hide(); }
        ok.Click += (_, _) => Submit();
        pinBox.KeyDown += (_, e) =>
        {
            if (e.Key != Windows.System.VirtualKey.Enter) return;
            e.Handled = true;
            Submit();
        };
        cancel.Click += (_, _) => { tcs.TrySetResult(null); dlg.Hide(); };
        dlg.Closing += (_, _) => tcs.TrySetResult(null);
        // The box takes focus once shown, so the PIN can be typed straight away.
        dlg.Opened += (_, _) => pinBox.Focus(FocusState.Programmatic);

        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 13 };
        head.Children.Add(new Border { Width = 44, Height = 44, CornerRadius = new CornerRadius(13), Background = Brush("#1FFF3B3B"), Child = new FontIcon { Glyph = "\uE72E", FontSize = 19, Foreground = Brush("#FF3B3B") } });
        head.Children.Add(new TextBlock { Text = title, FontFamily = (FontFamily)Application.Current.Resources["HeadingFont"], FontWeight = Microsoft.UI.Text.FontWeights.Bold, FontSize = 18, MaxWidth = 280, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, Foreground = Brush("#FFFFFF") });

        var text = new TextBlock { Text = prompt, FontSize = 14, Foreground = Brush("#A8B0BA"), TextWrapping = TextWrapping.Wrap, LineHeight = 20 };
        var actions = new Grid { ColumnSpacing = 12 };
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(cancel, 0); Grid.SetColumn(ok, 1);
        actions.Children.Add(cancel); actions.Children.Add(ok);

        dlg.Content = new StackPanel { Width = 380, Spacing = 18, Children = { head, text, pinBox, actions } };

        try
        {
            var shown = dlg.ShowAsync();
            var result = await tcs.Task;
            // Waits for the dialog to finish closing; the answer is already known.
            try { _ = await shown; } catch { }
            return result;
        }
        catch (Exception ex) { AgentLogger.Warn($"LoginPinDialog failed: {ex.Message}"); return null; }
    }
}
