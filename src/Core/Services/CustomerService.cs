/*
 * Wraps the server's customer API for the signed-in web user: settings, sessions, orders,
 * transactions, rewards, tournaments, notifications, per-game config sync, identity and PIN. Each
 * method rebuilds its URL from the configured server address, sends the request through the shared
 * client and the HttpTimeouts helpers, and unwraps the Data field of the JSON envelope. Most
 * methods never throw; they log and return null, false or an error tuple. GetIdentityAsync instead
 * reports a status and lets only caller cancellation escape, and GetMeAsync throws on any failure.
 * The config-sync commit sends a blob id along with the same game key, size and hash fields that
 * the upload-url request sends.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;

namespace mimeNo.Core.Services
{
    /// <summary>
    /// Customer (web-user) API client. Uses the device agent's authenticated HTTP handler.
    /// </summary>
    public class CustomerService
    {
        /// <summary>
        /// One client for the life of this service, so every call shares the authenticated handler
        /// and the 15 second timeout set in the constructor.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// Read through Current on every call, so a changed server URL applies to the next request
        /// without rebuilding this service.
        /// </summary>
        private readonly ConfigManager _config;

        // Omits null properties so a partial update only sends the fields it sets.
        private static readonly JsonSerializerOptions DropNull = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// The handler gets both config and tokens, so each request goes out with credentials the
        /// handler provides; HttpClient.Timeout caps each request at 15 seconds.
        /// </summary>
        public CustomerService(ConfigManager config, TokenManager tokens)
        {
            _config = config;
            _http = new HttpClient(new AuthenticatedHttpHandler(config, tokens))
            {
                Timeout = TimeSpan.FromSeconds(15)
            };
        }

        /// <summary>
        /// Returns null on a non-2xx status, on any exception (network or JSON), or when the body
        /// is JSON null, so callers cannot tell a failure from absent data.
        /// CustomerSettingsPlan.Decide accepts this nullable result and maps null to
        /// SettingsToApply.Nothing.
        /// </summary>
        public async Task<CustomerSettingsDto?> GetSettingsAsync()
        {
            try
            {
                var url = _config.Current.ServerUrl.TrimEnd('/') + "/api/customer/settings";
                using var resp = await HttpTimeouts.GetTimeoutAwareAsync(_http, url);
                if (!resp.IsSuccessStatusCode)
                {
                    AgentLogger.Warn($"GET /customer/settings → {(int)resp.StatusCode}");
                    return null;
                }
                var body = await resp.Content.ReadAsStringAsync();
                // The null-conditional turns a body of "null" into a null result instead of
                // throwing.
                return JsonSerializer.Deserialize<DataEnvelope<CustomerSettingsDto>>(body)?.Data;
            }
            catch (Exception ex)
            {
                AgentLogger.Warn("GetSettings: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The caller builds the partial object, and DropNull omits its null properties. For
        /// example, new { volume = 40, language = (string?)null } is sent as {"volume":40}, leaving
        /// language unchanged on the server. Returns true only for a 2xx status and false on any
        /// exception.
        /// </summary>
        public async Task<bool> SaveSettingsAsync(object partial)
        {
            try
            {
                var url = _config.Current.ServerUrl.TrimEnd('/') + "/api/customer/settings";
                // No naming policy is set, so the JSON keys are the partial object's property
                // names exactly as written.
                var json = JsonSerializer.Serialize(partial, DropNull);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var resp = await HttpTimeouts.PutTimeoutAwareAsync(_http, url, content);
                if (!resp.IsSuccessStatusCode)
                    AgentLogger.Warn($"PUT /customer/settings → {(int)resp.StatusCode}");
                return resp.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                AgentLogger.Warn("SaveSettings: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// page and limit go into the query string as given, with no range check and, unlike the
        /// orders and transactions calls, no defaults.
        /// </summary>
        public async Task<PaginatedResult<CustomerSessionDto>?> GetSessionsAsync(int page, int limit)
        {
            try
            {
                var url = $"{_config.Current.ServerUrl.TrimEnd('/')}/api/customer/sessions?page={page}&limit={limit}";
                using var resp = await HttpTimeouts.GetTimeoutAwareAsync(_http, url);
                if (!resp.IsSuccessStatusCode)
                {
                    AgentLogger.Warn($"GET /customer/sessions → {(int)resp.StatusCode}");
                    return null;
                }
                var body = await resp.Content.ReadAsStringAsync();
                return JsonSerializer.Deserialize<DataEnvelope<PaginatedResult<CustomerSessionDto>>>(body)?.Data;
            }
            catch (Exception ex)
            {
                AgentLogger.Warn("GetSessions: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Defaults to the first page of 20. Failure handling is the same as the other list calls:
        /// null on a non-2xx status or on any exception.
        /// </summary>
        public async Task<PaginatedResult<CustomerOrderDto>?> GetOrdersAsync(int page = 1, int limit = 20)
        {
            try
            {
                var url = $"{_config.Current.ServerUrl.TrimEnd('/')}/api/customer/orders?page={page}&limit={limit}";
                using var resp = await HttpTimeouts.GetTimeoutAwareAsync(_http, url);
                if (!resp.IsSuccessStatusCode)
                {
                    AgentLogger.Warn($"GET /customer/orders → {(int)resp.StatusCode}");
                    return null;
                }
                var body = await resp.Content.ReadAsStringAsync();
                return JsonSerializer.Deserialize<DataEnvelope<PaginatedResult<CustomerOrderDto>>>(body)?.Data;
            }
            catch (Exception ex)
            {
                AgentLogger.Warn("GetOrders: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Same request and failure pattern as GetOrdersAsync, against the transactions endpoint.
        /// </summary>
        public async Task<PaginatedResult<CustomerTransactionDto>?> GetTransactionsAsync(int page = 1, int limit = 20)
        {
            try
            {
                var url = $"{_config.Current.ServerUrl.TrimEnd('/')}/api/customer/transactions?page={page}&limit={limit}";
                using var resp = await HttpTimeouts.GetTimeoutAwareAsync(_http, url);
                if (!resp.IsSuccessStatusCode)
                {
                    AgentLogger.Warn($"GET /customer/transactions → {(int)resp.StatusCode}");
                    return null;
                }
                var body = await resp.Content.ReadAsStringAsync();
                return JsonSerializer.Deserialize<DataEnvelope<PaginatedResult<CustomerTransactionDto>>>(body)?.Data;
            }
            catch (Exception ex)
            {
                AgentLogger.Warn("GetTransactions: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns (true, null) on 2xx. On a non-2xx status the error is "HTTP " plus the code, for
        /// example "HTTP 409"; on an exception it is the exception message. Nothing is thrown.
        /// </summary>
        public async Task<(bool Ok, string? Error)> RedeemRewardAsync(string rewardId)
        {
            try
            {
                // Escaping keeps the id a single path segment: an id of "a b/c" becomes
                // "a%20b%2Fc", so it cannot add path levels.
                var url = _config.Current.ServerUrl.TrimEnd('/') + "/api/customer/rewards/" + Uri.EscapeDataString(rewardId) + "/redeem";
                // An empty JSON object is sent so the POST carries a body with a JSON content type
                // even though no fields are needed.
                using var content = new StringContent("{}", Encoding.UTF8, "application/json");
                using var resp = await HttpTimeouts.PostTimeoutAwareAsync(_http, url, content);
                if (resp.IsSuccessStatusCode)
                    return (true, null);
                AgentLogger.Warn($"POST /customer/rewards/{rewardId}/redeem → {(int)resp.StatusCode}");
                return (false, $"HTTP {(int)resp.StatusCode}");
            }
            catch (Exception ex)
            {
                AgentLogger.Warn("RedeemReward: " + ex.Message);
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Requests an upload URL for one per-game launcher config file, or null on failure.
        /// <c>POST /customer/config-sync/upload-url</c>.
        /// </summary>
        public async Task<ConfigUploadUrlResult?> RequestConfigUploadUrlAsync(string gameKey, long sizeBytes, string sha256)
        {
            try
            {
                var url = _config.Current.ServerUrl.TrimEnd('/') + "/api/customer/config-sync/upload-url";
                // The anonymous object puts sizeBytes under the key "size"; gameKey and sha256
                // keep their parameter names as JSON keys.
                var json = JsonSerializer.Serialize(new { gameKey, size = sizeBytes, sha256 });
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var resp = await HttpTimeouts.PostTimeoutAwareAsync(_http, url, content);
                if (!resp.IsSuccessStatusCode)
                {
                    // Config-sync failures are logged at Debug rather than Warn, unlike the
                    // account calls above.
                    AgentLogger.Debug($"POST config-sync/upload-url ({gameKey}) → {(int)resp.StatusCode}");
                    return null;
                }
                var body = await resp.Content.ReadAsStringAsync();
                return JsonSerializer.Deserialize<DataEnvelope<ConfigUploadUrlResult>>(body)?.Data;
            }
            catch (Exception ex)
            {
                AgentLogger.Debug("RequestConfigUploadUrl: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Commits an uploaded per-game config blob. <c>POST /customer/config-sync/commit</c>.
        /// </summary>
        public async Task<bool> CommitConfigAsync(string blobId, string gameKey, long sizeBytes, string sha256)
        {
            try
            {
                var url = _config.Current.ServerUrl.TrimEnd('/') + "/api/customer/config-sync/commit";
                // The commit repeats the game key, size and hash from the upload-url request and
                // adds the blob id.
                var json = JsonSerializer.Serialize(new { blobId, gameKey, size = sizeBytes, sha256 });
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var resp = await HttpTimeouts.PostTimeoutAwareAsync(_http, url, content);
                if (!resp.IsSuccessStatusCode)
                    AgentLogger.Debug($"POST config-sync/commit ({gameKey}) → {(int)resp.StatusCode}");
                // The result is false on both a non-2xx status and an exception, so the caller
                // sees one failure value for either cause.
                return resp.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                AgentLogger.Debug("CommitConfig: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Fetches the server's list of per-game launcher config blobs for this account.
        /// <c>GET /customer/config-sync</c>.
        /// </summary>
        public async Task<ConfigBlobDto[]?> GetConfigBlobsAsync()
        {
            try
            {
                var url = _config.Current.ServerUrl.TrimEnd('/') + "/api/customer/config-sync";
                using var resp = await HttpTimeouts.GetTimeoutAwareAsync(_http, url);
                if (!resp.IsSuccessStatusCode)
                {
                    AgentLogger.Debug($"GET config-sync → {(int)resp.StatusCode}");
                    return null;
                }
                var body = await resp.Content.ReadAsStringAsync();
                // A null result means the request failed, while an empty array means the server
                // listed no blobs; callers can tell the two apart.
                return JsonSerializer.Deserialize<DataEnvelope<ConfigBlobDto[]>>(body)?.Data;
            }
            catch (Exception ex)
            {
                AgentLogger.Debug("GetConfigBlobs: " + ex.Message);
                return null;
            }
        }

        public async Task<CustomerNotificationsResult?> GetNotificationsAsync(bool unreadOnly = false, int limit = 20)
        {
            try
            {
                // The flag is written out as "true" or "false" because bool.ToString would give
                // "True" or "False".
                var url = $"{_config.Current.ServerUrl.TrimEnd('/')}/api/customer/notifications?unreadOnly={(unreadOnly ? "true" : "false")}&limit={limit}";
                using var resp = await HttpTimeouts.GetTimeoutAwareAsync(_http, url);
                if (!resp.IsSuccessStatusCode)
                {
                    AgentLogger.Debug($"GET /customer/notifications → {(int)resp.StatusCode}");
                    return null;
                }
                var body = await resp.Content.ReadAsStringAsync();
                return JsonSerializer.Deserialize<DataEnvelope<CustomerNotificationsResult>>(body)?.Data;
            }
            catch (Exception ex)
            {
                AgentLogger.Debug("GetNotifications: " + ex.Message);
                return null;
            }
        }

        /// <summary>Marks specific notification ids as read, or all if ids is null or empty.</summary>
        public async Task MarkNotificationsReadAsync(System.Collections.Generic.IReadOnlyList<string>? ids = null)
        {
            // Returns nothing: a failed status or an exception is only logged, so callers get no
            // signal that marking failed.
            try
            {
                var url = _config.Current.ServerUrl.TrimEnd('/') + "/api/customer/notifications/read";
                // A null or empty list sends {"all":true}, so passing an empty list marks every
                // notification read rather than none; otherwise the body is {"ids":[...]}.
                var body = ids == null || ids.Count == 0
                    ? JsonSerializer.Serialize(new { all = true })
                    : JsonSerializer.Serialize(new { ids });
                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                using var resp = await HttpTimeouts.PostTimeoutAwareAsync(_http, url, content);
                if (!resp.IsSuccessStatusCode)
                    AgentLogger.Debug($"POST /customer/notifications/read → {(int)resp.StatusCode}");
            }
            catch (Exception ex)
            {
                AgentLogger.Debug("MarkNotificationsRead: " + ex.Message);
            }
        }

        /// <summary>
        /// Same contract as RedeemRewardAsync: (true, null) on 2xx, otherwise an "HTTP code" string
        /// or the exception message.
        /// </summary>
        public async Task<(bool Ok, string? Error)> RegisterTournamentAsync(string tournamentId)
        {
            try
            {
                var url = _config.Current.ServerUrl.TrimEnd('/') + "/api/customer/tournaments/" + Uri.EscapeDataString(tournamentId) + "/register";
                using var content = new StringContent("{}", Encoding.UTF8, "application/json");
                using var resp = await HttpTimeouts.PostTimeoutAwareAsync(_http, url, content);
                if (resp.IsSuccessStatusCode)
                    return (true, null);
                AgentLogger.Warn($"POST /customer/tournaments/{tournamentId}/register → {(int)resp.StatusCode}");
                return (false, $"HTTP {(int)resp.StatusCode}");
            }
            catch (Exception ex)
            {
                AgentLogger.Warn("RegisterTournament: " + ex.Message);
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Outcome of a customer identity probe.
        /// </summary>
        public enum IdentityStatus
        {
            /// <summary>
            /// Returned only for a 2xx response whose profile has a non-empty Id.
            /// </summary>
            Ok,
            Transient,      // network failure or unexpected response
            Unauthorized,   // 401/403
            NotFound,       // 404
            Rejected,       // 400/422
        }

        /// <summary>
        /// Customer identity probe with explicit status discrimination. Distinguishes
        /// "server said no" (Unauthorized/NotFound/Rejected) from "couldn't reach server
        /// or server failed mid-flight" (Transient).
        /// </summary>
        public async Task<(IdentityStatus Status, CustomerProfile? Profile, long LatencyMs)> GetIdentityAsync(CancellationToken ct)
        {
            // The stopwatch starts before the request, and every returned tuple reads it, so
            // LatencyMs covers the request and, on success, the body read and parse.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var url = _config.Current.ServerUrl.TrimEnd('/') + "/api/customer/auth/me?view=identity";
            try
            {
                using var response = await HttpTimeouts.GetTimeoutAwareAsync(_http, url, ct);

                // The specific codes are checked before IsSuccessStatusCode so that each maps to
                // its own status. Any other non-2xx code, for example 500 or 503, falls through to
                // Transient.
                int code = (int)response.StatusCode;
                if (code == 401 || code == 403)
                    return (IdentityStatus.Unauthorized, null, sw.ElapsedMilliseconds);
                if (code == 404)
                    return (IdentityStatus.NotFound, null, sw.ElapsedMilliseconds);
                if (code == 400 || code == 422)
                    return (IdentityStatus.Rejected, null, sw.ElapsedMilliseconds);
                if (!response.IsSuccessStatusCode)
                    return (IdentityStatus.Transient, null, sw.ElapsedMilliseconds);

                var raw = await response.Content.ReadAsStringAsync(ct);
                var envelope = JsonSerializer.Deserialize<DataEnvelope<CustomerProfile>>(raw);
                // A 2xx reply with no data or an empty Id is treated as Transient rather than Ok,
                // so the caller does not accept a profile it cannot identify.
                if (envelope?.Data == null || string.IsNullOrEmpty(envelope.Data.Id))
                    return (IdentityStatus.Transient, null, sw.ElapsedMilliseconds);

                return (IdentityStatus.Ok, envelope.Data, sw.ElapsedMilliseconds);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw; // caller cancelled — propagate
            }
            catch (Exception ex)
            {
                // Any other exception, including a cancellation that did not come from ct (such as
                // a client timeout), is reported as Transient instead of being thrown.
                AgentLogger.Warn("GET /customer/auth/me?view=identity: " + ex.Message);
                return (IdentityStatus.Transient, null, sw.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Unlike the other methods, failures propagate. A non-2xx status throws
        /// HttpRequestException with the code, a null envelope or missing Data throws
        /// InvalidOperationException, and network and JSON exceptions pass through unchanged.
        /// </summary>
        public async Task<CustomerProfile> GetMeAsync()
        {
            var url = _config.Current.ServerUrl.TrimEnd('/') + "/api/customer/auth/me";
            var response = await HttpTimeouts.GetTimeoutAwareAsync(_http, url);
            // The body is read before the status check; on a failed status it is not used.
            var json = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                AgentLogger.Warn($"GetMe failed: HTTP {(int)response.StatusCode}");
                throw new HttpRequestException($"HTTP {(int)response.StatusCode}");
            }
            // Only Data being non-null is checked here; unlike GetIdentityAsync, an empty Id is
            // not rejected.
            var envelope = JsonSerializer.Deserialize<DataEnvelope<CustomerProfile>>(json)
                           ?? throw new InvalidOperationException("Empty response");
            if (envelope.Data == null)
                throw new InvalidOperationException("Missing profile data");
            AgentLogger.Info($"Profile loaded: {envelope.Data.Username} ({envelope.Data.Tier})");
            return envelope.Data;
        }

        /// <summary>
        /// POST /api/customer/auth/me/pin — sets the customer's PIN; the current password is sent
        /// in the body. Returns Ok / Unauthorized (400/401) / NetworkError / NotDeployed (404).
        /// </summary>
        public async Task<SetCustomerPinOutcome> SetPinAsync(string pin, string currentPassword)
        {
            // Building the payload and the content is outside the try, so only the send itself is
            // turned into NetworkError.
            var url = _config.Current.ServerUrl.TrimEnd('/') + "/api/customer/auth/me/pin";
            var payload = JsonSerializer.Serialize(new SetCustomerPinRequest
            {
                Pin = pin,
                CurrentPassword = currentPassword
            });
            using var content = new StringContent(payload, Encoding.UTF8, "application/json");
            HttpResponseMessage response;
            try
            {
                // Assigned inside the try and disposed by the using block below, so the response
                // is released on every return path after a successful send.
                response = await HttpTimeouts.PostTimeoutAwareAsync(_http, url, content);
            }
            catch (Exception ex)
            {
                AgentLogger.Warn("SetPin network failure: " + ex.Message);
                return SetCustomerPinOutcome.NetworkError;
            }

            using (response)
            {
                if (response.IsSuccessStatusCode)
                    return SetCustomerPinOutcome.Ok;

                // 400 and 401 both map to Unauthorized. Any other non-2xx code, for example 403 or
                // 500, reaches the default branch and is reported as NetworkError.
                switch (response.StatusCode)
                {
                    case System.Net.HttpStatusCode.BadRequest:
                    case System.Net.HttpStatusCode.Unauthorized:
                        return SetCustomerPinOutcome.Unauthorized;
                    case System.Net.HttpStatusCode.NotFound:
                        // A 404 is reported as NotDeployed, so the caller can tell an endpoint
                        // missing on the server from a refused password.
                        AgentLogger.Warn("POST /customer/auth/me/pin → 404 (backend endpoint not deployed)");
                        return SetCustomerPinOutcome.NotDeployed;
                    default:
                        AgentLogger.Warn($"POST /customer/auth/me/pin → HTTP {(int)response.StatusCode}");
                        return SetCustomerPinOutcome.NetworkError;
                }
            }
        }
    }

    /// <summary>Outcome of setting the customer's PIN (POST /api/customer/auth/me/pin).</summary>
    public enum SetCustomerPinOutcome
    {
        Ok,
        Unauthorized,   // 400/401: the current password was refused
        NotDeployed,    // 404
        /// <summary>
        /// Covers both a send that threw and any non-2xx status not matched above, such as 403 or
        /// 500.
        /// </summary>
        NetworkError,
    }
}
