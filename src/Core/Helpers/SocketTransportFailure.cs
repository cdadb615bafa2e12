using System.Net.Sockets;
using System.Net.WebSockets;

namespace mimeNo.Core.Helpers;

/// <summary>
/// Recognizes the Socket.IO connection dropping under a background task: the WebSocket or the
/// TCP socket beneath it failing. ReservationConnector's reconnect loop recovers from those, so
/// they are not crashes.
/// </summary>
public static class SocketTransportFailure
{
    /// <summary>
    /// True when every exception in <paramref name="error"/> is a transport failure: a
    /// WebSocketException anywhere in its chain, or a socket / I/O failure raised from the
    /// WebSocket or SocketIOClient code.
    /// </summary>
    public static bool IsRecoverable(AggregateException error)
    {
        var inner = error.Flatten().InnerExceptions;
        return inner.Count > 0 && inner.All(IsTransportDrop);
    }

    private static bool IsTransportDrop(Exception ex)
    {
        var fromSocketCode = false;
        for (var e = ex; e is not null; e = e.InnerException)
        {
            if (e is WebSocketException) return true;
            var trace = e.StackTrace;
            if (trace is not null && (trace.Contains("SocketIOClient.", StringComparison.Ordinal)
                                      || trace.Contains("System.Net.WebSockets.", StringComparison.Ordinal)))
                fromSocketCode = true;
            if (fromSocketCode && e is SocketException or IOException) return true;
        }
        return false;
    }
}
