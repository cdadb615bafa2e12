using System.Collections.Generic;
using System.Linq;
using mimeNo.Core.Models;

namespace mimeNo.Core.Services
{
    /// <summary>
    /// The server settings the app should apply locally, computed by
    /// <see cref="CustomerSettingsPlan.Decide"/>.
    /// </summary>
    public sealed record SettingsToApply(
        int? Volume,
        int? Brightness,
        int? MicVolume,
        bool? MicMuted,
        string? OutputDeviceName,
        string? Language)
    {
        /// <summary>True if this plan carries no settable field.</summary>
        public bool IsNothing => this == Nothing;

        /// <summary>
        /// IsNothing uses record value equality against this instance. Any plan with all six fields
        /// null counts as Nothing, for example Decide with every key pending.
        /// </summary>
        public static readonly SettingsToApply Nothing = new(null, null, null, null, null, null);
    }

    public static class CustomerSettingsPlan
    {
        /// <summary>
        /// Maps a server settings DTO (which may be null or all-defaults) to an apply-plan.
        /// Null or server-default settings produce <see cref="SettingsToApply.Nothing"/>.
        /// Fields named in <paramref name="pendingKeys"/> are dropped, as is a blank output device name.
        /// </summary>
        public static SettingsToApply Decide(CustomerSettingsDto? s, IReadOnlyCollection<string> pendingKeys)
        {
            // Server-default settings are skipped before pending keys are looked at.
            if (s is null || s.IsServerDefault()) return SettingsToApply.Nothing;
            return new SettingsToApply(
                IsPending("volume", pendingKeys) ? null : s.Volume,
                IsPending("brightness", pendingKeys) ? null : s.Brightness,
                IsPending("micVolume", pendingKeys) ? null : s.MicVolume,
                IsPending("micMuted", pendingKeys) ? null : s.MicMuted,
                IsPending("outputDeviceName", pendingKeys) || string.IsNullOrWhiteSpace(s.OutputDeviceName) ? null : s.OutputDeviceName,
                IsPending("language", pendingKeys) ? null : s.Language);
        }

        /// <summary>
        /// The match is ordinal and case-sensitive, so a pending "Volume" does not hold back
        /// "volume".
        /// </summary>
        private static bool IsPending(string key, IReadOnlyCollection<string> pendingKeys)
            => pendingKeys.Any(k => string.Equals(k, key, System.StringComparison.Ordinal));
    }
}
