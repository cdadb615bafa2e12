namespace mimeNo.Core.Services;

/// <summary>Decides whether a confirmed Sign Out may still be carried out.</summary>
public static class DockSignOutGuard
{
    /// <summary>
    /// Whether a Sign Out the confirmation card collected may still be carried out.
    /// <para>
    /// <b>confirmed / dismissed</b> - only a confirmation that was not dismissed counts.
    /// </para>
    /// <para>
    /// <b>stillOnShell</b> - the sign-out only goes ahead while the shell is still showing.
    /// </para>
    /// <para>
    /// <b>session</b> - the session when the card opened must match the session now;
    /// a changed session cancels. With no session recorded at open, the confirmation
    /// stands.
    /// </para>
    /// </summary>
    public static bool MaySignOut(
        bool confirmed, bool dismissed, bool stillOnShell, string? sessionAtOpen, string? sessionNow)
    {
        // Dismissed wins over confirmed. The single | evaluates both sides but gives the same
        // result as ||.
        if (!confirmed | dismissed) return false;
        if (!stillOnShell) return false;
        // With no session recorded at open, any current session passes, including none.
        if (sessionAtOpen is null) return true;
        // Ordinal match. A session at open with none now cancels.
        return string.Equals(sessionAtOpen, sessionNow, System.StringComparison.Ordinal);
    }
}
