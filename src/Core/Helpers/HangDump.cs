using System;
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace mimeNo.Core.Helpers;

/// <summary>
/// Minidump of our own process for the watchdog, so a hang becomes diagnosable.
///
/// A hung process cannot reliably dump itself, so dumping is done by a separate process:
/// the caller spawns a fresh copy of itself (<c>--hang-dump &lt;callerPid&gt; &lt;outPath&gt;</c>)
/// and THAT copy opens the caller and calls DbgHelp's MiniDumpWriteDump on it.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class HangDump
{
    /// <summary>First argument that starts the dump helper.</summary>
    public const string HelperFlag = "--hang-dump";

    /// <summary>Dump filename prefix (in CrashDumps.DumpFolder).</summary>
    public const string FilePrefix = "hang-";

    /// <summary>Cap per process lifetime so repeated hangs won't flood storage.</summary>
    private const int MaxPerRun = 3;

    /// <summary>Hang dumps kept on disk; older ones are pruned before a new one is written.</summary>
    private const int KeepOnDisk = 3;

    /// <summary>
    /// Counts attempts, not successful dumps, and is never reset, so the cap covers the whole
    /// process lifetime.
    /// </summary>
    private static int _attemptsThisRun;

    // ---- DbgHelp MINIDUMP_TYPE flags --------------------------------------------
    private const uint MiniDumpWithDataSegs                  = 0x00000001;
    private const uint MiniDumpWithHandleData                = 0x00000004;
    private const uint MiniDumpWithUnloadedModules           = 0x00000020;
    private const uint MiniDumpWithIndirectlyReferencedMemory = 0x00000040;
    private const uint MiniDumpWithProcessThreadData         = 0x00000100;
    private const uint MiniDumpWithFullMemoryInfo            = 0x00000800;
    private const uint MiniDumpWithThreadInfo                = 0x00001000;
    private const uint MiniDumpIgnoreInaccessibleMemory      = 0x00020000;

    /// <summary>
    /// IgnoreInaccessibleMemory lets the dump go on past unreadable regions instead of failing the
    /// whole write.
    /// </summary>
    public const uint DumpType =
        MiniDumpWithDataSegs                   |
        MiniDumpWithFullMemoryInfo             |
        MiniDumpIgnoreInaccessibleMemory       |
        MiniDumpWithThreadInfo                 |
        MiniDumpWithProcessThreadData          |
        MiniDumpWithHandleData                 |
        MiniDumpWithUnloadedModules            |
        MiniDumpWithIndirectlyReferencedMemory;

    const uint PROCESS_QUERY_INFORMATION = 0x0400;
    const uint PROCESS_VM_READ           = 0x0010;
    const uint PROCESS_DUP_HANDLE        = 0x0040;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("dbghelp.dll", SetLastError = true)]
    private static extern bool MiniDumpWriteDump(
        IntPtr hProcess, int processId, SafeFileHandle hFile, uint dumpType,
        IntPtr exceptionParam, IntPtr userStreamParam, IntPtr callbackParam);

    // ===========================================================================
    // ENTRY: `--hang-dump <callerPid> <outPath>`.

    /// <summary>
    /// Runs in the spawned helper process. The dump is written to a sibling `.partial`
    /// file first and moved over the final path, so an observer never sees a half-written
    /// .dmp. Returns 0=OK, 2=bad args, 3=caller can't be opened, 4=dump/IO failed.
    /// The caller is opened directly with OpenProcess (PROCESS_QUERY_INFORMATION |
    /// VM_READ | DUP_HANDLE).
    /// </summary>
    public static int RunHelper(string[] args)
    {
        // args[0] is HelperFlag; the caller pid and output path are at 1 and 2.
        if (args.Length < 3 || !int.TryParse(args[1], out int callerPid) || string.IsNullOrWhiteSpace(args[2]))
            return 2;
        string outPath = args[2];

        // VM_READ and QUERY_INFORMATION are needed to read memory, threads and modules, and
        // DUP_HANDLE for MiniDumpWithHandleData. Without them OpenProcess or the dump fails.
        IntPtr hProc = OpenProcess(PROCESS_QUERY_INFORMATION | PROCESS_VM_READ | PROCESS_DUP_HANDLE, false, callerPid);
        if (hProc == IntPtr.Zero)
            return 3;

        // Dump to a sibling .partial first, then move it over the final name.
        string partial = outPath + ".partial";
        try
        {
            // A root or bare path gives a null directory, so CreateDirectory throws and the catch
            // returns 4.
            Directory.CreateDirectory(Path.GetDirectoryName(outPath)!);
            bool ok;
            // The using block closes the stream before the move, because a file still held open
            // with FileShare.None cannot be moved.
            using (var fs = new FileStream(partial, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                ok = MiniDumpWriteDump(hProc, callerPid, fs.SafeFileHandle, DumpType,
                                        IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            if (!ok) { try { File.Delete(partial); } catch { } return 4; }
            File.Move(partial, outPath, overwrite: true);
            return 0; // success → parent learns via exit code
        }
        catch { try { File.Delete(partial); } catch { } return 4; }
        finally { CloseHandle(hProc); }
    }

    // HANG-PATH DUMP
    // Spawns the helper against this process and waits up to waitMs. Returns the dump
    // file path — or null if we hit the cap / can't start the helper / it didn't finish
    // in time / it wrote nothing.
    // =============================================================================
    public static string? WriteNow(string reason, int waitMs)
    {
        // This is incremented before any other check, so a failed, timed-out or fire-and-forget
        // attempt still uses up one of the MaxPerRun slots. Interlocked keeps concurrent watchdog
        // calls from both passing the cap.
        if (Interlocked.Increment(ref _attemptsThisRun) > MaxPerRun)
            return null;
        try
        {
            string? selfExe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(selfExe) || !File.Exists(selfExe))
                return null;

            string dir = CrashDumps.DumpFolder;
            Directory.CreateDirectory(dir);
            // Keep one fewer than KeepOnDisk so the new dump brings the total back to KeepOnDisk.
            // With 3: keep 2, then write 1.
            Prune(dir, KeepOnDisk - 1);

            // Only letters and digits remain, so the reason cannot add separators or invalid
            // file-name characters. An empty reason leaves a dash right before ".dmp".
            string safe = new string(reason.Where(char.IsLetterOrDigit).ToArray());
            // The timestamp has one-second resolution, so two dumps with the same reason in one
            // second get the same name, and the helper overwrites the first.
            string outPath = Path.Combine(dir, $"{FilePrefix}{DateTime.Now:yyyyMMdd-HHmmss}-{safe}.dmp");

            var psi = new ProcessStartInfo(selfExe)
            {
                UseShellExecute = false,
                CreateNoWindow  = true,
                ArgumentList = { HelperFlag, Environment.ProcessId.ToString(), outPath },
            };
            using var proc = Process.Start(psi);
            AgentLogger.Warn($"[HANG] writing a hang dump ({reason}) -> {Path.GetFileName(outPath)}");
            // With waitMs <= 0 the helper still runs and may write a dump, but this returns null
            // without waiting.
            if (proc is null || waitMs <= 0) return null;
            // Bounded wait: if the helper itself hangs, we still return (no dump) rather
            // than wedging the caller.
            if (!proc.WaitForExit(waitMs)) return null;
            // The exit code and the file must both check out; a 0 exit with no file still yields
            // null.
            return proc.ExitCode == 0 && File.Exists(outPath) ? outPath : null;
        }
        catch (Exception ex)
        {
            AgentLogger.Debug("hang dump: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Newest hang dump on disk (by write time), or null.
    /// </summary>
    public static FileInfo? Newest()
    {
        try
        {
            var dir = new DirectoryInfo(CrashDumps.DumpFolder);
            if (!dir.Exists) return null;
            // Only finished ".dmp" files match; a ".partial" file left by an unfinished helper is
            // never returned.
            return dir.EnumerateFiles($"{FilePrefix}*.dmp")
                      .OrderByDescending(f => f.LastWriteTimeUtc)
                      .FirstOrDefault();
        }
        catch { return null; }
    }

    // Deletes hang dumps whose name sorts at or before the uploaded one.
    public static void DeleteUploaded(string fileName)
    {
        try
        {
            var dir = new DirectoryInfo(CrashDumps.DumpFolder);
            // Ordinal name comparison follows the embedded timestamp, and "<= 0" also deletes the
            // uploaded file itself. A missing folder throws and is swallowed.
            foreach (var f in dir.EnumerateFiles($"{FilePrefix}*.dmp"))
                if (string.Compare(f.Name, fileName, StringComparison.OrdinalIgnoreCase) <= 0)
                    try { f.Delete(); } catch { }
        }
        catch { }
    }

    private static void Prune(string dir, int keep)
    {
        try
        {
            var files = new DirectoryInfo(dir).EnumerateFiles($"{FilePrefix}*.dmp")
                .OrderByDescending(f => f.LastWriteTimeUtc).ToArray();
            // Math.Max keeps a negative keep from reaching Skip; it then deletes every match.
            foreach (var f in files.Skip(Math.Max(0, keep)))
                try { f.Delete(); } catch { }
        }
        catch { }
    }
}
