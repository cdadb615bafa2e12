using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using mimeNo.Core.Models;
using mimeNo.Core.Services;
using Xunit;

namespace mimeNo.Tests;

/// <summary>
/// Game sessions as GameTracker sees and reports them, against the backend stand-in. The tracker
/// scans the real process table, so a library game is played by a copy of a harmless executable
/// under the game's process name (cs2, dota2). The offline buffer is the program's one
/// GameSessionBuffer (App.GameSessionBuffer): it keeps a fixed LiteDB file under LocalAppData,
/// and a second instance on that file in the same process would not see the first one's rows.
/// </summary>
[Collection("LocalAppData")]
public class GameSessionTests : IClassFixture<BackendFixture>
{
    private const string Ali = "6f1c2a4e-0b1d-4c55-9d7e-2d0f5c1a7b01";
    private const string Dilnoza = "0c7d9b2f-5e3a-4f0e-8a61-93b4e2c6d802";
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
    private readonly BackendFixture _backend;

    public GameSessionTests(BackendFixture backend) => _backend = backend;

    private sealed record Station(ConfigManager Config, AgentApiClient Api, ReservationConnector Connector, GameTracker Tracker);

    /// <summary>A station the operator created, joined as App joins it, with its game tracker.</summary>
    private async Task<Station> StationAsync()
    {
        var config = new ConfigManager();
        config.Load();
        config.Current.ServerUrl = _backend.BaseUrl;
        Assert.True(config.SetAgentKey(await _backend.CreateStationAsync()));
        var auth = new AgentAuthService(config);
        var api = new AgentApiClient(config, auth);
        var connector = new ReservationConnector(auth, api, config, new ReservationStore());
        return new Station(config, api, connector, new GameTracker(connector, api, App.GameSessionBuffer));
    }

    /// <summary>Opens a billing session for the customer (operator top-up first) and returns its id.</summary>
    private async Task<string> BillingSessionAsync(Station st, string customer, string login)
    {
        await _backend.TopUpAsync(login, 20000);
        Assert.Equal(SessionStartOutcome.Started, (await st.Api.RequestSessionStartAsync(customer)).Outcome);
        return (await st.Api.GetCurrentBillingAsync())!.SessionId!;
    }

    [Fact]
    public async Task GameStartAndEndAreReportedUnderTheBillingSession()
    {
        var st = await StationAsync();
        using var tracker = st.Tracker;
        tracker.SetContext(await BillingSessionAsync(st, Ali, "ali"), Ali);
        await tracker.RefreshTrackedFromLibraryAsync();
        var buffered = App.GameSessionBuffer.Count;
        tracker.Start(5);

        using (FakeGame.Start("cs2"))
        {
            await Until(async () => (await TopGameAsync(st, "g-cs2"))?.PlayCount == 1);
            await Task.Delay(1500);
        }
        tracker.NudgeScan();

        // The end names the same clientSessionUuid and carries the measured duration.
        await Until(async () => (await TopGameAsync(st, "g-cs2"))?.TotalSeconds >= 1);
        Assert.Equal(buffered, App.GameSessionBuffer.Count);
    }

    [Fact]
    public async Task PlayWithoutABillingSessionIsRefusedAndSignalled()
    {
        var st = await StationAsync();
        using var tracker = st.Tracker;
        var unbilled = new TaskCompletionSource<SessionlessPlay>(TaskCreationOptions.RunContinuationsAsynchronously);
        tracker.SessionlessPlayDetected += p => unbilled.TrySetResult(p);
        var (playing, idle) = (new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously),
                               new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));
        tracker.GameActivityChanged += on => (on ? playing : idle).TrySetResult();
        tracker.SetLoggedInCustomer(Ali);
        await tracker.RefreshTrackedFromLibraryAsync();
        tracker.Start(5);
        tracker.NudgeScan();

        using var game = FakeGame.Start("cs2");
        var play = await unbilled.Task.WaitAsync(Wait);
        Assert.Equal(new SessionlessPlay("cs2.exe", Ali, game.Id), play);
        // Logging off with the game still running clears the "game running" state.
        await playing.Task.WaitAsync(Wait);
        tracker.SetLoggedInCustomer(null);
        await idle.Task.WaitAsync(Wait);
        // Nobody is billed for it, so shutting down with the game still running buffers nothing for it.
        tracker.Dispose();
        Assert.DoesNotContain(App.GameSessionBuffer.Peek(100), r => r.ProcessName == "cs2.exe" && r.PcSessionId == null);
        Assert.Equal(GameSessionStartOutcome.NoBillingSession, await st.Api.ReportGameSessionStartedAsync(
            Guid.NewGuid().ToString(), "cs2.exe", DateTime.UtcNow.ToString("o"), null, Ali));
    }

    [Fact]
    public async Task SessionPlayedWhileTheBackendIsDownIsBufferedThenFlushedOnReconnect()
    {
        var st = await StationAsync();
        using var tracker = st.Tracker;
        await using var connector = st.Connector;
        var session = await BillingSessionAsync(st, Dilnoza, "dilnoza");
        tracker.SetContext(session, Dilnoza);
        await tracker.RefreshTrackedFromLibraryAsync();

        st.Config.Current.ServerUrl = DeadUrl();
        var playing = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        tracker.GameActivityChanged += on => { if (on) playing.TrySetResult(); };
        tracker.Start(5);
        tracker.NudgeScan();
        using (FakeGame.Start("dota2"))
            await playing.Task.WaitAsync(Wait);
        tracker.NudgeScan();

        await Until(() => Task.FromResult(App.GameSessionBuffer.Peek(100).Any(r => r.ProcessName == "dota2.exe")));
        var record = Assert.Single(App.GameSessionBuffer.Peek(100), r => r.ProcessName == "dota2.exe");
        Assert.Equal((session, Dilnoza), (record.PcSessionId, record.CustomerId));
        Assert.NotNull(record.EndedAt);

        // Back online: the socket connects and the tracker flushes the buffer, which empties it.
        st.Config.Current.ServerUrl = _backend.BaseUrl;
        await connector.StartAsync();
        await Until(() => Task.FromResult(App.GameSessionBuffer.Count == 0));
        Assert.Equal(1, (await TopGameAsync(st, "g-dota2"))?.PlayCount);
    }

    private static async Task<TopGameDto?> TopGameAsync(Station st, string gameId)
        => (await st.Api.GetTopGamesAsync(10))?.FirstOrDefault(g => g.GameId == gameId);

    private static async Task Until(Func<Task<bool>> condition)
    {
        var deadline = DateTime.UtcNow + Wait;
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "condition not met in time");
            await Task.Delay(200);
        }
    }

    /// <summary>http:// address of a port nothing listens on.</summary>
    private static string DeadUrl()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return "http://127.0.0.1:" + port;
    }

    /// <summary>A running process with a library game's process name.</summary>
    private sealed class FakeGame : IDisposable
    {
        private readonly Process _process;
        private readonly string _dir;
        private FakeGame(Process process, string dir) => (_process, _dir) = (process, dir);
        public int Id => _process.Id;

        public static FakeGame Start(string name)
        {
            var dir = Directory.CreateTempSubdirectory("mimeNo-game-").FullName;
            var windows = OperatingSystem.IsWindows();
            var exe = Path.Combine(dir, windows ? name + ".exe" : name);
            File.Copy(windows ? Path.Combine(Environment.SystemDirectory, "PING.EXE") : "/bin/sleep", exe);
            return new FakeGame(Process.Start(exe, windows ? "-n 120 127.0.0.1" : "120"), dir);
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
            _process.Dispose();
            Directory.Delete(_dir, true);
        }
    }
}
