using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using mimeNo.Core.Helpers;

namespace mimeNo.Core.Services;

/// <summary>
/// Blocks downloaded executables the instant they land in a user-writable
/// download folder: a watcher sees the new file and it is deleted.
///
/// The guard keeps a PC's normal function untouched: documents, PDFs and photos
/// are not guarded and still open normally.
///
/// Scope: the profile's Downloads / Desktop / Documents, the public Downloads and
/// Desktop, every fixed drive root (non-recursive) and any top-level folder on a
/// fixed drive named "Downloads".
/// </summary>
public sealed class DownloadGuard : System.IDisposable
{
    /// <summary>Everything that can *become* code. Deliberately not .txt/.pdf/.doc
    /// — blocking documents would be a battle we lose.</summary>
    private static readonly HashSet<string> Blocked = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe",  ".msi",  ".msix", ".appx", ".appxbundle",
        ".bat",  ".cmd",  ".com",  ".scr",  ".pif",
        ".vbs",  ".vbe",  ".js",   ".jse",  ".wsf", ".wsh",
        ".ps1",  ".psm1", ".jar",  ".reg",  ".hta",
        ".cpl",  ".msc",  ".gadget", ".application", ".msp",
    };

    private readonly List<FileSystemWatcher> _watchers = new();
    private readonly object _gate = new();
    private bool _running;

    /// <summary>Arm the guard. Safe to call twice (no-op while already running).</summary>
    public void Start()
    {
        lock (_gate)
        {
            // A call while already running returns here, so a second Start never adds duplicate
            // watchers.
            if (_running) return;
            _running = true;
            _watchers.Clear();

            foreach (var (dir, recursive) in TargetDirs())
                TryWatch(dir, recursive);

            AgentLogger.Info($"DownloadGuard started — watching {_watchers.Count} download folder(s).");
        }
    }

    /// <summary>Disarm and drop every watcher.</summary>
    public void Stop()
    {
        lock (_gate)
        {
            if (!_running) return;
            _running = false;

            // Each watcher is disabled and disposed in its own try, so one failure does not leave
            // the rest raising events.
            foreach (var w in _watchers)
            {
                try { w.EnableRaisingEvents = false; w.Dispose(); } catch { }
            }
            _watchers.Clear();
            AgentLogger.Info("DownloadGuard stopped.");
        }
    }

    /// <summary>
    /// The places browsers and downloaders actually write. Never recursive from a
    /// drive root, or the agent would watch every installed program (tens of
    /// thousands of dirs).
    /// </summary>
    private static List<(string Dir, bool Recursive)> TargetDirs()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<(string, bool)>();
        void Add(string? d, bool rec)
        {
            // Paths are de-duplicated case-insensitively. When two sources give the same folder,
            // the first Add wins, including its recursive flag.
            if (!string.IsNullOrWhiteSpace(d) && seen.Add(d)) result.Add((d, rec));
        }

        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // If PUBLIC is unset, the default public profile path is used instead.
        var publicRoot  = Environment.GetEnvironmentVariable("PUBLIC") ?? @"C:\Users\Public";

        // An empty profile path would combine to the relative "Downloads", so it is passed as null
        // and skipped.
        Add(string.IsNullOrEmpty(userProfile) ? null : Path.Combine(userProfile, "Downloads"), rec: true);
        Add(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), rec: true);
        Add(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),       rec: true);
        Add(Path.Combine(publicRoot, "Downloads"), rec: true);
        Add(Path.Combine(publicRoot, "Desktop"),   rec: true);

        // Also catch fixed drive roots and top-level drive folders literally named Downloads.
        try
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                // This try is per drive, so one drive that throws while being queried does not
                // drop the drives after it.
                try
                {
                    // Only fixed drives that are ready are used. Removable, network and optical
                    // drives are skipped.
                    if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
                    // The root is watched non-recursively: files saved straight into it are
                    // caught, installed programs below it are not.
                    Add(drive.RootDirectory.FullName, rec: false);
                    Add(Path.Combine(drive.RootDirectory.FullName, "Downloads"), rec: true);
                }
                catch { }
            }
        }
        catch { }

        return result;
    }

    private void TryWatch(string dir, bool recursive)
    {
        try
        {
            // FileSystemWatcher cannot be built on a missing folder, so absent targets are skipped
            // without a log line.
            if (!Directory.Exists(dir)) return;

            var w = new FileSystemWatcher(dir)
            {
                IncludeSubdirectories = recursive,
                NotifyFilter          = NotifyFilters.FileName,
                InternalBufferSize    = 64 * 1024, // default 8KB can overflow during bursts
            };
            // Only file-name changes are watched. Created and Renamed both hand OnHit the final
            // FullPath to check.
            w.Created += OnHit;
            w.Renamed += OnHit;     // partials are usually renamed to their final name
            w.EnableRaisingEvents = true;
            _watchers.Add(w);
        }
        catch (Exception ex)
        {
            AgentLogger.Debug($"DownloadGuard watch skipped {dir}: {ex.Message}");
        }
    }

    private void OnHit(object sender, FileSystemEventArgs e)
    {
        try
        {
            var ext = Path.GetExtension(e.FullPath);
            // The set's comparer makes the match case-insensitive. A file with no extension is
            // never deleted.
            if (string.IsNullOrEmpty(ext) || !Blocked.Contains(ext)) return;

            // Delete off the watcher thread. Retry because the browser may still
            // hold its handle the instant the download completes.
            _ = Task.Run(() => DeleteWithRetry(e.FullPath));
        }
        catch { }
    }

    private static void DeleteWithRetry(string path)
    {
        // Up to 8 attempts, 350 ms apart (about 2.8 s), to wait out locks. Any other exception
        // gives up at once.
        for (var i = 0; i < 8; i++)
        {
            try
            {
                // A file that is already gone, whether deleted or renamed again, counts as done
                // and is not logged.
                if (!File.Exists(path)) return;
                // Clears a read-only flag that would otherwise make Delete throw
                // UnauthorizedAccessException.
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
                AgentLogger.Warn($"DownloadGuard: blocked + deleted downloaded executable: {path}");
                return;
            }
            catch (IOException)            { Thread.Sleep(350); }   // file still locked
            catch (UnauthorizedAccessException) { Thread.Sleep(350); }
            catch (Exception ex)            { AgentLogger.Debug($"DownloadGuard delete {path}: {ex.Message}"); return; }
        }
        AgentLogger.Warn($"DownloadGuard: could NOT delete (locked) {path} — will retry on next event.");
    }

    public void Dispose() => Stop();
}
