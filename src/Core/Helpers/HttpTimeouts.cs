using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace mimeNo.Core.Helpers;

/// <summary>
/// HttpClient helpers that turn an elapsed <c>HttpClient.Timeout</c> (which .NET reports as a
/// cancellation) into a <see cref="TimeoutException"/>, while a cancellation of the caller's own
/// token is rethrown unchanged.
/// </summary>
public static class HttpTimeouts
{
    /// <summary>
    /// Send; a cancellation that did not come from <paramref name="ct"/> is surfaced as a
    /// <see cref="TimeoutException"/>, a caller cancellation is rethrown as-is.
    /// </summary>
    public static async Task<HttpResponseMessage> SendTimeoutAwareAsync(
            this HttpClient http, HttpRequestMessage request, CancellationToken ct = default)
    {
        // The filter below only catches when the caller's token is not cancelled. A caller
        // cancellation is therefore never caught and propagates unchanged.
        try { return await http.SendAsync(request, ct).ConfigureAwait(false); }
        catch (OperationCanceledException oce) when (!ct.IsCancellationRequested)
        {
            // Any other cancellation, the HttpClient.Timeout one included, becomes a
            // TimeoutException with the original kept as inner.
            throw Timeout(http, request.Method, request.RequestUri, oce);
        }
    }

    /// <summary>GET via <see cref="SendTimeoutAwareAsync"/>.</summary>
    public static Task<HttpResponseMessage> GetTimeoutAwareAsync(
        this HttpClient http, string url, CancellationToken ct = default)
            => http.SendTimeoutAwareAsync(new HttpRequestMessage(HttpMethod.Get, url), ct);

    /// <summary>POST via <see cref="SendTimeoutAwareAsync"/>.</summary>
    public static Task<HttpResponseMessage> PostTimeoutAwareAsync(
        this HttpClient http, string url, HttpContent content, CancellationToken ct = default)
            => http.SendTimeoutAwareAsync(new HttpRequestMessage(HttpMethod.Post, url) { Content = content }, ct);

    /// <summary>PUT via <see cref="SendTimeoutAwareAsync"/>.</summary>
    public static Task<HttpResponseMessage> PutTimeoutAwareAsync(
        this HttpClient http, string url, HttpContent content, CancellationToken ct = default)
            => http.SendTimeoutAwareAsync(new HttpRequestMessage(HttpMethod.Put, url) { Content = content }, ct);

    /// <summary>
    /// True when <paramref name="ex"/> is a cancellation and the caller's own token was cancelled.
    /// </summary>
    public static bool IsCallerCancellation(Exception ex, CancellationToken ct)
        => ex is OperationCanceledException && ct.IsCancellationRequested;

    private static TimeoutException Timeout(HttpClient http, HttpMethod method, Uri? uri, Exception inner)
    {
        // Only the path goes into the message; host and query never appear in it.
        var target = uri?.AbsolutePath ?? "?";
        // The ":0" format rounds: a 100 s timeout reads "GET /x timed out after 100s", and an
        // infinite timeout reads "∞s".
        return new TimeoutException($"{method} {target} timed out after {(http.Timeout == System.Threading.Timeout.InfiniteTimeSpan ? "∞" : $"{http.Timeout.TotalSeconds:0}")}s", inner);
    }
}
