using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using mimeNo.Core.Helpers;
using VirtualKey = Windows.System.VirtualKey;
using VirtualKeyModifiers = Windows.System.VirtualKeyModifiers;

namespace mimeNo.Core.Services;

/// <summary>
/// Keyboard accelerators for the kiosk window — the kiosk is a fullscreen borderless
/// window, so a right-click exit was undiscoverable. Bound as accelerators (so they fire
/// regardless of which element has focus) on the kiosk's Content root:
///   Ctrl+Alt+S       → open Settings
///   Ctrl+Alt+K       → prompt for a new API key
///   Ctrl+Alt+G       → pick the games-scan folder (not Ctrl+Shift+G, which the
///                      dashboard kiosk uses itself and a host accelerator would preempt)
///   Ctrl+Shift+L     → emergency force lock
///   Ctrl+Shift+I     → toggle the overlay
///   Ctrl+Shift+Q     → ask to Stop the agent/kiosk (no process exit)
///   Ctrl+Shift+O     → Operator Panel
///   Esc              → close the topmost modal
/// </summary>
public sealed class HotkeyService
{
    public event Action? OpenSettings;
    public event Action? SetApiKey;
    public event Action? PickGamesFolder;
    public event Action? ForceLock;
    public event Action? ToggleOverlay;
    public event Action? StopAgent;
    public event Action? OperatorPanel;
    public event Action? CloseModal;

    /// <summary>
    /// Each call adds a full new set of accelerators. Attach once per target. A null target is
    /// ignored.
    /// </summary>
    public void Attach(UIElement target)
    {
        if (target is null) return;
        // Hidden keeps the accelerator hints from showing as tooltips on the kiosk content.
        target.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;

        AddAccelerator(target, VirtualKey.S, VirtualKeyModifiers.Control | VirtualKeyModifiers.Menu,
            () => OpenSettings?.Invoke());
        AddAccelerator(target, VirtualKey.K, VirtualKeyModifiers.Control | VirtualKeyModifiers.Menu,
            () => SetApiKey?.Invoke());
        AddAccelerator(target, VirtualKey.G, VirtualKeyModifiers.Control | VirtualKeyModifiers.Menu,
            () => PickGamesFolder?.Invoke());
        AddAccelerator(target, VirtualKey.L, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift,
            () => ForceLock?.Invoke());
        AddAccelerator(target, VirtualKey.I, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift,
            () => ToggleOverlay?.Invoke());
        AddAccelerator(target, VirtualKey.Q, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift,
            () => StopAgent?.Invoke());
        AddAccelerator(target, VirtualKey.O, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift,
            () => OperatorPanel?.Invoke());
        // No modifiers, so every plain Esc press is consumed by this accelerator.
        AddAccelerator(target, VirtualKey.Escape, VirtualKeyModifiers.None,
            () => CloseModal?.Invoke());

        AgentLogger.Info("HotkeyService attached: Ctrl+Alt+S / Ctrl+Alt+K / Ctrl+Alt+G / Ctrl+Shift+L / Ctrl+Shift+I / Ctrl+Shift+Q / Ctrl+Shift+O / Esc");
    }

    private static void AddAccelerator(UIElement target, VirtualKey key, VirtualKeyModifiers modifiers, Action handler)
    {
        var accel = new KeyboardAccelerator
        {
            Key = key,
            Modifiers = modifiers
        };
        accel.Invoked += (_, args) =>
        {
            // Marked handled before the handler runs, so the chord never reaches the focused
            // element, even with no subscriber attached.
            args.Handled = true;
            // Handler exceptions are logged here so a failing action cannot escape into the
            // accelerator dispatch.
            try { handler(); }
            catch (Exception ex) { AgentLogger.Error($"Hotkey {modifiers}+{key} handler threw", ex); }
        };
        target.KeyboardAccelerators.Add(accel);
    }
}
