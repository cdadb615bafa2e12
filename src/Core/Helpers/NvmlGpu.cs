/*
 * Loads the NVIDIA management library from a short list of locations, turns its exports into
 * managed delegates, initialises it and binds GPU index 0. TryCreate tries each path in order and
 * keeps the first library that initialises and returns a device handle; any failure frees that
 * library and moves on to the next path. Readings come from repeated TryRead calls, and Dispose
 * must come last. The library handle and device handle are shared state that stays valid only
 * between a successful TryCreate and Dispose.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace mimeNo.Core.Helpers
{
    /// <summary>
    /// Reads NVIDIA GPU temperature / utilisation / power straight from NVML (nvml.dll) via P/Invoke.
    /// No console process, no CreateProcess. NVML only answers for GPUs driven by the NVIDIA driver;
    /// an AMD/Intel-only machine simply has no nvml.dll, so TryCreate returns null.
    ///
    /// Reads and Dispose are serialised on an internal lock.
    /// </summary>
    public sealed class NvmlGpu : IDisposable
    {
        // ── Native entry points (delegates resolved from nvml.dll) ───────────────
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int InitFn();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ShutdownFn();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int HandleByIndexFn(uint index, out IntPtr device);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int TemperatureFn(IntPtr device, int sensor, out uint temp);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int UtilizationFn(IntPtr device, out NvmlUtilization util);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int PowerFn(IntPtr device, out uint milliwatts);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int MemoryFn(IntPtr device, out NvmlMemory mem);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int MemoryV2Fn(IntPtr device, ref NvmlMemoryV2 mem);

        /// <summary>
        /// Sequential layout maps fields by position, so these field orders must match the native
        /// structs; only Gpu and Used are read back.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct NvmlUtilization { public uint Gpu; public uint Memory; }
        [StructLayout(LayoutKind.Sequential)] private struct NvmlMemory { public ulong Total; public ulong Free; public ulong Used; }
        /// <summary>
        /// nvmlMemory_v2 — Version is the first field and the entry point rejects a mismatch.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NvmlMemoryV2 { public uint Version; public ulong Total; public ulong Reserved; public ulong Free; public ulong Used; }

        private const int NVML_TEMPERATURE_GPU = 0;
        private const int NVML_SUCCESS = 0;

        public string LibraryPath { get; }

        /// <summary>
        /// Owned by this instance. Every delegate below points into this library, so none may be
        /// called once Dispose has freed it.
        /// </summary>
        private readonly IntPtr _lib;
        private readonly object _gate = new object();
        private readonly ShutdownFn _shutdown;
        private readonly TemperatureFn _temperature;
        private readonly UtilizationFn _utilization;
        private readonly PowerFn _power;
        private readonly MemoryFn _memory;
        private readonly MemoryV2Fn _memoryV2;
        /// <summary>
        /// Handle for GPU index 0. It is usable only while the library stays initialised.
        /// </summary>
        private readonly IntPtr _device;
        private bool _disposed;

        private NvmlGpu(IntPtr lib, string path, ShutdownFn shutdown, TemperatureFn temperature,
            UtilizationFn utilization, PowerFn power, MemoryFn memory, MemoryV2Fn memoryV2, IntPtr device)
        {
            _lib = lib;
            LibraryPath = path;
            _shutdown = shutdown;
            _temperature = temperature;
            _utilization = utilization;
            _power = power;
            _memory = memory;
            _memoryV2 = memoryV2;
            _device = device;
        }

        /// <summary>
        /// The usual driver locations; System32 first.
        /// </summary>
        public static string[] CandidatePaths()
        {
            // Order decides which copy is used when both exist.
            return new[]
            {
                Path.Combine(Environment.SystemDirectory, "nvml.dll"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    "NVIDIA Corporation", "NVSMI", "nvml.dll"),
            };
        }

        /// <summary>Loads nvml.dll and binds device 0; null (with <paramref name="reason"/>) if unavailable.</summary>
        public static NvmlGpu TryCreate(out string reason)
        {
            // Stays as the result only when no candidate file exists; otherwise it is overwritten
            // with the last path's failure.
            reason = "nvml.dll not found";
            foreach (var path in CandidatePaths())
            {
                if (!File.Exists(path)) continue;
                IntPtr lib = IntPtr.Zero;
                try
                {
                    lib = NativeLibrary.Load(path);
                    // GetExport throws when a name is missing; the catch below then frees the
                    // library and tries the next path.
                    T Fn<T>(string name) where T : Delegate =>
                        Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(lib, name));

                    int rc = Fn<InitFn>("nvmlInit_v2")();
                    // The library is not initialised, so it is only freed here, with no shutdown
                    // call.
                    if (rc != NVML_SUCCESS) { reason = $"nvmlInit_v2 returned {rc}"; NativeLibrary.Free(lib); continue; }

                    var shutdown = Fn<ShutdownFn>("nvmlShutdown");
                    var handleByIndex = Fn<HandleByIndexFn>("nvmlDeviceGetHandleByIndex_v2");
                    rc = handleByIndex(0, out var device);
                    if (rc != NVML_SUCCESS || device == IntPtr.Zero)
                    {
                        reason = $"nvmlDeviceGetHandleByIndex_v2 returned {rc}";
                        // Balances the successful init before the library is unloaded.
                        try { shutdown(); } catch { }
                        NativeLibrary.Free(lib);
                        continue;
                    }

                    // Prefer the v2 memory call when the library exports it; v1 stays as the fallback.
                    MemoryV2Fn memoryV2 = null;
                    // TryGetExport does not throw on a missing name. A null memoryV2 makes
                    // TryMemoryV2 return false, so TryRead falls back to the v1 call.
                    if (NativeLibrary.TryGetExport(lib, "nvmlDeviceGetMemoryInfo_v2", out var v2ptr))
                        memoryV2 = Marshal.GetDelegateForFunctionPointer<MemoryV2Fn>(v2ptr);

                    // An empty reason marks success.
                    reason = "";
                    return new NvmlGpu(
                        lib, path,
                        shutdown,
                        Fn<TemperatureFn>("nvmlDeviceGetTemperature"),
                        Fn<UtilizationFn>("nvmlDeviceGetUtilizationRates"),
                        Fn<PowerFn>("nvmlDeviceGetPowerUsage"),
                        Fn<MemoryFn>("nvmlDeviceGetMemoryInfo"),
                        memoryV2,
                        device);
                }
                catch (Exception ex)
                {
                    // BadImageFormatException (32-bit DLL), EntryPointNotFoundException on an older
                    // driver, a corrupt System32 copy — never take the process down over telemetry.
                    reason = $"{Path.GetFileName(path)}: {ex.GetType().Name}: {ex.Message}";
                    if (lib != IntPtr.Zero) { try { NativeLibrary.Free(lib); } catch { } }
                    continue;
                }
            }
            return null;
        }

        /// <summary>
        /// Sensors NVML does not support are simply skipped (the rest stay 0); returns false only when
        /// not even one reading succeeded.
        /// </summary>
        public bool TryRead(out float tempC, out float usagePct, out float powerW, out float memUsedMb)
        {
            // Zeroed up front so a disposed instance or a failed sensor reports 0 rather than
            // stale data.
            tempC = usagePct = powerW = memUsedMb = 0f;
            lock (_gate)
            {
                // After Dispose the delegates would call into an unloaded library.
                if (_disposed) return false;
                bool any = false;
                try
                {
                    // Each sensor has its own try so one failing or unsupported call does not hide
                    // the others.
                    if (_temperature(_device, NVML_TEMPERATURE_GPU, out var t) == NVML_SUCCESS) { tempC = t; any = true; }
                }
                catch { }
                try
                {
                    if (_utilization(_device, out var u) == NVML_SUCCESS) { usagePct = u.Gpu; any = true; }
                }
                catch { }
                try
                {
                    // NVML reports milliwatts, for example 145500 becomes 145.5 W.
                    if (_power(_device, out var mw) == NVML_SUCCESS) { powerW = mw / 1000f; any = true; }
                }
                catch { }
                // v1 is tried only when v2 is missing or fails, so memUsedMb comes from one
                // source.
                if (TryMemoryV2(out memUsedMb)) any = true;
                else
                {
                    try
                    {
                        // Bytes to MiB, for example 2147483648 bytes gives 2048.
                        if (_memory(_device, out var mem) == NVML_SUCCESS) { memUsedMb = mem.Used / 1048576f; any = true; }
                    }
                    catch { }
                }
                return any;
            }
        }

        private bool TryMemoryV2(out float memUsedMb)
        {
            // Preset so every false return leaves 0 in the out value.
            memUsedMb = 0f;
            if (_memoryV2 == null) return false;
            try
            {
                var mem = new NvmlMemoryV2
                {
                    Version = (uint)((Marshal.SizeOf<NvmlMemoryV2>()) | 2 << 24),
                };
                // Passed by ref because the native side reads Version and then fills the remaining
                // fields in place.
                if (_memoryV2(_device, ref mem) != NVML_SUCCESS) return false;
                memUsedMb = mem.Used / 1048576f;
                return true;
            }
            catch
            {
                return false;
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                // Makes a second Dispose a no-op, so shutdown and Free each run at most once.
                if (_disposed) return;
                _disposed = true;
                // Shutdown runs before Free because its delegate lives inside the library being
                // freed.
                try { _shutdown(); } catch { }
                try { NativeLibrary.Free(_lib); } catch { }
            }
        }
    }
}
