using System.Text.Json;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;

namespace mimeNo.Core.Services
{
    /// <summary>
    /// Central authority over the JWT access token. Before any agent-initiated API
    /// call it makes sure the access token is not expired (or close to it) and, if
    /// needed, swaps the refresh token for a fresh token pair.
    ///
    /// SINGLE-FLIGHT: the refresh token is ROTATED on every successful use, so the
    /// loser of two concurrent refresh attempts would replay the now-dead old token
    /// and be wrongly logged out. `_refreshGate` + the in-memory `_inflightRefresh`
    /// collapse any overlapping refresh into ONE call whose result every waiter
    /// shares.
    ///
    /// Caller guidance:
    ///   var me = await _tokenManager.GetAccessTokenAsync();  // null = force re-login
    ///   response = await http.GetAsync(...with Bearer me);
    ///
    /// If the refresh is rejected, this clears the session and raises SessionLost
    /// so the UI can prompt for a re-login.
    /// </summary>
    public class TokenManager
    {
        private readonly ConfigManager _config;
        private readonly Func<string, AuthService> _authFactory;

        /// <summary>
        /// Guards only reads and writes of _inflightRefresh. It is held briefly and never across
        /// the network call.
        /// </summary>
        private readonly SemaphoreSlim _refreshGate = new(1, 1);
        /// <summary>
        /// The shared refresh task; null whenever no refresh is running.
        /// </summary>
        private Task<bool>? _inflightRefresh;

        public event Action? SessionLost;

        public TokenManager(ConfigManager config, Func<string, AuthService> authFactory)
        {
            _config = config;
            _authFactory = authFactory;
        }

        /// <summary>
        /// Lazy by design — the access token is parsed for an `exp` claim and a refresh
        /// call is made only when it is about to expire.
        /// </summary>
        public async Task<string?> GetAccessTokenAsync()
        {
            return await EnsureValidAsync() ? _config.Current.AuthToken : null;
        }

        /// <summary>
        /// Best-effort: returns true if a fresh-enough access token exists (refreshing if
        /// necessary), false if we couldn't refresh — at which point the user must re-login.
        /// </summary>
        public async Task<bool> EnsureValidAsync()
        {
            var cfg = _config.Current;
            // With either token missing this returns false without raising SessionLost.
            if (string.IsNullOrEmpty(cfg.AuthToken) || string.IsNullOrEmpty(cfg.RefreshToken))
                return false;

            if (!IsExpiringSoon(cfg.AuthToken)) return true;

            return await TryRefreshAsync();
        }

        /// <summary>
        /// Swap the refresh token for a fresh pair. Persists both tokens and
        /// returns true on success. Safe to call directly after a 401.
        ///
        /// SINGLE-FLIGHT: concurrent callers join one inflight refresh call
        /// and all receive its result.
        /// </summary>
        public async Task<bool> TryRefreshAsync()
        {
            await _refreshGate.WaitAsync();
            // RefreshCoreAsync is started under the gate and runs synchronously up to its first
            // await. With an empty refresh token, ClearAndNotify therefore runs while the gate is
            // held.
            Task<bool> refreshTask;
            try
            {
                // The first waiter starts the shared refresh, later ones join it.
                refreshTask = _inflightRefresh ??= RefreshCoreAsync();
            }
            finally
            {
                _refreshGate.Release();
            }

            try
            {
                // Every joiner gets the same bool. A transient failure returns false to all of
                // them but keeps the session.
                return await refreshTask;
            }
            finally
            {
                // Without clearing the slot, every later call would reuse the finished task and
                // never refresh again. Each joiner reaches this point, so only the first one
                // clears the slot, and a newer task is left alone.
                await _refreshGate.WaitAsync();
                try
                {
                    // Clear the slot once the shared call has completed, unless a
                    // newer refresh has already taken it.
                    if (ReferenceEquals(_inflightRefresh, refreshTask))
                        _inflightRefresh = null;
                }
                finally
                {
                    _refreshGate.Release();
                }
            }
        }

        /// <summary>The actual refresh call.</summary>
        private async Task<bool> RefreshCoreAsync()
        {
            var cfg = _config.Current;
            if (string.IsNullOrEmpty(cfg.RefreshToken))
            {
                // Nothing to swap. Mark session lost so the UI re-prompts.
                ClearAndNotify();
                return false;
            }

            try
            {
                var auth = _authFactory(cfg.ServerUrl);
                var result = await auth.RefreshAsync(cfg.RefreshToken);
                // Both rotated tokens are stored and saved before reporting success, so the used
                // refresh token is never sent again.
                cfg.AuthToken = result.AccessToken;
                cfg.RefreshToken = result.RefreshToken;
                _config.Save();
                return true;
            }
            catch (AuthException authEx)
            {
                AgentLogger.Warn("Token refresh rejected: " + authEx.Message);
                ClearAndNotify();
                return false;
            }
            catch (Exception ex)
            {
                // GetAccessTokenAsync returns null for this call, but the tokens stay, so the next
                // call retries the refresh.
                AgentLogger.Warn("Token refresh failed (transient): " + ex.Message);
                // Network blip → leave the session intact. Do NOT sign the user out.
                return false;
            }
        }

        private void ClearAndNotify()
        {
            var cfg = _config.Current;
            cfg.AuthToken = string.Empty;
            cfg.RefreshToken = string.Empty;
            cfg.LoggedInUsername = string.Empty;
            _config.Save();
            // Raised after the cleared config is saved, on whichever thread ran the refresh.
            SessionLost?.Invoke();
        }

        private static readonly TimeSpan ExpiryLeeway = TimeSpan.FromSeconds(60);

        private static bool IsExpiringSoon(string jwt)
        {
            var exp = TryGetExpiry(jwt);
            // A token with no readable exp is refreshed on every call.
            if (exp is null) return true; // unparseable → play it safe and refresh
            // With 60 s of leeway, a token expiring in 30 s is refreshed, while one expiring in 90
            // s is used as is.
            return exp.Value - DateTimeOffset.UtcNow <= ExpiryLeeway;
        }

        /// <summary>
        /// Pull the `exp` claim from a JWT payload without a JWT lib.
        /// </summary>
        public static DateTimeOffset? TryGetExpiry(string jwt)
        {
            try
            {
                var parts = jwt.Split('.');
                if (parts.Length != 3) return null;
                var payload = Base64UrlDecode(parts[1]);
                using var doc = JsonDocument.Parse(payload);
                if (!doc.RootElement.TryGetProperty("exp", out var expEl)) return null;
                // GetInt64 throws on a fractional or non-numeric exp. That yields null, so the
                // token counts as expiring.
                return DateTimeOffset.FromUnixTimeSeconds(expEl.GetInt64());
            }
            catch { return null; }
        }

        private static byte[] Base64UrlDecode(string input)
        {
            // base64url: '-' → '+', '_' → '/', and pad to a multiple of 4.
            var s = input.Replace('-', '+').Replace('_', '/');
            // Padding example: a 3-character segment like "eyJ" gets one '='. A length of 1 mod 4
            // is not valid base64 and throws, which TryGetExpiry turns into null.
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
            }
            return Convert.FromBase64String(s);
        }
    }
}
