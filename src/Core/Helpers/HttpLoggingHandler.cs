using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace mimeNo.Core.Helpers;

/// <summary>
/// DelegatingHandler that logs every HTTP call (method, URL without query, status, duration) and
/// its redacted body at Debug, and warns on failed sends, 429 and 5xx responses, so a deployed
/// agent can be diagnosed from file logs.
/// </summary>
public sealed class HttpLoggingHandler : DelegatingHandler
{
    /// <summary>
    /// Each instance owns a fresh HttpClientHandler, so it can be passed straight to an HttpClient.
    /// </summary>
    public HttpLoggingHandler() : base(new HttpClientHandler()) { }

    /// <summary>
    /// Keys match case-insensitively as whole quoted JSON names at any depth. Only string values
    /// are masked; numbers and booleans pass through.
    /// </summary>
    private static readonly string[] SensitiveKeys =
    {
        "password", "accessToken", "refreshToken", "token", "agentKey", "apiKey",
        "sessionToken", "enrollToken", "nonce", "pin", "otp", "code", "phone", "secret", "authorization"
    };

    /// <summary>
    /// Example: a 16-char value "abcdefghijklmnop" becomes "ab***op"; any 15-char value becomes
    /// "***".
    /// </summary>
    private const int FullMaskBelow = 16;     // values shorter than this are fully masked
    private const int RequestBodyLogMax = 512;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var sw = Stopwatch.StartNew();
        var method = request.Method.Method;
        // SafeUrl drops the query — and with it any ticket, user code, phone/OTP or other
        // value that would otherwise land in the log.
        var url = SafeUrl(request.RequestUri);

        // Correlation ID: unique per send. Replace any ID a re-send might already carry.
        var clientRequestId = Guid.NewGuid().ToString("D");
        // Headers.Add appends rather than replaces, so without Remove a re-sent request would
        // carry two IDs.
        request.Headers.Remove("X-Client-Request-Id");
        request.Headers.Add("X-Client-Request-Id", clientRequestId);

        string requestLog = string.Empty;
        if (request.Content is not null)
        {
            var body = await request.Content.ReadAsStringAsync(cancellationToken);
            requestLog = Truncate(Redact(body), RequestBodyLogMax);
        }

        AgentLogger.Debug($"HTTP → {method} {url} clientRequestId={clientRequestId}" + (string.IsNullOrEmpty(requestLog) ? "" : "  body=" + requestLog));

        HttpResponseMessage response;
        try
        {
            response = await base.SendAsync(request, cancellationToken);
        }
        catch (Exception ex)
        {
            sw.Stop();
            AgentLogger.Warn($"HTTP ✗ {method} {url} failed after {sw.ElapsedMilliseconds}ms " +
                       $"utc={DateTimeOffset.UtcNow:O} clientRequestId={clientRequestId} " +
                       $"cancellationRequested={cancellationToken.IsCancellationRequested} " +
                       $"causes={DescribeCauses(ex)}");
            // A bare throw rethrows the original exception with its stack; the handler only logs.
            throw;
        }
        sw.Stop();

        var serverCf = ResponseCorrelation(response);
        if (response.StatusCode == HttpStatusCode.TooManyRequests || (int)response.StatusCode >= 500)
            AgentLogger.Warn($"HTTP status={(int)response.StatusCode} {method} {url} elapsedMs={sw.ElapsedMilliseconds} " +
                       $"utc={DateTimeOffset.UtcNow:O} clientRequestId={clientRequestId} {serverCf}");
        // ReadAsStringAsync buffers the content, so the caller can still read the body after it is
        // logged.
        var responseText = await response.Content.ReadAsStringAsync(cancellationToken);
        var responseLog = Truncate(Redact(responseText), 1000);
        var marker = response.IsSuccessStatusCode ? "←" : "⚠";
        AgentLogger.Debug($"HTTP {marker} {(int)response.StatusCode} {method} {url} ({sw.ElapsedMilliseconds}ms) " +
                   $"clientRequestId={clientRequestId} {serverCf} body={responseLog}");

        return response;
    }

    /// <summary>
    /// Unwrap the exception chain into <c>Type:code(HRESULT)</c> links joined by <c>-&gt;</c>
    /// (outermost first). The outermost <c>HttpRequestException</c> hides the cause behind a
    /// generic message, so the inner <c>SocketException</c> code has to come out here. 6-link cap.
    /// </summary>
    private static string DescribeCauses(Exception? error)
    {
        var parts = new List<string>();
        for (var current = error; current is not null && parts.Count < 6; current = current.InnerException)
        {
            var code = current switch
            {
                HttpRequestException http     => $":{http.HttpRequestError}",
                SocketException socket        => $":{socket.SocketErrorCode}",
                _                             => "",
            };
            // Example chain:
            // "HttpRequestException:ConnectionError(0x…)->SocketException:ConnectionRefused(0x…)".
            parts.Add($"{current.GetType().Name}{code}(0x{current.HResult:X8})");
        }
        return string.Join("->", parts);
    }

    /// <summary>
    /// Server + CDN correlation headers for every completed response: <c>serverRequestId=…</c>
    /// from X-Request-Id and <c>cfRay=…</c> from CF-Ray.
    /// </summary>
    private static string ResponseCorrelation(HttpResponseMessage response)
    {
        var serverId = GetFirst(response.Headers, "X-Request-Id");
        var ray = GetFirst(response.Headers, "CF-Ray");
        // Guards before anything reaches the log: X-Request-Id must be a GUID ("D") and a CF ray
        // must be 16–32 hex chars with an optional colo suffix; anything else folds to "-".
        serverId = Guid.TryParseExact(serverId, "D", out _) ? serverId! : "-";
        // The length cap is checked before the regex runs. The longest the pattern can match is 32
        // hex, a dash and 8 chars, which is 41.
        ray = ray is { Length: <= 48 } && Regex.IsMatch(ray, @"\A[0-9a-fA-F]{16,32}(?:-[A-Z0-9]{3,8})?\z") ? ray! : "-";
        return $"serverRequestId={serverId} cfRay={ray}";

        static string? GetFirst(HttpResponseHeaders headers, string name)
            => headers.TryGetValues(name, out var values) ? System.Linq.Enumerable.FirstOrDefault(values) : null;
    }

    // Masks sensitive string values in bodies that are a JSON object; any other payload
    // (or a parse failure) is returned untouched.
    public static string Redact(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return json;

        try
        {
            using var doc = JsonDocument.Parse(json);
            // Arrays and primitives come back unmasked even if they contain sensitive keys.
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return json;
        }
        catch
        {
            return json;
        }

        // Replacement runs on the raw text, so it keeps the original formatting. The key names are
        // plain letters and need no regex escaping.
        foreach (var key in SensitiveKeys)
            json = Regex.Replace(json, $"(\"{key}\"\\s*:\\s*\")([^\"]*)(\")",
                                  m => m.Groups[1].Value + Mask(m.Groups[2].Value) + m.Groups[3].Value,
                                  RegexOptions.IgnoreCase);
        return json;
    }

    public static string Mask(string value) =>
        value.Length >= FullMaskBelow ? value[..2] + "***" + value[^2..] : "***";

    private static string Truncate(string s, int max) =>
        s.Length <= max ? s : s[..max] + $"…[+{s.Length - max} chars]";

    // URL for logging: fully qualified, but with the query string replaced by a marker — the query is
    // where tickets, user codes and OTPs travel.
    private static string SafeUrl(Uri? uri)
    {
        if (uri is null) return "<no-uri>";
        try
        {
            // GetLeftPart drops the query on absolute URLs (path only); a relative URI is already just
            // its own string, so fall back to the raw original value (which carries the query too).
            var path = uri.IsAbsoluteUri ? uri.GetLeftPart(UriPartial.Path) : uri.OriginalString;
            return uri.IsAbsoluteUri && !string.IsNullOrEmpty(uri.Query) ? path + "?<redacted>" : path;
        }
        catch { return "<uri>"; }
    }
}
