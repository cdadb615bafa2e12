using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;

namespace mimeNo.Core.Services;

/// <summary>
/// Drives the agent UI's translation overrides. The dashboard's admin i18n editor stores
/// <c>agent.*</c> keys; the agent fetches only its own slice from the backend and layers it
/// over the static catalog through <see cref="Localizer"/>.
///
/// Boot sequence (LoadCache → fire-and-forget RefreshAsync):
///   - At process start the UI is static English until the cached or freshly-fetched
///     overrides merge in. Cached overrides land before LoadCache returns; the backend
///     can push fresh strings over the cache afterwards.
///   - Cache file lives at <c>%LOCALAPPDATA%\daldaRel\i18n-cache.json</c> so a backend
///     outage on the next reboot doesn't strand the agent back on the shipped English.
///
/// Failure is non-fatal: heartbeats and command execution don't depend on i18n.
/// </summary>
public static class I18nService
{
    private static string CachePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "daldaRel", "i18n-cache.json");

    /// <summary>
    /// Call before RefreshAsync so fresh backend strings are applied over the cached ones, not the
    /// reverse.
    /// </summary>
    public static void LoadCache()
    {
        try
        {
            // A missing cache leaves the UI on the static catalog.
            if (!File.Exists(CachePath)) return;
            // An unreadable or corrupt cache file falls into the catch and is logged at debug
            // level only.
            var cached = JsonSerializer.Deserialize<I18nResponse>(File.ReadAllText(CachePath));
            if (cached?.Translations is not null)
            {
                Localizer.ApplyOverrides(cached.Translations);
                AgentLogger.Info($"i18n overrides loaded from cache (version {cached.Version}).");
            }
        }
        catch (Exception ex)
        {
            AgentLogger.Debug($"i18n cache load: {ex.Message}");
        }
    }

    public static async Task RefreshAsync(AgentApiClient api)
    {
        try
        {
            // Not cancellable; the call lasts as long as the client allows.
            var fresh = await api.GetI18nAsync(CancellationToken.None);
            // A null answer or missing translations leaves both the current overrides and the
            // cache file untouched.
            if (fresh?.Translations is null) return;

            // Applied before the cache write, so a failed write still updates the UI for this
            // session.
            Localizer.ApplyOverrides(fresh.Translations);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
                File.WriteAllText(CachePath, JsonSerializer.Serialize(fresh));
            }
            catch (Exception ex)
            {
                AgentLogger.Debug($"i18n cache write: {ex.Message}");
            }
            AgentLogger.Info($"i18n overrides applied from backend (version {fresh.Version}).");
        }
        catch (Exception ex)
        {
            AgentLogger.Debug($"i18n refresh: {ex.Message}");
        }
    }
}
