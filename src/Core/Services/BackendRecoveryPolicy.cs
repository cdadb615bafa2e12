namespace mimeNo.Core.Services;

/// <summary>What the connectivity watcher does while the backend is marked down.</summary>
public enum BackendRecoveryAction
{
    /// <summary>Neither channel is up: stay down and wait.</summary>
    None,
    /// <summary>Only HTTP answers: run a reconcile probe, whose station snapshot ends the outage.</summary>
    Probe,
    /// <summary>The live socket is back: the outage is over.</summary>
    Recovered,
}

/// <summary>
/// Decides how a backend outage ends. The socket carrying the station's commands being connected
/// ends it at once. A healthy HTTP heartbeat alone does not: commands would still be lost, so the
/// station first probes with a reconcile (GET /agent/station), and the reconciled station is what
/// dismisses the outage UI.
/// </summary>
public static class BackendRecoveryPolicy
{
    public static BackendRecoveryAction Evaluate(bool httpHealthy, bool socketConnected)
    {
        if (socketConnected) return BackendRecoveryAction.Recovered;
        return httpHealthy ? BackendRecoveryAction.Probe : BackendRecoveryAction.None;
    }
}
