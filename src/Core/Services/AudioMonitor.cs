using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using mimeNo.Core.Helpers;

namespace mimeNo.Core.Services;

/// <summary>
/// Watches the Windows default playback device (the system volume slider) and
/// raises an event on EVERY change — external (hardware keys, the taskbar
/// slider, another app) AND in-app (where Windows echoes our own volume change
/// back through the same endpoint-volume notification). Follows the default
/// device when it changes.
///
/// Flood control is the caller's job — this only surfaces changes.
/// </summary>
public sealed class AudioMonitor : IDisposable
{
    private sealed class DefaultDeviceWatcher : IMMNotificationClient
    {
        private readonly AudioMonitor _monitor;
        public DefaultDeviceWatcher(AudioMonitor m) { _monitor = m; }
        public void OnDefaultDeviceChanged(DataFlow flow, Role role, string? defaultDeviceId)
        {
            // Only the default render device for the multimedia role triggers a re-attach. Other
            // flows and roles are ignored.
            if (flow == DataFlow.Render && role == Role.Multimedia) _monitor.Attach();
        }
        public void OnDeviceAdded(string pwstrDeviceId) { }
        public void OnDeviceRemoved(string deviceId) { }
        public void OnDeviceStateChanged(string deviceId, DeviceState newState) { }
        public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key) { }
    }

    private MMDeviceEnumerator? _enumerator;
    private MMDevice? _device;
    private DefaultDeviceWatcher? _watcher;

    public event Action<int, bool>? VolumeChanged; // (percent, muted)

    public void Start()
    {
        try
        {
            _enumerator = new MMDeviceEnumerator();
            _watcher = new DefaultDeviceWatcher(this);
            _enumerator.RegisterEndpointNotificationCallback(_watcher);
            Attach();
            AgentLogger.Info("AudioMonitor started (live system-volume sync).");
        }
        catch (Exception ex) { AgentLogger.Warn("AudioMonitor start failed: " + ex.Message); }
    }

    private void Attach()
    {
        try
        {
            // Detaching first unhooks the old device, so a device switch never leaves two handlers
            // active.
            Detach();
            _device = _enumerator!.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            _device.AudioEndpointVolume.OnVolumeNotification += OnNotify;
        }
        catch (Exception ex) { AgentLogger.Debug("AudioMonitor attach: " + ex.Message); }
    }

    private void Detach()
    {
        try { if (_device != null) _device.AudioEndpointVolume.OnVolumeNotification -= OnNotify; } catch { }
        try { _device?.Dispose(); } catch { }
        _device = null;
    }

    private void OnNotify(AudioVolumeNotificationData data)
    {
        // MasterVolume is a 0–1 scalar; 0.374 becomes 37. Subscriber exceptions are swallowed so
        // they never reach the audio notification callback.
        try { VolumeChanged?.Invoke((int)Math.Round(data.MasterVolume * 100f), data.Muted); } catch { }
    }

    public void Dispose()
    {
        Detach();
        // The callback is unregistered before the enumerator that holds it is disposed.
        try { if (_enumerator != null && _watcher != null) _enumerator.UnregisterEndpointNotificationCallback(_watcher); } catch { }
        _watcher = null;
        try { _enumerator?.Dispose(); } catch { }
        _enumerator = null;
    }
}
