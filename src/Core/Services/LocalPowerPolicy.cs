namespace mimeNo.Core.Services;

/// <summary>
/// The station's own power decisions: whether a power request from the dock may run, and which
/// shutdown.exe switch a restart or shutdown uses. (Shutdown-as-sleep is decided before this,
/// by the SleepInsteadOfShutdown setting.)
/// </summary>
public static class LocalPowerPolicy
{
    /// <summary>A power request from the station itself never cuts a running customer session.</summary>
    public static bool CanRequest(bool sessionActive) => !sessionActive;

    /// <summary>
    /// The shutdown.exe switch: /r for restart, /s for a full shutdown (S5 — no /hybrid, since a
    /// hybrid fast-startup shutdown is a hibernate that Wake-on-LAN reaches less reliably). /f
    /// closes running apps without waiting, so an app with a prompt cannot veto the command
    /// when it is sent with no delay.
    /// </summary>
    public static string WindowsPowerSwitch(bool restart) => restart ? "/r /f" : "/s /f";
}
