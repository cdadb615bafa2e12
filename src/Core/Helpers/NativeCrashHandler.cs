using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace mimeNo.Core.Helpers
{
    /// <summary>
    /// Captures NATIVE fatal exceptions (access violation, stack overflow, fail-fast) that bypass
    /// the managed AppDomain/TaskScheduler handlers and just vanish. A vectored exception handler
    /// runs first-chance, records a marker plus the faulting module and access type, then returns
    /// "continue search" so normal termination proceeds untouched. Next launch the marker is read
    /// back into the breadcrumb.
    /// </summary>
    public static class NativeCrashHandler
    {
        private static readonly string MarkerPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "daldaRel", "runtime", "last-crash.txt");
        /// <summary>
        /// Filled in by Install so the crash callback never has to reflect over the assembly while
        /// the process is failing. It stays "0.0.0" if Install never ran or threw before this
        /// point.
        /// </summary>
        private static string _version = "0.0.0";

        // kernel32 exports — stable on every supported Windows version.
        [DllImport("kernel32.dll")]
        private static extern IntPtr AddVectoredExceptionHandler(uint first, VectoredHandler handler);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetModuleHandleEx(uint dwFlags, IntPtr lpModuleName, out IntPtr phModule);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint GetModuleFileName(IntPtr hModule, StringBuilder lpFilename, int nSize);

        // Must stay alive for the whole process — a collected delegate crashes the handler itself.
        private static VectoredHandler _handler;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int VectoredHandler(IntPtr exceptionInfo);

        /// <summary>
        /// EXCEPTION_CONTINUE_SEARCH: the handler only observes; the fault is passed on untouched.
        /// </summary>
        private const int EXCEPTION_CONTINUE_SEARCH = 0;
        /// <summary>
        /// GET_FROM_ADDRESS treats the name argument as an address inside the module.
        /// GET_UNCHANGED_REFCOUNT leaves the load count alone, so ResolveModule needs no matching
        /// FreeLibrary.
        /// </summary>
        private const uint GET_FROM_ADDRESS = 0x00000004;
        private const uint GET_UNCHANGED_REFCOUNT = 0x00000002;
        /// <summary>
        /// 0 until the first fatal fault is recorded, then 1 for the rest of the process. It is
        /// changed only through Interlocked.Exchange.
        /// </summary>
        private static int _captured;

        /// <summary>
        /// Registers the vectored handler. Any failure is logged — an optional
        /// diagnostic must never be the thing that brings the agent down.
        /// </summary>
        public static void Install()
        {
            try
            {
                _version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
                _handler = OnVectoredException;
                // A nonzero first argument puts this handler at the front of the vectored chain.
                // The returned registration handle is not kept, so the handler is never removed.
                AddVectoredExceptionHandler(1, _handler);
                AgentLogger.Info("Native crash handler installed (VEH).");
            }
            catch (Exception ex)
            {
                AgentLogger.Warn("Native crash handler install failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Called once at startup: returns the previous run's native crash and removes the marker so
        /// the same fault is not reported again on every later boot.
        /// </summary>
        public static NativeCrashInfo ReadAndClearMarker()
        {
            try
            {
                if (!File.Exists(MarkerPath)) return null;
                // Keys match case-insensitively, and a repeated key keeps its last value.
                var fields = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var line in File.ReadAllLines(MarkerPath))
                {
                    int i = line.IndexOf('=');
                    // Splits at the first '=' only, so a value may itself contain '='. Lines with
                    // no key before '=' are skipped.
                    if (i > 0) fields[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                }
                // Deleted before the "code" check, so a malformed marker is dropped too rather
                // than re-read on every start.
                try { File.Delete(MarkerPath); } catch { }
                if (!fields.TryGetValue("code", out var code)) return null;
                return new NativeCrashInfo(
                    code,
                    fields.GetValueOrDefault("address", "?"),
                    fields.GetValueOrDefault("accessed", "?"),
                    fields.GetValueOrDefault("module"),
                    fields.GetValueOrDefault("timeUtc", "?"),
                    fields.GetValueOrDefault("version", "?"));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// First-chance callback. OBSERVE AND CONTINUE SEARCH — never EXCEPTION_CONTINUE_EXECUTION:
        /// records the context for the next launch, then lets normal termination proceed.
        /// </summary>
        private static int OnVectoredException(IntPtr info)
        {
            try
            {
                if (info == IntPtr.Zero) return EXCEPTION_CONTINUE_SEARCH;
                // Offsets follow the 64-bit layouts. EXCEPTION_POINTERS begins with the record
                // pointer. In EXCEPTION_RECORD the code sits at 0, the address at 16 and
                // ExceptionInformation starts at 32, so index 1 is at 40.
                var recordPtr = Marshal.ReadIntPtr(info, 0);          // EXCEPTION_POINTERS.ExceptionRecord
                if (recordPtr == IntPtr.Zero) return EXCEPTION_CONTINUE_SEARCH;

                uint code = (uint)Marshal.ReadInt32(recordPtr, 0);    // ExceptionCode
                var excAddr = Marshal.ReadIntPtr(recordPtr, 16);      // ExceptionAddress
                // For an access violation this is the data address that was touched. For the other
                // codes it is only written out as-is.
                var accessed = Marshal.ReadIntPtr(recordPtr, 40);     // ExceptionInformation[1]

                if (!IsFatalNative(code, accessed)) return EXCEPTION_CONTINUE_SEARCH;

                // Only the FIRST native fault gets recorded. Once a heap is corrupt every subsequent
                // fault is a cascade of that one.
                if (Interlocked.Exchange(ref _captured, 1) == 1) return EXCEPTION_CONTINUE_SEARCH;

                WriteMarker(code, excAddr, accessed);
            }
            catch
            {
                // A faulting handler re-enters this callback; never let anything escape upward.
            }

            return EXCEPTION_CONTINUE_SEARCH;
        }

        private static bool IsFatalNative(uint code, IntPtr accessed)
        {
            // Access violations below 0x10000 are ignored. Dereferences near null land there, and
            // in managed code the runtime turns them into NullReferenceException.
            return code switch
            {
                0xC0000005 => (ulong)accessed.ToInt64() >= 0x10000, // access violation (past the NULL guard page)
                0xC00000FD => true,                          // stack overflow
                0xC0000409 => true,                          // fail-fast / /GS / buffer corruption
                _ => false,
            };
        }

        private static void WriteMarker(uint code, IntPtr excAddr, IntPtr accessed)
        {
            try
            {
                // The runtime folder may not exist yet when the first crash is written.
                Directory.CreateDirectory(Path.GetDirectoryName(MarkerPath));
                var sb = new StringBuilder();
                // Plain key=value lines with '\n' endings and invariant formatting, the exact
                // shape ReadAndClearMarker parses, e.g. "code=0xC0000005".
                sb.Append("code=0x").Append(code.ToString("X8", CultureInfo.InvariantCulture)).Append('\n');
                sb.Append("address=0x").Append(excAddr.ToInt64().ToString("X", CultureInfo.InvariantCulture)).Append('\n');
                sb.Append("accessed=0x").Append(accessed.ToInt64().ToString("X", CultureInfo.InvariantCulture)).Append('\n');
                sb.Append("module=").Append(ResolveModule(excAddr) ?? "unknown").Append('\n');
                sb.Append("timeUtc=").Append(DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)).Append('\n');
                sb.Append("version=").Append(_version).Append('\n');
                File.WriteAllText(MarkerPath, sb.ToString());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Which module owns the faulting address.
        /// </summary>
        private static string ResolveModule(IntPtr addr)
        {
            try
            {
                if (!GetModuleHandleEx(GET_FROM_ADDRESS | GET_UNCHANGED_REFCOUNT, addr, out var module) || module == IntPtr.Zero)
                    return null;
                // 260 characters is MAX_PATH.
                var sb = new StringBuilder(260);
                return GetModuleFileName(module, sb, sb.Capacity) > 0 ? sb.ToString() : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
