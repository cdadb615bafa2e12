using mimeNo.Core.Helpers;

namespace mimeNo.Core.Services;

/// <summary>
/// Identity of a game process launched OUTSIDE a reservation: its process name,
/// the customer it is attributed to and its process id.
/// </summary>
public sealed record SessionlessPlay(string ProcessName, string CustomerId, int Pid);
