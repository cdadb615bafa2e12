using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;

namespace mimeNo.Core.Services;

/// <summary>
/// Carries a player's per-game config files between stations. The club's config sets
/// (GET /agent/config-sets) name, per game, the files that hold its settings; at the end of a
/// session each game's files go up as one zip blob to the customer's config-sync storage
/// (upload-url, PUT, commit), and at the next sign-in on any station the saved blobs come back
/// over the local files (GET /customer/config-sync).
/// </summary>
public sealed class ConfigSyncService
{
    private readonly AgentApiClient _api;
    private readonly CustomerService _customer;
    // The upload and download URLs are pre-signed storage links, not the backend: a plain client,
    // with no customer token and no body logging of the binary blobs.
    private readonly HttpClient _storage = new() { Timeout = TimeSpan.FromSeconds(60) };
    // A backup and a restore never run over each other's files.
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ConfigSyncService(AgentApiClient api, CustomerService customer)
    {
        _api = api;
        _customer = customer;
    }

    /// <summary>Uploads each game's config files that changed since the saved copy.</summary>
    public async Task BackupAsync()
    {
        await _gate.WaitAsync();
        try
        {
            var sets = await _api.GetConfigSetsAsync();
            if (sets is not { Length: > 0 })
            {
                AgentLogger.Debug("Config sync: no config sets — nothing to back up.");
                return;
            }
            // The saved copies' hashes let an unchanged game skip its upload. Without the list
            // every game is uploaded.
            var saved = (await _customer.GetConfigBlobsAsync() ?? Array.Empty<ConfigBlobDto>())
                .GroupBy(b => b.GameKey, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Last().Sha256, StringComparer.OrdinalIgnoreCase);

            var uploaded = 0;
            foreach (var set in sets)
            {
                if (string.IsNullOrWhiteSpace(set.GameKey)) continue;
                var blob = Pack(set);
                if (blob is null) continue;
                var sha = Convert.ToHexString(SHA256.HashData(blob)).ToLowerInvariant();
                if (saved.TryGetValue(set.GameKey, out var savedSha)
                    && string.Equals(savedSha, sha, StringComparison.OrdinalIgnoreCase))
                    continue;

                var target = await _customer.RequestConfigUploadUrlAsync(set.GameKey, blob.Length, sha);
                if (target is null || string.IsNullOrEmpty(target.UploadUrl))
                {
                    // No customer session, or the server refuses: the other games would fare alike.
                    AgentLogger.Warn($"Config sync: no upload URL for '{set.GameKey}' — backup stopped.");
                    break;
                }
                using var content = new ByteArrayContent(blob);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                using var put = await _storage.PutAsync(target.UploadUrl, content);
                if (!put.IsSuccessStatusCode)
                {
                    AgentLogger.Warn($"Config sync: upload of '{set.GameKey}' failed — HTTP {(int)put.StatusCode}.");
                    continue;
                }
                if (await _customer.CommitConfigAsync(target.BlobId, set.GameKey, blob.Length, sha))
                    uploaded++;
            }
            AgentLogger.Info($"Config sync: backed up {uploaded} game config(s).");
        }
        catch (Exception ex) { AgentLogger.Warn($"Config sync backup failed: {ex.Message}"); }
        finally { _gate.Release(); }
    }

    /// <summary>Writes the customer's saved config files back over this station's copies.</summary>
    public async Task RestoreAsync()
    {
        await _gate.WaitAsync();
        try
        {
            var sets = await _api.GetConfigSetsAsync();
            if (sets is not { Length: > 0 }) return;
            var blobs = await _customer.GetConfigBlobsAsync();
            if (blobs is not { Length: > 0 })
            {
                AgentLogger.Debug("Config sync: no saved configs for this customer.");
                return;
            }

            var restored = 0;
            foreach (var blob in blobs)
            {
                // Only games the club still syncs are restored, and only to the paths its set
                // names now, whatever the blob holds.
                var set = sets.FirstOrDefault(s => string.Equals(s.GameKey, blob.GameKey, StringComparison.OrdinalIgnoreCase));
                if (set is null || string.IsNullOrEmpty(blob.DownloadUrl)) continue;
                try
                {
                    var data = await _storage.GetByteArrayAsync(blob.DownloadUrl);
                    var sha = Convert.ToHexString(SHA256.HashData(data));
                    if (!string.IsNullOrEmpty(blob.Sha256) && !string.Equals(sha, blob.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        AgentLogger.Warn($"Config sync: '{blob.GameKey}' failed its SHA-256 check — not restored.");
                        continue;
                    }
                    restored += Unpack(set, data);
                }
                catch (Exception ex) { AgentLogger.Warn($"Config sync: restoring '{blob.GameKey}' failed — {ex.Message}"); }
            }
            AgentLogger.Info($"Config sync: restored {restored} config file(s).");
        }
        catch (Exception ex) { AgentLogger.Warn($"Config sync restore failed: {ex.Message}"); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Zips the set's files that exist here, each under its path as the set writes it (with its
    /// %variables%), so it lands on the same path of another station. Null when none exists.
    /// </summary>
    private static byte[]? Pack(ConfigSetDto set)
    {
        using var ms = new MemoryStream();
        var count = 0;
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var template in set.Paths.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var path = Expand(template);
                if (path is null || !File.Exists(path)) continue;
                var entry = zip.CreateEntry(template, CompressionLevel.Optimal);
                // The file's own time keeps the zip, and so its hash, the same while the file is.
                entry.LastWriteTime = File.GetLastWriteTime(path);
                using var src = File.OpenRead(path);
                using var dst = entry.Open();
                src.CopyTo(dst);
                count++;
            }
        }
        return count == 0 ? null : ms.ToArray();
    }

    /// <summary>Writes each entry whose name is one of the set's paths; returns how many.</summary>
    private static int Unpack(ConfigSetDto set, byte[] data)
    {
        var written = 0;
        using var zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read);
        foreach (var entry in zip.Entries)
        {
            var template = set.Paths.FirstOrDefault(p => string.Equals(p, entry.FullName, StringComparison.OrdinalIgnoreCase));
            var path = template is null ? null : Expand(template);
            if (path is null) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            entry.ExtractToFile(path, overwrite: true);
            written++;
        }
        return written;
    }

    private static string? Expand(string template)
    {
        if (string.IsNullOrWhiteSpace(template)) return null;
        var path = Environment.ExpandEnvironmentVariables(template.Trim());
        return Path.IsPathFullyQualified(path) ? path : null;
    }
}
