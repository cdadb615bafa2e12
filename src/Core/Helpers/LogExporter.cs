using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace mimeNo.Core.Helpers;

/// <summary>
/// Packs recent logs into a zip for the operator or for upload to the backend.
/// </summary>
public static class LogExporter
{
    /// <summary>
    /// File name of the hang dump put into the last bundle, or null when it held none. The
    /// caller deletes dumps up to this one after a successful upload.
    /// </summary>
    public static string? LastBundledHangDump { get; private set; }

    /// <summary>
    /// Zips the log files written in the last <paramref name="retentionDays"/> days, plus the
    /// newest hang dump of that period. <paramref name="includeQueue"/> adds the game-session
    /// queue (<c>game-buffer.db</c>, the sessions not yet delivered to the backend). Returns the
    /// zip's path in the temp folder, or null when there was nothing to bundle.
    /// </summary>
    public static string? BundleRecentLogs(string logDir, int retentionDays, bool includeQueue)
    {
        LastBundledHangDump = null;
        var cutoff = DateTime.UtcNow - TimeSpan.FromDays(Math.Max(1, retentionDays));
        var zipPath = Path.Combine(Path.GetTempPath(), $"daldaRel-logs-{DateTime.Now:yyyyMMdd-HHmmss}.zip");

        try
        {
            var logs = !string.IsNullOrWhiteSpace(logDir) && Directory.Exists(logDir)
                ? new DirectoryInfo(logDir).EnumerateFiles("*.log")
                    .Where(f => f.LastWriteTimeUtc >= cutoff)
                    .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList()
                : new();
            if (logs.Count == 0) return null;

            int added = 0;
            string? hangDump = null;
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                foreach (var f in logs)
                    if (AddShared(zip, f.FullName, "logs/" + f.Name)) added++;

                var dump = NewestHangDump();
                if (dump != null && dump.LastWriteTimeUtc >= cutoff && AddShared(zip, dump.FullName, "dumps/" + dump.Name))
                    hangDump = dump.Name;

                if (includeQueue)
                {
                    var queue = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "daldaRel", "game-buffer.db");
                    if (File.Exists(queue)) AddShared(zip, queue, "queue/game-buffer.db");
                }
            }

            if (added == 0)
            {
                try { File.Delete(zipPath); } catch { }
                return null;
            }
            LastBundledHangDump = hangDump;
            AgentLogger.Info($"Logs bundled: {added} file(s){(hangDump != null ? " + " + hangDump : "")} → {zipPath}");
            return zipPath;
        }
        catch (Exception ex)
        {
            AgentLogger.Warn("Log bundle failed: " + ex.Message);
            try { File.Delete(zipPath); } catch { }
            return null;
        }
    }

    /// <summary>Opens Explorer on the file's folder with the file selected.</summary>
    public static void RevealInExplorer(string path)
    {
        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe")
            {
                ArgumentList = { "/select," + path },
                UseShellExecute = false,
            });
        }
        catch (Exception ex)
        {
            AgentLogger.Warn("Could not open Explorer: " + ex.Message);
        }
    }

    /// <summary>Copies a file that may still be open for writing (today's log) into the zip.</summary>
    private static bool AddShared(ZipArchive zip, string path, string entryName)
    {
        try
        {
            using var src = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
            entry.LastWriteTime = File.GetLastWriteTime(path);
            using var dst = entry.Open();
            src.CopyTo(dst);
            return true;
        }
        catch (Exception ex)
        {
            AgentLogger.Debug($"Log bundle: skipped {Path.GetFileName(path)}: {ex.Message}");
            return false;
        }
    }

    private static FileInfo? NewestHangDump()
    {
        try
        {
            var dir = new DirectoryInfo(CrashDumps.DumpFolder);
            if (!dir.Exists) return null;
            return dir.EnumerateFiles(HangDump.FilePrefix + "*.dmp")
                      .OrderByDescending(f => f.LastWriteTimeUtc)
                      .FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }
}
