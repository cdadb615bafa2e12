using mimeNo.Core.Models;
using mimeNo.Core.Services;
using Xunit;

namespace mimeNo.Tests;

[Collection("LocalAppData")]
public class ReservationStoreTests
{
    [Fact]
    public async Task KeepsAndClearsAReservation()
    {
        var store = new ReservationStore();
        var start = new DateTime(2030, 5, 1, 18, 0, 0, DateTimeKind.Utc);
        await store.SaveAsync(new ReservationCommand
        {
            BookingId = "bk-1",
            StartTime = start,
            EndTime = start.AddHours(2),
            Customer = new ReservationCustomer { Id = "c-7", Name = "Aziz", Phone = "+998901234567" },
        });

        // A fresh instance reads what the first one wrote.
        var kept = await new ReservationStore().LoadAsync("bk-1");
        Assert.NotNull(kept);
        Assert.Equal("c-7", kept.CustomerId);
        Assert.Equal("Aziz", kept.CustomerName);
        Assert.Equal("+998901234567", kept.CustomerPhone);
        Assert.Null(await store.LoadAsync("bk-2"));

        await store.PatchAsync(new ReservationUpdate { BookingId = "bk-1", EndTime = start.AddHours(3) });
        Assert.Equal(start.AddHours(3), (await store.LoadAsync("bk-1"))!.EndTime);

        // A cancel for another booking leaves this one; its own cancel clears it.
        await store.ClearAsync("bk-2");
        Assert.NotNull(await store.LoadAsync("bk-1"));
        await store.ClearAsync("bk-1");
        Assert.Null(await store.LoadAsync("bk-1"));
    }
}
