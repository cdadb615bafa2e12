using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;

namespace mimeNo.Core.Services;

/// <summary>
/// Agent auth flow.
///
/// Flow:
///   1. POST /api/agent/auth with agentKey → accessToken.
///   2. Cache token in memory.
///   3. On every browser/agent request: EnsureValidAsync()
///        - token still fresh → return immediately
///        - token stale       → try /api/agent/refresh, then AuthenticateAsync()
///
/// No background refresh timer — refresh is lazy and on-demand.
/// </summary>
public sealed class AgentAuthService
{
    private readonly ConfigManager _config;
    private readonly HttpClient _http;
    private readonly SemaphoreSlim _gate = new(1, 1);
    // Source of truth for "how long ago did we receive the current token".
    // Uses Environment.TickCount64 instead of DateTimeOffset.UtcNow so a
    // wall-clock step can't blow the freshness window.
    private long _tokenReceivedTick;
    // Lifetime of the current token (JWT exp - iat), used for refresh scheduling.
    private TimeSpan? _tokenLifetime;

    public string? CurrentToken { get; private set; }
    public DateTimeOffset? ExpiresAt { get; private set; }
    public string? StationId { get; private set; }

    public bool IsConfigured => !string.IsNullOrWhiteSpace(_config.Current.AgentKey);

    public AgentAuthService(ConfigManager config)
    {
        _config = config;
        _http = new HttpClient(new HttpLoggingHandler()) { Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <summary>
    /// Public refresh-on-demand API.
    ///
    /// Fast path: if the cached token is still good (NeedsRefresh ⇒ false),
    /// return it without taking the gate — keeps every API call lock-free
    /// during normal operation. Slow path: take the gate, then call the token
    /// refresh endpoint first (one POST vs a full re-auth) and fall back to
    /// agent-key auth only if the refresh fails.
    ///
    /// When <paramref name="staleToken"/> is supplied (a caller just observed
    /// this exact token being rejected), the gate handler re-checks state and
    /// skips its own refresh if a peer already installed a newer token —
    /// preventing a thundering herd of /api/agent/auth + /api/agent/refresh
    /// calls when many in-flight requests fail at once.
    /// </summary>
    public Task<string?> EnsureValidAsync(CancellationToken ct = default)
        => EnsureValidAsync(null, ct);

    public async Task<string?> EnsureValidAsync(string? staleToken, CancellationToken ct = default)
    {
        // Without a key this returns null instead of throwing, unlike AuthenticateAsync.
        if (!IsConfigured) return null;

        // Fast path: already valid. Only taken when there is no stale-token
        // retry in play — otherwise we'd return the same stale value the
        // caller just saw rejected.
        if (staleToken is null && !NeedsRefresh()) return CurrentToken;

        // The wait sits outside the try, so a cancelled wait throws without releasing a slot it
        // never took.
        await _gate.WaitAsync(ct);
        try
        {
            if (staleToken is not null)
            {
                // Another request already won the race and rotated the token –
                // hand back the new value without a network round trip.
                if (!string.Equals(CurrentToken, staleToken, StringComparison.Ordinal))
                    return CurrentToken;
                // Clearing here also empties CurrentToken, so the refresh attempt below is skipped
                // and a token the server just rejected goes straight to /api/agent/auth.
                Invalidate();
            }

            // Re-check inside the gate; another caller may have refreshed while we waited.
            if (!NeedsRefresh()) return CurrentToken;

            // Try the cheap refresh first when we still hold a token. Falls
            // back to full auth only when refresh fails.
            if (!string.IsNullOrEmpty(CurrentToken) && await TryRefreshAsync(ct)) return CurrentToken;

            // A failure here throws AgentAuthException out of EnsureValidAsync. The finally block
            // still releases the gate.
            await AuthenticateAsync(ct);
            return CurrentToken;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// POST /api/agent/refresh with the current token as Bearer. Returns true
    /// when a new accessToken is installed; false when the server rejected the
    /// current token and we need a full re-authentication. Treated as
    /// best-effort: any HTTP error or network blip returns false so the caller
    /// falls back to full auth.
    /// </summary>
    private async Task<bool> TryRefreshAsync(CancellationToken ct)
    {
        if (string.IsNullOrEmpty(CurrentToken)) return false;

        // Trimming the slash avoids a double slash before the path.
        var serverUrl = _config.Current.ServerUrl.TrimEnd('/');
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, serverUrl + "/api/agent/refresh");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", CurrentToken);
            using var response = await HttpTimeouts.SendTimeoutAwareAsync(_http, request, ct);
            if (!response.IsSuccessStatusCode)
            {
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    // Don't log a bare 401: the body says WHICH rejection this is.
                    AgentLogger.Info("agent/refresh 401 — " +
                                     Truncate(await response.Content.ReadAsStringAsync(ct), 200) +
                                     ". Clearing cached token, falling back to /agent/auth.");
                    // A 401 drops the cached token. Other failures keep it, and the caller moves
                    // on to full auth either way.
                    Invalidate();
                }
                else
                    AgentLogger.Info($"agent/refresh failed: HTTP {(int)response.StatusCode} — will fall back to full auth");
                return false;
            }

            var authResponse = AgentApiClient.DeserializeData<AgentAuthResponse>(
                await response.Content.ReadAsStringAsync(ct));
            // A 2xx reply without a usable token also falls back to full auth, and the current
            // token is kept.
            if (authResponse is null || string.IsNullOrEmpty(authResponse.AccessToken)) return false;

            SetToken(authResponse.AccessToken);
            AgentLogger.Info("Agent token refreshed — valid until " +
                             (ExpiresAt?.ToString("HH:mm:ss") ?? "<no-exp>") + " UTC.");
            return true;
        }
        catch (Exception ex)
        {
            // Network failure / timeout — don't invalidate the cached token.
            AgentLogger.Warn("agent/refresh threw: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Authentication-focused API: POST /api/agent/auth.
    /// Stores the JWT verbatim; never auto-signs out, never clears config.
    /// </summary>
    public async Task AuthenticateAsync(CancellationToken ct = default)
    {
        var agentKey = _config.Current.AgentKey;
        if (string.IsNullOrWhiteSpace(agentKey))
            throw new InvalidOperationException("AgentKey is not configured.");

        var serverUrl = _config.Current.ServerUrl.TrimEnd('/');
        var body = new StringContent(
            JsonSerializer.Serialize(new { agentKey }),
            Encoding.UTF8, "application/json");

        var response = await HttpTimeouts.PostTimeoutAwareAsync(_http, serverUrl + "/api/agent/auth", body, ct);
        var raw = await response.Content.ReadAsStringAsync(ct);

        if (!response.IsSuccessStatusCode)
        {
            AgentLogger.Warn($"Agent auth failed: HTTP {(int)response.StatusCode} — {Truncate(raw, 200)}");
            // The raw body becomes the exception message, which is what IsKeyUnknown parses as
            // JSON.
            throw new AgentAuthException(response.StatusCode, raw);
        }

        AgentAuthResponse authResponse = AgentApiClient.DeserializeData<AgentAuthResponse>(raw)
            ?? throw new AgentAuthException(response.StatusCode, "Empty response");

        if (string.IsNullOrEmpty(authResponse.AccessToken))
            throw new AgentAuthException(response.StatusCode, "Empty accessToken");

        // Log a summary so operational logs show the token expiry.
        SetToken(authResponse.AccessToken);
        AgentLogger.Info($"Agent authenticated — stationId={StationId ?? "?"} token valid until {ExpiresAt?.ToString("HH:mm:ss") ?? "<no-exp>"} UTC.");
    }

    private void SetToken(string accessToken)
    {
        CurrentToken = accessToken;
        ExpiresAt = TokenManager.TryGetExpiry(accessToken);
        StationId = TryGetStationId(accessToken);
        _tokenLifetime = TryGetLifetime(accessToken);
        // The tick is stamped last, so the freshness window starts when every token field is in
        // place.
        _tokenReceivedTick = Environment.TickCount64;
    }

    // Clears the cached token so the next EnsureValidAsync forces re-auth.
    public void Invalidate()
    {
        CurrentToken = null;
        ExpiresAt = null;
        StationId = null;
        _tokenLifetime = null;
        _tokenReceivedTick = 0;
    }

    private static string? TryGetStationId(string jwt)
    {
        try
        {
            var parts = jwt.Split('.');
            // A JWT must have exactly three dot-separated parts; anything else yields null instead
            // of throwing.
            if (parts.Length != 3) return null;
            using var doc = JsonDocument.Parse(Base64UrlDecode(parts[1]));
            // A non-string "sub" makes GetString throw, and the catch turns that into null.
            return doc.RootElement.TryGetProperty("sub", out var sub) ? sub.GetString() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Token lifetime = `jwt.exp - jwt.iat`. That's the number that drives
    /// refresh scheduling in NeedsRefresh.
    /// </summary>
    private static TimeSpan? TryGetLifetime(string jwt)
    {
        try
        {
            var parts = jwt.Split('.');
            if (parts.Length != 3) return null;
            using var doc = JsonDocument.Parse(Base64UrlDecode(parts[1]));
            var root = doc.RootElement;
            if (!root.TryGetProperty("exp", out var exp) || !root.TryGetProperty("iat", out var iat)) return null;
            // A fractional or string exp/iat fails TryGetInt64 and yields null.
            if (!exp.TryGetInt64(out var expSec) || !iat.TryGetInt64(out var iatSec)) return null;
            var seconds = expSec - iatSec;
            // Example: iat 1000 and exp 4600 give 3600 s. exp at or before iat gives null, and
            // NeedsRefresh then uses the exp check.
            return seconds > 0 ? TimeSpan.FromSeconds(seconds) : null;
        }
        catch { return null; }
    }

    private static byte[] Base64UrlDecode(string input)
    {
        var s = input.Replace('-', '+').Replace('_', '/');
        // Remainder 2 needs "==" and remainder 3 needs "=". A remainder of 1 is never valid, so
        // FromBase64String throws and the callers' catch returns null.
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        return Convert.FromBase64String(s);
    }

    private bool NeedsRefresh()
    {
        if (string.IsNullOrEmpty(CurrentToken)) return true;

        // Base the freshness window on LOCAL receipt time
        // (_tokenReceivedTick = Environment.TickCount64) rather than the
        // server `exp`, so clock differences between host and server don't
        // force needless re-auth.
        //
        //   tokenLife > 60s         → refresh at lifetime - 60s of elapsed
        //                             TickCount64.
        //   otherwise               → fall back to the exp-based check.
        if (_tokenLifetime is { } life && life > TimeSpan.FromSeconds(60) && _tokenReceivedTick != 0)
        {
            // Elapsed time comes from the monotonic tick count, so it cannot go negative when the
            // wall clock is changed. The subtraction is unchecked on ulong, so it cannot throw
            // even in a checked context.
            long elapsedMs = (long)unchecked((ulong)Environment.TickCount64 - (ulong)_tokenReceivedTick);
            // Example: a 3600 s lifetime refreshes once 3,540,000 ms have elapsed since receipt.
            long thresholdMs = (long)(life - TimeSpan.FromSeconds(60)).TotalMilliseconds;
            return elapsedMs >= thresholdMs;
        }

        if (ExpiresAt is null) return false; // assume long-lived, trust it until 401
        // Wall-clock fallback: refresh once exp is 60 s away or already past.
        return ExpiresAt.Value - DateTimeOffset.UtcNow <= TimeSpan.FromSeconds(60);
    }

    /// <summary>
    /// Truncated body preview for log readability without losing the leading
    /// envelope (error JSON from /agent/refresh and /agent/auth).
    /// </summary>
    private static string Truncate(string s, int max) =>
        s.Length <= max ? s : s[..max] + $"…[+{s.Length - max} chars]";
}

public sealed class AgentAuthException : Exception
{
    public HttpStatusCode StatusCode { get; }
    public AgentAuthException(HttpStatusCode statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    /// <summary>
    /// True only when the agent key itself has been rejected by the server
    /// (message "Agent key yaroqsiz") — i.e. auth genuinely failed, not a
    /// transient failure. Gives the connection log a stable predicate so it
    /// only reports a fatal authentication failure on genuine key rejections.
    /// </summary>
    public bool IsKeyUnknown
    {
        get
        {
            try
            {
                // A message that is not JSON, such as "Empty response", throws here and reads as
                // false.
                using var doc = JsonDocument.Parse(Message);
                return doc.RootElement.TryGetProperty("message", out var m) &&
                       string.Equals(m.GetString(), "Agent key yaroqsiz", StringComparison.Ordinal);
            }
            catch { return false; }
        }
    }
}
