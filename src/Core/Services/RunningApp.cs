namespace mimeNo.Core.Services;

/// <summary>One entry in the dock's app list.</summary>
/// <param name="Title">The window title.</param>
/// <param name="ProcessName">The owning process name.</param>
/// <param name="ProcessId">Which process, in case two windows share a name.</param>
/// <param name="IconPng">The window's icon as PNG, or null when there is none.</param>
public sealed record RunningApp(
    string Title,
    string ProcessName,
    int ProcessId,
    byte[]? IconPng);
