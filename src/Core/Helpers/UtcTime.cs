namespace mimeNo.Core.Helpers;

/// <summary>
/// Normalizes timestamps to UTC before they meet <see cref="DateTime.UtcNow"/> or the server
/// clock. Values from the API are already Utc (ApiEnvelope's converter), but Socket.IO payloads
/// are read with default options, where an offset timestamp comes back as Local and a naive one
/// as Unspecified.
/// </summary>
public static class UtcTime
{
    /// <summary>
    /// Utc stays as is, Local is converted, and Unspecified is taken as UTC (the backend's
    /// naive timestamps are UTC, as in ApiEnvelope.UtcDateTimeConverter).
    /// </summary>
    public static DateTime AsUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
    };

    /// <summary>Null stays null; any other value as <see cref="AsUtc(DateTime)"/>.</summary>
    public static DateTime? AsUtc(DateTime? value) => value is { } v ? AsUtc(v) : null;
}
