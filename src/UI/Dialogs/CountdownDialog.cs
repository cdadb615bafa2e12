/*
 * Builds a code-only confirmation dialog. Its result comes from whichever handler first settles a
 * shared TaskCompletionSource: the Confirm click, the Cancel click, the dialog's Closing event or
 * the final tick of a one-second DispatcherTimer. These handlers share the remaining counter, the
 * timer and the two TextBlocks that each tick refreshes. ShowAsync starts the timer, opens the
 * dialog and awaits that shared task instead of the dialog's own result.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
/*
 * CountdownDialog — a danger ContentDialog with a mandatory 1-Hz countdown.
 *
 * Behaviour
 * ---------
 *  - Shows the title, a large number counting down from the requested seconds
 *    (at least 1) and a body text formatted with the seconds left.
 *  - The Confirm button closes the dialog and returns TRUE.
 *  - The Cancel button, or closing the dialog in any other way, returns FALSE.
 *  - When the countdown reaches 0 the dialog hides itself and returns TRUE.
 *  - Any failure while showing the dialog is logged and returns FALSE.
 */
namespace mimeNo.UI.Dialogs;

public static class CountdownDialog
{
    public static async Task<bool> ShowAsync(
        XamlRoot xamlRoot,
        string title,
        string bodyFormat,        // contains {0} for the seconds left
        int seconds,
        string? okLabel = null,
        string? cancelLabel = null,
        bool danger = true)
    {
        okLabel     ??= Core.Helpers.Localizer.L("common.confirm");
        cancelLabel ??= Core.Helpers.Localizer.L("common.cancel");
        // Clamping makes 0 or a negative value behave like 1: the dialog shows 1 and settles as
        // confirmed on the first tick, about a second after opening.
        if (seconds < 1) seconds = 1;

        // DispatcherTimer ticks on the UI thread, so the Tick handler can update the TextBlocks
        // and hide the dialog directly.
        var timer       = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        int remaining   = seconds;
        // Only the first TrySetResult takes effect and later calls are ignored, so Confirm or the
        // countdown can win over the Closing handler that their own Hide call triggers.
        var tcs         = new TaskCompletionSource<bool>();

        // No PrimaryButtonText or SecondaryButtonText is set, so the dialog shows no built-in
        // buttons and every user action goes through the two Buttons built below.
        var dlg = new ContentDialog
        {
            XamlRoot = xamlRoot,
            RequestedTheme = ElementTheme.Dark,
            Background = BrushHex("#14171B"),
            CornerRadius = new CornerRadius(22),
        };

        var btnConfirm = new Button
        {
            Content = okLabel,
            Height = 48,
            CornerRadius = new CornerRadius(13),
            Background = (Brush)Application.Current.Resources["BrandRedGradient"],
            Foreground = BrushHex("#0A0A0C"),
            BorderThickness = new Thickness(0),
            FontWeight = FontWeights.SemiBold,
            FontSize = 15,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        var btnCancel = new Button
        {
            Content = cancelLabel,
            Height = 48,
            CornerRadius = new CornerRadius(13),
            Background = BrushHex("#0FFFFFFF"),
            BorderBrush = BrushHex("#1FFFFFFF"),
            BorderThickness = new Thickness(1),
            Foreground = BrushHex("#D8FFFFFF"),
            FontSize = 15,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };

        // Layout: badge + title row, then big countdown number, then body, then buttons.
        var topRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 13 };
        topRow.Children.Add(new Border
        {
            Width = 44, Height = 44, CornerRadius = new CornerRadius(13),
            Background = BrushHex(danger ? "#24FF3B3B" : "#1FFF3B3B"),
            Child = new FontIcon
            {
                Glyph = "\uE7E8", FontSize = 19,
                Foreground = BrushHex("#FF3B3B"),
            },
        });
        topRow.Children.Add(new TextBlock
        {
            Text = title,
            FontFamily = (FontFamily)Application.Current.Resources["HeadingFont"],
            FontWeight = FontWeights.Bold,
            FontSize = 18,
            MaxWidth = 280,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Foreground = BrushHex("#FFFFFF"),
        });

        var count = new TextBlock
        {
            Text = seconds.ToString(),
            FontFamily = (FontFamily)Application.Current.Resources["HeadingFont"],
            FontSize = 52,
            FontWeight = FontWeights.Bold,
            Foreground = BrushHex("#FF3B3B"),
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        var bodyText = new TextBlock
        {
            Text = SafeFormat(bodyFormat, seconds),
            FontSize = 14,
            Foreground = BrushHex("#A8B0BA"),
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 20,
            TextAlignment = TextAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        var btnsRow = new Grid { ColumnSpacing = 12 };
        btnsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        btnsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(btnCancel, 0);
        Grid.SetColumn(btnConfirm, 1);
        btnsRow.Children.Add(btnCancel);
        btnsRow.Children.Add(btnConfirm);

        dlg.Content = new StackPanel
        {
            Width = 380,
            Spacing = 16,
            Children = { topRow, count, bodyText, btnsRow },
        };

        // Called on every path that settles the result, so no later tick can decrement or hide
        // again; failures while stopping are swallowed.
        void Stop()
        { try { timer.Stop(); } catch { } }

        timer.Tick += (_, _) =>
        {
            // With seconds = 3 the ticks show 2, then 1, then reach 0, so the result is settled as
            // true about three seconds after the timer starts.
            remaining--;
            if (remaining <= 0)
            {
                Stop();
                // The result is set before Hide because hiding raises Closing, and its
                // TrySetResult(false) must then find the task already completed.
                tcs.TrySetResult(true);
                try { dlg.Hide(); } catch { }
            }
            else
            {
                count.Text = remaining.ToString();
                bodyText.Text = SafeFormat(bodyFormat, remaining);
            }
        };

        btnConfirm.Click += (_, _) =>
        {
            Stop();
            tcs.TrySetResult(true);
            dlg.Hide();
        };
        btnCancel.Click += (_, _) =>
        {
            Stop();
            tcs.TrySetResult(false);
            dlg.Hide();
        };

        // Covers any close not started by the buttons or the timer; after those, the task is
        // already settled and this call changes nothing.
        dlg.Closing += (_, _) =>
        {
            Stop();
            tcs.TrySetResult(false);
        };

        timer.Start();
        try
        {
            // If ShowAsync throws here, control jumps to the catch block with the timer still
            // running, which is why that block calls Stop.
            var showTask = dlg.ShowAsync();
            var result = await tcs.Task;
            // The dialog's own result is irrelevant; only let it finish closing.
            try { await showTask; } catch { }
            return result;
        }
        catch (Exception ex)
        {
            Core.Helpers.AgentLogger.Warn($"CountdownDialog failed: {ex.Message}");
            Stop();
            return false;
        }
    }

    private static string SafeFormat(string fmt, int n)
    {
        // A format with unbalanced braces or an index above {0} makes string.Format throw, and the
        // raw format text is shown instead.
        try { return string.Format(fmt, n); }
        catch { return fmt; }
    }

    private static Windows.UI.Color Hx(string hex) => Core.Helpers.ColorUtil.Hex(hex);
    internal static SolidColorBrush BrushHex(string hex) => new(Hx(hex));
}
