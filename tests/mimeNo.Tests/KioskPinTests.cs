/*
 * Checks the offline admin-PIN counters of SystemRestrictionManager. Failures start locking out at
 * the fifth one, and each lockout is twice as long as the one before. A success clears the
 * lockout, and an emergency PIN exists only once a non-empty one is set.
 */
using mimeNo.Core.Services;
using Xunit;

namespace mimeNo.Tests;

// The offline admin-PIN rules of the kiosk lockdown (SystemRestrictionManager).
public class KioskPinTests
{
    [Fact]
    public void FifthWrongPin_LocksOut_AndSuccessResets()
    {
        var r = new SystemRestrictionManager();
        for (int i = 0; i < 4; i++)
            Assert.Equal(TimeSpan.Zero, r.NotePinFailure());
        Assert.Equal(TimeSpan.Zero, r.PinLockoutRemaining);

        var lockout = r.NotePinFailure();
        Assert.Equal(TimeSpan.FromMinutes(1), lockout);
        // The remaining time starts at the one-minute lockout and may have run down to 50 seconds
        // by the time it is read.
        Assert.InRange(r.PinLockoutRemaining, TimeSpan.FromSeconds(50), lockout);

        r.NotePinSuccess();
        Assert.Equal(TimeSpan.Zero, r.PinLockoutRemaining);
    }

    [Fact]
    public void EachFurtherLockout_IsTwiceTheLast()
    {
        var r = new SystemRestrictionManager();
        var lockouts = new List<TimeSpan>();
        // Fifteen failures in a row, with no wait between them, give exactly three lockouts of 1,
        // 2 and 4 minutes.
        for (int i = 0; i < 15; i++)
        {
            var l = r.NotePinFailure();
            if (l > TimeSpan.Zero) lockouts.Add(l);
        }
        Assert.Equal(new[] { TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(4) }, lockouts);
    }

    [Fact]
    public void EmergencyPin_MatchesOnlyTheConfiguredPin()
    {
        var r = new SystemRestrictionManager();
        r.SetAdminPin("");
        Assert.False(r.HasEmergencyPin);

        r.SetAdminPin("4821");
        Assert.True(r.HasEmergencyPin);
        Assert.True(r.VerifyAdminPin("4821"));
        Assert.False(r.VerifyAdminPin("4822"));
    }
}
