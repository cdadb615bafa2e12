using System;
using System.Threading;

namespace mimeNo.Core.Helpers;

/// <summary>
/// First-render watchdog for a page: armed in the page constructor, disarmed when the page has
/// loaded. If the page has not loaded within the limit, the miss is logged with the work in
/// flight and a hang dump is started, so a page that never appears can be diagnosed. One page is
/// watched at a time; arming again replaces the previous watch.
/// </summary>
public static class RenderWatchdog
{
    private static readonly object Gate = new();
    private static Timer? _timer;
    private static long _generation;

    public static void Arm(string name, int timeoutMs)
    {
        lock (Gate)
        {
            _timer?.Dispose();
            long gen = ++_generation;
            var started = DateTime.UtcNow;
            _timer = new Timer(_ => Expired(gen, name, started), null, Math.Max(1, timeoutMs), Timeout.Infinite);
        }
    }

    public static void Disarm()
    {
        lock (Gate)
        {
            _generation++;
            _timer?.Dispose();
            _timer = null;
        }
    }

    private static void Expired(long gen, string name, DateTime startedUtc)
    {
        lock (Gate)
        {
            // Disarmed or re-armed since this timer was set.
            if (gen != _generation) return;
            _timer?.Dispose();
            _timer = null;
        }

        try
        {
            var ms = (long)(DateTime.UtcNow - startedUtc).TotalMilliseconds;
            AgentLogger.Error($"[RENDER] '{name}' has not rendered after {ms}ms — in flight: [{PerfScope.Current}].");
            // Fire-and-forget: the helper process writes the dump while this returns.
            if (OperatingSystem.IsWindows())
                HangDump.WriteNow("render-" + name, 0);
        }
        catch (Exception ex)
        {
            AgentLogger.Debug("RenderWatchdog: " + ex.Message);
        }
    }
}
