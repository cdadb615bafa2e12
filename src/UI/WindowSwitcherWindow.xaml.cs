using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using mimeNo.Core.Helpers;
using mimeNo.Core.Services;
using Windows.Graphics;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using WinRT;

namespace mimeNo.UI
{
    /// <summary>
    /// The app-switcher overlay. Extended styles control its behaviour so it never steals
    /// focus from the window being switched to:
    ///   WS_EX_TOOLWINDOW  → can't be an alt-tab target or taskbar button itself
    ///   WS_EX_NOACTIVATE  → showing it never takes activation
    /// Live previews are native DWM thumbnails, not captured bitmaps.
    /// </summary>
    public sealed partial class WindowSwitcherWindow : Microsoft.UI.Xaml.Window
    {
        // ── Win32 ───────────────────────────────────────────────────────

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        // Thumbnail properties (dwmapi.h → DWM_THUMBNAIL_PROPERTIES)
        [StructLayout(LayoutKind.Sequential)]
        private struct DWM_THUMBNAIL_PROPERTIES
        {
            public uint dwFlags;
            public RECT rcDestination;
            public RECT rcSource;
            public byte opacity;
            /// <summary>
            /// A C# bool in a sequential struct marshals as a 4-byte Win32 BOOL by default, which
            /// matches the BOOL fields DWM expects. Don't change these to byte-sized types.
            /// </summary>
            public bool fVisible;
            public bool fSourceClientAreaOnly;
        }

        private const uint DWM_TNP_RECTDESTINATION = 0x00000001;
        private const uint DWM_TNP_RECTSOURCE = 0x00000002;
        private const uint DWM_TNP_OPACITY = 0x00000004;
        private const uint DWM_TNP_VISIBLE = 0x00000008;
        private const uint DWM_TNP_SOURCECLIENTAREAONLY = 0x00000010;

        [DllImport("dwmapi.dll")]
        private static extern int DwmRegisterThumbnail(IntPtr dest, IntPtr src, out IntPtr thumb);

        [DllImport("dwmapi.dll")]
        private static extern int DwmUnregisterThumbnail(IntPtr thumb);

        [DllImport("dwmapi.dll")]
        private static extern int DwmUpdateThumbnailProperties(IntPtr thumb, ref DWM_THUMBNAIL_PROPERTIES props);

        [DllImport("dwmapi.dll")]
        private static extern int DwmQueryThumbnailSourceSize(IntPtr thumb, out SizeInt32 size);

        private const int GWL_EXSTYLE = -20;
        private const long WS_EX_TOOLWINDOW = 0x00000080L;
        private const long WS_EX_NOACTIVATE = 0x08000000L;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        private const uint DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        private const int DWMWCP_ROUND = 2;
        private const uint DWMWA_BORDER_COLOR = 34;
        private const int DWMWA_COLOR_NONE = -2;
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hWnd, uint attr, ref int value, int size);

        // The acrylic controller needs a Windows.System.DispatcherQueue on the current
        // thread. If there is none, one is created once and kept alive in a static field.
        [DllImport("CoreMessaging.dll")]
        private static extern int CreateDispatcherQueueController(
            [In] DispatcherQueueOptions options,
            [In, Out, MarshalAs(UnmanagedType.IUnknown)] ref object controller);

        [StructLayout(LayoutKind.Sequential)]
        private struct DispatcherQueueOptions
        {
            public int dwSize;
            public int threadType;   // 2 = DQTYPE_THREAD_CURRENT
            public int apartmentType; // 2 = DQTAT_COM_STA
        }

        /// <summary>
        /// Static, so at most one controller is created per process. It is kept for the process
        /// lifetime.
        /// </summary>
        private static object? _dispatcherQueueController;

        /// <summary>Acrylic backdrop, falling back to a solid dark ground.</summary>
        private void ApplyBackdrop()
        {
            // The controller and its configuration are both kept in fields so they
            // live as long as the window; they are released in Closed.
            try
            {
                if (DesktopAcrylicController.IsSupported())
                {
                    EnsureSystemDispatcherQueue();
                    _backdropConfig = new SystemBackdropConfiguration
                    {
                        IsInputActive = true,
                        Theme = SystemBackdropTheme.Dark,
                    };
                    _acrylic = new DesktopAcrylicController();
                    _acrylic.SetSystemBackdropConfiguration(_backdropConfig);
                    // If the target is refused, execution falls through to the solid-colour
                    // fallback below.
                    if (_acrylic.AddSystemBackdropTarget(this.As<Microsoft.UI.Composition.ICompositionSupportsSystemBackdrop>()))
                        return;
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Debug($"Switcher acrylic unavailable: {ex.Message}");
            }

            // Acrylic refused: drop the backdrop objects rather than leak a half
            // attached controller, and fall back to a solid dark ground so the cards
            // always have something behind them.
            try { _acrylic?.Dispose(); } catch { }
            _acrylic = null;
            RootGrid.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                Windows.UI.Color.FromArgb(242, 0x1F, 0x1F, 0x24));
        }

        private static void EnsureSystemDispatcherQueue()
        {
            // Nothing is created if the thread already has a queue or one was created earlier.
            if (Windows.System.DispatcherQueue.GetForCurrentThread() is not null) return;
            if (_dispatcherQueueController is not null) return;

            var options = new DispatcherQueueOptions
            {
                dwSize = Marshal.SizeOf<DispatcherQueueOptions>(),
                threadType = 2,    // DQTYPE_THREAD_CURRENT
                apartmentType = 2, // DQTAT_COM_STA
            };
            object controller = null!;
            CreateDispatcherQueueController(options, ref controller);
            _dispatcherQueueController = controller;
        }

        // ── State ───────────────────────────────────────────────────────

        private readonly AppWindow _appWindow;
        private readonly IntPtr _hwnd;
        private readonly List<SwitchWindow> _items = new();
        private readonly List<Border> _cardEls = new();
        private readonly List<FrameworkElement> _thumbAreas = new();   // where thumbnails land
        private readonly List<IntPtr> _thumbs = new();

        private int _index;
        private int _cols = 1;
        private int _rows = 1;
        private IntPtr _fgAtOpen;
        private Microsoft.UI.Composition.SystemBackdrops.DesktopAcrylicController? _acrylic;
        private Microsoft.UI.Composition.SystemBackdrops.SystemBackdropConfiguration? _backdropConfig;

        // Card geometry in DIPs.
        private const double CardWidthDip = 320;
        private const double CardHeightDip = 262;
        private const double CardGapDip = 20;
        private const double CardMarginDip = 4;
        private const double PanelChromeDip = 22;
        private const double CardPaddingDip = 18;
        private const double CaptionHeightDip = 30;

        public bool IsOpen { get; private set; }

        public WindowSwitcherWindow()
        {
            InitializeComponent();

            // No base-window backdrop; acrylic is attached separately below.
            SystemBackdrop = null;

            _hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
            _appWindow = AppWindow.GetFromWindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(_hwnd));

            // Chrome and z-order are set only when the presenter is overlapped.
            if (_appWindow.Presenter is OverlappedPresenter ov)
            {
                ov.SetBorderAndTitleBar(false, false);
                ov.IsAlwaysOnTop = true;
                ov.IsMaximizable = false;
                ov.IsMinimizable = false;
                ov.IsResizable = false;
            }

            // Never take focus, never present as a taskbar/alt-tab window of its own.
            var ex = GetWindowLongPtr(_hwnd, GWL_EXSTYLE).ToInt64();
            // OR-ing keeps the window's existing extended styles.
            ex |= WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE;
            SetWindowLongPtr(_hwnd, GWL_EXSTYLE, new IntPtr(ex));

            // Round window corners so the backdrop follows the rounded panel,
            // and no DWM border line around the borderless window.
            int corners = DWMWCP_ROUND;
            // Rounded corners need a Windows version that knows attribute 33. Elsewhere the call
            // fails and the default corners remain.
            try { DwmSetWindowAttribute(_hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref corners, sizeof(int)); }
            catch { }

            int borderColor = DWMWA_COLOR_NONE;
            try { DwmSetWindowAttribute(_hwnd, DWMWA_BORDER_COLOR, ref borderColor, sizeof(int)); }
            catch { }

            ApplyBackdrop();

            Closed += (_, _) =>
            {
                try { _acrylic?.Dispose(); } catch { }
                _acrylic = null;
                _backdropConfig = null; // must live exactly as long as the controller
            };

            // Starts hidden. Only Open shows it.
            _appWindow.Hide();
        }

        // ── Show / cycle ────────────────────────────────────────────────

        public void Open(bool backward)
        {
            // Old thumbnails belong to the previous item list and must be released before it is
            // replaced.
            ClearThumbnails();
            _items.Clear();
            _items.AddRange(WindowEnumerator.ListSwitchable());
            // With nothing to switch to, the overlay is never shown and IsOpen stays unchanged.
            if (_items.Count == 0) return;

            var fg = GetForegroundWindow();
            // Kept for Commit, which hands it to WindowEnumerator.SwitchTo.
            _fgAtOpen = fg;
            var current = _items.FindIndex(w => w.Hwnd == fg);
            var count = _items.Count;

            // Forward starts on the window after the current foreground and backward on the one
            // before. With 4 windows and the foreground at 0, backward gives 3. If the foreground
            // is not listed, it starts at the first or last window.
            if (current < 0)
                _index = backward ? count - 1 : 0;
            else
                _index = backward ? (current - 1 + count) % count : (current + 1) % count;

            // This must run before BuildCards and SizeAndCentre, which both read _cols and _rows.
            ComputeGrid();
            // When more windows exist than the grid can show, the starting index may point past
            // the last card. For example, 30 windows in a 4x3 grid, opened backward with the
            // foreground not in the list, gives index 29, which has no card, so the highlight
            // resets to the first card.
            if (_index >= Math.Min(_items.Count, _cols * _rows)) _index = 0;

            BuildCards();
            // Set before showing so hover handlers and OnLayoutUpdated see the overlay as open.
            IsOpen = true;
            SizeAndCentre();
            _appWindow.Show(false); // false = do NOT activate
            RegisterThumbnailsWhenLaidOut();
        }

        /// <summary>Hold-down repeats: just move the highlight (no re-enumeration).</summary>
        public void Next(bool backward)
        {
            // A repeat while closed behaves like a fresh open.
            if (!IsOpen) { Open(backward); return; }
            // Items beyond the grid cap have no card, so cycling wraps only over the cards
            // actually shown.
            var count = Math.Min(_items.Count, _cardEls.Count);
            if (count == 0) return;
            // Adding count before the modulo keeps the result non-negative. With 5 cards, stepping
            // backward from 0 gives (0 - 1 + 5) % 5 = 4.
            _index = (_index + (backward ? -1 : 1) + count) % count;
            RestyleSelection();
        }

        /// <summary>
        /// Move the highlight for a DIRECTIONAL key press (arrows) WITHOUT committing.
        /// Left/right step one card with wrap; up/down step one row and stay put at the ends.
        /// Reuses the exact restyle path Next() uses — no new highlight code.
        /// </summary>
        public void Move(int dx, int dy)
        {
            if (!IsOpen) return;
            var count = Math.Min(_items.Count, _cardEls.Count);
            if (count == 0) return;

            if (dx != 0)
            {
                // Horizontal: a plain ±1 with wrap-around over all cards.
                _index = ((_index + dx) % count + count) % count;
            }
            else if (dy != 0)
            {
                // Vertical: jump by a full row (_cols). If there's no card that far
                // away, stay put. With a single row every up/down is a no-op.
                var target = _index + dy * _cols;
                // The last row may be partial. With 7 cards in 3 columns, pressing down at index 5
                // targets 8, which is at least 7, so the highlight stays.
                if (target < 0 || target >= count) return;
                _index = target;
            }
            RestyleSelection();
        }

        /// <summary>Enter / trigger release: switch to the highlighted window.</summary>
        public void Commit()
        {
            if (!IsOpen) return;
            // Bounds-checked because _items can be empty or shorter than the index after a failed
            // Open.
            var target = _index >= 0 && _index < _items.Count ? _items[_index].Hwnd : IntPtr.Zero;

            // The foreground at the moment the switcher opened, for WindowEnumerator's
            // fallback. Dropped if it was the agent's own window.
            var from = _fgAtOpen == WindowEnumerator.AgentWindow ? IntPtr.Zero : _fgAtOpen;

            Dismiss();
            // The overlay is dismissed even when there is no valid target.
            if (target == IntPtr.Zero) return;

            // Let Alt-up land its focus first or SetForegroundWindow silently fails.
            _ = Task.Run(async () =>
            {
                await Task.Delay(60);
                WindowEnumerator.SwitchTo(target, from);
            });
        }

        public void Cancel() => Dismiss();

        private void Dismiss()
        {
            // Thumbnails are unregistered before hiding so DWM stops compositing them into a
            // hidden window.
            ClearThumbnails();
            IsOpen = false;
            _appWindow.Hide();
        }

        // ── Layout ──────────────────────────────────────────────────────

        private void SizeAndCentre()
        {
            var display = DisplayArea.GetFromWindowId(_appWindow.Id, DisplayAreaFallback.Primary);
            var bounds = display.OuterBounds; // full screen — overlay sits above the taskbar
            var dpi = GetDpiForWindow(_hwnd);
            // GetDpiForWindow returns 0 on failure, so this falls back to 96 DPI. At 144 DPI the
            // scale is 1.5.
            var scale = dpi > 0 ? dpi / 96.0 : 1.0;

            // Computed, not measured: layout may not have run yet here.
            double w = _cols * (CardWidthDip + 2 * CardMarginDip) + (_cols - 1) * CardGapDip + 2 * PanelChromeDip;
            double h = _rows * (CardHeightDip + 2 * CardMarginDip) + (_rows - 1) * CardGapDip + 2 * PanelChromeDip;

            // Snap UP to whole pixels, plus a few pixels for DIP→pixel rounding.
            var pixW = (int)Math.Ceiling(w * scale) + 4;
            var pixH = (int)Math.Ceiling(h * scale) + 4;

            // Centred on the full display bounds, using the integer pixel size.
            var x = bounds.X + (bounds.Width - pixW) / 2;
            var y = bounds.Y + (bounds.Height - pixH) / 2;
            _appWindow.MoveAndResize(new RectInt32(x, y, pixW, pixH));
        }

        private void ComputeGrid()
        {
            var display = DisplayArea.GetFromWindowId(_appWindow.Id, DisplayAreaFallback.Primary);
            var dpi = GetDpiForWindow(_hwnd);
            var scale = dpi > 0 ? dpi / 96.0 : 1.0;

            // Usable area, in DIPs: 90% of the display minus the panel chrome.
            var usableW = display.OuterBounds.Width / scale * 0.9 - 2 * PanelChromeDip;
            var usableH = display.OuterBounds.Height / scale * 0.9 - 2 * PanelChromeDip;

            var n = Math.Max(_items.Count, 1);
            var cell = CardWidthDip + CardGapDip;
            // n cards need only n - 1 gaps, hence the extra gap. At 1920 px and scale 1: (1684 +
            // 20) / 340 = 5.01, giving 5 columns.
            _cols = Math.Max(1, (int)Math.Floor((usableW + CardGapDip) / cell));
            // Never more columns than windows, so a few windows don't produce a wide, mostly empty
            // panel.
            _cols = Math.Min(_cols, n);
            _rows = (int)Math.Ceiling(n / (double)_cols);

            // If the set overflows vertically, cap the row count rather than letting the
            // window blow past the display; the overflow simply isn't shown.
            var cellH = CardHeightDip + CardGapDip;
            // At 1080 px and scale 1: usable height is 928, and (928 + 20) / 282 = 3.36, giving 3
            // rows.
            var maxRows = Math.Max(1, (int)Math.Floor((usableH + CardGapDip) / cellH));
            if (_rows > maxRows)
            {
                _rows = maxRows;
                AgentLogger.Warn($"Switcher: {_items.Count} windows exceed the {_cols}x{_rows} grid this display fits — showing the first {_cols * _rows}.");
            }
        }

        private void BuildCards()
        {
            Cards.Children.Clear();
            _cardEls.Clear();
            _thumbAreas.Clear();

            var shown = Math.Min(_items.Count, _cols * _rows);
            // Each pass builds one row. The inner bound stops at the last shown item, so the final
            // row may be shorter.
            for (var i = 0; i < shown; i += _cols)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = CardGapDip };
                for (var c = 0; c < _cols && i + c < shown; c++)
                {
                    // Cards are built in list order, so position k in _cardEls and _thumbAreas
                    // always matches _items[k]. Hover, click and thumbnail placement all rely on
                    // this.
                    var card = MakeCard(_items[i + c], i + c);
                    _cardEls.Add(card);
                    row.Children.Add(card);
                }
                Cards.Children.Add(row);
            }
            RestyleSelection();
        }

        private Border MakeCard(SwitchWindow w, int index)
        {
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(CaptionHeightDip) });

            // Preview area — the thumbnail is placed over it.
            var preview = new Border
            {
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Colors.Black) { Opacity = 0.35 },
                CornerRadius = new CornerRadius(8),
            };
            // Icon fallback behind the thumbnail (only shows until DWM composites).
            preview.Child = new FontIcon
            {
                Glyph = "\uE7F4",
                FontSize = CaptionHeightDip,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Colors.White) { Opacity = 0.5 },
            };
            Grid.SetRow(preview, 0);
            // Added in the same order as _cardEls, so thumbnail area i belongs to _items[i].
            _thumbAreas.Add(preview);

            // Caption: icon + title, at the bottom of the card under the thumbnail.
            var caption = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };

            // Process icon as a small accent next to the title.
            var iconBytes = DockSystem.IconForPid(w.Pid);
            if (iconBytes is { Length: > 0 })
            {
                var icon = new Microsoft.UI.Xaml.Controls.Image
                {
                    Width = 16,
                    Height = 16,
                    Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                caption.Children.Add(icon);
                _ = SetIconAsync(icon, iconBytes);
            }

            caption.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(w.Title) ? "—" : w.Title,
                FontSize = 12.5,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Colors.White),
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
                VerticalAlignment = VerticalAlignment.Center,
            });
            Grid.SetRow(caption, 1);

            grid.Children.Add(preview);
            grid.Children.Add(caption);

            var card = new Border
            {
                Width = CardWidthDip,
                Height = CardHeightDip,
                Margin = new Thickness(CardMarginDip),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(CardPaddingDip),
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(0x40, 0x00, 0x00, 0x00)),
                BorderThickness = new Thickness(1.5),
                BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Colors.Transparent),
                Child = grid,
                Tag = index,
            };
            // Clicking a card selects it and switches immediately.
            card.PointerReleased += (_, _) => { _index = index; Commit(); };

            // Hover moves the highlight to the card under the pointer.
            card.PointerEntered += (_, _) =>
            {
                // The IsOpen check ignores pointer events while hidden. The equality check avoids
                // rebuilding brushes when nothing changed.
                if (IsOpen && _index != index) { _index = index; RestyleSelection(); }
            };
            return card;
        }

        private static async Task SetIconAsync(Microsoft.UI.Xaml.Controls.Image target, byte[] png)
        {
            try
            {
                var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
                using (var writer = new Windows.Storage.Streams.DataWriter(stream.GetOutputStreamAt(0)))
                {
                    writer.WriteBytes(png);
                    await writer.StoreAsync();
                }
                // Rewinds the stream so the decoder reads from the start.
                stream.Seek(0);
                var bitmap = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
                await bitmap.SetSourceAsync(stream);
                // Any failure leaves the 16 px icon empty. The title still shows.
                target.Source = bitmap;
            }
            catch { /* decorative */ }
        }

        private void RestyleSelection()
        {
            for (var i = 0; i < _cardEls.Count; i++)
            {
                var selected = i == _index;
                _cardEls[i].Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Colors.White)
                {
                    Opacity = selected ? 0.14 : 0.06,
                };
                _cardEls[i].BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                    selected ? Windows.UI.Color.FromArgb(0xFF, 0x00, 0xE5, 0xFF) : Colors.Transparent);
            }
        }

        // ── Thumbnails ──────────────────────────────────────────────────
        // Thumbnails need the laid-out card positions, so registration waits for the
        // first LayoutUpdated after the window is shown.
        private void RegisterThumbnailsWhenLaidOut()
        {
            RootGrid.LayoutUpdated += OnLayoutUpdated;
        }

        private void OnLayoutUpdated(object? s, object e)
        {
            // LayoutUpdated fires repeatedly, so the handler unsubscribes first and registers
            // thumbnails only once per Open.
            RootGrid.LayoutUpdated -= OnLayoutUpdated;
            if (!IsOpen) return;                 // dismissed before layout fired
            // Forces any pending layout so ActualWidth and TransformToVisual report final card
            // positions.
            RootGrid.UpdateLayout();
            RegisterThumbnails();
        }

        private void RegisterThumbnails()
        {
            // Releases thumbnails from an earlier registration so handles don't accumulate when
            // this runs again.
            ClearThumbnails();
            if (RootGrid.XamlRoot is null) return;

            // XAML DIPs → device pixels for the DWM destination rect.
            var scale = RootGrid.XamlRoot.RasterizationScale;

            for (var i = 0; i < _items.Count && i < _thumbAreas.Count; i++)
            {
                try
                {
                    var src = _items[i].Hwnd;
                    // A failed registration still adds a zero placeholder so _thumbs stays aligned
                    // with the items. ClearThumbnails skips zeros.
                    if (DwmRegisterThumbnail(_hwnd, src, out var thumb) != 0 || thumb == IntPtr.Zero)
                    {
                        _thumbs.Add(IntPtr.Zero);
                        continue;
                    }
                    // Recorded before any geometry work, so a later exception or early continue
                    // still leaves the handle for ClearThumbnails to unregister.
                    _thumbs.Add(thumb);

                    var area = _thumbAreas[i];
                    // The position is relative to RootGrid, the window's content root, because DWM
                    // destination rects are in the destination window's coordinates.
                    var origin = area.TransformToVisual(RootGrid).TransformPoint(new Windows.Foundation.Point(0, 0));
                    var x = (int)Math.Round(origin.X * scale);
                    var y = (int)Math.Round(origin.Y * scale);
                    var w = (int)Math.Round(area.ActualWidth * scale);
                    var h = (int)Math.Round(area.ActualHeight * scale);
                    // A zero-sized area leaves the thumbnail registered but never made visible. It
                    // is released with the rest.
                    if (w <= 0 || h <= 0) continue;

                    // DWM thumbnails STRETCH-fill whatever destination rect is given, which
                    // distorts the window inside its card. Measure the SOURCE window and
                    // letterbox: the largest rect with the source's own aspect ratio that fits
                    // the card, centred.
                    var dest = Letterbox(thumb, x, y, w, h);

                    var props = new DWM_THUMBNAIL_PROPERTIES
                    {
                        dwFlags = DWM_TNP_RECTDESTINATION | DWM_TNP_OPACITY | DWM_TNP_VISIBLE | DWM_TNP_SOURCECLIENTAREAONLY,
                        rcDestination = dest,
                        opacity = 255,
                        fVisible = true,
                        fSourceClientAreaOnly = true,
                    };
                    DwmUpdateThumbnailProperties(thumb, ref props);
                }
                catch (Exception ex)
                {
                    AgentLogger.Debug($"thumbnail {i} failed: {ex.Message}");
                }
            }
        }

        private static RECT Letterbox(IntPtr thumb, int x, int y, int w, int h)
        {
            try
            {
                // 0 is S_OK. A failed query or a non-positive size falls back to the full,
                // stretched area below.
                if (DwmQueryThumbnailSourceSize(thumb, out var src) == 0 && src.Width > 0 && src.Height > 0)
                {
                    var sourceRatio = (double)src.Width / src.Height;
                    // Fit to width first, then to height if that is too tall. Source 1920x1080
                    // (ratio 1.778) in a 280x200 area gives 280x158, offset 21 px down. Source
                    // 1080x1920 (ratio 0.5625) gives 112x200, offset 84 px right.
                    int fitW = w, fitH = (int)Math.Round(w / sourceRatio);
                    if (fitH > h) { fitH = h; fitW = (int)Math.Round(h * sourceRatio); }

                    var left = x + (w - fitW) / 2;
                    var top = y + (h - fitH) / 2;
                    return new RECT { Left = left, Top = top, Right = left + fitW, Bottom = top + fitH };
                }
            }
            catch { }
            return new RECT { Left = x, Top = y, Right = x + w, Bottom = y + h };
        }

        private void ClearThumbnails()
        {
            foreach (var t in _thumbs)
            {
                if (t == IntPtr.Zero) continue;
                try { DwmUnregisterThumbnail(t); } catch { }
            }
            _thumbs.Clear();
        }
    }
}
