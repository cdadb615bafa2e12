/*
 * Copies a game's files from the manifest's source directory into a subfolder of the configured
 * games directory. Along the way it checks free disk space, skips files that already match by size
 * or hash, retries failed copies and reports progress. SyncAsync runs one sync at a time behind a
 * one-slot semaphore, finds the manifest by game id, and records the game id and cancellation
 * source that Cancel reads. RunSyncAsync resolves the target, builds the file list through
 * BuildFileList or ScanSource, then copies each file in turn. Every status goes through
 * ReportAsync, which raises StatusChanged and emits over the connector; failures in either are
 * swallowed.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;

namespace mimeNo.Core.Services;

/// <summary>
/// Mirror a game from the staff PC's network share onto this PC so the
/// game engine does LOCAL reads (no network during play). Copies the files the
/// manifest lists (or the whole source when it lists none) and reports READY once
/// the target is a faithful local mirror.
/// </summary>
public sealed class GameSyncService
{
    /// <summary>
    /// Progress reports inside the copy loop are throttled to one per second. The first file always
    /// reports, because lastReport starts at DateTime.MinValue.
    /// </summary>
    private static readonly TimeSpan ReportInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576 bytes, the buffer size passed to CopyToAsync.
    /// </summary>
    private const int CopyBufferBytes = 1 << 20;

    private readonly ReservationConnector _socket;
    private readonly ConfigManager _config;
    /// <summary>
    /// A second SyncAsync call waits here until the running sync releases the gate in its finally
    /// block.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>UI projection of the active sync state.</summary>
    public event Action<SyncStatusReport?>? StatusChanged;

    public GameSyncService(ReservationConnector socket, ConfigManager config)
    {
        _socket = socket;
        _config = config;
    }

    /// <summary>
    /// A Size of 0 means the size is unknown. Sha256 is null for scanned files and for manifest
    /// entries without a hash.
    /// </summary>
    private sealed record SyncFile(string RelativePath, string Src, string Dst, long Size, string? Sha256);

    // Cancel the in-flight sync, provided the requested game is the one actually running.
    // Syncs run one at a time, so there is at most one to cancel.
    public void Cancel(string gameId)
    {
        // The active fields are set only after the gate is taken, so a game still waiting on the
        // gate never matches and its cancel request is ignored.
        if (_activeGameId == gameId && _activeCts is not null)
        {
            _activeCts.Cancel();
            AgentLogger.Info($"Sync cancel requested: {gameId}");
        }
        else
        {
            AgentLogger.Info($"CancelGameSync: {gameId} is not the active sync — ignored.");
        }
    }

    // The sync cancel source + the game it belongs to, so Cancel(gameId) can target it.
    private CancellationTokenSource? _activeCts;
    private string? _activeGameId;

    /// <summary>
    /// Sync one game. With forceUpdate every file is copied again, even one already up to date.
    /// </summary>
    public async Task SyncAsync(string gameId, bool forceUpdate = false)
    {
        var gamesDir = _config.Current.GamesDirectory;
        // A missing games directory is reported as FAILED before the gate is taken, so no manifest
        // is fetched.
        if (string.IsNullOrWhiteSpace(gamesDir))
        {
            AgentLogger.Warn("SyncGame: GamesDirectory not set — press Ctrl+Alt+G to choose the games folder.");
            await ReportAsync(new SyncStatusReport { GameId = gameId, State = "FAILED", Error = "Папка игр не выбрана" });
            return;
        }

        await _gate.WaitAsync();
        var cts = new CancellationTokenSource();
        _activeCts = cts;
        _activeGameId = gameId;
        try
        {
            var manifests = await _socket.GetGameManifestsAsync();
            // Only the first manifest with a matching GameId is used.
            var m = manifests.FirstOrDefault(x => x.GameId == gameId);
            if (m is null)
            {
                AgentLogger.Warn($"SyncGame: no active manifest for game {gameId}.");
                await ReportAsync(new SyncStatusReport { GameId = gameId, State = "FAILED", Error = "Манифест не найден" });
                return;
            }
            await RunSyncAsync(m, gamesDir, forceUpdate, cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as NOT_SYNCED, not FAILED. Files already copied stay in the
            // target.
            AgentLogger.Info($"Sync cancelled: {gameId}");
            await ReportAsync(new SyncStatusReport { GameId = gameId, State = "NOT_SYNCED", Error = "Отменено" });
        }
        catch (Exception ex)
        {
            AgentLogger.Error($"Sync failed: {gameId}", ex);
            await ReportAsync(new SyncStatusReport { GameId = gameId, State = "FAILED", Error = ex.Message });
        }
        finally
        {
            // The active fields are cleared before the gate is released, so the next sync starts
            // with its own values.
            _activeGameId = null;
            _activeCts = null;
            cts.Dispose();
            _gate.Release();
        }
    }

    private async Task RunSyncAsync(ManifestDto m, string gamesDir, bool forceUpdate, CancellationToken ct)
    {
        // Chooses TargetSubpath, then Slug, then GameId. For example, an empty TargetSubpath and a
        // null Slug give the GameId.
        var subpath = !string.IsNullOrWhiteSpace(m.TargetSubpath) ? m.TargetSubpath! : (m.Slug ?? m.GameId);
        // A null result is treated as rejection. The exception reaches SyncAsync, which reports
        // FAILED.
        var targetPath = PathGuard.TryResolveUnder(gamesDir, subpath)
            ?? throw new UnauthorizedAccessException($"Манифест отклонён: недопустимый targetSubpath '{subpath}'.");
        Directory.CreateDirectory(targetPath);

        if (!Directory.Exists(m.SourceSmbPath))
            throw new DirectoryNotFoundException($"Источник недоступен: {m.SourceSmbPath}");

        // A missing or unparsable total becomes 0. That skips the disk check, and the total is
        // later summed from the file list.
        var total = ParseBytes(m.TotalSizeBytes);

        if (total > 0)
        {
            try
            {
                var storagePath = Path.GetPathRoot(Path.GetFullPath(targetPath));
                if (!string.IsNullOrEmpty(storagePath))
                {
                    var free = new DriveInfo(storagePath).AvailableFreeSpace;
                    // For example, with 5e9 bytes free and a total of 8e9, it reports FAILED with
                    // "5.0GB < 8.0GB" and returns without throwing.
                    if (free < total)
                    {
                        await ReportAsync(StatusOf(m, "FAILED", 0, 0, total, targetPath,
                            error: $"Недостаточно места ({free / 1e9:F1}GB < {total / 1e9:F1}GB)"));
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure of the space check is only logged, and the sync continues.
                AgentLogger.Debug("Disk pre-check skipped: " + ex.Message);
            }
        }

        await ReportAsync(StatusOf(m, "SYNCING", 0, 0, total, targetPath));

        var files = BuildFileList(m, targetPath);
        // Entries of unknown size (0) add nothing to the summed total.
        if (total <= 0) total = files.Sum(f => f.Size);
        var verifyHash = string.Equals(m.ChecksumMode, "SHA256", StringComparison.OrdinalIgnoreCase);

        long copied = 0;
        var lastReport = DateTime.MinValue;
        foreach (var f in files)
        {
            // Cancellation is checked between files. The token also reaches the copy, the hashing
            // and the retry delay.
            ct.ThrowIfCancellationRequested();
            // When GetDirectoryName returns null, the target root is created instead.
            Directory.CreateDirectory(Path.GetDirectoryName(f.Dst) ?? targetPath);

            if (forceUpdate || !await IsUpToDateAsync(f, verifyHash, ct))
            {
                await CopyWithRetryAsync(f.Src, f.Dst, ct);
                // After a copy, the hash is checked only if the manifest supplies one. A mismatch
                // throws, and the sync ends as FAILED.
                if (verifyHash && !string.IsNullOrEmpty(f.Sha256))
                {
                    if (!string.Equals(await ComputeSha256Async(f.Dst, ct), f.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new IOException($"Контрольная сумма не совпала: {f.RelativePath}");
                }
            }

            // Skipped files count toward progress too. For an unknown size, the destination's
            // actual length is used.
            copied += f.Size > 0 ? f.Size : SafeLen(f.Dst);
            if (DateTime.UtcNow - lastReport >= ReportInterval)
            {
                lastReport = DateTime.UtcNow;
                // For example, with copied = 3e9 and total = 8e9, 300e9 / 8e9 gives 37 by integer
                // division. Math.Min caps the value at 100 when the real sizes exceed the total.
                var pct = total > 0 ? (int)Math.Min(100, copied * 100 / total) : 0;
                await ReportAsync(StatusOf(m, "SYNCING", pct, copied, total, targetPath, currentFile: f.RelativePath));
            }
        }

        // READY reports the total when it is known, and otherwise the counted bytes.
        await ReportAsync(StatusOf(m, "READY", 100, total > 0 ? total : copied, total, targetPath));
        AgentLogger.Info($"Sync complete: '{m.Name}' → {targetPath} ({copied / 1e9:F2}GB).");
    }

    // The explicit manifest file list when given; otherwise a recursive scan of the
    // source (covers an empty Files array).
    private static List<SyncFile> BuildFileList(ManifestDto m, string targetPath)
    {
        // A non-empty Files array supplies paths, parsed sizes and hashes. A null or empty array
        // falls back to scanning the source.
        IEnumerable<(string rel, long size, string? sha)> raw =
            m.Files is { Length: > 0 }
                ? m.Files.Select(f => (f.RelativePath, ParseBytes(f.SizeBytes), f.Sha256))
                : ScanSource(m.SourceSmbPath);

        var list = new List<SyncFile>();
        foreach (var (rel, size, sha) in raw)
        {
            var src = PathGuard.TryResolveUnder(m.SourceSmbPath, rel);
            var dst = PathGuard.TryResolveUnder(targetPath, rel);
            // One bad path rejects the whole manifest before any file is copied.
            if (src is null || dst is null)
            {
                AgentLogger.Error($"Manifest '{m.ManifestId}' REJECTED — file path escapes its root: '{rel}'. " +
                                  "Nothing was copied.");
                throw new UnauthorizedAccessException($"Манифест отклонён: недопустимый путь '{rel}'.");
            }
            list.Add(new SyncFile(rel, src, dst, size, sha));
        }
        return list;
    }

    private static IEnumerable<(string rel, long size, string? sha)> ScanSource(string sourcePath)
    {
        // The separator is appended so that stripping the prefix leaves a path with no leading
        // separator. For example, source C:\src and file C:\src\bin\a.dll give bin\a.dll.
        var sourcePrefix = AppendSep(sourcePath);
        foreach (var f in Directory.EnumerateFiles(sourcePath, "*", SearchOption.AllDirectories))
        {
            var rel = f.StartsWith(sourcePrefix, StringComparison.OrdinalIgnoreCase) ? f[sourcePrefix.Length..] : Path.GetFileName(f);
            // Scanned entries carry no hash, so the up-to-date check relies on size alone. The
            // size is read from the source file.
            yield return (rel, SafeLen(f), null);
        }
    }

    // A file is skipped when already present with the same size (+ matching hash when
    // integrity checking is on).
    private static async Task<bool> IsUpToDateAsync(SyncFile f, bool verifyHash, CancellationToken ct)
    {
        // The checks run in order: a missing file, then a size mismatch, then a hash comparison
        // when it applies.
        if (!File.Exists(f.Dst)) return false;
        if (f.Size > 0 && new FileInfo(f.Dst).Length != f.Size) return false;
        if (verifyHash && !string.IsNullOrEmpty(f.Sha256))
        {
            // Failing to hash the existing file counts as out of date, so the file is copied
            // again.
            try { return string.Equals(await ComputeSha256Async(f.Dst, ct), f.Sha256, StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }
        // For example, a file of size 0 with no hash always returns false, so it is recopied on
        // every sync.
        return f.Size > 0; // no size in manifest → can't confirm without hashing
    }

    private async Task CopyWithRetryAsync(string src, string dst, CancellationToken ct)
    {
        const int attempts = 3;
        // An IOException on attempt 1 or 2 is retried after 2 s, then 4 s. On attempt 3 it
        // propagates. Other exceptions propagate at once.
        for (var attempt = 1; ; attempt++)
        {
            try { await CopyFileAsync(src, dst, ct); return; }
            catch (OperationCanceledException) { throw; }
            catch (IOException ex) when (attempt < attempts)
            {
                AgentLogger.Warn($"Copy retry {attempt}/{attempts} '{Path.GetFileName(dst)}': {ex.Message}");
                await Task.Delay(TimeSpan.FromSeconds(2 * attempt), ct);
            }
        }
    }

    private static async Task CopyFileAsync(string src, string dst, CancellationToken ct)
    {
        await using var input = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read);
        // FileMode.Create truncates any existing destination. FileShare.None blocks other access
        // while the file is written.
        await using var output = new FileStream(dst, FileMode.Create, FileAccess.Write, FileShare.None);
        await input.CopyToAsync(output, CopyBufferBytes, ct);
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken ct)
    {
        using var sha = SHA256.Create();
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The hex digest is lowercased, although every comparison also ignores case.
        return Convert.ToHexString(await sha.ComputeHashAsync(fs, ct)).ToLowerInvariant();
    }

    private async Task ReportAsync(SyncStatusReport report)
    {
        // The event is raised synchronously first, then the report is emitted. A failure in either
        // does not stop the sync.
        try { StatusChanged?.Invoke(report); } catch { /* UI is best-effort */ }
        try { await _socket.TryEmitAsync("ReportGameSyncStatus", report); }
        catch (Exception ex) { AgentLogger.Debug("ReportGameSyncStatus emit failed: " + ex.Message); }
    }

    /// <summary>
    /// BytesTotal is null when the total is 0 or negative, so an unknown total is sent as absent.
    /// The counts are sent as strings.
    /// </summary>
    private static SyncStatusReport StatusOf(ManifestDto m, string state, int? pct, long copied, long total,
        string targetPath, string? currentFile = null, string? error = null) => new()
    {
        GameId = m.GameId,
        State = state,
        ManifestId = m.ManifestId,
        ProgressPercent = pct,
        BytesCopied = copied >= 0 ? copied.ToString() : null,
        BytesTotal = total > 0 ? total.ToString() : null,
        CurrentFile = currentFile,
        Error = error,
        TargetPath = targetPath
    };

    /// <summary>
    /// Null or non-numeric text gives 0. Negative text parses as negative, and the total &gt; 0
    /// checks then treat it as unknown.
    /// </summary>
    private static long ParseBytes(string? s) => long.TryParse(s, out var v) ? v : 0;

    private static long SafeLen(string path)
    {
        // Any error reading the length, such as a missing file, gives 0.
        try { return new FileInfo(path).Length; } catch { return 0; }
    }

    /// <summary>
    /// The separator is appended only when neither separator character already ends the path.
    /// </summary>
    private static string AppendSep(string p) =>
        p.EndsWith(Path.DirectorySeparatorChar) || p.EndsWith(Path.AltDirectorySeparatorChar)
            ? p : p + Path.DirectorySeparatorChar;
}
