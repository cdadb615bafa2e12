using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace mimeNo.Core.Services
{
    /// <summary>
    /// Release-verification values baked at build time into the assembly
    /// metadata.
    /// </summary>
    public static class ReleaseTrust
    {
        /// <summary>
        /// Release public key from the "AgentReleasePublicKey" assembly
        /// metadata entry; empty when none was provisioned.
        /// </summary>
        public static string PublicKey =>
            typeof(ReleaseTrust).Assembly
                .GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "AgentReleasePublicKey")?.Value
            ?? "";

        /// <summary>
        /// Semicolon-separated update host allowlist from the
        /// "AgentUpdateHostAllowlist" assembly metadata entry, with empty
        /// entries dropped and entries trimmed.
        /// </summary>
        public static IReadOnlyList<string> UpdateHostAllowlist =>
            (typeof(ReleaseTrust).Assembly
                .GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "AgentUpdateHostAllowlist")?.Value
            ?? "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        /// <summary>
        /// Only effective when <see cref="PublicKey"/> is empty; then true if
        /// the "AgentLegacyUnsignedUpdates" assembly metadata entry is "true".
        /// </summary>
        public static bool LegacyUnsignedUpdates =>
            string.IsNullOrWhiteSpace(PublicKey)
            && typeof(ReleaseTrust).Assembly
                .GetCustomAttributes<AssemblyMetadataAttribute>()
                .Any(a => a.Key == "AgentLegacyUnsignedUpdates" && a.Value == "true");
    }
}
