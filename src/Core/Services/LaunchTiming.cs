using System.Diagnostics;
using mimeNo.Core.Helpers;

namespace mimeNo.Core.Services;

/// <summary>
/// Times one game launch from the click to the game's first process, logging each step with its
/// offset so a slow launch shows where the time went. While a launch runs, <see cref="IsLaunching"/>
/// keeps optional work (the NVML open, nvidia-smi) off the machine.
/// </summary>
public static class LaunchTiming
{
    /// <summary>A launch whose process never appears stops counting as launching after this.</summary>
    private static readonly TimeSpan MaxLaunch = TimeSpan.FromMinutes(3);

    private static readonly object _gate = new();
    private static string? _gameId;
    private static Stopwatch? _clock;

    /// <summary>True from <see cref="Begin"/> until the process is seen or the launch is abandoned.</summary>
    public static bool IsLaunching
    {
        get { lock (_gate) return _clock is not null && _clock.Elapsed < MaxLaunch; }
    }

    /// <summary>A launch of <paramref name="gameId"/> starts; any earlier one is dropped.</summary>
    public static void Begin(string gameId)
    {
        lock (_gate)
        {
            _gameId = gameId;
            _clock = Stopwatch.StartNew();
        }
        AgentLogger.Debug($"launch timing [{gameId}]: begin");
    }

    /// <summary>Logs a step of the current launch with the time since it began.</summary>
    public static void Mark(string step)
    {
        string? id;
        long ms;
        lock (_gate)
        {
            if (_clock is null) return;
            id = _gameId;
            ms = _clock.ElapsedMilliseconds;
        }
        AgentLogger.Debug($"launch timing [{id}]: +{ms}ms {step}");
    }

    /// <summary>The launch was handed to Steam, the shell or the process; the wait for the game begins.</summary>
    public static void Dispatched() => Mark("dispatched");

    /// <summary>A game process appeared: the launch is complete.</summary>
    public static void ProcessSeen(string processName)
    {
        if (End(out var id, out var ms))
            AgentLogger.Info($"launch timing [{id}]: process '{processName}' up {ms}ms after the click.");
    }

    /// <summary>The launch started no game.</summary>
    public static void Abandon()
    {
        if (End(out var id, out var ms))
            AgentLogger.Debug($"launch timing [{id}]: abandoned after {ms}ms.");
    }

    private static bool End(out string? gameId, out long ms)
    {
        lock (_gate)
        {
            gameId = _gameId;
            ms = _clock?.ElapsedMilliseconds ?? 0;
            if (_clock is null) return false;
            _clock = null;
            _gameId = null;
            return true;
        }
    }
}
