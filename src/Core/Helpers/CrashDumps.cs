using System;
using System.IO;
using Microsoft.Win32;

namespace mimeNo.Core.Helpers;

/// <summary>
/// Crash dumps of the agent process. <see cref="Enable"/> registers the agent's exe with Windows
/// Error Reporting's LocalDumps, so WER writes a dump into <see cref="DumpFolder"/> when the
/// process dies of an unhandled (native or managed) fault. HangDump writes its hang dumps into
/// the same folder.
/// </summary>
public static class CrashDumps
{
    /// <summary>Dumps WER keeps in the folder; older ones are replaced.</summary>
    private const int DumpCount = 3;

    /// <summary>WER DumpType 0 = custom, using CustomDumpFlags.</summary>
    private const int CustomDumpType = 0;

    private const string LocalDumpsKey = @"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps";

    /// <summary><c>%LocalAppData%\daldaRel\CrashDumps</c>.</summary>
    public static string DumpFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "daldaRel", "CrashDumps");

    /// <summary>
    /// Writes the LocalDumps key for this exe (HKLM; needs the elevated agent). Best effort: a
    /// refusal is logged and the agent carries on without WER dumps.
    /// </summary>
    public static void Enable()
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var exe = Path.GetFileName(Environment.ProcessPath);
            if (string.IsNullOrEmpty(exe)) return;
            var folder = DumpFolder;
            Directory.CreateDirectory(folder);

            using var key = Registry.LocalMachine.CreateSubKey(LocalDumpsKey + "\\" + exe);
            if (key is null) return;
            key.SetValue("DumpFolder", folder, RegistryValueKind.ExpandString);
            key.SetValue("DumpCount", DumpCount, RegistryValueKind.DWord);
            key.SetValue("DumpType", CustomDumpType, RegistryValueKind.DWord);
            // The same minidump content as the hang dumps.
            key.SetValue("CustomDumpFlags", unchecked((int)HangDump.DumpType), RegistryValueKind.DWord);
            AgentLogger.Info($"Crash dumps enabled (WER LocalDumps for {exe} → {folder}).");
        }
        catch (Exception ex)
        {
            AgentLogger.Warn("Crash dumps not enabled (WER LocalDumps needs elevation): " + ex.Message);
        }
    }
}
