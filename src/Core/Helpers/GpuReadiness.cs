using System.Diagnostics;
using System.Management;

namespace mimeNo.Core.Helpers;

/// <summary>
/// At boot the agent can start before the graphics driver has loaded; a UI built then renders on
/// the basic display adapter for the whole run. Before any window exists, waits (bounded) until a
/// PCI display adapter is running on its own driver.
/// </summary>
public static class GpuReadiness
{
    /// <summary>True = a hardware GPU was ready, false = none within the wait, null = not checked / unknown.</summary>
    public static bool? HardwareReady { get; private set; }

    private static string? _adapter;
    private static long _waitedMs;
    private static string? _error;

    public static void WaitForHardwareGpu(TimeSpan maxWait)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            while (true)
            {
                _adapter = FindHardwareAdapter();
                if (_adapter != null) { HardwareReady = true; break; }
                if (sw.Elapsed >= maxWait) { HardwareReady = false; break; }
                Thread.Sleep(500);
            }
        }
        catch (Exception ex)
        {
            // WMI itself not answering: fail open, outcome unknown.
            _error = ex.Message;
            HardwareReady = null;
        }
        _waitedMs = sw.ElapsedMilliseconds;
    }

    public static string DescribeOutcome() => HardwareReady switch
    {
        true => $"GPU ready: {_adapter} (waited {_waitedMs}ms).",
        false => $"No hardware GPU driver after {_waitedMs}ms — the UI may be rendering on the basic display adapter.",
        _ => _error != null ? $"GPU readiness unknown: {_error}" : "GPU readiness not checked.",
    };

    /// <summary>The name of a PCI display adapter with a working vendor driver, or null.</summary>
    private static string? FindHardwareAdapter()
    {
        using var searcher = new ManagementObjectSearcher(
            "SELECT Name, PNPDeviceID, InfPath, ConfigManagerErrorCode FROM Win32_VideoController");
        using var results = searcher.Get();
        foreach (ManagementBaseObject gpu in results)
        {
            using (gpu)
            {
                var pnp = gpu["PNPDeviceID"] as string ?? "";
                var inf = gpu["InfPath"] as string ?? "";
                var error = gpu["ConfigManagerErrorCode"] is uint code ? code : 0u;
                // display.inf is the inbox Basic Display driver a GPU runs on until its own loads.
                if (pnp.StartsWith("PCI\\", StringComparison.OrdinalIgnoreCase)
                    && !inf.Equals("display.inf", StringComparison.OrdinalIgnoreCase)
                    && error == 0)
                    return gpu["Name"] as string ?? pnp;
            }
        }
        return null;
    }
}
