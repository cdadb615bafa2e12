/*
 * Configures the static LaunchPolicy with game and extra roots plus allowed URI schemes, then
 * checks executables and URIs against it. Configure takes delegates, so changing the captured
 * enforceRoots later changes the verdicts without configuring again. Enforce is a separate switch
 * that is set directly.
 */
using System.IO;
using mimeNo.Core.Services;
using Xunit;

namespace mimeNo.Tests;

public class LaunchPolicyTests
{
    [Fact]
    public void AllowsAndRefusesExecutablesAndUriSchemesByConfiguredRoots()
    {
        // Fully qualified on the OS running the test, and outside the built-in denied folders.
        var root = Path.GetPathRoot(Environment.CurrentDirectory)!;
        var games = Path.Combine(root, "ClubGames");
        var extra = Path.Combine(root, "ClubApps");
        var enforceRoots = true;
        LaunchPolicy.Configure(
            () => LaunchPolicy.BuildWindowsRoots(games, [], [extra], enforceRoots),
            () => ["steam", "com.epicgames.launcher://"],
            () => false);
        LaunchPolicy.Enforce = true;

        Assert.Equal(LaunchPolicy.Verdict.Allowed, LaunchPolicy.CheckExecutable(Path.Combine(games, "Dota", "dota2.exe")));
        Assert.Equal(LaunchPolicy.Verdict.Allowed, LaunchPolicy.CheckExecutable(Path.Combine(extra, "Discord", "Update.exe")));
        // A folder that only shares the root's name as a prefix counts as outside the root, and so
        // do a path that climbs out with .. and a bare relative file name.
        var outside = LaunchPolicy.CheckExecutable(Path.Combine(root, "ClubGames-evil", "x.exe"));
        Assert.Equal(LaunchPolicy.Verdict.DeniedOutsideRoots, outside);
        Assert.False(LaunchPolicy.IsAllowed(outside));
        Assert.False(LaunchPolicy.IsAllowed(LaunchPolicy.CheckExecutable(Path.Combine(games, "..", "x.exe"))));
        Assert.False(LaunchPolicy.IsAllowed(LaunchPolicy.CheckExecutable("dota2.exe")));

        // A scheme listed on its own or with :// after it is matched the same way.
        Assert.True(LaunchPolicy.IsAllowed(LaunchPolicy.CheckUri("steam://rungameid/570")));
        Assert.True(LaunchPolicy.IsAllowed(LaunchPolicy.CheckUri("com.epicgames.launcher://apps")));
        Assert.Equal(LaunchPolicy.Verdict.DeniedScheme, LaunchPolicy.CheckUri("discord://open"));
        // A file URI is refused with its own verdict, not the general scheme refusal.
        Assert.Equal(LaunchPolicy.Verdict.DeniedShellScheme, LaunchPolicy.CheckUri("file:///C:/Windows/System32/cmd.exe"));

        // Roots not enforced: outside the roots launches with a warning.
        enforceRoots = false;
        Assert.Equal(LaunchPolicy.Verdict.AllowedOutsideRoots, LaunchPolicy.CheckExecutable(Path.Combine(root, "Elsewhere", "x.exe")));
        // Policy not enforced: a refusal is only reported.
        LaunchPolicy.Enforce = false;
        var reported = LaunchPolicy.CheckUri("discord://open");
        // Verdict is a flags value, so an unenforced refusal carries NotEnforced, and IsAllowed
        // lets that through.
        Assert.True(reported.HasFlag(LaunchPolicy.Verdict.NotEnforced));
        Assert.True(LaunchPolicy.IsAllowed(reported));
    }
}
