using System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;

namespace mimeNo.UI
{
    /// <summary>
    /// The in-game HUD: a small always-on-top card in the top-right corner showing the session
    /// state and the time left, with buttons to top up or order (raised as
    /// <see cref="ExtendRequested"/> / <see cref="OrderRequested"/>). Shown and hidden with the
    /// overlay hotkey; it never takes focus from the game.
    /// </summary>
    public sealed partial class HudWindow : Window
    {
        private const double WidthDip = 300;
        private const double HeightDip = 150;

        private readonly AppWindow _appWindow;
        private readonly DispatcherQueueTimer _tick;

        private bool _hasSession;
        private bool _paused;
        private string? _sessionId;
        // Server-clock UTC end of the session; null when the session has no known end.
        private DateTime? _endsAtUtc;

        public bool IsShown { get; private set; }

        public event Action? ExtendRequested;
        public event Action? OrderRequested;

        public HudWindow()
        {
            InitializeComponent();
            _appWindow = OverlayWindowChrome.Apply(this);

            ExtendBtn.Content = Localizer.L("hud.extend");
            OrderBtn.Content = Localizer.L("hud.order");
            LeftText.Text = Localizer.L("hud.left");

            // The countdown is redrawn every second, only while the HUD is on screen.
            _tick = DispatcherQueue.CreateTimer();
            _tick.Interval = TimeSpan.FromSeconds(1);
            _tick.Tick += (_, _) => Render();
            Closed += (_, _) => _tick.Stop();
            Render();
        }

        /// <summary>Takes the latest billing state; null means no session.</summary>
        public void Update(CurrentBillingDto? billing)
        {
            if (billing is null)
            {
                _hasSession = false;
                _paused = false;
                _sessionId = null;
                _endsAtUtc = null;
                Render();
                return;
            }
            // Another session's deadline does not carry over.
            if (!string.Equals(billing.SessionId, _sessionId, StringComparison.OrdinalIgnoreCase)) _endsAtUtc = null;
            _sessionId = billing.SessionId;
            _hasSession = true;
            _paused = string.Equals(billing.Status, "PAUSED", StringComparison.OrdinalIgnoreCase);
            // Without an end time (open play) the last known deadline is kept, e.g. one from
            // SetRemaining, unless it has passed while the session goes on (a package ended and play
            // continues from the balance).
            if (billing.EndTime is { } end && end != default) _endsAtUtc = UtcTime.AsUtc(end);
            else if (_endsAtUtc <= ServerClock.UtcNow) _endsAtUtc = null;
            Render();
        }

        /// <summary>The server's word on the minutes left (session warning, low balance).</summary>
        public void SetRemaining(int minutes)
        {
            _hasSession = true;
            _endsAtUtc = ServerClock.UtcNow.AddMinutes(Math.Max(minutes, 0));
            Render();
        }

        /// <summary>Shows the chord that toggles the HUD.</summary>
        public void ApplyConfig(OverlayConfig config)
        {
            HotkeyText.Text = config.Hotkey;
        }

        public void Toggle()
        {
            if (IsShown) { HideHud(); return; }
            Render();
            OverlayWindowChrome.Place(this, _appWindow, WidthDip, HeightDip, alignRight: true);
            _appWindow.Show(false);   // false = do NOT activate: the game keeps focus
            IsShown = true;
            _tick.Start();
        }

        public void HideHud()
        {
            _tick.Stop();
            _appWindow.Hide();
            IsShown = false;
        }

        private void Render()
        {
            SessionLabel.Text = !_hasSession ? Localizer.L("hud.noSession")
                : _paused ? Localizer.L("hud.paused")
                : Localizer.L("hud.session");

            if (_endsAtUtc is not { } end)
            {
                RemainingText.Text = "—";
                LeftText.Visibility = Visibility.Collapsed;
                return;
            }
            // Whole minutes, rounded up, so "1 min" shows until the very end: 61 s left → 2 min.
            var left = end - ServerClock.UtcNow;
            var mins = left <= TimeSpan.Zero ? 0 : (int)Math.Ceiling(left.TotalMinutes);
            RemainingText.Text = mins >= 60
                ? $"{mins / 60} {Localizer.L("hud.hour")} {mins % 60} {Localizer.L("hud.min")}"
                : $"{mins} {Localizer.L("hud.min")}";
            LeftText.Visibility = Visibility.Visible;
        }

        private void OnExtendClick(object sender, RoutedEventArgs e) => ExtendRequested?.Invoke();

        private void OnOrderClick(object sender, RoutedEventArgs e) => OrderRequested?.Invoke();
    }
}
