using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;

namespace mimeNo.UI
{
    /// <summary>
    /// The "no connection / technical works" badge: a small always-on-top pill at the bottom centre
    /// of the primary display (the top is the over-game toasts' place), shown while the backend is
    /// unreachable, over games as well. It never takes focus.
    /// </summary>
    public sealed partial class MaintenanceBadgeWindow : Window
    {
        private const double WidthDip = 440;
        private const double HeightDip = 48;

        private readonly AppWindow _appWindow;

        public bool IsShown { get; private set; }

        public MaintenanceBadgeWindow()
        {
            InitializeComponent();
            _appWindow = OverlayWindowChrome.Apply(this);
        }

        public void SetText(string text) => BadgeText.Text = text ?? string.Empty;

        public void ShowBadge()
        {
            OverlayWindowChrome.Place(this, _appWindow, WidthDip, HeightDip, alignRight: false, alignBottom: true);
            _appWindow.Show(false);   // false = do NOT activate
            IsShown = true;
        }

        public void HideBadge()
        {
            _appWindow.Hide();
            IsShown = false;
        }
    }
}
