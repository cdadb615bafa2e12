using System;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Windows.Storage.Streams;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;

namespace mimeNo.UI.Pages
{
    /// <summary>Why the station is locked; the lock face's navigation parameter.</summary>
    public enum LockReason
    {
        ForceEnded,
        SessionPaused,
        OperatorLocked,
    }

    /// <summary>
    /// The lock face. Shows why the station is locked, and on top of that, when the backend asks,
    /// a reservation hold (customer, countdown, check-in QR) or the maintenance screen. A
    /// reservation whose hold ends raises <see cref="ReservationExpired"/>.
    /// </summary>
    public sealed partial class LockScreen : Page
    {
        private static readonly SolidColorBrush OnlineBrush = new(Windows.UI.Color.FromArgb(255, 0x3D, 0xD6, 0x8C));
        private static readonly SolidColorBrush OfflineBrush = new(Windows.UI.Color.FromArgb(255, 0xE8, 0x38, 0x4A));

        private readonly DispatcherQueueTimer _reservationTimer;
        // Server-clock UTC bounds of the reservation shown.
        private DateTime _reservationStartUtc;
        private DateTime _reservationEndUtc;

        /// <summary>The shown reservation's hold ended (its end time passed).</summary>
        public event Action? ReservationExpired;

        public LockScreen()
        {
            InitializeComponent();
            TitleText.Text = Localizer.L("lock.title");
            StatusText.Text = Localizer.L("lock.waiting");
            ResvHeaderText.Text = Localizer.L("reserve.header");
            ResvTitleText.Text = Localizer.L("reserve.title");
            QrHintText.Text = Localizer.L("reserve.scanHint");
            MaintHeaderText.Text = Localizer.L("maint.header");
            MaintTitleText.Text = Localizer.L("maint.title");
            MaintBodyText.Text = Localizer.L("maint.body");

            _reservationTimer = DispatcherQueue.CreateTimer();
            _reservationTimer.Interval = TimeSpan.FromSeconds(1);
            _reservationTimer.Tick += (_, _) => OnReservationTick();
            // A page left behind must not raise expiry for a hold it no longer shows.
            Unloaded += (_, _) => _reservationTimer.Stop();

            // The current state until the next connectivity change arrives.
            SetConnectivity(App.ReservationConnector.IsConnected);
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            if (e.Parameter is LockReason reason) ApplyReason(reason);
        }

        public void SetStatusMessage(string message) => StatusText.Text = message;

        public void ApplyReason(LockReason reason)
        {
            StatusText.Text = reason switch
            {
                LockReason.SessionPaused => Localizer.L("lock.paused"),
                LockReason.OperatorLocked => Localizer.L("lock.operatorLocked"),
                _ => Localizer.L("lock.waiting"),
            };
        }

        /// <summary>Shows the maintenance screen; a blank message keeps the default text.</summary>
        public void ShowMaintenance(string? message)
        {
            MaintBodyText.Text = string.IsNullOrWhiteSpace(message) ? Localizer.L("maint.body") : message;
            MaintenancePanel.Visibility = Visibility.Visible;
        }

        public void HideMaintenance() => MaintenancePanel.Visibility = Visibility.Collapsed;

        public void ShowReservation(ReservationCommand cmd)
        {
            ResvCustomerText.Text = string.IsNullOrWhiteSpace(cmd.Customer?.Name) ? Localizer.L("reserve.guest") : cmd.Customer.Name;
            _reservationStartUtc = UtcTime.AsUtc(cmd.StartTime);
            _reservationEndUtc = UtcTime.AsUtc(cmd.EndTime);
            ReservationPanel.Visibility = Visibility.Visible;
            RenderReservation();
            _reservationTimer.Start();
        }

        public void HideReservation()
        {
            _reservationTimer.Stop();
            ReservationPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>The backend moved the reservation; a null start keeps the current one.</summary>
        public void UpdateReservationTimes(DateTime? start, DateTime end)
        {
            if (start is { } s) _reservationStartUtc = UtcTime.AsUtc(s);
            _reservationEndUtc = UtcTime.AsUtc(end);
            RenderReservation();
        }

        public void SetConnectivity(bool isConnected)
        {
            ConnDot.Fill = isConnected ? OnlineBrush : OfflineBrush;
            ConnText.Text = Localizer.L(isConnected ? "banner.connected" : "lock.offline");
        }

        /// <summary>Shows the check-in QR from its PNG bytes.</summary>
        public async Task UpdateQrAsync(byte[] png)
        {
            var stream = new InMemoryRandomAccessStream();
            using (var writer = new DataWriter(stream.GetOutputStreamAt(0)))
            {
                writer.WriteBytes(png);
                await writer.StoreAsync();
            }
            // Rewinds the stream so the decoder reads from the first byte.
            stream.Seek(0);
            var bmp = new BitmapImage();
            await bmp.SetSourceAsync(stream);
            QrImage.Source = bmp;
            QrBorder.Visibility = Visibility.Visible;
            QrHintText.Visibility = Visibility.Visible;
        }

        public void ClearQr()
        {
            QrImage.Source = null;
            QrBorder.Visibility = Visibility.Collapsed;
            QrHintText.Visibility = Visibility.Collapsed;
        }

        private void OnReservationTick()
        {
            if (ServerClock.UtcNow < _reservationEndUtc) { RenderReservation(); return; }
            AgentLogger.Info("Lock face: reservation hold ended.");
            HideReservation();
            ReservationExpired?.Invoke();
        }

        /// <summary>Before the start the countdown runs to the start, after it to the end.</summary>
        private void RenderReservation()
        {
            var now = ServerClock.UtcNow;
            var beforeStart = now < _reservationStartUtc;
            var left = (beforeStart ? _reservationStartUtc : _reservationEndUtc) - now;
            if (left < TimeSpan.Zero) left = TimeSpan.Zero;
            ResvCountdownLabel.Text = Localizer.L(beforeStart ? "reserve.untilStart" : "reserve.untilEnd");
            ResvCountdownText.Text = left.TotalHours >= 1
                ? (int)left.TotalHours + left.ToString(@"\:mm\:ss")
                : left.ToString(@"mm\:ss");
            ResvWindowText.Text = $"{_reservationStartUtc.ToLocalTime():HH:mm} – {_reservationEndUtc.ToLocalTime():HH:mm}";
        }
    }
}
