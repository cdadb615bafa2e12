using System;
using System.Diagnostics;
using System.Threading;
using Microsoft.UI.Dispatching;

namespace mimeNo.Core.Helpers;

/// <summary>What stalled the UI thread between two heartbeat ticks (see StallClassifier).</summary>
public enum StallKind
{
    None,
    /// <summary>A garbage-collection pause.</summary>
    Gc,
    /// <summary>The host slept or its clock jumped; not a stall.</summary>
    Sleep,
    /// <summary>The UI thread was blocked for another reason.</summary>
    System,
}

/// <summary>
/// UI-thread watchdog. A dispatcher timer ticks every <see cref="StallClassifier.TickMs"/> on the
/// UI thread; each late tick is classified (GC pause, sleep/clock jump, other stall) and logged.
/// A background thread watches the ticks, and when the UI thread has not ticked for
/// <see cref="HangMs"/> it logs the hang and writes a hang dump (once per hang).
/// </summary>
public static class StallMonitor
{
    /// <summary>No tick for this long = the UI thread is hung.</summary>
    private const int HangMs = 10_000;

    /// <summary>How long the watcher waits for the hang-dump helper.</summary>
    private const int DumpWaitMs = 30_000;

    private const int WatchIntervalMs = 1_000;

    private static int _started;
    private static DispatcherQueueTimer? _timer;   // kept referenced for the life of the process
    private static long _lastTickTs;
    private static long _lastGcPauseTicks;

    /// <summary>Starts the tick on <paramref name="uiQueue"/> and the watcher thread. Later calls do nothing.</summary>
    public static void Start(DispatcherQueue uiQueue)
    {
        if (uiQueue is null || Interlocked.Exchange(ref _started, 1) != 0) return;
        try
        {
            Volatile.Write(ref _lastTickTs, Stopwatch.GetTimestamp());
            _lastGcPauseTicks = GC.GetTotalPauseDuration().Ticks;

            var timer = uiQueue.CreateTimer();
            timer.Interval = TimeSpan.FromMilliseconds(StallClassifier.TickMs);
            timer.IsRepeating = true;
            timer.Tick += (_, _) => OnTick();
            timer.Start();
            _timer = timer;

            new Thread(Watch) { IsBackground = true, Name = "StallMonitor" }.Start();
            AgentLogger.Debug("StallMonitor started.");
        }
        catch (Exception ex)
        {
            AgentLogger.Warn("StallMonitor start failed: " + ex.Message);
        }
    }

    /// <summary>On the UI thread: classify the gap since the previous tick.</summary>
    private static void OnTick()
    {
        long now = Stopwatch.GetTimestamp();
        long prev = Interlocked.Exchange(ref _lastTickTs, now);
        long gapMs = (long)Stopwatch.GetElapsedTime(prev, now).TotalMilliseconds;

        long gcTicks = GC.GetTotalPauseDuration().Ticks;
        long gcMs = (gcTicks - _lastGcPauseTicks) / TimeSpan.TicksPerMillisecond;
        _lastGcPauseTicks = gcTicks;

        switch (StallClassifier.Classify(gapMs, gcMs))
        {
            case StallKind.Gc:
                AgentLogger.Warn($"[STALL] UI thread paused {gapMs}ms — GC pause {gcMs}ms.");
                break;
            case StallKind.Sleep:
                AgentLogger.Info($"[STALL] {gapMs / 1000}s gap between UI ticks — host sleep or clock jump, not a stall.");
                break;
            case StallKind.System:
                AgentLogger.Warn($"[STALL] UI thread blocked {gapMs}ms (GC {gcMs}ms) — in flight: [{PerfScope.Current}].");
                break;
        }
    }

    /// <summary>Background: a UI thread that stops ticking for HangMs gets one hang dump.</summary>
    private static void Watch()
    {
        bool dumpedThisHang = false;
        long lastWatch = Stopwatch.GetTimestamp();
        while (true)
        {
            Thread.Sleep(WatchIntervalMs);
            long now = Stopwatch.GetTimestamp();
            double ownGapMs = Stopwatch.GetElapsedTime(lastWatch, now).TotalMilliseconds;
            lastWatch = now;
            try
            {
                // This thread itself was frozen (sleep/resume, VM pause): the UI gap says nothing.
                if (ownGapMs > WatchIntervalMs * 5)
                {
                    dumpedThisHang = false;
                    continue;
                }

                double sinceTickMs = Stopwatch.GetElapsedTime(Volatile.Read(ref _lastTickTs), now).TotalMilliseconds;
                if (sinceTickMs < HangMs)
                {
                    dumpedThisHang = false;
                    continue;
                }
                if (dumpedThisHang) continue;
                dumpedThisHang = true;

                AgentLogger.Error($"[HANG] UI thread unresponsive for {(long)sinceTickMs / 1000}s — in flight: [{PerfScope.Current}].");
                if (OperatingSystem.IsWindows())
                {
                    var dump = HangDump.WriteNow("ui-hang", DumpWaitMs);
                    AgentLogger.Warn(dump != null ? $"[HANG] hang dump written: {dump}" : "[HANG] no hang dump written.");
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Debug("StallMonitor watch: " + ex.Message);
            }
        }
    }
}
