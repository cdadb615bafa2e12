/*
 * Tests Windows-facing rules without a live desktop: the Wake-on-LAN packet layout and its UDP
 * send on loopback, and which windows the switcher lists.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;
using mimeNo.Core.Services;
using Xunit;

namespace mimeNo.Tests;

public class WindowsLogicTests
{
    [Fact]
    public void MagicPacketIsSixFfBytesThenTheMacSixteenTimes()
    {
        Assert.True(WakeOnLanService.TryParseMac("01-23-45-67-89-AB", out var mac));
        var packet = WakeOnLanService.BuildMagicPacket(mac);

        // 6 bytes of 0xFF plus 16 copies of the 6-byte MAC gives 6 + 96 = 102 bytes.
        Assert.Equal(102, packet.Length);
        Assert.All(packet.Take(6), b => Assert.Equal(0xFF, b));
        for (int r = 0; r < 16; r++)
            Assert.Equal(new byte[] { 0x01, 0x23, 0x45, 0x67, 0x89, 0xAB }, packet.Skip(6 + r * 6).Take(6));
    }

    [Fact]
    public void WakeRelaySendsTheMagicPacketOverUdpToTheGivenAddress()
    {
        // Port 0 lets the OS choose a free loopback port. The 5-second receive timeout stops the
        // test from blocking if no packet is sent.
        using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        listener.Client.ReceiveTimeout = 5000;
        int port = ((IPEndPoint)listener.Client.LocalEndPoint!).Port;

        var result = new WakeOnLanService().Send(new WakeStationPayload
        {
            RequestId = "r1", Mac = "01:23:45:67:89:AB", Broadcast = "127.0.0.1", Port = port,
        });

        Assert.True(result.Ok, result.Error);
        Assert.Equal("r1", result.RequestId);
        IPEndPoint? from = null;
        // Parses the same MAC written without separators, so the received bytes must match a
        // packet built from either form.
        var received = listener.Receive(ref from);
        WakeOnLanService.TryParseMac("0123456789AB", out var mac);
        Assert.Equal(WakeOnLanService.BuildMagicPacket(mac), received);
    }

    [Fact]
    public void SwitcherListsTaskbarWindowsButNotToolOrOwnWindows()
    {
        const long toolWindow = 0x80, appWindow = 0x40000;
        // Each case changes one argument from the first, which is listed, so each later false
        // isolates one exclusion.
        Assert.True(WindowEnumerator.IsSwitchable(true, false, false, 0, "Notepad", "Notepad", false));
        Assert.False(WindowEnumerator.IsSwitchable(true, false, false, toolWindow, "Palette", "X", false));
        // An owned window is listed only with the app-window style bit. The next case, owned
        // without it, is left out.
        Assert.True(WindowEnumerator.IsSwitchable(true, false, true, appWindow, "Owned app", "X", false));
        Assert.False(WindowEnumerator.IsSwitchable(true, false, true, 0, "Owned dialog", "X", false));
        Assert.False(WindowEnumerator.IsSwitchable(true, true, false, 0, "Cloaked", "X", false));
        // The "Progman" window class is left out even though the window is otherwise listable.
        Assert.False(WindowEnumerator.IsSwitchable(true, false, false, 0, "Program Manager", "Progman", false));
        Assert.False(WindowEnumerator.IsSwitchable(true, false, false, 0, "Agent dialog", "X", true));
    }
}
