using System.Net;
using System.Net.Http.Headers;
using mimeNo.Core.Helpers;

namespace mimeNo.Core.Services;

/// <summary>
/// The HTTP pipeline of the customer API (CustomerService): adds the signed-in customer's Bearer
/// token, refreshed ahead of expiry by <see cref="TokenManager"/>, and on a 401 refreshes once and
/// resends. Requests then pass through <see cref="HttpLoggingHandler"/> like every agent call.
/// </summary>
public sealed class AuthenticatedHttpHandler : DelegatingHandler
{
    private readonly ConfigManager _config;
    private readonly TokenManager _tokens;

    public AuthenticatedHttpHandler(ConfigManager config, TokenManager tokens)
        : base(new HttpLoggingHandler())
    {
        _config = config;
        _tokens = tokens;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Null means no usable customer session: the request goes out without a token and the
        // server answers 401, which the caller reports like any failure.
        var token = await _tokens.GetAccessTokenAsync();
        SetBearer(request, token);
        var response = await base.SendAsync(request, cancellationToken);
        if (response.StatusCode != HttpStatusCode.Unauthorized || string.IsNullOrEmpty(token))
            return response;

        // The token was refused although it looked valid (revoked or rotated elsewhere): one
        // refresh, one resend. A rejected refresh clears the session inside TokenManager.
        if (!await _tokens.TryRefreshAsync()) return response;
        var fresh = _config.Current.AuthToken;
        if (string.IsNullOrEmpty(fresh)) return response;
        AgentLogger.Debug($"Customer API 401 on {request.Method} {request.RequestUri?.AbsolutePath} — token refreshed, retrying once.");
        response.Dispose();
        SetBearer(request, fresh);
        return await base.SendAsync(request, cancellationToken);
    }

    private static void SetBearer(HttpRequestMessage request, string? token) =>
        request.Headers.Authorization = string.IsNullOrEmpty(token)
            ? null
            : new AuthenticationHeaderValue("Bearer", token);
}
