using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace mimeNo.Core.Services;

/// <summary>
/// Canonical deserializer for API responses.
///
/// Some endpoints wrap their payload inside a { success, data } envelope, others
/// return the payload directly.
///
/// Centralising the dispatch here means:
///   - the data may be a JSON array, a JSON object, or explicitly null;
///   - the four outcomes are reported as a typed enum so the caller can act
///     (treat null as "no changes", empty as "nothing", parse failure as an
///     error worth escalating);
///   - the caller no longer has to run two divergent deserializers.
/// </summary>
public static class ApiEnvelope
{
    /// <summary>
    /// Options shared by every envelope-aware deserializer call site in the
    /// agent. Numbers may be read from strings, and every DateTime is read
    /// and written as UTC.
    /// </summary>
    public static readonly JsonSerializerOptions ReadOptions = new()
    {
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        Converters = { new UtcDateTimeConverter() }
    };

    /// <summary>
    /// Reads every DateTime as ISO 8601 with a forced Utc Kind, so a naive
    /// timestamp is never shifted by the host's UTC offset.
    /// </summary>
    public sealed class UtcDateTimeConverter : JsonConverter<DateTime>
    {
        public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Numbers and other non-string tokens are rejected as DateTime.
            if (reader.TokenType != JsonTokenType.String)
                throw new JsonException($"Expected an ISO-8601 string for DateTime, got {reader.TokenType}.");
            var s = reader.GetString()!;
            // Inputs with an offset are converted: "T10:00:00+05:00" becomes 05:00 UTC.
            if (!DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dt))
                throw new JsonException($"Unparseable DateTime '{s}'.");
            // Belt and braces — AdjustToUniversal inside TryParse already
            // normalizes "...Z" inputs and AssumeUniversal converts the naive
            // ones; SpecifyKind keeps the contract "all DateTimes entering
            // the agent are UTC".
            return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
        }

        public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
        {
            // ISO 8601 in UTC with millisecond precision and a trailing 'Z'.
            // DateTimeKind.Unspecified is taken as Utc; other kinds are converted.
            var u = value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(value, DateTimeKind.Utc) : value.ToUniversalTime();
            // "fff" drops sub-millisecond ticks, so a write/read round trip can lose precision.
            writer.WriteStringValue(u.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));
        }
    }

    public enum Outcome
    {
        Value,           // T is non-null
        NullData,        // envelope.data is JSON null
        Empty,           // body is empty / whitespace
        ParseFailed      // body present but did not match T (bad JSON or schema)
    }

    /// <summary>
    /// Try to extract T from a JSON body that is either <c>{"data": T}</c> or
    /// a bare <c>T</c>. Recognises null bodies explicitly so callers can
    /// distinguish "server has nothing for you" from "your JSON is broken".
    /// </summary>
    public static Outcome TryUnwrap<T>(string? json, out T? value)
    {
        value = default;
        if (string.IsNullOrWhiteSpace(json)) return Outcome.Empty;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A bare top-level null counts as NullData, not Empty.
            if (root.ValueKind == JsonValueKind.Null) return Outcome.NullData;
            // Any object with a "data" property is treated as an envelope, even if T itself has a
            // "data" member.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("data", out var inner))
            {
                if (inner.ValueKind == JsonValueKind.Null) return Outcome.NullData;
                value = JsonSerializer.Deserialize<T>(inner, ReadOptions);
                // Deserialize returning null is also reported as NullData, never as Value.
                return value is null ? Outcome.NullData : Outcome.Value;
            }
            value = JsonSerializer.Deserialize<T>(root, ReadOptions);
            return value is null ? Outcome.NullData : Outcome.Value;
        }
        catch (JsonException) { value = default; return Outcome.ParseFailed; }
        catch (NotSupportedException) { value = default; return Outcome.ParseFailed; }
    }
}
