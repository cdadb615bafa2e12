using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace mimeNo.Core.Services;

/// <summary>
/// Reads Steam's on-disk logs to learn what the client is doing for one app.
///
/// Both logs are append-only plain text and Steam holds them open, so they're read
/// with sharing modes that don't lock Steam out.
///
/// content_log.txt records, per app, the state of the game's own content:
/// "Update started", "Downloading ...", "Validating ...", "Fully Installed",
/// "Committing ...". console_log.txt records the GameAction steps of a launch.
/// </summary>
public static class SteamContentLog
{
    /// <summary>
    /// "AppID 1488950  ..." — the app id followed by the rest of the line.
    /// </summary>
    private static readonly Regex AppLine = new(@"AppID\s+(\d+)\s+(.*)$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// "GameAction [AppID 1488950, ...] : step" — one launch step in console_log.txt.
    /// </summary>
    private static readonly Regex GameActionLine = new(@"GameAction\s*\[AppID\s+(\d+)[^\]]*\]\s*:\s*(.+)$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Classify the state of one app from a run of content_log lines.
    /// </summary>
    public static SteamAppActivity Classify(IEnumerable<string> lines, string appId)
    {
        if (string.IsNullOrWhiteSpace(appId)) return SteamAppActivity.Unknown;

        string? latest = null;
        foreach (var line in lines)
        {
            var m = AppLine.Match(line);
            if (!m.Success) continue;
            // The whole captured id must equal appId, so "12" never matches a line for "123".
            if (!string.Equals(m.Groups[1].Value, appId, StringComparison.Ordinal)) continue;
            latest = m.Groups[2].Value; // the file is appended, so the last one wins
        }

        if (latest == null) return SteamAppActivity.Unknown;

        var text = latest.ToLowerInvariant();

        // Settled states take priority, so they are tested first.
        if (text.Contains("fully installed")) return SteamAppActivity.Idle;

        // "Update canceled" means nothing is updating the game any more.
        if (text.Contains("update canceled") || text.Contains("update cancelled"))
            return SteamAppActivity.Idle;

        // Only the last matching line is checked, so an earlier "Downloading" followed by an
        // unrecognised line gives Unknown.
        if (text.Contains("update started")
            || text.Contains("update required")
            || text.Contains("downloading")
            || text.Contains("validating")
            || text.Contains("committing")
            || text.Contains("preallocating")
            || text.Contains("staging"))
            return SteamAppActivity.Updating;

        // An unrecognised state is Unknown, not Idle.
        return SteamAppActivity.Unknown;
    }

    /// <summary>
    /// Read the tail of content_log.txt and classify <paramref name="appId"/>.
    /// Any failure returns Unknown.
    /// </summary>
    public static SteamAppActivity Read(string? steamDir, string appId, int tailBytes = 65536)
    {
        try
        {
            if (string.IsNullOrEmpty(steamDir)) return SteamAppActivity.Unknown;
            var path = Path.Combine(steamDir, "logs", "content_log.txt");
            if (!File.Exists(path)) return SteamAppActivity.Unknown;

            // FileShare.Delete also lets the file be deleted or renamed while it is open here.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // Seeking can land mid-line and even mid-character, so the first decoded line may be
            // partial.
            if (fs.Length > tailBytes) fs.Seek(-tailBytes, SeekOrigin.End);
            using var reader = new StreamReader(fs, Encoding.UTF8);

            var lines = new List<string>();
            string? line;
            while ((line = reader.ReadLine()) != null) lines.Add(line);
            if (lines.Count > 0 && fs.Length > tailBytes) lines.RemoveAt(0); // partial first line

            return Classify(lines, appId);
        }
        catch
        {
            // An I/O or access failure looks the same as finding nothing.
            return SteamAppActivity.Unknown;
        }
    }

    /// <summary>
    /// The launch step a console_log line reports for <paramref name="appId"/>, or null
    /// when the line is not a GameAction line for that app. A trailing ` with "..."`
    /// and a leading "LaunchApp" word are stripped.
    /// </summary>
    public static string? LaunchStep(string? line, string appId)
    {
        var m = GameActionLine.Match(line ?? "");
        if (!m.Success || !string.Equals(m.Groups[1].Value, appId, StringComparison.Ordinal))
            return null;

        var step = m.Groups[2].Value.Trim();

        var with = step.IndexOf(" with \"", StringComparison.Ordinal);
        // with > 0 keeps a step that would otherwise be cut down to nothing.
        if (with > 0) step = step.Substring(0, with);

        var space = step.IndexOf(' ');
        // Example: `LaunchApp "Running" with "x"` becomes `LaunchApp "Running"`, then `"Running"`,
        // and after the final trim `Running`.
        if (space > 0 && step.StartsWith("LaunchApp", StringComparison.OrdinalIgnoreCase))
            step = step.Substring(space + 1);

        return step.Trim('"', ' ');
    }

    /// <summary>True when the launch step says Steam is waiting for the user.</summary>
    public static bool IsWaitingForUser(string? step) =>
        step != null && step.IndexOf("waiting for user", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Read the tail of console_log.txt and return every launch step for
    /// <paramref name="appId"/> with its raw line, starting after the last occurrence of
    /// <paramref name="afterLine"/> when given. Any failure returns what was collected so far.
    /// </summary>
    public static List<(string Line, string Step)> ReadLaunchSteps(string? steamDir, string appId, string? afterLine = null,
        int tailBytes = 131072)
    {
        var steps = new List<(string Line, string Step)>();
        try
        {
            if (string.IsNullOrEmpty(steamDir)) return steps;
            var path = Path.Combine(steamDir, "logs", "console_log.txt");
            if (!File.Exists(path)) return steps;

            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            if (fs.Length > tailBytes) fs.Seek(-tailBytes, SeekOrigin.End);
            using var reader = new StreamReader(fs, Encoding.UTF8);

            var lines = new List<string>();
            string? line;
            while ((line = reader.ReadLine()) != null) lines.Add(line);

            var start = 0;
            if (afterLine != null)
            {
                // This matches the whole line exactly and uses the last duplicate. If the line has
                // fallen out of the tail window, the whole tail is scanned again.
                var index = lines.LastIndexOf(afterLine);
                if (index >= 0) start = index + 1;
            }

            for (var i = start; i < lines.Count; i++)
            {
                var step = LaunchStep(lines[i], appId);
                if (step != null) steps.Add((lines[i], step));
            }
        }
        catch
        {
        }

        // On failure, the steps collected before the exception are still returned.
        return steps;
    }

    /// <summary>The app id in a "steam://rungameid/NNN" URI, or null.</summary>
    public static string? AppIdFromRunUri(string? uri)
    {
        if (string.IsNullOrEmpty(uri)) return null;
        var m = Regex.Match(uri, @"rungameid/(\d+)", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value : null;
    }
}

/// <summary>What Steam's content log says about one app's own update state.</summary>
public enum SteamAppActivity
{
    /// <summary>
    /// Unknown is the default value of the enum.
    /// </summary>
    Unknown,
    Idle,
    Updating
}
