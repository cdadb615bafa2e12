/*
 * Wraps the customer authentication endpoints: login, registration, registration OTP request,
 * token refresh and logout. Every call posts a JSON body through
 * HttpTimeouts.PostTimeoutAwareAsync on one HttpClient per instance. Login, register and refresh
 * unwrap a {"data": ...} envelope into AuthTokens. On failure they throw AuthException, which
 * carries the HTTP status and a message pulled out by ParseErrorMessage. The OTP request turns
 * failures into a result tuple instead of throwing, and logout only logs, so callers need no error
 * handling for those two.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Threading;
using mimeNo.Core.Helpers;

namespace mimeNo.Core.Services
{
    public class AuthService
    {
        /// <summary>
        /// Shared by every request from this instance, so the 15-second timeout and logging handler
        /// set in the constructor apply to all endpoints.
        /// </summary>
        private readonly HttpClient _http;
        private readonly string _baseUrl;

        public AuthService(string baseUrl)
        {
            // Trailing slashes are stripped because each endpoint is appended as "/api/...", so a
            // base ending in "/" still yields a single slash.
            _baseUrl = baseUrl.TrimEnd('/');
            // Bounded so a stalled API can't hang the UI.
            _http = new HttpClient(new HttpLoggingHandler())
            {
                Timeout = TimeSpan.FromSeconds(15)
            };
        }

        /// <summary>
        /// Returns the token pair on a 2xx response with a non-null "data" object; otherwise throws
        /// AuthException.
        /// </summary>
        public async Task<AuthTokens> LoginAsync(string login, string password)
        {
            var req = new StringContent(
                JsonSerializer.Serialize(new { login, password }),
                Encoding.UTF8, "application/json");

            var response = await HttpTimeouts.PostTimeoutAwareAsync(
                _http, $"{_baseUrl}/api/customer/auth/login", req);
            var body = await response.Content.ReadAsStringAsync();

            // The body is read before the status check, so the server's error text is available
            // for both the log line and the exception.
            if (!response.IsSuccessStatusCode)
            {
                string serverMsg = ParseErrorMessage(body);
                AgentLogger.Warn($"Login failed: HTTP {(int)response.StatusCode} — {serverMsg}");
                throw new AuthException(response.StatusCode, serverMsg);
            }

            // A body of JSON null gives a null envelope ("Empty response"), and a body without
            // "data" gives null Data ("Invalid response"). Malformed JSON makes Deserialize throw
            // JsonException rather than AuthException.
            var envelope = JsonSerializer.Deserialize<DataEnvelope<AuthTokens>>(body);
            if (envelope is null)
            {
                throw new AuthException(response.StatusCode, "Empty response");
            }
            if (envelope.Data is null)
            {
                throw new AuthException(response.StatusCode, "Invalid response");
            }
            // The login identifier is written to the log; the password is not.
            AgentLogger.Info("Login successful for: " + login);
            return envelope.Data;
        }

        /// <summary>
        /// Same request, error and envelope handling as LoginAsync, with a different payload and
        /// endpoint.
        /// </summary>
        public async Task<AuthTokens> RegisterAsync(
            string phone, string name, string username, string password,
            string? code = null)
        {
            // The OTP code is sent only when one was supplied; otherwise the
            // field is omitted entirely rather than sent as an empty string.
            object payload = string.IsNullOrWhiteSpace(code)
                ? new { phone, name, username, password }
                : new { phone, name, username, password, code = code.Trim() };
            var req = new StringContent(
                JsonSerializer.Serialize(payload),
                Encoding.UTF8, "application/json");

            // The anonymous payload object is serialized by its runtime type, so the optional code
            // property appears only when it was included above.
            var response = await HttpTimeouts.PostTimeoutAwareAsync(
                _http, $"{_baseUrl}/api/customer/auth/register", req);
            var body = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                string serverMsg = ParseErrorMessage(body);
                AgentLogger.Warn($"Register failed: HTTP {(int)response.StatusCode} — {serverMsg}");
                throw new AuthException(response.StatusCode, serverMsg);
            }

            var envelope = JsonSerializer.Deserialize<DataEnvelope<AuthTokens>>(body);
            if (envelope is null)
            {
                throw new AuthException(response.StatusCode, "Empty response");
            }
            if (envelope.Data is null)
            {
                throw new AuthException(response.StatusCode, "Invalid response");
            }
            AgentLogger.Info("Register successful for username: " + username);
            return envelope.Data;
        }

        /// <summary>Result of <see cref="RequestRegisterOtpAsync"/>.</summary>
        public enum RegisterOtpResult
        {
            /// <summary>OTP sent.</summary>
            Sent,
            /// <summary>409 Conflict — the phone is already registered.</summary>
            PhoneTaken,
            /// <summary>503 Service Unavailable — SMS gateway down.</summary>
            GatewayDown,
            /// <summary>Network/timeout/other failure.</summary>
            Error,
        }

        /// <summary>
        /// POST /api/customer/auth/register/request-otp for the given phone.
        /// </summary>
        public async Task<(RegisterOtpResult Result, string? Detail)> RequestRegisterOtpAsync(string phone)
        {
            // The whole request sits inside the try, so timeouts and network exceptions become
            // RegisterOtpResult.Error with their message instead of propagating.
            try
            {
                var body = JsonSerializer.Serialize(new { phone });
                using var req = new StringContent(body, Encoding.UTF8, "application/json");
                using var response = await HttpTimeouts.PostTimeoutAwareAsync(
                    _http, $"{_baseUrl}/api/customer/auth/register/request-otp", req);
                // Any 2xx counts as sent, and the response body is not read in that case.
                if (response.IsSuccessStatusCode)
                    return (RegisterOtpResult.Sent, null);

                var text = await response.Content.ReadAsStringAsync();
                string detail = ParseErrorMessage(text);
                AgentLogger.Warn($"register/request-otp → HTTP {(int)response.StatusCode}: {detail}");
                // 409 maps to PhoneTaken and 503 to GatewayDown. Every other status, including 400
                // validation errors, maps to Error, and each case keeps the parsed detail for
                // display.
                return response.StatusCode switch
                {
                    System.Net.HttpStatusCode.Conflict =>
                        (RegisterOtpResult.PhoneTaken, detail),
                    System.Net.HttpStatusCode.ServiceUnavailable =>
                        (RegisterOtpResult.GatewayDown, detail),
                    _ => (RegisterOtpResult.Error, detail),
                };
            }
            catch (Exception ex)
            {
                AgentLogger.Warn($"RequestRegisterOtp: {ex.Message}");
                return (RegisterOtpResult.Error, ex.Message);
            }
        }

        // Parse an error response and return only the human-readable message.
        // e.g. { message: ["Password must contain..."] } → "Password must contain..."
        // e.g. { message: "Invalid credentials" }         → "Invalid credentials"
        private static string ParseErrorMessage(string json)
        {
            // Any parse failure falls back to the raw body. An empty or HTML body makes
            // JsonDocument.Parse throw, so that text comes back unchanged.
            try
            {
                using var doc = JsonDocument.Parse(json);
                // TryGetProperty throws when the root is not an object, for example a JSON array;
                // the catch below then returns the raw body.
                if (!doc.RootElement.TryGetProperty("message", out var msgEl))
                    return json;
                // For ["Too short", null] the result is "Too short • ", because null entries
                // become empty strings. A numeric or object "message" returns the raw body.
                return msgEl.ValueKind switch
                {
                    JsonValueKind.Array  => string.Join(" • ", msgEl.EnumerateArray().Select(e => e.GetString() ?? string.Empty)),
                    JsonValueKind.String => msgEl.GetString() ?? json,
                    _                    => json,
                };
            }
            catch { return json; }
        }

        /// <summary>
        /// Exchanges a refresh token for a new pair, using the same success and failure rules as
        /// LoginAsync.
        /// </summary>
        public async Task<AuthTokens> RefreshAsync(string refreshToken)
        {
            var req = new StringContent(
                JsonSerializer.Serialize(new { refreshToken }),
                Encoding.UTF8, "application/json");

            var response = await HttpTimeouts.PostTimeoutAwareAsync(
                _http, $"{_baseUrl}/api/customer/auth/refresh", req);
            var body = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                string serverMsg = ParseErrorMessage(body);
                AgentLogger.Warn($"Refresh failed: HTTP {(int)response.StatusCode} — {serverMsg}");
                throw new AuthException(response.StatusCode, serverMsg);
            }

            var envelope = JsonSerializer.Deserialize<DataEnvelope<AuthTokens>>(body);
            if (envelope is null)
            {
                throw new AuthException(response.StatusCode, "Empty response");
            }
            if (envelope.Data is null)
            {
                throw new AuthException(response.StatusCode, "Invalid response");
            }
            AgentLogger.Info("Access token refreshed.");
            return envelope.Data;
        }

        /// <summary>
        /// Only the HTTP call is guarded. A non-2xx status or an exception is logged and swallowed,
        /// so the caller's local sign-out continues either way.
        /// </summary>
        public async Task LogoutAsync(string refreshToken)
        {
            var req = new StringContent(
                JsonSerializer.Serialize(new { refreshToken }),
                Encoding.UTF8, "application/json");

            try
            {
                // The response is disposed unread, because only its status decides the log
                // message.
                using var response = await HttpTimeouts.PostTimeoutAwareAsync(
                    _http, $"{_baseUrl}/api/customer/auth/logout", req);
                if (!response.IsSuccessStatusCode)
                    AgentLogger.Warn($"Logout returned HTTP {(int)response.StatusCode} — refresh token may not be revoked server-side.");
                else
                    AgentLogger.Info("Logout successful (server refresh token revoked).");
            }
            catch (Exception ex)
            {
                AgentLogger.Warn("Logout request failed: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Generic wrapper for responses whose payload sits under a "data" property.
    /// </summary>
    public class DataEnvelope<T>
    {
        [JsonPropertyName("data")]
        public T? Data { get; set; }
    }

    /// <summary>
    /// Both tokens default to empty strings, so a "data" object missing either field yields ""
    /// rather than null.
    /// </summary>
    public class AuthTokens
    {
        [JsonPropertyName("accessToken")]
        public string AccessToken { get; set; } = string.Empty;

        [JsonPropertyName("refreshToken")]
        public string RefreshToken { get; set; } = string.Empty;
    }

    /// <summary>
    /// For the "Empty response" and "Invalid response" cases, StatusCode holds the 2xx status that
    /// was actually received.
    /// </summary>
    public class AuthException(HttpStatusCode statusCode, string message) : Exception(message)
    {
        public HttpStatusCode StatusCode { get; } = statusCode;
    }
}
