using Microsoft.Win32;

namespace mimeNo.Core.Helpers;

/// <summary>
/// Asks Windows to run the agent on the high-performance GPU (the per-app choice of Settings →
/// Display → Graphics), so the kiosk UI never lands on an integrated GPU. Written before any
/// window exists, so DirectX picks it up for this run.
/// </summary>
public static class GpuPreference
{
    private const string Key = @"Software\Microsoft\DirectX\UserGpuPreferences";
    private const string HighPerformance = "GpuPreference=2;";

    public static void PreferHighPerformance()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return;
            using var key = Registry.CurrentUser.CreateSubKey(Key, writable: true);
            if (key.GetValue(exe) as string == HighPerformance) return;
            key.SetValue(exe, HighPerformance, RegistryValueKind.String);
            AgentLogger.Info("GPU preference set to high performance for " + exe);
        }
        catch (Exception ex) { AgentLogger.Debug("GPU preference not set: " + ex.Message); }
    }
}
