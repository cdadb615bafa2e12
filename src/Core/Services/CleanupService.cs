using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;

namespace mimeNo.Core.Services;

/// <summary>
/// Session-end cleanup. Signs Steam out, then (when <c>session_cleanup.enabled</c> is set in the
/// effective policy) clears the user data the policy flags select and prunes GPU leftovers.
/// Afterwards the warm Steam login is re-established when the policy and the station allow it.
/// The effective policy is pulled by <see cref="RefreshPolicyAsync"/>.
/// </summary>
public sealed class CleanupService
{
    // The warm Steam login lives in the protected credential store, not in the policy.
    private const string WarmUsernameKey = "steam-warm-username";
    private const string WarmPasswordKey = "steam-warm-password";
    private readonly AgentApiClient _api;
    private readonly SteamManager _steam;
    /// <summary>Decides whether warming is allowed right now (an idle station). Null → always allowed.</summary>
    public System.Func<bool>? WarmAllowedCheck { get; set; }

    /// <summary>
    /// Replaced whole by RefreshPolicyAsync and read once per call. The default applies until the
    /// first successful refresh.
    /// </summary>
    private volatile CleanupPolicy _policy = CleanupPolicy.Default();

    public CleanupService(AgentApiClient api, SteamManager steam)
    {
        _api = api;
        _steam = steam;
    }

    /// <summary>Pull the session policy. The warm credentials ride on the same policy object: they are
    /// stored in the protected credential store (the password verbatim) and removed from the in-memory
    /// policy. A disabled warm policy deletes the stored credentials.</summary>
    public async Task RefreshPolicyAsync()
    {
        try
        {
            var policy = await _api.GetCleanupPolicyAsync();
            // A missing policy keeps the current one and leaves the legacy credentials in place.
            if (policy is null) return;

            // Legacy warm login: adopt its user as the marker, then wipe the old values regardless.
            if (CredentialStore.TryRead("SteamWarmUser", out var legacyUser) && !string.IsNullOrWhiteSpace(legacyUser))
                _steam.AdoptLegacyWarmMarker(legacyUser);
            CredentialStore.Delete("SteamWarmUser");
            CredentialStore.Delete("SteamWarmPassword");

            // A policy published here always carries a SteamWarm object. An enabled policy with a
            // blank username stores nothing.
            var sw = policy.SteamWarm ??= new SteamWarmPolicy();
            sw.Username = sw.Username?.Trim();
            if (!sw.Enabled)
            {
                CredentialStore.Delete(WarmUsernameKey);
                CredentialStore.Delete(WarmPasswordKey);
            }
            else if (!string.IsNullOrWhiteSpace(sw.Username))
            {
                CredentialStore.TryRead(WarmUsernameKey, out var oldUser);
                // A new username without a new password must not inherit the previous account's
                // password. Deleting it makes warming report incomplete credentials until a
                // password arrives.
                if (!string.IsNullOrEmpty(oldUser) && !string.Equals(oldUser, sw.Username, StringComparison.OrdinalIgnoreCase)
                    && string.IsNullOrEmpty(sw.Password))
                    CredentialStore.Delete(WarmPasswordKey);
                // A non-empty password is stored verbatim; an empty one keeps the stored password.
                if (!string.IsNullOrEmpty(sw.Password) && !CredentialStore.Write(WarmPasswordKey, sw.Password))
                    AgentLogger.Warn("Steam warm policy: the password could not be stored in the protected credential store.");
                CredentialStore.Write(WarmUsernameKey, sw.Username);
            }
            // This also runs for a disabled policy and for a blank username.
            sw.Password = null; // never keep the credential in the in-memory policy
            // Reached only after a successful fetch. On any exception the previous policy stays in
            // effect.
            _policy = policy;
        }
        catch (Exception ex) { AgentLogger.Debug("Cleanup policy refresh: " + ex.Message); }
    }

    /// <summary>Warm Steam if the policy wants it and the station is idle, so callers can invoke it
    /// after every cleanup.</summary>
    public async Task EnsureWarmAsync(string reason)
    {
        var sw = _policy.SteamWarm;
        if (sw is null || !sw.Enabled)
        {
            // The policy turned warming off: sign out any warm session.
            await _steam.SignOutWarmIfActiveAsync(reason + "; policy disabled").ConfigureAwait(false);
            return;
        }
        if (WarmAllowedCheck is not null && !WarmAllowedCheck())
        {
            // The station is in use: stop any in-flight warm sign-in.
            _steam.CancelWarmSignIn();
            AgentLogger.Debug($"Steam warm ({reason}): skipped because the station is not idle.");
            return;
        }
        // Both entries must be present. A whitespace username or an empty password counts as
        // missing.
        if (!CredentialStore.TryRead(WarmUsernameKey, out var user) || string.IsNullOrWhiteSpace(user) ||
            !CredentialStore.TryRead(WarmPasswordKey, out var password) || string.IsNullOrEmpty(password))
        {
            AgentLogger.Warn($"Steam warm ({reason}): enabled but the protected credentials are incomplete.");
            return;
        }
        await _steam.SignInWarmAsync(user, password, reason).ConfigureAwait(false);
    }

    /// <summary>The idle → session transition: sign out of a warm Steam before the player's
    /// session starts. A no-op when nothing warm is active.</summary>
    public Task PrepareForPlayerAsync(string reason) =>
        _steam.SignOutWarmIfActiveAsync(reason);

    /// <summary>
    /// Runs on the thread pool so the caller is not blocked by the synchronous file work.
    /// </summary>
    public Task RunAsync(bool warmAfter = true) => Task.Run(async () =>
    {
        // Snapshot the policy once so a refresh that lands mid-run cannot switch flags between
        // steps.
        var p = _policy;
        var steamSw = Stopwatch.StartNew();
        // Steam sign-out runs even when cleanup is disabled, and its failure does not stop the
        // rest.
        try { await _steam.LogoutAsync().ConfigureAwait(false); } catch (Exception ex) { AgentLogger.Debug("cleanup steam: " + ex.Message); }
        AgentLogger.Info($"cleanup step 'steam sign-out': {steamSw.ElapsedMilliseconds}ms");
        if (p.Enabled)
        {
            var sw = Stopwatch.StartNew();
            // Normalized the same way IsProtected normalizes checked paths, so the comparisons
            // line up. Unresolvable entries are dropped.
            var protectedPaths = (p.ProtectedPaths ?? new List<string>()).Select(NormalizeSafe).Where(s => s.Length > 0).ToList();
            try
            {
                if (p.ClearBrowsers) Step("browsers", () => ClearBrowsers(protectedPaths));
                if (p.ClearDownloads) Step("downloads", () => ClearFolderContents(Special(Environment.SpecialFolder.UserProfile, "Downloads"), protectedPaths));
                if (p.ClearDesktopFiles) Step("desktop", () => ClearFilesOnly(Special(Environment.SpecialFolder.DesktopDirectory), protectedPaths));
                if (p.ClearTemp) Step("temp", () => ClearTemp(protectedPaths));
                if (p.ClearRecentDocs) Step("recent", () => ClearFolderContents(Special(Environment.SpecialFolder.Recent), protectedPaths));
                if (p.LogoutOtherLaunchers) Step("launchers", () => ClearLaunchers(protectedPaths));
                if (p.ClearDiscord) Step("discord", () => ClearDiscord(protectedPaths));
                // No policy flag gates this step. The disk-space check inside it decides what
                // goes.
                Step("gpu caches", () => ClearGpuCaches(protectedPaths));
                AgentLogger.Info($"Session-end cleanup complete in {sw.ElapsedMilliseconds}ms.");
            }
            catch (Exception ex) { AgentLogger.Warn("Cleanup failed: " + ex.Message); }
        }
        // Re-establish the warm session whether or not cleanup ran.
        if (warmAfter) await EnsureWarmAsync("session end").ConfigureAwait(false);
    });

    /// <summary>Prune GPU leftovers: driver-installer extraction dirs always; compiled shader caches
    /// only when free disk space is below the configured threshold (<c>LowDiskShaderCacheGb</c>,
    /// 20 GB when the configuration is unavailable).</summary>
    private static void ClearGpuCaches(List<string> prot)
    {
        // Deletes the contents of each existing, unprotected path and returns the bytes it held.
        long Reclaim(IReadOnlyList<string> paths)
        {
            long freed = 0;
            foreach (var p in paths)
            {
                if (!Directory.Exists(p) || IsProtected(p, prot)) continue;
                long bytes = 0;
                // Sizes are summed before clearing, so the total counts every file that was
                // present, including ones later skipped as locked. Unreadable files add nothing.
                try { foreach (var f in Directory.EnumerateFiles(p, "*", SearchOption.AllDirectories)) { try { bytes += new FileInfo(f).Length; } catch { } } } catch { }
                ClearFolderContents(p, prot);
                freed += bytes;
            }
            return freed;
        }

        var leftovers = Reclaim(CacheCleanupPlan.DriverLeftovers());
        // Whole megabytes, truncated. Under 1 MB logs as 0.
        if (leftovers > 0) AgentLogger.Info($"Session-end cleanup: reclaimed {leftovers / (1024 * 1024)} MB of GPU driver installer leftovers.");

        long threshold;
        try { threshold = App.ConfigManager.Current.LowDiskShaderCacheGb; } catch { threshold = CacheCleanupPlan.DefaultLowDiskThresholdGb; }
        long free = -1;
        // Stays -1 when the drive cannot be queried. The "kept" message is then not logged.
        try { free = new DriveInfo(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "C:\\").AvailableFreeSpace; }
        catch { }
        if (!CacheCleanupPlan.ShouldClearShaderCaches(free, threshold))
        {
            // Whole gigabytes, truncated: 20.9 GB free logs as 20 GB.
            if (free >= 0) AgentLogger.Debug($"Shader caches kept ({free / (1024 * 1024 * 1024)} GB free, threshold {threshold} GB) — " +
                "a warm cache is what keeps the first launch fast.");
            return;
        }
        IEnumerable<string>? roots = null;
        try { roots = SteamManager.LibraryRoots(); } catch { }
        var reclaimed = Reclaim(CacheCleanupPlan.ShaderCaches(roots));
        AgentLogger.Warn($"Only {free / (1024 * 1024 * 1024)} GB free (threshold {threshold} GB) — cleared shader caches, " +
            $"reclaimed {reclaimed / (1024 * 1024)} MB. The next launch of each game recompiles its shaders once.");
    }

    private static void ClearBrowsers(List<string> prot)
    {
        // Browsers are closed first so their profile files are not held open during deletion.
        KillProcesses("chrome", "msedge", "firefox", "opera", "brave", "opera_gx");
        var local = Env("LOCALAPPDATA");
        var roaming = Env("APPDATA");
        // Chromium-based: clear the whole DEFAULT profile (cache + history + cookies + storage).
        foreach (var dir in new[]
        {
            Path.Combine(local, "Google", "Chrome", "User Data", "Default"),
            Path.Combine(local, "Microsoft", "Edge", "User Data", "Default"),
            Path.Combine(local, "BraveSoftware", "Brave-Browser", "User Data", "Default"),
            Path.Combine(roaming, "Opera Software", "Opera Stable"),
            Path.Combine(roaming, "Opera Software", "Opera GX Stable"),
        })
            DeleteDir(dir, prot);
        // Firefox: per-profile cookie, history, login and form files.
        var ffRoot = Path.Combine(roaming, "Mozilla", "Firefox", "Profiles");
        if (Directory.Exists(ffRoot))
        {
            foreach (var profile in SafeDirs(ffRoot))
                foreach (var name in new[] { "cookies.sqlite", "places.sqlite", "key4.db", "logins.json", "formhistory.sqlite" })
                    DeleteFile(Path.Combine(profile, name), prot);
        }
    }

    private static void ClearTemp(List<string> prot)
    {
        // GPU caches under the user's temp folder are protected; everything else there is cleared.
        var temp = Path.GetTempPath();
        // This builds a new list, so the temp GPU protections do not carry into the caller's list
        // or later steps.
        prot = prot.Concat(CacheCleanupPlan.GpuCachesUnderTemp(temp).Select(NormalizeSafe).Where(s => s.Length > 0)).ToList();
        ClearFolderContents(temp, prot);
        // This is the machine-wide temp folder. C:\Windows is used when WINDIR is unset or empty.
        ClearFolderContents(Path.Combine(Env("WINDIR", @"C:\Windows"), "Temp"), prot);
    }

    private static void ClearLaunchers(List<string> prot)
    {
        KillProcesses("EpicGamesLauncher", "Battle.net", "RiotClientServices", "EADesktop", "Origin", "GalaxyClient");
        var local = Env("LOCALAPPDATA");
        DeleteDir(Path.Combine(local, "EpicGamesLauncher", "Saved", "webcache"), prot);
        DeleteDir(Path.Combine(Env("PROGRAMDATA", @"C:\ProgramData"), "Battle.net", "Agent", "data"), prot);
        DeleteDir(Path.Combine(local, "Riot Games", "Riot Client", "Data"), prot);
        ClearFaceit(prot);
    }

    private static void ClearFaceit(List<string> prot)
    {
        // FACEIT is an Electron app: signing out means deleting its web storage, cookies and
        // Local State. Preferences are kept.
        KillProcesses("FACEIT");
        foreach (var userData in new[]
        {
            Path.Combine(Env("APPDATA"), "FACEIT"),
            Path.Combine(Env("LOCALAPPDATA"), "FACEIT"),
        })
        {
            if (!Directory.Exists(userData)) continue;
            foreach (var d in new[] { "Local Storage", "Session Storage", "IndexedDB", "Network",
                                       "WebStorage", "Service Worker", "blob_storage", "storage",
                                       "Shared Dictionary", "SharedStorage", "Cache", "Code Cache" })
                DeleteDir(Path.Combine(userData, d), prot);
            foreach (var f in new[] { "Cookies", "Cookies-journal", "Local State" })
                DeleteFile(Path.Combine(userData, f), prot);
        }
    }

    private static void ClearDiscord(List<string> prot)
    {
        KillProcesses("Discord", "DiscordPTB", "DiscordCanary");
        var d = Path.Combine(Env("APPDATA"), "discord");
        foreach (var f in new[] { "Local Storage", "Session Storage", "Cache", "Code Cache" })
            DeleteDir(Path.Combine(d, f), prot);
    }

    private static void Step(string name, Action a)
    {
        var sw = Stopwatch.StartNew();
        // Exceptions are swallowed so one failing step never stops the later ones. Only steps
        // taking 200 ms or more are timed in the log.
        try { a(); } catch (Exception ex) { AgentLogger.Debug("cleanup " + name + ": " + ex.Message); }
        finally { if (sw.ElapsedMilliseconds >= 200) AgentLogger.Info($"cleanup step '{name}': {sw.ElapsedMilliseconds}ms"); }
    }

    private static void ClearFolderContents(string dir, List<string> prot)
    {
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir) || IsProtected(dir, prot)) return;
        foreach (var f in SafeFiles(dir)) DeleteFile(f, prot);
        foreach (var d in SafeDirs(dir)) DeleteDir(d, prot);
    }

    private static void ClearFilesOnly(string dir, List<string> prot)
    {
        // Unlike ClearFolderContents, the folder itself is not checked against the protected list;
        // only each file is. Subfolders are left alone.
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
        foreach (var f in SafeFiles(dir)) DeleteFile(f, prot);
    }

    private static void DeleteDir(string dir, List<string> prot)
    {
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir) || IsProtected(dir, prot)) return;
        try { Directory.Delete(dir, recursive: true); } catch { /* blocked — leave it */ }
    }

    private static void DeleteFile(string file, List<string> prot)
    {
        if (string.IsNullOrEmpty(file) || !File.Exists(file) || IsProtected(file, prot)) return;
        // Clearing the attributes first lets read-only files be deleted.
        try { File.SetAttributes(file, FileAttributes.Normal); File.Delete(file); } catch { /* locked — skip */ }
    }

    private static bool IsProtected(string path, List<string> prot)
    {
        var p = NormalizeSafe(path);
        if (p.Length == 0) return true; // unresolvable path — never delete blind
        foreach (var g in prot)
        {
            // The separator suffix keeps a protected "C:\Games" from also covering "C:\GamesOld".
            if (p.Equals(g, StringComparison.OrdinalIgnoreCase)
                || p.StartsWith(g + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private static void KillProcesses(params string[] names)
    {
        foreach (var n in names)
        {
            try
            {
                foreach (var p in Process.GetProcessesByName(n))
                {
                    // Waits up to 2 s per process for it to exit and release its file handles.
                    try { p.Kill(entireProcessTree: true); p.WaitForExit(2000); } catch { }
                }
            }
            catch { }
        }
    }

    private static IEnumerable<string> SafeFiles(string dir)
    {
        // An unreadable folder yields no entries rather than failing the step.
        try { return Directory.EnumerateFiles(dir); } catch { return Array.Empty<string>(); }
    }

    private static IEnumerable<string> SafeDirs(string dir)
    {
        try { return Directory.EnumerateDirectories(dir); } catch { return Array.Empty<string>(); }
    }

    private static string NormalizeSafe(string path)
    {
        // Trailing separators are trimmed so "C:\x\" and "C:\x" compare equal. A drive root such
        // as "C:\" becomes "C:", which then protects everything on that drive.
        try { return Path.GetFullPath(path).TrimEnd('\\', '/'); } catch { return ""; }
    }

    /// <summary>
    /// An empty variable is treated as unset and yields the fallback.
    /// </summary>
    private static string Env(string name, string fallback = "") =>
        Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : fallback;

    private static string Special(Environment.SpecialFolder f, string? sub = null)
    {
        var p = Environment.GetFolderPath(f);
        // Without a subfolder the special folder itself is returned.
        return sub is null ? p : Path.Combine(p, sub);
    }
}
