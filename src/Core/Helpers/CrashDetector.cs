using System;
using System.Globalization;
using System.IO;

namespace mimeNo.Core.Helpers;

/// <summary>
/// Tells a dirty shutdown from a clean one, and counts crash streaks.
///
/// A "running" marker in <c>%LocalAppData%\daldaRel\runtime\</c> is written at start-up and
/// re-stamped by <see cref="Heartbeat"/>; a clean exit deletes it. A marker found at start-up
/// means the previous run never shut down cleanly (crash, kill, power cut), and its last stamp
/// is when that run was last alive. A managed crash leaves a second marker with the exception,
/// and a small counter keeps the number of consecutive confirmed crashes.
/// </summary>
public static class CrashDetector
{
    /// <summary>Consecutive confirmed crashes (each within the start-up window) that mean a crash loop.</summary>
    private const int CrashLoopThreshold = 3;

    private static readonly object Gate = new();
    private static bool _armed;

    private static string RuntimeDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "daldaRel", "runtime");
    private static string RunningMarker => Path.Combine(RuntimeDir, "running.marker");
    private static string ManagedCrashFile => Path.Combine(RuntimeDir, "managed-crash.txt");
    private static string StreakFile => Path.Combine(RuntimeDir, "crash-streak.txt");

    /// <summary>When the previous, uncleanly ended run was last known alive (local time); null if unknown or clean.</summary>
    public static DateTime? DirtyShutdownAt { get; private set; }

    /// <summary>Confirmed crashes in a row, as of the last <see cref="RecordCrashStreak"/>.</summary>
    public static int ConsecutiveCrashes { get; private set; }

    /// <summary>True once the streak has reached <see cref="CrashLoopThreshold"/>.</summary>
    public static bool InCrashLoop => ConsecutiveCrashes >= CrashLoopThreshold;

    /// <summary>
    /// Reads the verdict on the previous run and arms the marker for this one. Returns true when
    /// the previous run ended dirty.
    /// </summary>
    public static bool CheckAndArm()
    {
        lock (Gate)
        {
            bool dirty = false;
            try
            {
                if (File.Exists(RunningMarker))
                {
                    dirty = true;
                    DirtyShutdownAt = ReadStamp(RunningMarker);
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Debug("CrashDetector: marker read failed: " + ex.Message);
            }

            _armed = true;
            Stamp();
            return dirty;
        }
    }

    /// <summary>Re-stamps the marker so a later dirty verdict knows when this run was last alive.</summary>
    public static void Heartbeat()
    {
        lock (Gate)
        {
            if (_armed) Stamp();
        }
    }

    /// <summary>Clean stop: removes the marker, and no later heartbeat writes it back.</summary>
    public static void Clear()
    {
        lock (Gate)
        {
            _armed = false;
            try { File.Delete(RunningMarker); }
            catch (Exception ex) { AgentLogger.Debug("CrashDetector: marker clear failed: " + ex.Message); }
        }
    }

    /// <summary>
    /// A deliberate exit (stop, reset): marks the stop clean, then runs <paramref name="exit"/>
    /// (usually a hard kill, which skips every exit handler).
    /// </summary>
    public static void StopForIntentionalExit(Action exit)
    {
        Clear();
        exit();
    }

    /// <summary>Records a terminating managed exception for the next launch to report.</summary>
    public static void MarkManagedCrash(string description)
    {
        try
        {
            Directory.CreateDirectory(RuntimeDir);
            File.WriteAllText(ManagedCrashFile,
                DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture) + "\n" + (description ?? string.Empty));
        }
        catch
        {
            // The process is dying; nothing more to do.
        }
    }

    /// <summary>The previous run's managed crash record (time and exception), or null; the record is removed.</summary>
    public static string? ReadAndClearManagedCrash()
    {
        try
        {
            if (!File.Exists(ManagedCrashFile)) return null;
            var text = File.ReadAllText(ManagedCrashFile).Trim();
            try { File.Delete(ManagedCrashFile); } catch { }
            return text.Length == 0 ? null : text;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Called on every launch: a confirmed crash extends the streak, any other launch ends it.
    /// </summary>
    public static void RecordCrashStreak(bool confirmedCrash)
    {
        lock (Gate)
        {
            ConsecutiveCrashes = confirmedCrash ? ReadStreak() + 1 : 0;
            WriteStreak(ConsecutiveCrashes);
        }
    }

    /// <summary>This run has stayed up long enough: the streak is over.</summary>
    public static void MarkHealthy()
    {
        lock (Gate)
        {
            ConsecutiveCrashes = 0;
            WriteStreak(0);
        }
    }

    private static void Stamp()
    {
        try
        {
            Directory.CreateDirectory(RuntimeDir);
            File.WriteAllText(RunningMarker, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        }
        catch (Exception ex)
        {
            AgentLogger.Debug("CrashDetector: marker write failed: " + ex.Message);
        }
    }

    private static DateTime? ReadStamp(string path)
    {
        var text = File.ReadAllText(path).Trim();
        if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var utc))
            return utc.ToLocalTime();
        // An unreadable stamp falls back to the file's own write time.
        return File.GetLastWriteTime(path);
    }

    private static int ReadStreak()
    {
        try
        {
            return File.Exists(StreakFile) && int.TryParse(File.ReadAllText(StreakFile).Trim(), out var n) && n > 0 ? n : 0;
        }
        catch
        {
            return 0;
        }
    }

    private static void WriteStreak(int n)
    {
        try
        {
            Directory.CreateDirectory(RuntimeDir);
            File.WriteAllText(StreakFile, n.ToString(CultureInfo.InvariantCulture));
        }
        catch (Exception ex)
        {
            AgentLogger.Debug("CrashDetector: streak write failed: " + ex.Message);
        }
    }
}
