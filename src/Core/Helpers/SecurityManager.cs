using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace mimeNo.Core.Helpers;

/// <summary>
/// The agent's rights: the lockdown (shell, policies, Defender, WoL) needs an elevated agent, which
/// the operator's admin setup gives for good (kiosk account in Administrators, UAC off).
/// </summary>
public static class SecurityManager
{
    private const string UacKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";

    private static string AdminSetupMarker => mimeNo.Core.Services.AdminSetup.DoneMarkerPath;

    /// <summary>True when this process runs with a full administrator token.</summary>
    public static bool IsElevated
    {
        get
        {
            try
            {
                using var id = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }
    }

    public static void LogPrivilegeStatus()
    {
        try
        {
            using var id = WindowsIdentity.GetCurrent();
            var lua = ReadEnableLua();
            AgentLogger.Info($"Privileges: user={id.Name}, elevated={IsElevated}, token={ElevationType()}, " +
                             $"UAC={(lua == 0 ? "off" : lua == null ? "unknown" : "on")}, " +
                             $"adminSetup={(File.Exists(AdminSetupMarker) ? "done" : "not run")}.");
            if (!IsElevated)
                AgentLogger.Warn("Agent is not elevated — parts of the lockdown (shell, Defender exclusions, WoL) can't be applied. " +
                                 "Operator panel → grant administrator rights.");
        }
        catch (Exception ex) { AgentLogger.Warn("Privilege status unavailable: " + ex.Message); }
    }

    /// <summary>
    /// On a station the admin setup was run on, keeps UAC off: a Windows feature update can turn it
    /// back on, after which the agent would start unelevated at the next logon.
    /// </summary>
    public static void EnsureKioskElevationPersists()
    {
        try
        {
            if (!File.Exists(AdminSetupMarker)) return;
            if (ReadEnableLua() == 0) return;
            if (!IsElevated)
            {
                AgentLogger.Warn("UAC was turned back on and the agent is not elevated — run the admin setup again from the operator panel.");
                return;
            }
            using var key = Registry.LocalMachine.OpenSubKey(UacKey, writable: true);
            if (key == null) return;
            key.SetValue("EnableLUA", 0, RegistryValueKind.DWord);
            key.SetValue("ConsentPromptBehaviorAdmin", 0, RegistryValueKind.DWord);
            AgentLogger.Warn("UAC had been turned back on (Windows update?) — turned off again; effective after the next reboot.");
        }
        catch (Exception ex) { AgentLogger.Warn("EnsureKioskElevationPersists failed: " + ex.Message); }
    }

    private static int? ReadEnableLua()
    {
        using var key = Registry.LocalMachine.OpenSubKey(UacKey);
        return key?.GetValue("EnableLUA") as int?;
    }

    /// <summary>Default (UAC off or built-in admin), Full (elevated) or Limited (filtered admin / standard user).</summary>
    private static string ElevationType()
    {
        using var id = WindowsIdentity.GetCurrent();
        if (!GetTokenInformation(id.Token, TokenElevationTypeClass, out int type, sizeof(int), out _))
            return "unknown";
        return type switch { 1 => "default", 2 => "full", 3 => "limited", _ => type.ToString() };
    }

    private const int TokenElevationTypeClass = 18;

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(nint token, int infoClass, out int info, int length, out int returnLength);
}
