using mimeNo.Core.Helpers;

namespace mimeNo.Core.Services;

/// <summary>
/// The stage of the game launch in flight, for the card that started it. GameLauncher begins and
/// advances it, the tracker clears it when the game's process appears, and the pages show
/// <see cref="TextKey"/> of each stage until <see cref="LaunchStage.None"/> arrives.
/// </summary>
public static class LaunchProgress
{
    /// <summary>
    /// How long a stage stays current without news. A launch that never produces a process
    /// (and is never cleared) stops being active after this, so nothing waits on it for good.
    /// </summary>
    public static readonly TimeSpan Ceiling = TimeSpan.FromMinutes(2);

    private static readonly object _gate = new();
    private static string? _gameId;
    private static LaunchStage _stage = LaunchStage.None;
    private static long _activeUntilTicks;

    /// <summary>Raised on every stage change, on the caller's thread; None when the launch is over.</summary>
    public static event Action<LaunchStage>? Changed;

    /// <summary>True while a launch has begun, is not cleared, and has had news within <see cref="Ceiling"/>.</summary>
    public static bool IsActive
    {
        get { lock (_gate) return ActiveLocked(); }
    }

    /// <summary>The game being launched; null when no launch is active.</summary>
    public static string? GameId
    {
        get { lock (_gate) return ActiveLocked() ? _gameId : null; }
    }

    /// <summary>The current stage; None when no launch is active.</summary>
    public static LaunchStage Stage
    {
        get { lock (_gate) return ActiveLocked() ? _stage : LaunchStage.None; }
    }

    /// <summary>A launch of <paramref name="gameId"/> begins; it replaces any earlier one.</summary>
    public static void Begin(string gameId)
    {
        lock (_gate)
        {
            _gameId = gameId;
            _stage = LaunchStage.Starting;
            _activeUntilTicks = Environment.TickCount64 + (long)Ceiling.TotalMilliseconds;
        }
        Raise(LaunchStage.Starting);
    }

    /// <summary>
    /// Moves the active launch to <paramref name="stage"/>. Without an active launch there is no
    /// card to show it on, and the call does nothing.
    /// </summary>
    public static void Set(LaunchStage stage)
    {
        lock (_gate)
        {
            if (!ActiveLocked()) return;
            // Any news restarts the ceiling: a long Steam update keeps the launch active.
            _activeUntilTicks = Environment.TickCount64 + (long)Ceiling.TotalMilliseconds;
            if (_stage == stage) return;
            _stage = stage;
        }
        Raise(stage);
    }

    /// <summary>The launch is over (the game appeared, or it failed). Raises None once.</summary>
    public static void Clear()
    {
        lock (_gate)
        {
            if (_gameId is null) return;
            _gameId = null;
            _stage = LaunchStage.None;
            _activeUntilTicks = 0;
        }
        Raise(LaunchStage.None);
    }

    /// <summary>The Localizer key of a stage's status text; null for a stage that shows none.</summary>
    public static string? TextKey(LaunchStage stage) => stage switch
    {
        LaunchStage.Starting => "launch.stage.starting",
        LaunchStage.SteamSignIn => "launch.stage.signin",
        LaunchStage.SteamPreparing => "launch.stage.preparing",
        LaunchStage.SteamUpdating => "launch.stage.updating",
        LaunchStage.SteamNeedsAnswer => "launch.stage.answer",
        _ => null,
    };

    private static bool ActiveLocked() =>
        _gameId is not null && Environment.TickCount64 < _activeUntilTicks;

    private static void Raise(LaunchStage stage)
    {
        // A faulty subscriber must not break the launch that reports through here.
        try { Changed?.Invoke(stage); }
        catch (Exception ex) { AgentLogger.Debug($"LaunchProgress.Changed handler: {ex.Message}"); }
    }
}
