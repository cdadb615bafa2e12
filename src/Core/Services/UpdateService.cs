using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;

namespace mimeNo.Core.Services;

/// <summary>
/// In-place agent self-update. Runs inside the agent: every
/// <see cref="IntervalMinutes"/> it asks the backend whether a newer agent build is
/// published. When one is, it downloads the full build bundle, stages it, and hands
/// off to an applier.
///
/// The hand-off is the non-obvious part. The agent cannot overwrite its own files
/// while it is running, so the actual file swap is done by THIS executable relaunched
/// in the separate <c>--apply-update</c> role from the <b>staged</b> copy: the applier
/// waits for the agent PID to exit, backs up the files it replaces, copies the staged
/// tree over the install, relaunches the agent and rolls back when the new build does
/// not stay up.
///
/// The bundle is checked against the manifest's SHA-256 and the release signature
/// before it is staged.
/// </summary>
public sealed class UpdateService : IDisposable
{
    private const string ApplyArg = "--apply-update";

    private readonly AgentApiClient _api;
    private readonly HttpClient _http;
    private CancellationTokenSource? _cts;
    private readonly object _lock = new();
    private bool _disposed;
    private int _busy;
    private string? _pendingStagedDir;
    private Version? _pendingVersion;
    private bool _pendingMandatory;
    private int _applying;

    public UpdateService(AgentApiClient api)
    {
        _api = api;
        // Redirects are followed by hand so every hop passes the transport policy.
        _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(10) };
    }

    /// <summary>Set while the station has an active session; updates are deferred meanwhile.</summary>
    public volatile bool SessionActive;

    /// <summary>
    /// Marker the applier writes when it rolled a failed update back, so the next
    /// agent run can report why the station did not move.
    /// </summary>
    private static string ApplyFailureFile => Path.Combine(UpdateRoot, "last-apply-failure.txt");

    /// <summary>
    /// Best-effort write of a failed-apply marker for the next agent run to report.
    /// Failing to write it is itself only a lost log line, so errors are swallowed.
    /// </summary>
    private static void WriteApplyFailure(string reason, string version)
    {
        try
        {
            Directory.CreateDirectory(UpdateRoot);
            File.WriteAllText(ApplyFailureFile, $"{reason}|{version}|{DateTime.UtcNow:O}");
        }
        catch (Exception ex) { AgentLogger.Debug("WriteApplyFailure: " + ex.Message); }
    }

    /// <summary>
    /// Clear THIS build's entry from the attempt tally. When we are running it, the
    /// release evidently loads, so a stale count must not keep it poisoned.
    /// </summary>
    private static void ClearOwnPoisonEntry()
    {
        try
        {
            var map = ReadAttempts();
            if (!map.Remove(CurrentVersion.ToString(3))) return;
            Directory.CreateDirectory(UpdateRoot);
            var lines = new List<string>(map.Count);
            foreach (var kv in map) lines.Add($"{kv.Key}={kv.Value}");
            File.WriteAllLines(PoisonedFile, lines);
            AgentLogger.Info("Cleared the stale apply-attempt count for v" + CurrentVersion.ToString(3) +
                             " — we are running it.");
        }
        catch (Exception ex) { AgentLogger.Debug("ClearOwnPoisonEntry: " + ex.Message); }
    }

    /// <summary>
    /// Surface the failed-apply marker written by the applier on its last run. Read
    /// once, deleted, and only reported within a day so a long-OK agent does not keep
    /// replaying an ancient error on every start.
    /// </summary>
    private void ReportPendingApplyFailure()
    {
        try
        {
            if (!File.Exists(ApplyFailureFile)) return;
            var parts = File.ReadAllText(ApplyFailureFile).Split('|');
            TryDelete(ApplyFailureFile);
            if (parts.Length < 3) return;
            string reason = UpdateFailureReason.Normalize(parts[0].Trim());
            if (reason is null) return;
            if (!Version.TryParse(parts[1].Trim(), out var version)
                || UpdateDecision.Normalize(version) == UpdateDecision.Normalize(CurrentVersion)) return;
            if (!DateTime.TryParse(parts[2].Trim(), null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var at)) return;
            if (DateTime.UtcNow - at > TimeSpan.FromHours(24)) return;

            AgentLogger.Warn(
                $"Previous apply of v{version.ToString(3)} failed ({reason}) and this build was restored — " +
                "reporting it so the dashboard shows why the station did not move.");
            SetStatus(UpdatePhase.Failed, version, reason);
        }
        catch (Exception ex) { AgentLogger.Debug("ReportPendingApplyFailure: " + ex.Message); }
    }

    private static readonly Version CurrentVersion =
        Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);

    private static string UpdateRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "daldaRel", "update");

    /// <summary>Where the bundle zip is downloaded. Cleared at the start of each run.</summary>
    private static string DownloadDir => Path.Combine(UpdateRoot, "download");

    /// <summary>
    /// Staged builds, one folder per version (<c>staged\&lt;version&gt;</c>).
    /// </summary>
    private static string StagedRoot => Path.Combine(UpdateRoot, "staged");

    /// <summary>Backup of the files the applier replaces, used by its rollback.</summary>
    private static string BackupDir => Path.Combine(UpdateRoot, "backup");

    private static string PoisonedFile => Path.Combine(UpdateRoot, "poisoned-versions.txt");
    private static string StagedDirFor(Version v) => Path.Combine(StagedRoot, v.ToString());

    /// <summary>
    /// Number of apply attempts of a release after which it counts as <i>poisoned</i>
    /// and is skipped, so a build that never comes up cannot cause an endless update
    /// loop. Below the threshold the release is still eligible for update and downgrade.
    /// </summary>
    private const int PoisonThreshold = 3;

    public int IntervalMinutes { get; set; } = 60;

    /// <summary>
    /// When true, a bundle without a SHA-256 in the manifest is refused instead of
    /// being applied unverified. Default OFF.
    /// </summary>
    public bool RequireBundleChecksum { get; set; }

    /// <summary>
    /// Dev-only hatch: when true, <see cref="IsBundleUrlAllowed"/> also accepts plain
    /// <c>http://</c> (and HTTP redirects). Default OFF; the download stays https-only.
    /// </summary>
    public bool AllowInsecureTransport { get; set; }

    /// <summary>
    /// OPTIONAL defence-in-depth: when non-empty, a bundle URL's host must match one of
    /// these entries (exact host or a <c>.parent.com</c> subdomain suffix), else the
    /// download is refused. Empty (default) = no host pinning — the signature plus
    /// checksum remain the integrity gate.
    /// </summary>
    public IReadOnlyList<string> HostAllowlist { get; set; } = [];

    public SignatureEnforcement SignaturePolicy { get; set; }

    /// <summary>How strictly the release *signature* is enforced when applying a bundle.</summary>
    public enum SignatureEnforcement
    {
        Off,
        WarnOnly,
        Enforce,
    }

    private static readonly TimeSpan CheckTriggerThrottle = TimeSpan.FromMinutes(2);
    private long _lastCheckTriggerTicks;

    public bool IsRunning
    {
        get { var c = _cts; return c is { IsCancellationRequested: false }; }
    }

    // ============================================================
    // Update status surface
    // ============================================================

    /// <summary>
    /// Fires on every phase transition. Handlers must not block.
    /// </summary>
    public event Action<UpdateStatusInfo>? StatusChanged;

    /// <summary>Current snapshot, rebuilt on every transition.</summary>
    public UpdateStatusInfo Status { get; private set; } = new() { Phase = UpdatePhase.UpToDate };

    /// <summary>
    /// Non-null when this run came up on a fresh build after a successful update —
    /// the version it replaced.
    /// </summary>
    public Version? UpdatedFromVersion { get; private set; }

    /// <summary>When the update applied, UTC; null while <see cref="UpdatedFromVersion"/> is null.</summary>
    public DateTime? UpdatedAtUtc { get; private set; }

    // ============================================================
    // "Was just updated" detection — last-run-version.txt
    // ============================================================

    /// <summary>
    /// <c>&lt;update-root&gt;\last-run-version.txt</c> — the version this install
    /// last ran on (line 1), so the first start on a fresh build can tell an update
    /// happened (line 3 = marker time) and from which version (line 2).
    /// </summary>
    private static string LastRunVersionFile =>
        Path.Combine(UpdateRoot, "last-run-version.txt");

    /// <summary>Set a phase + (optional) detail and emit <see cref="StatusChanged"/>.</summary>
    private void SetStatus(UpdatePhase phase, Version? target = null, string? detail = null)
    {
        Status = new UpdateStatusInfo
        {
            Phase = phase,
            TargetVersion = target?.ToString(3),
            Detail = detail,
        };
        try { StatusChanged?.Invoke(Status); }
        catch (Exception ex) { AgentLogger.Debug("Update StatusChanged handler: " + ex.Message); }
    }

    // ============================================================
    // Start / Stop
    // ============================================================

    /// <summary>Compare this run's version against last-run-version.txt and record the result.</summary>
    private void DetectJustUpdated()
    {
        try
        {
            Directory.CreateDirectory(UpdateRoot);
            string? previousRaw = null, fromRaw = null, recorded = null;
            if (File.Exists(LastRunVersionFile))
            {
                var lines = File.ReadAllLines(LastRunVersionFile);
                previousRaw = lines.Length > 0 ? lines[0].Trim() : null;
                fromRaw = lines.Length > 1 ? lines[1].Trim() : null;
                recorded = lines.Length > 2 ? lines[2].Trim() : null;
            }
            var current = CurrentVersion.ToString(3);

            if (previousRaw != null && Version.TryParse(previousRaw, out var previous) && previous < Version.Parse(current))
            {
                // An actual update: the previous run was a strictly older build.
                UpdatedFromVersion = previous;
                UpdatedAtUtc = DateTime.UtcNow;
                File.WriteAllLines(LastRunVersionFile, [current, previous.ToString(3), UpdatedAtUtc.Value.ToString("O")]);
                AgentLogger.Info($"Agent updated: v{previous.ToString(3)} → v{current}.");
                SetStatus(UpdatePhase.UpToDate);
            }
            else
            {
                if (previousRaw == current && fromRaw != null
                    && Version.TryParse(fromRaw, out var rememberedFrom)
                    && DateTime.TryParse(recorded, null, System.Globalization.DateTimeStyles.RoundtripKind, out var at)
                    && DateTime.UtcNow - at < TimeSpan.FromHours(24))
                {
                    // A restart of the same updated build (e.g. the post-apply
                    // relaunch) inside the window keeps the "Updated from" record.
                    UpdatedFromVersion = rememberedFrom;
                    UpdatedAtUtc = at;
                }
                else if (previousRaw != current)
                {
                    File.WriteAllLines(LastRunVersionFile, [current]);
                }
            }
        }
        catch (Exception ex) { AgentLogger.Debug("DetectJustUpdated: " + ex.Message); }
    }

    public void Start()
    {
        lock (_lock)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(UpdateService));
            if (IsRunning) return;
            _cts = new CancellationTokenSource();
            _ = Task.Run(() => LoopAsync(_cts.Token), _cts.Token);
            AgentLogger.Info($"UpdateService started (check every {IntervalMinutes}m, current v{CurrentVersion.ToString(3)}).");
        }
        // Drop leftovers of earlier runs: the backup, stale staged builds and downloads.
        _ = Task.Run(CleanupOldArtifacts);
        // Report how the last update went.
        _ = Task.Run(() => { DetectJustUpdated(); ReportPendingApplyFailure(); ClearOwnPoisonEntry(); });
    }

    public void Stop()
    {
        lock (_lock) { _cts?.Cancel(); _cts?.Dispose(); _cts = null; }
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        // Small initial delay so we don't hammer right at service boot.
        try { await Task.Delay(TimeSpan.FromMinutes(1), ct); }
        catch (OperationCanceledException) { return; }

        while (!ct.IsCancellationRequested)
        {
            try { await CheckAsync(ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) { AgentLogger.Warn("Update check failed: " + ex.Message); }

            try { await Task.Delay(TimeSpan.FromMinutes(Math.Max(5, IntervalMinutes)), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task CheckAsync(CancellationToken ct)
    {
        // A staged build waiting on an idle window: retry the apply rather than
        // re-checking (we already know it's newer).
        if (_pendingStagedDir != null)
        {
            TryApplyPending();
            return;
        }

        // Only one check/download at a time (manual trigger can race the timer).
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            return;
        try
        {
            SetStatus(UpdatePhase.Checking);
            var latest = await _api.GetLatestVersionAsync(ct);
            if (latest == null || string.IsNullOrWhiteSpace(latest.Version))
            {
                SetStatus(UpdatePhase.UpToDate);
                return;
            }
            if (!Version.TryParse(latest.Version, out var remote))
            {
                SetStatus(UpdatePhase.UpToDate);
                return;
            }

            var action = UpdateDecision.Decide(CurrentVersion, remote, latest.AllowDowngrade, IsPoisoned(remote));

            if (action == UpdateAction.None)
            {
                if (remote < CurrentVersion)
                    AgentLogger.Info($"Target v{remote.ToString(3)} is older than v{CurrentVersion.ToString(3)} and the " +
                                     "backend did not authorise a downgrade (allowDowngrade=false) — no-op.");
                else
                    AgentLogger.Debug($"Up to date (current v{CurrentVersion.ToString(3)}, latest v{remote.ToString(3)}).");
                SetStatus(UpdatePhase.UpToDate);
                return;
            }
            if (action == UpdateAction.SkipPoisoned)
            {
                AgentLogger.Warn($"Release v{remote.ToString(3)} was already applied but the agent is still " +
                                 $"v{CurrentVersion.ToString(3)}. Skipping to avoid an update loop — re-publish a release " +
                                 "whose version matches its build, or clear this station's target.");
                SetStatus(UpdatePhase.Failed, remote, UpdateFailureReason.PoisonedRelease);
                return;
            }

            if (string.IsNullOrWhiteSpace(latest.Url))
            {
                AgentLogger.Warn("Update has no download URL — skipping.");
                SetStatus(UpdatePhase.Failed, remote, UpdateFailureReason.DownloadFailed);
                return;
            }
            // Transport policy gate — runs BEFORE any byte is fetched.
            if (!IsBundleUrlAllowed(latest.Url, out var urlReason))
            {
                AgentLogger.Error($"Update bundle URL rejected by transport policy ({urlReason}): {latest.Url}");
                SetStatus(UpdatePhase.Failed, remote, UpdateFailureReason.DownloadFailed);
                return;
            }

            var verb = action == UpdateAction.Downgrade ? "Rollback" : "Update";
            AgentLogger.Info($"{verb} available: v{CurrentVersion.ToString(3)} → v{remote.ToString(3)} (mandatory={latest.Mandatory}).");
            SetStatus(UpdatePhase.Downloading, remote);

            var (stagedDir, failure) = await EnsureStagedAsync(latest, remote, ct);
            if (stagedDir is null)
            {
                SetStatus(UpdatePhase.Failed, remote, failure ?? UpdateFailureReason.DownloadFailed);
                return;
            }

            MarkAttempted(remote);     // one more strike against loading THIS release
            _pendingStagedDir = stagedDir;
            _pendingVersion = remote;
            _pendingMandatory = latest.Mandatory;
            TryApplyPending();
        }
        catch (OperationCanceledException) { throw; } // loop owns cancellation
        catch (Exception ex)
        {
            AgentLogger.Debug("Update check failed: " + ex.Message);
            SetStatus(UpdatePhase.Failed, detail: UpdateFailureReason.DownloadFailed);
            throw;
        }
        finally
        {
            Interlocked.Exchange(ref _busy, 0);
        }
    }

    /// <summary>
    /// Re-attempt the pending apply once the station is idle. Harmless to call any
    /// time there is a staged-but-unapplied update.
    /// </summary>
    public void NotifyIdle()
    {
        if (_pendingStagedDir != null) TryApplyPending();
    }

    // ============================================================
    // Poison bookkeeping: counts apply attempts per release so a build
    // that never comes up is not retried forever — see PoisonThreshold
    // ============================================================

    /// <summary>
    /// True once this release has been attempted <see cref="PoisonThreshold"/> times.
    /// Below the threshold it returns false, so the release stays eligible for update
    /// and downgrade.
    /// </summary>
    private static bool IsPoisoned(Version v)
        => ReadAttempts().TryGetValue(v.ToString(), out var count) && count >= PoisonThreshold;

    /// <summary>
    /// Add one strike against a release. Rewrites the counter file whole — the set of
    /// distinct versions is tiny, and the file stays bounded regardless of how many
    /// update attempts a station makes.
    /// </summary>
    private static void MarkAttempted(Version v)
    {
        try
        {
            var map = ReadAttempts();
            var key = v.ToString();
            map[key] = (map.TryGetValue(key, out var n) ? n : 0) + 1;
            Directory.CreateDirectory(UpdateRoot);
            var lines = new List<string>(map.Count);
            foreach (var kv in map) lines.Add($"{kv.Key}={kv.Value}");
            File.WriteAllLines(PoisonedFile, lines);
        }
        catch (Exception ex) { AgentLogger.Debug("MarkAttempted: " + ex.Message); }
    }

    /// <summary>
    /// Refund ONE strike because the applier never attempted the swap — the
    /// handoff was prevented or failed to launch rather than genuinely running a
    /// broken build. Without this, every blocked install (app control, AV
    /// quarantine of the applier process) counts toward poison and a few retries
    /// mark a perfectly good release unloadable on that station.
    /// </summary>
    private static void UnmarkAttempted(Version v)
    {
        try
        {
            var map = ReadAttempts();
            var key = v.ToString();
            if (!map.TryGetValue(key, out var n)) return;
            if (n <= 1) map.Remove(key);   // remove the record entirely instead of storing 0
            else        map[key] = n - 1;
            Directory.CreateDirectory(UpdateRoot);
            var lines = new List<string>(map.Count);
            foreach (var kv in map) lines.Add($"{kv.Key}={kv.Value}");
            File.WriteAllLines(PoisonedFile, lines);
            AgentLogger.Info($"Update apply for v{v.ToString(3)} did not run (blocked/failed to launch) — reverted its poison attempt count so a later, unblocked idle window can still apply it.");
        }
        catch (Exception ex) { AgentLogger.Debug("UnmarkAttempted: " + ex.Message); }
    }

    /// <summary>
    /// Read the attempt counter: version → number of times this agent build was
    /// asked to apply it. Tolerant of the legacy one-version-per-line format
    /// (pre-dating the counter): a bare line counts as
    /// <see cref="PoisonThreshold"/>, i.e. fail-closed against a stuck release
    /// exactly as before. Unparseable lines are skipped; a missing file is an
    /// empty map.
    /// </summary>
    private static Dictionary<string, int> ReadAttempts()
    {
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!File.Exists(PoisonedFile)) return map;
            foreach (var raw in File.ReadAllLines(PoisonedFile))
            {
                var line = raw.Trim();
                if (line.Length == 0) continue;
                var eq = line.IndexOf('=');
                if (eq < 0) { map[line] = PoisonThreshold; continue; }   // legacy: bare = poisoned
                var key = line[..eq].Trim();
                if (key.Length == 0) continue;
                if (int.TryParse(line[(eq + 1)..].Trim(), out var n)) map[key] = n;
            }
        }
        catch { /* unreadable file → no poison yet, same as a missing file */ }
        return map;
    }

    // ============================================================
    // Out-of-band checks
    // ============================================================

    public void NotifyConnected() => TriggerCheckNow();

    /// <summary>Run a check now instead of waiting for the timer. Throttled unless forced.</summary>
    public void TriggerCheckNow(bool force = false)
    {
        if (!IsRunning) return;
        var now = DateTime.UtcNow.Ticks;
        var last = Interlocked.Read(ref _lastCheckTriggerTicks);
        if (!force && now - last < CheckTriggerThrottle.Ticks) return;
        if (Interlocked.CompareExchange(ref _lastCheckTriggerTicks, now, last) != last) return;

        var token = _cts?.Token ?? CancellationToken.None;
        _ = Task.Run(async () =>
        {
            try { await CheckAsync(token); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { AgentLogger.Warn("Push-triggered update check failed: " + ex.Message); }
        }, token);
    }

    // ============================================================
    // Download / verify / stage
    // ============================================================

    /// <summary>
    /// Download, verify and extract the bundle for <paramref name="remote"/>. Returns the
    /// staged directory, or null plus a failure code.
    /// </summary>
    private async Task<(string? StagedDir, string? Failure)> EnsureStagedAsync(
        AgentVersionDto latest, Version remote, CancellationToken ct)
    {
        var stagedDir = StagedDirFor(remote);
        if (string.IsNullOrWhiteSpace(ReleaseTrust.PublicKey) && !ReleaseTrust.LegacyUnsignedUpdates)
        {
            AgentLogger.Error("Release signing public key is missing — refusing update.");
            return (null, UpdateFailureReason.SignatureInvalid);
        }

        Directory.CreateDirectory(DownloadDir);
        var zipPath = Path.Combine(DownloadDir, $"update-{remote}.zip");
        if (!HasFreeSpace(UpdateRoot, 600L * 1024 * 1024))
        {
            AgentLogger.Warn("Update aborted — under 600 MB free for staging.");
            return (null, UpdateFailureReason.DownloadFailed);
        }
        if (!await DownloadWithRetryAsync(latest.Url, zipPath, ct))
            return (null, UpdateFailureReason.DownloadFailed);

        var digest = await ComputeSha256BytesAsync(zipPath, ct);
        if (string.IsNullOrWhiteSpace(latest.Sha256))
        {
            if (RequireBundleChecksum || ReleaseTrust.LegacyUnsignedUpdates)
            {
                AgentLogger.Error("Update has no SHA-256 and a checksum is required — refusing to apply. " +
                                  "A real release always carries a hash; a missing one indicates a tampered version response.");
                TryDelete(zipPath);
                return (null, UpdateFailureReason.HashMismatch);
            }
            AgentLogger.Warn("Update has no SHA-256 — applying unverified (RequireBundleChecksum is OFF).");
        }
        else
        {
            var actual = Convert.ToHexString(digest).ToLowerInvariant();
            if (!string.Equals(actual, latest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                AgentLogger.Error($"Update SHA-256 mismatch (expected {latest.Sha256}, got {actual}) — aborting.");
                TryDelete(zipPath);
                return (null, UpdateFailureReason.HashMismatch);
            }
            AgentLogger.Info("Update bundle SHA-256 verified.");
        }

        if (!VerifyBundleSignature(digest, latest))
        {
            TryDelete(zipPath);
            return (null, UpdateFailureReason.SignatureInvalid);
        }

        try
        {
            if (Directory.Exists(stagedDir)) Directory.Delete(stagedDir, true);
            Directory.CreateDirectory(stagedDir);
            ZipFile.ExtractToDirectory(zipPath, stagedDir);
        }
        catch (Exception ex)
        {
            AgentLogger.Error("Update extract failed", ex);
            return (null, UpdateFailureReason.ApplyFailed);
        }
        finally
        {
            TryDelete(zipPath);
        }

        if (!File.Exists(Path.Combine(stagedDir, ExeName)))
        {
            AgentLogger.Error("Staged bundle missing " + ExeName + " — refusing to apply.");
            return (null, UpdateFailureReason.ApplyFailed);
        }

        // The bundle must really be the release the manifest announced.
        var stagedAssembly = Path.Combine(stagedDir, "daldaRel-agent.dll");
        Version? bundleVersion = null;
        try { bundleVersion = AssemblyName.GetAssemblyName(stagedAssembly).Version; }
        catch (Exception ex) { AgentLogger.Warn("Invalid update assembly: " + ex.Message); }
        if (bundleVersion is null || bundleVersion.ToString(3) != remote.ToString(3))
        {
            AgentLogger.Error("Signed bundle version does not match release metadata — refusing update.");
            return (null, UpdateFailureReason.ApplyFailed);
        }

        return (stagedDir, null);
    }

    private async Task<bool> DownloadWithRetryAsync(string url, string destPath, CancellationToken ct)
    {
        const int maxAttempts = 3;
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                AgentLogger.Info($"Downloading update bundle (attempt {attempt}/{maxAttempts}): {url}");
                if (await DownloadOnceAsync(url, destPath, ct)) return true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { AgentLogger.Warn($"Update download attempt {attempt} failed: {ex.Message}"); }

            TryDelete(destPath);
            if (attempt < maxAttempts)
                await Task.Delay(TimeSpan.FromSeconds(5 * attempt), ct);
        }
        return false;
    }

    /// <summary>
    /// One download, following redirects by hand so every hop passes the transport policy.
    /// </summary>
    private async Task<bool> DownloadOnceAsync(string url, string destPath, CancellationToken ct)
    {
        const int maxRedirects = 5;
        var current = url;
        for (var hop = 0; hop <= maxRedirects; hop++)
        {
            if (!IsBundleUrlAllowed(current, out var reason))
            {
                AgentLogger.Error($"Update download blocked by transport policy ({reason}): {current}");
                return false;
            }

            using var resp = await _http.GetAsync(current, HttpCompletionOption.ResponseHeadersRead, ct);
            var code = (int)resp.StatusCode;
            if (code >= 300 && code < 400)
            {
                var location = resp.Headers.Location;
                if (location is null)
                {
                    AgentLogger.Warn("Update redirect had no Location header.");
                    return false;
                }
                current = location.IsAbsoluteUri
                    ? location.ToString()
                    : new Uri(new Uri(current), location).ToString();
                continue;
            }

            resp.EnsureSuccessStatusCode();
            await using var fs = File.Create(destPath);
            await resp.Content.CopyToAsync(fs, ct);
            return true;
        }
        AgentLogger.Warn($"Update download exceeded {maxRedirects} redirects — aborting.");
        return false;
    }

    private bool IsBundleUrlAllowed(string url, out string reason)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            reason = "not an absolute URL";
            return false;
        }
        var isHttps = uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
        var isHttp = uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase);
        if (!isHttps && !isHttp)
        {
            reason = "unsupported scheme '" + uri.Scheme + "'";
            return false;
        }
        if (!isHttps && !AllowInsecureTransport)
        {
            reason = "non-HTTPS URL rejected";
            return false;
        }
        if (HostAllowlist.Count > 0 && !HostAllowlist.Any(h => HostMatches(uri.Host, h)))
        {
            reason = "host '" + uri.Host + "' not in allowlist";
            return false;
        }
        reason = string.Empty;
        return true;
    }

    private static bool HostMatches(string host, string entry)
    {
        entry = entry.Trim().TrimStart('.');
        if (entry.Length == 0) return false;
        return string.Equals(host, entry, StringComparison.OrdinalIgnoreCase)
               || host.EndsWith("." + entry, StringComparison.OrdinalIgnoreCase);
    }

    // ============================================================
    // Hand-off to the applier
    // ============================================================

    private void TryApplyPending()
    {
        var stagedDir = _pendingStagedDir;
        if (stagedDir is null) return;

        if (SessionActive)
        {
            AgentLogger.Info("Update deferred — station has an active session.");
            SetStatus(UpdatePhase.ReadyDeferred, _pendingVersion);
            return;
        }

        if (Interlocked.CompareExchange(ref _applying, 1, 0) != 0)
        {
            AgentLogger.Debug("Update apply already in progress — ignoring duplicate TryApplyPending.");
            return;
        }

        SetStatus(UpdatePhase.Applying, _pendingVersion);
        LaunchApplierAndExit(stagedDir);
        Interlocked.Exchange(ref _applying, 0);
    }

    /// <summary>
    /// Start the staged exe in the applier role and exit so it can replace our files.
    /// Only returns when the applier could not be started.
    /// </summary>
    private void LaunchApplierAndExit(string stagedDir)
    {
        try
        {
            var installDir = AppContext.BaseDirectory.TrimEnd('\\');
            var relaunchExe = Environment.ProcessPath ?? Path.Combine(installDir, ExeName);
            var applierExe = Path.Combine(stagedDir, ExeName);
            var pid = Environment.ProcessId;

            Process.Start(new ProcessStartInfo
            {
                FileName = applierExe,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = stagedDir,
                ArgumentList = { ApplyArg, "--target", installDir, "--pid", pid.ToString(), "--relaunch", relaunchExe },
            });
            AgentLogger.Info("Applier launched from '" + stagedDir + "' — exiting agent to apply update.");
            ShellTaskbarController.MarkCleanExit();
            Environment.Exit(0);
        }
        catch (Win32Exception ex)
        {
            AgentLogger.Error($"Applier BLOCKED by Windows app-control / AV (Win32 {ex.NativeErrorCode}) — the staged agent exe " +
                              "was not allowed to run. The update CANNOT apply until Smart App Control is turned OFF on this PC " +
                              "(Settings > Windows Security > App & browser control > Smart App Control > Off) or the agent is code-signed.", ex);
            if (_pendingVersion is not null) UnmarkAttempted(_pendingVersion);
            SetStatus(UpdatePhase.Failed, _pendingVersion, "blocked_app_control");
        }
        catch (Exception ex)
        {
            AgentLogger.Error("LaunchApplier failed", ex);
            if (_pendingVersion is not null) UnmarkAttempted(_pendingVersion);
            SetStatus(UpdatePhase.Failed, _pendingVersion, UpdateFailureReason.ApplyFailed);
        }
    }

    // ============================================================
    // Applier role (runs as its own short-lived process)
    // ============================================================

    /// <summary>
    /// Entry point of the <c>--apply-update</c> role. Returns null when the arguments do
    /// not ask for it, otherwise the applier's exit code.
    /// </summary>
    public static int? TryRunApplier(string[] args)
    {
        if (args is null || !args.Contains(ApplyArg)) return null;

        try
        {
            var target = ArgVal(args, "--target");
            AgentLogger.Initialize(
                !string.IsNullOrWhiteSpace(target) ? Path.Combine(target, "Logs") : Path.Combine(UpdateRoot, "logs"),
                14, "applier-");
            AgentLogger.SetVerbose(true);
            AgentLogger.Info("Applier starting (--apply-update).");
        }
        catch { /* logging is best effort */ }

        try
        {
            return RunApplier(args);
        }
        catch (Exception ex)
        {
            AgentLogger.Error("Applier crashed", ex);
            return 1;
        }
        finally
        {
            try { Serilog.Log.CloseAndFlush(); } catch { }
        }
    }

    /// <summary>
    /// Wait for the agent to exit, back up and replace the install with the staged
    /// build, relaunch it, and roll back when the new build does not stay up.
    /// </summary>
    private static int RunApplier(string[] args)
    {
        var target = ArgVal(args, "--target");
        var pidArg = ArgVal(args, "--pid");
        var relaunch = ArgVal(args, "--relaunch");
        var source = AppContext.BaseDirectory.TrimEnd('\\');

        if (string.IsNullOrWhiteSpace(target) || string.IsNullOrWhiteSpace(relaunch))
        {
            AgentLogger.Error("Applier: missing --target/--relaunch.");
            return 2;
        }

        AgentLogger.Info("Applier: waiting for agent (pid " + pidArg + ") to exit…");
        if (int.TryParse(pidArg, out var pid))
            WaitForExit(pid, TimeSpan.FromSeconds(60));

        TryDeleteDir(BackupDir);
        Directory.CreateDirectory(BackupDir);

        string[] stagedFiles;
        try
        {
            stagedFiles = Directory.GetFiles(source, "*", SearchOption.AllDirectories);
        }
        catch (Exception ex)
        {
            AgentLogger.Error("Applier: cannot enumerate staged files", ex);
            return 3;
        }

        try
        {
            BackupOverwrittenFiles(source, target, BackupDir, stagedFiles);
            BackupAndRemoveOrphans(source, target, BackupDir, stagedFiles);
            CopyTree(source, target, stagedFiles);
        }
        catch (Exception ex)
        {
            AgentLogger.Error("Applier: swap failed — rolling back", ex);
            RestoreBackup(BackupDir, target);
            StartDetached(relaunch, target);
            return 4;
        }

        Thread.Sleep(2000);
        var child = StartDetached(relaunch, target);
        if (!HealthyAfterGrace(child, TimeSpan.FromSeconds(60)))
        {
            AgentLogger.Warn("Applier: new build did not stay up on the first start — retrying once before rolling back " +
                             "(a startup race is worth one retry; a broken build fails twice).");
            Thread.Sleep(3000);
            child = StartDetached(relaunch, target);
        }
        if (!HealthyAfterGrace(child, TimeSpan.FromSeconds(60)))
        {
            AgentLogger.Error("Applier: new build did not stay up — rolling back.");
            RestoreBackup(BackupDir, target);
            WriteApplyFailure(UpdateFailureReason.HealthCheckFailed, CurrentVersion.ToString(3));
            StartDetached(relaunch, target);
            return 5;
        }

        AgentLogger.Info("Applier: update applied successfully.");
        TryDeleteDir(BackupDir);
        return 0;
    }

    /// <summary>Move every install file the staged build replaces into the backup.</summary>
    private static void BackupOverwrittenFiles(string source, string target, string backup, string[] stagedFiles)
    {
        foreach (var file in stagedFiles)
        {
            var rel = Path.GetRelativePath(source, file);
            var existing = Path.Combine(target, rel);
            if (!File.Exists(existing)) continue;
            var saved = Path.Combine(backup, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(saved)!);
            MoveWithRetry(existing, saved);
        }
    }

    /// <summary>
    /// Move install files the staged build no longer ships into the backup, except
    /// those under <see cref="ProtectedTopDirs"/>.
    /// </summary>
    private static void BackupAndRemoveOrphans(string source, string target, string backup, string[] stagedFiles)
    {
        var staged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in stagedFiles) staged.Add(Path.GetRelativePath(source, file));

        string[] installed;
        try { installed = Directory.GetFiles(target, "*", SearchOption.AllDirectories); }
        catch { return; }

        foreach (var file in installed)
        {
            var rel = Path.GetRelativePath(target, file);
            if (staged.Contains(rel)) continue;
            var top = rel.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0];
            if (ProtectedTopDirs.Contains(top)) continue;
            try
            {
                var saved = Path.Combine(backup, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(saved)!);
                MoveWithRetry(file, saved, overwrite: true);
                AgentLogger.Info("Applier: removed orphaned file " + rel);
            }
            catch (Exception ex)
            {
                AgentLogger.Warn("Applier: could not remove orphan " + rel + ": " + ex.Message);
            }
        }
    }

    private static void CopyTree(string source, string target, string[] stagedFiles)
    {
        foreach (var file in stagedFiles)
        {
            if (string.Equals(Path.GetFileName(file), ".verified", StringComparison.OrdinalIgnoreCase)) continue;
            var rel = Path.GetRelativePath(source, file);
            var dest = Path.Combine(target, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            CopyWithRetry(file, dest);
        }
    }

    private static void RestoreBackup(string backup, string target)
    {
        if (!Directory.Exists(backup)) return;
        foreach (var file in Directory.GetFiles(backup, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(backup, file);
            var dest = Path.Combine(target, rel);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                MoveWithRetry(file, dest, overwrite: true);
            }
            catch (Exception ex)
            {
                AgentLogger.Warn("Rollback restore failed for " + rel + ": " + ex.Message);
            }
        }
    }

    /// <summary>Copy with back-off while the file is still locked; the last attempt throws.</summary>
    private static void CopyWithRetry(string src, string dest, int attempts = 8)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                File.Copy(src, dest, true);
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException && attempt < attempts)
            {
                AgentLogger.Info($"Applier: copy retry {attempt}/{attempts} for '{Path.GetFileName(dest)}' — {ex.Message}");
                Thread.Sleep(400 * attempt);
            }
        }
    }

    /// <summary>Move with back-off while the file is still locked; the last attempt throws.</summary>
    private static void MoveWithRetry(string src, string dest, bool overwrite = false, int attempts = 8)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                if (overwrite && File.Exists(dest)) File.Delete(dest);
                File.Move(src, dest);
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException && attempt < attempts)
            {
                AgentLogger.Info($"Applier: move retry {attempt}/{attempts} for '{Path.GetFileName(src)}' — {ex.Message}");
                Thread.Sleep(400 * attempt);
            }
        }
    }

    private static void WaitForExit(int pid, TimeSpan timeout)
    {
        try
        {
            if (!Process.GetProcessById(pid).WaitForExit((int)timeout.TotalMilliseconds))
                AgentLogger.Warn($"Applier: pid {pid} still alive after {timeout.TotalSeconds}s — proceeding anyway.");
        }
        catch (ArgumentException) { /* already gone */ }
        catch (Exception ex) { AgentLogger.Debug($"WaitForExit({pid}): {ex.Message}"); }
    }

    private static Process? StartDetached(string exe, string workingDir)
    {
        try
        {
            return Process.Start(new ProcessStartInfo
            {
                FileName = exe,
                WorkingDirectory = workingDir,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            AgentLogger.Error("Applier: relaunch '" + exe + "' failed", ex);
            return null;
        }
    }

    /// <summary>True when the relaunched process is still running after the grace period.</summary>
    private static bool HealthyAfterGrace(Process? child, TimeSpan grace)
    {
        if (child is null) return false;
        try { return !child.WaitForExit((int)grace.TotalMilliseconds); }
        catch { return true; }
    }

    // ============================================================
    // Helpers
    // ============================================================

    /// <summary>
    /// Remove the backup (once no applier is still running), staged builds that are unparseable, of the running version
    /// or older than a week, and any downloads.
    /// </summary>
    private static void CleanupOldArtifacts()
    {
        try
        {
            if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ExeName)).Length <= 1)
                TryDeleteDir(BackupDir);
            if (Directory.Exists(StagedRoot))
            {
                foreach (var dir in Directory.GetDirectories(StagedRoot))
                {
                    if (!Version.TryParse(Path.GetFileName(dir), out var v)
                        || v == CurrentVersion
                        || DateTime.UtcNow - Directory.GetLastWriteTimeUtc(dir) >= TimeSpan.FromDays(7))
                        TryDeleteDir(dir);
                }
            }
            if (Directory.Exists(DownloadDir))
            {
                foreach (var file in Directory.GetFiles(DownloadDir)) TryDelete(file);
            }
        }
        catch (Exception ex) { AgentLogger.Debug("Update cleanup: " + ex.Message); }
    }

    private static string ExeName
    {
        get
        {
            var name = Path.GetFileName(Environment.ProcessPath);
            return string.IsNullOrEmpty(name) ? "daldaRel-agent.exe" : name;
        }
    }

    private static bool HasFreeSpace(string path, long minBytes)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(root)) return true;
            return new DriveInfo(root).AvailableFreeSpace >= minBytes;
        }
        catch { return true; }
    }

    private static string? ArgVal(string[] args, string key)
    {
        var i = Array.IndexOf(args, key);
        if (i < 0 || i + 1 >= args.Length) return null;
        return args[i + 1];
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }

    private static void TryDeleteDir(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, true); }
        catch { }
    }

    private static async Task<byte[]> ComputeSha256BytesAsync(string path, CancellationToken ct)
    {
        await using var fs = File.OpenRead(path);
        using var sha = SHA256.Create();
        return await sha.ComputeHashAsync(fs, ct);
    }

    private bool VerifyBundleSignature(byte[] digest, AgentVersionDto latest)
    {
        if (ReleaseTrust.LegacyUnsignedUpdates)
            AgentLogger.Warn("Legacy unsigned release mode: checksum verified, update authenticity is NOT verified.");

        var accepted = UpdateSignatureVerifier.AcceptsBundle(
            digest, latest.Signature, latest.SigAlg, ReleaseTrust.PublicKey, ReleaseTrust.LegacyUnsignedUpdates);
        if (!accepted)
        {
            AgentLogger.Error("Update signature missing/invalid or trust key unavailable — refusing update.");
            return accepted;
        }
        if (!ReleaseTrust.LegacyUnsignedUpdates)
            AgentLogger.Info("Update bundle signature verified (authentic release).");
        return accepted;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
        _http.Dispose();
    }

    /// <summary>Top-level install folders whose extra files the applier never removes.</summary>
    private static readonly HashSet<string> ProtectedTopDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        "Logs", "logs", "update", "CrashDumps", "runtime",
    };
}
