using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;
using QRCoder;

namespace mimeNo.Core.Services {
    /// <summary>
    /// Rotates the station check-in QR code and exposes PNG bytes via an
    /// event; the WinUI POS dashboard converts the bytes to a BitmapImage.
    /// </summary>
    public sealed class QrRotator : IDisposable {
        private static readonly TimeSpan RotateInterval = TimeSpan.FromSeconds(30);
        private readonly AgentApiClient _api;
        private readonly AgentAuthService _auth;

        private CancellationTokenSource? _cts;
        private bool _disposed;

        public event Action<byte[], string, DateTime>? QrUpdated;
        public event Action? QrCleared;

        public bool IsRunning => _cts != null && !_cts.IsCancellationRequested;
        private readonly object _lock = new();

        public QrRotator(AgentApiClient api, AgentAuthService auth) {
            _api = api; _auth = auth;
        }

        public void Start() {
            lock (_lock) {
                if (_disposed) throw new ObjectDisposedException(nameof(QrRotator));
                if (IsRunning) return;
                _cts = new CancellationTokenSource();
                var ct = _cts.Token;
                // Passing the token means a cancel before the task starts skips the loop entirely.
                _ = Task.Run(() => LoopAsync(ct), ct);
                AgentLogger.Info("QrRotator started.");
            }
        }

        public void Stop() {
            lock (_lock) {
                if (_cts == null) return;
                _cts.Cancel();
                _cts.Dispose();
                _cts = null;
            }
            // This is raised only when a running loop was actually stopped, and it runs after the
            // lock is released.
            QrCleared?.Invoke();
            AgentLogger.Info("QrRotator stopped.");
        }

        private async Task LoopAsync(CancellationToken ct) {
            while (!ct.IsCancellationRequested) {
                try { await RotateOnceAsync(ct); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (Exception ex) { AgentLogger.Warn($"QR rotate failed: {ex.Message}"); }

                // Skipped or failed rotations still wait the full 30 s before retrying.
                try { await Task.Delay(RotateInterval, ct); }
                catch (OperationCanceledException) { break; }
            }
        }

        private async Task RotateOnceAsync(CancellationToken ct) {
            var stationId = _auth.StationId;
            if (string.IsNullOrEmpty(stationId)) {
                AgentLogger.Debug("QR rotate skipped — no stationId yet");
                return;
            }

            // Any result other than a successful rotation is treated as
            // transient: the current QR stays and the next tick retries.
            (QrRotateStatus status, QrNonceResponse? resp) = await _api.RotateQrNonceAsync(ct);
            // This prevents QrUpdated from firing for a rotation that finished after Stop.
            if (ct.IsCancellationRequested) return;

            if (status != QrRotateStatus.Rotated || resp == null || string.IsNullOrEmpty(resp.Nonce)) {
                // Skip this tick — keep showing the previous QR. The next loop
                // iteration (in 30 s) will retry. Log at debug level so a
                // sustained outage shows up in logs but doesn't spam.
                AgentLogger.Debug("QR rotate returned no nonce (transient) — keeping current QR.");
                return;
            }

            // Both values are escaped, so characters such as & or = cannot change the query.
            var payload  = $"daldarel://checkin?s={Uri.EscapeDataString(stationId)}&n={Uri.EscapeDataString(resp.Nonce)}";
            var pngBytes = GenerateQrPng(payload);
            AgentLogger.Debug($"QR rotated — expiresAt={resp.ExpiresAt:HH:mm:ss}, {pngBytes.Length}B");
            QrUpdated?.Invoke(pngBytes, payload, resp.ExpiresAt);
        }

        public static byte[] GenerateQrPng(string payload) {
            using var gen  = new QRCodeGenerator();
            // ECC level M at 12 pixels per module fixes the image size for a given payload length.
            using var data = gen.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
            return new PngByteQRCode(data).GetGraphic(pixelsPerModule: 12);
        }

        public void Dispose() {
            // A repeated Dispose does nothing. Start after Dispose throws.
            if (_disposed) return;
            _disposed = true;
            Stop();
        }
    }
}
