/*
 * Registers one system-wide hotkey against a hidden message-only window and runs a stored callback
 * when Windows posts WM_HOTKEY to that window. Register stores the callback, creates the window on
 * first use and releases any earlier registration. It then parses the combo text into modifier
 * flags and a virtual key, falling back to Ctrl+Shift+O when parsing fails. HandleMessage is the
 * window procedure: it answers the fixed id and passes everything else to DefWindowProc. Dispose
 * unregisters, destroys the window and clears the handle and flag.
 */
using System.Runtime.InteropServices;
using mimeNo.Core.Helpers;

namespace mimeNo.Core.Services;

/// <summary>
/// System-wide hotkey via a message-only window (no focus or capture, so it works
/// over any game). Fires the callback on the thread that owns the window -
/// marshal to the UI dispatcher in the handler.
/// </summary>
public sealed class GlobalHotkeyService : IDisposable
{
    private const int WM_HOTKEY = 0x0312;

    // MOD flags for RegisterHotKey
    private const uint MOD_ALT = 0x0001;
    private const uint MOD_CONTROL = 0x0002;
    private const uint MOD_SHIFT = 0x0004;
    private const uint MOD_WIN = 0x0008;
    private const uint MOD_NOREPEAT = 0x4000;
    /// <summary>
    /// The same id is passed to RegisterHotKey and UnregisterHotKey and checked in HandleMessage,
    /// so all three must agree.
    /// </summary>
    private const int HOTKEY_ID = 0xA11C;

    /// <summary>
    /// Zero means no window exists yet; EnsureWindow, Register and Dispose all branch on it.
    /// </summary>
    private nint _hwnd;
    /// <summary>
    /// Created once and rooted here for the life of the service: the window class registered with
    /// it keeps pointing at it for every later window, and a collected delegate would leave that
    /// class pointing at freed code.
    /// </summary>
    private WndProc? _wndProc;
    private Action? _callback;
    /// <summary>
    /// Set only when RegisterHotKey succeeded, so re-registering and Dispose unregister only a live
    /// hotkey.
    /// </summary>
    private bool _registered;

    /// <summary>
    /// RegisterClass reads this struct by reference, so the field order must match the Win32
    /// WNDCLASSW layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASS
    {
        public uint style; public nint lpfnWndProc; public int cbClsExtra;
        public int cbWndExtra; public nint hInstance; public nint hIcon;
        public nint hCursor; public nint hbrBackground;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpszMenuName;
        [MarshalAs(UnmanagedType.LPWStr)] public string lpszClassName;
    }
    private delegate nint WndProc(nint hWnd, uint msg, nint wParam, nint lParam);

    /// <summary>
    /// Using HWND_MESSAGE as the parent makes the window message-only: it is never shown but still
    /// receives posted messages such as WM_HOTKEY.
    /// </summary>
    private static readonly nint HWND_MESSAGE = new(-3);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ushort RegisterClass(ref WNDCLASS lpWndClass);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowEx(uint exStyle, string className, string windowName,
        uint style, int x, int y, int w, int h, nint parent, nint menu, nint hInstance, nint param);
    [DllImport("user32.dll")]
    private static extern nint DefWindowProc(nint hWnd, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyWindow(nint hWnd);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint hWnd, int id);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? lpModuleName);

    /// <summary>Registers the overlay hotkey (string like "Ctrl+Shift+O").</summary>
    public void Register(string hotkey, Action onPressed)
    {
        try
        {
            _callback = onPressed;
            EnsureWindow();
            if (_hwnd == IntPtr.Zero) return;
            // Releasing the old combo first makes a second Register call replace the earlier key
            // rather than leave it live.
            if (_registered) { UnregisterHotKey(_hwnd, HOTKEY_ID); _registered = false; }

            if (!TryParse(hotkey, out uint mods, out uint vk))
            {
                // For example, "Ctrl+Space" fails because TryKey has no "space" entry, so
                // Ctrl+Shift+O is registered. The log line below still prints the original text.
                mods = MOD_CONTROL | MOD_SHIFT; vk = (uint)'O'; // default
            }
            // MOD_NOREPEAT keeps a held key from firing the callback again on auto-repeat. A false
            // result usually means the combo is already taken.
            _registered = RegisterHotKey(_hwnd, HOTKEY_ID, mods | MOD_NOREPEAT, vk);
            if (_registered) AgentLogger.Info("Global overlay hotkey registered: " + hotkey);
            else AgentLogger.Warn($"Global overlay hotkey '{hotkey}' could not be registered (in use?).");
        }
        catch (Exception ex) { AgentLogger.Warn("GlobalHotkey.Register: " + ex.Message); }
    }

    private void EnsureWindow()
    {
        if (_hwnd != IntPtr.Zero) return;
        // The ??= reuses the first delegate, so a window recreated after Dispose points at the
        // same rooted code.
        _wndProc ??= HandleMessage; // keep the delegate the class was registered with
        var wc = new WNDCLASS
        {
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_wndProc),
            hInstance = GetModuleHandle(null),
            lpszClassName = "daldaRelHotkeyWnd"
        };
        RegisterClass(ref wc);
        _hwnd = CreateWindowEx(0, wc.lpszClassName, "", 0, 0, 0, 0, 0, HWND_MESSAGE, IntPtr.Zero, wc.hInstance, IntPtr.Zero);
        if (_hwnd == IntPtr.Zero)
            AgentLogger.Warn($"GlobalHotkey: message window not created (Win32 err {Marshal.GetLastWin32Error()}).");
    }

    private nint HandleMessage(nint hWnd, uint msg, nint wParam, nint lParam)
    {
        // For WM_HOTKEY, wParam carries the id that was given to RegisterHotKey.
        if (msg == WM_HOTKEY && wParam.ToInt32() == HOTKEY_ID)
        {
            // The catch stops a throwing handler from unwinding back through the native window
            // procedure.
            try { _callback?.Invoke(); } catch (Exception ex) { AgentLogger.Error("Overlay hotkey callback threw", ex); }
            return IntPtr.Zero;
        }
        return DefWindowProc(hWnd, msg, wParam, lParam);
    }

    /// <summary>Parses "Ctrl+Shift+O" into modifier flags + virtual key.</summary>
    private static bool TryParse(string combo, out uint modifiers, out uint vk)
    {
        modifiers = 0; vk = 0;
        if (string.IsNullOrWhiteSpace(combo)) return false;
        // Tracing " ctrl + shift + F5 ": the trimmed parts set MOD_CONTROL|MOD_SHIFT and vk 0x74.
        // Empty parts, as in "Ctrl++O", are skipped.
        foreach (var part in combo.Split('+'))
        {
            var p = part.Trim();
            if (p.Length == 0) continue;
            switch (p.ToLowerInvariant())
            {
                case "ctrl": case "control": modifiers |= MOD_CONTROL; break;
                case "shift": modifiers |= MOD_SHIFT; break;
                case "alt": modifiers |= MOD_ALT; break;
                case "win": case "meta": case "super": modifiers |= MOD_WIN; break;
                default:
                    // A later key part overwrites vk, so "A+B" yields B.
                    if (!TryKey(p, out vk)) return false;
                    break;
            }
        }
        // A modifiers-only combo such as "Ctrl+Shift" leaves vk at 0 and is rejected.
        return vk != 0;
    }

    private static bool TryKey(string key, out uint vk)
    {
        vk = 0;
        // The virtual-key codes for letters and digits equal their uppercase character codes, so
        // "o" becomes 0x4F.
        if (key.Length == 1 && char.ToUpperInvariant(key[0]) is (>= 'A' and <= 'Z') or (>= '0' and <= '9'))
        { vk = (uint)char.ToUpperInvariant(key[0]); return true; }
        // Tracing "F12": 0x70 + 12 - 1 gives 0x7B. A bare "F" parses an empty number and falls
        // through to false.
        if ((key[0] == 'F' || key[0] == 'f') && int.TryParse(key[1..], out int f) && f is >= 1 and <= 24)
        { vk = (uint)(0x70 + f - 1); return true; } // VK_F1..F24
        return false;
    }

    public void Dispose()
    {
        try
        {
            if (_registered && _hwnd != IntPtr.Zero) UnregisterHotKey(_hwnd, HOTKEY_ID);
            if (_hwnd != IntPtr.Zero) DestroyWindow(_hwnd);
        }
        catch { /* no-op */ }
        // The handle and flag are reset even if the Win32 calls threw.
        _hwnd = IntPtr.Zero; _registered = false;
    }
}
