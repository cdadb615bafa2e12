using System.Text.Json;
using System.Text.Json.Serialization;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;

namespace mimeNo.Core.Services;

/// <summary>
/// The booking last pushed to this station (reservation:show), kept on disk with its customer so
/// a reconcile after a reconnect or a restart can still name who the station is held for — the
/// station snapshot carries the booking but not always its customer's contact. One booking at a
/// time; updates and cancels apply only to the booking they name. Stored as a small JSON file in
/// %LocalAppData%\daldaRel.
/// </summary>
public sealed class ReservationStore
{
    /// <summary>The stored booking.</summary>
    public sealed record StoredReservation(
        [property: JsonPropertyName("bookingId")] string BookingId,
        [property: JsonPropertyName("customerId")] string? CustomerId,
        [property: JsonPropertyName("customerName")] string? CustomerName,
        [property: JsonPropertyName("customerPhone")] string? CustomerPhone,
        [property: JsonPropertyName("startTime")] DateTime StartTime,
        [property: JsonPropertyName("endTime")] DateTime EndTime);

    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "daldaRel", "reservation.json");
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Keeps <paramref name="booking"/>, replacing any booking stored before.</summary>
    public async Task SaveAsync(ReservationCommand booking)
    {
        var stored = new StoredReservation(booking.BookingId, booking.Customer?.Id, booking.Customer?.Name,
                                           booking.Customer?.Phone, booking.StartTime, booking.EndTime);
        await _gate.WaitAsync();
        try { await WriteAsync(stored); }
        finally { _gate.Release(); }
    }

    /// <summary>Applies new times to the stored booking when it is the one <paramref name="update"/> names.</summary>
    public async Task PatchAsync(ReservationUpdate update)
    {
        await _gate.WaitAsync();
        try
        {
            var stored = await ReadAsync();
            if (stored is null || !SameBooking(stored, update.BookingId)) return;
            // A null start means the start did not change.
            await WriteAsync(stored with { StartTime = update.StartTime ?? stored.StartTime, EndTime = update.EndTime });
        }
        finally { _gate.Release(); }
    }

    /// <summary>Forgets the stored booking when it is <paramref name="bookingId"/>.</summary>
    public async Task ClearAsync(string bookingId)
    {
        await _gate.WaitAsync();
        try
        {
            var stored = await ReadAsync();
            if (stored is not null && !SameBooking(stored, bookingId)) return;
            if (File.Exists(_path)) File.Delete(_path);
        }
        catch (Exception ex) { AgentLogger.Warn($"ReservationStore: could not clear — {ex.Message}"); }
        finally { _gate.Release(); }
    }

    /// <summary>The stored booking when it is <paramref name="bookingId"/>; otherwise null.</summary>
    public async Task<StoredReservation?> LoadAsync(string bookingId)
    {
        await _gate.WaitAsync();
        try
        {
            var stored = await ReadAsync();
            return stored is not null && SameBooking(stored, bookingId) ? stored : null;
        }
        finally { _gate.Release(); }
    }

    private static bool SameBooking(StoredReservation stored, string? bookingId) =>
        string.Equals(stored.BookingId, bookingId, StringComparison.Ordinal);

    private async Task<StoredReservation?> ReadAsync()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            await using var fs = File.OpenRead(_path);
            return await JsonSerializer.DeserializeAsync<StoredReservation>(fs);
        }
        catch (Exception ex)
        {
            // An unreadable file counts as no booking; the backend's station snapshot still has it.
            AgentLogger.Warn($"ReservationStore: unreadable reservation file — {ex.Message}");
            return null;
        }
    }

    private async Task WriteAsync(StoredReservation stored)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Written beside the file and moved over it, so a crash mid-write keeps the old booking.
            var tmp = _path + ".tmp";
            await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(stored));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex) { AgentLogger.Warn($"ReservationStore: could not save — {ex.Message}"); }
    }
}
