/*
 * Checks which way UpdateDecision moves the agent, for different advertised versions and two
 * flags.
 */
using mimeNo.Core.Services;
using Xunit;

namespace mimeNo.Tests;

// The update job's rule: which way the agent moves for the backend's advertised version.
public class UpdateDecisionTests
{
    [Fact]
    public void Decide_MovesForwardRefusesDowngradeAndSkipsPoisoned()
    {
        var current = new Version(1, 4, 2);
        Assert.Equal(UpdateAction.Forward, UpdateDecision.Decide(current, new Version(1, 5, 0), false, false));
        Assert.Equal(UpdateAction.None, UpdateDecision.Decide(current, new Version(1, 4, 2, 7), false, false));
        Assert.Equal(UpdateAction.None, UpdateDecision.Decide(current, new Version(1, 3, 0), false, true));
        // An older version gives Downgrade only when the third argument is true. With the fourth
        // true instead, it stays None.
        Assert.Equal(UpdateAction.Downgrade, UpdateDecision.Decide(current, new Version(1, 3, 0), true, false));
        Assert.Equal(UpdateAction.SkipPoisoned, UpdateDecision.Decide(current, new Version(2, 0, 0), false, true));
    }
}
