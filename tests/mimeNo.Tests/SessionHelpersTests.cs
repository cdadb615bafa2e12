using mimeNo.Core.Helpers;
using Xunit;

namespace mimeNo.Tests;

public class SessionHelpersTests
{
    [Fact]
    public void SessionEndGateClaimsASessionEndOnce()
    {
        var s1 = Guid.NewGuid().ToString();
        var first = SessionEndGate.Claim(s1, "customer_logout");
        var joined = SessionEndGate.Claim(s1, "switch_to_package");
        Assert.True(first.IsNew);
        Assert.False(joined.IsNew);
        Assert.Equal("customer_logout", joined.Reason);
        Assert.Equal(first.RequestId, joined.RequestId);

        // A new session on the backend ends the old intent.
        var s2 = Guid.NewGuid().ToString();
        SessionEndGate.ObserveSession(s2);
        var next = SessionEndGate.Claim(s2, "expired");
        Assert.True(next.IsNew);
        Assert.NotEqual(first.RequestId, next.RequestId);
        Assert.Equal(s2, next.SessionId);
    }
}
