namespace mimeNo.Core.Services;

/// <summary>
/// The check-in deep link the login page shows as a QR code:
/// <c>daldarel://checkin?s=&lt;stationId&gt;&amp;n=&lt;nonce&gt;&amp;l=&lt;locationId&gt;</c>.
/// The station id and the current nonce are the pair QrRotator encodes too; the location id names
/// the club the station belongs to, which the booking side needs to route the check-in.
/// </summary>
public static class LoginQrPayload
{
    public static string Build(string locationId, string stationId, string nonce)
    {
        if (string.IsNullOrWhiteSpace(locationId)) throw new ArgumentException("A location id is required.", nameof(locationId));
        if (string.IsNullOrWhiteSpace(stationId)) throw new ArgumentException("A station id is required.", nameof(stationId));
        if (string.IsNullOrWhiteSpace(nonce)) throw new ArgumentException("A nonce is required.", nameof(nonce));
        // Every value is escaped, so characters such as & or = cannot change the query.
        return $"daldarel://checkin?s={Uri.EscapeDataString(stationId)}" +
               $"&n={Uri.EscapeDataString(nonce)}" +
               $"&l={Uri.EscapeDataString(locationId)}";
    }
}
