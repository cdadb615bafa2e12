namespace mimeNo.Core.Helpers;

/// <summary>
/// Estimate of the backend's clock, fed by AgentApiClient from the Date header of successful
/// responses. Session deadlines are judged against <see cref="UtcNow"/>, so a PC whose Windows
/// clock is off neither ends a session early nor lets it run over.
/// </summary>
public static class ServerClock
{
    /// <summary>An offset at least this large (either way) is worth a warning in the log.</summary>
    public static readonly TimeSpan WarnSkew = TimeSpan.FromSeconds(30);

    // The estimate is the median of the most recent samples, so one slow or odd response
    // cannot move it, and a corrected Windows clock is followed within a few requests.
    private const int Window = 15;
    private static readonly object _gate = new();
    private static readonly Queue<TimeSpan> _samples = new();
    private static TimeSpan _offset;
    private static int _observations;

    /// <summary>Server time minus local time. Zero until the first observation.</summary>
    public static TimeSpan Offset
    {
        get { lock (_gate) return _offset; }
    }

    /// <summary>True once at least one response has carried a usable Date header.</summary>
    public static bool IsSynced => Observations > 0;

    /// <summary>Number of samples taken since start.</summary>
    public static int Observations
    {
        get { lock (_gate) return _observations; }
    }

    /// <summary>The current time on the server's clock.</summary>
    public static DateTime UtcNow => DateTime.UtcNow + Offset;

    /// <summary>
    /// Records one round trip: the server's Date header and the local UTC times taken just
    /// before the request was sent and just after the response arrived.
    /// </summary>
    public static void Observe(DateTimeOffset serverDate, DateTime sentUtc, DateTime receivedUtc)
    {
        var rtt = receivedUtc - sentUtc;
        // A negative round trip means the local clock was changed mid-request; the sample is
        // meaningless.
        if (rtt < TimeSpan.Zero) return;
        // The Date header has whole-second resolution (the server's time is truncated), so its
        // middle is half a second later; the local moment it matches is taken as the middle of
        // the round trip.
        var serverMid = serverDate.UtcDateTime + TimeSpan.FromMilliseconds(500);
        var localMid = sentUtc + TimeSpan.FromTicks(rtt.Ticks / 2);
        var sample = serverMid - localMid;
        lock (_gate)
        {
            _samples.Enqueue(sample);
            while (_samples.Count > Window) _samples.Dequeue();
            var sorted = _samples.OrderBy(s => s).ToArray();
            _offset = sorted[sorted.Length / 2];
            _observations++;
        }
    }
}
