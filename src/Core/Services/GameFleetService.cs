using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Tasks;
using mimeNo.Core.Helpers;

namespace mimeNo.Core.Services;

/// <summary>The game-fleet logic (the agent half).
///
/// **Master:** keeps its own games untouched, shares the games folder read-only
/// over SMB and reports the UNC as the content source.
/// **Software fleet:** the master can `PublishGameAsync` — scan a folder into a
/// sha256 manifest and publish it for the other stations.</summary>
public sealed class GameFleetService
{
    private readonly AgentApiClient _api;
    private readonly ConfigManager _config;

    public GameFleetService(AgentApiClient api, ConfigManager config)
    {
        _api = api;
        _config = config;
    }

    /// <summary>True on the PC where the share was created — that PC must keep
    /// its own games (it is the source of truth).</summary>
    public bool IsMaster { get; private set; }

    private const string ShareName = "daldaRelGames";

    /// <summary>Master: share the games folder read-only and publish the UNC.</summary>
    public async Task EnsureShareAndReportAsync()
    {
        var path = _config.Current.GamesDirectory;
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
        {
            AgentLogger.Warn("Become master: games folder not set/missing — cannot share.");
            return;
        }
        try
        {
            var created = await Task.Run(() => CreateReadonlyShare(path));
            // Without a share nothing is reported, and IsMaster stays false.
            if (!created) return;
            var unc = @"\\" + Environment.MachineName + @"\" + ShareName;
            if (await _api.ReportContentSourceReadyAsync(unc))
            {
                // IsMaster is set only once the server accepts the UNC. If the report fails, the
                // share stays but this PC is not master.
                IsMaster = true;
                AgentLogger.Info($"Become master: shared '{path}' as {unc}.");
            }
        }
        catch (Exception ex) { AgentLogger.Error("EnsureShareAndReport failed", ex); }
    }

    /// <summary>Hash an installed game dir and publish it for the fleet.</summary>
    public async Task<(bool Ok, string Message)> PublishGameAsync(string gameId, string targetPath, string targetSubpath)
    {
        if (string.IsNullOrWhiteSpace(targetPath) || !Directory.Exists(targetPath))
            return (false, "Папка игры не найдена на этой станции.");
        try
        {
            var (files, total, count) = await Task.Run(() => ScanFiles(targetPath));
            // UTC to the minute, so two publishes in the same minute get the same version string.
            var version = DateTime.UtcNow.ToString("yyyy.MM.dd.HHmm");
            var manifest = new { version, targetSubpath, totalBytes = total.ToString(), fileCount = count, hashAlgo = "SHA256", files };
            return await _api.PublishManifestAsync(gameId, manifest);
        }
        catch (Exception ex) { AgentLogger.Error("PublishGame failed", ex); return (false, ex.Message); }
    }

    private static (List<object> Files, long Total, int Count) ScanFiles(string root)
    {
        var list = new List<object>();
        long total = 0;
        int count = 0;
        foreach (var p in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            FileInfo fi;
            try { fi = new FileInfo(p); } catch { continue; }
            // Relative paths use forward slashes: "bin\game.exe" becomes "bin/game.exe".
            var rel = Path.GetRelativePath(root, p).Replace('\\', '/');
            // An unreadable file is still listed, with a null sha256, and its size still counts
            // toward the total.
            list.Add(new { relativePath = rel, size = fi.Length.ToString(), sha256 = TryHash(p), mtime = fi.LastWriteTimeUtc });
            total += fi.Length;
            count++;
        }
        return (list, total, count);
    }

    private static string? TryHash(string path)
    {
        try
        {
            using var sha = SHA256.Create();
            // FileShare.Read lets other readers keep the file open during hashing. A writer
            // holding it makes the hash null.
            using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return Convert.ToHexString(sha.ComputeHash(s)).ToLowerInvariant();
        }
        catch { return null; }
    }

    /// <summary>The share grants *Authenticated Users* read access, resolved from
    /// the well-known SID and translated to the localized account name.
    ///
    /// FAIL-CLOSED: no resolvable SID → <c>null</c> → the share is not created
    /// and the master does not report its content source.
    /// </summary>
    private static string? TryResolveShareReadAccount()
    {
        try
        {
            var sid = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, domainSid: null);
            return sid.Translate(typeof(NTAccount)).Value;
        }
        catch (Exception ex)
        {
            AgentLogger.Error("Cannot resolve the Authenticated Users SID — refusing to create the games share.", ex);
            return null;
        }
    }
    private static bool CreateReadonlyShare(string path)
    {
        var readAccount = TryResolveShareReadAccount();
        // With no account name no script runs, so no share is created.
        if (readAccount is null) return false;

        // Removing any existing share of this name first lets a rerun point it at a changed games
        // folder. A missing share is ignored, while a New-SmbShare failure stops the script with a
        // non-zero exit.
        var script =
            $"Remove-SmbShare -Name '{ShareName}' -Force -ErrorAction SilentlyContinue; " +
            $"New-SmbShare -Name '{ShareName}' -Path '{PsQuote(path)}' " +
            $"-ReadAccess '{PsQuote(readAccount)}' -ErrorAction Stop";
        return RunPowerShell(script);
    }

    /// <summary>Escape a value for a PowerShell single-quoted string; PowerShell
    /// also treats the typographic single quotes as quote characters.</summary>
    private static string PsQuote(string s) =>
        s.Replace("'", "''")
         .Replace("\u2018", "\u2018\u2018").Replace("\u2019", "\u2019\u2019")
         .Replace("\u201A", "\u201A\u201A").Replace("\u201B", "\u201B\u201B");

    private static bool RunPowerShell(string script)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + script.Replace("\"", "\\\"") + "\"",
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true,
            });

            if (p is null) return false;
            // Both redirected streams are read asynchronously, so a full pipe buffer cannot stall
            // the child during the 30 s wait.
            _ = p.StandardOutput.ReadToEndAsync(); // drain so a large stdout can't wedge bounded exit
            var stderrTask = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(30000))
            {
                AgentLogger.Warn("SMB share script timed out after 30s — killing.");
                try { p.Kill(entireProcessTree: true); } catch { }
                return false;
            }
            if (p.ExitCode != 0)
            {
                // Waits at most 1 s more for stderr after exit, and logs empty text if it has not
                // finished.
                var err = stderrTask.Wait(1000) ? stderrTask.Result : "";
                AgentLogger.Warn($"SMB share failed (exit {p.ExitCode}): {err}");
                return false;
            }
            return true;
        }
        catch (Exception ex) { AgentLogger.Warn("RunPowerShell: " + ex.Message); return false; }
    }
}
