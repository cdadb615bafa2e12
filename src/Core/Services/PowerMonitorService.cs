using System.Runtime.InteropServices;
using mimeNo.Core.Helpers;

namespace mimeNo.Core.Services;

/// <summary>
/// Watches the machine's power source (a UPS that reports itself as a battery, or a laptop
/// battery) by polling GetSystemPowerStatus: raises AcLost when mains power drops, AcRestored
/// when it returns, and BatteryLow once per outage when the charge falls to the threshold.
/// </summary>
public sealed class PowerMonitorService
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

    private const byte AC_OFFLINE = 0;
    private const byte AC_ONLINE = 1;
    private const byte BATTERY_FLAG_NO_BATTERY = 128;
    private const byte BATTERY_PERCENT_UNKNOWN = 255;

    [StructLayout(LayoutKind.Sequential)]
    private struct SYSTEM_POWER_STATUS
    {
        public byte ACLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS status);

    private readonly int _lowBatteryPercent;
    private Timer? _timer;
    private bool? _onBattery;       // last seen state; null before the first readable poll
    private bool _lowSignalled;     // BatteryLow fired for the current outage
    private int _polling;

    public event Action? AcLost;
    public event Action? AcRestored;
    public event Action<int>? BatteryLow;

    /// <param name="lowBatteryPercent">Charge, in percent, at or below which BatteryLow fires.</param>
    public PowerMonitorService(int lowBatteryPercent)
    {
        _lowBatteryPercent = lowBatteryPercent;
    }

    /// <summary>
    /// Whether the machine runs on battery right now; null when Windows cannot tell (no battery
    /// or UPS reporting, or an unknown line status). Read live, so it works without Start.
    /// </summary>
    public bool? OnBatteryOrNull
    {
        get
        {
            try
            {
                if (!GetSystemPowerStatus(out var s)) return null;
                return ReadOnBattery(s);
            }
            catch { return null; }
        }
    }

    /// <summary>Starts polling. A second call is a no-op.</summary>
    public void Start()
    {
        if (_timer != null) return;
        _timer = new Timer(_ => Poll(), null, TimeSpan.Zero, PollInterval);
        AgentLogger.Info($"Power monitor started (battery-low at {_lowBatteryPercent}%).");
    }

    private static bool? ReadOnBattery(SYSTEM_POWER_STATUS s)
    {
        if (s.BatteryFlag == BATTERY_FLAG_NO_BATTERY) return null;
        return s.ACLineStatus switch
        {
            AC_OFFLINE => true,
            AC_ONLINE => false,
            _ => null,
        };
    }

    private void Poll()
    {
        if (Interlocked.Exchange(ref _polling, 1) == 1) return;
        try
        {
            if (!GetSystemPowerStatus(out var s)) return;
            var onBattery = ReadOnBattery(s);
            if (onBattery is null) return;

            var was = _onBattery;
            _onBattery = onBattery;
            // The first reading only sets the baseline: starting on battery is reported as a
            // lost mains supply, starting on mains raises nothing.
            if (onBattery == true && was != true)
            {
                AgentLogger.Warn($"Mains power lost — running on battery ({Percent(s)}).");
                Raise(AcLost);
            }
            else if (onBattery == false && was == true)
            {
                AgentLogger.Info("Mains power restored.");
                _lowSignalled = false;
                Raise(AcRestored);
            }

            if (onBattery == true && !_lowSignalled
                && s.BatteryLifePercent != BATTERY_PERCENT_UNKNOWN
                && s.BatteryLifePercent <= _lowBatteryPercent)
            {
                _lowSignalled = true;
                AgentLogger.Warn($"Battery low: {s.BatteryLifePercent}%.");
                try { BatteryLow?.Invoke(s.BatteryLifePercent); }
                catch (Exception ex) { AgentLogger.Warn("BatteryLow handler failed: " + ex.Message); }
            }
        }
        catch (Exception ex) { AgentLogger.Debug("Power poll failed: " + ex.Message); }
        finally { Interlocked.Exchange(ref _polling, 0); }
    }

    private static string Percent(SYSTEM_POWER_STATUS s) =>
        s.BatteryLifePercent == BATTERY_PERCENT_UNKNOWN ? "charge unknown" : s.BatteryLifePercent + "%";

    private static void Raise(Action? handler)
    {
        try { handler?.Invoke(); }
        catch (Exception ex) { AgentLogger.Warn("Power event handler failed: " + ex.Message); }
    }
}
