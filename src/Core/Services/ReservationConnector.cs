using System.Net.Http.Json;
using mimeNo.Core.Helpers;
using System.Text.Json;
using SocketIOClient;
using SocketIOClient.Common.Messages;
using mimeNo.Core.Models;

namespace mimeNo.Core.Services;

/// <summary>
/// Maintains a live Socket.IO connection to the backend. Listens for reservation
/// events emitted by the cashier (reservation:show / update / cancel) and exposes
/// events so the app layer can react.
///
/// Backend events emitted on namespace "/":
///   reservation:show   → new booking targeted at this station
///   reservation:update → end-time / group-size change
///   reservation:cancel → booking cancelled
///   maintenance        → POS toggled maintenance flag
///   session:warning    → time warning (5/2/1 min)
///
/// Authentication uses the agent token from AgentAuthService.
/// Disconnect/reconnect is handled with exponential backoff (2, 4, 8, 16, max 30s ±25% jitter).
/// </summary>
public sealed class ReservationConnector : IAsyncDisposable
{
    private readonly AgentAuthService      _auth;
    private readonly AgentApiClient        _api;
    private readonly ConfigManager         _config;
    private readonly ReservationStore      _store;
    /// <summary>
    /// Used only from BackoffDelay, which only the single run loop calls, so Random is never shared
    /// across threads.
    /// </summary>
    private readonly Random                _rng = new();
    private readonly CommandExecution      _commands = new();

    // Back-compat: some server revisions emit command events WITHOUT a
    // CommandEnvelope (just the payload object as arg 0). The id is then
    // recovered from the paired "command:{name}" event, which carries the
    // envelope, so the ack and the replay guard keep working.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string>
        _compatCommandId = new();

    /// <summary>
    /// Replaced on every connect attempt and read without a lock from socket callbacks, so readers
    /// copy it to a local before use.
    /// </summary>
    private SocketIO?                _socket;
    private CancellationTokenSource? _cts;
    private bool                     _disposed;

    // Keep-alive: the desktop client holds an idle socket for hours, and some
    // proxies / NATs silently drop idle connections without a clean close —
    // leaving the socket looking "connected" while everything emitted on it
    // goes nowhere. A periodic heartbeat emit keeps the transport warm and, if
    // the emit FAILS, force-reconnects immediately instead of waiting for a
    // close event that never comes.
    private static readonly TimeSpan SocketKeepAliveInterval = TimeSpan.FromSeconds(60);

    // Only reset the reconnect backoff once a connection has been stable this
    // long — resetting on every bare TCP connect made the wait collapse
    // whenever the server accepted the socket but immediately dropped it.
    private static readonly TimeSpan MinStableConnection = TimeSpan.FromSeconds(30);

    public event Action<ReservationCommand>?       ReservationShow;
    public event Action<ReservationUpdate>?        ReservationUpdated;
    public event Action<ReservationCancel>?        ReservationCancelled;
    public event Func<UnlockPayload, Task>?         Unlocked;
    public event Func<LockPayload, Task>?           Locked;
    public event Action<MaintenancePayload>?       MaintenanceChanged;
    public event Action<SessionWarningPayload>?    SessionWarning;
    public event Func<PowerCommandPayload, Task>?  RestartRequested;
    public event Func<PowerCommandPayload, Task>?  ShutdownRequested;
    public event Action<MessagePayload>?            MessageReceived;
    public event Action<MessagePayload>?            LowBalanceWarning;
    public event Action<BalanceUpdatedPayload>?    BalanceUpdated;
    public event Action<OrderStatusPayload>?       OrderStatusChanged;
    public event Action?                            RefreshRequested;
    public event Action?                            CollectLogsRequested;
    /// <summary>Remote performance-diagnostics control (interval seconds, top N).</summary>
    public event Action<int?, int?>?               DiagnosticsStartRequested;
    public event Action?                            DiagnosticsStopRequested;
    public event Func<StationRuntimeSettingsPayload, Task>?   RuntimeSettingsUpdated;
    /// <summary>Socket connectivity changed — drives the NO SIGNAL offline UI.</summary>
    public event Action<bool>?                     ConnectivityChanged;
    /// <summary>
    /// Launch — POS tapped LAUNCH. The app layer drives the launch flow.
    /// </summary>
    public event Action<LaunchGamePayload>?        LaunchGameRequested;

    // Library + install operations, all initiated by the web-panel
    // or POS through the backend.
    public event Action<SyncGamePayload>?          SyncGameRequested;
    public event Action<CancelGameSyncPayload>?    CancelGameSyncRequested;
    public event Action<UpdateGameManifestsPayload>? UpdateGameManifestsRequested;

    /// <summary>
    /// Admin selected "Use this station as content source" for its zone via the
    /// web-panel/POS. This station becomes the zone master.
    /// </summary>
    public event Action?                           BecomeContentSourceRequested;

    /// <summary>
    /// Server asks this station to broadcast a wake packet on its LAN for another
    /// station. Handler must NEVER throw: return the result, which is reported back
    /// to the server.
    /// </summary>
    public event Func<WakeStationPayload, WakeSendResult>? WakeStationRequested;

    /// <summary>
    /// Backend announced a newer agent build.
    /// </summary>
    public event Action<UpdateAvailablePayload>? UpdateAvailableRequested;

    /// <summary>
    /// Admin changed the club kiosk-restrictions in the web console. Fires with
    /// no payload — the receiver re-fetches the restrictions. Fire-and-forget,
    /// there is no acknowledgement. Never throws.
    /// </summary>
    public event Action? RestrictionsUpdated;

    /// <summary>
    /// Admin changed the club's game-cleanup policy in the web console. Fires
    /// with no payload — the receiver re-fetches the cleanup policy.
    /// Fire-and-forget like RestrictionsUpdated; never throws.
    /// </summary>
    public event Action? CleanupPolicyUpdated;

    /// <summary>
    /// Admin changed the club's Overlay v3 config in the web console. Fires with
    /// no payload — the receiver re-fetches the overlay config. Fire-and-forget
    /// like RestrictionsUpdated; never throws.
    /// </summary>
    public event Action? OverlayConfigUpdated;

    /// <summary>
    /// A reconcile (connect, reconnect or an explicit request) FINISHED with a
    /// station snapshot, plus the backend's booking view (null when the
    /// backend reports no reservation).
    /// Startup ordering: subscribe this BEFORE calling StartAsync (connected
    /// fires asynchronously, so handlers wired after Start miss the first
    /// reconcile).
    /// </summary>
    public event Action<AgentStationDto?, ReservationCommand?>? Reconciled;

    public ReservationConnector(
        AgentAuthService auth,
        AgentApiClient   api,
        ConfigManager    config,
        ReservationStore store)
    {
        _auth   = auth;
        _api    = api;
        _config = config;
        _store  = store;
    }

    public bool IsConnected => _socket?.Connected == true;

    /// <summary>
    /// Emits on the existing socket; returns false when not connected or the emit failed.
    /// </summary>
    public async Task<bool> TryEmitAsync(string eventName, object payload)
    {
        // The field is copied once because the run loop and the keep-alive can replace or null
        // _socket while this emit is in flight.
        var socket = _socket;
        if (socket is not { Connected: true }) return false;
        try
        {
            // The payload is wrapped in an array so it travels as the single argument 0, which is
            // where the receiving side's GetValue(0) reads it.
            await socket.EmitAsync(eventName, new object[] { payload });
            return true;
        }
        catch (Exception ex)
        {
            AgentLogger.Warn($"Socket emit '{eventName}' failed: {ex.Message}");
            return false;
        }
    }

    // ─── Reservation-control commands ────────────────────────────────
    // Every command event funnels through RegisterCommand below, which runs the
    // handler once per backend commandId (a reconnect replay re-emits the
    // SAME commandId) and acks the outcome. Forms without the envelope recover
    // the id from the paired "command:{name}" event.

    private void RegisterCommand<T>(
        SocketIOClient.SocketIO socket,
        string name,
        Func<T, Task> execute,
        bool required = false,
        string status = "completed") where T : class, new()
    {
        // Only the latest id per command name is kept. A second paired event before its command
        // event overwrites the first.
        socket.On($"command:{name}", (response) =>
        {
            // Paired event: remember the id for the command event of the same name.
            try
            {
                var env = response.GetValue<CommandEnvelope>(0);
                if (env is not null && !string.IsNullOrEmpty(env.CommandId))
                    _compatCommandId[name] = env.CommandId;
            }
            catch { /* never ack from the paired event */ }
            return Task.CompletedTask;
        });
        socket.On(name, async (response) =>
        {
            string? commandId = null;
            try { commandId = response.GetValue<CommandEnvelope>(0)?.CommandId; }
            catch { /* legacy emit, no envelope — see _compatCommandId above */ }
            // TryRemove consumes the recovered id, so one paired event supplies the id for at most
            // one legacy command event.
            if (string.IsNullOrEmpty(commandId) && _compatCommandId.TryRemove(name, out var recovered))
                commandId = recovered;
            AgentLogger.Info($"Remote command '{name}' received (id={commandId ?? "none"}).");
            var result = await _commands.RunAsync(commandId, name, async () =>
            {
                // A missing payload is not defaulted for commands flagged required;
                // for optional commands an undecodable payload falls back to the default.
                T? payload = default;
                // For required commands a decode exception is not caught here and propagates into
                // RunAsync, just like the null check below.
                try { payload = response.GetValue<T>(0); }
                catch when (!required) { /* optional command, legacy emit — default */ }
                if (payload is null && required) throw new InvalidOperationException("invalid_command_payload");
                await execute(payload ?? new T());
            }, status);
            if (!result.Success)
                AgentLogger.Warn($"{name} failed: {result.Error}");
            // The ack goes out whether the command succeeded or failed, with commandId null when
            // none was found. If the socket is down at this moment the ack is dropped and not
            // retried.
            await TryEmitAsync("command:ack", new
            {
                commandId, name, ok = result.Success, status = result.Status, error = result.Error,
            });
        });
    }

    private void WireControlCommands(SocketIOClient.SocketIO socket)
    {
        RegisterCommand<UnlockPayload>(socket, "unlock",
            p => CommandExecution.InvokeAsync(Unlocked, p),
            required: true);
        RegisterCommand<LockPayload>(socket, "lock", p => CommandExecution.InvokeAsync(Locked, p));
        RegisterCommand<PowerCommandPayload>(socket, "restart",
            p => CommandExecution.InvokeAsync(RestartRequested, p), status: "accepted");
        RegisterCommand<PowerCommandPayload>(socket, "shutdown",
            p => CommandExecution.InvokeAsync(ShutdownRequested, p), status: "accepted");
        RegisterCommand<MessagePayload>(socket, "message", p =>
        {
            // The prefix match ignores case, so "low_balance_10" counts as a low-balance warning.
            // A null Type goes to MessageReceived.
            if (p.Type?.StartsWith("LOW_BALANCE", StringComparison.OrdinalIgnoreCase) == true)
                LowBalanceWarning?.Invoke(p);
            else
                MessageReceived?.Invoke(p);
            return Task.CompletedTask;
        }, required: true, status: "accepted");
        RegisterCommand<BalanceUpdatedPayload>(socket, "balance:updated", p =>
        {
            BalanceUpdated?.Invoke(p);
            return Task.CompletedTask;
        }, required: true, status: "accepted");
        // CommandEnvelope serves as the payload type only so the id can be decoded. The handler
        // ignores it.
        RegisterCommand<CommandEnvelope>(socket, "refresh", _ =>
        {
            RefreshRequested?.Invoke();
            return Task.CompletedTask;
        }, status: "accepted");
        RegisterCommand<CommandEnvelope>(socket, "collect-logs", _ =>
        {
            CollectLogsRequested?.Invoke();
            return Task.CompletedTask;
        }, status: "accepted");
        // Diagnostics control from the POS / website. Fails the command when no
        // handler is wired.
        RegisterCommand<DiagnosticsStartPayload>(socket, "diagnostics:start",
            p =>
            {
                // Throwing inside the command body makes the command fail, so the server's ack
                // shows the error string instead of a silent no-op.
                if (DiagnosticsStartRequested is null) throw new InvalidOperationException("command_handler_unavailable");
                DiagnosticsStartRequested.Invoke(p.IntervalSec, p.TopN);
                return Task.CompletedTask;
            });
        RegisterCommand<CommandEnvelope>(socket, "diagnostics:stop", _ =>
        {
            if (DiagnosticsStopRequested is null) throw new InvalidOperationException("command_handler_unavailable");
            DiagnosticsStopRequested.Invoke();
            return Task.CompletedTask;
        });
        RegisterCommand<StationRuntimeSettingsPayload>(socket,
            "runtime-settings-updated",
            p =>
            {
                return CommandExecution.InvokeAsync(RuntimeSettingsUpdated, p);
            },
            required: true);
    }

    /// <summary>
    /// Asks the server for the game manifest list, delivered as the ack payload.
    /// 10 s timeout so a missing backend handler doesn't hang the caller.
    /// </summary>
    public async Task<ManifestDto[]> GetGameManifestsAsync()
    {
        var socket = _socket;
        if (socket is not { Connected: true }) return Array.Empty<ManifestDto>();
        // Continuations run asynchronously so the caller awaiting the manifests doesn't resume
        // inline inside the socket's ack callback.
        var tcs = new TaskCompletionSource<ManifestDto[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            // Every path in the ack callback completes the task with TrySetResult. A late ack that
            // arrives after the 10 s timeout is therefore ignored rather than throwing.
            await socket.EmitAsync("GetGameManifests", (IDataMessage response) =>
            {
                try
                {
                    var ack = response.GetValue<mimeNo.Core.Models.GetManifestsAck>(0);
                    if (ack is { Ok: true, Manifests: not null })
                        tcs.TrySetResult(ack.Manifests);
                    else
                    {
                        AgentLogger.Warn($"GetGameManifests ack not ok: {ack?.Error ?? "(no manifests)"}");
                        tcs.TrySetResult(Array.Empty<ManifestDto>());
                    }
                }
                catch (Exception ex)
                {
                    AgentLogger.Warn($"GetGameManifests ack parse failed: {ex.Message}");
                    tcs.TrySetResult(Array.Empty<ManifestDto>());
                }
                return Task.CompletedTask;
            });
        }
        catch (Exception ex)
        {
            AgentLogger.Warn($"GetGameManifests emit failed: {ex.Message}");
            return Array.Empty<ManifestDto>();
        }
        // On timeout, failure or a not-ok ack the caller gets an empty array. An empty manifest
        // list and a failed request look the same.
        var completed = await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromSeconds(10)));
        if (completed == tcs.Task) return await tcs.Task;
        AgentLogger.Warn("GetGameManifests ack timed out.");
        return Array.Empty<ManifestDto>();
    }

    public Task StartAsync()
    {
        // A second call is a no-op once the token source exists.
        if (_cts is not null) return Task.CompletedTask;
        _cts = new CancellationTokenSource();
        // The loop runs in the background and this returns before any connect attempt. Events
        // fired on the first connection reach only handlers wired before this call.
        _ = Task.Run(() => RunLoopAsync(_cts.Token));
        return Task.CompletedTask;
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        int attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await ConnectOnceAsync(ct);
                // One connect attempt can SUCCEED in the TCP/TLS sense yet the
                // server may still immediately close the Socket.IO session. We
                // must NOT reset the backoff the instant a bare TCP connect
                // returns, or a station against a flapping/down backend hammers
                // it with a fresh attempt on every single iteration.
                var connectedAt = DateTime.UtcNow;
                var lastKeepAlive = DateTime.UtcNow;
                // IsConnected is re-read each second, so a socket that closes or is nulled by
                // EmitKeepAliveAsync ends this loop within about 1 s.
                while (IsConnected && !ct.IsCancellationRequested)
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), ct);
                    // Checked on each 1 s tick, so the first heartbeat goes out about 60 s after
                    // connect, and later ones up to a second late.
                    if (DateTime.UtcNow - lastKeepAlive >= SocketKeepAliveInterval)
                    {
                        lastKeepAlive = DateTime.UtcNow;
                        await EmitKeepAliveAsync();
                    }
                }
                // Only treat the session as good once it has lasted a while.
                // A quick connect→close (a flapper) keeps the growing backoff.
                if (DateTime.UtcNow - connectedAt >= MinStableConnection)
                    attempt = 0;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                AgentLogger.Warn($"ReservationConnector connect failed: {ex.Message}");
            }

            // After cancellation the loop exits without disposing. DisposeAsync handles the socket
            // itself.
            if (ct.IsCancellationRequested) break;

            // The socket is torn down before the next attempt even if it is already closed, so
            // ConnectOnceAsync never overwrites a live client.
            await DisposeSocketAsync();
            attempt++;

            var delay = BackoffDelay(attempt);
            AgentLogger.Debug($"ReservationConnector reconnect in {delay.TotalSeconds:F1}s (attempt {attempt})");

            // Any exception here, in practice cancellation during the wait, ends the loop.
            try { await Task.Delay(delay, ct); }
            catch { break; }
        }
    }

    /// <summary>
    /// Keep-alive heartbeat, sent on the socket every <see cref="SocketKeepAliveInterval"/>
    /// while connected. If the emit throws, the socket is treated as half-dead and torn
    /// down so the run loop reconnects instead of waiting for a close event.
    /// </summary>
    private async Task EmitKeepAliveAsync()
    {
        var socket = _socket;
        if (socket is not { Connected: true }) return;
        try
        {
            await socket.EmitAsync("agent:heartbeat", new object[] { new { } });
        }
        catch (Exception ex)
        {
            AgentLogger.Warn($"Socket keep-alive emit failed — socket is half-dead, forcing reconnect: {ex.Message}");
            // Disposing nulls _socket, which makes IsConnected false and ends the run loop's wait
            // loop on its next tick.
            await DisposeSocketAsync();
        }
    }

    /// <summary>
    /// Shared handler for order:status / order:status-changed (targeted unicast +
    /// legacy club broadcast). Logs and fires OrderStatusChanged. `targeted`=the
    /// backend addressed this station directly; otherwise the club broadcast is only
    /// routed when its stationId matches THIS station.
    /// </summary>
    private void HandleOrderStatus(OrderStatusPayload? p, bool targeted)
    {
        // An order update without a status is dropped silently, with no log line and no event.
        if (p is null || p.EffectiveStatus is null) return; // no status yet — ignore, don't log
        if (!targeted)
        {
            var ours = _auth.StationId;
            // Only accept a broadcast that names our station explicitly — a club-scoped
            // broadcast with a null/other station id is not ours.
            if (string.IsNullOrEmpty(p.StationId) || string.IsNullOrEmpty(ours)
                || !string.Equals(p.StationId, ours, StringComparison.Ordinal))
            {
                AgentLogger.Debug($"order:status-changed ignored (station={p.StationId ?? "—"}, ours={ours ?? "—"}).");
                return;
            }
        }
        AgentLogger.Info($"Order {p.OrderId ?? "?"} → {p.EffectiveStatus}{(targeted ? " (targeted)" : " (club broadcast, matched)")}");
        // Subscriber exceptions are logged only at debug level and never reach the socket handler.
        try { OrderStatusChanged?.Invoke(p); }
        catch (Exception ex) { AgentLogger.Debug($"OrderStatusChanged handler: {ex.Message}"); }
    }

    private async Task ConnectOnceAsync(CancellationToken ct)
    {
        // An empty token throws, which the run loop logs and treats as a failed attempt with
        // backoff.
        var token = await _auth.EnsureValidAsync(ct);
        if (string.IsNullOrEmpty(token))
            throw new InvalidOperationException("No agent token — agentKey missing or auth failed.");

        // A trailing slash is removed before building the Uri, so a configured URL with or without
        // one yields the same address.
        var serverUrl = _config.Current.ServerUrl.TrimEnd('/');

        // A fresh client is built on every attempt, with handlers wired anew. The previous one
        // must already be disposed by the run loop, or its handlers would keep firing.
        _socket = new SocketIOClient.SocketIO(new Uri(serverUrl), new SocketIOOptions
        {
            Reconnection = false, // we drive reconnect loop ourselves
            Auth = new Dictionary<string, string> { ["token"] = token },
            ConnectionTimeout = TimeSpan.FromSeconds(15),
            Transport = SocketIOClient.Common.TransportProtocol.WebSocket,
        });

        // Handlers are attached before ConnectAsync so that OnConnected and any events sent right
        // after the handshake reach this socket.
        WireHandlers(_socket);

        AgentLogger.Info("ReservationConnector → " + serverUrl + " (Socket.IO)");
        await _socket.ConnectAsync();
    }

    private void WireHandlers(SocketIOClient.SocketIO socket)
    {
        // An async lambda on an event handler is async void. An exception escaping it would be
        // raised on the thread pool and could end the process, so reconcile failures are caught
        // and logged.
        socket.OnConnected += async (_, _) =>
        {
            AgentLogger.Info("ReservationConnector connected.");
            // Connectivity is reported before the reconcile, so the UI leaves the offline state
            // even when the reconcile then fails.
            ConnectivityChanged?.Invoke(true);
            // Reconcile on every (re)connect — after a network drop the client cache
            // can be stale, so force a full reservation re-fetch.
            try { await ReconcileAsync(); }
            catch (Exception ex) { AgentLogger.Warn($"Reconcile failed: {ex.Message}"); }
        };
        socket.OnDisconnected += (_, reason) =>
        {
            AgentLogger.Warn($"ReservationConnector disconnected: {reason}");
            ConnectivityChanged?.Invoke(false);
        };
        socket.OnError += (_, msg) =>
            AgentLogger.Warn($"ReservationConnector error: {msg}");

        socket.On("reservation:show", async (response) =>
        {
            try
            {
                var payload = response.GetValue<ReservationCommand>(0);
                if (payload == null)
                {
                    AgentLogger.Warn("reservation:show payload was null");
                    return;
                }
                AgentLogger.Info($"reservation:show — bookingId={payload.BookingId} customer={payload.Customer?.Name ?? "?"}");
                // The store is written before the event fires, so subscribers that read the store
                // see the new booking.
                await _store.SaveAsync(payload);
                ReservationShow?.Invoke(payload);
            }
            catch (Exception ex)
            {
                AgentLogger.Error("reservation:show handler failed", ex);
            }
        });

        socket.On("reservation:update", async (response) =>
        {
            try
            {
                var payload = response.GetValue<ReservationUpdate>(0);
                if (payload == null)
                {
                    AgentLogger.Warn("reservation:update payload was null");
                    return;
                }
                AgentLogger.Info($"reservation:update — bookingId={payload.BookingId} end={payload.EndTime:HH:mm}");
                // The patch is applied before the event for the same reason as in
                // reservation:show.
                await _store.PatchAsync(payload);
                ReservationUpdated?.Invoke(payload);
            }
            catch (Exception ex)
            {
                AgentLogger.Error("reservation:update handler failed", ex);
            }
        });

        socket.On("reservation:cancel", async (response) =>
        {
            try
            {
                var payload = response.GetValue<ReservationCancel>(0);
                if (payload == null)
                {
                    AgentLogger.Warn("reservation:cancel payload was null");
                    return;
                }
                AgentLogger.Info($"reservation:cancel — bookingId={payload.BookingId} reason={payload.Reason}");
                // Clearing goes by BookingId alone.
                await _store.ClearAsync(payload.BookingId);
                ReservationCancelled?.Invoke(payload);
            }
            catch (Exception ex)
            {
                AgentLogger.Error("reservation:cancel handler failed", ex);
            }
        });

        WireControlCommands(socket);

        socket.On("maintenance", async (response) =>
        {
            try
            {
                // A missing payload still fires the event, with a default MaintenancePayload.
                var payload = response.GetValue<MaintenancePayload>(0) ?? new MaintenancePayload();
                AgentLogger.Info($"maintenance — active={payload.Active}");
                MaintenanceChanged?.Invoke(payload);
            }
            catch (Exception ex)
            {
                AgentLogger.Error("maintenance handler failed", ex);
            }
            await Task.CompletedTask;
        });

        socket.On("session:warning", async (response) =>
        {
            try
            {
                var payload = response.GetValue<SessionWarningPayload>(0);
                if (payload == null)
                {
                    AgentLogger.Warn("session:warning payload was null");
                    return;
                }
                AgentLogger.Info($"session:warning — remaining={payload.RemainingMin}min sessionId={payload.SessionId}");
                SessionWarning?.Invoke(payload);
            }
            catch (Exception ex)
            {
                AgentLogger.Error("session:warning handler failed", ex);
            }
            await Task.CompletedTask;
        });

        // Targeted order status (unicast to this station's socket).
        socket.On("order:status", async (response) =>
        {
            try { HandleOrderStatus(response.GetValue<OrderStatusPayload>(0), true); }
            catch (Exception ex) { AgentLogger.Error("order:status handler failed", ex); }
            await Task.CompletedTask;
        });

        // Legacy club broadcast — routed only when its stationId matches this station.
        socket.On("order:status-changed", async (response) =>
        {
            try { HandleOrderStatus(response.GetValue<OrderStatusPayload>(0), false); }
            catch (Exception ex) { AgentLogger.Error("order:status-changed handler failed", ex); }
            await Task.CompletedTask;
        });

        // Launch — the handler only validates the payload and delegates
        // to the app layer.
        socket.On("LaunchGame", async (response) =>
        {
            try
            {
                var payload = response.GetValue<LaunchGamePayload>(0);
                // An empty gameId is dropped after a warning. These handlers send no ack, so the
                // server gets no failure report.
                if (payload == null || string.IsNullOrEmpty(payload.GameId))
                {
                    AgentLogger.Warn("LaunchGame payload missing gameId");
                    return;
                }
                AgentLogger.Info($"LaunchGame — gameId={payload.GameId} ensureSynced={payload.EnsureSynced}");
                LaunchGameRequested?.Invoke(payload);
            }
            catch (Exception ex) { AgentLogger.Error("LaunchGame handler failed", ex); }
            await Task.CompletedTask;
        });

        // Library + install controls.

        // The cashier's Sync Now / Sync Full Reinstall button (or the web
        // console's equivalent).
        socket.On("SyncGame", async (response) =>
        {
            try
            {
                var payload = response.GetValue<SyncGamePayload>(0);
                if (payload == null || string.IsNullOrEmpty(payload.GameId))
                {
                    AgentLogger.Warn("SyncGame payload missing gameId");
                    return;
                }
                AgentLogger.Info($"SyncGame — gameId={payload.GameId} force={payload.Force}");
                SyncGameRequested?.Invoke(payload);
            }
            catch (Exception ex) { AgentLogger.Error("SyncGame handler failed", ex); }
            await Task.CompletedTask;
        });

        // Cancel a running/queued install. The handler distinguishes "running"
        // (stop) from "queued" (dequeue) itself.
        socket.On("CancelGameSync", async (response) =>
        {
            try
            {
                var payload = response.GetValue<CancelGameSyncPayload>(0);
                if (payload == null || string.IsNullOrEmpty(payload.GameId))
                {
                    AgentLogger.Warn("CancelGameSync payload missing gameId");
                    return;
                }
                AgentLogger.Info($"CancelGameSync — gameId={payload.GameId}");
                CancelGameSyncRequested?.Invoke(payload);
            }
            catch (Exception ex) { AgentLogger.Error("CancelGameSync handler failed", ex); }
            await Task.CompletedTask;
        });

        // Force an immediate manifest re-check (no download).
        // gameId omitted = rescan everything.
        socket.On("UpdateGameManifests", async (response) =>
        {
            try
            {
                UpdateGameManifestsPayload? payload = null;
                // An undecodable payload becomes a default payload, which means rescan everything,
                // rather than an error.
                try { payload = response.GetValue<UpdateGameManifestsPayload>(0); }
                catch { /* missing/undecodable payload — rescan everything */ }
                payload ??= new UpdateGameManifestsPayload();
                AgentLogger.Info($"UpdateGameManifests — gameId={payload.GameId ?? "(all)"}");
                UpdateGameManifestsRequested?.Invoke(payload);
            }
            catch (Exception ex) { AgentLogger.Error("UpdateGameManifests handler failed", ex); }
            await Task.CompletedTask;
        });

        // Designated zone content source for this station's zone. Sent without
        // an envelope and not acknowledged.
        socket.On("become_content_source", async (response) =>
        {
            try
            {
                AgentLogger.Info("become_content_source — station designated zone content source (master).");
                BecomeContentSourceRequested?.Invoke();
            }
            catch (Exception ex) { AgentLogger.Error("become_content_source handler failed", ex); }
            await Task.CompletedTask;
        });

        // LAN wake assist. An undecodable payload is passed on as null; WakeRelay
        // reports the outcome back through TryEmitAsync.
        socket.On("wake_station", async (response) =>
        {
            WakeStationPayload? payload = null;
            try { payload = response.GetValue<WakeStationPayload>(0); }
            catch (Exception ex) { AgentLogger.Warn($"Invalid wake payload: {ex.Message}"); }
            await WakeRelay.HandleAsync(payload, WakeStationRequested, TryEmitAsync);
        });

        // Backend announced a newer agent build.
        socket.On("update_available", async (response) =>
        {
            try
            {
                UpdateAvailablePayload? p = null;
                // Like UpdateGameManifests, a missing payload still fires the event, with null
                // version and platform.
                try { p = response.GetValue<UpdateAvailablePayload>(0); }
                catch { /* missing/undecodable payload — recheck */ }
                p ??= new UpdateAvailablePayload();
                AgentLogger.Info($"update_available — version={p.Version ?? "(recheck)"} platform={p.Platform ?? "*"}");
                UpdateAvailableRequested?.Invoke(p);
            }
            catch (Exception ex) { AgentLogger.Error("update_available handler failed", ex); }
            await Task.CompletedTask;
        });

        // Admin changed the kiosk-restrictions profile. Fire-and-forget —
        // the receiver re-fetches the profile.
        socket.On("restrictions_updated", async (response) =>
        {
            try
            {
                AgentLogger.Info("restrictions_updated — re-fetching kiosk profile.");
                RestrictionsUpdated?.Invoke();
            }
            catch (Exception ex) { AgentLogger.Error("restrictions_updated handler failed", ex); }
            await Task.CompletedTask;
        });

        // Admin changed the club's game-cleanup policy. Fire-and-forget — the
        // receiver re-fetches the policy.
        socket.On("cleanup_policy_updated", async (response) =>
        {
            try
            {
                AgentLogger.Info("cleanup_policy_updated — re-fetching cleanup policy.");
                CleanupPolicyUpdated?.Invoke();
            }
            catch (Exception ex) { AgentLogger.Error("cleanup_policy_updated handler failed", ex); }
            await Task.CompletedTask;
        });

        // Admin changed the club's Overlay v3 config. Fire-and-forget — the
        // receiver re-fetches the overlay config.
        socket.On("overlay_config_updated", async (response) =>
        {
            try
            {
                AgentLogger.Info("overlay_config_updated — re-fetching overlay config.");
                OverlayConfigUpdated?.Invoke();
            }
            catch (Exception ex) { AgentLogger.Error("overlay_config_updated handler failed", ex); }
            await Task.CompletedTask;
        });
    }

    // ─── Reconcile ───────────────────────────────────────────────────

    /// <summary>
    /// Force a full reconcile right now. Same path the reconnect uses
    /// (GET /agent/station).
    /// </summary>
    public Task ReconcileNowAsync() => ReconcileAsync();

    private async Task ReconcileAsync()
    {
        var station = await _api.GetStationAsync();
        // With no station snapshot, Reconciled does not fire at all, so subscribers keep their
        // previous state.
        if (station is null)
        {
            AgentLogger.Debug("Reconcile: GET /agent/station returned null");
            return;
        }

        ReservationCommand? rsv = null;
        if (station.Reservation is { } reservation)
        {
            var cached = await _store.LoadAsync(reservation.BookingId);
            var start = reservation.StartTime ?? DateTime.UtcNow;
            // A missing StartTime falls back to now. DurationMin is truncated, so 18:00 to 20:30
            // gives 150, and 18:00 to 18:59:59 gives 59. A cached copy for the same booking
            // replaces the backend's customer, with a null CustomerId becoming an empty string.
            rsv = new ReservationCommand
            {
                BookingId = reservation.BookingId,
                StartTime = start,
                EndTime   = reservation.EndTime,
                Customer  = cached is null ? reservation.Customer : new ReservationCustomer
                {
                    Id    = cached.CustomerId ?? string.Empty,
                    Name  = cached.CustomerName,
                    Phone = cached.CustomerPhone,
                },
                DurationMin = (int)(reservation.EndTime - start).TotalMinutes,
                Source      = reservation.Source,
            };
        }

        // This fires with rsv null when the station has no reservation, which is how subscribers
        // learn that a booking is gone after a reconnect.
        Reconciled?.Invoke(station, rsv);
    }

    /// <summary>Backoff with simple exponential + up to ±25% jitter.</summary>
    private TimeSpan BackoffDelay(int attempt)
    {
        // Attempt 1 gives 2 s, then 4, 8 and 16 s. From attempt 5 on, 2^5 = 32 is capped to 30 s.
        // Attempt is never 0 here, because the run loop increments it before calling, so the
        // shortest base is 2 s.
        var baseSeconds = Math.Min(Math.Pow(2, attempt), 30);
        // NextDouble is in [0, 1), so the factor is in [0.75, 1.25). For attempt 3 the 8 s base
        // becomes a delay of 6 to 10 s.
        var jitter = 1.0 + (_rng.NextDouble() - 0.5) * 0.5;
        return TimeSpan.FromSeconds(baseSeconds * jitter);
    }

    private async Task DisposeSocketAsync()
    {
        if (_socket is null) return;
        try
        {
            // Disconnect is only attempted on a connected socket, and Dispose runs either way.
            if (_socket.Connected) await _socket.DisconnectAsync();
            _socket.Dispose();
        }
        catch (Exception ex)
        {
            AgentLogger.Debug($"Socket dispose: {ex.Message}");
        }
        // The field is cleared even if disconnect or dispose threw, so IsConnected reports false
        // and the next attempt starts clean.
        _socket = null;
    }

    public async ValueTask DisposeAsync()
    {
        // Repeated calls return at once.
        if (_disposed) return;
        _disposed = true;
        // Cancelling first makes the run loop stop at its cancellation check instead of opening a
        // new socket after this one is disposed.
        _cts?.Cancel();
        await DisposeSocketAsync();
    }
}
