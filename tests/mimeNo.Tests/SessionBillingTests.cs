/*
 * Drives billing sessions for stations the backend creates, through the app's config, auth and API
 * chain, using the backend's seed customers. Each test makes a new station, so session rules such
 * as one session per station start from empty. Balances are set only by explicit top-ups. Polled
 * billing state reaches the test through BillingPoller events, which are queued and then filtered
 * by Next.
 */
using System.Collections.Concurrent;
using mimeNo.Core.Models;
using mimeNo.Core.Services;
using Xunit;

namespace mimeNo.Tests;

/// <summary>
/// Billing sessions against the backend stand-in, through the program's own chain
/// (ConfigManager → AgentAuthService → AgentApiClient → BillingPoller, as App joins them).
/// Balances come only from the operator's top-up.
/// </summary>
[Collection("LocalAppData")]
public class SessionBillingTests : IClassFixture<BackendFixture>
{
    // Seed customers of the stand-in (stubs/backend/seed.json); every balance starts at 0.
    private const string Ali = "6f1c2a4e-0b1d-4c55-9d7e-2d0f5c1a7b01";
    private const string Dilnoza = "0c7d9b2f-5e3a-4f0e-8a61-93b4e2c6d802";
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);
    private readonly BackendFixture _backend;

    public SessionBillingTests(BackendFixture backend) => _backend = backend;

    /// <summary>A station the operator created, joined as App joins it.</summary>
    private async Task<AgentApiClient> StationAsync()
    {
        var config = new ConfigManager();
        config.Load();
        config.Current.ServerUrl = _backend.BaseUrl;
        // The auth service is not asked for a token here, so the first API call in each test is
        // the first that reaches the backend as this station.
        Assert.True(config.SetAgentKey(await _backend.CreateStationAsync()));
        return new AgentApiClient(config, new AgentAuthService(config));
    }

    [Fact]
    public async Task SessionStartNeedsTheBalanceAndOneSessionPerStation()
    {
        var api = await StationAsync();

        var refused = await api.RequestSessionStartAsync(Dilnoza);
        Assert.Equal(SessionStartOutcome.InsufficientBalance, refused.Outcome);
        // With a zero balance the refusal reports both the balance (0) and the amount needed
        // (5000), and that amount is used to top up next.
        Assert.Equal(0, refused.Balance);
        Assert.Equal(5000, refused.Required);

        // Tops up exactly the required amount: 0 + 5000 = 5000, and with that the start succeeds,
        // so a balance equal to the requirement is enough.
        await _backend.TopUpAsync("dilnoza", refused.Required!.Value);
        Assert.Equal(SessionStartOutcome.Started, (await api.RequestSessionStartAsync(Dilnoza)).Outcome);

        // A second start for the same customer on the same station, now busy, gives Conflict with
        // reason "station_busy" instead of a new session.
        var second = await api.RequestSessionStartAsync(Dilnoza);
        Assert.Equal(SessionStartOutcome.Conflict, second.Outcome);
        Assert.Equal("station_busy", second.Reason);
    }

    [Fact]
    public async Task PackageSessionIsPolledExtendedAndEndedOnce()
    {
        var api = await StationAsync();
        await _backend.TopUpAsync("ali", 30000);
        // `?? []` turns a null package list into an empty one, so a failed call fails
        // Assert.Single instead of throwing on null.
        var package = Assert.Single(await api.GetPackagesAsync(Ali) ?? [], p => p.Id == "p-1h");

        using var poller = new BillingPoller(api) { IntervalSeconds = 1 };
        var updates = new BlockingCollection<CurrentBillingDto>();
        var cleared = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // A BlockingCollection lets the test block on updates raised on the poller's thread, in
        // order.
        poller.Updated += updates.Add;

        Assert.Equal(SessionStartOutcome.Started, (await api.StartPackageSessionAsync(Ali, package.Id)).Outcome);
        poller.Start();
        var billing = Next(updates, _ => true);
        Assert.Equal("PACKAGE", billing.EndTimeSource);
        Assert.Equal(Ali, billing.Customer?.Id);
        Assert.Equal(package.PackageDuration, billing.Tariff?.PackageDuration);
        Assert.Equal(api.LastKnownSessionId, billing.SessionId);

        Assert.Equal((true, (string?)null), await api.ExtendSessionAsync(30));
        // Updates that still show the old end time are dropped. The first one that differs must be
        // exactly 30 minutes later.
        var extended = Next(updates, b => b.EndTime != billing.EndTime);
        Assert.Equal(TimeSpan.FromMinutes(30), extended.EndTime - billing.EndTime);
        // 600 more minutes cost more than the 15000 left: refused with the server's message.
        Assert.Equal((false, "Balans yetarli emas"), await api.ExtendSessionAsync(600));

        // Cleared is attached before the end call, so the poller cannot report the empty state
        // before the test listens.
        poller.Cleared += () => cleared.TrySetResult();
        Assert.True(await api.EndCurrentSessionAsync("customer_logout"));
        // A repeated end joins the same end-intent and is answered as that one end.
        Assert.True(await api.EndCurrentSessionAsync("agent_stopped"));
        await cleared.Task.WaitAsync(Wait);
        // The balance after the end is the 15000 left after the extension, so ending charged
        // nothing further during the test.
        Assert.Equal(15000, await api.GetCustomerBalanceAsync(Ali));
    }

    private static CurrentBillingDto Next(BlockingCollection<CurrentBillingDto> updates, Func<CurrentBillingDto, bool> match)
    {
        using var timeout = new CancellationTokenSource(Wait);
        while (true)
        {
            // Take blocks until an update arrives. When the 15-second token fires it throws
            // OperationCanceledException, which fails the test.
            var b = updates.Take(timeout.Token);
            if (match(b)) return b;
        }
    }
}
