using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using mimeNo.Core.Helpers;
using mimeNo.Core.Models;

namespace mimeNo.Core.Services;

/// <summary>
/// Sends this PC's fixed-drive inventory over the socket, then repeats on a
/// timer so the dashboard sees usage change.
/// </summary>
public sealed class DiskSpaceReporter : IAsyncDisposable
{
    private readonly ReservationConnector _socket;
    private CancellationTokenSource? _cts;

    /// <summary>Minutes between reports; values below 1 are treated as 1.</summary>
    public int IntervalMinutes { get; set; } = 5;

    public DiskSpaceReporter(ReservationConnector socket) => _socket = socket;

    public void Start()
    {
        // A second Start does nothing. DisposeAsync leaves _cts set, so the reporter cannot be
        // started again.
        if (_cts is not null) return;
        _cts = new CancellationTokenSource();
        _ = Task.Run(() => LoopAsync(_cts.Token));
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Reports straight away on Start, then after each wait.
            await ReportNowAsync();
            // IntervalMinutes is read on every pass, so a change takes effect after the current
            // wait. Cancellation throws here and ends the loop.
            try { await Task.Delay(TimeSpan.FromMinutes(Math.Max(1, IntervalMinutes)), ct); }
            catch { break; }
        }
    }

    public async Task ReportNowAsync()
    {
        try
        {
            var report = BuildReport();
            // With no fixed ready drive, nothing is emitted.
            if (report.Drives.Count == 0) return;
            var ok = await _socket.TryEmitAsync("ReportDiskSpace", report);
            AgentLogger.Debug($"ReportDiskSpace: {report.Drives.Count} drives, emitted={ok}");
        }
        catch (Exception ex) { AgentLogger.Warn("ReportDiskSpace failed: " + ex.Message); }
    }

    /// <summary>Every fixed, ready drive; sizes go as strings - see DriveSpaceDto.</summary>
    private static DiskSpaceReport BuildReport()
    {
        var drives = new List<DriveSpaceDto>();
        foreach (var info in DriveInfo.GetDrives())
        {
            try
            {
                if (info.DriveType != DriveType.Fixed || !info.IsReady) continue;
                drives.Add(new DriveSpaceDto
                {
                    Letter = info.Name.TrimEnd('\\', ':'),
                    TotalBytes = info.TotalSize.ToString(),
                    FreeBytes = info.TotalFreeSpace.ToString(),
                });
            }
            catch { /* not ready / no access - skip this one, keep the rest */ }
        }
        return new DiskSpaceReport { Drives = drives };
    }

    public ValueTask DisposeAsync()
    {
        // Only stops the loop at its next wait. A report already in flight still finishes.
        _cts?.Cancel();
        return ValueTask.CompletedTask;
    }
}
