using System;
using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Windows.Graphics;

namespace mimeNo.UI
{
    /// <summary>
    /// The frame shared by the small always-on-top overlays (HUD, over-game toast, connection
    /// badge): borderless, always on top, rounded, never in alt-tab or the taskbar and never taking
    /// activation from the game underneath (WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE, as the window
    /// switcher does). The window starts hidden; it is sized in DIPs and pinned to an edge of the
    /// primary display.
    /// </summary>
    internal static class OverlayWindowChrome
    {
        private const int GWL_EXSTYLE = -20;
        private const long WS_EX_TOOLWINDOW = 0x00000080L;
        private const long WS_EX_NOACTIVATE = 0x08000000L;
        private const uint DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        private const int DWMWCP_ROUND = 2;
        private const uint DWMWA_BORDER_COLOR = 34;
        private const int DWMWA_COLOR_NONE = -2;

        /// <summary>Gap between the overlay and the display's edges, in DIPs.</summary>
        private const double EdgeMarginDip = 24;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hWnd);

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hWnd, uint attr, ref int value, int size);

        /// <summary>Applies the overlay frame to <paramref name="window"/> and hides it.</summary>
        public static AppWindow Apply(Window window)
        {
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(window);
            var appWindow = AppWindow.GetFromWindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd));
            if (appWindow.Presenter is OverlappedPresenter ov)
            {
                ov.SetBorderAndTitleBar(false, false);
                ov.IsAlwaysOnTop = true;
                ov.IsMaximizable = false;
                ov.IsMinimizable = false;
                ov.IsResizable = false;
            }
            try { appWindow.IsShownInSwitchers = false; } catch { }

            // OR-ing keeps the window's existing extended styles.
            var ex = GetWindowLongPtr(hwnd, GWL_EXSTYLE).ToInt64() | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE;
            SetWindowLongPtr(hwnd, GWL_EXSTYLE, new IntPtr(ex));

            // Rounded corners and no DWM border line; older Windows versions keep square corners.
            int corners = DWMWCP_ROUND;
            try { DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref corners, sizeof(int)); } catch { }
            int border = DWMWA_COLOR_NONE;
            try { DwmSetWindowAttribute(hwnd, DWMWA_BORDER_COLOR, ref border, sizeof(int)); } catch { }

            appWindow.Hide();
            return appWindow;
        }

        /// <summary>
        /// Sizes the overlay to <paramref name="widthDip"/> x <paramref name="heightDip"/> and puts it
        /// on the primary display: at the top (or the bottom with <paramref name="alignBottom"/>),
        /// centred (or at the right with <paramref name="alignRight"/>).
        /// </summary>
        public static void Place(Window window, AppWindow appWindow, double widthDip, double heightDip, bool alignRight, bool alignBottom = false)
        {
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(window);
            var dpi = GetDpiForWindow(hwnd);
            // GetDpiForWindow returns 0 on failure, so this falls back to 96 DPI.
            var scale = dpi > 0 ? dpi / 96.0 : 1.0;
            var w = (int)Math.Ceiling(widthDip * scale);
            var h = (int)Math.Ceiling(heightDip * scale);
            var margin = (int)Math.Round(EdgeMarginDip * scale);

            var bounds = DisplayArea.Primary.OuterBounds;
            var x = alignRight ? bounds.X + bounds.Width - w - margin : bounds.X + (bounds.Width - w) / 2;
            var y = alignBottom ? bounds.Y + bounds.Height - h - margin : bounds.Y + margin;
            appWindow.MoveAndResize(new RectInt32(x, y, w, h));
        }
    }
}
