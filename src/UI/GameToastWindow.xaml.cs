using System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace mimeNo.UI
{
    /// <summary>
    /// A toast drawn over a running game: a small always-on-top card at the top centre of the
    /// primary display that never takes focus, hides itself after the given seconds, and is
    /// replaced in place by the next <see cref="Show"/>.
    /// </summary>
    public sealed partial class GameToastWindow : Window
    {
        private const double WidthDip = 380;
        private const double HeightDip = 100;

        private readonly AppWindow _appWindow;
        private readonly DispatcherQueueTimer _hideTimer;

        public GameToastWindow()
        {
            InitializeComponent();
            _appWindow = OverlayWindowChrome.Apply(this);

            _hideTimer = DispatcherQueue.CreateTimer();
            _hideTimer.IsRepeating = false;
            _hideTimer.Tick += (_, _) => _appWindow.Hide();
            Closed += (_, _) => _hideTimer.Stop();
        }

        /// <summary>
        /// Shows <paramref name="title"/> and <paramref name="detail"/> for <paramref name="seconds"/>
        /// (at least 1), tinted with <paramref name="accent"/>. An empty glyph leaves the icon out.
        /// </summary>
        public void Show(string glyph, string title, string detail, double seconds, Windows.UI.Color accent)
        {
            GlyphIcon.Glyph = glyph ?? string.Empty;
            GlyphChip.Visibility = string.IsNullOrEmpty(glyph) ? Visibility.Collapsed : Visibility.Visible;
            GlyphIcon.Foreground = new SolidColorBrush(accent);
            GlyphChip.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(43, accent.R, accent.G, accent.B));   // ~17% accent
            AccentBar.Background = new SolidColorBrush(accent);

            TitleText.Text = title ?? string.Empty;
            DetailText.Text = detail ?? string.Empty;
            DetailText.Visibility = string.IsNullOrWhiteSpace(detail) ? Visibility.Collapsed : Visibility.Visible;

            OverlayWindowChrome.Place(this, _appWindow, WidthDip, HeightDip, alignRight: false);
            _appWindow.Show(false);   // false = do NOT activate: the game keeps focus

            // A newer toast restarts the count, so it gets its full time on screen.
            _hideTimer.Stop();
            _hideTimer.Interval = TimeSpan.FromSeconds(Math.Max(seconds, 1));
            _hideTimer.Start();
        }
    }
}
