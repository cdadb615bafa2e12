using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using mimeNo.Core.Helpers;
using Microsoft.Win32;

namespace mimeNo.Core.Services;

/// <summary>Pre-login gate: ensures Steam is running and signed in before the first game launches.
/// Resolves the Steam install via HKCU\Software\Valve\Steam.</summary>
public sealed class SteamManager
{
    public bool IsInstalled => ResolveSteamExe() is { } e && File.Exists(e);

    /// <summary>Fired during an interactive launch when Steam is not signed in, so the caller can bring up
    /// the sign-in prompt for the player.</summary>
    public static event Action? SignInRequired;

    /// <summary>Ensures the player is (or gets) signed into Steam. interactive=true (a customer launch) also
    /// FOCUSES Steam so its login window comes up in front; false (shop boot) never steals
    /// focus. Waits up to loginTimeout (default 120 s).</summary>
    public async Task EnsureRunningAsync(TimeSpan? loginTimeout = null, bool interactive = false, CancellationToken ct = default)
    {
        // Only cancellation propagates. Every other failure is logged, and the caller goes on to
        // launch.
        try
        {
            // FAST PATH: Steam already running + already signed in → launch immediately, no wait.
            if (IsLoggedIn())
            {
                AgentLogger.Info("Steam ready (already signed in) — launching immediately.");
                return;
            }

            AgentLogger.Info("Steam is NOT signed in (client running=" + IsSteamRunning() + ") — the launch now " +
                             "waits for the PLAYER to sign in; everything after this is human time, not agent time.");

            var exe = ResolveSteamExe();
            if (exe is null || !File.Exists(exe))
            {
                AgentLogger.Warn("Steam not installed — cannot auto-start for game launch.");
                return;
            }
            if (!IsSteamRunning())
            {
                Process.Start(new ProcessStartInfo { FileName = exe, UseShellExecute = true });
                AgentLogger.Info("Steam started — waiting for the player to sign in before launching the game.");
            }
            // Signed out → tell the UI a player has to sign in now, then bring Steam's window forward.
            if (interactive)
            {
                // A throwing subscriber must not abort the launch.
                try { SignInRequired?.Invoke(); } catch { }
                // Fire-and-forget: the window poll runs alongside the sign-in wait below and is
                // not awaited.
                _ = FocusSignInWindowAsync();
            }

            // Once signed in, give Steam a moment to settle before the game launches.
            var deadline = DateTime.UtcNow + (loginTimeout ?? TimeSpan.FromSeconds(120));
            while (DateTime.UtcNow < deadline)
            {
                if (IsLoggedIn()) { await Task.Delay(1500, ct); return; }
                await Task.Delay(800, ct);   // login state is checked via registry, not UI, so a fast poll is cheap
            }
            // On timeout the method returns normally, and the launch goes ahead without a sign-in.
            AgentLogger.Warn("Steam sign-in not detected within timeout — launching anyway (may fail).");
        }
        catch (OperationCanceledException) { throw; } // launch cancelled mid-wait → unblock immediately, no stale launch
        catch (Exception ex)
        {
            AgentLogger.Warn($"Steam ensure-running failed: {ex.Message}");
        }
    }

    /// <summary>Brings the club account to a signed-in Steam session while the station is idle.
    /// Ordinary player launches keep the existing SignInRequired path.</summary>
    public async Task<bool> SignInWarmAsync(string username, string password, string reason, CancellationToken ct = default)
    {
        // The username must have non-whitespace text. A password of spaces passes this check, and
        // only an empty or null one is rejected.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
        {
            AgentLogger.Warn($"Steam warm ({reason}): policy is enabled but credentials are incomplete.");
            return false;
        }

        // Any warm sign-in still in progress is cancelled and replaced, so the newest request
        // wins. The linked source also ends when the caller's token is cancelled.
        CancellationTokenSource linked;
        lock (_warmCancellationLock)
        {
            _warmSignInCts?.Cancel();
            _warmSignInCts?.Dispose();
            linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _warmSignInCts = linked;
        }

        try
        {
            // The gate runs warm sign-in and warm sign-out one at a time, so one cannot kill or
            // start Steam while the other is polling it.
            await _warmGate.WaitAsync(linked.Token).ConfigureAwait(false);
            try
            {
                // The trimmed name is the one compared, passed to -login and stored in the marker.
                var requestedUser = username.Trim();
                var current = CurrentAccountName();
                // The marker names the account this agent signed in. If it is missing, warmMarker
                // is null and only a signed-in name can match.
                CredentialStore.TryRead(WarmActiveUserKey, out var warmMarker);
                var decision = SteamWarmAccountPolicy.DecideSignIn(
                    IsLoggedIn(), current, warmMarker, requestedUser);
                if (decision == SteamWarmAccountPolicy.SignInDecision.AlreadyWarm)
                {
                    // The marker is rewritten even when Steam was already on the club account, so
                    // a later SignOutWarmIfActiveAsync recognises the session as agent-owned.
                    CredentialStore.Write(WarmActiveUserKey, requestedUser);
                    AgentLogger.Info($"Steam warm ({reason}): club account '{requestedUser}' is already signed in.");
                    return true;
                }

                if (decision == SteamWarmAccountPolicy.SignInDecision.LeaveOtherAccount)
                {
                    AgentLogger.Warn($"Steam warm ({reason}): another Steam account is signed in; leaving it untouched.");
                    // The marker is dropped so a later warm sign-out cannot treat the other
                    // account's session as the club's.
                    CredentialStore.Delete(WarmActiveUserKey);
                    return false;
                }

                var exe = ResolveSteamExe();
                if (exe is null || !File.Exists(exe))
                {
                    AgentLogger.Warn($"Steam warm ({reason}): Steam is not installed or its path is not trusted.");
                    return false;
                }
                // Steam is killed so that the new process starts with the -login arguments. The
                // 500 ms pause comes after KillSteam has already waited up to 3 s per process.
                if (IsSteamRunning())
                {
                    KillSteam();
                    await Task.Delay(500, linked.Token).ConfigureAwait(false);
                }

                var psi = new ProcessStartInfo
                {
                    FileName = exe,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                // ArgumentList passes each element as its own argument, so a username or password
                // containing spaces stays whole.
                psi.ArgumentList.Add("-login");
                psi.ArgumentList.Add(requestedUser);
                psi.ArgumentList.Add(password);
                psi.ArgumentList.Add("-silent");
                Process.Start(psi);
                // The marker is written before sign-in is confirmed, so a sign-out that arrives
                // during the wait still finds it. After the 90 s timeout or a cancellation the
                // marker stays in place. Only another account signing in, or a failure, deletes
                // it.
                CredentialStore.Write(WarmActiveUserKey, requestedUser);
                AgentLogger.Info($"Steam warm ({reason}): started Steam as the club account '{requestedUser}'.");

                var deadline = DateTime.UtcNow.AddSeconds(90);
                while (DateTime.UtcNow < deadline)
                {
                    // Checked on every round, so a cancellation that lands between delays is seen
                    // before the next registry read.
                    linked.Token.ThrowIfCancellationRequested();
                    if (IsLoggedIn())
                    {
                        // A different account owns Steam now; keep that session and do not claim it as the warm account.
                        var loggedInUser = CurrentAccountName();
                        // An empty account name cannot be told apart from the club account, so it
                        // counts as a successful warm sign-in.
                        if (!string.IsNullOrEmpty(loggedInUser) &&
                            !string.Equals(loggedInUser, requestedUser, StringComparison.OrdinalIgnoreCase))
                        {
                            CredentialStore.Delete(WarmActiveUserKey);
                            AgentLogger.Warn($"Steam warm ({reason}): Steam signed into a different account; warm ownership was not claimed.");
                            return false;
                        }
                        AgentLogger.Info($"Steam warm ({reason}): signed in as '{requestedUser}'.");
                        return true;
                    }
                    await Task.Delay(750, linked.Token).ConfigureAwait(false);
                }

                // The marker written above remains, so a later warm sign-out can still end this
                // session.
                AgentLogger.Warn("Steam warm: Steam did not reach signed-in within 90 s — wrong password, Steam Guard, or connectivity may require operator attention.");
                return false;
            }
            finally
            {
                _warmGate.Release();
            }
        }
        catch (OperationCanceledException)
        {
            AgentLogger.Info($"Steam warm ({reason}): cancelled because the station is no longer idle.");
            return false;
        }
        catch (Exception ex)
        {
            AgentLogger.Warn($"Steam warm ({reason}) failed: {ex.Message}");
            // After an unexpected failure ownership is unknown, so the marker is dropped.
            CredentialStore.Delete(WarmActiveUserKey);
            return false;
        }
        finally
        {
            // The field is cleared only if it still holds this call's source, because a newer call
            // may already have swapped in its own. Disposing linked twice, here and in a newer
            // call, is harmless.
            lock (_warmCancellationLock)
                if (ReferenceEquals(_warmSignInCts, linked)) _warmSignInCts = null;
            linked.Dispose();
        }
    }

    /// <summary>Signs out only if the current session is the one this agent warmed. A customer session on
    /// the same Steam account remains untouched.</summary>
    public async Task<bool> SignOutWarmIfActiveAsync(string reason, CancellationToken ct = default)
    {
        // Cancelling first frees the gate quickly. Without it, sign-out could wait behind a 90 s
        // sign-in poll.
        CancelWarmSignIn();
        await _warmGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!CredentialStore.TryRead(WarmActiveUserKey, out var marker) || string.IsNullOrWhiteSpace(marker))
                return false;
            // If Steam is not running there is no session to end, so only the stale marker is
            // dropped.
            if (!IsSteamRunning())
            {
                CredentialStore.Delete(WarmActiveUserKey);
                return false;
            }

            var current = CurrentAccountName();
            var signedIn = IsLoggedIn();
            // true is passed for steamRunning because the check above already returned on a
            // stopped Steam.
            if (!SteamWarmAccountPolicy.MaySignOut(true, signedIn, current, marker))
            {
                AgentLogger.Warn($"Steam warm ({reason}): current account differs from the warm marker; leaving the player account untouched.");
                CredentialStore.Delete(WarmActiveUserKey);
                return false;
            }

            AgentLogger.Info($"Steam warm ({reason}): signing the club account out.");
            // LogoutAsync also deletes the marker and clears the remembered login.
            await LogoutAsync().ConfigureAwait(false);
            return true;
        }
        finally
        {
            _warmGate.Release();
        }
    }

    /// <summary>
    /// Claims a signed-in account as agent-owned only when no marker exists yet and the signed-in
    /// name matches legacyUser, ignoring case. A null legacyUser throws, and the catch below logs
    /// it at debug level.
    /// </summary>
    public void AdoptLegacyWarmMarker(string legacyUser)
    {
        try
        {
            var user = legacyUser.Trim();
            if (user.Length == 0) return;
            if (CredentialStore.TryRead(WarmActiveUserKey, out var existing) &&
                !string.IsNullOrWhiteSpace(existing)) return;
            if (!IsLoggedIn() || !string.Equals(CurrentAccountName(), user, StringComparison.OrdinalIgnoreCase))
                return;
            CredentialStore.Write(WarmActiveUserKey, user);
            AgentLogger.Info($"Steam warm: adopted the club account '{user}' left signed in by an older agent - it will be signed out before a player.");
        }
        catch (Exception ex)
        {
            AgentLogger.Debug("Steam warm legacy adopt: " + ex.Message);
        }
    }

    /// <summary>
    /// Only signals cancellation and does not wait. The owning SignInWarmAsync call clears
    /// _warmSignInCts in its finally.
    /// </summary>
    public void CancelWarmSignIn()
    {
        lock (_warmCancellationLock)
        {
            // The source may already be disposed by a call that is finishing, and the catch
            // absorbs the ObjectDisposedException.
            try { _warmSignInCts?.Cancel(); } catch { }
        }
    }

    /// <summary>Bring Steam's own window forward, so it is not left buried behind a fullscreen game.
    /// Raises every Steam process that owns a visible window.</summary>
    public static void BringSteamToFront()
    {
        // Steam's only window lives under the web helper process, so a plain Process.MainWindowHandle lookup
        // is the reliable way to find-and-raise it.
        foreach (var name in new[] { "steamwebhelper", "steam" })
        {
            try
            {
                foreach (var proc in Process.GetProcessesByName(name))
                {
                    try
                    {
                        // Refresh makes MainWindowHandle be read now rather than from cached
                        // process information.
                        proc.Refresh();
                        if (proc.MainWindowHandle != IntPtr.Zero)
                        {
                            WinApiHelper.ForceForeground(proc.MainWindowHandle);
                            AgentLogger.Info($"Steam window brought to front ({name}: '{proc.MainWindowTitle}').");
                        }
                    }
                    catch { }
                    finally { try { proc.Dispose(); } catch { } }
                }
            }
            catch { }
        }
    }

    /// <summary>While EnsureRunningAsync waits for sign-in, watch for Steam to raise at least one VISIBLE
    /// window and bring it forward. Waiting for the HWND turns the race with Steam's startup into a
    /// deterministic sequence: window appears → focus. Gives up after 12 s.</summary>
    private static async Task FocusSignInWindowAsync()
    {
        try
        {
            // 12 s at 500 ms per round gives about 24 scans. No token is observed, so only a
            // window or the deadline ends the loop.
            var giveUp = DateTime.UtcNow + TimeSpan.FromSeconds(12);
            while (DateTime.UtcNow < giveUp)
            {
                foreach (var name in new[] { "steamwebhelper", "steam" })
                {
                    foreach (var proc in Process.GetProcessesByName(name))
                    {
                        try
                        {
                            proc.Refresh();
                            var h = proc.MainWindowHandle;
                            if (h != IntPtr.Zero)
                            {
                                WinApiHelper.ForceForeground(h);
                                AgentLogger.Debug($"Steam sign-in window brought to front ({name}, hwnd={h}).");
                                // Only the first window found is raised, unlike BringSteamToFront,
                                // which raises every one.
                                return;
                            }
                        }
                        catch { }
                        finally
                        {
                            try { proc.Dispose(); } catch { }
                        }
                    }
                }
                await Task.Delay(500);
            }
        }
        catch { }
    }

    /// <summary>Converts a Steam library executable path (…\steamapps\common\&lt;Game&gt;\game.exe) into the
    /// appid-based rungameid URI, by matching the install folder against the library's appmanifest files.
    /// Returns null if the path doesn't look Steam-owned or the manifest can't be matched.</summary>
    public static string? ResolveSteamRunUri(string exePath)
    {
        try
        {
            // …\steamapps\common\<Dir>\exe — find the segment after "common".
            var parts = Path.GetFullPath(exePath).Split(Path.DirectorySeparatorChar);
            int steamappsIndex = -1;
            for (int i = 0; i < parts.Length; i++)
                if (string.Equals(parts[i], "steamapps", StringComparison.OrdinalIgnoreCase)) { steamappsIndex = i; break; }
            // At least "common" and a game folder must follow "steamapps".
            if (steamappsIndex < 0 || steamappsIndex + 2 >= parts.Length) return null;
            if (!string.Equals(parts[steamappsIndex + 1], "common", StringComparison.OrdinalIgnoreCase)) return null;
            var dir = parts[steamappsIndex + 2];

            // The manifests live next to the "common" folder (…\steamapps\appmanifest_*.acf).
            var steamapps = string.Join(Path.DirectorySeparatorChar.ToString(), parts, 0, steamappsIndex + 1);
            foreach (var acf in Directory.EnumerateFiles(steamapps, "appmanifest_*.acf"))
            {
                string text;
                try { text = File.ReadAllText(acf); } catch { continue; }
                var m = Regex.Match(text, "\"installdir\"\\s+\"([^\"]+)\"", RegexOptions.IgnoreCase);
                // Manifests are scanned in enumeration order, and the first one whose installdir
                // matches wins.
                if (!m.Success || !string.Equals(m.Groups[1].Value, dir, StringComparison.OrdinalIgnoreCase)) continue;
                var idm = Regex.Match(text, "\"appid\"\\s+\"(\\d+)\"", RegexOptions.IgnoreCase);
                if (idm.Success) return "steam://rungameid/" + idm.Groups[1].Value;
                // Fall back to the appid embedded in the manifest filename.
                var fn = Regex.Match(Path.GetFileName(acf), "appmanifest_(\\d+)\\.acf", RegexOptions.IgnoreCase);
                if (fn.Success) return "steam://rungameid/" + fn.Groups[1].Value;
            }
        }
        catch (Exception ex) { AgentLogger.Debug("ResolveSteamRunUri: " + ex.Message); }
        return null;
    }

    // HKCU\Software\Valve\Steam\ActiveProcess is Steam's logged-in marker — ActiveUser is
    // 0 (or missing) when signed out, non-zero when a user is currently logged in.
    private static bool IsLoggedIn()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam\ActiveProcess");
            // The value must be a DWORD read as int. A missing key, a missing value, another value
            // kind or an exception all count as signed out.
            return k?.GetValue("ActiveUser") is int v && v != 0;
        }
        catch { return false; }
    }

    /// <summary>Signs Steam out at session end so the NEXT customer gets a clean, empty login window instead
    /// of being shown the previous player's account. Waits for a graceful exit, then force-kills the whole
    /// process tree + clears the remembered login (AutoLoginUser / RememberPassword / loginusers.vdf).</summary>
    public async Task LogoutAsync()
    {
        try
        {
            var exe = ResolveSteamExe();
            if (exe is not null && File.Exists(exe))
            {
                try { Process.Start(new ProcessStartInfo { FileName = exe, Arguments = "-shutdown", UseShellExecute = false, CreateNoWindow = true }); }
                catch (Exception ex) { AgentLogger.Debug("Steam -shutdown: " + ex.Message); }
            }

            // 16 checks × 500 ms gives at most about 8 s for a graceful exit. KillSteam then runs
            // regardless, which also ends helper processes.
            for (int i = 0; i < 16 && IsSteamRunning(); i++) await Task.Delay(500);   // up to ~8 s graceful
            KillSteam();
            // Runs after the kill, so no Steam process is still running when the registry values
            // and loginusers.vdf change.
            ClearRememberedLogin();
            CredentialStore.Delete(WarmActiveUserKey);
            AgentLogger.Info("Steam logged out + remembered login cleared (session end).");
        }
        catch (Exception ex) { AgentLogger.Warn("Steam logout failed: " + ex.Message); }
    }

    private const string RegKey = @"Software\Valve\Steam";
    private const string WarmActiveUserKey = "steam-warm-active-user";
    private readonly SemaphoreSlim _warmGate = new(1, 1);
    private readonly object _warmCancellationLock = new();
    private CancellationTokenSource? _warmSignInCts;

    private static string? ResolveSteamExe()
    {
        // The HKCU Steam path is operator data: it must pass the launch policy against trusted roots before
        // we act. A rejected value is IGNORED in favour of the conventional install roots below.
        try
        {
            // SteamExe is preferred over SteamPath, and forward slashes become backslashes before
            // the policy check. The conventional paths below skip the policy and need only exist.
            using var k = Registry.CurrentUser.OpenSubKey(RegKey);
            string? candidate = null;
            if (k?.GetValue("SteamExe") is string exe && !string.IsNullOrWhiteSpace(exe))
                candidate = exe.Replace('/', '\\');
            else if (k?.GetValue("SteamPath") is string steamPath && !string.IsNullOrWhiteSpace(steamPath))
                candidate = Path.Combine(steamPath.Replace('/', '\\'), "steam.exe");
            if (candidate is not null)
            {
                var v = LaunchPolicy.CheckExecutable(candidate, TrustedRootsForSteam(), null, true);
                LaunchPolicy.NoteIfDenied(v, "the HKCU SteamExe path", candidate);
                if (LaunchPolicy.IsAllowed(v)) return candidate;
                AgentLogger.Warn($"Steam: ignoring HKCU SteamExe '{candidate}' — {LaunchPolicy.Describe(v)}; using the default install path.");
            }
        }
        catch { }
        // Conventional install roots.
        foreach (var p in new[] { @"C:\Program Files (x86)\Steam\steam.exe", @"C:\Program Files\Steam\steam.exe" })
            if (File.Exists(p)) return p;
        return null;
    }

    // ---- Library enumeration -------------------------------------------------
    // Games can live on ANY Steam library, so the scanner walks every library root Steam knows about —
    // the folders listed in steamapps\libraryfolders.vdf.

    /// <summary>The steam.exe that actually exists, or null. Public so the launcher/scanner share one
    /// resolver with the login gate.</summary>
    public static string? UsableExe => ResolveSteamExe();

    /// <summary>The Steam install directory (holds steam.exe + steamapps). Null when not installed.</summary>
    public static string? SteamDir => ResolveSteamDir();

    /// <summary>Every folder that can hold steamapps\common\* games: the main Steam dir plus every
    /// additional library from libraryfolders.vdf (\\ decoded back to single backslashes).</summary>
    public static IReadOnlyList<string> LibraryRoots()
    {
        var list = new List<string>();
        try
        {
            var main = ResolveSteamDir();
            // With no Steam dir the result is an empty list, never null.
            if (main is null) return list;
            list.Add(main);
            var vdf = Path.Combine(main, "steamapps", "libraryfolders.vdf");
            if (File.Exists(vdf))
            {
                // libraryfolders.vdf stores each backslash doubled. Each "path" value is added in
                // file order.
                foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\""))
                    list.Add(m.Groups[1].Value.Replace("\\\\", "\\"));
            }
        }
        catch (Exception ex) { AgentLogger.Debug("Steam LibraryRoots: " + ex.Message); }
        return list;
    }

    /// <summary>Root policy for the advertised steam.exe: the configured roots minus anything under the user
    /// profile or ProgramData, plus Program Files (ProgramW6432 is its alias on 64-bit Windows), preferring
    /// fixed drives.</summary>
    private static LaunchPolicy.Roots TrustedRootsForSteam()
    {
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var configured = LaunchPolicy.ConfiguredRoots();
        // Configured roots under the user profile or ProgramData are excluded even when allowed.
        var roots = configured.Allowed.Where(r => !IsUnderRoot(r, profile) && !IsUnderRoot(r, programData)).ToList();
        roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
        roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
        // ProgramW6432 gives the 64-bit Program Files folder even to a 32-bit process, where
        // ProgramFiles maps to the x86 folder.
        roots.Add(Environment.GetEnvironmentVariable("ProgramW6432")!);
        return new LaunchPolicy.Roots(roots, configured.Denied, true, null);
    }

    internal static bool IsUnderRoot(string path, string root)
    {
        // A case-insensitive prefix test on whole folders, so "C:\Users\Bob2" is not under
        // "C:\Users\Bob". An empty or null root never matches.
        return !string.IsNullOrEmpty(root) && (path.TrimEnd('\\') + '\\').StartsWith(root.TrimEnd('\\') + '\\', StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Steam main folder: the HKCU SteamPath, else the two conventional locations.</summary>
    private static string? ResolveSteamDir()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(RegKey);
            if (k?.GetValue("SteamPath") is string sp && !string.IsNullOrWhiteSpace(sp))
                return sp.Replace('/', '\\');
        }
        catch { }
        foreach (var p in new[] { @"C:\Program Files (x86)\Steam", @"C:\Program Files\Steam" })
            if (Directory.Exists(p)) return p;
        return null;
    }

    private static bool IsSteamRunning()
    {
        try { return Process.GetProcessesByName("steam").Length > 0; }
        catch { return false; }
    }

    /// <summary>
    /// AutoLoginUser is read first. Otherwise the name comes from the loginusers.vdf entry marked
    /// MostRecent "1". Null means the account is unknown, and the warm policy treats that
    /// specially.
    /// </summary>
    private static string? CurrentAccountName()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(RegKey);
            if (k?.GetValue("AutoLoginUser") is string user && !string.IsNullOrWhiteSpace(user))
                return user.Trim();
        }
        catch { }
        try
        {
            var root = ResolveSteamDir();
            var vdf = root is null ? null : Path.Combine(root, "config", "loginusers.vdf");
            if (vdf is null || !File.Exists(vdf)) return null;
            // Each match is one "<digits>" { … } block, ending at the first line that starts with
            // a closing brace.
            foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\\\"\\d+\\\"\\s*\\{(?<body>.*?)\\n\\s*\\}", RegexOptions.Singleline))
            {
                var body = m.Groups["body"].Value;
                if (!Regex.IsMatch(body, "\\\"MostRecent\\\"\\s+\\\"1\\\"", RegexOptions.IgnoreCase)) continue;
                var account = Regex.Match(body, "\\\"AccountName\\\"\\s+\\\"([^\\\"]+)\\\"", RegexOptions.IgnoreCase);
                if (account.Success) return account.Groups[1].Value.Trim();
            }
        }
        catch (Exception ex) { AgentLogger.Debug("Steam current-account detection: " + ex.Message); }
        return null;
    }

    private static void KillSteam()
    {
        // Each process tree is killed and then waited on for up to 3 s. A failure on one process
        // does not stop the others.
        foreach (var name in new[] { "steam", "steamwebhelper", "steamservice", "GameOverlayUI" })
        {
            try
            {
                foreach (var p in Process.GetProcessesByName(name))
                {
                    try { p.Kill(entireProcessTree: true); p.WaitForExit(3000); } catch { }
                }
            }
            catch (Exception ex) { AgentLogger.Debug($"Kill {name}: {ex.Message}"); }
        }
    }

    /// <summary>Fresh, truly-logged-out login screen next boot: empty AutoLoginUser, RememberPassword off,
    /// and remove loginusers.vdf so no player account is remembered/prefilled.</summary>
    private static void ClearRememberedLogin()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(RegKey, writable: true);
            // The value is written as an empty string rather than deleted. If the key is missing,
            // k is null and nothing changes.
            k?.SetValue("AutoLoginUser", "", RegistryValueKind.String);
            k?.SetValue("RememberPassword", 0, RegistryValueKind.DWord);
        }
        catch (Exception ex) { AgentLogger.Debug("Clear Steam registry login: " + ex.Message); }
        try
        {
            var steamDir = ResolveSteamDir();
            if (steamDir is not null)
            {
                var vdf = Path.Combine(steamDir, "config", "loginusers.vdf");
                if (File.Exists(vdf)) File.Delete(vdf);
            }
        }
        catch (Exception ex) { AgentLogger.Debug("Clear loginusers.vdf: " + ex.Message); }
    }
}

public static class SteamWarmAccountPolicy
{
    public enum SignInDecision { Start, AlreadyWarm, LeaveOtherAccount }

    /// <summary>
    /// Not signed in → Start. Signed in as the requested user → AlreadyWarm. Name unknown but the
    /// marker equals the requested user → AlreadyWarm. Any other case, including an unknown name
    /// without a matching marker → LeaveOtherAccount.
    /// </summary>
    public static SignInDecision DecideSignIn(bool signedIn, string? currentUser, string? warmMarker, string requestedUser)
    {
        if (!signedIn) return SignInDecision.Start;
        if (string.Equals(currentUser, requestedUser, StringComparison.OrdinalIgnoreCase)) return SignInDecision.AlreadyWarm;
        if (string.IsNullOrWhiteSpace(currentUser) &&
            string.Equals(warmMarker, requestedUser, StringComparison.OrdinalIgnoreCase))
            return SignInDecision.AlreadyWarm;
        return SignInDecision.LeaveOtherAccount;
    }

    /// <summary>
    /// This needs a running Steam and a marker. It then allows sign-out when Steam is not signed
    /// in, when the name is unknown, or when the name equals the marker. Example: running, signed
    /// in as "Club", marker "club" → true; signed in as "Player" → false.
    /// </summary>
    public static bool MaySignOut(bool steamRunning, bool signedIn, string? currentUser, string? warmMarker)
    {
        if (!steamRunning || string.IsNullOrWhiteSpace(warmMarker)) return false;
        return !signedIn || string.IsNullOrWhiteSpace(currentUser) ||
               string.Equals(currentUser, warmMarker, StringComparison.OrdinalIgnoreCase);
    }
}
