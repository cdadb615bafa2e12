using System;
using System.IO;

namespace mimeNo.Core.Services
{
    /// <summary>
    /// Pure decision/path logic for the session-end cache cleanup. Kept I/O-free
    /// and deterministic so it is unit-testable without touching the disk.
    ///
    /// Safety model: list ONLY regenerable GPU driver/shader caches and installer
    /// leftovers, every path pre-validated by <see cref="IsSafeToDelete"/>; never
    /// game files, never a drive root, never anything under %SystemRoot%.
    /// </summary>
    public static class CacheCleanupPlan
    {
        /// <summary>Low-disk threshold — shader caches are wiped only when free
        /// space drops below this many GiB, so the normal case preserves warm
        /// shaders between customers.</summary>
        public const long DefaultLowDiskThresholdGb = 20;

        /// <summary>Driver installer/download leftovers: NVIDIA's installer
        /// download staging and AMD's PPC cache.</summary>
        public static System.Collections.Generic.IReadOnlyList<string> DriverLeftovers()
        {
            // The appended "\" matters: Path.Combine("C:", "NVIDIA") yields the drive-relative
            // "C:NVIDIA", which IsSafeToDelete rejects.
            string systemDrive = Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
            string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Each entry passes through IsSafeToDelete. A special folder that resolves to ""
            // leaves a relative path, which is dropped.
            return Keep(
                // GeForce Experience installer/driver staging dir
                Path.Combine(systemDrive + "\\", "NVIDIA"),
                Path.Combine(programData, "NVIDIA Corporation", "Downloader"),
                Path.Combine(localAppData, "NVIDIA Corporation", "Downloader"),
                // AMD Package Pre-Check cache
                Path.Combine(programData, "AMD", "PPC"),
                // Vendor package-cache installer payload staging
                Path.Combine(programData, "Package Cache", "NVIDIA Corporation"));
        }

        /// <summary>GPU shader/DX/GL caches + Steam shadercache for each given
        /// Steam library root. Leaf-subtree paths only — game files themselves
        /// are never touched.</summary>
        public static System.Collections.Generic.IReadOnlyList<string> ShaderCaches(
            System.Collections.Generic.IEnumerable<string>? steamLibraryRoots = null)
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var roots = new System.Collections.Generic.List<string>
            {
                // NVIDIA driver DX/GL program caches
                Path.Combine(localAppData, "NVIDIA", "DXCache"),
                Path.Combine(localAppData, "NVIDIA", "GLCache"),
                Path.Combine(localAppData, "NVIDIA Corporation", "NV_Cache"),
                // AMD driver caches
                Path.Combine(localAppData, "AMD", "DxCache"),
                Path.Combine(localAppData, "AMD", "GLCache"),
                // DirectX shader cache (Windows 10/11)
                Path.Combine(localAppData, "D3DSCache"),
            };
            if (steamLibraryRoots is not null)
            {
                foreach (string root in steamLibraryRoots)
                {
                    // Blank roots are skipped. For example, "D:\SteamLibrary" becomes
                    // "D:\SteamLibrary\steamapps\shadercache".
                    if (!string.IsNullOrWhiteSpace(root))
                        roots.Add(Path.Combine(root, "steamapps", "shadercache"));
                }
            }
            return Keep(roots.ToArray());
        }

        /// <summary>Driver caches under the current user's LocalLow folder.</summary>
        public static System.Collections.Generic.IReadOnlyList<string> LiveDriverCaches()
        {
            // When LocalLow() returns "", both entries combine to relative paths and Keep drops
            // them, so the list is empty.
            return Keep(
                // NVIDIA "PerDriverVersion" copies of the DX/GL caches live under LocalLow.
                Path.Combine(LocalLow(), "NVIDIA", "PerDriverVersion", "DXCache"),
                Path.Combine(LocalLow(), "NVIDIA", "PerDriverVersion", "GLCache"));
        }

        /// <summary>The current user's "AppData\LocalLow" root, resolved from the
        /// user profile folder. Returns "" when it can't be resolved.</summary>
        public static string LocalLow()
        {
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return profile.Length > 0
                ? Path.Combine(profile, "AppData", "LocalLow")
                : "";
        }

        /// <summary>GPU vendor cache folders under the given temp directory
        /// ("NVIDIA Corporation", "NVIDIA" and "AMD" children).</summary>
        public static System.Collections.Generic.IReadOnlyList<string> GpuCachesUnderTemp(string tempDir) => new[]
        {
            Path.Combine(tempDir, "NVIDIA Corporation"),
            Path.Combine(tempDir, "NVIDIA"),
            Path.Combine(tempDir, "AMD"),
        };

        /// <summary>Low-disk gate: wipe the kept shader caches only when the
        /// volume's free space is below the threshold.
        /// `thresholdGb &lt;= 0` disables the wipe entirely;
        /// unreadable free space (negative) never triggers a deletion.</summary>
        public static bool ShouldClearShaderCaches(long freeBytes, long thresholdGb = DefaultLowDiskThresholdGb)
        {
            if (thresholdGb <= 0) return false;
            if (freeBytes < 0) return false;
            // With the default of 20, the limit is 20 × 1024³ = 21,474,836,480 bytes. 15 GiB free
            // triggers the wipe; 25 GiB does not.
            return freeBytes < thresholdGb * 1024L * 1024L * 1024L;
        }

        /// <summary>Pre-delete safety check: a real absolute path, never a drive
        /// root, never under %SystemRoot%, and at least 2 path segments below its
        /// root — with the single exception of a top-level "NVIDIA" folder (the
        /// vendor's installer staging dir directly under the drive root). Catches
        /// normalization tricks (".." escapes) by checking the canonical full
        /// path.</summary>
        public static bool IsSafeToDelete(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            if (!Path.IsPathFullyQualified(path)) return false;

            string full;
            // GetFullPath throws on malformed paths, and such paths are rejected.
            try { full = Path.GetFullPath(path); }
            catch { return false; }

            // "C:\" is only 3 characters long. The shortest accepted form looks like "C:\a".
            if (full.Length < 4 || !Path.IsPathRooted(full))
                return false;

            string root = Path.GetPathRoot(full);
            if (string.IsNullOrEmpty(root)) return false;
            // Trimming backslashes lets "C:\a\b\" count as the two segments "a\b".
            string below = full.Substring(root.Length).Trim('\\');
            if (below.Length == 0) return false;

            // Never inside %SystemRoot% — regardless of depth.
            string windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // The trailing "\" makes this a folder match: "C:\Windows\Temp" is rejected, while
            // "C:\WindowsApps" is not caught by this test.
            if (!string.IsNullOrEmpty(windowsDir) &&
                full.StartsWith(windowsDir.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                return false;

            // Must sit at least 2 segments below the root, so a single-segment
            // path is rejected.
            if (below.Split('\\', StringSplitOptions.RemoveEmptyEntries).Length >= 2)
                return true;
            // Narrow exception: the exact top-level "NVIDIA" folder directly under
            // the root, which the depth rule alone would reject.
            return string.Equals(below, "NVIDIA", StringComparison.OrdinalIgnoreCase);
        }

        private static System.Collections.Generic.IReadOnlyList<string> Keep(params string[] candidates)
        {
            // Candidates keep their order and unsafe ones are dropped, so the result may be empty.
            var list = new System.Collections.Generic.List<string>(candidates.Length);
            foreach (string c in candidates)
                if (IsSafeToDelete(c)) list.Add(c);
            return list;
        }
    }
}
