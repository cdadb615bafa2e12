/*
 * Drives the agent-key and enrolment code against a local backend that BackendFixture runs once
 * for the class. Each test loads the saved config and points its ServerUrl at that backend. The
 * tests check that an operator-issued key yields a token for its own station. They check that a
 * rejected key and an unreachable server fail differently. They also follow an enrolment poll
 * through pending to approved, rejected or invalid-token outcomes. The shared collection keeps
 * these tests from running in parallel with others in it, and Dispose removes a machine-id file
 * that a test created.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using mimeNo.Core.Models;
using mimeNo.Core.Services;
using Xunit;

namespace mimeNo.Tests;

/// <summary>
/// The agent-key gate (AgentAuthService, as App.CheckAuthorizationAsync uses it) and enrolment
/// (EnrollService) against the backend stand-in. Keys only ever come from the operator.
/// </summary>
[Collection("LocalAppData")]
public class AgentAuthTests : IClassFixture<BackendFixture>, IDisposable
{
    private readonly BackendFixture _backend;
    // EnrollService keeps the machine id machine-wide (CommonApplicationData); a file the tests
    // created there is removed again.
    private static readonly string MachineIdFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "daldaRel", "machine-id");
    /// <summary>
    /// xUnit builds a new instance per test, so this is captured before each test and Dispose
    /// deletes only a file that test itself created.
    /// </summary>
    private readonly bool _machineIdExisted = File.Exists(MachineIdFile);

    public AgentAuthTests(BackendFixture backend) => _backend = backend;

    public void Dispose()
    {
        if (!_machineIdExisted && File.Exists(MachineIdFile)) File.Delete(MachineIdFile);
    }

    /// <summary>
    /// Loads the saved settings and overrides only ServerUrl, so every client built from it talks
    /// to the fixture's backend.
    /// </summary>
    private ConfigManager Config()
    {
        var config = new ConfigManager();
        config.Load();
        config.Current.ServerUrl = _backend.BaseUrl;
        return config;
    }

    [Fact]
    public async Task OperatorKeyGetsATokenForItsStation()
    {
        var config = Config();
        var key = await _backend.CreateStationAsync("PC-auth");
        Assert.True(Guid.TryParse(key, out _)); // the form the provisioning page accepts
        Assert.True(config.SetAgentKey(key));
        var auth = new AgentAuthService(config);

        Assert.False(string.IsNullOrEmpty(await auth.EnsureValidAsync()));
        var station = await new AgentApiClient(config, auth).GetStationAsync();

        Assert.Equal("PC-auth", station!.Label);
        var listed = (await _backend.StationsAsync()).EnumerateArray().Single(s => s.GetProperty("label").GetString() == "PC-auth");
        // Single requires the label to be unique in the backend's list; the station id from
        // authentication must equal the id listed for that label.
        Assert.Equal(listed.GetProperty("id").GetString(), auth.StationId);
    }

    [Fact]
    public async Task UnknownKeyIsKeyUnknownButAnUnreachableServerIsNot()
    {
        var config = Config();
        Assert.True(config.SetAgentKey(Guid.NewGuid().ToString()));
        var auth = new AgentAuthService(config);

        // A random GUID is a well-formed key the backend never issued. It must come back as 401
        // with IsKeyUnknown set and leave no token behind.
        var rejected = await Assert.ThrowsAsync<AgentAuthException>(() => auth.EnsureValidAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, rejected.StatusCode);
        Assert.True(rejected.IsKeyUnknown);
        Assert.Null(auth.CurrentToken);

        // No server at all: App runs offline rather than dropping the key, so this must not read as
        // an auth rejection.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // Binding port 0 gets a free loopback port. Stopping the listener leaves that port with
        // nothing listening, so the connection is refused rather than answered.
        listener.Start();
        config.Current.ServerUrl = new UriBuilder(_backend.BaseUrl) { Port = ((IPEndPoint)listener.LocalEndpoint).Port }.ToString();
        listener.Stop();
        var offline = await Assert.ThrowsAnyAsync<Exception>(() => auth.EnsureValidAsync());
        Assert.IsNotType<AgentAuthException>(offline);
    }

    [Fact]
    public async Task ApprovedEnrolmentStoresAKeyThatAuthenticates()
    {
        var config = Config();
        // Enrolment starts from an empty key, so the poll is the only way a key can appear.
        config.ClearAgentKey();
        config.Current.EnrollToken = await _backend.CreateEnrollTokenAsync();
        var enroll = new EnrollService(config);
        var api = new AgentApiClient(config, new AgentAuthService(config));

        // Cancelling at the first PENDING status yields Cancelled and must not write a key.
        Assert.Equal(EnrollOutcome.Cancelled, await PollUntilPendingAsync(enroll));
        Assert.Equal("", config.Current.AgentKey);
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.GetLibraryAsync());
        // Approves by the machine id that EnrollService stored in the config during the first
        // poll.
        var approved = await _backend.ApproveEnrollmentAsync(config.Current.MachineId);
        Assert.Equal(EnrollOutcome.Approved, await PollAsync(enroll));
        // The library refused before the key is fetched again once the key is there.
        Assert.NotEmpty(await api.GetLibraryAsync() ?? []);

        // A fresh ConfigManager reads from disk, which shows the approved key was saved. Its
        // ServerUrl is repointed before authenticating.
        var reloaded = new ConfigManager();
        reloaded.Load();
        Assert.Equal(approved.GetProperty("agentKey").GetString(), reloaded.Current.AgentKey);
        Assert.True(Guid.TryParse(reloaded.Current.AgentKey, out _));
        reloaded.Current.ServerUrl = _backend.BaseUrl;
        var auth = new AgentAuthService(reloaded);
        await auth.EnsureValidAsync();
        Assert.Equal(approved.GetProperty("stationId").GetString(), auth.StationId);
    }

    [Fact]
    public async Task RejectedOrUnknownEnrolmentEndsThePollWithoutAKey()
    {
        var config = Config();
        config.ClearAgentKey();
        config.Current.EnrollToken = await _backend.CreateEnrollTokenAsync();
        var enroll = new EnrollService(config);

        await PollUntilPendingAsync(enroll);
        (await _backend.Http.PostAsJsonAsync("/stub/enrollments/reject", new { machineId = config.Current.MachineId })).EnsureSuccessStatusCode();
        Assert.Equal(EnrollOutcome.Rejected, await PollAsync(enroll));

        // A token the backend never issued must end the poll as InvalidToken and leave the key
        // empty.
        config.Current.EnrollToken = "a-token-the-operator-never-issued";
        Assert.Equal(EnrollOutcome.InvalidToken, await PollAsync(enroll));
        Assert.Equal("", config.Current.AgentKey);
    }

    /// <summary>Polls until the backend reports PENDING, then stops the poll.</summary>
    private static async Task<EnrollOutcome> PollUntilPendingAsync(EnrollService enroll)
    {
        // The 30-second cap makes a poll that never resolves fail the test instead of hanging it.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var statuses = new List<string?>();
        // Each status the poll reports is recorded, and the first PENDING cancels it. Exactly one
        // recorded status means PENDING was the first report and the poll stopped before reporting
        // again.
        var outcome = await enroll.PollUntilResolvedAsync(s => { statuses.Add(s); if (s == "PENDING") cts.Cancel(); }, cts.Token);
        Assert.Equal(["PENDING"], statuses);
        return outcome;
    }

    private static async Task<EnrollOutcome> PollAsync(EnrollService enroll)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // With no status callback this returns whatever outcome ends the poll, or Cancelled once
        // the 30 seconds run out.
        return await enroll.PollUntilResolvedAsync(null, cts.Token);
    }
}
