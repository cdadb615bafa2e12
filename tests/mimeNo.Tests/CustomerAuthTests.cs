/*
 * Drives customer login, token refresh, registration and password reset through the client
 * services against the test backend that BackendFixture runs. Each test builds its own station
 * with StationAsync, so its agent key and server URL are its own. SMS codes are read back from the
 * backend's outbox through SmsCodeAsync. Wrong lets a test show that a bad code is refused without
 * using up the good one.
 */
using System.Net;
using mimeNo.Core.Services;
using Xunit;

namespace mimeNo.Tests;

/// <summary>
/// Customer sign-in, registration and password reset the way LoginViewModel does them (through
/// the station's AgentApiClient; the registration SMS code through AuthService), and the customer
/// token refresh (TokenManager), against the backend stand-in. SMS codes are read from the
/// operator's outbox.
/// </summary>
[Collection("LocalAppData")]
public class CustomerAuthTests : IClassFixture<BackendFixture>
{
    private readonly BackendFixture _backend;

    public CustomerAuthTests(BackendFixture backend) => _backend = backend;

    /// <summary>The same chain as App: ConfigManager → AgentAuthService → AgentApiClient.</summary>
    private async Task<(ConfigManager Config, AgentApiClient Api)> StationAsync()
    {
        var config = new ConfigManager();
        config.Load();
        config.Current.ServerUrl = _backend.BaseUrl;
        // Every call takes a new station key from the fixture, and a false result from SetAgentKey
        // fails the test before any client is built.
        Assert.True(config.SetAgentKey(await _backend.CreateStationAsync()));
        return (config, new AgentApiClient(config, new AgentAuthService(config)));
    }

    /// <summary>The last code the stand-in "sent" to the phone for the purpose.</summary>
    private async Task<string> SmsCodeAsync(string phone, string purpose)
    {
        using var resp = await _backend.Http.GetAsync("/stub/sms");
        var sms = System.Text.Json.JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement;
        // Last picks the newest message for this phone and purpose, so an older code cannot win,
        // and it throws when nothing matches.
        return sms.EnumerateArray().Last(m => m.GetProperty("phone").GetString() == phone
                                              && m.GetProperty("purpose").GetString() == purpose)
                  .GetProperty("code").GetString()!;
    }

    /// <summary>
    /// Adds one to the first digit, wrapping 9 to 0, and keeps the rest, so 4821 becomes 5821; the
    /// code must be non-empty and start with a digit.
    /// </summary>
    private static string Wrong(string code) => (char)('0' + (code[0] - '0' + 1) % 10) + code[1..];

    [Fact]
    public async Task LoginGivesTokensAndAWrongPasswordIsUnauthorized()
    {
        var (_, api) = await StationAsync();

        var tokens = await api.CustomerLoginAsync("ali", "secret123");
        Assert.False(string.IsNullOrEmpty(tokens.AccessToken));
        Assert.False(string.IsNullOrEmpty(tokens.RefreshToken));

        // A rejected password comes back as an AuthException that carries the HTTP status and a
        // message fit to show.
        var wrong = await Assert.ThrowsAsync<AuthException>(() => api.CustomerLoginAsync("ali", "not-the-password"));
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        Assert.False(string.IsNullOrWhiteSpace(wrong.Message));
    }

    [Fact]
    public async Task RefreshRotatesTheTokensAndAReusedRefreshTokenEndsTheSession()
    {
        var (config, api) = await StationAsync();
        var login = await api.CustomerLoginAsync("ali", "secret123");
        // TokenManager works on config.Current, so the tokens are stored there the way the login
        // page stores them.
        config.Current.AuthToken = login.AccessToken;
        config.Current.RefreshToken = login.RefreshToken;
        config.Current.LoggedInUsername = "ali";
        var tokens = new TokenManager(config, url => new AuthService(url));
        var lost = 0;
        tokens.SessionLost += () => lost++;

        Assert.True(await tokens.TryRefreshAsync());
        Assert.NotEqual(login.RefreshToken, config.Current.RefreshToken);
        Assert.Equal(0, lost);

        // Putting back the refresh token that the first refresh already spent makes the next
        // refresh fail, fire SessionLost once, blank the access token and leave no token to hand
        // out.
        config.Current.RefreshToken = login.RefreshToken;
        Assert.False(await tokens.TryRefreshAsync());
        Assert.Equal(1, lost);
        Assert.Equal("", config.Current.AuthToken);
        Assert.Null(await tokens.GetAccessTokenAsync());
    }

    [Fact]
    public async Task RegistrationNeedsTheSmsCode()
    {
        const string phone = "+998977001122";
        var (config, api) = await StationAsync();
        var auth = new AuthService(config.Current.ServerUrl);

        Assert.Equal(AuthService.RegisterOtpResult.Sent, (await auth.RequestRegisterOtpAsync(phone)).Result);
        var code = await SmsCodeAsync(phone, "register");

        // A wrong code gets a 400, and the same valid code then still registers the account.
        var bad = await Assert.ThrowsAsync<AuthException>(() => api.RegisterCustomerAsync(phone, "Sardor", "sardor", "sardor123", Wrong(code)));
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        var tokens = await api.RegisterCustomerAsync(phone, "Sardor", "sardor", "sardor123", code);
        Assert.False(string.IsNullOrEmpty(tokens.AccessToken));

        // Once the phone has an account, asking for a register code again reports PhoneTaken.
        Assert.Equal(AuthService.RegisterOtpResult.PhoneTaken, (await auth.RequestRegisterOtpAsync(phone)).Result);
        await api.CustomerLoginAsync("sardor", "sardor123");
    }

    [Fact]
    public async Task PasswordResetWithTheSmsCodeReplacesThePassword()
    {
        const string phone = "+998935556677";
        var (_, api) = await StationAsync();

        Assert.Equal(AgentApiClient.PasswordOtpResult.Sent, (await api.RequestCustomerPasswordOtpAsync(phone)).result);
        var code = await SmsCodeAsync(phone, "password");

        // Unlike registration, a bad reset code is returned as (false, message) rather than
        // thrown.
        var (badOk, badMessage) = await api.SetCustomerPasswordAsync(phone, Wrong(code), "yangi-parol");
        Assert.False(badOk);
        Assert.False(string.IsNullOrWhiteSpace(badMessage));
        Assert.Equal((true, null), await api.SetCustomerPasswordAsync(phone, code, "yangi-parol"));

        // The phone number works as the login name here, and the new password signs in.
        await api.CustomerLoginAsync(phone, "yangi-parol");
        await Assert.ThrowsAsync<AuthException>(() => api.CustomerLoginAsync(phone, "parol456"));
    }
}
