using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;

namespace mimeNo.Core.Services
{
    /// <summary>
    /// Starts a game from the synced library — the single executor of a
    /// LaunchGame command (CC↔CP command pipeline).
    /// Curated-target rule: launches only what the server's library says,
    /// from its local path.
    /// </summary>
    public sealed class GameLauncher
    {
        private readonly AgentApiClient _api;
        private readonly GameSyncService _sync;
        private readonly SteamManager _steam;
        private LibraryItemDto[] _library = Array.Empty<LibraryItemDto>();

        private const uint ASFW_ANY = 0xFFFFFFFF;

        [DllImport("user32.dll", EntryPoint = "AllowSetForegroundWindow")]
        private static extern bool AllowSetForegroundWindow(uint dwProcessId);

        /// <summary>Optional gate — Program.cs wires RequireActiveSession
        /// policy here so the agent refuses LaunchGame when no player
        /// session is active.</summary>
        public static System.Func<bool>? ActiveSessionCheck { get; set; }

        /// <summary>Fired when LaunchGame is refused because no player
        /// session is active. Subscribers (e.g. the tray) can surface a
        /// warning to the kiosk operator.</summary>
        public static event Action? SessionBlocked;

        /// <summary>Fired when a launch could not start — a human kiosk
        /// needs to see that its click produced nothing.</summary>
        public static event Action<LaunchFailure>? LaunchFailed;

        /// <summary>Fired the instant a launch is dispatched (Steam path, exe,
        /// URI) so the game can be detected quickly.</summary>
        public static event Action? LaunchFired;

        /// <summary>Why a LaunchGame began no game.</summary>
        public enum LaunchFailure
        {
            /// <summary>The library has no entry for the game (after the
            /// post-refresh second chance too).</summary>
            NotInLibrary,
            /// <summary>The game is not installed — sync is already running.</summary>
            Syncing,
            /// <summary>Resolved, but there is nothing to start (no exe path,
            /// or the file is missing).</summary>
            ExecutableMissing,
            /// <summary>Start() threw — bad working dir, permissions, AV, locked file, or Steam URI trouble.</summary>
            LaunchError,
            /// <summary>The path/URI failed LaunchPolicy — the server's command was refused (allow-list / denylist / shell scheme).</summary>
            PolicyDenied,
        }

        /// <summary>Shared tail of a successful dispatch — observability
        /// every launch path reports through.</summary>
        private static void ReportFired(string gameName)
        {
            LaunchTiming.Dispatched();
            AgentLogger.Debug($"LaunchGame: '{gameName}' fired — nudging the tracker for fast detection.");
            // Subscriber exceptions are swallowed so a faulty handler cannot turn a started game
            // into a reported failure.
            try { LaunchFired?.Invoke(); } catch { }
        }

        /// <summary>Shared tail of a failed dispatch — the visible signal
        /// every failure path funnels through, so a dead button is never
        /// silent.</summary>
        private static void ReportFailure(LaunchFailure reason, string gameName)
        {
            // A failure starts no game, so nothing will ever clear the gate; opening it here lets
            // the next LaunchGame through at once instead of waiting out the 20 s expiry.
            ClearLaunchGate();   // start no game ⇒ no tracker merge coming — free the mouse now
            LaunchTiming.Abandon();
            LaunchProgress.Clear();
            AgentLogger.Info($"LaunchGame: reporting '{reason}' to player for '{gameName}'.");
            try { LaunchFailed?.Invoke(reason); } catch { }
        }

        public GameLauncher(AgentApiClient api, GameSyncService sync, SteamManager steam)
        {
            _api = api;
            _sync = sync;
            _steam = steam;
        }

        // ── Launch gate — a start is in flight ────────────────────────
        //
        // Set on every positive dispatch (Steam path AND direct exe — the
        // gate is path-agnostic).  A second LaunchGame is refused while it
        // is set, and the override must stay hidden while the launch is
        // still associating.
        // The value is a tick-count deadline so a failed launch (the game
        // never appears, no clear) self-heals by expiry.
        private const int LaunchGateMs = 20000;
        private static long _launchGateUntilTicks; // 0 ⇒ open
        /// <summary>True while a launch is in flight — the OverrideHost gate
        /// must stay hidden, and a second LaunchGame is refused.</summary>
        public static bool LaunchInFlight =>
            Environment.TickCount64 < Interlocked.Read(ref _launchGateUntilTicks);
        /// <summary>Fired when a LaunchGame is refused because another launch
        /// is still in flight.</summary>
        public static event Action? LaunchBusy;

        /// <summary>Force the gate open.</summary>
        public static void ClearLaunchGate()
            => Interlocked.Exchange(ref _launchGateUntilTicks, 0);

        /// <summary>
        /// Each call restarts the deadline from now: at TickCount64 = 1,000,000 the gate holds
        /// until 1,020,000, and LaunchInFlight turns false once the tick count reaches that value.
        /// </summary>
        private static void OpenLaunchGate()
            => Interlocked.Exchange(ref _launchGateUntilTicks,
                Environment.TickCount64 + LaunchGateMs);

        // ── Cancellable Steam wait ──
        // The wait keeps no mutable state of its own: each wait mints its own
        // cancellation token and registers it in _steamWaitCts, so a superseded
        // wait can neither cross streams with its successor nor null out an
        // active one. A newer wait cancels the older one via the token passed
        // into EnsureRunningAsync, so a superseded launch cannot follow the
        // previous game in once Steam answers.
        /// <summary>The token currently guarding the Steam wait.
        /// Null when no wait is in flight.</summary>
        private static CancellationTokenSource? _steamWaitCts;

        // The game's own Steam machinery, read from content_log: the app
        // updating, and a dialog the PLAYER must answer — on a kiosk nobody
        // may be watching it, so the agent brings Steam to the front.
        private static void WatchSteamWork(string uri, string gameId)
        {
            // Only runs that carry a Steam app id can be followed in content_log; any other URI
            // gets no watcher.
            var appId = SteamContentLog.AppIdFromRunUri(uri);
            if (appId == null) return;
            _ = Task.Run(async () =>
            {
                var reported = SteamAppActivity.Unknown;
                // Per-launch watermark: the content_log of the PREVIOUS run
                // is still on disk when this launch begins, so seed from its
                // tail or the old run's terminal line is re-attributed to this game.
                var tail = SteamContentLog.ReadLaunchSteps(SteamManager.SteamDir, appId);
                string? lastLine = tail.Count > 0 ? tail[tail.Count - 1].Item1 : null;
                var dialogRaised = false;   // one dialog ⇒ one raise
                // The loop ends as soon as progress is cleared (ReportFailure does so) or a
                // different game begins, so an old watcher never reports into a newer launch.
                while (LaunchProgress.IsActive && LaunchProgress.GameId == gameId)
                {
                    // Only lines after the watermark are returned, so each step is marked once
                    // across the 4 s polls.
                    foreach (var (line, step) in SteamContentLog.ReadLaunchSteps(
                        SteamManager.SteamDir, appId, lastLine))
                    {
                        lastLine = line;
                        LaunchTiming.Mark("steam: " + step);
                        // The raise happens once per launch; later dialogs in the same run are
                        // logged as steps but do not pull Steam forward again.
                        if (SteamContentLog.IsWaitingForUser(step) && !dialogRaised)
                        {
                            dialogRaised = true;
                            AgentLogger.Warn($"launch: Steam is waiting for the PLAYER to answer a Steam dialog ({step}) — bringing Steam to the front.");
                            LaunchProgress.Set(LaunchStage.SteamNeedsAnswer);
                            SteamManager.BringSteamToFront();
                        }
                    }
                    var activity = SteamContentLog.Read(SteamManager.SteamDir, appId);
                    // Stage changes only on a change of activity. The fallback to SteamPreparing
                    // applies only while the stage is still SteamUpdating, so a pending
                    // SteamNeedsAnswer is not overwritten.
                    if (activity != reported)
                    {
                        reported = activity;
                        if (activity == SteamAppActivity.Updating)
                        {
                            AgentLogger.Info($"launch: Steam is updating app {appId} (content_log) — the wait is the update, not the agent.");
                            LaunchProgress.Set(LaunchStage.SteamUpdating);
                        }
                        else if (LaunchProgress.Stage == LaunchStage.SteamUpdating)
                        {
                            // The update ended; the game's own machinery runs on.
                            LaunchProgress.Set(LaunchStage.SteamPreparing);
                        }
                    }
                    await Task.Delay(4000);
                }
            });
        }

        /// <summary>
        /// Returns false only when a newer wait took over. A newer wait can only arrive after this
        /// launch's gate has expired or been cleared, because LaunchAsync refuses launches while it
        /// is set.
        /// </summary>
        private async Task<bool> WaitForSteamAsync(string gameName)
        {
            // Mint this wait's own token and swap it into the holder. Whoever it
            // evicts is a wait that has just lost its place — cancel it now so it
            // finishes instead of lingering on Steam sign-in.
            var mine = new CancellationTokenSource();
            // The atomic swap makes each source disposed by exactly one party: the evicting wait
            // here, or the wait itself in its finally if nothing replaced it.
            var prev = Interlocked.Exchange(ref _steamWaitCts, mine);
            try
            {
                // Cancel comes before Dispose so the evicted wait sees cancellation rather than a
                // disposed token. Exceptions here must not stop this launch.
                prev?.Cancel();
                prev?.Dispose();
            }
            catch { }

            try
            {
                // Cancellation from a newer wait surfaces from either call as
                // OperationCanceledException and is caught below.
                await _steam.SignOutWarmIfActiveAsync("game launch", mine.Token);
                await _steam.EnsureRunningAsync(null, true, mine.Token);
                // Steam is signed in and connected: everything from here until the
                // process tree appears is the game's own machinery.
                LaunchTiming.Mark("steam-ready");
                LaunchProgress.Set(LaunchStage.SteamPreparing);
                // The sign-in wait may have outlasted the 20 s gate opened in LaunchAsync;
                // reopening gives the game's own start a full window from this moment.
                OpenLaunchGate();
                return true;
            }
            catch (OperationCanceledException)
            {
                AgentLogger.Info($"LaunchGame: '{gameName}' superseded while waiting for Steam sign-in — aborted.");
                return false;
            }
            finally
            {
                // Clear the holder only if it still holds THIS wait — a newer wait
                // may already have replaced it, and must not be wiped out.
                if (Interlocked.CompareExchange(ref _steamWaitCts, null, mine) == mine)
                    mine.Dispose();
            }
        }

        public async Task RefreshLibraryAsync()
        {
            try
            {
                var lib = await _api.GetLibraryAsync();
                // A null response keeps the previous library rather than emptying it. Failures are
                // only logged, so callers go on with the cached list.
                if (lib != null)
                {
                    _library = lib;
                    AgentLogger.Info($"Game library refreshed: {lib.Length} games.");
                }
            }
            catch (Exception ex) { AgentLogger.Warn("Game library refresh failed: " + ex.Message); }
        }

        /// <summary>True when the library holds a game that can start now: installed (READY), or
        /// launched by URI, which needs nothing on disk.</summary>
        public bool HasStartableGame => _library.Any(i =>
            string.Equals(i.State, "READY", StringComparison.OrdinalIgnoreCase)
            || (i.Game?.LaunchUri?.Contains("://") ?? false));

        /// <summary>True when the library holds a game whose download stopped part-way and can
        /// be resumed.</summary>
        public bool HasResumableGame => _library.Any(i =>
            !string.Equals(i.State, "READY", StringComparison.OrdinalIgnoreCase) && i.ProgressPercent > 0);

        /// <param name="ensureSynced">
        /// When true and the game isn't READY yet, kick a download/verify and
        /// report the launch as syncing instead of starting it.
        /// </param>
        public async Task LaunchAsync(string gameId, bool ensureSynced = true)
        {
            // Refuse LaunchGame when no player session is active. Without a
            // session the agent has no business running anything.
            if (ActiveSessionCheck != null && !ActiveSessionCheck())
            {
                AgentLogger.Info($"LaunchGame refused for gameId {gameId}: no active session (RequireActiveSession).");
                SessionBlocked?.Invoke();
                return;
            }

            // One launch at a time. A second launch while one is in flight
            // could start Steam twice and disturb the first launch, so any
            // LaunchGame is refused until the gate opens.
            if (LaunchInFlight)
            {
                AgentLogger.Info($"LaunchGame refused for gameId {gameId}: another launch is already in flight.");
                // The command is refused here — signal subscribers now.
                try { LaunchBusy?.Invoke(); } catch { }
                return;
            }

            // Hand the upcoming Steam/game launch foreground permission to any
            // child process we're about to spawn — without it Windows may flash
            // the taskbar button instead of raising the window. See
            // https://learn.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-allowsetforegroundwindow
            try { AllowSetForegroundWindow(ASFW_ANY); }
            catch { }

            LaunchTiming.Begin(gameId);
            LaunchProgress.Begin(gameId);
            var item = await ResolveAsync(gameId);
            if (item?.Game == null)
            {
                AgentLogger.Warn($"LaunchGame: gameId {gameId} not found in library.");
                ReportFailure(LaunchFailure.NotInLibrary, gameId);
                return;
            }
            LaunchTiming.Mark($"resolved ({item.Game.Name})");

            // A URI target skips the READY check because nothing has to be on disk. Only text
            // containing "://" counts as a URI.
            bool hasLaunchUri = !string.IsNullOrWhiteSpace(item.Game.LaunchUri) &&
                                item.Game.LaunchUri.Contains("://");
            // With ensureSynced false the launch goes ahead whatever the sync state is.
            if (ensureSynced && !hasLaunchUri &&
                !string.Equals(item.State, "READY", StringComparison.OrdinalIgnoreCase))
            {
                AgentLogger.Info($"LaunchGame: '{item.Game.Name}' not READY (state={item.State}) — starting sync first.");
                // Not awaited: the player is told Syncing at once while the download continues.
                _sync.SyncAsync(item.GameId);
                ReportFailure(LaunchFailure.Syncing, item.Game.Name);
                return;
            }

            // Opened before any Steam wait, so a second LaunchGame is refused during sign-in as
            // well.
            OpenLaunchGate(); // held until cleared or expiry

            // An authored URI (steam://, …) IS the launch. Handled BEFORE the
            // executable resolution below, because a URI target isn't a file
            // on disk and the exe check would wrongly fail it.
            string? uri = item.Game.LaunchUri;
            if (!string.IsNullOrWhiteSpace(uri) && uri.Contains("://"))
            {
                var uriVerdict = LaunchPolicy.CheckUri(uri);
                LaunchPolicy.NoteIfDenied(uriVerdict, $"launchUri for '{item.Game.Name}'", uri);
                if (!LaunchPolicy.IsAllowed(uriVerdict))
                {
                    AgentLogger.Warn($"LaunchGame: REFUSED launchUri for '{item.Game.Name}' — {LaunchPolicy.Describe(uriVerdict)}: {uri}");
                    ReportFailure(LaunchFailure.PolicyDenied, item.Game.Name);
                    return;
                }

                // Steam-hosted games redeem a steam:// URI —
                // make sure Steam is running + signed in first.
                if (uri.StartsWith("steam:", StringComparison.OrdinalIgnoreCase)
                    && !await WaitForSteamAsync(item.Game.Name)) return;

                try
                {
                    // UseShellExecute is required for a URI: it hands the string to the registered
                    // scheme handler instead of treating it as a file to execute.
                    Process.Start(new ProcessStartInfo { FileName = uri, UseShellExecute = true });
                    AgentLogger.Info($"LaunchGame: started '{item.Game.Name}' via URI → {uri}");
                    ReportFired(item.Game.Name);
                    // Started after ReportFired, which leaves progress active, so the watcher's
                    // loop condition holds on its first pass.
                    WatchSteamWork(uri, gameId);
                }
                catch (Exception ex)
                {
                    AgentLogger.Error($"LaunchGame: URI launch failed for '{item.Game.Name}' ({uri})", ex);
                    ReportFailure(LaunchFailure.LaunchError, item.Game.Name);
                }
                return;
            }

            var exe = ResolveExePath(item);
            if (string.IsNullOrEmpty(exe) || !File.Exists(exe))
            {
                AgentLogger.Warn($"LaunchGame: executable not found for '{item.Game.Name}' (path={exe ?? "null"}).");
                ReportFailure(LaunchFailure.ExecutableMissing, item.Game.Name);
                return;
            }

            // A .lnk is never started directly — its own arguments and working
            // directory belong to the launch. Resolve it first; a resolution
            // failure is a clean failure, never a half-sane process start.
            var args = item.Game.LaunchArguments ?? string.Empty;
            var workingDir = Path.GetDirectoryName(exe);
            // The shortcut is resolved before the policy check, so the path that is checked is the
            // path that is started.
            if (ShortcutResolver.IsShortcut(exe))
            {
                var target = ShortcutResolver.Resolve(exe);
                if (target == null || !File.Exists(target.Path))
                {
                    AgentLogger.Warn($"LaunchGame: shortcut for '{item.Game.Name}' does not resolve to a file ({exe} → {target?.Path ?? "?"}).");
                    ReportFailure(LaunchFailure.ExecutableMissing, item.Game.Name);
                    return;
                }
                AgentLogger.Info($"LaunchGame: '{item.Game.Name}' shortcut → {target.Path} {target.Arguments}".TrimEnd());
                args = ShortcutResolver.MergeArguments(target.Arguments, item.Game.LaunchArguments);
                // If the shortcut names no working directory, the target's own folder is used, not
                // the .lnk's folder.
                workingDir = target.WorkingDirectory ?? Path.GetDirectoryName(target.Path);
                exe = target.Path;
            }

            var verdict = LaunchPolicy.CheckExecutable(exe);
            LaunchPolicy.NoteIfDenied(verdict, $"executable for '{item.Game.Name}'", exe);
            if (!LaunchPolicy.IsAllowed(verdict))
            {
                AgentLogger.Warn($"LaunchGame: REFUSED executable for '{item.Game.Name}' — {LaunchPolicy.Describe(verdict)}: {exe}");
                ReportFailure(LaunchFailure.PolicyDenied, item.Game.Name);
                return;
            }
            // This verdict passes IsAllowed and the launch continues; only a warning is logged.
            if (verdict == LaunchPolicy.Verdict.AllowedOutsideRoots)
                AgentLogger.Warn($"LaunchGame: '{item.Game.Name}' is outside LaunchAllowedRoots ({exe}) — add its root to config.LaunchAllowedRoots before enabling LaunchRootsEnforced.");

            // An executable Steam can run is launched through Steam, after the
            // same sign-in wait as the URI path.
            var steamUri = SteamManager.ResolveSteamRunUri(exe);
            // A null result means Steam does not own this executable, and it is started directly
            // below.
            if (steamUri != null)
            {
                if (!await WaitForSteamAsync(item.Game.Name)) return;

                try
                {
                    Process.Start(new ProcessStartInfo { FileName = steamUri, UseShellExecute = true });
                    AgentLogger.Info($"LaunchGame: '{item.Game.Name}' via Steam (derived) → {steamUri}");
                    ReportFired(item.Game.Name);
                    WatchSteamWork(steamUri, gameId);
                }
                catch (Exception ex)
                {
                    AgentLogger.Error($"LaunchGame: Steam URI launch failed ({steamUri})", ex);
                    ReportFailure(LaunchFailure.LaunchError, item.Game.Name);
                }
                return;
            }

            try
            {
                // If the game asks for admin but elevation is not allowed, it falls through to the
                // de-elevated start below.
                if (item.Game.RequiresAdmin && !LaunchPolicy.ServerElevatedLaunchAllowed())
                    AgentLogger.Warn($"LaunchGame: '{item.Game.Name}' asks for admin but AllowServerElevatedLaunch is off — launching de-elevated.");

                if (item.Game.RequiresAdmin && LaunchPolicy.ServerElevatedLaunchAllowed())
                {
                    // Explicit, opt-in elevation — the only part of the server
                    // command path that ever asks for elevation.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = exe,
                        Arguments = args,
                        WorkingDirectory = workingDir ?? string.Empty,
                        UseShellExecute = true,
                        Verb = "runas",
                    });
                }
                else
                {
                    // De-elevate the game so the direct path never hands the
                    // agent's own token to it.
                    DeElevatedLauncher.Start(exe, args, workingDir);
                }
                AgentLogger.Info($"LaunchGame: started '{item.Game.Name}' → {exe}");
                ReportFired(item.Game.Name);
            }
            catch (Exception ex)
            {
                AgentLogger.Error($"LaunchGame: failed to start '{item.Game.Name}'", ex);
                ReportFailure(LaunchFailure.LaunchError, item.Game.Name);
            }
        }

        /// <summary>
        /// Environment variables are expanded before the rooted test, so "%ProgramFiles%\..."
        /// counts as absolute. A relative "bin\game.exe" with TargetPath "D:\Games\X" becomes
        /// "D:\Games\X\bin\game.exe". With no TargetPath the relative path is returned unchanged.
        /// </summary>
        private static string? ResolveExePath(LibraryItemDto item)
        {
            var exe = item.Game?.LaunchExecutable;
            if (string.IsNullOrEmpty(exe)) return null;
            exe = Environment.ExpandEnvironmentVariables(exe);
            if (Path.IsPathRooted(exe)) return exe;
            var target = item.TargetPath;
            return !string.IsNullOrEmpty(target) ? Path.Combine(target, exe) : exe;
        }

        /// <summary>
        /// Every cache miss costs one server refresh, and only one, before the game is reported as
        /// not in the library.
        /// </summary>
        private async Task<LibraryItemDto?> ResolveAsync(string gameId)
        {
            var item = _library.FirstOrDefault(x => x.GameId == gameId);
            if (item != null) return item;
            // Not in the cached library — refresh once before giving up.
            await RefreshLibraryAsync();
            return _library.FirstOrDefault(x => x.GameId == gameId);
        }
    }
}
