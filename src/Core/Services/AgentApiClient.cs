/*
 * Wraps the backend's agent HTTP endpoints in typed async methods. Each method builds a request,
 * passes it through SendAsync, and turns the status and body into a DTO, an outcome enum, a tuple
 * or an exception. SendAsync gets a bearer token from AgentAuthService and sends once through
 * SendOnceAsync; on a 401 it disposes that response, asks for a renewed token and sends exactly
 * once more. SendOnceAsync builds the URL from the configured server URL and reports the server's
 * Date header to ServerClock. Success bodies are mostly unwrapped through ApiEnvelope by
 * DeserializeData, while small JsonDocument readers pull reason, balance or message fields out of
 * error bodies. Instance state is the HttpClient, the lock-guarded in-flight library fetch, and
 * LastKnownSessionId, which the billing poll writes and EndCurrentSessionAsync hands to
 * SessionEndGate.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;

namespace mimeNo.Core.Services;

/// <summary>
/// Typed client for daldaRel backend /api/agent/* endpoints. Injects Bearer JWT,
/// retries once on 401 via AgentAuthService.EnsureValidAsync.
/// </summary>
public sealed class AgentApiClient
{
    /// <summary>
    /// Source of ServerUrl. SendOnceAsync reads it through Current on every request; the URL is not
    /// cached in this class.
    /// </summary>
    private readonly ConfigManager _config;
    /// <summary>
    /// Supplies the bearer token before each request and a replacement after a 401. Every endpoint
    /// call goes through it, so when it yields no token each call throws InvalidOperationException
    /// from SendAsync.
    /// </summary>
    private readonly AgentAuthService _auth;
    /// <summary>
    /// One client for the life of this instance, with HttpLoggingHandler in its pipeline. Its
    /// 15-second timeout bounds every send, including each attempt of the session-end retry loop
    /// and each half of a 401 retry.
    /// </summary>
    private readonly HttpClient _http;
    // Single-flight for GET /agent/library: concurrent uncancellable callers share one
    // fetch; sequential calls are unaffected (entry is cleared on completion).
    private Task<LibraryItemDto[]?>? _libraryInflight;
    /// <summary>
    /// Lock object for _libraryInflight. It is taken both in GetLibraryAsync and in the finally
    /// block of the shared fetch.
    /// </summary>
    private readonly object _libraryGate = new();

    /// <summary>
    /// Builds its own HttpClient instead of receiving one. A caller's token can cancel a request
    /// before the 15 s timeout, but never after it.
    /// </summary>
    public AgentApiClient(ConfigManager config, AgentAuthService auth)
    {
        _config = config;
        _auth = auth;
        _http = new HttpClient(new HttpLoggingHandler())
        {
            Timeout = TimeSpan.FromSeconds(15),
        };
    }

    /// <summary>
    /// GET /agent/station. Returns the station bound to this agent, or null on a non-success status.
    /// </summary>
    public async Task<AgentStationDto?> GetStationAsync(CancellationToken ct = default)
    {
        // Non-2xx statuses come back as a response and are logged here, including a second 401
        // after SendAsync's single retry. Exceptions from SendAsync or the token service are not
        // caught and reach the caller.
        using var response = await SendAsync(HttpMethod.Get, "/api/agent/station", null, ct);
        if (!response.IsSuccessStatusCode)
        {
            // Only the numeric status is logged; the body of a failed response is never read.
            AgentLogger.Warn($"GET /agent/station failed: HTTP {(int)response.StatusCode}");
            return null;
        }
        var json = await response.Content.ReadAsStringAsync(ct);
        // A 2xx whose body does not fit AgentStationDto is logged by DeserializeData and can still
        // yield null, so null does not always mean a failed status.
        return DeserializeData<AgentStationDto>(json);
    }

    /// <summary>
    /// POST /agent/qr/rotate. Asks the server to issue a fresh login nonce now.
    /// Returns the status and, on success, the new nonce response.
    /// </summary>
    public async Task<(QrRotateStatus Status, QrNonceResponse? Response)> RotateQrNonceAsync(CancellationToken ct = default)
    {
        // Sends no body; the POST itself asks for the new nonce. Any non-2xx maps to the Error
        // status instead of a bare null, while exceptions still propagate.
        using var response = await SendAsync(HttpMethod.Post, "/api/agent/qr/rotate", null, ct);
        if (response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            // Ok can still carry a null response when the body fails to unwrap, so callers need to
            // check both members of the tuple.
            return (QrRotateStatus.Ok, DeserializeData<QrNonceResponse>(body));
        }
        else
        {
            AgentLogger.Warn($"POST /agent/qr/rotate failed: HTTP {(int)response.StatusCode}");
            return (QrRotateStatus.Error, null);
        }
    }

    /// <summary>
    /// GET /agent/tariffs. Lists tariffs linked to this station.
    /// </summary>
    public async Task<TariffDto[]?> GetTariffsAsync(CancellationToken ct = default)
    {
        // Same pattern as GetStationAsync: a logged null on non-2xx, and exceptions propagate.
        using var response = await SendAsync(HttpMethod.Get, "/api/agent/tariffs", null, ct);
        if (!response.IsSuccessStatusCode)
        {
            AgentLogger.Warn($"GET /agent/tariffs failed: HTTP {(int)response.StatusCode}");
            return null;
        }
        var json = await response.Content.ReadAsStringAsync(ct);
        return DeserializeData<TariffDto[]>(json);
    }

    /// <summary>
    /// Drops the status. Active yields the DTO, and both NoSession and Error become null, so a
    /// caller that must tell "no session" from a failure has to use GetCurrentBillingResultAsync.
    /// </summary>
    public async Task<CurrentBillingDto?> GetCurrentBillingAsync(CancellationToken ct = default)
        => (await GetCurrentBillingResultAsync(ct)).Billing;

    /// <summary>
    /// GET /agent/session/current/billing, with explicit NoSession detection.
    /// A body that parses to the DTO is Active; an unparseable body or a failed request is
    /// Error; only the remaining envelope outcome is reported as NoSession.
    /// </summary>
    public async Task<BillingResult> GetCurrentBillingResultAsync(CancellationToken ct = default)
    {
        // Everything sits inside try, so transport errors, timeouts and missing tokens become
        // BillingStatus.Error instead of propagating. Only a cancellation requested through ct
        // escapes.
        try
        {
            using var response = await SendAsync(HttpMethod.Get, "/api/agent/session/current/billing", null, ct);
            if (!response.IsSuccessStatusCode)
            {
                AgentLogger.Warn($"GET /agent/session/current/billing failed: HTTP {(int)response.StatusCode}");
                return new BillingResult(BillingStatus.Error, null);
            }
            var json = await response.Content.ReadAsStringAsync(ct);
            // Calls TryUnwrap directly rather than DeserializeData, because here each envelope
            // outcome maps to its own status instead of collapsing to a value or null.
            switch (ApiEnvelope.TryUnwrap<CurrentBillingDto>(json, out var b))
            {
                case ApiEnvelope.Outcome.Value:
                    // The null-forgiving operator relies on the Value outcome supplying a DTO. An
                    // empty or missing SessionId still reports Active but leaves
                    // LastKnownSessionId and the gate unchanged, so a later end request carries
                    // the previous id.
                    if (!string.IsNullOrEmpty(b!.SessionId))
                    {
                        // Side effect read by EndCurrentSessionAsync, which passes this id to
                        // SessionEndGate.Claim. Polling billing is what lets the end request carry
                        // X-Session-Id.
                        LastKnownSessionId = b.SessionId;
                        SessionEndGate.ObserveSession(b.SessionId);
                    }
                    return new BillingResult(BillingStatus.Active, b);
                case ApiEnvelope.Outcome.ParseFailed:
                    // An unparseable body is not proof of "no session".
                    AgentLogger.Warn("GET /agent/session/current/billing: response did not parse as CurrentBillingDto — treating as a transient error, not as 'no session'.");
                    return new BillingResult(BillingStatus.Error, null);
                // Every outcome other than Value and ParseFailed is reported as NoSession.
                default:
                    return new BillingResult(BillingStatus.NoSession, null);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            AgentLogger.Warn("GET /agent/session/current/billing threw: " + ex.Message);
            return new BillingResult(BillingStatus.Error, null);
        }
    }

    /// <summary>
    /// POST /agent/session/start — asks the backend to start a billing session for an
    /// already-authenticated customer, paid from the customer's balance.
    /// 402 → InsufficientBalance with have/need; 409 → Conflict with the reason;
    /// 404 → NotAvailable (endpoint not deployed); other failures → Error.
    /// </summary>
    public async Task<SessionStartResult> RequestSessionStartAsync(string customerId, CancellationToken ct = default)
    {
        try
        {
            // Serialized with default options, not JsonOptions, so a null customerId is sent as an
            // explicit null instead of being omitted. The anonymous member name becomes the JSON
            // key.
            var payload = JsonSerializer.Serialize(new { customerId });
            using var content = new StringContent(payload, Encoding.UTF8, "application/json");
            using var response = await SendAsync(HttpMethod.Post, "/api/agent/session/start", content, ct);

            // The specific statuses are matched first, so 402, 409 and 404 each get their own
            // outcome. Only the default branch separates 2xx from every other status.
            switch (response.StatusCode)
            {
                case HttpStatusCode.PaymentRequired:   // 402 insufficient balance
                    // The amounts are optional. An unreadable 402 body still returns
                    // InsufficientBalance, with both amounts null, which the log line renders as
                    // "?".
                    var (have, need) = await ReadBalanceAsync(response, ct);
                    AgentLogger.Info($"session/start: insufficient balance (have={(have?.ToString() ?? "?")}, need={(need?.ToString() ?? "?")}).");
                    return new SessionStartResult(SessionStartOutcome.InsufficientBalance, "insufficient_balance", have, need);

                case HttpStatusCode.Conflict:           // 409
                    // The reason may come from the message envelope, from the top level, or from a
                    // normalized code. It is null when none is present or the body is not JSON.
                    var reason = await ReadReasonAsync(response, ct);
                    AgentLogger.Info("session/start: conflict (reason=" + (reason ?? "?") + ").");
                    return new SessionStartResult(SessionStartOutcome.Conflict, reason, null, null);

                // A 404 is reported as NotAvailable, not Error, so callers can treat the endpoint
                // as absent rather than failing.
                case HttpStatusCode.NotFound:           // endpoint not deployed
                    AgentLogger.Debug("session/start returned 404 (not found / not deployed) — leaving login flow unchanged.");
                    return new SessionStartResult(SessionStartOutcome.NotAvailable, null, null, null);

                default:
                    if (response.IsSuccessStatusCode)
                    {
                        AgentLogger.Info("session/start: billing session opened from balance.");
                        return new SessionStartResult(SessionStartOutcome.Started, null, null, null);
                    }

                    AgentLogger.Warn($"POST /agent/session/start failed: HTTP {(int)response.StatusCode}");
                    return new SessionStartResult(SessionStartOutcome.Error, null, null, null);
            }
        }
        catch (Exception ex)
        {
            // Catches every exception, including a cancellation through ct, and reports it as
            // Error, so callers cannot tell a cancellation from a transport failure here.
            AgentLogger.Warn("session/start request failed: " + ex.Message);
            return new SessionStartResult(SessionStartOutcome.Error, null, null, null);
        }
    }

    /// <summary>
    /// GET /agent/packages, optionally for a given customer. Null on any failure.
    /// </summary>
    public async Task<PackageDto[]?> GetPackagesAsync(string? customerId = null, CancellationToken ct = default)
    {
        try
        {
            // With no customer the unfiltered list is requested. Otherwise the id is escaped, so
            // for example "a b" is sent as a%20b, and an & cannot split the query.
            var path = string.IsNullOrEmpty(customerId)
                ? "/api/agent/packages"
                : "/api/agent/packages?customerId=" + Uri.EscapeDataString(customerId);
            using var response = await SendAsync(HttpMethod.Get, path, null, ct);
            if (!response.IsSuccessStatusCode)
            {
                AgentLogger.Warn($"GET /agent/packages failed: HTTP {(int)response.StatusCode}");
                return null;
            }
            var json = await response.Content.ReadAsStringAsync(ct);
            // The DTO wraps the array in a Packages member. A body that unwraps to null and a
            // wrapper whose Packages is null both return null, the same result as a failed
            // request.
            return DeserializeData<PackagesResponse>(json)?.Packages;
        }
        catch (Exception ex)
        {
            AgentLogger.Warn("GET /agent/packages threw: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// POST /agent/session/start-package — starts a package session for the customer.
    /// A success whose response does not match the requested tariff is reported as a
    /// Conflict ("active_session_mismatch").
    /// </summary>
    public async Task<SessionStartResult> StartPackageSessionAsync(string customerId, string tariffId, CancellationToken ct = default)
    {
        try
        {
            // Both ids go in the body. The tariffId parameter is also used below to check the
            // success response.
            var payload = JsonSerializer.Serialize(new { customerId, tariffId });
            using var content = new StringContent(payload, Encoding.UTF8, "application/json");
            using var response = await SendAsync(HttpMethod.Post, "/api/agent/session/start-package", content, ct);

            switch (response.StatusCode)
            {
                case HttpStatusCode.PaymentRequired:   // 402 insufficient balance
                    var (have, need) = await ReadBalanceAsync(response, ct);
                    AgentLogger.Info($"start-package: insufficient balance (have={(have?.ToString() ?? "?")}, need={(need?.ToString() ?? "?")}).");
                    return new SessionStartResult(SessionStartOutcome.InsufficientBalance, "insufficient_balance", have, need);

                case HttpStatusCode.Conflict:           // 409
                    var reason = await ReadReasonAsync(response, ct);
                    AgentLogger.Info("start-package: conflict (reason=" + (reason ?? "?") + ").");
                    return new SessionStartResult(SessionStartOutcome.Conflict, reason, null, null);

                case HttpStatusCode.NotFound:           // endpoint not deployed
                    AgentLogger.Debug("start-package returned 404 (not found / not deployed).");
                    return new SessionStartResult(SessionStartOutcome.NotAvailable, null, null, null);

                // Of the two session-start methods, only this one maps 400 separately. It returns
                // Error with the reason "bad_request", which sets an invalid package or customer
                // apart from a transport failure.
                case HttpStatusCode.BadRequest:
                    AgentLogger.Warn("start-package returned 400 — invalid package/customer.");
                    return new SessionStartResult(SessionStartOutcome.Error, "bad_request", null, null);

                default:
                    if (response.IsSuccessStatusCode)
                    {
                        var json = await response.Content.ReadAsStringAsync(ct);
                        // A 2xx counts as Started only when the body parses and MatchesRequest
                        // accepts the requested tariff. A null body, a parse failure or a
                        // different tariff all fail the "!= true" test and become Conflict
                        // "active_session_mismatch".
                        if (DeserializeData<PackageStartResponse>(json)?.MatchesRequest(tariffId) != true)
                            return new SessionStartResult(SessionStartOutcome.Conflict, "active_session_mismatch", null, null);

                        AgentLogger.Info("start-package: package session opened.");
                        return new SessionStartResult(SessionStartOutcome.Started, null, null, null);
                    }

                    AgentLogger.Warn($"POST /agent/session/start-package failed: HTTP {(int)response.StatusCode}");
                    return new SessionStartResult(SessionStartOutcome.Error, null, null, null);
            }
        }
        catch (Exception ex)
        {
            // As in RequestSessionStartAsync, every exception maps to Error, a requested
            // cancellation included.
            AgentLogger.Warn("start-package request failed: " + ex.Message);
            return new SessionStartResult(SessionStartOutcome.Error, null, null, null);
        }
    }

    /// <summary>
    /// Reads the 409 reason: <c>message.reason</c>, then top-level <c>reason</c>; otherwise a
    /// <c>code</c> (enveloped, then top-level) canonicalized by <see cref="NormalizeConflictCode"/>.
    /// </summary>
    private static async Task<string?> ReadReasonAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            // Reading the body here consumes it; the caller receives only the extracted reason,
            // never the raw text.
            var json = await response.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // The envelope counts only when "message" is a JSON object. A string message is
            // ignored and the top level is searched instead. A root that is not an object makes
            // TryGetProperty throw, and the catch returns null.
            var hasEnvelope = root.TryGetProperty("message", out var inner) && inner.ValueKind == JsonValueKind.Object;

            // Precedence is message.reason, then reason, then message.code, then code. For
            // {"message":{"code":"STATION_BUSY"},"reason":"x"} the result is "x", because any
            // string reason beats any code.
            if (hasEnvelope && inner.TryGetProperty("reason", out var re) && re.ValueKind == JsonValueKind.String)
                return re.GetString();
            if (root.TryGetProperty("reason", out var rt) && rt.ValueKind == JsonValueKind.String)
                return rt.GetString();

            // No {reason} → fall back to {code}.
            if (hasEnvelope && inner.TryGetProperty("code", out var ce) && ce.ValueKind == JsonValueKind.String)
                return NormalizeConflictCode(ce.GetString());
            // Example: {"code":" Active_Session_Elsewhere "} is trimmed, upper-cased, matched and
            // returned as "active_elsewhere". An unknown {"code":"QUEUE_FULL"} comes back as
            // "queue_full".
            if (root.TryGetProperty("code", out var codeTop) && codeTop.ValueKind == JsonValueKind.String)
                return NormalizeConflictCode(codeTop.GetString());
        }
        catch
        {
            // Unparseable body — falls through to null.
        }
        // Reached both when the body has none of the four string fields and when reading or
        // parsing threw.
        return null;
    }

    /// <summary>
    /// Maps a conflict code onto the reason vocabulary; unknown codes are returned
    /// trimmed and lower-cased.
    /// </summary>
    private static string? NormalizeConflictCode(string? code) => code?.Trim().ToUpperInvariant() switch
    {
        "ACTIVE_SESSION_ELSEWHERE" => "active_elsewhere",
        "STATION_BUSY" => "station_busy",
        "STATION_UNAVAILABLE" => "station_unavailable",
        _ => code?.Trim().ToLowerInvariant(),
    };

    /// <summary>
    /// Reads the 402 body: <c>balance</c>/<c>required</c> from the <c>message</c> object
    /// when present, otherwise from the body top level.
    /// </summary>
    private static async Task<(long? have, long? need)> ReadBalanceAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            // Any failure in reading or parsing lands in the catch, which returns (null, null)
            // instead of throwing.
            var json = await response.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);

            var root = doc.RootElement;
            // Uses the message object when there is one, otherwise the root. There is no per-field
            // fallback: a message object without balance does not fall back to a top-level
            // balance.
            var env = root.TryGetProperty("message", out var inner) && inner.ValueKind == JsonValueKind.Object
                ? inner : root;

            // Example: {"message":{"balance":500,"required":1200}} gives (500, 1200), and
            // {"balance":500} gives (500, null).
            return (ReadInt64("balance"), ReadInt64("required"));

            // Local function that reads from env. A fraction such as 12.5 fails TryGetInt64 and
            // nulls only that field. A non-number such as "balance":"500" makes TryGetInt64 throw,
            // the catch takes over, and both amounts are lost.
            long? ReadInt64(string name) => env.TryGetProperty(name, out var v) && v.TryGetInt64(out var n) ? n : null;
        }
        catch
        {
            // Unparseable body — caller treats balance as unknown.
            return (null, null);
        }
    }

    /// <summary>
    /// GET /agent/customer/balance?customerId=… — reads the customer's account balance.
    /// Any error → null.
    /// </summary>
    public async Task<long?> GetCustomerBalanceAsync(string customerId, CancellationToken ct = default)
    {
        try
        {
            // Uri.EscapeDataString throws on a null customerId; the catch below turns that into a
            // logged null.
            var path = "/api/agent/customer/balance?customerId=" + Uri.EscapeDataString(customerId);
            using var response = await SendAsync(HttpMethod.Get, path, null, ct);
            if (!response.IsSuccessStatusCode)
            {
                // Logged at Debug rather than Warn, so a non-2xx balance lookup leaves only a
                // debug line.
                AgentLogger.Debug($"GET /agent/customer/balance → HTTP {(int)response.StatusCode}");
                return null;
            }
            var json = await response.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // The envelope key here is "data", not "message", and its kind is not checked. A
            // non-object data value makes TryGetProperty throw, which becomes null. Both
            // {"data":{"balance":250}} and {"balance":250} return 250.
            var env = root.TryGetProperty("data", out var inner) ? inner : root;
            return env.TryGetProperty("balance", out var b) && b.TryGetInt64(out var v) ? v : null;
        }
        catch (Exception ex)
        {
            AgentLogger.Warn("customer/balance failed: " + ex.Message);
            return null;
        }
    }

    // Single-flight wrapper: concurrent callers without a cancellable token await ONE in-flight
    // HTTP GET, which runs under CancellationToken.None. Callers with a cancellable token
    // fetch on their own.
    public Task<LibraryItemDto[]?> GetLibraryAsync(CancellationToken ct = default)
    {
        // A caller with a cancellable token fetches under its own token. It neither joins nor
        // creates the shared entry, so cancelling it never affects other waiters.
        if (ct.CanBeCanceled) return FetchLibraryAsync(ct);

        lock (_libraryGate)
        {
            // Joins the in-flight fetch if there is one, otherwise starts one and stores it.
            // Monitor locks are re-entrant, so a fetch that completes synchronously can take
            // _libraryGate in its finally on this same thread.
            var task = _libraryInflight ??= FetchLibrarySharedAsync();
            // A fetch that finished synchronously ran its finally before being stored here.
            if (task.IsCompleted) _libraryInflight = null;
            // Every joined caller awaits this same task, so a null result or an exception from
            // SendAsync reaches all of them.
            return task;
        }
    }

    /// <summary>
    /// Runs the fetch under CancellationToken.None, so no single waiter can cancel it; it still
    /// ends when the HttpClient timeout of 15 s expires.
    /// </summary>
    private async Task<LibraryItemDto[]?> FetchLibrarySharedAsync()
    {
        // The finally clears the entry whether the fetch returned or threw, so a failed fetch is
        // retried on the next call instead of being served again.
        try { return await FetchLibraryAsync(CancellationToken.None); }
        finally { lock (_libraryGate) { _libraryInflight = null; } }
    }

    private async Task<LibraryItemDto[]?> FetchLibraryAsync(CancellationToken ct)
    {
        // There is no try/catch. Token, transport and timeout exceptions reach the caller, or
        // every sharer of the in-flight task.
        using var response = await SendAsync(HttpMethod.Get, "/api/agent/library", null, ct);
        if (!response.IsSuccessStatusCode)
        {
            AgentLogger.Warn($"GET /agent/library failed: HTTP {(int)response.StatusCode}");
            return null;
        }
        var json = await response.Content.ReadAsStringAsync(ct);
        return DeserializeData<LibraryItemDto[]>(json);
    }

    /// <summary>
    /// Same shape as the other GET helpers, but failures are logged at Debug. Exceptions propagate.
    /// </summary>
    public async Task<AgentAppDto[]?> GetAppsAsync(CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, "/api/agent/apps", null, ct);
        if (!response.IsSuccessStatusCode)
        {
            AgentLogger.Debug($"GET /agent/apps failed: HTTP {(int)response.StatusCode}");
            return null;
        }
        var json = await response.Content.ReadAsStringAsync(ct);
        return DeserializeData<AgentAppDto[]>(json);
    }

    public async Task<AgentTournamentDto[]?> GetTournamentsAsync(string? status = null, CancellationToken ct = default)
    {
        // A null, empty or whitespace status leaves the filter off; any other value is escaped
        // into the query.
        var path = string.IsNullOrWhiteSpace(status) ? "/api/agent/tournaments" : $"/api/agent/tournaments?status={Uri.EscapeDataString(status)}";
        using var response = await SendAsync(HttpMethod.Get, path, null, ct);
        if (!response.IsSuccessStatusCode)
        {
            AgentLogger.Debug($"GET /agent/tournaments → HTTP {(int)response.StatusCode}");
            return null;
        }
        var json = await response.Content.ReadAsStringAsync(ct);
        return DeserializeData<AgentTournamentDto[]>(json);
    }

    public async Task<AgentLeaderboardDto?> GetLeaderboardAsync(string metric = "SPENT", int limit = 20, string period = "WEEK", CancellationToken ct = default)
    {
        // Strings are escaped and limit is written as an integer. With the defaults the path ends
        // in ?period=WEEK&metric=SPENT&limit=20; note that period comes first in the query even
        // though metric is the first parameter.
        var path = $"/api/agent/leaderboard?period={Uri.EscapeDataString(period)}&metric={Uri.EscapeDataString(metric)}&limit={limit}";
        using var response = await SendAsync(HttpMethod.Get, path, null, ct);
        if (!response.IsSuccessStatusCode)
        {
            AgentLogger.Debug($"GET /agent/leaderboard → HTTP {(int)response.StatusCode}");
            return null;
        }
        var json = await response.Content.ReadAsStringAsync(ct);
        return DeserializeData<AgentLeaderboardDto>(json);
    }

    /// <summary>
    /// This helper and the overlay, i18n, config-set, cleanup-policy, rewards, apps, tournaments
    /// and leaderboard helpers log failures at Debug. The station, tariffs, top-games, menu, stats,
    /// promos and announcements helpers log at Warn. All of them let exceptions propagate.
    /// </summary>
    public async Task<KioskProfile?> GetRestrictionsAsync(CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, "/api/agent/restrictions", null, ct);
        if (!response.IsSuccessStatusCode)
        {
            AgentLogger.Debug($"GET /agent/restrictions → HTTP {(int)response.StatusCode}");
            return null;
        }
        var json = await response.Content.ReadAsStringAsync(ct);
        return DeserializeData<KioskProfile>(json);
    }

    /// <summary>
    /// Null on a non-2xx status or when the body does not unwrap to OverlayConfig.
    /// </summary>
    public async Task<OverlayConfig?> GetOverlayConfigAsync(CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, "/api/agent/overlay-config", null, ct);
        if (!response.IsSuccessStatusCode)
        {
            AgentLogger.Debug($"GET /agent/overlay-config → HTTP {(int)response.StatusCode}");
            return null;
        }
        var json = await response.Content.ReadAsStringAsync(ct);
        return DeserializeData<OverlayConfig>(json);
    }

    /// <summary>
    /// Null on a non-2xx status or when the body does not unwrap to I18nResponse.
    /// </summary>
    public async Task<I18nResponse?> GetI18nAsync(CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, "/api/agent/i18n", null, ct);
        if (!response.IsSuccessStatusCode)
        {
            AgentLogger.Debug($"GET /agent/i18n → HTTP {(int)response.StatusCode}");
            return null;
        }
        var json = await response.Content.ReadAsStringAsync(ct);
        return DeserializeData<I18nResponse>(json);
    }

    public async Task<ConfigSetDto[]?> GetConfigSetsAsync(CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, "/api/agent/config-sets", null, ct);
        if (!response.IsSuccessStatusCode)
        {
            AgentLogger.Debug($"GET /agent/config-sets → HTTP {(int)response.StatusCode}");
            return null;
        }
        var json = await response.Content.ReadAsStringAsync(ct);
        return DeserializeData<ConfigSetDto[]>(json);
    }

    public async Task<CleanupPolicy?> GetCleanupPolicyAsync(CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, "/api/agent/cleanup-policy", null, ct);
        if (!response.IsSuccessStatusCode)
        {
            AgentLogger.Debug($"GET /agent/cleanup-policy → HTTP {(int)response.StatusCode}");
            return null;
        }
        var json = await response.Content.ReadAsStringAsync(ct);
        return DeserializeData<CleanupPolicy>(json);
    }

    public async Task<AgentRewardDto[]?> GetRewardsAsync(CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, "/api/agent/rewards", null, ct);
        if (!response.IsSuccessStatusCode)
        {
            AgentLogger.Debug($"GET /agent/rewards → HTTP {(int)response.StatusCode}");
            return null;
        }
        var json = await response.Content.ReadAsStringAsync(ct);
        return DeserializeData<AgentRewardDto[]>(json);
    }

    /// <summary>
    /// limit is written straight into the query; the default asks for 5 entries.
    /// </summary>
    public async Task<TopGameDto[]?> GetTopGamesAsync(int limit = 5, CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, $"/api/agent/top-games?limit={limit}", null, ct);
        if (!response.IsSuccessStatusCode)
        {
            AgentLogger.Warn($"GET /agent/top-games failed: HTTP {(int)response.StatusCode}");
            return null;
        }
        var json = await response.Content.ReadAsStringAsync(ct);
        return DeserializeData<TopGameDto[]>(json);
    }

    /// <summary>
    /// Turns the shared POST result into three outcomes. The body is inspected only on failure, to
    /// recognise a refused start.
    /// </summary>
    public async Task<GameSessionStartOutcome> ReportGameSessionStartedAsync(string clientSessionUuid, string processName,
        string startedAt, string? pcSessionId, string? customerId, CancellationToken ct = default)
    {
        // pcSessionId and customerId are left out of the JSON when null, because
        // PostGameSessionAsync serializes with JsonOptions.
        var payload = new { clientSessionUuid, processName, startedAt, pcSessionId, customerId };
        // PostGameSessionAsync catches every exception, so this method reports Failed instead of
        // throwing, even when ct is cancelled.
        var (statusCode, json, ok) = await PostGameSessionAsync("start", payload, ct);
        if (ok) return GameSessionStartOutcome.Ok;
        // 403 with no_billing_session → the backend refused play without an active
        // billing session; reported distinctly from a generic failure.
        if (statusCode == HttpStatusCode.Forbidden
            && json?.Contains("no_billing_session", StringComparison.OrdinalIgnoreCase) == true)
            return GameSessionStartOutcome.NoBillingSession;
        // Any other failure is Failed, including a transport exception, which the helper reports
        // as status 0.
        return GameSessionStartOutcome.Failed;
    }

    /// <summary>
    /// Returns only the success flag; the status and body from the helper are discarded.
    /// </summary>
    public async Task<bool> ReportGameSessionEndedAsync(string clientSessionUuid, string endedAt, int durationSeconds, CancellationToken ct = default)
    {
        return (await PostGameSessionAsync("end", new { clientSessionUuid, endedAt, durationSeconds }, ct)).ok;
    }

    /// <summary>
    /// POST /agent/game-session/batch. Null when the request did not succeed; an empty
    /// result when the body cannot be read.
    /// </summary>
    public async Task<GameSessionBatchResult?> ReportGameSessionBatchAsync(
        (string ClientSessionUuid, string? CustomerId, string? PcSessionId, string ProcessName, string StartedAt, string? EndedAt, int DurationSeconds)[] sessions,
        CancellationToken ct = default)
    {
        // Each tuple is projected to an anonymous object so the JSON carries camel-case keys.
        // Select is lazy and runs when the payload is serialized. Null customerId, pcSessionId or
        // endedAt values are omitted by JsonOptions.
        var payload = new
        {
            sessions = sessions.Select(r => new
            {
                clientSessionUuid = r.ClientSessionUuid, customerId = r.CustomerId, pcSessionId = r.PcSessionId,
                processName = r.ProcessName, startedAt = r.StartedAt, endedAt = r.EndedAt, durationSeconds = r.DurationSeconds,
            }),
        };
        // The status is discarded. A non-2xx or an exception both give null below.
        var (_, json, ok) = await PostGameSessionAsync("batch", payload, ct);
        if (!ok) return null;
        // After a 2xx there is always a result object. A null, empty or unparseable body, or one
        // that unwraps to null, gives an empty GameSessionBatchResult, so null means only that the
        // request failed.
        try { return DeserializeData<GameSessionBatchResult>(json ?? "") ?? new GameSessionBatchResult(); }
        catch { return new GameSessionBatchResult(); }
    }

    /// <summary>
    /// Warn-level logging on failure; exceptions propagate.
    /// </summary>
    public async Task<MenuProductDto[]?> GetMenuAsync(CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, "/api/agent/menu", null, ct);
        if (!response.IsSuccessStatusCode)
        {
            AgentLogger.Warn($"GET /agent/menu failed: HTTP {(int)response.StatusCode}");
            return null;
        }
        var json = await response.Content.ReadAsStringAsync(ct);
        return DeserializeData<MenuProductDto[]>(json);
    }

    /// <summary>
    /// The order is a tuple of line items plus an optional promo code. The result is (true, null)
    /// on 2xx, (false, server message) on a rejection, and (false, null) on an exception.
    /// </summary>
    public async Task<(bool ok, string? error)> CreateOrderAsync(((string ProductId, int Quantity)[] Items, string? PromoCode) order, CancellationToken ct = default)
    {
        try
        {
            // promoCode is left out of the JSON when null, because the payload is serialized with
            // JsonOptions.
            var payload = new { items = order.Items.Select(i => new { productId = i.ProductId, quantity = i.Quantity }), promoCode = order.PromoCode };
            var json = JsonSerializer.Serialize(payload, JsonOptions);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await SendAsync(HttpMethod.Post, "/api/agent/order", content, ct);
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync(ct);
                // Only a top-level string "message" is taken. A rejection without one returns
                // (false, null), the same tuple an exception produces.
                var msg = ExtractMessage(body);
                AgentLogger.Warn($"POST /agent/order failed: HTTP {(int)response.StatusCode} — {msg}");
                return (false, msg);
            }
            return (true, null);
        }
        catch (Exception ex)
        {
            AgentLogger.Warn($"POST /agent/order error: {ex.Message}");
            return (false, null);
        }
    }

    /// <summary>
    /// A null message is left out of the body by JsonOptions. Only whether the status was 2xx is
    /// returned; exceptions become false.
    /// </summary>
    public async Task<bool> RequestAssistAsync(string type, string? message = null, CancellationToken ct = default)
    {
        try
        {
            var json = JsonSerializer.Serialize(new { type, message }, JsonOptions);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await SendAsync(HttpMethod.Post, "/api/agent/assist", content, ct);
            if (!response.IsSuccessStatusCode) AgentLogger.Warn($"POST /agent/assist failed: HTTP {(int)response.StatusCode}");
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            AgentLogger.Warn($"POST /agent/assist error: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Warn-level logging on failure; exceptions propagate to the caller.
    /// </summary>
    public async Task<AgentCustomerStatsDto?> GetCustomerStatsAsync(CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, "/api/agent/customer/stats", null, ct);
        if (!response.IsSuccessStatusCode)
        {
            AgentLogger.Warn($"GET /agent/customer/stats failed: HTTP {(int)response.StatusCode}");
            return null;
        }
        var json = await response.Content.ReadAsStringAsync(ct);
        return DeserializeData<AgentCustomerStatsDto>(json);
    }

    public async Task<AgentPromoDto[]?> GetActivePromosAsync(CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, "/api/agent/promos", null, ct);
        if (!response.IsSuccessStatusCode)
        {
            AgentLogger.Warn($"GET /agent/promos failed: HTTP {(int)response.StatusCode}");
            return null;
        }
        var json = await response.Content.ReadAsStringAsync(ct);
        return DeserializeData<AgentPromoDto[]>(json);
    }

    public async Task<AgentAnnouncementDto[]?> GetActiveAnnouncementsAsync(string? lang = null, CancellationToken ct = default)
    {
        var path = string.IsNullOrEmpty(lang) ? "/api/agent/announcements" : "/api/agent/announcements?lang=" + lang;
        using var response = await SendAsync(HttpMethod.Get, path, null, ct);
        if (!response.IsSuccessStatusCode)
        {
            AgentLogger.Warn($"GET /agent/announcements failed: HTTP {(int)response.StatusCode}");
            return null;
        }
        var json = await response.Content.ReadAsStringAsync(ct);
        return DeserializeData<AgentAnnouncementDto[]>(json);
    }

    /// <summary>
    /// minutes goes into the body as an integer. Results follow CreateOrderAsync: (true, null),
    /// (false, server message) or (false, null) on exceptions.
    /// </summary>
    public async Task<(bool ok, string? error)> ExtendSessionAsync(int minutes, CancellationToken ct = default)
    {
        try
        {
            var json = JsonSerializer.Serialize(new { minutes }, JsonOptions);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await SendAsync(HttpMethod.Post, "/api/agent/session/extend", content, ct);
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync(ct);
                var msg = ExtractMessage(body);
                AgentLogger.Warn($"POST /agent/session/extend failed: HTTP {(int)response.StatusCode} — {msg}");
                return (false, msg);
            }
            return (true, null);
        }
        catch (Exception ex)
        {
            AgentLogger.Warn($"POST /agent/session/extend error: {ex.Message}");
            return (false, null);
        }
    }

    /// <summary>
    /// The backend session id from the last GET /session/current/billing (populated as
    /// a side effect). Feeds the session-end claim so retried end requests carry the
    /// same session id.
    /// </summary>
    public string? LastKnownSessionId { get; private set; }

    /// <summary>
    /// POST /agent/session/end with the given reason. Returns whether the end was
    /// confirmed (2xx). Retries up to four times with 1, 2, 4 s backoff; 400 and 404 stop
    /// immediately. Each request carries the X-End-Request-Id idempotency header and,
    /// when known, X-Session-Id.
    /// </summary>
    public async Task<bool> EndCurrentSessionAsync(string reason, CancellationToken ct = default)
    {
        // A caller joining an in-flight end-intent sends that intent's reason and request id.
        var claim = SessionEndGate.Claim(LastKnownSessionId, reason);
        // When the gate returns an existing intent with a different reason, the mismatch is logged
        // and the earlier reason wins, so concurrent end calls send identical requests.
        if (!claim.IsNew && !string.Equals(claim.Reason, reason, StringComparison.Ordinal))
            AgentLogger.Info($"session/end: '{reason}' joins the in-flight end-intent '{claim.Reason}' for session {claim.SessionId ?? "?"} — sending that reason, not this one.");
        // From here on, every attempt uses the claimed reason and request id, so each retry
        // presents the same X-End-Request-Id to the backend.
        reason = claim.Reason;
        // "D" formats the Guid as 32 hex digits with hyphens. The dictionary is passed to
        // SendAsync and so also applies to its 401 resend.
        var headers = new Dictionary<string, string>
        {
            ["X-End-Request-Id"] = claim.RequestId.ToString("D"),
        };
        // With no known session id only the request-id header is sent. The id comes from the
        // claim, which is seeded from LastKnownSessionId.
        if (!string.IsNullOrEmpty(claim.SessionId))
            headers["X-Session-Id"] = claim.SessionId;

        // Four attempts, with a 1 s wait after the first, 2 s after the second, 4 s after the
        // third and none after the last: at most 7 s of waiting plus up to four request timeouts.
        const int maxAttempts = 4;
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                var json = JsonSerializer.Serialize(new { reason }, JsonOptions);
                // Fresh content per attempt — HttpContent is single-use.
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                // The extra headers reach SendOnceAsync for both the first send and any 401 resend
                // within this attempt.
                using var response = await SendAsync(HttpMethod.Post, "/api/agent/session/end", content, ct, headers);
                if (response.IsSuccessStatusCode)
                {
                    AgentLogger.Info($"session/end ok (reason={reason}, attempt {attempt}).");
                    return true;
                }
                // A rejected request does not get better with retries.
                if (response.StatusCode == HttpStatusCode.BadRequest)
                {
                    AgentLogger.Warn("session/end: request rejected (400) — end not confirmed.");
                    return false;
                }
                // Not deployed — give up.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    AgentLogger.Warn("session/end: endpoint not deployed (404) — giving up.");
                    return false;
                }
                // Any other non-2xx, such as a 5xx or 409, falls through to the backoff and the
                // next attempt.
                AgentLogger.Warn($"POST /agent/session/end failed: HTTP {(int)response.StatusCode} (attempt {attempt}/{maxAttempts}).");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Rethrows only the caller's own cancellation. A timeout without a cancelled ct is
                // caught below and retried.
                throw;
            }
            catch (Exception ex)
            {
                AgentLogger.Warn($"session/end error (attempt {attempt}/{maxAttempts}): {ex.Message}");
            }

            if (attempt < maxAttempts)
            {
                // 1 << (attempt - 1) gives 1, 2 and 4 for attempts 1, 2 and 3. A cancellation
                // during this wait breaks the loop, so the method returns false through the final
                // log instead of throwing, unlike a cancellation during a request.
                try { await Task.Delay(TimeSpan.FromSeconds(1 << (attempt - 1)), ct); } // 1, 2, 4 s
                catch (OperationCanceledException) { break; }
            }
        }
        // Reached after four unconfirmed attempts or after a cancelled wait; both return false.
        AgentLogger.Warn($"session/end did not confirm after {maxAttempts} attempts — the backend stale-offline auto-end will cover it.");
        return false;
    }

    /// <summary>
    /// POST /agent/login-stats. Submits the per-tile login statistics.
    /// </summary>
    public async Task<bool> SaveLoginStatsAsync(List<LoginStatDto> stats, CancellationToken ct = default)
    {
        try
        {
            // The list is sent under the clientStats key, and its Count appears in the success
            // log.
            var json = JsonSerializer.Serialize(new { clientStats = stats }, JsonOptions);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await SendAsync(HttpMethod.Post, "/api/agent/login-stats", content, ct);
            if (response.IsSuccessStatusCode)
            {
                AgentLogger.Info($"login-stats saved ({stats.Count} tiles).");
                return true;
            }
            AgentLogger.Warn($"POST /agent/login-stats failed: HTTP {(int)response.StatusCode}");
            return false;
        }
        catch (Exception ex)
        {
            AgentLogger.Warn($"login-stats save error: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// POST /agent/logs — multipart log upload: the zip under "file", the reason, the
    /// agent version, the dirty-shutdown time when given and, for crash uploads, the fault
    /// metadata. Returns whether the backend accepted it.
    /// </summary>
    public async Task<bool> UploadLogsAsync(byte[] zip, string reason, DateTime? dirtyAt = null, NativeCrashInfo? crash = null, CancellationToken ct = default)
    {
        try
        {
            // Disposing the form also disposes the parts added to it, so the individual contents
            // need no using of their own.
            using var form = new MultipartFormDataContent();
            var fileContent = new ByteArrayContent(zip);
            fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            // The reason is embedded in the file name as well as sent as its own part; a reason of
            // "crash" gives agent-logs-crash.zip.
            form.Add(fileContent, "file", "agent-logs-" + reason + ".zip");
            form.Add(new StringContent(reason), "reason");
            // "o" is the round-trip ISO 8601 format, which keeps fractional seconds and the
            // Kind-dependent offset marker.
            if (dirtyAt.HasValue) form.Add(new StringContent(dirtyAt.Value.ToString("o")), "dirtyShutdownAt");
            // The executing assembly's three-part version, major.minor.build; "0.0.0" when the
            // assembly has no version.
            var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
            form.Add(new StringContent(version), "agentVersion");
            // For a crash, code, address and time are always added; faultModule is added only when
            // it is non-empty.
            if (crash is not null)
            {
                form.Add(new StringContent(crash.Code), "faultCode");
                if (!string.IsNullOrEmpty(crash.Module)) form.Add(new StringContent(crash.Module), "faultModule");
                form.Add(new StringContent(crash.Address), "faultAddress");
                form.Add(new StringContent(crash.TimeUtc), "faultTimeUtc");
            }
            // The form is caller-owned content. SendOnceAsync detaches it before disposing the
            // request, so it survives a 401 resend and is disposed here by the using.
            using var response = await SendAsync(HttpMethod.Post, "/api/agent/logs", form, ct);
            if (response.IsSuccessStatusCode)
            {
                // zip.Length / 1024 is integer division, so 1500 bytes logs as 1KB and anything
                // under 1024 bytes logs as 0KB.
                AgentLogger.Info($"Logs uploaded (reason={reason}, {zip.Length / 1024}KB).");
                return true;
            }
            // A non-2xx is logged only at Debug and returns false; exceptions are logged at Warn.
            AgentLogger.Debug($"POST /agent/logs → HTTP {(int)response.StatusCode} (not deployed?)");
            return false;
        }
        catch (Exception ex)
        {
            AgentLogger.Warn($"log upload failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// POST /agent/content-source/ready with the game share path. Returns whether the
    /// backend acknowledged it; any failure returns false.
    /// </summary>
    public async Task<bool> ReportContentSourceReadyAsync(string gameShareUnc, CancellationToken ct = default)
    {
        try
        {
            // Sent under the key gameShareUnc and left out if null. Any non-2xx or exception gives
            // false.
            var json = JsonSerializer.Serialize(new { gameShareUnc }, JsonOptions);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await SendAsync(HttpMethod.Post, "/api/agent/content-source/ready", content, ct);
            if (!response.IsSuccessStatusCode)
                AgentLogger.Warn($"POST /agent/content-source/ready → {(int)response.StatusCode}");
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            AgentLogger.Warn($"content-source/ready: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// POST /agent/games/{gameId}/manifest — publishes this station's local manifest for a
    /// game. Returns (ok, serverMessage) so the caller can tell a rejection from a
    /// transport failure.
    /// </summary>
    public async Task<(bool ok, string? error)> PublishManifestAsync(string gameId, object body, CancellationToken ct = default)
    {
        try
        {
            // body is typed as object, so System.Text.Json serializes it by its runtime type; any
            // anonymous object or DTO produces its own members.
            var json = JsonSerializer.Serialize(body, JsonOptions);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var resp = await SendAsync(HttpMethod.Post, "/api/agent/games/" + gameId + "/manifest", content, ct);
            if (resp.IsSuccessStatusCode) return (true, null);
            // On a rejection the body is read for a top-level string message, which is returned so
            // the caller can show it.
            var raw = await resp.Content.ReadAsStringAsync(ct);
            var msg = ExtractMessage(raw);
            AgentLogger.Warn($"POST /agent/games/{gameId}/manifest → {(int)resp.StatusCode} — {msg}");
            return (false, msg);
        }
        catch (Exception ex)
        {
            AgentLogger.Warn($"publish manifest: {ex.Message}");
            return (false, null);
        }
    }

    /// <summary>
    /// Shared by the start, end and batch calls. Returns the status, the raw body and the 2xx flag,
    /// and never throws: any exception, cancellation included, gives (0, null, false).
    /// </summary>
    private async Task<(HttpStatusCode status, string? json, bool ok)> PostGameSessionAsync(string action, object payload, CancellationToken ct)
    {
        try
        {
            var json = JsonSerializer.Serialize(payload, JsonOptions);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await SendAsync(HttpMethod.Post, $"/api/agent/game-session/{action}", content, ct);
            // Read the body up front: callers inspect non-2xx payloads.
            var body = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
                AgentLogger.Warn($"POST /agent/game-session/{action} failed: HTTP {(int)response.StatusCode}");
            return (response.StatusCode, body, response.IsSuccessStatusCode);
        }
        catch (Exception ex)
        {
            AgentLogger.Warn($"POST /agent/game-session/{action} error: {ex.Message}");
            return (0, null, false);
        }
    }

    /// <summary>
    /// Shared by most POST bodies. Null members are left out of the JSON. With no naming policy,
    /// keys match member names exactly, which is why the anonymous payloads use camel-case names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// POST /agent/customer/register. Throws AuthException on failure:
    /// 409 = taken, 400 = validation, 429 = slow down, else generic.
    /// </summary>
    public async Task<AuthTokens> RegisterCustomerAsync(string phone, string name, string username, string password, string? code = null, CancellationToken ct = default)
    {
        // A blank code becomes null and is omitted by JsonOptions; a non-blank one is trimmed. The
        // other fields are sent exactly as given.
        var payload = JsonSerializer.Serialize(new
        {
            phone,
            name,
            username,
            password,
            code = string.IsNullOrWhiteSpace(code) ? null : code.Trim(),
        }, JsonOptions);
        using var content = new StringContent(payload, Encoding.UTF8, "application/json");
        // There is no try/catch. Transport and token failures propagate as their own exception
        // types, not as AuthException.
        using var response = await SendAsync(HttpMethod.Post, "/api/agent/customer/register", content, ct);
        if (response.IsSuccessStatusCode)
        {
            var json = await response.Content.ReadAsStringAsync(ct);
            var result = DeserializeData<AuthTokens>(json);
            // A 2xx without a usable access token still fails, as an AuthException carrying the
            // success status code.
            if (result == null || string.IsNullOrEmpty(result.AccessToken))
                throw new AuthException(response.StatusCode, "Регистрация не удалась.");
            return result;
        }
        var body = await response.Content.ReadAsStringAsync(ct);
        // 409 and 400 prefer the server's top-level message and fall back to fixed text. 429 and
        // every other status use fixed text whatever the body says.
        string msg = response.StatusCode switch
        {
            HttpStatusCode.Conflict => ExtractMessage(body) ?? "Телефон или логин уже заняты.",
            HttpStatusCode.TooManyRequests => "Слишком много попыток. Подождите.",
            HttpStatusCode.BadRequest => ExtractMessage(body) ?? "Проверьте введённые данные.",
            _ => "Регистрация не удалась.",
        };
        AgentLogger.Warn($"POST /agent/customer/register failed: HTTP {(int)response.StatusCode} — {msg}");
        throw new AuthException(response.StatusCode, msg);
    }

    /// <summary>
    /// POST /agent/customer/login — exchanges login + password for customer tokens.
    /// Throws AuthException on failure.
    /// </summary>
    public async Task<AuthTokens> CustomerLoginAsync(string login, string password, CancellationToken ct = default)
    {
        var payload = JsonSerializer.Serialize(new { login, password }, JsonOptions);
        using var content = new StringContent(payload, Encoding.UTF8, "application/json");
        // SendAsync treats a 401 as an expired agent token. It renews the token and sends this
        // login once more, so a rejected password is posted twice before the 401 reaches the
        // switch below.
        using var response = await SendAsync(HttpMethod.Post, "/api/agent/customer/login", content, ct);
        if (response.IsSuccessStatusCode)
        {
            var json = await response.Content.ReadAsStringAsync(ct);
            var result = DeserializeData<AuthTokens>(json);
            if (result == null || string.IsNullOrEmpty(result.AccessToken))
                throw new AuthException(response.StatusCode, "Не удалось войти.");
            return result;
        }
        var body = await response.Content.ReadAsStringAsync(ct);
        // Unlike registration, every status except 429 prefers the server's message over the fixed
        // fallback.
        string msg = response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => ExtractMessage(body) ?? "Неверный логин или пароль.",
            HttpStatusCode.TooManyRequests => "Слишком много попыток. Подождите.",
            _ => ExtractMessage(body) ?? "Не удалось войти.",
        };
        AgentLogger.Warn($"POST /agent/customer/login failed: HTTP {(int)response.StatusCode} — {msg}");
        throw new AuthException(response.StatusCode, msg);
    }

    /// <summary>
    /// Outcome of POST /agent/customer/password/request-otp. GatewayDown is a 503.
    /// </summary>
    public enum PasswordOtpResult { Sent, GatewayDown, Error }

    public async Task<(PasswordOtpResult result, string? message)> RequestCustomerPasswordOtpAsync(
        string phone, CancellationToken ct = default)
    {
        try
        {
            var payload = JsonSerializer.Serialize(new { phone }, JsonOptions);
            using var content = new StringContent(payload, Encoding.UTF8, "application/json");
            using var response = await SendAsync(HttpMethod.Post, "/api/agent/customer/password/request-otp", content, ct);
            // Only 503 is singled out as GatewayDown. Every other failure is Error, with the
            // server's message when the body has one.
            if (response.IsSuccessStatusCode) return (PasswordOtpResult.Sent, null);

            var body = await response.Content.ReadAsStringAsync(ct);
            var msg = ExtractMessage(body);
            return response.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable
                ? (PasswordOtpResult.GatewayDown, msg)
                : (PasswordOtpResult.Error, msg);
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, becomes Error, and the exception text is used
            // as the message.
            return (PasswordOtpResult.Error, ex.Message);
        }
    }

    /// <summary>POST /agent/customer/password/set — OTP + new password.</summary>
    public async Task<(bool ok, string? message)> SetCustomerPasswordAsync(
        string phone, string code, string newPassword, CancellationToken ct = default)
    {
        try
        {
            // All three values are sent as given. The result is (true, null) on 2xx, otherwise
            // (false, message), and exceptions yield their own text as the message.
            var payload = JsonSerializer.Serialize(new { phone, code, newPassword }, JsonOptions);
            using var content = new StringContent(payload, Encoding.UTF8, "application/json");
            using var response = await SendAsync(HttpMethod.Post, "/api/agent/customer/password/set", content, ct);
            if (response.IsSuccessStatusCode) return (true, null);

            var body = await response.Content.ReadAsStringAsync(ct);
            var msg = ExtractMessage(body);
            AgentLogger.Warn($"POST /agent/customer/password/set failed: HTTP {(int)response.StatusCode} — {msg}");
            return (false, msg);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Only a top-level string "message" counts. An object-valued message, as in the 402 and 409
    /// envelopes, yields null, and so does any parse failure, an empty body included.
    /// </summary>
    private static string? ExtractMessage(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
                return m.GetString();
        }
        catch
        {
            // Unparseable error body — caller falls back to its generic message.
        }
        return null;
    }

    /// <summary>POST /agent/operator/verify-pin. A 429 yields Ok = false; any other failure
    /// returns null.</summary>
    public async Task<VerifyPinResponse?> VerifyOperatorPinAsync(string pin, CancellationToken ct = default)
    {
        // No try/catch, so exceptions propagate. A 401 here has already passed through SendAsync's
        // agent re-auth and one resend of the PIN before it is logged and returned as null.
        var payload = JsonSerializer.Serialize(new VerifyPinRequest { Pin = pin }, JsonOptions);
        using var content = new StringContent(payload, Encoding.UTF8, "application/json");
        using var response = await SendAsync(HttpMethod.Post, "/api/agent/operator/verify-pin", content, ct);
        if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
        {
            AgentLogger.Warn("verify-pin throttled (429). Slow down.");
            return new VerifyPinResponse { Ok = false };
        }
        if (!response.IsSuccessStatusCode)
        {
            AgentLogger.Warn($"POST /agent/operator/verify-pin failed: HTTP {(int)response.StatusCode}");
            return null;
        }
        var body = await response.Content.ReadAsStringAsync(ct);
        return DeserializeData<VerifyPinResponse>(body);
    }

    /// <summary>Verify-pin outcome that tells a wrong PIN (<see cref="OperatorVerifyOutcome.WrongPin"/>)
    /// apart from an unreachable backend (<see cref="OperatorVerifyOutcome.Unreachable"/>).</summary>
    public async Task<OperatorVerifyOutcome> VerifyOperatorPinDetailedAsync(string pin, CancellationToken ct = default)
    {
        try
        {
            var payload = JsonSerializer.Serialize(new VerifyPinRequest { Pin = pin }, JsonOptions);
            using var content = new StringContent(payload, Encoding.UTF8, "application/json");
            using var response = await SendAsync(HttpMethod.Post, "/api/agent/operator/verify-pin", content, ct);
            // Checks run in order: 429 first, then 401 or 403, then 2xx, and everything else is
            // Unreachable.
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                AgentLogger.Warn("verify-pin throttled (429). Slow down.");
                return OperatorVerifyOutcome.Throttled;
            }
            // A 401 reaches this check only after SendAsync has renewed the agent token and resent
            // the PIN once.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                return OperatorVerifyOutcome.WrongPin;
            if (response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync(ct);
                var result = DeserializeData<VerifyPinResponse>(body);
                // A 2xx whose body says Ok is false, or that does not unwrap, also counts as
                // WrongPin.
                return result?.Ok == true ? OperatorVerifyOutcome.Ok : OperatorVerifyOutcome.WrongPin;
            }
            // Other statuses → unreachable, not "wrong pin".
            AgentLogger.Warn($"verify-pin (detailed) → HTTP {(int)response.StatusCode}; treating as unreachable.");
            return OperatorVerifyOutcome.Unreachable;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            AgentLogger.Debug($"verify-pin (detailed) unreachable: {ex.Message}");
            return OperatorVerifyOutcome.Unreachable;
        }
    }

    /// <summary>
    /// POST /agent/customer/verify-pin — checks the customer's PIN. 404 is reported as
    /// NotDeployed; a 400 body is inspected for the "PIN not set" and "no session" cases.
    /// </summary>
    public async Task<VerifyCustomerPinOutcome> VerifyCustomerPinAsync(
        string customerId, string pin, CancellationToken ct = default)
    {
        // The typed request DTO, not an anonymous object, decides the JSON keys. Null members are
        // omitted by JsonOptions.
        var payload = JsonSerializer.Serialize(new VerifyCustomerPinRequest
        {
            CustomerId = customerId,
            Pin = pin,
        }, JsonOptions);
        using var content = new StringContent(payload, Encoding.UTF8, "application/json");
        using var response = await SendAsync(HttpMethod.Post, "/api/agent/customer/verify-pin", content, ct);
        // Any 2xx is Ok without reading the body. There is no try/catch, so transport and token
        // exceptions propagate.
        if (response.IsSuccessStatusCode) return VerifyCustomerPinOutcome.Ok;
        switch (response.StatusCode)
        {
            // Reached only when the resend after agent re-auth in SendAsync also returned 401.
            case HttpStatusCode.Unauthorized:
                return VerifyCustomerPinOutcome.WrongPin;
            case HttpStatusCode.TooManyRequests:
                return VerifyCustomerPinOutcome.Throttled;
            case HttpStatusCode.NotFound:
                AgentLogger.Warn("POST /agent/customer/verify-pin → 404 (backend endpoint not deployed)");
                return VerifyCustomerPinOutcome.NotDeployed;
            case HttpStatusCode.BadRequest:
                var body = await response.Content.ReadAsStringAsync(ct);
                // Two marker substrings are checked in order, ignoring case. When a body contains
                // both, the PIN-not-set marker wins.
                if (body.Contains("PIN ni o'rnatma", StringComparison.OrdinalIgnoreCase))
                    return VerifyCustomerPinOutcome.PinNotSet;
                if (body.Contains("session yo'q", StringComparison.OrdinalIgnoreCase))
                    return VerifyCustomerPinOutcome.NoSession;
                // The body is logged cut to 200 characters. A 400 that matches neither marker is
                // reported as NetworkError.
                AgentLogger.Warn($"POST /agent/customer/verify-pin → 400: {Truncate(body, 200)}");
                return VerifyCustomerPinOutcome.NetworkError;
            default:
                AgentLogger.Warn($"POST /agent/customer/verify-pin → HTTP {(int)response.StatusCode}");
                return VerifyCustomerPinOutcome.NetworkError;
        }
    }

    /// <summary>
    /// POST /agent/checkin — redeems a reservation confirmation code.
    /// 2xx Ok / 403 or 400 WrongCode / 404 NoReservation / 409 Conflict / 429 Throttled.
    /// </summary>
    public async Task<CheckinOutcome> CheckInWithCodeAsync(string code, CancellationToken ct = default)
    {
        // No try/catch, so exceptions propagate. Any 2xx is Ok without reading the body.
        var payload = JsonSerializer.Serialize(new AgentCheckinRequest { Code = code }, JsonOptions);
        using var content = new StringContent(payload, Encoding.UTF8, "application/json");
        using var response = await SendAsync(HttpMethod.Post, "/api/agent/checkin", content, ct);
        if (response.IsSuccessStatusCode) return CheckinOutcome.Ok;
        switch (response.StatusCode)
        {
            // 403 and 400 both map to WrongCode.
            case HttpStatusCode.Forbidden:
                return CheckinOutcome.WrongCode;
            case HttpStatusCode.NotFound:
                return CheckinOutcome.NoReservation;
            case HttpStatusCode.Conflict:
                return CheckinOutcome.Conflict;
            case HttpStatusCode.BadRequest:
                return CheckinOutcome.WrongCode;
            case HttpStatusCode.TooManyRequests:
                return CheckinOutcome.Throttled;
            default:
                AgentLogger.Warn($"POST /agent/checkin → HTTP {(int)response.StatusCode}");
                return CheckinOutcome.NetworkError;
        }
    }

    /// <summary>
    /// POST /agent/refresh — obtains a fresh agent token pair. Returns null on failure.
    /// </summary>
    public async Task<AgentAuthResponse?> RefreshTokenAsync(CancellationToken ct = default)
    {
        // Sent with no body and the current bearer token, through the same single 401 retry as
        // every other call. There is no try/catch.
        using var response = await SendAsync(HttpMethod.Post, "/api/agent/refresh", null, ct);
        if (!response.IsSuccessStatusCode)
        {
            AgentLogger.Warn($"POST /agent/refresh failed: HTTP {(int)response.StatusCode}");
            return null;
        }
        var json = await response.Content.ReadAsStringAsync(ct);
        return DeserializeData<AgentAuthResponse>(json);
    }

    /// <summary>
    /// GET /agent/version. Current shipping agent version, or null on a non-success status.
    /// </summary>
    public async Task<AgentVersionDto?> GetLatestVersionAsync(CancellationToken ct = default)
    {
        // Logged at Debug on a non-2xx; exceptions propagate.
        using var response = await SendAsync(HttpMethod.Get, "/api/agent/version", null, ct);
        if (!response.IsSuccessStatusCode)
        {
            AgentLogger.Debug($"GET /agent/version → HTTP {(int)response.StatusCode}");
            return null;
        }
        var json = await response.Content.ReadAsStringAsync(ct);
        return DeserializeData<AgentVersionDto>(json);
    }

    /// <summary>
    /// Sends heartbeat. Returns true on 2xx; on failure the body is logged (truncated).
    /// </summary>
    public async Task<bool> SendHeartbeatAsync(HeartbeatRequest request, CancellationToken ct = default)
    {
        // Serialized with JsonOptions, so null heartbeat fields are left out. There is no
        // try/catch, so exceptions reach the caller.
        var json = JsonSerializer.Serialize(request, JsonOptions);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = await SendAsync(HttpMethod.Post, "/api/agent/heartbeat", content, ct);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            // The failure body is logged cut to 300 characters, with a count of the dropped
            // characters.
            AgentLogger.Warn($"POST /agent/heartbeat failed: HTTP {(int)response.StatusCode} — {Truncate(body, 300)}");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Example: a 350-character string with max 300 gives its first 300 characters followed by
    /// "…[+50 chars]". A string of max characters or fewer is returned unchanged.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length > max ? s[..max] + $"…[+{s.Length - max} chars]" : s;

    /// <summary>
    /// Unwraps the response envelope via ApiEnvelope; logs a warning when the body does
    /// not parse for this DTO.
    /// </summary>
    internal static T? DeserializeData<T>(string json)
    {
        // value is whatever TryUnwrap produced. Only ParseFailed is logged; every other non-Value
        // outcome returns silently.
        var outcome = ApiEnvelope.TryUnwrap<T>(json, out var value);
        if (outcome == ApiEnvelope.Outcome.ParseFailed)
            AgentLogger.Warn($"DeserializeData<{typeof(T).Name}> failed: response body is not valid JSON for this DTO.");
        return value;
    }

    /// <summary>
    /// Token, one send, and on a 401 one more send with a renewed token. A second 401 is returned
    /// to the caller as it is. The extra headers apply to both sends.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent? content, CancellationToken ct, IReadOnlyDictionary<string, string>? extraHeaders = null)
    {
        // Runs before every request. An empty token throws InvalidOperationException, which the
        // methods with try/catch turn into their failure result.
        var token = await _auth.EnsureValidAsync(ct);
        if (string.IsNullOrEmpty(token))
            throw new InvalidOperationException("No agent token — agentKey may be missing.");

        var response = await SendOnceAsync(method, path, content, token, ct, extraHeaders);
        if (response.StatusCode != HttpStatusCode.Unauthorized)
            return response;

        // The first response is disposed here because only the resend's response is returned.
        response.Dispose();
        AgentLogger.Info("401 from agent endpoint — re-authenticating and retrying.");
        // This overload receives the token that just got the 401, rather than only the
        // cancellation token used above.
        token = await _auth.EnsureValidAsync(token, ct);
        if (string.IsNullOrEmpty(token))
            throw new InvalidOperationException("Re-auth failed — no token after retry.");

        // Sends the same content object again. This works only because SendOnceAsync detaches the
        // content before disposing its request.
        return await SendOnceAsync(method, path, content, token, ct, extraHeaders);
    }

    private async Task<HttpResponseMessage> SendOnceAsync(HttpMethod method, string path, HttpContent? content, string token, CancellationToken ct, IReadOnlyDictionary<string, string>? extraHeaders = null)
    {
        // Every path starts with '/', so trailing slashes are trimmed from the base URL to avoid a
        // double slash.
        var baseUrl = _config.Current.ServerUrl.TrimEnd('/');
        // A new request message per send, so a resend after re-auth carries the renewed token in
        // its own Authorization header.
        using var request = new HttpRequestMessage(method, baseUrl + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // TryAddWithoutValidation adds each header without format checks, so values such as the
        // session id are passed through exactly as given.
        if (extraHeaders != null)
            foreach (var kv in extraHeaders) request.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
        if (content != null)
            request.Content = content;
        try
        {
            // The send time is taken before the request and the receive time after it, so
            // ServerClock gets both ends of the round trip along with the server's Date header.
            var sentUtc = DateTime.UtcNow;
            var response = await HttpTimeouts.SendTimeoutAwareAsync(_http, request, ct);
            // Only successful responses that carry a Date header are observed.
            if (response.IsSuccessStatusCode && response.Headers.Date is { } serverDate)
                ServerClock.Observe(serverDate, sentUtc, DateTime.UtcNow);
            return response;
        }
        finally
        {
            // Detach the content before disposing the request so the caller-owned content
            // survives for the 401 retry.
            request.Content = null;
            // The request is disposed on every path, including exceptions, after its content has
            // been detached.
            request.Dispose();
        }
    }
}
