using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using mimeNo.Core.Helpers;
using mimeNo.Core.Models;

namespace mimeNo.Core.Services;

/// <summary>
/// The customer dashboard settings copied onto this PC: volume, brightness, mic,
/// output device, kiosk language. Applied after a customer logs in on this PC.
/// Changes made on the PC are saved back, debounced: a slider drag is many calls,
/// and only the last value is sent.
/// </summary>
public sealed class CustomerSettingsService
{
    private readonly CustomerService _api;
    private readonly object _lock = new();
    private readonly Dictionary<string, object?> _pending = new();
    private System.Threading.Timer? _debounce;
    private readonly LoginSettingsState _login = new();

    public CustomerSettingsService(CustomerService api) => _api = api;

    private static string CurrentToken()
    {
        // A config that cannot be read counts as no token, so HasCustomer treats this PC as having
        // nobody logged in.
        try { return App.ConfigManager.Current.AuthToken ?? ""; } catch { return ""; }
    }

    /// <summary>
    /// Reads the customer's saved settings and applies them to this PC, once per
    /// customer token. A later call with the same token applies nothing and
    /// returns the language already remembered for it. Returns null when nobody
    /// is logged in or the settings could not be read.
    /// </summary>
    public async Task<string?> ApplyOnLoginAsync()
    {
        var token = CurrentToken();
        if (!LoginSettingsState.HasCustomer(token)) return null;
        lock (_lock)
        {
            // The lock is released before the fetch and taken again for Completed, so the check
            // and the mark are two separate steps.
            if (_login.AlreadyApplied(token, out var remembered)) return remembered;
        }

        var settings = await _api.GetSettingsAsync();
        if (settings is null) return null;

        SettingsToApply plan;
        lock (_lock)
        {
            // Hands over the keys changed on this PC that are still waiting to be flushed, so
            // Decide can see them.
            plan = CustomerSettingsPlan.Decide(settings, _pending.Keys.ToList());
        }
        if (plan.IsNothing)
            AgentLogger.Info("Customer settings: nothing saved for this customer - keeping the PC's current audio/brightness.");
        try
        {
            // Apply only what the plan holds, so a field left unset keeps this
            // PC's current value.
            if (plan.Volume is { } vol) DockSystem.SetVolume(vol);
            if (plan.Brightness is { } bri) DockSystem.SetBrightness(bri);
            if (plan.MicVolume is { } mic) DockSystem.SetMicVolume(mic);
            if (plan.MicMuted is { } mm) DockSystem.SetMicMute(mm);
            if (plan.OutputDeviceName is { } od) ApplyOutputDevice(od);
        }
        catch (Exception ex) { AgentLogger.Warn("Apply customer settings: " + ex.Message); }

        lock (_lock)
        {
            return _login.Completed(token, plan.Language);
        }
    }

    /// <summary>Picks the customer's speaker by friendly name and makes it the default.</summary>
    private static void ApplyOutputDevice(string name) => Task.Run(() =>
    {
        try
        {
            var dev = DockSystem.ListOutputs().FirstOrDefault(d =>
                string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
            if (dev is not null) DockSystem.SetDefaultDevice(dev.Id);
        }
        catch (Exception ex) { AgentLogger.Warn($"Apply output device '{name}': {ex.Message}"); }
    });

    // ---- debounced save back to the dashboard ---------------------------------------
    public void SaveVolume(int v) => Queue("volume", v);
    public void SaveBrightness(int v) => Queue("brightness", v);
    public void SaveMicVolume(int v) => Queue("micVolume", v);
    public void SaveMicMuted(bool v) => Queue("micMuted", v);
    public void SaveOutputDevice(string name) => Queue("outputDeviceName", name);
    public void SaveLanguage(string lang)
    {
        // Also remembered as this token's own choice, so the login apply does
        // not hand back the saved language over it.
        lock (_lock) _login.LanguageChosen(CurrentToken(), lang);
        Queue("language", lang);
    }

    private void Queue(string key, object? value)
    {
        lock (_lock)
        {
            _pending[key] = value;
            // Each call restarts the 800 ms wait. Calls at 0, 300 and 600 ms give one flush at
            // about 1400 ms that carries the last values.
            _debounce?.Dispose();
            _debounce = new System.Threading.Timer(_ => _ = FlushAsync(), null, 800, System.Threading.Timeout.Infinite);
        }
    }

    private async Task FlushAsync()
    {
        Dictionary<string, object?> snapshot;
        lock (_lock)
        {
            if (_pending.Count == 0) return;
            // A copy, so Queue can keep adding values while the save is awaited.
            snapshot = new Dictionary<string, object?>(_pending);
        }

        // Nobody is logged in on this PC: there is no account to save to, and the
        // values stay on this PC only.
        if (!LoginSettingsState.HasCustomer(CurrentToken()))
        {
            lock (_lock)
                foreach (var key in snapshot.Keys) _pending.Remove(key);
            AgentLogger.Info("Customer settings not saved (no customer login): "
                + string.Join(", ", snapshot.Keys) + " - applied on this PC only.");
            return;
        }

        var ok = await _api.SaveSettingsAsync(snapshot);
        lock (_lock)
        {
            // Drops a key only if its value did not change during the save. Boxed values compare
            // by value, so 5 equals 5. A value queued meanwhile stays pending. This runs whether
            // or not the save succeeded, so a failed value is not sent again.
            foreach (var (key, value) in snapshot)
                if (_pending.TryGetValue(key, out var current) && Equals(current, value))
                    _pending.Remove(key);
        }
        if (!ok)
            AgentLogger.Warn("Customer settings save failed for: " + string.Join(", ", snapshot.Keys)
                + " - kept on this PC, not on the account.");
    }
}
