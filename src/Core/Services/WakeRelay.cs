using mimeNo.Core.Helpers;
using mimeNo.Core.Models;

namespace mimeNo.Core.Services;

/// <summary>
/// The wake_station command: the server asks this station to wake another one on its LAN. The
/// payload goes to the app's handler (which sends the magic packet) and the outcome — success
/// or why not — is always reported back, so the server never waits on a silent station.
/// </summary>
public static class WakeRelay
{
    /// <summary>The event the outcome is emitted on.</summary>
    private const string ResultEvent = "wake_station:result";

    public static async Task HandleAsync(
        WakeStationPayload? payload,
        Func<WakeStationPayload, WakeSendResult>? handler,
        Func<string, object, Task<bool>> emit)
    {
        WakeSendResult result;
        if (payload is null)
            result = new WakeSendResult { Ok = false, Error = "invalid_payload" };
        else if (string.IsNullOrWhiteSpace(payload.Mac))
            result = Failed(payload, "missing_mac");
        else if (handler is null)
            result = Failed(payload, "not_supported");
        else
        {
            AgentLogger.Info($"wake_station: relaying a wake for {payload.StationId ?? "?"} ({payload.Mac}).");
            try { result = handler(payload); }
            catch (Exception ex)
            {
                // The handler contract is to never throw; a throw still yields a reported failure.
                AgentLogger.Warn("wake_station handler threw: " + ex.Message);
                result = Failed(payload, ex.Message);
            }
        }

        if (!await emit(ResultEvent, result))
            AgentLogger.Warn($"wake_station: result not delivered (ok={result.Ok}, error={result.Error ?? "none"}).");
    }

    private static WakeSendResult Failed(WakeStationPayload p, string error) => new()
    {
        RequestId = p.RequestId,
        StationId = p.StationId,
        Mac = p.Mac,
        Ok = false,
        Error = error,
    };
}
