using System.Net.Http.Json;
using System.Text.Json;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;
using mimeNo.Core.Services;
using Xunit;

namespace mimeNo.Tests;

/// <summary>
/// The station's background jobs against the backend stand-in, joined as App joins them: login QR
/// nonce rotation (QrRotator, LoginQrPayload), heartbeat (HeartbeatService), text overrides
/// (I18nService → Localizer) and self-update decisions (UpdateService).
/// </summary>
[Collection("LocalAppData")]
public class StationServicesTests : IClassFixture<BackendFixture>
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);
    private static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
    private readonly BackendFixture _backend;

    public StationServicesTests(BackendFixture backend) => _backend = backend;

    /// <summary>
    /// The same chain as App: ConfigManager → AgentAuthService → AgentApiClient, for a station the
    /// operator created (optionally linked to a booking location), already authenticated.
    /// </summary>
    private async Task<(ConfigManager Config, AgentAuthService Auth, AgentApiClient Api)> StationAsync(
        string? label = null, string? locationId = null)
    {
        using var resp = await _backend.Http.PostAsJsonAsync("/stub/stations", new { label, iBronLocationId = locationId });
        var created = await resp.Content.ReadFromJsonAsync<JsonElement>();
        var config = new ConfigManager();
        config.Load();
        config.Current.ServerUrl = _backend.BaseUrl;
        Assert.True(config.SetAgentKey(created.GetProperty("agentKey").GetString()!));
        var auth = new AgentAuthService(config);
        await auth.EnsureValidAsync();
        return (config, auth, new AgentApiClient(config, auth));
    }

    [Fact]
    public async Task QrRotationGivesFreshNoncesDrawnAsPngDeepLinks()
    {
        var (_, auth, api) = await StationAsync(locationId: "club-chilonzor");

        // The login page: the station's location, a fresh nonce, the deep link as a PNG.
        var station = await api.GetStationAsync();
        var (status, first) = await api.RotateQrNonceAsync();
        var (_, second) = await api.RotateQrNonceAsync();
        Assert.Equal(QrRotateStatus.Success, status);
        Assert.NotEqual(first!.Nonce, second!.Nonce);
        Assert.True(first.TtlSeconds > 0);
        var link = LoginQrPayload.Build(station!.IBronLocationId!, auth.StationId!, second.Nonce!);
        Assert.Equal($"daldarel://checkin?s={auth.StationId}&n={Uri.EscapeDataString(second.Nonce!)}&l=club-chilonzor", link);
        Assert.Equal(PngSignature, QrRotator.GenerateQrPng(link)[..8]);

        // The reservation lock screen: QrRotator rotates on its own and hands out PNG and link.
        using var rotator = new QrRotator(api, auth);
        var updated = new TaskCompletionSource<(byte[] Png, string Link)>(TaskCreationOptions.RunContinuationsAsynchronously);
        rotator.QrUpdated += (png, payload, _) => updated.TrySetResult((png, payload));
        rotator.Start();
        var (rotatedPng, rotatedLink) = await updated.Task.WaitAsync(Wait);
        Assert.Equal(PngSignature, rotatedPng[..8]);
        Assert.StartsWith($"daldarel://checkin?s={auth.StationId}&n=", rotatedLink);
    }

    [Fact]
    public async Task HeartbeatCarriesTheAgentStateAndAPendingRuntimeChangeUntilAcknowledged()
    {
        var (_, auth, api) = await StationAsync("PC-heartbeat");
        using var heartbeat = new HeartbeatService(api, auth, new HardwareMonitor()) { IntervalSeconds = 1 };
        heartbeat.MarkRuntimeSettingsChanged("operator");
        heartbeat.Start();

        var first = await HeartbeatBodyAsync("PC-heartbeat", _ => true);
        Assert.False(string.IsNullOrEmpty(first.GetProperty("agentVersion").GetString()));
        Assert.False(string.IsNullOrEmpty(first.GetProperty("osInfo").GetString()));
        Assert.Equal(JsonValueKind.False, first.GetProperty("kioskMode").ValueKind);
        Assert.True(first.GetProperty("agentRollbackSupported").GetBoolean());
        Assert.True(first.GetProperty("runtimeSettingsChanged").GetBoolean());
        Assert.Equal("operator", first.GetProperty("runtimeSettingsChangeSource").GetString());

        // Acknowledged once, so a later beat no longer carries the change.
        await HeartbeatBodyAsync("PC-heartbeat", b => !b.TryGetProperty("runtimeSettingsChangeId", out _));
        heartbeat.Stop();
    }

    /// <summary>The body of the station's last heartbeat, once one matches.</summary>
    private async Task<JsonElement> HeartbeatBodyAsync(string label, Func<JsonElement, bool> match)
    {
        var deadline = DateTime.UtcNow + Wait;
        while (true)
        {
            var station = (await _backend.StationsAsync()).EnumerateArray().Single(s => s.GetProperty("label").GetString() == label);
            if (station.GetProperty("lastHeartbeat") is { ValueKind: JsonValueKind.Object } beat && match(beat.GetProperty("body")))
                return beat.GetProperty("body");
            Assert.True(DateTime.UtcNow < deadline, "no matching heartbeat from " + label);
            await Task.Delay(200);
        }
    }

    [Fact]
    public async Task I18nRefreshOverridesBuiltinTextsInTheCurrentLanguageAndIsCached()
    {
        var (_, _, api) = await StationAsync();
        var language = Localizer.Language;
        try
        {
            Localizer.SetLanguage("RU");
            var builtin = Localizer.L("login.sectionTitle");

            await I18nService.RefreshAsync(api);
            Assert.Equal("Вход в клуб", Localizer.L("login.sectionTitle"));
            Localizer.SetLanguage("EN");
            Assert.Equal("Sign in to the club", Localizer.L("login.sectionTitle"));

            // The next start without a backend gets the overrides from the cache.
            Localizer.SetLanguage("RU");
            Localizer.ApplyOverrides(null);
            Assert.Equal(builtin, Localizer.L("login.sectionTitle"));
            I18nService.LoadCache();
            Assert.Equal("Вход в клуб", Localizer.L("login.sectionTitle"));
        }
        finally
        {
            Localizer.ApplyOverrides(null);
            Localizer.SetLanguage(language);
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "daldaRel", "i18n-cache.json"));
        }
    }

    [Fact]
    public async Task UpdateFollowsThePublishedVersionAndRefusesDisallowedDownloads()
    {
        var (_, _, api) = await StationAsync();
        var current = typeof(UpdateService).Assembly.GetName().Version!;
        var next = new Version(current.Major, current.Minor, current.Build + 1).ToString(3);
        // As App sets it up: never plain http, the configured host allowlist.
        using var updater = new UpdateService(api) { AllowInsecureTransport = false, HostAllowlist = ["updates.club.example"] };
        updater.Start();

        await PublishAsync(current.ToString(3), null);
        Assert.Equal(UpdatePhase.UpToDate, (await CheckAsync(updater)).Last().Phase);

        // A newer release over plain http, or from a host off the allowlist: refused before any download.
        foreach (var url in new[] { "http://cdn.updates.club.example/agent.zip", "https://downloads.elsewhere.example/agent.zip" })
        {
            await PublishAsync(next, url);
            var seen = await CheckAsync(updater);
            Assert.DoesNotContain(seen, s => s.Phase == UpdatePhase.Downloading);
            Assert.Equal((UpdatePhase.Failed, next, "download_failed"), (seen.Last().Phase, seen.Last().TargetVersion, seen.Last().Detail));
        }

        // An https host on the allowlist passes the transport gate (the release checks follow it).
        await PublishAsync(next, "https://cdn.updates.club.example/agent.zip");
        Assert.Contains(await CheckAsync(updater), s => s.Phase == UpdatePhase.Downloading);
    }

    private async Task PublishAsync(string version, string? url)
        => (await _backend.Http.PostAsJsonAsync("/stub/agent-version", new { version, url })).EnsureSuccessStatusCode();

    /// <summary>Runs one update check now and returns the statuses it went through.</summary>
    private static async Task<List<UpdateStatusInfo>> CheckAsync(UpdateService updater)
    {
        var seen = new List<UpdateStatusInfo>();
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnStatus(UpdateStatusInfo s)
        {
            lock (seen) seen.Add(s);
            if (s.Phase is UpdatePhase.UpToDate or UpdatePhase.Failed) done.TrySetResult();
        }
        updater.StatusChanged += OnStatus;
        try
        {
            updater.TriggerCheckNow(force: true);
            await done.Task.WaitAsync(TimeSpan.FromSeconds(60));
        }
        finally { updater.StatusChanged -= OnStatus; }
        lock (seen) return [.. seen];
    }
}
