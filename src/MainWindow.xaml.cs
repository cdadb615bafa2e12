using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Foundation;
using Windows.UI;
using WinRT.Interop;
using mimeNo.Core.Helpers;
using Microsoft.UI.Dispatching;
using Microsoft.Win32;

namespace mimeNo;

public partial class MainWindow : Window
{
    private readonly DispatcherQueue _dispatcher;
    private DispatcherTimer? _autoHideTimer;
    private bool _updateOverlayVisible;

    // True while the PC is handed back as a normal desktop (a game running, or the lock screen
    // minimized): the window must stop dragging itself to the foreground, and coming back to the
    // foreground restores full-screen kiosk framing.
    private bool _desktopMode;

    // When true the vault must sit OUTRANK every ordinary app window — a guest can hide behind
    // some always-on-top windows, and the vault has to be on top of everything.
    private volatile bool _faceTopmost;

    // ShowWindow flag that restores a minimized window to its previous (restored) state.
    private const int SW_RESTORE = 9;

    // Re-asserts full-screen framing while the identity screen is up — covering the window
    // manager's own transitions and any game start that happened after the screen showed.
    private DispatcherTimer? _fitWatchTimer;
    private bool _fitMismatchLogged;

    /// <summary>
    /// True while the kiosk window has been found not covering its display and has not been seen
    /// covering it again since; the heartbeat reports it to the dashboard.
    /// </summary>
    public bool KioskDegraded => _fitMismatchLogged;

    // Win32 / Shell
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    public Frame AppFrame => RootFrame;
    public StackPanel ToastContainer => ToastHost;

    public MainWindow()
    {
        InitializeComponent();
        Title = "daldaRel Agent";
        ExtendsContentIntoTitleBar = true;

        // Boot into the full-screen, borderless, non-focusable, always-on-top kiosk frame:
        // alt-tab can't target it, games launch straight over it (desktop mode below), and at
        // login Explorer looks like a lock screen — don't let that be the only thing in the way.
        ApplyKioskFullScreen();

        // Must be captured before the connectivity subscription and the immediate call below,
        // because both marshal through _dispatcher.
        _dispatcher = DispatcherQueue.GetForCurrentThread();

        App.ReservationConnector.ConnectivityChanged += OnReservationConnectivityChanged;
        // Applies the current state once so the banner is right at startup instead of waiting for
        // the first change.
        OnReservationConnectivityChanged(App.ReservationConnector.IsConnected);

        // Live resolution / scaling change → re-fit the window to the new display so the desktop
        // never peeks around a window sized for the old resolution.
        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        // SystemEvents is static and keeps a reference to the handler; without this the closed
        // window stays reachable and keeps receiving display changes.
        Closed += (_, _) =>
        {
            try { SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged; } catch { }
            App.ReservationConnector.ConnectivityChanged -= OnReservationConnectivityChanged;
        };

        StartKioskFitWatch();
        Closed += (_, _) =>
        {
            try { _fitWatchTimer?.Stop(); _fitWatchTimer = null; }
            catch { }
        };
    }

    /// <summary>
    /// Yielding is checked in order: desktop mode, a running game, minimized, then a foreign
    /// full-screen foreground window.
    /// </summary>
    private bool ShouldYieldScreen()
    {
        if (_desktopMode)
            return true;
        if (App.IsGameRunning)
            return true;
        // Minimized (iPad lock path, or a game switched away from) — the click targets have to
        // stay reachable or the PC would be minimized with nothing on screen to restore it.
        if (AppWindow.Presenter is OverlappedPresenter presenter &&
            presenter.State == OverlappedPresenterState.Minimized)
            return true;

        // A SESSION the user is using that isn't the reservation — an elevated tool (UAC
        // prompt / Task Manager) foregrounded ON TOP of the kiosk window. The websocket keeps
        // running underneath, so the show router can't see it; this foreground check can (it
        // inspects the fullscreen window actually covering the screen, not parent-FILE name
        // patterns like Explorer.exe/SIHost.exe — which a game-library launcher also runs under
        // even while SITTING at the login screen, the false positive this replaced). While a game
        // runs, the game also owns its own full-screen window, which yields through the IsGameRunning
        // branch above and is covered at its own foreground level.
        try
        {
            return WinApiHelper.ForeignFullscreenForeground(WindowNative.GetWindowHandle(this));
        }
        catch
        {
            // If the foreground probe fails, the screen is not yielded, so the kiosk keeps
            // re-fitting.
            return false;
        }
    }

    private void OnDisplaySettingsChanged(object? sender, EventArgs e)
    {
        // The display event may arrive off the UI thread, and the window may only be touched on
        // it.
        _dispatcher.TryEnqueue(() =>
        {
            if (ShouldYieldScreen()) return;
            try { ApplyKioskFullScreen(); }
            catch { }
            ReapplyFullScreenSettle();
        });
    }

    /// <summary>
    /// Navigate to a Page type within this window's Frame.
    /// </summary>
    public void NavigateTo<T>() where T : Page
    {
        RootFrame.Navigate(typeof(T));
    }

    /// <summary>
    /// Show the full-screen "Updating..." overlay with a phase label.
    /// Safe to call repeatedly to update phase text while visible.
    /// </summary>
    public void ShowUpdateOverlay(string phaseText)
    {
        // The phase text is set before the visibility check so repeated calls update the label
        // without replaying the fade-in; null becomes an empty label.
        UpdatePhaseText.Text = phaseText ?? string.Empty;
        if (_updateOverlayVisible) return;

        _updateOverlayVisible = true;
        UpdateOverlay.Visibility = Visibility.Visible;
        BuildUpdateOverlayFade(0, 1, 240).Begin();
    }

    /// <summary>
    /// Hide the "Updating..." overlay with a fade-out.
    /// </summary>
    public void HideUpdateOverlay()
    {
        if (!_updateOverlayVisible) return;
        _updateOverlayVisible = false;

        var storyboard = BuildUpdateOverlayFade(1, 0, 200);
        storyboard.Completed += (_, _) =>
        {
            // Re-checked at completion because ShowUpdateOverlay may run during the 200 ms
            // fade-out; collapsing then would hide an overlay that was just shown again.
            if (!_updateOverlayVisible)
                UpdateOverlay.Visibility = Visibility.Collapsed;
        };
        storyboard.Begin();
    }

    private Storyboard BuildUpdateOverlayFade(double fromOpacity, double toOpacity, int ms)
    {
        var storyboard = new Storyboard();

        var fadeAnim = new DoubleAnimation
        {
            From = fromOpacity,
            To = toOpacity,
            Duration = TimeSpan.FromMilliseconds(ms),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        Storyboard.SetTarget(fadeAnim, UpdateOverlay);
        Storyboard.SetTargetProperty(fadeAnim, nameof(UIElement.Opacity));

        storyboard.Children.Add(fadeAnim);
        return storyboard;
    }

    /// <summary>
    /// Pin the vault window above everything for guest-facing states (try-to-unlock /
    /// face scan), release it once the window underneath is known to be a game or the
    /// Windows desktop — an always-on-top vault would only get in the way there.
    /// </summary>
    public void SetFaceTopmost(bool topmost)
    {
        _faceTopmost = topmost;
        // The flag is still recorded in desktop mode, so the next ApplyKioskFullScreen applies it
        // after the kiosk returns.
        if (_desktopMode) return; // never throws itself above a game's window
        try
        {
            var hwnd = WindowNative.GetWindowHandle(this);
            WinApiHelper.SetTopmost(hwnd, topmost);
            if (topmost)
                WinApiHelper.ForceForeground(hwnd);
        }
        catch { }
    }

    /// <summary>
    /// Show/launch/resume asked for a normal desktop session (a game): drop the kiosk frame
    /// (borderless, non-focusable, always-on-top) so the PC behaves like any other Windows
    /// machine while the customer plays, and let the borders into the activation pool so game
    /// launchers that route through them are never force-foregrounded. Reversed when the
    /// window comes back (alt-tab / taskbar), which restores the kiosk framing.
    /// </summary>
    public void EnterDesktopMode()
    {
        _desktopMode = true;
        // Removing before adding keeps exactly one handler attached when EnterDesktopMode is
        // called several times in a row.
        Activated -= OnActivatedRestoreKiosk;
        Activated += OnActivatedRestoreKiosk;
        // The switch to Overlapped comes first because Minimize is only available on
        // OverlappedPresenter.
        AppWindow.SetPresenter(AppWindowPresenterKind.Overlapped);
        if (AppWindow.Presenter is OverlappedPresenter presenter)
            presenter.Minimize();
    }

    private void OnActivatedRestoreKiosk(object sender, WindowActivatedEventArgs e)
    {
        // Deactivation is ignored; only the window becoming active again ends desktop mode, and
        // the handler then detaches itself.
        if (!_desktopMode || e.WindowActivationState == WindowActivationState.Deactivated)
            return;
        _desktopMode = false;
        Activated -= OnActivatedRestoreKiosk;
        // Kiosk framing is restored before App is told, so App's follow-up work sees the
        // full-screen window.
        ApplyKioskFullScreen();
        App.OnReturnedFromDesktop();
    }

    public void BringToFront()
    {
        try
        {
            var hwnd = WindowNative.GetWindowHandle(this);
            // Activate alone may not bring the window to the foreground, so the foreground is also
            // forced.
            Activate();
            WinApiHelper.ForceForeground(hwnd);
        }
        catch { }
    }

    /// <summary>
    /// After a game closes: force the window back to full screen. Game launchers often
    /// resize the window to 1x1 or leave it minimized/offset, which made the reservation
    /// app dead after the game until it was restarted. Re-apply the kiosk geometry (the
    /// same idle sizing used at startup / after a desktop session), restore it from any
    /// minimized state, and bring it to the foreground.
    /// </summary>
    public void RestoreKioskWindow()
    {
        // In desktop mode re-framing would cover the game; the return path is the Activated
        // handler instead.
        if (_desktopMode) return; // returning to the app comes through OnActivatedRestoreKiosk
        try
        {
            var hwnd = WindowNative.GetWindowHandle(this);
            ApplyKioskFullScreen();
            Activate();
            WinApiHelper.ForceForeground(hwnd);
            // Launchers/Steam keep resizing the window for a while right after the game
            // exits — re-assert over the next couple of seconds so the agent always ends
            // up full screen behind Steam/launcher windows, never as a 1x1 card.
            ReapplyFullScreenSettle();
        }
        catch { }
    }

    /// <summary>
    /// Re-assert full-screen framing (and topmost, when a foreground request is active)
    /// over the next few seconds — launchers/Steam commonly resize and border the kiosk
    /// window AFTER the game window appears, and the screen-need router may demand the
    /// face back the same instant a game opens (face-gated game), so both the topmost flag
    /// and the geometry are re-applied. Guarded by the game state: a quick game can open
    /// inside this window, and stomping a game's own frame must never happen.
    /// </summary>
    private void ReapplyFullScreenSettle()
    {
        foreach (var delay in new[] { 400, 1200, 2500 })
        {
            // The continuation runs on a pool thread, so the re-fit is queued onto the UI thread.
            // All delays count from this call, giving re-fits at 400, 1200 and 2500 ms, each
            // re-checking whether to yield.
            Task.Delay(delay).ContinueWith(_ => _dispatcher.TryEnqueue(() =>
            {
                if (ShouldYieldScreen()) return;
                try { ApplyKioskFullScreen(); }
                catch { }
            }));
        }
    }

    // ------------------------------------------------------------------
    //  Kiosk geometry watchdog
    // ------------------------------------------------------------------

    /// <summary>
    /// Periodically verify the borderless window still covers its display exactly and put it back
    /// if a protected full-screen content transition, a resolution change, or a drag left the
    /// Windows desktop exposed. Only while the identity screen owns the PC — a game or the desktop
    /// session must never have its frame stomped.
    /// </summary>
    private void StartKioskFitWatch()
    {
        _fitWatchTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _fitWatchTimer.Tick += (_, _) => VerifyKioskFit();
        _fitWatchTimer.Start();
    }

    private void VerifyKioskFit()
    {
        if (ShouldYieldScreen()) return;
        try
        {
            var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Nearest);
            if (area == null) return;
            var bounds = area.OuterBounds;
            var pos = AppWindow.Position;
            var size = AppWindow.Size;
            // The comparison is exact, so a window that is off by even one pixel in position or
            // size counts as not covering and is re-fitted.
            bool covers = pos.X == bounds.X && pos.Y == bounds.Y
                && size.Width == bounds.Width && size.Height == bounds.Height;
            if (covers)
            {
                // Resetting on a good fit lets the next drift be logged again. The warning is
                // written only once per run of mismatches, while the re-fit still runs every 5 s
                // tick.
                _fitMismatchLogged = false;
                return;
            }
            if (!_fitMismatchLogged)
            {
                _fitMismatchLogged = true;
                AgentLogger.Warn($"Kiosk window no longer covers its display ({size.Width}x{size.Height} at {pos.X},{pos.Y} " +
                    $"vs {bounds.Width}x{bounds.Height} at {bounds.X},{bounds.Y}) — the Windows desktop is exposed. Re-fitting.");
            }
            ApplyKioskFullScreen();
        }
        catch { }
    }

    /// <summary>
    /// Boot / return-to-idle framing: a borderless, non-focusable, always-on-top kiosk window
    /// covering its display EXACTLY. NEVER use <c>DisplayArea.WorkArea</c> here — on the
    /// target VMs (Win11 + VirtIO/VMware GPU) it reports a work area that doesn't match the actual
    /// screen, which left a strip of the Windows desktop exposed. <c>OuterBounds</c> is the whole
    /// display, and the window spans it exactly, so no desktop peeks around the edges.
    ///
    /// Input safety without shrinking: because NoActivate keeps the window unfocused (and the
    /// launcher suppresses Win key / Ctrl+Esc / Alt+Tab), titlebar clicks don't reach WinUI — close
    /// / minimize are handled by the native [CloseWindow]/[MinimizeWindow] IPC that force-activates,
    /// and the gear/help icon by HTCLIENT. Drag can't fire (the window can never become active). So
    /// nothing here needs the window shrunk below the display.
    /// </summary>
    private void ApplyKioskFullScreen()
    {
        // Minimize, Restore and border settings exist only on OverlappedPresenter, so any other
        // presenter is replaced before casting.
        if (AppWindow.Presenter is not OverlappedPresenter presenter)
        {
            AppWindow.SetPresenter(AppWindowPresenterKind.Overlapped);
            presenter = (OverlappedPresenter)AppWindow.Presenter;
        }
        presenter.SetBorderAndTitleBar(hasBorder: false, hasTitleBar: false);
        presenter.IsResizable = false;
        presenter.IsMaximizable = false;
        // A minimized window is restored first, so the move and resize below take effect on a
        // visible window.
        if (presenter.State == OverlappedPresenterState.Minimized)
            presenter.Restore();

        var displayArea = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Nearest);
        if (displayArea != null)
            AppWindow.MoveAndResize(displayArea.OuterBounds);

        // Keep out of window switchers (Alt+Tab list / taskbar) on top of the NoActivate in XAML.
        try { AppWindow.IsShownInSwitchers = false; } catch { }

        // Deny Alt+Tab / Super+Tab / Win+D for the whole shell session (once; safe to re-call).
        // The kiosk window alone is non-focusable, but OTHER agent dialogs (settings, repair) may
        // briefly activate — the lock must not hinge on which window is currently foreground.
        ShellManager.ConfigureAltTabForShell();

        // Reinforce topmost only while a guest-present state asks for it, and hide the
        // full-screen window chrome.
        try
        {
            var hwnd = WindowNative.GetWindowHandle(this);
            // Topmost follows _faceTopmost on every re-fit, so a re-fit also clears topmost when
            // no guest-facing state asks for it.
            WinApiHelper.SetTopmost(hwnd, _faceTopmost);
            WinApiHelper.HideFullScreenChrome(hwnd);
        }
        catch { }
    }

    private void OnReservationConnectivityChanged(bool isConnected)
    {
        _dispatcher.TryEnqueue(() => UpdateConnectionUI(isConnected));
    }

    private void UpdateConnectionUI(bool isConnected)
    {
        // Clears any spinner state so only the dot and text describe the connection.
        BannerSpinner.IsActive = false;
        BannerSpinner.Visibility = Visibility.Collapsed;

        if (isConnected)
        {
            BannerDot.Fill = GreenBrush;
            BannerText.Text = Localizer.L("banner.connected");
            ShowBanner();
            // When connected, the banner hides itself after 2 s.
            ScheduleAutoHide();
        }
        else
        {
            BannerDot.Fill = RedBrush;
            BannerText.Text = Localizer.L("lock.offline");
            // When offline, any pending auto-hide is cancelled so the offline banner stays up
            // until connectivity returns.
            CancelAutoHide();
            ShowBanner();
        }
    }

    private bool _bannerVisible;

    private void ShowBanner()
    {
        // Repeated connect events don't replay the slide-in; the caller has already updated the
        // text.
        if (_bannerVisible) return;
        _bannerVisible = true;
        // Fades 0 to 1 and slides from -16 to 0 over 260 ms, matching the XAML starting Opacity 0
        // and TranslateY -16.
        BuildFadeSlide(ConnectionBanner, ConnectionBannerTransform, 0, 1, -16, 0, 260).Begin();
    }

    private void HideBanner()
    {
        if (!_bannerVisible) return;
        _bannerVisible = false;
        BuildFadeSlide(ConnectionBanner, ConnectionBannerTransform, 1, 0, 0, -16, 220).Begin();
    }

    private void ScheduleAutoHide()
    {
        // Only one hide timer is ever pending; a newer connect event restarts the 2 s count.
        CancelAutoHide();
        _autoHideTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2),
        };
        _autoHideTimer.Tick += (_, _) =>
        {
            // The timer fires once; it is stopped and released on its first tick.
            CancelAutoHide();
            HideBanner();
        };
        _autoHideTimer.Start();
    }

    private void CancelAutoHide()
    {
        _autoHideTimer?.Stop();
        _autoHideTimer = null;
    }

    private static Storyboard BuildFadeSlide(
        UIElement element,
        CompositeTransform transform,
        double fromOpacity, double toOpacity,
        double fromY, double toY,
        int ms)
    {
        var sb = new Storyboard();

        var fadeAnim = new DoubleAnimation
        {
            From = fromOpacity,
            To = toOpacity,
            Duration = TimeSpan.FromMilliseconds(ms),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        Storyboard.SetTarget(fadeAnim, element);
        Storyboard.SetTargetProperty(fadeAnim, nameof(UIElement.Opacity));

        var slideAnim = new DoubleAnimation
        {
            From = fromY,
            To = toY,
            Duration = TimeSpan.FromMilliseconds(ms),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        Storyboard.SetTarget(slideAnim, transform);
        Storyboard.SetTargetProperty(slideAnim, nameof(CompositeTransform.TranslateY));

        sb.Children.Add(fadeAnim);
        sb.Children.Add(slideAnim);
        return sb;
    }

    /// <summary>
    /// GreenBrush matches the dot's initial XAML fill #3DD68C. These static brushes are shared by
    /// every window instance.
    /// </summary>
    private static readonly SolidColorBrush GreenBrush = new(Color.FromArgb(255, 0x3D, 0xD6, 0x8C));
    private static readonly SolidColorBrush RedBrush = new(Color.FromArgb(255, 0xE8, 0x38, 0x4A));
}
