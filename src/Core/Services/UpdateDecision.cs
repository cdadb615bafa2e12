namespace mimeNo.Core.Services
{
    public enum UpdateAction
    {
        None,           // nothing to do
        Forward,        // remote > current — normal update
        Downgrade,      // remote < current — rollback (gated by allowDowngrade)
        SkipPoisoned,   // target is a known-bad release — refuse
    }

    /// <summary>
    /// Why an update failed, as a closed set of strings carried verbatim so the
    /// panel can localise each.
    /// </summary>
    public static class UpdateFailureReason
    {
        /// <summary>
        /// Normalize matches these exactly and case-sensitively. A new reason must also be added
        /// there, or it is reported as null.
        /// </summary>
        public const string SignatureInvalid   = "signature_invalid";
        public const string HashMismatch       = "hash_mismatch";
        public const string DownloadFailed     = "download_failed";
        public const string ApplyFailed        = "apply_failed";
        public const string HealthCheckFailed  = "health_check_failed";
        public const string PoisonedRelease    = "poisoned_release";

        /// <summary>
        /// Returns the detail when it is one of the known reasons, null otherwise.
        /// </summary>
        public static string? Normalize(string? detail)
            => detail is SignatureInvalid or HashMismatch or DownloadFailed
                      or ApplyFailed or HealthCheckFailed or PoisonedRelease
                ? detail : null;
    }

    /// <summary>
    /// Pure update-decision math. Versions are compared on major, minor and build
    /// only; <see cref="Normalize"/> drops the revision and treats a missing
    /// build as 0.
    /// </summary>
    public static class UpdateDecision
    {
        public static Version Normalize(Version v)
            => new(v.Major, v.Minor, Math.Max(v.Build, 0));

        public static UpdateAction Decide(
            Version current, Version? remote, bool allowDowngrade, bool poisoned)
        {
            if (remote == null) return UpdateAction.None;
            var cmp = Normalize(remote).CompareTo(Normalize(current));
            if (cmp == 0) return UpdateAction.None;
            // A disallowed downgrade returns None before the poisoned check, so an older poisoned
            // release never yields SkipPoisoned.
            if (cmp < 0 && !allowDowngrade) return UpdateAction.None;
            // The poisoned flag matters only when a move would happen. An equal poisoned version
            // still gives None.
            if (poisoned) return UpdateAction.SkipPoisoned;
            return cmp > 0 ? UpdateAction.Forward : UpdateAction.Downgrade;
        }
    }

    /// <summary>
    /// The agent's own update lifecycle phase.
    /// </summary>
    public enum UpdatePhase
    {
        Idle,
        UpToDate,
        Checking,
        Downloading,
        Verifying,
        ReadyDeferred,
        Applying,
        Failed,
    }

    /// <summary>
    /// Structured update status: the phase, the target version and a detail,
    /// stamped with the time it was taken.
    /// </summary>
    public sealed class UpdateStatusInfo
    {
        public UpdatePhase Phase { get; init; }
        public string? TargetVersion { get; init; }
        public string? Detail { get; init; }
        /// <summary>
        /// Defaults to the moment of construction unless an initialiser sets it.
        /// </summary>
        public DateTime AtUtc { get; init; } = DateTime.UtcNow;
    }
}
