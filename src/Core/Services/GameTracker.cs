using System.Diagnostics;
using System.Runtime.InteropServices;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;

namespace mimeNo.Core.Services;

/// <summary>
/// Records per-game usage by cross-referencing running processes against the
/// server-driven game library. Process names are polled on a configurable timer.
/// One scan finds the box's games, opens a session for each appearance and
/// closes it when the process goes away. Closed sessions are reported with their
/// self-measured duration; anything that cannot be delivered stays in the buffer
/// for the reconnect flush. <c>FocusRunningGame</c> / <c>RunningGames</c> are
/// used by the session lockdown.
/// </summary>
public sealed class GameTracker : IDisposable
{
    /// <summary>
    /// Supplies the configured games directory. Null, or a provider that throws,
    /// means no directory is known.
    /// </summary>
    public Func<string>? GamesDirectoryProvider { get; set; }

    /// <summary>
    /// A game executable is running without a billing session behind it — it is
    /// unattributable play. Raised once per pid.
    /// </summary>
    public event Action<SessionlessPlay>? SessionlessPlayDetected;

    private readonly ReservationConnector _connector;
    private readonly AgentApiClient _api;
    private readonly GameSessionBuffer _buffer;
    private readonly object _lock = new();
    /// <summary>
    /// Keyed "name.exe:pid"; guarded by _lock.
    /// </summary>
    private readonly Dictionary<string, OpenSession> _open = new();
    private HashSet<string> _trackedNames = new();
    private Dictionary<string, string> _nameToGameId = new(StringComparer.OrdinalIgnoreCase);
    private readonly ResumeStateStore _resume = new();
    private string? _pcSessionId;
    private string? _customerId;
    /// <summary>
    /// The signed-in customer, for attribution when there is NO billing session
    /// key (free-play station). Used only when <see cref="_pcSessionId"/> is
    /// null, so a real billing session's customer always wins.
    /// </summary>
    private string? _loginCustomerId;
    private CancellationTokenSource? _cts;
    private bool _disposed;
    private bool _anyGameRunning;
    /// <summary>
    /// 0 means no burst; otherwise a TickCount64 deadline, read and written with Interlocked.
    /// </summary>
    private long _fastScanUntilTicks;
    private CancellationTokenSource? _delayCts;
    /// <summary>
    /// 0 = idle, 1 = a flush in progress; only changed through Interlocked.Exchange.
    /// </summary>
    private int _flushBusy;
    private int _intervalSeconds = 5;

    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();

    /// <summary>
    /// A single process enumeration: PIDs are reassigned the instant a process
    /// exits, so one pid-by-name snapshot is taken per scan and shared across the
    /// game scan and the identity/window checks.
    /// </summary>
    private readonly record struct ProcessEntry(int Pid, string Name);

    /// <summary>
    /// Game processes from the last scan, republished by that scan (the only
    /// writer) and read via Volatile, so the frequent overlay calls to
    /// RunningGamesForDisplay do not take the lock. Reference read is atomic,
    /// so a mid-scan read only ever serves the previous complete snapshot.
    /// </summary>
    private ProcessEntry[] _lastProcessSnapshot = Array.Empty<ProcessEntry>();

    /// <summary>
    /// Per-process-name games-folder verdict, so steady-state recognition reuses
    /// the verdict the scan computed instead of resolving the exe path again.
    /// Keyed by image NAME and invalidated when the configured games root changes.
    /// </summary>
    private readonly Dictionary<string, bool> _gamePathCache = new(StringComparer.OrdinalIgnoreCase);
    private string _gamePathCacheRoot = string.Empty;

    /// <summary>Pids already reported unbilled, so a long sessionless window is one signal.</summary>
    private readonly HashSet<int> _unbilledSignalled = new();

    /// <summary>
    /// Game pids observed running. A pid is auto-focused once, on its first
    /// appearance — re-focusing every scan would yank the player back out of
    /// alt-tab. Pruned to the live set.
    /// </summary>
    private readonly HashSet<int> _seenPlayingPids = new();

    public GameTracker(ReservationConnector connector, AgentApiClient api, GameSessionBuffer buffer)
    {
        _connector = connector;
        _api = api;
        _buffer = buffer;

        // Buffered sessions are flushed only when connectivity comes back.
        _connector.ConnectivityChanged += isConnected =>
        {
            if (isConnected)
                _ = FlushBufferAsync();
        };
    }

    public bool IsRunning => _cts is { IsCancellationRequested: false };

    /// <summary>
    /// Tracked library games that are running right now, as (pid, process name).
    /// Used to focus a running game instead of starting a duplicate.
    /// </summary>
    public (int Pid, string ProcessName)[] RunningGames()
    {
        HashSet<string> tracked;
        lock (_lock)
            tracked = new HashSet<string>(_trackedNames, StringComparer.OrdinalIgnoreCase);

        if (tracked.Count == 0)
            return [];

        var list = new List<(int, string)>();
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                // ProcessName has no extension; ".exe" is appended so it compares with the
                // lower-case "name.exe" form Normalize produces.
                var name = process.ProcessName.ToLowerInvariant() + ".exe";
                if (tracked.Contains(name))
                    list.Add((process.Id, name));
            }
            catch
            {
                // Process exited or access denied — ignore.
            }
            finally
            {
                try { process.Dispose(); } catch { /* ignore */ }
            }
        }

        return [.. list];
    }

    /// <summary>
    /// Pids to end on lockdown: the tracked library set plus any process that
    /// <see cref="GameKillSet.IsGameProcess"/> recognises from the games directory.
    /// </summary>
    public (int Pid, string ProcessName)[] RunningGamesForKill()
    {
        HashSet<string> tracked;
        lock (_lock)
            tracked = new HashSet<string>(_trackedNames, StringComparer.OrdinalIgnoreCase);

        string gamesDir = string.Empty;
        // A throwing provider is treated the same as no provider.
        try { gamesDir = GamesDirectoryProvider?.Invoke() ?? string.Empty; } catch { /* default */ }

        var list = new List<(int, string)>();
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                // Pids 0 and 4 are the Windows Idle and System processes; every scan path skips
                // them.
                if (process.Id <= 4)
                    continue;
                var name = process.ProcessName.ToLowerInvariant() + ".exe";
                string? path = DockSystem.GetProcessImagePath(process.Id);
                if (GameKillSet.IsGameProcess(name, path, tracked, gamesDir))
                    list.Add((process.Id, name));
            }
            catch
            {
                // Process exited or access denied — ignore.
            }
            finally
            {
                try { process.Dispose(); } catch { /* ignore */ }
            }
        }

        return [.. list];
    }

    /// <summary>
    /// Pids the overlay should SHOW as a running game: tracked library games plus
    /// processes recognised as games by their path (see IsGamePath). Paths are
    /// resolved once per process NAME and cached (invalidated when the games root
    /// changes). Display only.
    /// </summary>
    public (int Pid, string ProcessName)[] RunningGamesForDisplay()
    {
        HashSet<string> tracked;
        lock (_lock)
            tracked = new HashSet<string>(_trackedNames, StringComparer.OrdinalIgnoreCase);

        string gamesDir = string.Empty;
        try { gamesDir = GamesDirectoryProvider?.Invoke() ?? string.Empty; } catch { /* default */ }

        // A different games root invalidates every cached per-name verdict, since the same image
        // name may now resolve under or outside the folder.
        if (!string.Equals(gamesDir, _gamePathCacheRoot, StringComparison.OrdinalIgnoreCase))
        {
            lock (_lock)
            {
                _gamePathCacheRoot = gamesDir;
                _gamePathCache.Clear();
            }
        }

        // Serve the scan's process snapshot; before the first scan there is none,
        // so enumerate directly.
        var entries = Volatile.Read(ref _lastProcessSnapshot);
        // Also taken when the last scan saw no processes; the result is not published.
        if (entries.Length == 0)
            entries = CaptureProcessSnapshot();

        var list = new List<(int, string)>();
        foreach (var e in entries)
        {
            try
            {
                if (e.Pid <= 4)
                    continue;
                var name = e.Name;

                bool showGame = tracked.Contains(name);
                if (!showGame)
                {
                    bool cached;
                    lock (_lock)
                        cached = _gamePathCache.TryGetValue(name, out showGame);
                    if (!cached)
                    {
                        // The verdict for the first pid seen with a name is reused for every later
                        // pid of that name until the games root changes.
                        showGame = IsGamePath(DockSystem.GetProcessImagePath(e.Pid), gamesDir);
                        lock (_lock)
                            _gamePathCache[name] = showGame;
                    }
                }

                if (showGame)
                    list.Add((e.Pid, name));
            }
            catch
            {
                // Access denied — ignore.
            }
        }

        return [.. list];
    }

    /// <summary>
    /// The unbilled-play sweep for stations without a billing session: a process
    /// running out of the games folder that is NOT tracked is play with no
    /// session under it. Each pid is signalled once; the per-pid set is pruned
    /// every scan, so a relaunched game signals again.
    /// </summary>
    private void ScanForUnbilledPlay(HashSet<string> tracked, IReadOnlyList<ProcessEntry> processes)
    {
        string gamesDir = string.Empty;
        try { gamesDir = GamesDirectoryProvider?.Invoke() ?? string.Empty; } catch { /* default */ }

        if (!string.Equals(gamesDir, _gamePathCacheRoot, StringComparison.OrdinalIgnoreCase))
        {
            _gamePathCacheRoot = gamesDir;
            lock (_lock) _gamePathCache.Clear();
        }

        var alive = new HashSet<int>();

        foreach (var e in processes)
        {
            try
            {
                alive.Add(e.Pid);
                if (e.Pid <= 4)
                    continue;

                var name = e.Name;
                // Tracked games are left to the start report, whose NoBillingSession outcome
                // raises the same event.
                if (tracked.Contains(name)) // a catalogued game the start-detection owns
                    continue;
                if (_unbilledSignalled.Contains(e.Pid))
                    continue;

                bool inGames;
                bool cached;
                lock (_lock)
                    cached = _gamePathCache.TryGetValue(name, out inGames);
                if (!cached)
                {
                    inGames = IsGamePath(DockSystem.GetProcessImagePath(e.Pid), gamesDir);
                    lock (_lock)
                        _gamePathCache[name] = inGames;
                }
                if (!inGames)
                    continue;

                // Marked before the handler runs, so a throwing handler still counts as signalled
                // and does not fire every scan.
                _unbilledSignalled.Add(e.Pid);
                AgentLogger.Warn($"Un-catalogued game running with no session: {name} (pid={e.Pid}) — signalling the unbilled-play guard.");
                try { SessionlessPlayDetected?.Invoke(new SessionlessPlay(name, null, e.Pid)); }
                catch (Exception ex) { AgentLogger.Debug("SessionlessPlayDetected (path): " + ex.Message); }
            }
            catch
            {
                // Access denied — skip.
            }
        }

        // Dead pids are dropped so a reused pid, or a relaunch, can signal again. Pids 0–4 were
        // added to alive before being skipped.
        _unbilledSignalled.RemoveWhere(pid => !alive.Contains(pid));
    }

    /// <summary>
    /// One process enumeration per scan; every Process handle is disposed in a
    /// finally, so a process that exits mid-walk cannot skip the cleanup of the
    /// ones already collected.
    /// </summary>
    private static ProcessEntry[] CaptureProcessSnapshot()
    {
        var buffer = new List<ProcessEntry>(256);
        var processes = Process.GetProcesses();
        try
        {
            foreach (var process in processes)
            {
                try
                {
                    buffer.Add(new ProcessEntry(process.Id, process.ProcessName.ToLowerInvariant() + ".exe"));
                }
                catch
                {
                    // Access denied — skip.
                }
            }
        }
        finally
        {
            // Every Process from the enumeration is disposed, including ones skipped for access
            // errors.
            foreach (var process in processes)
            {
                try { process.Dispose(); } catch { /* ignore */ }
            }
        }

        return buffer.ToArray();
    }

    /// <summary>
    /// True when <paramref name="exePath"/> is a game executable relative to the
    /// configured games directory. Shared with the lockdown via
    /// <see cref="GameKillSet.IsGamePath"/>.
    /// </summary>
    private static bool IsGamePath(string? exePath, string gamesDir)
    {
        return GameKillSet.IsGamePath(exePath, gamesDir);
    }

    /// <summary>
    /// The catalogue <c>gameId</c> for a running process, or null when the
    /// process is not a tracked library game.
    /// </summary>
    private string? ResolveGameId(string processName)
    {
        lock (_lock)
            return _nameToGameId.TryGetValue(processName, out var gameId) ? gameId : null;
    }

    /// <summary>
    /// True when an open (running) session exists for this game id.
    /// </summary>
    private bool AnyOpenForGame(string gameId)
    {
        lock (_lock)
        {
            foreach (var kv in _open)
            {
                // Matches by game id, so a multi-executable game counts as open through any of its
                // images.
                if (_nameToGameId.TryGetValue(kv.Value.Record.ProcessName, out var other) && other == gameId)
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Reconciles the station's resume list for the session and returns the game
    /// ids played within the last 12 h.
    /// </summary>
    public Task<IReadOnlyList<string>> ReconcileAndGetResumeGamesAsync(string sessionId)
        => Task.Run(() =>
        {
            _resume.ReconcileSession(sessionId);
            // Only games added within the last 12 hours are offered for resume.
            return _resume.GetResumeGameIds(sessionId, TimeSpan.FromHours(12));
        });

    /// <summary>
    /// Fired on transitions where any game is running (true) versus not (false).
    /// Feeds the lockdown's game-running guard; <see cref="RunningGames"/>
    /// supplies the pids. Raised off the scan thread.
    /// </summary>
    public event Action<bool>? GameActivityChanged;

    public void Start(int intervalSeconds)
    {
        CancellationToken ct;

        lock (_lock)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(GameTracker));

            // A second Start while running is ignored, including its interval.
            if (IsRunning)
                return;

            // Intervals below 5 s are raised to 5: Start(2) polls every 5 s.
            _intervalSeconds = Math.Max(5, intervalSeconds);
            _cts = new CancellationTokenSource();
            ct = _cts.Token;

            // The loop is launched under the lock, so two concurrent Start calls cannot both
            // create a loop.
            _ = Task.Run(() => LoopAsync(ct), ct);
        }

        // First catalog load.
        _ = RefreshTrackedFromLibraryAsync();
        AgentLogger.Info($"GameTracker started (interval={_intervalSeconds}s).");
    }

    /// <summary>
    /// Sets the current PC session context and customer, then refreshes the
    /// tracked library.
    /// </summary>
    /// <param name="pcSessionId">The PC session guid; null for a free-play station.</param>
    /// <param name="customerId">Customer to attribute sessions to; null on a free-play station.</param>
    public void SetContext(string? pcSessionId, string? customerId)
    {
        lock (_lock)
        {
            _pcSessionId = pcSessionId;
            _customerId = customerId;
        }

        _ = RefreshTrackedFromLibraryAsync();
        AgentLogger.Info("GameTracker context set: session=" + pcSessionId + " customer=" + (customerId ?? "anon"));
    }

    /// <summary>
    /// Re-adopts the billing session that was running before the agent restarted, so a game
    /// still running under it (pid; 0 when unknown) is attributed to that session. The customer
    /// stays as set; a scan is nudged so the running game is picked up at once.
    /// </summary>
    public void RestoreActiveSession(string sessionId, int pid)
    {
        lock (_lock) _pcSessionId = sessionId;
        _ = RefreshTrackedFromLibraryAsync();
        NudgeScan();
        AgentLogger.Info($"GameTracker session restored: session={sessionId}" + (pid > 0 ? $" game pid={pid}" : ""));
    }

    /// <summary>
    /// Clears the session context (session ended). Open sessions, if any, are
    /// force-ended and reported so they are not lost.
    /// </summary>
    public void ClearContext()
    {
        lock (_lock)
        {
            _pcSessionId = null;
            _customerId = null;
        }

        // Resume games belong to the session; end-of-session clears the list.
        _ = Task.Run(() => _resume.Clear());

        // Runs after the context is cleared; each closed record still carries the session and
        // customer captured when it opened.
        ForceEndOpen();
        // The guard is told no game is running even if a game process is still up; the next
        // attributed scan raises true again.
        if (_anyGameRunning)
        {
            _anyGameRunning = false;
            try { GameActivityChanged?.Invoke(false); } catch { /* handler must not break the loop */ }
        }
        AgentLogger.Info("GameTracker station context cleared.");
    }

    /// <summary>
    /// Sets the customer attributed to free-play (which grants no session key):
    /// a login sets it, a log-off clears it. Inert while a billing session is
    /// active — its own customer wins. Clearing also force-ends any open session,
    /// so a game left running at log-off cannot keep accruing to the ended customer.
    /// </summary>
    /// <param name="customerId">The signed-in customer's guid; null to clear.</param>
    public void SetLoggedInCustomer(string? customerId)
    {
        // An empty id is treated as null, i.e. a log-off.
        customerId = string.IsNullOrEmpty(customerId) ? null : customerId;

        bool clearing;
        lock (_lock)
        {
            _loginCustomerId = customerId;
            // Only when not in a billing session do we need the trailing force-
            // end: a null login customer then means "no one is attributed".
            clearing = customerId == null && _pcSessionId == null;
        }

        if (clearing)
        {
            ForceEndOpen();
            if (_anyGameRunning)
            {
                _anyGameRunning = false;
                try { GameActivityChanged?.Invoke(false); } catch { /* handler must not break the caller */ }
            }
        }
        else
            _ = RefreshTrackedFromLibraryAsync();

        AgentLogger.Info("GameTracker login customer: " + (customerId ?? "—"));
    }

    /// <summary>Ends all open sessions and reports/buffers them (context about to change).</summary>
    private void ForceEndOpen()
    {
        List<OpenSession> ended;
        lock (_lock)
        {
            ended = _open.Values.ToList();
            _open.Clear();
        }

        var now = DateTime.UtcNow;
        foreach (var s in ended)
        {
            // All force-ended sessions share one end time.
            s.Record.EndedAt = now;
            _ = ReportEndedAsync(s);
        }

        if (ended.Count > 0)
            AgentLogger.Info($"GameTracker: {ended.Count} open session(s) force-ended.");
    }

    /// <summary>
    /// Pulls the library from the backend and rebuilds the tracked process name set.
    /// Called at start and on demand after a catalog sync. Failures keep the previous set.
    /// </summary>
    public async Task RefreshTrackedFromLibraryAsync()
    {
        try
        {
            var library = await _api.GetLibraryAsync();
            // A null library keeps the previous tracked set and mapping.
            if (library is null)
                return;

            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var nameToGame = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in library)
            {
                if (item.Game is null)
                    continue;

                // A multi-executable game lists each of its images; without a
                // list, fall back to the primary executable.
                var processNames = item.Game.ProcessNames;
                if (processNames is { Length: > 0 })
                {
                    foreach (var executable in processNames)
                        Track(executable, item.GameId, names, nameToGame);
                }
                else
                {
                    Track(item.Game.LaunchExecutable, item.GameId, names, nameToGame);
                }
            }

            // Both sets are replaced, never mutated after publication, which is what lets Scan
            // keep the _trackedNames reference outside the lock.
            lock (_lock)
            {
                _trackedNames = names;
                _nameToGameId = nameToGame;
            }
            AgentLogger.Debug($"GameTracker tracked set refreshed: {names.Count} process name(s).");
        }
        catch (Exception ex)
        {
            AgentLogger.Warn("GameTracker library refresh failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Adds a library executable to the tracked set and maps it to its game id;
    /// the first game to claim a process name keeps it.
    /// </summary>
    private static void Track(string? executable, string? gameId, HashSet<string> names, Dictionary<string, string> nameToGame)
    {
        var name = Normalize(executable);
        if (name == null)
            return;

        names.Add(name);
        // The name is tracked even without a game id. On a duplicate name the first game id seen
        // wins, and later games do not overwrite it.
        if (!string.IsNullOrEmpty(gameId) && !nameToGame.ContainsKey(name))
            nameToGame[name] = gameId;
    }

    /// <summary>
    /// Normalizes an executable path or name to a lower-case <c>name.exe</c> process
    /// name, comparable with running processes. Null/empty input yields null.
    /// </summary>
    private static string? Normalize(string? executable)
    {
        if (string.IsNullOrWhiteSpace(executable))
            return null;

        // Examples: "C:\Games\X\Game.EXE" gives "game.exe", "launcher" gives "launcher.exe". A
        // path ending in a separator yields an empty file name and is rejected below.
        var name = Path.GetFileName(executable.Trim()).ToLowerInvariant();
        if (name.Length == 0)
            return null;

        if (!name.EndsWith(".exe", StringComparison.Ordinal))
            name += ".exe";

        return name;
    }

    /// <summary>
    /// Requests an immediate scan and shortens the idle period for a burst of
    /// seconds after process activity.
    /// </summary>
    public void NudgeScan(int burstSeconds = 45)
    {
        // The burst deadline is in TickCount64 milliseconds, which does not jump with wall-clock
        // changes. A nudge at tick 1,000,000 with the default 45 s keeps 1 s scans until tick
        // 1,045,000.
        Interlocked.Exchange(ref _fastScanUntilTicks, Environment.TickCount64 + burstSeconds * 1000L);

        // Cancelling the current delay makes the loop scan immediately. _delayCts is null between
        // delays, and the loop may dispose it concurrently, hence the ObjectDisposedException
        // catch.
        try { _delayCts?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Polling never truly stops: inside a nudged burst it scans at a 1s cadence;
    /// otherwise it waits the configured interval.
    /// </summary>
    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using (PerfScope.Begin("game-scan", 300))
                    Scan();
            }
            catch (Exception ex)
            {
                AgentLogger.Warn("GameTracker scan failed: " + ex.Message);
            }

            // NudgeScan cancels this delay so a fresh launch is picked up quickly.
            bool fastWindow = Environment.TickCount64 < Interlocked.Read(ref _fastScanUntilTicks);
            int delaySeconds = fastWindow ? 1 : _intervalSeconds;

            // Linked to the loop token, so a Dispose cancel also ends the wait; the check at the
            // catch tells a nudge (keep looping) from a stop (exit).
            var delayCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _delayCts = delayCts;
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(delaySeconds), delayCts.Token);
            }
            catch (OperationCanceledException)
            {
                if (ct.IsCancellationRequested)
                    break;
            }
            finally
            {
                // Cleared before Dispose so a NudgeScan arriving now finds null rather than a
                // disposed source.
                _delayCts = null;
                delayCts.Dispose();
            }
        }
    }

    /// <summary>
    /// One scan: find tracked processes, open sessions for new ones, close sessions
    /// for ones that went away, and report everything. Also drives the "game
    /// running" guard signal.
    /// </summary>
    private void Scan()
    {
        string? pcSessionId;
        string? customerId;
        HashSet<string> tracked;
        lock (_lock)
        {
            pcSessionId = _pcSessionId;
            // Session key (its own customer) wins; otherwise the signed-in
            // customer attributes play on a free-play station (no session key).
            customerId = _pcSessionId != null ? _customerId : _loginCustomerId;
            tracked = _trackedNames;
        }

        // One process table read per scan, published for the display path.
        var entries = CaptureProcessSnapshot();
        Volatile.Write(ref _lastProcessSnapshot, entries);

        // Without a billing session, look for games running from the games folder.
        if (pcSessionId == null)
        {
            try { ScanForUnbilledPlay(tracked, entries); }
            catch (Exception ex) { AgentLogger.Debug("unbilled-play sweep: " + ex.Message); }
        }

        // Nobody to attribute play to.
        if (pcSessionId == null && customerId == null)
            return;

        string gamesDir = string.Empty;
        try { gamesDir = GamesDirectoryProvider?.Invoke() ?? string.Empty; } catch { /* default */ }

        if (!string.Equals(gamesDir, _gamePathCacheRoot, StringComparison.OrdinalIgnoreCase))
        {
            lock (_lock)
            {
                _gamePathCacheRoot = gamesDir;
                _gamePathCache.Clear();
            }
        }

        var playing = new List<(string Name, int Pid)>();
        foreach (var e in entries)
        {
            if (e.Pid <= 4)
                continue;

            // Tracked names count as games without a path lookup; anything else needs a
            // games-folder verdict.
            bool isGame = tracked.Contains(e.Name);
            if (!isGame)
            {
                // Steady state hits the per-name verdict cache; a never-seen
                // image, or a games-root change, pays one lookup.
                bool cached;
                lock (_lock)
                    cached = _gamePathCache.TryGetValue(e.Name, out isGame);
                if (!cached)
                {
                    isGame = GameKillSet.IsGamePath(DockSystem.GetProcessImagePath(e.Pid), gamesDir);
                    lock (_lock)
                        _gamePathCache[e.Name] = isGame;
                }
            }
            if (isGame)
                playing.Add((e.Name, e.Pid));
        }

        // A pid seen for the first time is a game process that just started:
        // record it for launch timing, reset the launch progress, end any
        // fast-scan burst and bring its window forward. Pids that leave the set
        // are pruned so a relaunch reports again.
        foreach (var (name, pid) in playing)
        {
            // HashSet.Add returns false for a pid already seen, so the launch handling runs once
            // per process.
            if (_seenPlayingPids.Add(pid))
            {
                LaunchTiming.ProcessSeen(name);
                LaunchProgress.Clear();
                // Zero ends any nudge burst, so the loop returns to the configured interval after
                // this scan.
                Interlocked.Exchange(ref _fastScanUntilTicks, 0);

                // An untracked game is focused but never gets a session: sessions open only for
                // tracked names below.
                if (!tracked.Contains(name))
                {
                    AgentLogger.Info($"Game '{name}' (pid {pid}) is running from a game folder but is NOT in this " +
                        "station's library — focusing it anyway; add its process name in the dashboard so play is billed.");
                }
                BringGameToForeground(pid);
            }
        }
        // Pids missing from this scan are forgotten, so a relaunch (new pid) is focused again.
        _seenPlayingPids.RemoveWhere(pid => !playing.Any(x => x.Pid == pid));

        bool anyRunning = playing.Count > 0;
        if (anyRunning != _anyGameRunning)
        {
            _anyGameRunning = anyRunning;
            try { GameActivityChanged?.Invoke(anyRunning); }
            catch { /* a handler must not break the scan loop */ }
        }

        // With an empty tracked set no session is opened or closed in this scan.
        if (tracked.Count == 0)
            return;

        var running = new HashSet<(string Name, int Pid)>();
        foreach (var e in entries)
        {
            if (tracked.Contains(e.Name))
                running.Add((e.Name, e.Pid));
        }

        var newlyOpened = new List<OpenSession>();
        var newlyClosed = new List<OpenSession>();

        lock (_lock)
        {
            foreach (var (name, pid) in running)
            {
                // The key pairs the process name with its pid. Two copies of the same game get
                // separate sessions, and a recycled pid now running a different image gets a new
                // key instead of inheriting the old session.
                var key = $"{name}:{pid}";
                if (!_open.ContainsKey(key))
                {
                    // Attribution (PcSessionId, CustomerId) is copied into the record when the
                    // session opens. A later SetContext or login change never re-attributes a
                    // session that is already open. The fresh ClientSessionUuid pairs the start
                    // report with its close and with its buffered copy.
                    var session = new OpenSession
                    {
                        Pid = pid,
                        Record = new GameSessionRecord
                        {
                            ClientSessionUuid = Guid.NewGuid().ToString(),
                            ProcessName = name,
                            PcSessionId = pcSessionId,
                            CustomerId = customerId,
                            StartedAt = DateTime.UtcNow
                        }
                    };
                    _open[key] = session;
                    newlyOpened.Add(session);
                }
            }

            // Iterates a copy because removing entries from a Dictionary while enumerating it
            // throws.
            foreach (var item in _open.ToList())
            {
                var name = item.Value.Record.ProcessName;
                var pid = item.Value.Pid;
                if (!running.Contains((name, pid)))
                {
                    item.Value.Record.EndedAt = DateTime.UtcNow;
                    newlyClosed.Add(item.Value);
                    _open.Remove(item.Key);
                }
            }
        }

        // Starts go out in scan order before the closes, so a start always
        // precedes its close; ReportEndedAsync awaits the start's task.
        foreach (var session in newlyOpened)
            session.StartTask = ReportStartedAsync(session);

        // Fire-and-forget. Each close first awaits its own StartTask inside ReportEndedAsync, so a
        // close never overtakes its start. A session opened in this scan cannot also close in it,
        // because it is in the running set.
        foreach (var session in newlyClosed)
            _ = ReportEndedAsync(session);

        // Remember the games currently in play on this station so a reconnect
        // can offer Continue. Only while a billing session is active.
        if (pcSessionId != null)
        {
            foreach (var session in newlyOpened)
            {
                var gid = ResolveGameId(session.Record.ProcessName);
                if (gid != null)
                    _resume.AddGame(pcSessionId, gid);
            }
            foreach (var session in newlyClosed)
            {
                var gid = ResolveGameId(session.Record.ProcessName);
                // Same game also running in another open session? Keep it.
                if (gid != null && !AnyOpenForGame(gid))
                    _resume.RemoveGame(gid);
            }
        }

        if (newlyOpened.Count > 0 || newlyClosed.Count > 0)
            AgentLogger.Debug($"Game scan: {running.Count} tracked running ({playing.Count} playing), {newlyOpened.Count} new, {newlyClosed.Count} ended.");
    }

    /// <summary>
    /// Brings the first running game window to the foreground, e.g. when a game
    /// is already running so it is focused instead of launching a duplicate.
    /// </summary>
    public void FocusRunningGame()
    {
        try
        {
            var running = RunningGames();
            for (int i = 0; i < running.Length; i++)
            {
                var pid = running[i].Pid;
                try
                {
                    using var process = Process.GetProcessById(pid);
                    process.Refresh();
                    var handle = process.MainWindowHandle;
                    if (handle != IntPtr.Zero)
                    {
                        // Stops at the first running game that has a main window.
                        WinApiHelper.ForceForeground(handle);
                        return;
                    }
                }
                catch
                {
                    // Process exited or has no main window — try the next one.
                }
            }
        }
        catch
        {
            // Enumeration failed — nothing to focus.
        }
    }

    /// <summary>
    /// A freshly-seen game process is still initialising when the scan first
    /// names it — its window often doesn't exist for a few seconds. Watch it
    /// for up to 90 s and bring its visible window forward until it has held
    /// the foreground once; after that, if the player switches away, stop.
    /// </summary>
    private static void BringGameToForeground(int pid)
    {
        _ = Task.Run(async () =>
        {
            var started = DateTime.UtcNow;
            var deadline = started + TimeSpan.FromSeconds(90);
            IntPtr lastFocused = IntPtr.Zero;
            bool everForeground = false;
            // Over 90 s this polls about 135 times: 60 polls at 250 ms in the first 15 s, then 75
            // at 1 s.
            while (DateTime.UtcNow < deadline)
            {
                IntPtr handle;
                try
                {
                    using var process = Process.GetProcessById(pid);
                    process.Refresh();
                    handle = process.MainWindowHandle;
                }
                catch
                {
                    // GetProcessById throws once the pid no longer exists, which ends the watch.
                    break; // exited — nothing to focus
                }

                // Windows without a visible main window are skipped until one appears.
                if (handle != IntPtr.Zero && IsWindowVisible(handle))
                {
                    if (GetForegroundWindow() == handle)
                    {
                        everForeground = true;
                    }
                    else if (everForeground)
                    {
                        // It held the foreground already, so the player saw it
                        // and has since switched away. Stop rather than fight them.
                        AgentLogger.Debug($"Game (pid={pid}) yielded foreground — stop auto-focus (player switched away).");
                        return;
                    }
                    else
                    {
                        // Repeated every poll until the window is seen in the foreground once;
                        // only a new handle is logged.
                        WinApiHelper.ForceForeground(handle);
                        if (handle != lastFocused)
                        {
                            AgentLogger.Debug($"Auto-focused game window (pid={pid}, hwnd={handle}).");
                            lastFocused = handle;
                        }
                    }
                }

                // 250 ms resolution while the window may still be coming up,
                // the rest of the window sampled slowly.
                await Task.Delay(DateTime.UtcNow - started < TimeSpan.FromSeconds(15) ? 250 : 1000);
            }
        });
    }

    private async Task ReportStartedAsync(OpenSession s)
    {
        var r = s.Record;
        var outcome = await _api.ReportGameSessionStartedAsync(
            r.ClientSessionUuid, r.ProcessName, r.StartedAt.ToString("o"), r.PcSessionId, r.CustomerId);

        // Any outcome other than Ok or NoBillingSession leaves both flags false. The close then
        // skips the end report and the whole record goes to the buffer.
        s.StartAccepted = outcome == GameSessionStartOutcome.Ok;
        s.NoBillingSession = outcome == GameSessionStartOutcome.NoBillingSession;

        if (outcome == GameSessionStartOutcome.Ok)
            AgentLogger.Info($"Game started: {r.ProcessName} [customer={r.CustomerId ?? "anon"}]");
        else if (s.NoBillingSession)
        {
            AgentLogger.Warn($"Unbilled play: {r.ProcessName} [customer={r.CustomerId ?? "anon"}, pid={s.Pid}] — no billing session covers it; signalling lockdown.");

            try { SessionlessPlayDetected?.Invoke(new SessionlessPlay(r.ProcessName, r.CustomerId, s.Pid)); }
            catch (Exception ex) { AgentLogger.Debug("SessionlessPlayDetected handler: " + ex.Message); }
        }
    }

    private async Task ReportEndedAsync(OpenSession s)
    {
        var r = s.Record;

        // Let the start's result land first, so its flags are final before the
        // close is reported.
        try { if (s.StartTask != null) await s.StartTask; }
        catch { /* start failed — fall through to the buffer */ }

        // A start the server says has no billing session is play nobody is being
        // charged for — reporting the close (or buffering it for a later flush)
        // would only accrue orphan game sessions. Drop it; SessionlessPlayDetected
        // is the separate signal.
        if (s.NoBillingSession)
        {
            AgentLogger.Debug($"Game session dropped (unbilled): {r.ProcessName} [{r.DurationSeconds}s].");
            return;
        }

        // The end report is sent only when the server accepted the start. Otherwise the full
        // record (start and end) travels later in the batch flush.
        if (s.StartAccepted)
        {
            var ended = await _api.ReportGameSessionEndedAsync(
                r.ClientSessionUuid, r.EndedAt!.Value.ToString("o"), r.DurationSeconds);
            if (ended)
            {
                AgentLogger.Info($"Game ended: {r.ProcessName} [duration={r.DurationSeconds}s]");
                return;
            }
        }

        // Reached when the start was not accepted or the end report returned false. The record is
        // kept until a flush succeeds.
        _buffer.Enqueue(r);
        AgentLogger.Debug($"Game session buffered offline: {r.ProcessName} [{r.DurationSeconds}s]");
    }

    private async Task FlushBufferAsync()
    {
        // A 0→1 exchange lets only one flush run. An overlapping ConnectivityChanged call returns
        // at once rather than waiting, so the same peeked records are never sent twice in
        // parallel.
        if (Interlocked.Exchange(ref _flushBusy, 1) == 1)
            return;

        try
        {
            List<GameSessionRecord> batch;
            do
            {
                // Peek, not dequeue: records leave the buffer only after the server has answered.
                batch = _buffer.Peek(100);
                if (batch.Count == 0)
                    return;

                // A null result is the socket-not-ready case: leave the buffer
                // intact for the next attempt instead of dropping the batch.
                var result = await _api.ReportGameSessionBatchAsync(
                    batch.Select(r => (r.ClientSessionUuid, r.CustomerId, r.PcSessionId,
                        r.ProcessName,
                        r.StartedAt.ToString("o"),
                        r.EndedAt?.ToString("o"),
                        r.DurationSeconds)).ToArray());
                // A null result means nothing is removed; the whole buffer waits for the next
                // reconnect.
                if (result is null)
                {
                    AgentLogger.Debug("GameTracker buffer flush deferred — socket not ready.");
                    return;
                }

                // Only the uuids in this batch are removed, so records enqueued during the await
                // survive. Skipped records are removed too and are not retried. The loop goes on
                // while a full page came back: 250 buffered gives pages of 100, 100 and 50, then
                // stops.
                _buffer.Remove(batch.Select(r => r.ClientSessionUuid));
                if (result.Skipped > 0)
                    AgentLogger.Warn(
                        $"GameTracker batch: {result.Skipped}/{result.Received} buffered session(s) SKIPPED — " +
                        $"no billing session covered them (unbilled play). processed={result.Processed}.");
                AgentLogger.Info($"GameTracker flushed {batch.Count} buffered session(s) (processed={result.Processed}, skipped={result.Skipped}).");
            }
            while (batch.Count >= 100);
        }
        catch (Exception ex)
        {
            AgentLogger.Warn("GameTracker buffer flush failed: " + ex.Message);
        }
        finally
        {
            Interlocked.Exchange(ref _flushBusy, 0);
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // Set before cancelling so a later Start throws ObjectDisposedException. A second Dispose
        // returns early.
        _disposed = true;

        // Once _cts is null, IsRunning reports false.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;

        try
        {
            var ended = new List<GameSessionRecord>();
            lock (_lock)
            {
                // Open sessions are not reported on shutdown; each gets an end time and goes
                // straight to the buffer for the next reconnect flush, except unbilled play,
                // which is dropped as at any other close.
                foreach (var s in _open.Values.Where(s => !s.NoBillingSession))
                {
                    s.Record.EndedAt = DateTime.UtcNow;
                    ended.Add(s.Record);
                }
                _open.Clear();
            }

            foreach (var r in ended)
                _buffer.Enqueue(r);

            if (ended.Count > 0)
                AgentLogger.Info($"GameTracker: buffered {ended.Count} open session(s) on shutdown.");
        }
        catch (Exception ex)
        {
            AgentLogger.Warn("GameTracker dispose flush failed: " + ex.Message);
        }
    }

    /// <summary>
    /// An open session, keyed by process name and pid. Each carries the record
    /// reported at close time and its own in-flight start report.
    /// </summary>
    private sealed class OpenSession
    {
        public required GameSessionRecord Record { get; init; }
        public required int Pid { get; init; }

        /// <summary>The server accepted the start report with a billing session — safe to report the close.</summary>
        public bool StartAccepted { get; set; }

        /// <summary>The server said this start has no billing session — the close must be dropped, not reported or buffered.</summary>
        public bool NoBillingSession { get; set; }

        public Task? StartTask { get; set; }
    }
}
