namespace mimeNo.Core.Services;

/// <summary>The stage of a game launch in flight, as LaunchProgress reports it to the pages.</summary>
public enum LaunchStage
{
    None,
    /// <summary>The same value as <see cref="None"/>: no launch is in flight.</summary>
    Idle = None,
    Starting,
    SteamSignIn,
    SteamPreparing,
    SteamUpdating,
    SteamNeedsAnswer,
}
