using mimeNo.Core.Services;
using Xunit;

namespace mimeNo.Tests;

// Rules the UI pages rest on that run without WinUI.
public class UiRulesTests
{
    // Shell dock lock: a confirmed sign-out goes ahead only while the same session is still on the shell.
    [Fact]
    public void DockSignOut_OnlyForTheConfirmedSessionStillOnShell()
    {
        Assert.True(DockSignOutGuard.MaySignOut(true, false, true, "s1", "s1"));
        Assert.False(DockSignOutGuard.MaySignOut(true, true, true, "s1", "s1"));   // dismissed
        Assert.False(DockSignOutGuard.MaySignOut(true, false, false, "s1", "s1")); // shell left
        Assert.False(DockSignOutGuard.MaySignOut(true, false, true, "s1", "s2"));  // session switched
    }
}
