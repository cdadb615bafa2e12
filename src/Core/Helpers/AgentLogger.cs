using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace mimeNo.Core.Helpers;

/// <summary>
/// The agent's log, over Serilog's static <see cref="Log.Logger"/> (so <c>Log.CloseAndFlush()</c>
/// before a hard exit flushes it). One file per day in the log directory, named
/// <c>{prefix}yyyyMMdd.log</c>: <c>agent-</c> for the agent, <c>applier-</c> for the update applier.
///
/// Lines logged before <see cref="Initialize"/> are kept in memory and written once the file
/// exists, so early start-up breadcrumbs are not lost and logging never throws.
/// </summary>
public static class AgentLogger
{
    /// <summary>
    /// Raised with every written line, rendered as <c>"[LVL] message"</c> (DBG/INF/WRN/ERR).
    /// </summary>
    public static event Action<string>? LogEntry;

    private const string OutputTemplate =
        "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}";

    /// <summary>Early lines kept until Initialize; the oldest are dropped past the cap.</summary>
    private const int MaxPending = 500;

    private static readonly LoggingLevelSwitch Level = new(LogEventLevel.Information);
    private static readonly object Gate = new();
    private static readonly Queue<(LogEventLevel Level, string Message, Exception? Ex)> Pending = new();
    private static bool _initialized;
    private static string? _logDirectory;

    /// <summary>
    /// Opens the daily log file <c>{dir}\{logPrefix}yyyyMMdd.log</c>. With
    /// <paramref name="retentionDays"/> set, Serilog drops files older than that many days as it
    /// rolls; null keeps every file.
    /// </summary>
    public static void Initialize(string dir, int? retentionDays, string logPrefix)
    {
        if (string.IsNullOrWhiteSpace(dir))
            dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "daldaRel", "Logs");
        if (string.IsNullOrWhiteSpace(logPrefix)) logPrefix = "agent-";

        // A folder that cannot be created is reported by the file sink itself (SelfLog), not here.
        try { Directory.CreateDirectory(dir); } catch { }

        var logger = new LoggerConfiguration()
            .MinimumLevel.ControlledBy(Level)
            .WriteTo.File(
                Path.Combine(dir, logPrefix + ".log"),
                outputTemplate: OutputTemplate,
                rollingInterval: RollingInterval.Day,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: null,
                retainedFileTimeLimit: retentionDays is int d ? TimeSpan.FromDays(Math.Max(1, d)) : null)
            .CreateLogger();

        (LogEventLevel Level, string Message, Exception? Ex)[] early;
        lock (Gate)
        {
            var previous = Log.Logger;
            Log.Logger = logger;
            _logDirectory = dir;
            _initialized = true;
            early = Pending.ToArray();
            Pending.Clear();
            // A second Initialize (log folder moved) closes the earlier file.
            (previous as IDisposable)?.Dispose();
        }

        foreach (var (level, message, ex) in early)
            Log.Write(level, ex, "{Line:l}", message);
    }

    /// <summary>Verbose on: Debug lines are written too. Off: Information and above.</summary>
    public static void SetVerbose(bool verbose) =>
        Level.MinimumLevel = verbose ? LogEventLevel.Debug : LogEventLevel.Information;

    public static void Debug(string message) => Write(LogEventLevel.Debug, message, null);

    public static void Info(string message) => Write(LogEventLevel.Information, message, null);

    public static void Warn(string message) => Write(LogEventLevel.Warning, message, null);

    public static void Error(string message, Exception? ex = null) => Write(LogEventLevel.Error, message, ex);

    /// <summary>
    /// Start-up and render breadcrumbs. Written at Information level whatever the verbose
    /// switch says, marked <c>[DIAG]</c>, so a field log shows how far a hung start got.
    /// </summary>
    public static void Diag(string message) => Write(LogEventLevel.Information, "[DIAG] " + message, null);

    /// <summary>
    /// Deletes this log's files (<c>agent-*</c> / <c>applier-*</c>) last written more than
    /// <paramref name="days"/> days ago. Today's open file is never that old.
    /// </summary>
    public static void PurgeOldLogs(int days)
    {
        string? dir;
        lock (Gate) dir = _logDirectory;
        if (string.IsNullOrEmpty(dir)) return;
        try
        {
            if (!Directory.Exists(dir)) return;
            var cutoff = DateTime.UtcNow - TimeSpan.FromDays(Math.Max(1, days));
            int removed = 0;
            foreach (var f in new DirectoryInfo(dir).EnumerateFiles("*.log")
                         .Where(f => f.Name.StartsWith("agent-", StringComparison.OrdinalIgnoreCase)
                                  || f.Name.StartsWith("applier-", StringComparison.OrdinalIgnoreCase)))
            {
                if (f.LastWriteTimeUtc >= cutoff) continue;
                try { f.Delete(); removed++; } catch { /* in use or locked: next purge */ }
            }
            if (removed > 0) Info($"Log retention: removed {removed} log file(s) older than {Math.Max(1, days)}d.");
        }
        catch (Exception ex)
        {
            Debug("Log purge failed: " + ex.Message);
        }
    }

    private static void Write(LogEventLevel level, string message, Exception? ex)
    {
        message ??= string.Empty;
        try
        {
            if (level < Level.MinimumLevel) return;

            bool initialized;
            lock (Gate)
            {
                initialized = _initialized;
                if (!initialized)
                {
                    Pending.Enqueue((level, message, ex));
                    while (Pending.Count > MaxPending) Pending.Dequeue();
                }
            }
            if (initialized) Log.Write(level, ex, "{Line:l}", message);

            var handler = LogEntry;
            if (handler != null)
            {
                handler($"[{Abbrev(level)}] {message}" + (ex != null ? $" ({ex.GetType().Name}: {ex.Message})" : ""));
            }
        }
        catch
        {
            // Logging must never take the caller down.
        }
    }

    private static string Abbrev(LogEventLevel level) => level switch
    {
        LogEventLevel.Verbose => "VRB",
        LogEventLevel.Debug => "DBG",
        LogEventLevel.Information => "INF",
        LogEventLevel.Warning => "WRN",
        LogEventLevel.Error => "ERR",
        _ => "FTL",
    };
}
