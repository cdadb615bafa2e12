namespace mimeNo.Core.Helpers;

/// <summary>
/// One end-intent per backend session. The first caller that asks to end a session claims it
/// and mints the X-End-Request-Id; every later caller for the same session joins that intent and
/// sends the same reason and request id, so retries and overlapping end requests are one end to
/// the backend. Observing a different session (a new one started) drops the old intent.
/// </summary>
public static class SessionEndGate
{
    /// <summary>The end-intent a caller must send.</summary>
    /// <param name="IsNew">True for the caller that created the intent.</param>
    /// <param name="Reason">The reason of the intent — the first caller's reason.</param>
    /// <param name="RequestId">The idempotency id sent as X-End-Request-Id.</param>
    /// <param name="SessionId">The session the intent ends; null when none was known.</param>
    public sealed record Claimed(bool IsNew, string Reason, Guid RequestId, string? SessionId);

    private static readonly object _gate = new();
    private static Claimed? _current;

    /// <summary>
    /// Claims the end of <paramref name="sessionId"/>. Returns a new intent when none is held for
    /// that session, otherwise the held one with IsNew false.
    /// </summary>
    public static Claimed Claim(string? sessionId, string reason)
    {
        lock (_gate)
        {
            if (_current is { } held && string.Equals(held.SessionId, sessionId, StringComparison.OrdinalIgnoreCase))
                return held with { IsNew = false };
            _current = new Claimed(true, reason, Guid.NewGuid(), sessionId);
            return _current;
        }
    }

    /// <summary>
    /// Called with the session id the backend reports as current. A session other than the one
    /// the held intent ends means that intent is over, so the next end claims afresh.
    /// </summary>
    public static void ObserveSession(string sessionId)
    {
        lock (_gate)
        {
            if (_current is { } held && !string.Equals(held.SessionId, sessionId, StringComparison.OrdinalIgnoreCase))
                _current = null;
        }
    }

    /// <summary>The backend confirmed the session boundary (lock or unlock): the held intent is over.</summary>
    public static void Release()
    {
        lock (_gate) _current = null;
    }
}
