/*
 * Logs the station's OS, board, CPU, RAM, GPU, disks and enabled physical network adapters once,
 * on a pool thread, through WMI queries; each query goes through Log, which formats every returned
 * object with its describe delegate and writes one line, so a failing query drops only its own
 * line.
 */
using System.Management;

namespace mimeNo.Core.Helpers;

/// <summary>One-time hardware/OS profile of the station in the log, read through WMI.</summary>
public static class StationDiagnostics
{
    /// <summary>
    /// The started task is not kept or awaited, so the caller returns at once.
    /// </summary>
    public static void LogProfileInBackground() => Task.Run(() =>
    {
        Log("OS", "SELECT Caption, Version, BuildNumber, OSArchitecture FROM Win32_OperatingSystem",
            o => $"{o["Caption"]} {o["Version"]} (build {o["BuildNumber"]}, {o["OSArchitecture"]})");
        Log("Board", "SELECT Manufacturer, Model FROM Win32_ComputerSystem",
            o => $"{o["Manufacturer"]} {o["Model"]}");
        Log("CPU", "SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor",
            o => $"{o["Name"]?.ToString()?.Trim()} ({o["NumberOfCores"]}C/{o["NumberOfLogicalProcessors"]}T)");
        // Bytes to binary gigabytes: 17179869184 / 1024³ gives "16.0 GB".
        Log("RAM", "SELECT TotalPhysicalMemory FROM Win32_ComputerSystem",
            o => $"{Convert.ToDouble(o["TotalPhysicalMemory"]) / (1024d * 1024 * 1024):0.0} GB");
        Log("GPU", "SELECT Name, DriverVersion, CurrentHorizontalResolution, CurrentVerticalResolution, CurrentRefreshRate FROM Win32_VideoController",
            o => $"{o["Name"]} (driver {o["DriverVersion"]}, {o["CurrentHorizontalResolution"]}x{o["CurrentVerticalResolution"]}@{o["CurrentRefreshRate"]}Hz)");
        // Decimal gigabytes: 512110190592 / 1e9 gives "512 GB"; a null Size gives 0.
        Log("Disk", "SELECT Model, Size FROM Win32_DiskDrive",
            o => $"{o["Model"]} ({Convert.ToDouble(o["Size"] ?? 0) / 1e9:0} GB)");
        // Speed is in bits per second: 1000000000 / 1e6 gives "1000 Mbit/s".
        Log("NIC", "SELECT Name, MACAddress, Speed FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE AND NetEnabled = TRUE",
            o => $"{o["Name"]} ({o["MACAddress"]}, {Convert.ToDouble(o["Speed"] ?? 0) / 1e6:0} Mbit/s)");
    });

    private static void Log(string what, string query, Func<ManagementBaseObject, string> describe)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(query);
            using var results = searcher.Get();
            var parts = new List<string>();
            foreach (ManagementBaseObject o in results)
                using (o) parts.Add(describe(o));
            // Several results, such as two GPUs, are joined with "; "; no result logs "none".
            AgentLogger.Info($"Station {what}: {(parts.Count == 0 ? "none" : string.Join("; ", parts))}");
        }
        catch (Exception ex) { AgentLogger.Debug($"Station {what}: unavailable ({ex.Message})"); }
    }
}
