using System;
using System.Threading;
using System.Threading.Tasks;
using mimeNo.Core.Helpers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinColor = Windows.UI.Color;

namespace mimeNo.UI.Dialogs;

/// <summary>A dark, themed replacement for the default white WinUI confirm dialog. Built as a plain <see cref="ContentDialog"/>
/// (dark theme requested, card tinted from fixed colour tokens). The buttons come from the caller as ready localised labels;
/// missing labels fall back to the localised "confirm" / "cancel" texts. <paramref name="danger"/> gives the warning icon a
/// stronger tint. Returns <c>true</c> only when OK is pressed (cancel/close/<paramref name="dismiss"/> → false). Needs an
/// already-mounted <see cref="XamlRoot"/>. Cancelling <paramref name="dismiss"/> resolves the prompt with <c>false</c> and
/// hides the dialog on its own dispatcher.</summary>
public static class ConfirmDialog
{
    private static WinColor Hx(string hex) => ColorUtil.Hex(hex);
    internal static SolidColorBrush Brush(string hex) => new(Hx(hex));

    public static async Task<bool> ShowAsync(XamlRoot xamlRoot, string title, string body,
        string? okLabel = null, string? cancelLabel = null, bool danger = false, CancellationToken dismiss = default)
    {
        // Only null falls back to the default text; an empty label is shown as given.
        okLabel ??= Localizer.L("common.confirm");
        cancelLabel ??= Localizer.L("common.cancel");
        var tcs = new TaskCompletionSource<bool>();
        var dlg = new ContentDialog { XamlRoot = xamlRoot, RequestedTheme = ElementTheme.Dark, Background = Brush("#14171B"), CornerRadius = new CornerRadius(22) };

        var ok = new Button { Content = okLabel, Height = 48, CornerRadius = new CornerRadius(13), Background = (Brush)Application.Current.Resources["BrandRedGradient"], Foreground = Brush("#0A0A0C"), BorderThickness = new Thickness(0), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, FontSize = 15, HorizontalAlignment = HorizontalAlignment.Stretch };
        var cancel = new Button { Content = cancelLabel, Height = 48, CornerRadius = new CornerRadius(13), Background = Brush("#0FFFFFFF"), BorderBrush = Brush("#1FFFFFFF"), BorderThickness = new Thickness(1), Foreground = Brush("#D8FFFFFF"), FontSize = 15, HorizontalAlignment = HorizontalAlignment.Stretch };
        // The result is set before Hide because Hide raises Closing, which would otherwise resolve
        // the prompt with false first.
        ok.Click += (_, _) => { tcs.TrySetResult(true); dlg.Hide(); };
        cancel.Click += (_, _) => { tcs.TrySetResult(false); dlg.Hide(); };
        // Any close not started by the two buttons counts as cancel. TrySetResult keeps whichever
        // result arrived first, so a later Closing does not overwrite an earlier true.
        dlg.Closing += (_, _) => tcs.TrySetResult(false);

        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 13 };
        // With danger set, the icon tile's alpha rises from 0x1F to 0x24.
        head.Children.Add(new Border { Width = 44, Height = 44, CornerRadius = new CornerRadius(13), Background = Brush(danger ? "#24FF3B3B" : "#1FFF3B3B"), Child = new FontIcon { Glyph = "\uE7BA", FontSize = 19, Foreground = Brush("#FF3B3B") } });
        head.Children.Add(new TextBlock { Text = title, FontFamily = (FontFamily)Application.Current.Resources["HeadingFont"], FontWeight = Microsoft.UI.Text.FontWeights.Bold, FontSize = 18, MaxWidth = 280, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, Foreground = Brush("#FFFFFF") });

        var text = new TextBlock { Text = body, FontSize = 14, Foreground = Brush("#A8B0BA"), TextWrapping = TextWrapping.Wrap, LineHeight = 20 };
        var actions = new Grid { ColumnSpacing = 12 };
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Cancel sits on the left and OK on the right. The star columns give each button half the
        // width.
        Grid.SetColumn(cancel, 0); Grid.SetColumn(ok, 1);
        actions.Children.Add(cancel); actions.Children.Add(ok);

        dlg.Content = new StackPanel { Width = 380, Spacing = 18, Children = { head, text, actions } };

        // Cancelling the token resolves the prompt with false and hides the dialog on the dialog's own dispatcher.
        var trip = dismiss.Register(() => dlg.DispatcherQueue?.TryEnqueue(() => { tcs.TrySetResult(false); try { dlg.Hide(); } catch { } }));
        try
        {
            var shown = dlg.ShowAsync();
            // The method waits on the buttons' result rather than on the dialog's own result,
            // because the dialog sets no built-in buttons and the choice only comes from the
            // custom ones.
            var result = await tcs.Task;
            // This waits for the dialog to finish closing before returning. Errors from the
            // closing dialog are ignored because the choice is already known.
            try { _ = await shown; } catch { }
            return result;
        }
        catch (Exception ex) { AgentLogger.Warn($"ConfirmDialog failed: {ex.Message}"); return false; }
        finally { trip.Dispose(); }
    }

    /// <summary>Themed reboot prompt: the primary button runs <paramref name="onReboot"/>. While it runs the button is disabled
    /// and shows <paramref name="rebootingLabel"/>; a false return (or a throw) shows <paramref name="errorLabel"/> and restores
    /// the button so the user can retry. Every attempt to close the dialog is cancelled.</summary>
    public static async Task ShowForcedRebootAsync(XamlRoot xamlRoot, string title, string body,
        string rebootLabel, string rebootingLabel, string errorLabel, Func<bool> onReboot)
    {
        // Any failure while building or showing the prompt is logged and swallowed, so the caller
        // only sees the task complete.
        try
        {
            var dlg = new ContentDialog { XamlRoot = xamlRoot, RequestedTheme = ElementTheme.Dark, Background = Brush("#14171B"), CornerRadius = new CornerRadius(22) };
            var primary = new Button { Content = rebootLabel, Height = 48, CornerRadius = new CornerRadius(13), Background = (Brush)Application.Current.Resources["BrandRedGradient"], Foreground = Brush("#0A0A0C"), BorderThickness = new Thickness(0), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, FontSize = 15, HorizontalAlignment = HorizontalAlignment.Stretch };
            var errorText = new TextBlock { Text = errorLabel, FontSize = 13, Foreground = Brush("#FF6B6B"), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
            primary.Click += (_, _) =>
            {
                primary.IsEnabled = false;
                primary.Content = rebootingLabel;
                // This clears the error from a previous failed attempt before each retry.
                errorText.Visibility = Visibility.Collapsed;
                bool took;
                // A throw is treated the same as a false return and leads to the retry path.
                try { took = onReboot(); }
                catch { took = false; }
                // On success the button stays disabled and keeps showing the rebooting label, so
                // the request cannot be sent twice.
                if (!took)
                {
                    errorText.Visibility = Visibility.Visible;
                    primary.IsEnabled = true;
                    primary.Content = rebootLabel;
                }
            };
            // Nothing here hides the dialog and every close is refused, so the await below stays
            // pending while the prompt is up.
            dlg.Closing += (_, e) => { e.Cancel = true; }; // every close attempt is cancelled

            var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 13 };
            head.Children.Add(new Border { Width = 44, Height = 44, CornerRadius = new CornerRadius(13), Background = Brush("#1FFF3B3B"), Child = new FontIcon { Glyph = "", FontSize = 19, Foreground = Brush("#FF3B3B") } });
            head.Children.Add(new TextBlock { Text = title, FontFamily = (FontFamily)Application.Current.Resources["HeadingFont"], FontWeight = Microsoft.UI.Text.FontWeights.Bold, FontSize = 18, MaxWidth = 280, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, Foreground = Brush("#FFFFFF") });

            var text = new TextBlock { Text = body, FontSize = 14, Foreground = Brush("#A8B0BA"), TextWrapping = TextWrapping.Wrap, LineHeight = 20 };

            dlg.Content = new StackPanel { Width = 380, Spacing = 18, Children = { head, text, errorText, primary } };
            _ = await dlg.ShowAsync();
        }
        catch (Exception ex) { AgentLogger.Warn($"ForcedRebootDialog failed: {ex.Message}"); }
    }
}
