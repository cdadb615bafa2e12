using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace mimeNo.Core.Helpers;

/// <summary>An installed keyboard layout: its HKL, two-letter language code and native display name.</summary>
public sealed record KbLayout(nint Hkl, string Code, string Display);

/// <summary>
/// Installed keyboard layouts (one per language), plus the current one, so the keyboard
/// toolbar can show it and let the operator switch. Switching activates the layout for the
/// calling thread and posts WM_INPUTLANGCHANGEREQUEST to the foreground window.
/// </summary>
public static class KeyboardLayout
{
    private const uint WM_INPUTLANGCHANGEREQUEST = 0x0050;
    private const uint INPUTLANGCHANGE_FORWARD = 0x0002;
    private const uint KLF_ACTIVATE = 0x00000001;

    [DllImport("user32.dll")]
    private static extern int GetKeyboardLayoutList(int nBuff, [Out] nint[] lpList);

    [DllImport("user32.dll")]
    private static extern nint GetKeyboardLayout(uint idThread);

    [DllImport("user32.dll")]
    private static extern nint ActivateKeyboardLayout(nint hkl, uint flags);

    [DllImport("user32.dll")]
    private static extern nint LoadKeyboardLayout(string pwszKLID, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint hWnd, uint msg, nint wParam, nint lParam);

    public static IReadOnlyList<KbLayout> GetLayouts()
    {
        try
        {
            // A zero-size call returns the count, and the second call fills a buffer of exactly
            // that size.
            int n = GetKeyboardLayoutList(0, System.Array.Empty<nint>());
            if (n <= 0) return System.Array.Empty<KbLayout>();
            var hkls = new nint[n];
            GetKeyboardLayoutList(n, hkls);

            // One entry per two-letter code: the first HKL in system order wins. Layouts whose
            // language cannot be resolved are dropped.
            var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            var list = new List<KbLayout>();
            foreach (var h in hkls)
            {
                var (code, display) = Describe(h);
                if (!string.IsNullOrEmpty(code) && seen.Add(code))
                    list.Add(new KbLayout(h, code, display));
            }
            return list;
        }
        catch (Exception e)
        {
            AgentLogger.Debug("GetLayouts: " + e.Message);
            return System.Array.Empty<KbLayout>();
        }
    }

    /// <summary>The calling thread's keyboard layout.</summary>
    public static nint Current()
    {
        try { return GetKeyboardLayout(0); } catch { return System.IntPtr.Zero; }
    }

    /// <summary>
    /// Returns "" when the current layout has no resolvable language.
    /// </summary>
    public static string CurrentCode() => Describe(Current()).code;

    /// <summary>Activates this layout for the calling thread and asks the current foreground
    /// window to switch its input language too.</summary>
    public static void Activate(nint hkl)
    {
        if (hkl == System.IntPtr.Zero) return;
        try
        {
            // Activation applies to the calling thread only; the return value is not checked.
            ActivateKeyboardLayout(hkl, KLF_ACTIVATE);
            nint fg = GetForegroundWindow();
            if (fg != System.IntPtr.Zero)
                PostMessage(fg, WM_INPUTLANGCHANGEREQUEST, (nint)INPUTLANGCHANGE_FORWARD, hkl);
        }
        catch (Exception e)
        {
            AgentLogger.Debug("Activate layout: " + e.Message);
        }
    }

    private static (string code, string display) Describe(nint hkl)
    {
        try
        {
            // The language ID is the low 16 bits of the HKL. Going through uint drops the upper
            // half on 64-bit.
            int langId = unchecked((int)(uint)hkl.ToInt64()) & 0xFFFF;
            if (langId == 0) return ("", "");
            var ci = new System.Globalization.CultureInfo(langId);
            var code = ci.TwoLetterISOLanguageName.ToUpperInvariant();
            var display = ShortDisplayName(ci.NativeName);
            return (code, display);
        }
        catch
        {
            return ("", "");
        }
    }

    private static string ShortDisplayName(string s)
    {
        if (string.IsNullOrEmpty(s)) return s;
        // drop a parenthesised region suffix, e.g. "English (United States)" -> "English"
        var paren = s.IndexOf('(');
        // "> 1" keeps at least one character before the cut, so s[0] below stays valid.
        if (paren > 1) s = s[..paren].Trim();
        // Only the first character changes, using the current culture's casing rules.
        return char.ToUpper(s[0]) + s[1..];
    }
}
