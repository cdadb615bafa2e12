using System;
using System.Collections.Generic;
using System.Linq;

namespace mimeNo.Core.Services;

/// <summary>One noteworthy log line: wall-clock seen, level, rendered text.</summary>
public record DiagnosticsEntry(DateTime Timestamp, string Level, string Message);

/// <summary>
/// The last warnings and errors written to the log, for a diagnostics view.
/// Newest first out; only [ERR]/[WRN] are kept.
/// </summary>
public static class DiagnosticsBuffer
{
    private const int Capacity = 50;
    private static readonly Queue<DiagnosticsEntry> _entries = new();
    private static readonly object _lock = new();

    public static event Action? Changed;

    /// <summary>
    /// Takes one rendered log line shaped <c>"[LVL] message"</c>. Lines of any
    /// other shape or level are ignored.
    /// </summary>
    public static void Ingest(string? rendered)
    {
        // Five characters is the shortest accepted line, "[ERR]" with no message.
        if (string.IsNullOrEmpty(rendered) || rendered.Length < 5 || rendered[0] != '[') return;
        var close = rendered.IndexOf(']');
        if (close < 0) return;
        var level = rendered.Substring(1, close - 1);
        if (level != "ERR" && level != "WRN") return;
        // Skips "] ". In "[WRN] Disk low", close is 4 and the message starts at 6. A bare "[ERR]"
        // gives an empty message.
        var msg = rendered.Length > close + 2 ? rendered.Substring(close + 2) : string.Empty;

        lock (_lock)
        {
            _entries.Enqueue(new DiagnosticsEntry(DateTime.Now, level, msg));
            while (_entries.Count > Capacity) _entries.Dequeue();
        }
        // Raised outside the lock, on the thread that logged, so a handler calling Snapshot does
        // not hold up other writers.
        Changed?.Invoke();
    }

    /// <summary>Most recent first.</summary>
    public static IReadOnlyList<DiagnosticsEntry> Snapshot()
    {
        // Copies under the lock and reverses, so the newest entry comes first.
        lock (_lock) return System.Linq.Enumerable.Reverse(_entries).ToList();
    }
}
