using mimeNo.Core.Models;
using mimeNo.Core.Services;
using Xunit;

namespace mimeNo.Tests;

/// <summary>
/// What a signed-in customer does at the station, against the backend stand-in: the shop order
/// and the orders/wallet pages, rewards, tournaments, the leaderboard, notifications and the
/// customer's settings. The chain is App's: the agent client for the agent endpoints, and
/// CustomerService over AuthenticatedHttpHandler + TokenManager with the customer's tokens.
/// It runs on App.ConfigManager itself, because CustomerSettingsService and CustomerProfileStore
/// read the customer token (and the profile store the balance through App.AgentApi) from App;
/// App's static services build fine here.
/// </summary>
[Collection("LocalAppData")]
public class CustomerJobsTests : IClassFixture<BackendFixture>
{
    private const string Ali = "6f1c2a4e-0b1d-4c55-9d7e-2d0f5c1a7b01";
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);
    private readonly BackendFixture _backend;

    public CustomerJobsTests(BackendFixture backend) => _backend = backend;

    private sealed record Club(AgentApiClient Api, CustomerService Customers, CustomerProfileStore Profile);

    /// <summary>A station the operator created, with the customer signed in on it.</summary>
    private async Task<Club> SignInAsync(string login, string password)
    {
        var config = App.ConfigManager;
        config.Load();
        config.Current.ServerUrl = _backend.BaseUrl;
        Assert.True(config.SetAgentKey(await _backend.CreateStationAsync()));
        var api = new AgentApiClient(config, new AgentAuthService(config));

        // Stored as the login page stores them.
        var tokens = await api.CustomerLoginAsync(login, password);
        config.Current.AuthToken = tokens.AccessToken;
        config.Current.RefreshToken = tokens.RefreshToken;
        config.Current.LoggedInUsername = login;
        config.Save();

        var customers = new CustomerService(config, new TokenManager(config, url => new AuthService(url)));
        return new Club(api, customers, new CustomerProfileStore(customers));
    }

    [Fact]
    public async Task ShopOrderIsChargedAndShowsOnTheOrdersWalletAndLeaderboard()
    {
        var club = await SignInAsync("ali", "secret123");
        await _backend.TopUpAsync("ali", 50000);
        Assert.Equal(SessionStartOutcome.Started, (await club.Api.RequestSessionStartAsync(Ali)).Outcome);
        var cola = Assert.Single(await club.Api.GetMenuAsync() ?? [], m => m.Id == "m-cola");

        // The body the shop page builds: (product, quantity) lines and the promo code.
        Assert.Equal((false, "Promokod topilmadi"), await club.Api.CreateOrderAsync((new[] { (cola.Id, 2) }, "NOPE")));
        Assert.Equal((true, (string?)null), await club.Api.CreateOrderAsync((new[] { (cola.Id, 2) }, "WELCOME10")));

        var order = Assert.Single((await club.Customers.GetOrdersAsync(1, 50))!.Items);
        Assert.Equal(14400, order.Total); // 2 × 8000 less 10 %
        Assert.Equal(("Coca-Cola 0.5", 2), (order.Items[0].Name, order.Items[0].Quantity));

        var wallet = (await club.Customers.GetTransactionsAsync(1, 50))!.Items;
        Assert.Equal(("ORDER", -14400L), (wallet[0].Type, wallet[0].Amount));
        Assert.Equal(wallet[1].BalanceAfter - 14400, wallet[0].BalanceAfter);

        // The station's session makes the customer's own row the leaderboard's "me".
        var board = await club.Api.GetLeaderboardAsync("SPENT", 50, "WEEK");
        Assert.Equal(14400, board!.Me!.Value);
        Assert.Contains(board.Rows, r => r.DisplayName == "ali" && r.Value == 14400);
    }

    [Fact]
    public async Task RedeemingARewardLowersThePoints()
    {
        var club = await SignInAsync("ali", "secret123");
        Assert.True(await club.Profile.RefreshAsync());
        var points = club.Profile.Current.LoyaltyPoints;
        var reward = Assert.Single(await club.Api.GetRewardsAsync() ?? [], r => r.Id == "r-1h");

        Assert.Equal((true, (string?)null), await club.Customers.RedeemRewardAsync(reward.Id));
        Assert.True(await club.Profile.RefreshAsync());
        Assert.Equal(points - reward.CostPoints, club.Profile.Current.LoyaltyPoints);
        // What is left no longer covers it.
        Assert.Equal((false, "HTTP 400"), await club.Customers.RedeemRewardAsync(reward.Id));
    }

    [Fact]
    public async Task SigningOutDropsTheProfileAndBalanceStillLoadingForTheOldAccount()
    {
        var club = await SignInAsync("ali", "secret123");
        await _backend.TopUpAsync("ali", 1000);

        var refresh = club.Profile.RefreshAsync();
        club.Profile.Clear();
        await refresh;
        Assert.Null(club.Profile.Current);
        // The next login's refresh is its own, not the one the sign-out dropped.
        _ = club.Profile.RefreshAsync();
        club.Profile.Clear();
        Assert.True(await club.Profile.RefreshAsync());

        var balance = club.Profile.RefreshBalanceAsync();
        club.Profile.Clear();
        await balance;
        Assert.False(club.Profile.BalanceLoaded);
        Assert.Equal(0, club.Profile.Balance);
    }

    [Fact]
    public async Task TournamentRegistrationTakesASlotOnce()
    {
        var club = await SignInAsync("ali", "secret123");

        Assert.Equal((true, (string?)null), await club.Customers.RegisterTournamentAsync("tr-cs2-cup"));
        var cup = Assert.Single(await club.Api.GetTournamentsAsync("ACTIVE,UPCOMING,FINISHED") ?? [], t => t.Id == "tr-cs2-cup");
        Assert.Equal(1, cup.SlotsTaken);
        Assert.Equal((false, "HTTP 409"), await club.Customers.RegisterTournamentAsync("tr-cs2-cup"));
    }

    [Fact]
    public async Task NotificationsAreListedAndMarkedRead()
    {
        var club = await SignInAsync("ali", "secret123");
        await _backend.TopUpAsync("ali", 1000);

        var list = await club.Customers.GetNotificationsAsync(unreadOnly: false, limit: 20);
        Assert.Equal("Balans to'ldirildi", list!.Items[0].Title);
        Assert.NotEqual(0, list.UnreadCount);

        await club.Customers.MarkNotificationsReadAsync(null);
        var read = await club.Customers.GetNotificationsAsync(unreadOnly: false, limit: 20);
        Assert.Equal(0, read!.UnreadCount);
        Assert.All(read.Items, n => Assert.NotNull(n.ReadAt));
    }

    [Fact]
    public async Task SettingsChangedOnThePcAreSavedAndRestoredAtTheNextLogin()
    {
        var club = await SignInAsync("dilnoza", "parol456");
        var settings = new CustomerSettingsService(club.Customers);
        settings.SaveVolume(35);
        settings.SaveLanguage("RU");
        await Until(async () => await club.Customers.GetSettingsAsync() is { Volume: 35, Language: "RU" });

        // The next login on this PC applies them and restores the saved language.
        Assert.Equal("RU", await new CustomerSettingsService(club.Customers).ApplyOnLoginAsync());

        // A language picked on this PC before the login apply wins over the saved one, and is saved.
        var picked = new CustomerSettingsService(club.Customers);
        picked.SaveLanguage("EN");
        Assert.Null(await picked.ApplyOnLoginAsync());
        await Until(async () => (await club.Customers.GetSettingsAsync())?.Language == "EN");
    }

    private static async Task Until(Func<Task<bool>> condition)
    {
        var deadline = DateTime.UtcNow + Wait;
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "condition not met in time");
            await Task.Delay(200);
        }
    }
}
