using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace mimeNo.Core.Helpers;

/// <summary>
/// Reads Windows shortcuts (.lnk) through the shell's ShellLink object, so a launch starts the
/// shortcut's target with the shortcut's own arguments and working directory.
/// </summary>
public static class ShortcutResolver
{
    /// <summary>What a shortcut points at. WorkingDirectory is null when the shortcut names none.</summary>
    public sealed record ShortcutTarget(string Path, string Arguments, string? WorkingDirectory);

    private const int MaxPath = 32768;
    private const uint SLR_NO_UI = 0x0001;
    private const uint SLR_NOUPDATE = 0x0008;
    private const int STGM_READ = 0;

    public static bool IsShortcut(string path) =>
        path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Loads the shortcut and returns its target, or null when it cannot be read or points at
    /// no file-system path (a shell item such as a Store app).
    /// </summary>
    public static ShortcutTarget? Resolve(string lnkPath)
    {
        object? link = null;
        try
        {
            link = new ShellLink();
            ((IPersistFile)link).Load(lnkPath, STGM_READ);
            var shellLink = (IShellLinkW)link;
            // Lets the link fix a target that moved, without UI and without rewriting the .lnk.
            shellLink.Resolve(IntPtr.Zero, SLR_NO_UI | SLR_NOUPDATE);

            var sb = new StringBuilder(MaxPath);
            shellLink.GetPath(sb, sb.Capacity, IntPtr.Zero, 0);
            var target = sb.ToString();
            if (string.IsNullOrWhiteSpace(target)) return null;

            sb.Clear();
            shellLink.GetArguments(sb, sb.Capacity);
            var args = sb.ToString();

            sb.Clear();
            shellLink.GetWorkingDirectory(sb, sb.Capacity);
            var wd = Environment.ExpandEnvironmentVariables(sb.ToString());

            return new ShortcutTarget(
                Environment.ExpandEnvironmentVariables(target),
                args,
                string.IsNullOrWhiteSpace(wd) ? null : wd);
        }
        catch (Exception ex)
        {
            AgentLogger.Warn($"Shortcut '{Path.GetFileName(lnkPath)}' could not be read: {ex.Message}");
            return null;
        }
        finally
        {
            if (link != null) Marshal.ReleaseComObject(link);
        }
    }

    /// <summary>The shortcut's own arguments first, then the catalogue's launch arguments.</summary>
    public static string MergeArguments(string? shortcutArguments, string? launchArguments)
    {
        var a = shortcutArguments?.Trim() ?? string.Empty;
        var b = launchArguments?.Trim() ?? string.Empty;
        if (a.Length == 0) return b;
        if (b.Length == 0) return a;
        return a + " " + b;
    }

    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink { }

    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, uint fFlags);
        void GetIDList(out IntPtr ppidl);
        void SetIDList(IntPtr pidl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
        void GetHotkey(out short pwHotkey);
        void SetHotkey(short wHotkey);
        void GetShowCmd(out int piShowCmd);
        void SetShowCmd(int iShowCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);
        void Resolve(IntPtr hwnd, uint fFlags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
    }
}
