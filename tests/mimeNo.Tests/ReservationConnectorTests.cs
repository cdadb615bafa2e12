/*
 * Runs the station's Socket.IO link against the BackendFixture backend, built from the same
 * config, auth and API chain the app uses. Each test gets a station key from the backend and
 * builds the chain with it. Connecting waits for the first reconcile before anything is emitted.
 * Commands are then sent as the operator, and the test polls the backend's list of received
 * command:ack messages to check what the station answered. The LocalAppData collection keeps these
 * tests from running in parallel with others that share that folder.
 */
using System.Net.Http.Json;
using System.Text.Json;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;
using mimeNo.Core.Services;
using Xunit;

namespace mimeNo.Tests;

/// <summary>
/// The station's Socket.IO link (ReservationConnector, joined as App joins it) against the backend
/// stand-in: operator commands and the backend's session pushes reach their events and are acked,
/// reservation events reach the store, and only a station the operator created gets connected.
/// </summary>
[Collection("LocalAppData")]
public class ReservationConnectorTests : IClassFixture<BackendFixture>
{
    /// <summary>
    /// Every wait for an event, ack or reconcile gives up after 15 seconds, so a lost message fails
    /// the test instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);
    private readonly BackendFixture _backend;

    public ReservationConnectorTests(BackendFixture backend) => _backend = backend;

    /// <summary>
    /// Groups each link of the chain so a test can reach the API, store or auth state behind the
    /// connector it drives.
    /// </summary>
    private sealed record Station(ConfigManager Config, AgentAuthService Auth, AgentApiClient Api,
                                  ReservationStore Store, ReservationConnector Connector);

    /// <summary>The same chain as App: ConfigManager → AgentAuthService → AgentApiClient → ReservationConnector.</summary>
    private Station Build(string agentKey)
    {
        var config = new ConfigManager();
        // Load runs before the overrides, so the server URL and agent key set next replace
        // whatever the loaded settings held.
        config.Load();
        config.Current.ServerUrl = _backend.BaseUrl;
        // SetAgentKey returns false for a key it will not accept, and the test stops there rather
        // than failing later at connect.
        Assert.True(config.SetAgentKey(agentKey));
        var auth = new AgentAuthService(config);
        var api = new AgentApiClient(config, auth);
        var store = new ReservationStore();
        return new Station(config, auth, api, store, new ReservationConnector(auth, api, config, store));
    }

    private async Task<Station> ConnectAsync()
    {
        // Each call asks the backend for a new station, so every test works on its own station id
        // and its own command history.
        var st = Build(await _backend.CreateStationAsync());
        // Every connect ends with a reconcile of the station snapshot.
        var reconciled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is attached before StartAsync, so the reconcile that ends the connect cannot
        // fire before anyone listens.
        st.Connector.Reconciled += (_, _) => reconciled.TrySetResult();
        await st.Connector.StartAsync();
        // Once this completes, the link is both connected and reconciled, so the caller's emits
        // cannot race the handshake.
        await reconciled.Task.WaitAsync(Wait);
        Assert.True(st.Connector.IsConnected);
        return st;
    }

    /// <summary>The station's command:ack for <paramref name="commandId"/>, the <paramref name="nth"/> one (1-based).</summary>
    private async Task<JsonElement> AckAsync(string commandId, int nth = 1)
    {
        var deadline = DateTime.UtcNow + Wait;
        while (true)
        {
            // Reads every command:ack the backend has recorded and keeps only the payloads for
            // this command id, oldest first.
            var acks = (await _backend.ReceivedAsync("command:ack")).EnumerateArray()
                .Select(r => r.GetProperty("payload"))
                .Where(p => p.GetProperty("commandId").GetString() == commandId).ToList();
            // nth is 1-based. For a replay, nth=2 skips the first ack and waits for the second.
            if (acks.Count >= nth) return acks[nth - 1];
            // Each 100 ms poll checks the deadline first, so a missing ack fails with a message
            // naming the command after 15 seconds.
            Assert.True(DateTime.UtcNow < deadline, $"no command:ack #{nth} for {commandId}");
            await Task.Delay(100);
        }
    }

    private static void AssertAck(JsonElement ack, string name, bool ok, string status)
    {
        Assert.Equal(name, ack.GetProperty("name").GetString());
        Assert.Equal(ok, ack.GetProperty("ok").GetBoolean());
        Assert.Equal(status, ack.GetProperty("status").GetString());
    }

    /// <summary>
    /// The backend assigns the command id when it emits, and AckAsync later matches acks on that
    /// id.
    /// </summary>
    private async Task<string> EmitCommandAsync(Station st, string name, object payload)
        => (await _backend.EmitAsync(name, payload, st.Auth.StationId)).GetProperty("commandId").GetString()!;

    [Fact]
    public async Task OperatorCommandsRaiseTheirEventsAndAreAcked()
    {
        var st = await ConnectAsync();
        // Disposes the connector when the test ends, including when an assertion fails.
        await using var link = st.Connector;
        var locks = 0;
        var locked = new TaskCompletionSource<LockPayload>(TaskCreationOptions.RunContinuationsAsynchronously);
        var unlocked = new TaskCompletionSource<UnlockPayload>(TaskCreationOptions.RunContinuationsAsynchronously);
        var message = new TaskCompletionSource<MessagePayload>(TaskCreationOptions.RunContinuationsAsynchronously);
        var shutdown = new TaskCompletionSource<PowerCommandPayload>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The counter is bumped with Interlocked because the handler may run on another thread. It
        // proves at the replay check that the lock handler ran once.
        st.Connector.Locked += p => { Interlocked.Increment(ref locks); locked.TrySetResult(p); return Task.CompletedTask; };
        st.Connector.Unlocked += p => { unlocked.TrySetResult(p); return Task.CompletedTask; };
        st.Connector.MessageReceived += p => message.TrySetResult(p);
        st.Connector.ShutdownRequested += p => { shutdown.TrySetResult(p); return Task.CompletedTask; };
        var restartFails = true;
        // The flag lets the same handler fail first and succeed on the retry. The exception
        // message comes back as the ack's error field.
        st.Connector.RestartRequested += _ => restartFails ? throw new InvalidOperationException("power_busy") : Task.CompletedTask;

        var lockId = await EmitCommandAsync(st, "lock", new { reason = "maintenance" });
        Assert.Equal("maintenance", (await locked.Task.WaitAsync(Wait)).Reason);
        // Lock acks with status "completed", while message, shutdown and restart below ack
        // "accepted".
        AssertAck(await AckAsync(lockId), "lock", true, "completed");

        // The operator opens a walk-in session: the backend pushes unlock with it and a customer token.
        await _backend.TopUpAsync("ali", 5000);
        var opened = await _backend.OpenSessionAsync("ali", st.Auth.StationId!);
        // The unlock arrives with no emit from the test: opening the session makes the backend
        // push it, with its own command id in the returned object.
        var u = await unlocked.Task.WaitAsync(Wait);
        Assert.Equal((opened.GetProperty("sessionId").GetString(), "PER_MINUTE", opened.GetProperty("customer").GetProperty("id").GetString()),
                     (u.SessionId, u.BillingType, u.Customer?.Id));
        Assert.False(string.IsNullOrEmpty(u.CustomerToken));
        AssertAck(await AckAsync(opened.GetProperty("commandId").GetString()!), "unlock", true, "completed");

        var messageId = await EmitCommandAsync(st, "message", new { type = "INFO", title = "Kassa", body = "Salom!" });
        var m = await message.Task.WaitAsync(Wait);
        Assert.Equal(("Kassa", "Salom!"), (m.Title, m.Body));
        AssertAck(await AckAsync(messageId), "message", true, "accepted");

        var shutdownId = await EmitCommandAsync(st, "shutdown", new { delaySeconds = 30 });
        Assert.Equal(30, (await shutdown.Task.WaitAsync(Wait)).DelaySeconds);
        AssertAck(await AckAsync(shutdownId), "shutdown", true, "accepted");

        // A replay of the same command id is acked again but does not run the handler twice.
        await _backend.EmitAsync("lock", new { commandId = lockId, reason = "maintenance" }, st.Auth.StationId);
        // Two acks for one id with the counter still at 1 show that the replay is answered without
        // running the handler again.
        AssertAck(await AckAsync(lockId, 2), "lock", true, "completed");
        Assert.Equal(1, locks);

        // A failing handler acks ok=false with its error; a retry of that id runs again.
        var restartId = await EmitCommandAsync(st, "restart", new { delaySeconds = 5 });
        var failed = await AckAsync(restartId);
        AssertAck(failed, "restart", false, "failed");
        Assert.Equal("power_busy", failed.GetProperty("error").GetString());
        restartFails = false;
        // Re-emits under the failed id. The second ack being ok shows that a failed command id is
        // not treated as already done.
        await _backend.EmitAsync("restart", new { commandId = restartId }, st.Auth.StationId);
        AssertAck(await AckAsync(restartId, 2), "restart", true, "accepted");

        // The station ends the session: the backend pushes lock with reason "ended".
        var ended = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The Locked event now has two handlers, and the earlier counting handler also sees this
        // push. This one only reacts to reason "ended".
        st.Connector.Locked += p => { if (p.Reason == "ended") ended.TrySetResult(); return Task.CompletedTask; };
        // The end goes over HTTP through the API client, and the lock push comes back over the
        // socket.
        Assert.True(await st.Api.EndCurrentSessionAsync("customer_logout"));
        await ended.Task.WaitAsync(Wait);
    }

    [Fact]
    public async Task ReservationEventsReachTheStoreAndTheApp()
    {
        var st = await ConnectAsync();
        await using var link = st.Connector;
        var reconciled = new List<ReservationCommand?>();
        // Attached after ConnectAsync, so the connect's own reconcile is not in the list and only
        // the explicit reconcile below is counted.
        st.Connector.Reconciled += (_, rsv) => reconciled.Add(rsv);

        // The operator books this station; a reconcile reads the booking from the station snapshot.
        using var resp = await _backend.Http.PostAsJsonAsync("/stub/reservations",
            new { customer = "ali", durationMin = 90, stationId = st.Auth.StationId });
        resp.EnsureSuccessStatusCode();
        var booking = await resp.Content.ReadFromJsonAsync<JsonElement>();
        var bookingId = booking.GetProperty("bookingId").GetString()!;
        // The single entry is read right after this await, so the test relies on Reconciled having
        // fired by the time ReconcileNowAsync completes.
        await st.Connector.ReconcileNowAsync();
        var rsv = Assert.Single(reconciled);
        Assert.NotNull(rsv);
        // The duration is the 90 minutes sent in the booking request. The customer name comes from
        // the backend's customer record.
        Assert.Equal((bookingId, 90, "Ali Valiyev"), (rsv.BookingId, rsv.DurationMin, rsv.Customer?.Name));

        // reservation:show is kept on disk (LocalAppData) before the app hears of it.
        var shown = new TaskCompletionSource<ReservationCommand>(TaskCreationOptions.RunContinuationsAsynchronously);
        st.Connector.ReservationShow += p => shown.TrySetResult(p);
        // Sends the booking object the backend returned as the reservation:show payload.
        await _backend.EmitAsync("reservation:show", booking, st.Auth.StationId);
        var show = await shown.Task.WaitAsync(Wait);
        Assert.Equal((bookingId, "+998901112233"), (show.BookingId, show.Customer?.Phone));
        // A fresh ReservationStore has no shared memory with the connector's store, so finding the
        // booking shows it was written to disk.
        var kept = await new ReservationStore().LoadAsync(bookingId);
        Assert.Equal("Ali Valiyev", kept?.CustomerName);

        // reservation:cancel for that booking clears it.
        var cancelled = new TaskCompletionSource<ReservationCancel>(TaskCreationOptions.RunContinuationsAsynchronously);
        st.Connector.ReservationCancelled += p => cancelled.TrySetResult(p);
        await _backend.EmitAsync("reservation:cancel", new { bookingId, reason = "no_show" }, st.Auth.StationId);
        Assert.Equal("no_show", (await cancelled.Task.WaitAsync(Wait)).Reason);
        // Checks the connector's own store: after the cancel event, that booking id is no longer
        // found.
        Assert.Null(await st.Store.LoadAsync(bookingId));
    }

    [Fact]
    public async Task GameManifestsArriveAsTheAckOfTheirRequest()
    {
        var st = await ConnectAsync();
        await using var link = st.Connector;
        var dir = Directory.CreateTempSubdirectory("mimeNo-game-");
        try
        {
            // "hello" is five bytes, which is the "5" expected as the file's SizeBytes in the
            // manifest.
            File.WriteAllText(Path.Combine(dir.FullName, "game.exe"), "hello");
            Assert.True(await st.Api.ReportContentSourceReadyAsync(@"\\PC-01\games"));
            // Publishes the folder under the name "cs2", which is joined onto the reported SMB
            // root to give the manifest's source path.
            var (ok, error) = await new GameFleetService(st.Api, st.Config).PublishGameAsync("g-cs2", dir.FullName, "cs2");
            Assert.True(ok, error);

            // The manifests come back through the socket link, not a separate HTTP call, and
            // exactly one is expected for this fresh station.
            var manifest = Assert.Single(await st.Connector.GetGameManifestsAsync());
            Assert.Equal(("g-cs2", @"\\PC-01\games\cs2"), (manifest.GameId, manifest.SourceSmbPath));
            var file = Assert.Single(manifest.Files!);
            Assert.Equal(("game.exe", "5"), (file.RelativePath, file.SizeBytes));
        }
        finally { dir.Delete(true); }
    }

    [Fact]
    public async Task UnknownAgentKeyIsNotConnected()
    {
        // A well-formed key that the operator never made: the backend refuses it at agent/auth and
        // the connector reports that refusal as a failed attempt, without connecting.
        var st = Build(Guid.NewGuid().ToString());
        // No ConnectAsync here, since it asserts IsConnected. The connector is started directly
        // further down.
        await using var link = st.Connector;
        var changes = new List<bool>();
        // Records every connectivity change, so an empty list at the end shows the link never
        // reported being up.
        st.Connector.ConnectivityChanged += changes.Add;
        var refused = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnLog(string line)
        {
            if (line.Contains("ReservationConnector connect failed") && line.Contains("Agent key yaroqsiz"))
                refused.TrySetResult(line);
        }
        // AgentLogger.LogEntry is static, so the handler is removed in the finally block and
        // cannot outlive this test.
        AgentLogger.LogEntry += OnLog;
        try
        {
            await st.Connector.StartAsync();
            // The refusal is logged at warning level, and StartAsync returns without throwing.
            Assert.StartsWith("[WRN]", await refused.Task.WaitAsync(Wait));
        }
        finally { AgentLogger.LogEntry -= OnLog; }

        Assert.False(st.Connector.IsConnected);
        Assert.Empty(changes);
        // No token is kept after the refused key.
        Assert.Null(st.Auth.CurrentToken);
    }
}
