namespace mimeNo.Core.Helpers;

/// <summary>
/// The previous run's native crash as NativeCrashHandler's marker recorded it: exception code,
/// faulting address, the address it accessed, the faulting module, when, and the agent version.
/// </summary>
public sealed record NativeCrashInfo(string Code, string Address, string Accessed, string? Module, string TimeUtc, string Version);
