/*
 * Feeds backend JSON for the station and the current billing through ApiEnvelope.TryUnwrap and
 * checks each mapped field. The payloads include numbers sent as strings, nested theme and
 * reservation objects, and an envelope with no success field. They also include dates given with a
 * Z or with an offset, which are read as UTC.
 */
using System.Text.Json;
using mimeNo.Core.Models;
using mimeNo.Core.Services;
using Xunit;

namespace mimeNo.Tests;

// The models against the JSON the backend sends, read the way the client reads it.
public class ModelsJsonTests
{
    [Fact]
    public void StationAndBilling_ReadThroughTheEnvelope()
    {
        const string station = """
        {"success":true,"data":{
          "status":"IDLE","label":"VIP 3","number":3,"logRetentionEnabled":true,"logRetentionDays":"14",
          "iBronLocationId":"loc-9",
          "theme":{"accentColor":"#00BB7F","colorScheme":{"primary":"#FF3B3B","background":"#0D1117"},
                   "displayName":"Arena","language":"RU","currency":"UZS","support":{"phone":"+998901112233"},
                   "loginStats":[{"label":"PC","value":"40"}],"paygMinBalance":5000,
                   "topUp":{"cardNumber":"8600 0000 0000 0000","bankName":"Bank"}},
          "reservation":{"bookingId":"b-17","startTime":"2025-03-01T18:00:00+05:00","endTime":"2025-03-01T15:30:00Z",
                         "customer":{"id":"c-5","name":"Aziz","phone":"+998901234567"},"source":"APP"}}}
        """;
        // Outcome.Value comes back together with the bound DTO in the out argument.
        Assert.Equal(ApiEnvelope.Outcome.Value, ApiEnvelope.TryUnwrap<AgentStationDto>(station, out var s));
        Assert.Equal("IDLE", s!.Status);
        Assert.Equal("VIP 3", s.Label);
        Assert.Equal(3, s.Number);
        Assert.True(s.LogRetentionEnabled);
        // logRetentionDays arrives as the string 14 and is read as the number 14.
        Assert.Equal(14, s.LogRetentionDays);
        Assert.Equal("loc-9", s.IBronLocationId);
        var t = s.Theme!;
        Assert.Equal("#00BB7F", t.AccentColor);
        Assert.Equal("#FF3B3B", t.ColorScheme!.Primary);
        Assert.Equal("Arena", t.DisplayName);
        Assert.Equal("+998901112233", t.Support!.Phone);
        // A login stat's value stays the string that was sent, while paygMinBalance lands in a
        // long.
        Assert.Equal("40", Assert.Single(t.LoginStats!).Value);
        Assert.Equal(5000L, t.PaygMinBalance);
        Assert.Equal("8600 0000 0000 0000", t.TopUp!.CardNumber);
        var r = s.Reservation!;
        Assert.Equal("b-17", r.BookingId);
        Assert.Equal("c-5", r.Customer!.Id);
        Assert.Equal("APP", r.Source);
        // The offset start is taken to UTC, like every DateTime the agent reads.
        Assert.Equal(new DateTime(2025, 3, 1, 13, 0, 0, DateTimeKind.Utc), r.StartTime);
        // 18:00+05:00 becomes 13:00 UTC, and the Z end time of 15:30 is then 150 minutes later,
        // which holds only because both times are in UTC.
        Assert.Equal(150, (int)(r.EndTime - r.StartTime!.Value).TotalMinutes);

        // This envelope has no success field and still unwraps to a value.
        const string billing = """
        {"data":{"sessionId":"sess-1","status":"ACTIVE","billingType":"PACKAGE",
          "tariff":{"id":"t-2","name":"2 hours","billingType":"PACKAGE","packageDuration":120,"effPackage":30000},
          "customer":{"id":"c-5","name":"Aziz"},"startedAt":"2025-03-01T13:00:00Z","endTime":null,"endTimeSource":"PACKAGE",
          "pausedMs":120000,"activeMs":600000,"totalAmount":30000,"totalMinutes":10.5,"gamePid":4242,"clientPid":0}}
        """;
        Assert.Equal(ApiEnvelope.Outcome.Value, ApiEnvelope.TryUnwrap<CurrentBillingDto>(billing, out var b));
        Assert.Equal("sess-1", b!.SessionId);
        Assert.Equal("c-5", b.Customer!.Id);
        Assert.Equal("PACKAGE", b.EndTimeSource);
        Assert.Equal("t-2", b.Tariff!.Id);
        Assert.Equal(120, b.Tariff.PackageDuration);
        Assert.Equal(120000L, b.PausedMs);
        Assert.Equal(30000L, b.TotalAmount);
        // totalMinutes keeps its fraction of 10.5, while the millisecond and amount fields are
        // longs.
        Assert.Equal(10.5, b.TotalMinutes);
        Assert.Equal(4242, b.GamePid);
        Assert.Equal(DateTimeKind.Utc, b.StartedAt.Kind);
        // A JSON null endTime gives null, not a default date.
        Assert.Null(b.EndTime);
    }
}
