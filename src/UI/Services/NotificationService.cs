/*
 * Shows short in-app notices, called toasts, in four kinds: info, success, warning and error. Each
 * kind stays up for its own length of time. Each public call is posted to the main window's
 * dispatcher queue, so callers need not be on the UI thread. If a game toast surface accepts the
 * toast, it is drawn there. Otherwise a card is built, inserted into the window's ToastContainer
 * panel, and animated in. A timer then starts the same fade-and-slide dismissal that tapping the
 * card triggers, and the panel child is removed only when that animation completes.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using mimeNo.Core.Helpers;

namespace mimeNo.UI.Services;

/// <summary>
/// Lightweight "toast" notifications rendered in-app. Uses the main window's
/// <c>ToastContainer</c> overlay panel.
/// </summary>
public static class NotificationService
{
    /// <summary>
    /// Card width and the unscaled width of the progress bar, kept equal so a full bar spans the
    /// card.
    /// </summary>
    private const double ToastWidth = 360;

    public static void ShowInfo(string title, string? detail = null)    => Show(ToastKind.Info,    title, detail, TimeSpan.FromSeconds(4));
    public static void ShowSuccess(string title, string? detail = null) => Show(ToastKind.Success, title, detail, TimeSpan.FromSeconds(4));
    public static void ShowWarning(string title, string? detail = null) => Show(ToastKind.Warning, title, detail, TimeSpan.FromSeconds(6));
    public static void ShowError(string title, string? detail = null)   => Show(ToastKind.Error,   title, detail, TimeSpan.FromSeconds(8));

    /// <summary>
    /// Without a main window the toast is only logged and dropped. Otherwise all UI work runs later
    /// on the window's dispatcher queue. Any exception thrown there is caught and logged, so it
    /// never reaches the caller.
    /// </summary>
    private static void Show(ToastKind kind, string title, string? detail, TimeSpan duration)
    {
        var window = App.MainWindow;
        if (window is null) { AgentLogger.Warn($"Toast dropped (no window): [{kind}] {title}"); return; }

        window.DispatcherQueue.TryEnqueue(() =>
        {
            try
            {
                var (bg, accent, glyph) = StyleFor(kind);

                // When a game has registered its own toast surface, the toast
                // is drawn there instead of in the XAML window.
                if (App.TryShowGameToast(glyph, title, detail, duration.TotalSeconds, accent)) return;

                var toast = BuildToast(kind, title, detail, duration);
                var host = window.ToastContainer;
                // Inserting at index zero places the newest toast first in the container, ahead of
                // older ones still showing.
                host.Children.Insert(0, toast);
                AnimateIn(toast);
                ScheduleDismiss(host, toast, duration);
            }
            catch (Exception ex) { AgentLogger.Error("Toast render failed", ex); }
        });
    }

    /// <summary>
    /// Builds the card: an icon chip and text in a two-column grid, with a thin accent bar under
    /// them. The card starts transparent and offset to the right so that AnimateIn can bring it
    /// into view.
    /// </summary>
    private static Border BuildToast(ToastKind kind, string title, string? detail, TimeSpan duration)
    {
        // Local helpers: B wraps a colour in a brush, and Tint keeps a colour's RGB but replaces
        // its alpha.
        SolidColorBrush B(Windows.UI.Color c) => new(c);
        Windows.UI.Color Tint(Windows.UI.Color c, byte a) => Windows.UI.Color.FromArgb(a, c.R, c.G, c.B);

        var (bg, accent, glyph) = StyleFor(kind);

        // ---- icon chip ---------------------------------------------------------
        var chip = new Border
        {
            Width = 40, Height = 40, CornerRadius = new CornerRadius(12),
            Background = B(Tint(accent, 43)),   // ~17% accent
            VerticalAlignment = VerticalAlignment.Top
        };
        chip.Child = new FontIcon
        {
            Glyph = glyph, FontSize = 18,
            Foreground = B(accent),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        // ---- text --------------------------------------------------------------
        var titleTb = new TextBlock
        {
            Text = title,
            FontSize = 14.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = B(Windows.UI.Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF)),
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 19
        };
        var text = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(titleTb);
        // A detail line is added only when it has visible text, so null, empty or whitespace-only
        // detail gives a title-only toast.
        if (!string.IsNullOrWhiteSpace(detail))
        {
            text.Children.Add(new TextBlock
            {
                Text = detail,
                FontSize = 12.5,
                Foreground = B(Windows.UI.Color.FromArgb(0xFF, 0xA8, 0xB0, 0xBA)),
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 17
            });
        }

        // ---- body grid ---------------------------------------------------------
        var body = new Grid
        {
            ColumnSpacing = 13,
            Padding = new Thickness(15, 14, 16, 14)
        };
        // The auto column sizes to the 40-pixel chip, and the star column gives the text the rest
        // of the width to wrap in.
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(chip, 0);
        Grid.SetColumn(text, 1);
        body.Children.Add(chip);
        body.Children.Add(text);

        // ---- progress bar (animates from full width to zero) --------------------
        var fill = new Border
        {
            Height = 3,
            Background = B(accent),
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = ToastWidth,
            RenderTransformOrigin = new Windows.Foundation.Point(0, 0.5),
            RenderTransform = new ScaleTransform { ScaleX = 1.0 }
        };

        // The body row takes the free height, and the progress bar sits under it in an auto-height
        // row.
        var stack = new Grid();
        stack.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        stack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(body, 0);
        Grid.SetRow(fill, 1);
        stack.Children.Add(body);
        stack.Children.Add(fill);

        // ---- card ----------------------------------------------------------------
        var card = new Border
        {
            Background = B(bg),
            BorderBrush = B(Tint(accent, 0x59)), // ~35% accent
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Opacity = 0,
            Width = ToastWidth,
            Child = stack
        };
        // Enter from the right, with a subtle scale-in "pop"
        card.RenderTransform = new CompositeTransform { TranslateX = 24, ScaleX = 0.98, ScaleY = 0.98 };
        // Scaling around the right edge, middle height, keeps the card's right side anchored
        // during the entrance.
        card.RenderTransformOrigin = new Windows.Foundation.Point(1, 0.5);

        // The sender is cast back to the card. Dismiss ignores null and cards no longer in a
        // panel, so repeated taps after removal do nothing.
        card.Tapped += (s, _) => Dismiss(s as Border);

        // The progress bar starts here, as the card is built, with the same duration as the
        // dismiss timer. For a warning, both run for 6 seconds.
        StartProgress(fill, duration);
        return card;
    }

    /// <summary>
    /// Background, accent colour and Segoe MDL2 glyph for each toast kind.
    /// </summary>
    private static (Windows.UI.Color Bg, Windows.UI.Color Accent, string Glyph) StyleFor(ToastKind kind) => kind switch
    {
        ToastKind.Success => (Windows.UI.Color.FromArgb(0xF2, 0x10, 0x18, 0x15), Windows.UI.Color.FromArgb(0xFF, 0x34, 0xD3, 0x99), "\uE930"), // Completed
        ToastKind.Warning => (Windows.UI.Color.FromArgb(0xF2, 0x1B, 0x16, 0x0C), Windows.UI.Color.FromArgb(0xFF, 0xF5, 0xB3, 0x41), "\uE7BA"), // Warning
        ToastKind.Error   => (Windows.UI.Color.FromArgb(0xF2, 0x1B, 0x11, 0x13), Windows.UI.Color.FromArgb(0xFF, 0xFF, 0x4D, 0x5E), "\uEA39"), // StatusErrorFull
        _                 => (Windows.UI.Color.FromArgb(0xF2, 0x0E, 0x15, 0x1E), Windows.UI.Color.FromArgb(0xFF, 0x54, 0xA8, 0xFF), "\uE946"), // Info
    };

    /// <summary>
    /// Shrinks the bar's horizontal scale from 1 to 0 over the toast's duration. The bar's origin
    /// is its left edge, so it empties toward the left. If the bar lacks a ScaleTransform, nothing
    /// animates.
    /// </summary>
    private static void StartProgress(Border fill, TimeSpan duration)
    {
        if (fill.RenderTransform is not ScaleTransform st) return;
        var sb = new Storyboard();
        var anim = new DoubleAnimation
        {
            From = 1.0, To = 0.0,
            Duration = duration,
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
        };
        Storyboard.SetTarget(anim, st);
        Storyboard.SetTargetProperty(anim, "ScaleX");
        sb.Children.Add(anim);
        sb.Begin();
    }

    /// <summary>
    /// Plays four 260 ms animations together from one storyboard: a linear fade-in, plus an eased
    /// slide from 24 pixels right and a grow from 98% to full size. The starting values match those
    /// set in BuildToast.
    /// </summary>
    private static void AnimateIn(Border toast)
    {
        if (toast.RenderTransform is not CompositeTransform ct) return;
        var sb = new Storyboard();
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

        Animate(toast, "Opacity", 0, 1, null);
        Animate(ct, "TranslateX", 24, 0, ease);
        Animate(ct, "ScaleX", 0.98, 1, ease);
        Animate(ct, "ScaleY", 0.98, 1, ease);

        // Local helper that adds one animation to the shared storyboard captured from the
        // enclosing method.
        void Animate(DependencyObject target, string prop, double from, double to, EasingFunctionBase? ease)
        {
            var a = new DoubleAnimation { From = from, To = to, Duration = TimeSpan.FromMilliseconds(260), EasingFunction = ease };
            Storyboard.SetTarget(a, target);
            Storyboard.SetTargetProperty(a, prop);
            sb.Children.Add(a);
        }
        sb.Begin();
    }

    /// <summary>
    /// The timer stops itself on its first tick, so each toast gets exactly one automatic
    /// dismissal. If a tap already removed the card, that dismissal finds no parent and returns.
    /// </summary>
    private static void ScheduleDismiss(Panel host, Border toast, TimeSpan after)
    {
        var timer = new DispatcherTimer { Interval = after };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            Dismiss(toast);
        };
        timer.Start();
    }

    /// <summary>
    /// Fades the card out and slides it 20 pixels right over 180 ms, then removes it from its panel
    /// once the storyboard completes. The animations have fixed starting values. A dismissal during
    /// the entrance therefore begins from full opacity and zero offset.
    /// </summary>
    private static void Dismiss(Border? toast)
    {
        if (toast?.Parent is not Panel host) return;
        if (toast.RenderTransform is not CompositeTransform ct) return;

        var sb = new Storyboard();
        var fadeOut = new DoubleAnimation { From = 1, To = 0, Duration = TimeSpan.FromMilliseconds(180) };
        Storyboard.SetTarget(fadeOut, toast);
        Storyboard.SetTargetProperty(fadeOut, "Opacity");
        sb.Children.Add(fadeOut);

        var slide = new DoubleAnimation { From = 0, To = 20, Duration = TimeSpan.FromMilliseconds(180) };
        Storyboard.SetTarget(slide, ct);
        Storyboard.SetTargetProperty(slide, "TranslateX");
        sb.Children.Add(slide);

        sb.Completed += (_, _) => host.Children.Remove(toast);
        sb.Begin();
    }
}
