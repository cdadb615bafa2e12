using mimeNo.Core.Helpers;
using mimeNo.Core.Models;

namespace mimeNo.Core.Services;

/// <summary>
/// Moves a running session onto a new package: the current session is ended first, and the
/// package session is started only once the backend confirmed that end, so the customer is never
/// billed by two sessions at once.
/// </summary>
public static class PackageSwitch
{
    /// <summary>
    /// Runs the switch. When the end is not confirmed nothing is started and the result is an
    /// Error with Reason "session_end_unconfirmed" (the old session may still be live); otherwise
    /// the start's own result is returned.
    /// </summary>
    public static async Task<SessionStartResult> RunAsync(Func<Task<bool>> endCurrent, Func<Task<SessionStartResult>> startNew)
    {
        bool ended;
        try { ended = await endCurrent(); }
        catch (Exception ex)
        {
            AgentLogger.Warn($"Package switch: ending the current session threw — {ex.Message}");
            ended = false;
        }
        if (!ended)
        {
            AgentLogger.Warn("Package switch: the current session's end was not confirmed — the new package is not started.");
            return new SessionStartResult(SessionStartOutcome.Error, "session_end_unconfirmed", null, null);
        }

        AgentLogger.Info("Package switch: current session ended — starting the package session.");
        try
        {
            var result = await startNew();
            AgentLogger.Info($"Package switch: start-package → {result.Outcome}.");
            return result;
        }
        catch (Exception ex)
        {
            AgentLogger.Warn($"Package switch: starting the package session threw — {ex.Message}");
            return new SessionStartResult(SessionStartOutcome.Error, null, null, null);
        }
    }
}
