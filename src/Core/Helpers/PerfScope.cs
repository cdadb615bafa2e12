using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace mimeNo.Core.Helpers
{
    /// <summary>
    /// RAII timer: <c>using var _ = PerfScope.Begin("loop-collect");</c>. Logs only when the
    /// scope took >= <c>slowMs</c>, so a fast path costs one Stopwatch read and
    /// zero log lines. Also keeps a process-wide count of scopes currently IN FLIGHT.
    /// </summary>
    public readonly struct PerfScope : IDisposable
    {
        private readonly string _name;
        private readonly long _start;
        private readonly int _slowMs;
        /// <summary>
        /// Entries are never removed; a name whose count drops to 0 stays and is filtered out by
        /// Current. Keys compare ordinally, so names differing only in case count separately.
        /// </summary>
        private static readonly ConcurrentDictionary<string, int> Active = new(StringComparer.Ordinal);

        private PerfScope(string name, int slowMs)
        {
            _name = name;
            _slowMs = slowMs;
            _start = Stopwatch.GetTimestamp();
            // Counted at construction, so a scope that is never disposed stays in flight for the
            // life of the process.
            Active.AddOrUpdate(name, 1, (_, n) => n + 1);
        }

        /// <summary>
        /// With the default, only scopes of 300 ms or more log; slowMs 0 logs every scope.
        /// </summary>
        public static PerfScope Begin(string name, int slowMs = 300) => new PerfScope(name, slowMs);

        /// <summary>Comma-separated scope names currently in flight (zeros pruned, sorted for stable logs).</summary>
        public static string Current =>
            string.Join(",",
                Active.Where(kv => kv.Value > 0).Select(kv => kv.Key).OrderBy(k => k, StringComparer.Ordinal));

        public void Dispose()
        {
            // default(PerfScope) has a null name and was never counted, so disposing it does
            // nothing.
            if (_name == null) return;
            // Each copy of this struct decrements once when disposed. The clamp keeps extra
            // disposals from pushing the count below 0, and a missing key is added as 0.
            Active.AddOrUpdate(_name, 0, (_, n) => Math.Max(0, n - 1));
            // Truncated to whole milliseconds, so 299.9 ms becomes 299 and does not log at the
            // default threshold.
            var ms = (long)Stopwatch.GetElapsedTime(_start).TotalMilliseconds;
            if (ms >= _slowMs) AgentLogger.Warn($"[PERF] '{_name}' took {ms}ms");
        }
    }

    /// <summary>
    /// Classifies a main-thread tick gap into a stall CAUSE.
    /// </summary>
    public static class StallClassifier
    {
        public const int TickMs = 250;
        public const int SystemStallMs = 1500;
        public const int GcStallMs = 200;
        public const int SleepGapMs = 60000;

        /// <param name="gapMs">Wall time between two heartbeat ticks.</param>
        /// <param name="gcMs">GC pause time inside that window (process-wide).</param>
        public static StallKind Classify(long gapMs, long gcMs)
        {
            // GC is checked first, so a 70000 ms gap with 250 ms of GC is Gc, not Sleep. Sleep
            // comes before System so a clock jump is not reported as a stall. A 2000 ms gap with
            // 50 ms GC is System; a 1400 ms gap is None.
            if (gcMs >= GcStallMs) return StallKind.Gc;
            if (gapMs >= SleepGapMs) return StallKind.Sleep;      // host clock jump, NOT a stall
            if (gapMs >= SystemStallMs) return StallKind.System;
            return StallKind.None;
        }
    }

    /// <summary>
    /// Protected-process guard: system processes (and the agent itself) that window and
    /// process operations must refuse.
    /// </summary>
    public static class ProcessGuard
    {
        private const uint TH32CS_SNAPPROCESS = 0x00000002;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool Process32First(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool Process32Next(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PROCESSENTRY32
        {
            public uint dwSize;
            public uint cntUsage;
            public uint th32ProcessID;
            public IntPtr th32DefaultHeapID;
            public uint th32ModuleID;
            public uint cntThreads;
            public uint th32ParentProcessID;
            public int pcPriClassBase;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szExeFile;
        }

        /// <summary>
        /// Entries omit ".exe", which IsCritical strips before the case-insensitive lookup.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> Critical =
            new(StringComparer.OrdinalIgnoreCase)
            {
                "explorer", "dwm", "winlogon", "csrss", "lsass", "services", "svchost",
                "smss", "wininit", "fontdrvhost", "sihost", "ctfmon",
                "runtimebroker", "system", "registry", "memory compression",
                "textinputhost", "logonui", "searchhost", "shellexperiencehost",
                "startmenuexperiencehost", "applicationframehost",
                // The agent itself.
                "daldaRel-agent",
            };

        /// <summary>
        /// Name-only check against the protected list. A blank name fails closed; a trailing
        /// ".exe" is ignored.
        /// </summary>
        public static bool IsCritical(string processName)
        {
            if (string.IsNullOrWhiteSpace(processName)) return true;             // fail CLOSED

            // Trimmed before the suffix strip, so " dwm.exe " still matches.
            var name = processName.Trim();
            if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
            return Critical.Contains(name);
        }

        public static bool IsCritical(System.Diagnostics.Process p)
        {
            try
            {
                // ProcessName throws once the process has exited or cannot be queried, and that
                // also counts as critical.
                return IsCritical(p.ProcessName);
            }
            catch { return true; }
        }

        /// <summary>
        /// True when the image lies under the Windows directory — or, for the agent itself,
        /// under the agent's own install directory.
        /// </summary>
        public static bool IsCriticalImageLocation(string processName, string imagePath) =>
            IsCriticalImageLocation(processName, imagePath,
                Environment.GetFolderPath(Environment.SpecialFolder.Windows), AppContext.BaseDirectory);

        public static bool IsCriticalImageLocation(string processName, string imagePath, string systemRoot, string installDir)
        {
            // Unlike IsCritical, a blank or unparsable path returns false here.
            if (string.IsNullOrWhiteSpace(imagePath)) return false;

            string full;
            try { full = Path.GetFullPath(imagePath.Trim()); }
            catch { return false; }

            var name = (processName ?? string.Empty).Trim();
            if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name[..^4];

            // The agent is judged by its own install folder, not by the Windows folder.
            if (string.Equals(name, "daldaRel-agent", StringComparison.OrdinalIgnoreCase))
                return IsUnderRoot(full, installDir);
            return IsUnderRoot(full, systemRoot);
        }

        /// <summary>
        /// PID → parent PID for every running process, from one toolhelp snapshot; null on failure.
        /// </summary>
        public static Dictionary<int, int> SnapshotParentMap()
        {
            var snapshot = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
            // Failure returns INVALID_HANDLE_VALUE (-1), not zero, so both values are checked.
            if (snapshot == IntPtr.Zero || snapshot == new IntPtr(-1)) return null;
            try
            {
                var parents = new Dictionary<int, int>();
                // dwSize must be set before Process32First, or the call fails.
                var entry = new PROCESSENTRY32 { dwSize = (uint)Marshal.SizeOf<PROCESSENTRY32>() };
                if (!Process32First(snapshot, ref entry)) return null;
                do
                {
                    parents[(int)entry.th32ProcessID] = (int)entry.th32ParentProcessID;
                }
                while (Process32Next(snapshot, ref entry));
                return parents;
            }
            catch
            {
                return null;
            }
            finally
            {
                // Runs on every exit after a valid snapshot, including the early null return.
                CloseHandle(snapshot);
            }
        }

        /// <summary>
        /// Walks the parent chain (at most <paramref name="maxDepth"/> hops) looking for
        /// <paramref name="ancestorPid"/>. A process counts as its own descendant.
        /// </summary>
        public static bool IsDescendantOf(int pid, int ancestorPid, Dictionary<int, int> parents, int maxDepth = 16)
        {
            // Checked before any lookup, so a pid equal to the ancestor is true even when it is
            // missing from the map.
            if (pid == ancestorPid) return true;
            var current = pid;
            for (int depth = 0; depth < maxDepth; depth++)
            {
                // Stops at parent 0 or a self-parent. maxDepth caps longer loops, which reused
                // PIDs can form because a recorded parent may have exited.
                if (!parents.TryGetValue(current, out var parent) || parent == 0 || parent == current) return false;
                if (parent == ancestorPid) return true;
                current = parent;
            }
            return false;
        }

        internal static bool IsUnderRoot(string full, string root)
        {
            if (string.IsNullOrWhiteSpace(root)) return false;
            try
            {
                var rootFull = Path.GetFullPath(root.Trim());
                // The separator keeps "C:\Windows" from matching "C:\WindowsApps\…". full is
                // compared as given, so callers pass a GetFullPath result.
                if (!rootFull.EndsWith(Path.DirectorySeparatorChar)) rootFull += Path.DirectorySeparatorChar;
                return full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
    }

}
