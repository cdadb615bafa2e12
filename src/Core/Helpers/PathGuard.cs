using System;
using System.IO;

namespace mimeNo.Core.Helpers
{
    /// <summary>
    /// Resolves a path confined to a base directory. Returns the full path only when the result
    /// stays strictly INSIDE <paramref name="root"/>; otherwise null.
    ///
    /// The naive <c>Path.Combine(root, rel)</c> + <c>StartsWith(root)</c> check is defeated two ways:
    ///   - an absolute <paramref name="rel"/> makes Combine DISCARD root entirely; and
    ///   - a sibling directory that merely shares the root's string prefix passes StartsWith
    ///     ({@code resources-evil} vs {@code resources}).
    /// </summary>
    public static class PathGuard
    {
        public static string TryResolveUnder(string root, string relative)
        {
            if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(relative)) return null;
            // No rooted segments (incl. a drive like "C:") and no ADS-style colons in the payload itself.
            if (Path.IsPathRooted(relative) || relative.Contains(':')) return null;
            try
            {
                // The trailing separator stops a sibling such as "resources-evil" from passing as
                // being inside "resources\".
                var rootFull = WithSeparator(Path.GetFullPath(root));
                // GetFullPath collapses ".." before the prefix check, so "..\x" that lands outside
                // root is rejected.
                var full = Path.GetFullPath(Path.Combine(rootFull, relative));
                return full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase) ? full : null;
            }
            catch
            {
                return null;
            }
        }

        private static string WithSeparator(string p) =>
            p.EndsWith(Path.DirectorySeparatorChar) || p.EndsWith(Path.AltDirectorySeparatorChar)
                ? p
                : p + Path.DirectorySeparatorChar;
    }
}
