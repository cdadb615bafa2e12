using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using mimeNo.Core.Models;
using WinUIColor = Windows.UI.Color;

namespace mimeNo.Core.Services
{
    /// <summary>
    /// Converts ThemeDto from the backend into WinUI resources that the wizard
    /// bindings read. Subscribes to StationContext.Changed so a personalise push
    /// from the admin panel re-paints the agent without a restart.
    /// </summary>
    public sealed class ThemeApplier
    {
        private readonly StationContext _context;

        public event Action<ThemeDto>? Applied;

        public ThemeApplier(StationContext context)
        {
            _context = context;
            _context.Changed += OnStationChanged;
        }

        /// <summary>
        /// A station without a theme leaves the current resources as they are; nothing is reset to
        /// defaults.
        /// </summary>
        private void OnStationChanged(AgentStationDto station)
        {
            if (station.Theme is not null)
                Apply(station.Theme);
        }

        /// <summary>
        /// Apply a theme to the application's resource dictionary. MUST run on
        /// the UI dispatcher thread since Microsoft.UI.Xaml.Media.SolidColorBrush
        /// is XAML-context-bound; if the caller hit us from a background thread,
        /// this marshals back.
        /// </summary>
        public void Apply(ThemeDto theme)
        {
            if (theme is null) return;

            // Prefers the main window's queue. Without a window it falls back to the calling
            // thread's queue, which is null on a thread that has none; the theme is then applied
            // inline on that thread.
            var dispatcher = App.MainWindow?.DispatcherQueue ?? DispatcherQueue.GetForCurrentThread();

            if (dispatcher is not null && !dispatcher.HasThreadAccess)
            {
                dispatcher.TryEnqueue(() => ApplyOnUiThread(theme));
                // Returning here keeps the theme from being applied a second time on the wrong
                // thread.
                return;
            }
            ApplyOnUiThread(theme);
        }

        private void ApplyOnUiThread(ThemeDto theme)
        {
            try
            {
                // Backend omits fields it doesn't have set. Null-coalesce to the
                // brand defaults so a partial theme doesn't blank out brushes.
                var accent = ParseHexColor(theme.AccentColor) ?? DefaultAccent;
                var scheme = theme.ColorScheme;
                // Primary falls back to the resolved accent, not a fixed colour, so a theme that
                // sets only AccentColor paints both brushes alike.
                var primary = ParseHexColor(scheme?.Primary) ?? accent;
                var secondary = ParseHexColor(scheme?.Secondary) ?? WinUIColor.FromArgb(0xFF, 0x8B, 0x5C, 0xF6);
                var background = ParseHexColor(scheme?.Background) ?? WinUIColor.FromArgb(0xFF, 0x0D, 0x11, 0x17);
                var text = ParseHexColor(scheme?.Text) ?? WinUIColor.FromArgb(0xFF, 0xE6, 0xED, 0xF3);

                var resources = Application.Current.Resources;
                // The accent and background are stored both as a Color and as a brush, so
                // consumers of either resource type see the same value.
                resources["AccentColor"] = accent;
                resources["AccentBrush"] = new SolidColorBrush(accent);
                resources["PrimaryBrush"] = new SolidColorBrush(primary);
                resources["SecondaryBrush"] = new SolidColorBrush(secondary);
                resources["ClubBackgroundColor"] = background;
                resources["ClubBackgroundBrush"] = new SolidColorBrush(background);
                resources["ClubTextBrush"] = new SolidColorBrush(text);

                // Strings for downstream pages.
                resources["ClubDisplayName"] = theme.DisplayName ?? "";
                resources["ClubTagline"] = theme.Tagline ?? "";
                resources["ClubWelcomeMessage"] = theme.WelcomeMessage ?? "";
                resources["ClubRules"] = theme.Rules ?? "";
                resources["ClubLanguage"] = theme.Language ?? "UZ";
                resources["ClubThemeMode"] = theme.ThemeMode ?? "dark";
                resources["ClubLogoUrl"] = theme.LogoUrl ?? "";
                resources["ClubWallpaperUrl"] = theme.WallpaperUrl ?? "";
                resources["ClubCurrency"] = theme.Currency ?? "UZS";
                resources["ClubSupportPhone"] = theme.Support?.Phone ?? "";
                resources["ClubSupportTelegram"] = theme.Support?.Telegram ?? "";

                // Switch the localiser to match the admin's choice.
                Helpers.Localizer.SetLanguage(theme.Language);

                Helpers.AgentLogger.Info(
                    $"Theme applied — accent={theme.AccentColor} primary={scheme?.Primary} club='{theme.DisplayName}' lang={theme.Language}");

                // Raised only after every resource and the language are set, and not raised when
                // something throws.
                Applied?.Invoke(theme);
            }
            catch (Exception ex)
            {
                // Resources written before the exception keep their new values, so a failed apply
                // can leave a partly updated theme.
                Helpers.AgentLogger.Warn("ThemeApplier.Apply failed: " + ex.Message);
            }
        }

        private static readonly WinUIColor DefaultAccent = WinUIColor.FromArgb(0xFF, 0x00, 0xBB, 0x7F);

        /// <summary>
        /// Accepts #RRGGBB or #AARRGGBB. Returns null on anything else so the
        /// caller can fall back to a default rather than crashing on a typo.
        /// </summary>
        private static WinUIColor? ParseHexColor(string? hex)
        {
            if (string.IsNullOrWhiteSpace(hex)) return null;
            // TrimStart strips any number of leading '#', so "##00BB7F" parses the same as
            // "#00BB7F".
            var s = hex.TrimStart('#');
            // The three-digit shorthand "#FFF" and any other length return null, so the caller's
            // default is used.
            if (s.Length != 6 && s.Length != 8) return null;
            try
            {
                // Six digits get alpha 0xFF: "#00BB7F" gives (FF,00,BB,7F). Eight digits read
                // alpha first: "80FF0000" gives half-transparent red.
                if (s.Length == 6)
                {
                    byte r = byte.Parse(s.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                    byte g = byte.Parse(s.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
                    byte b = byte.Parse(s.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
                    return WinUIColor.FromArgb(0xFF, r, g, b);
                }
                else
                {
                    byte a = byte.Parse(s.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                    byte r = byte.Parse(s.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
                    byte g = byte.Parse(s.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
                    byte b = byte.Parse(s.Substring(6, 2), System.Globalization.NumberStyles.HexNumber);
                    return WinUIColor.FromArgb(a, r, g, b);
                }
            }
            catch { return null; }
        }
    }
}
