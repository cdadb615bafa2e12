/*
 * Fills an operator settings page from the current config, station label, assembly version,
 * connection state and a local IPv4 address, then keeps it current with live hardware stats and
 * runtime setting changes. It subscribes to both on Loaded and unsubscribes on Unloaded. Kiosk and
 * autostart switches go through App setters, which can refuse a change. The other switches write
 * the config directly and save it. The shared _loading flag marks every code-driven IsOn change,
 * so Toggled handlers ignore it.
 */
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System.Net;
using System.Net.Sockets;

namespace mimeNo.UI.Pages;

public sealed partial class AgentSettingsPage : Page
{
    /// <summary>
    /// Captured on the thread that constructs the page; callbacks from App use it to reach the
    /// controls on that thread.
    /// </summary>
    private readonly DispatcherQueue _dispatcher = DispatcherQueue.GetForCurrentThread();
    /// <summary>
    /// Without this guard, setting IsOn from code would fire the Toggled handlers and call
    /// SetKioskMode, SetAutostart or Save again.
    /// </summary>
    private bool _loading;

    public AgentSettingsPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var cfg = App.ConfigManager.Current;
        var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
        SubtitleText.Text = string.Format(mimeNo.Core.Helpers.Localizer.L("set.clientConfig"), ver);
        StationText.Text = App.StationContext.PcLabel;
        VersionText.Text = ver;
        ServerText.Text = cfg.ServerUrl;
        GamesDirText.Text = string.IsNullOrWhiteSpace(cfg.GamesDirectory) ? mimeNo.Core.Helpers.Localizer.L("set.notSelected") : cfg.GamesDirectory;

        _loading = true;
        KioskToggle.IsOn = cfg.KioskMode;
        AutostartToggle.IsOn = cfg.Autostart;
        AutoUpdateToggle.IsOn = cfg.AutoUpdate;
        LockExpiryToggle.IsOn = cfg.LockOnSessionExpiry;
        // The switch is inverted: on means full shutdown, so it is on when SleepInsteadOfShutdown
        // is false.
        FullShutdownToggle.IsOn = !cfg.SleepInsteadOfShutdown;
        _loading = false;

        var connected = App.ReservationConnector.IsConnected;
        ConnText.Text = connected ? "online" : "offline";
        ConnDot.Fill = new SolidColorBrush(connected ? Hx("#34D399") : Hx("#6B7280"));

        IpText.Text = LocalIp();

        // Each Loaded adds these handlers and each Unloaded removes them, so repeated navigation
        // does not stack them.
        App.HardwareMonitor.StatsUpdated += OnStats;
        App.RuntimeSettingsStateChanged += OnRuntimeSettingsStateChanged;
        // Paints the current snapshot at once instead of waiting for the next StatsUpdated event.
        ApplyStats(App.HardwareMonitor.Current);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        App.HardwareMonitor.StatsUpdated -= OnStats;
        App.RuntimeSettingsStateChanged -= OnRuntimeSettingsStateChanged;
    }

    private void OnRuntimeSettingsStateChanged(bool kioskMode, bool autostart)
    {
        // Control updates are queued to the page's dispatcher, under _loading so the toggles'
        // handlers stay silent.
        _dispatcher.TryEnqueue(() =>
        {
            _loading = true;
            KioskToggle.IsOn = kioskMode;
            AutostartToggle.IsOn = autostart;
            _loading = false;
        });
    }

    private void OnBack(object sender, PointerRoutedEventArgs e) => Frame.Navigate(typeof(OperatorPanelPage));

    private void OnHoverEnter(object sender, PointerRoutedEventArgs e)
    {
        if (sender is UIElement element)
        {
            element.Opacity = 0.82;
        }
    }

    private void OnHoverExit(object sender, PointerRoutedEventArgs e)
    {
        if (sender is UIElement element)
        {
            element.Opacity = 1.0;
        }
    }

    private void OnKioskToggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // When the setter returns false, the switch goes back to the stored config value, and
        // _loading stops the revert from re-entering this handler.
        if (!App.SetKioskMode(KioskToggle.IsOn, "operator"))
        {
            _loading = true;
            KioskToggle.IsOn = App.ConfigManager.Current.KioskMode;
            _loading = false;
        }
    }

    private void OnAutostartToggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        if (!App.SetAutostart(AutostartToggle.IsOn, "operator"))
        {
            _loading = true;
            AutostartToggle.IsOn = App.ConfigManager.Current.Autostart;
            _loading = false;
        }
    }

    private void OnAutoUpdateToggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        App.ConfigManager.Current.AutoUpdate = AutoUpdateToggle.IsOn;
        Save();
    }

    private void OnLockExpiryToggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        App.ConfigManager.Current.LockOnSessionExpiry = LockExpiryToggle.IsOn;
        Save();
    }

    private void OnFullShutdownToggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        App.ConfigManager.Current.SleepInsteadOfShutdown = !FullShutdownToggle.IsOn;
        App.ConfigManager.Current.ShutdownPolicyVersion = 1;
        Save();
        if (FullShutdownToggle.IsOn)
            AgentLogger.Info("Operator selected full shutdown (S5).");
        else
            AgentLogger.Info("Operator selected sleep (S3) for shutdown commands.");
    }

    private static void Save()
    {
        // A failed save is only logged; the in-memory config keeps the new value.
        try { App.ConfigManager.Save(); }
        catch (Exception ex) { AgentLogger.Warn("Config save failed: " + ex.Message); }
    }

    private async void OnExportLogs(object sender, RoutedEventArgs e)
    {
        // An async void handler has no caller to observe a failure, so errors are caught and
        // logged here.
        try
        {
            await App.OperatorExportLogsAsync();
        }
        catch (Exception ex) { AgentLogger.Warn("Export logs failed: " + ex.Message); }
    }

    // ── Live hardware stats ───────────────────────────────────────────────
    private void OnStats(HardwareStats s) => _dispatcher.TryEnqueue(() => ApplyStats(s));

    private void ApplyStats(HardwareStats s)
    {
        // The temperature suffix appears only when it is above zero, so 37.6% usage with a 0
        // reading shows as "38%".
        CpuText.Text = $"{s.CpuUsagePercent:0}%" + (s.CpuTemperatureCelsius > 0 ? $" · {s.CpuTemperatureCelsius:0}°C" : "");
        GpuText.Text = $"{s.GpuUsagePercent:0}%" + (s.GpuTemperatureCelsius > 0 ? $" · {s.GpuTemperatureCelsius:0}°C" : "");
        // Megabytes are divided by 1024 for display; for example, used 12288 and total 32768 give
        // "12 / 32 GB". A total of 0 shows a dash.
        RamText.Text = s.RamTotalMb > 0 ? $"{s.RamUsedMb / 1024.0:0.#} / {s.RamTotalMb / 1024.0:0.#} GB" : "—";
        DiskText.Text = $"{s.DiskReadMbPerSec:0.#} / {s.DiskWriteMbPerSec:0.#} MB/s";
        // A total of 0 or less shows a dash instead of the CPU and GPU breakdown.
        PowerText.Text = s.EstimatedTotalWatts > 0
            ? $"{s.EstimatedTotalWatts:0} W  (CPU {s.CpuPowerWatts:0} · GPU {s.GpuPowerWatts:0})"
            : "—";
    }

    private static string LocalIp()
    {
        try
        {
            // Takes the first IPv4 address in the host's DNS entry; if none is found or the lookup
            // throws, the result is a dash.
            return Dns.GetHostEntry(Dns.GetHostName()).AddressList
                       .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString() ?? "—";
        }
        catch { return "—"; }
    }

    private static Windows.UI.Color Hx(string hex) => ColorUtil.Hex(hex);
}
