/*
 * Starts a program either directly or, when the agent is elevated, under a primary token
 * duplicated from the desktop shell's process. Start checks elevation first. On the elevated path
 * it finds the shell's process id, enables SeImpersonatePrivilege on the agent's own token, then
 * opens the shell process and its token and duplicates that token. It hands the duplicate to
 * CreateProcessWithTokenW and wraps the new process id in a Process. Every native handle opened
 * along the way is closed in finally blocks before Start returns or throws.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace mimeNo.Core.Helpers;

/// <summary>
/// Starts a program in the desktop user's normal (unelevated) context even when the agent
/// runs elevated, so a launched game or app never inherits the agent's admin token. The token
/// is borrowed from the desktop shell process (the owner of the shell window, else explorer in
/// this session) and handed to CreateProcessWithTokenW. When the agent is not elevated its own
/// token already is the user's, and the program is started directly.
/// </summary>
public static class DeElevatedLauncher
{
    /// <summary>
    /// Starts <paramref name="fileName"/> with the arguments and working directory and returns
    /// the started process. Throws when the program cannot be started — and, when the agent is
    /// elevated, when no unelevated shell token is available, rather than starting it elevated.
    /// </summary>
    public static Process? Start(string fileName, string? arguments, string? workingDirectory)
    {
        // Not elevated means the agent's token is already the user's, so a plain start with null
        // arguments or directory turned into empty strings is enough.
        if (!IsElevated())
        {
            return Process.Start(new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments ?? string.Empty,
                WorkingDirectory = workingDirectory ?? string.Empty,
                UseShellExecute = false,
            });
        }

        // ShellProcessId returns 0 when neither the shell window nor a same-session explorer is
        // found; throwing here keeps the program from being started elevated.
        int shellPid = ShellProcessId();
        if (shellPid == 0)
            throw new InvalidOperationException("no desktop shell process to take an unelevated token from");

        // CreateProcessWithTokenW needs SeImpersonatePrivilege.
        EnablePrivilege("SeImpersonatePrivilege");

        // All three handles start at zero so the outer finally closes only the ones actually
        // opened, in reverse order of opening.
        IntPtr hShell = IntPtr.Zero, hShellToken = IntPtr.Zero, hPrimary = IntPtr.Zero;
        try
        {
            // Query access on the shell process is what OpenProcessToken needs; the token itself
            // is opened only for duplication.
            hShell = OpenProcess(PROCESS_QUERY_INFORMATION, false, (uint)shellPid);
            if (hShell == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "OpenProcess(shell)");
            if (!OpenProcessToken(hShell, TOKEN_DUPLICATE, out hShellToken))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "OpenProcessToken(shell)");
            // The duplicate is made a primary token, the kind a new process can run under, with
            // the query, assign, duplicate and adjust rights in TOKEN_PRIMARY_ACCESS.
            if (!DuplicateTokenEx(hShellToken, TOKEN_PRIMARY_ACCESS, IntPtr.Zero,
                    SecurityImpersonation, TokenPrimary, out hPrimary))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "DuplicateTokenEx");

            // The command line is mutable and carries the quoted program first, as argv[0].
            var cmd = new StringBuilder("\"" + fileName + "\"");
            // Whitespace-only arguments add nothing. For example, "C:\Games\x.exe" with
            // "-fullscreen" becomes "\"C:\Games\x.exe\" -fullscreen".
            if (!string.IsNullOrWhiteSpace(arguments)) cmd.Append(' ').Append(arguments);

            // Only cb is set; every other startup field stays zero or null.
            var si = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>() };
            // An empty working directory is passed as null rather than as an empty string.
            if (!CreateProcessWithTokenW(hPrimary, 0, fileName, cmd, 0, IntPtr.Zero,
                    string.IsNullOrEmpty(workingDirectory) ? null : workingDirectory, ref si, out var pi))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateProcessWithTokenW");

            // The process and thread handles in PROCESS_INFORMATION belong to this caller and are
            // closed whether or not the Process lookup succeeds; the returned Process opens its
            // own handle.
            try
            {
                AgentLogger.Info($"De-elevated start: {fileName} (pid {pi.dwProcessId}).");
                // GetProcessById throws ArgumentException for a pid that is no longer running,
                // which is why Start can return null after a successful launch.
                try { return Process.GetProcessById((int)pi.dwProcessId); }
                catch (ArgumentException) { return null; } // it already exited
            }
            finally
            {
                CloseHandle(pi.hThread);
                CloseHandle(pi.hProcess);
            }
        }
        finally
        {
            if (hPrimary != IntPtr.Zero) CloseHandle(hPrimary);
            if (hShellToken != IntPtr.Zero) CloseHandle(hShellToken);
            if (hShell != IntPtr.Zero) CloseHandle(hShell);
        }
    }

    private static bool IsElevated()
    {
        using var id = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>The shell window's process, else an explorer.exe in this session; 0 for none.</summary>
    private static int ShellProcessId()
    {
        // GetShellWindow yields zero when no shell window exists, and the pid lookup can yield 0;
        // either way the explorer search follows.
        var shell = GetShellWindow();
        if (shell != IntPtr.Zero)
        {
            GetWindowThreadProcessId(shell, out uint pid);
            if (pid != 0) return (int)pid;
        }
        // Only an explorer in the agent's own session is taken, so another session's user token is
        // never borrowed. Each Process from the search is disposed, including the ones skipped.
        int session = Process.GetCurrentProcess().SessionId;
        foreach (var p in Process.GetProcessesByName("explorer"))
        {
            using (p)
                if (p.SessionId == session) return p.Id;
        }
        return 0;
    }

    private static void EnablePrivilege(string name)
    {
        // The agent's own token is opened with adjust and query rights, enough to enable one
        // privilege.
        if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out var token))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "OpenProcessToken(self)");
        try
        {
            if (!LookupPrivilegeValue(null, name, out var luid))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "LookupPrivilegeValue");
            var tp = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Luid = luid, Attributes = SE_PRIVILEGE_ENABLED };
            // AdjustTokenPrivileges reports success even when the privilege is not held at all.
            // That case shows only as ERROR_NOT_ALL_ASSIGNED in the last error, so it is checked
            // after a true return too.
            if (!AdjustTokenPrivileges(token, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero)
                || Marshal.GetLastWin32Error() == ERROR_NOT_ALL_ASSIGNED)
                throw new Win32Exception(Marshal.GetLastWin32Error(), "AdjustTokenPrivileges(" + name + ")");
        }
        finally { CloseHandle(token); }
    }

    private const uint PROCESS_QUERY_INFORMATION = 0x0400;
    private const uint TOKEN_ASSIGN_PRIMARY = 0x0001;
    private const uint TOKEN_DUPLICATE = 0x0002;
    private const uint TOKEN_QUERY = 0x0008;
    private const uint TOKEN_ADJUST_PRIVILEGES = 0x0020;
    private const uint TOKEN_ADJUST_DEFAULT = 0x0080;
    private const uint TOKEN_ADJUST_SESSIONID = 0x0100;
    /// <summary>
    /// The combined rights requested for the duplicated primary token; DuplicateTokenEx grants no
    /// more than these.
    /// </summary>
    private const uint TOKEN_PRIMARY_ACCESS = TOKEN_QUERY | TOKEN_ASSIGN_PRIMARY | TOKEN_DUPLICATE | TOKEN_ADJUST_DEFAULT | TOKEN_ADJUST_SESSIONID;
    /// <summary>
    /// SecurityImpersonation and TokenPrimary are the numeric values of
    /// SECURITY_IMPERSONATION_LEVEL and TOKEN_TYPE passed to DuplicateTokenEx.
    /// </summary>
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;
    private const uint SE_PRIVILEGE_ENABLED = 0x00000002;
    private const int ERROR_NOT_ALL_ASSIGNED = 1300;

    [StructLayout(LayoutKind.Sequential)]
    private struct LUID { public uint LowPart; public int HighPart; }

    /// <summary>
    /// Holds exactly one privilege inline, matching PrivilegeCount = 1 as EnablePrivilege sets it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TOKEN_PRIVILEGES
    {
        public uint PrivilegeCount;
        public LUID Luid;
        public uint Attributes;
    }

    /// <summary>
    /// Sequential Unicode layout so the strings marshal as the wide pointers the W entry point
    /// expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public uint dwProcessId;
        public uint dwThreadId;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr GetShellWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr h);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(IntPtr existing, uint access, IntPtr attributes,
        int impersonationLevel, int tokenType, out IntPtr newToken);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "LookupPrivilegeValueW")]
    private static extern bool LookupPrivilegeValue(string? system, string name, out LUID luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TOKEN_PRIVILEGES newState,
        int bufferLength, IntPtr previousState, IntPtr returnLength);

    /// <summary>
    /// The command line is a StringBuilder because this API may write into the buffer it is given.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessWithTokenW(IntPtr token, uint logonFlags, string? applicationName,
        StringBuilder commandLine, uint creationFlags, IntPtr environment, string? currentDirectory,
        ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);
}
