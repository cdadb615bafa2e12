using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace mimeNo.Core.Services;

/// <summary>
/// Pure path-coverage logic for Defender exclusions.
///
/// Decides "which of the desired paths does the current exclusion list not
/// already cover" so only the missing ones are added, and lets the caller check
/// whether an Add actually took. No Defender call lives here; the caller feeds
/// it both halves.
/// </summary>
public static class ExclusionCoverage
{
    /// <summary>
    /// The desired paths that the current exclusion list does NOT already cover.
    ///
    /// Coverage rules (comparisons are case-insensitive):
    ///   1. exact (case-insensitive) match, or
    ///   2. the desired path is a subfolder of an existing exclusion — so an
    ///      existing parent-folder exclusion covers it and we don't redundantly
    ///      add it again.
    /// </summary>
    public static IReadOnlyList<string> Missing(
        IEnumerable<string> wanted, IEnumerable<string> current)
    {
        var have = current
            .Select(Norm)
            .Where(s => s.Length > 0)
            .ToArray();

        var missing = new List<string>();
        foreach (var path in wanted)
        {
            var want = Norm(path);
            // Blank wanted entries are neither checked nor returned.
            if (want.Length == 0) continue;

            // The added backslash stops C:\foo from covering C:\foobar while still covering
            // C:\foo\bar.
            bool covered = have.Any(h =>
                want.Equals(h, StringComparison.OrdinalIgnoreCase) ||
                want.StartsWith(h + "\\", StringComparison.OrdinalIgnoreCase));

            if (!covered) missing.Add(path);
        }

        // The caller's original strings are returned. Duplicates among them collapse by normalised
        // form, keeping the first spelling.
        return Distinct(missing);
    }

    /// <summary>Order-preserving case-insensitive de-dup (exclusion paths are case-insensitive to Defender).</summary>
    public static IReadOnlyList<string> Distinct(IEnumerable<string> paths)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();
        foreach (var p in paths)
            if (seen.Add(Norm(p))) result.Add(p);
        return result;
    }

    /// <summary>
    /// Canonical form for comparison only (display/Add keep the caller's
    /// original string): trimmed; fully-qualified via Path.GetFullPath; trailing
    /// separators trimmed (so "c:\foo\" equals "c:\foo").
    /// </summary>
    private static string Norm(string p)
    {
        var t = (p ?? "").Trim();
        if (t.Length == 0) return "";
        try
        {
            // A drive root C:\ normalises to C:, so an exclusion of the whole drive covers every
            // path on it.
            return Path.GetFullPath(t).TrimEnd('\\', '/');
        }
        catch
        {
            return t.TrimEnd('\\', '/'); // unusual path — best effort
        }
    }
}
