using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;

namespace mimeNo.Core.Services;

/// <summary>
/// Wake-on-LAN: this station's primary network (reported to the backend so it can be woken:
/// its broadcast address, IPv4 address and MAC), and sending the magic packet that wakes
/// another station on the same LAN when the backend asks this one to relay it.
/// </summary>
public sealed class WakeOnLanService
{
    /// <summary>The UDP port magic packets go to (the "discard" port most NICs listen on).</summary>
    private const int DefaultPort = 9;

    /// <summary>
    /// The network the station is reached on: the operational, non-loopback, non-tunnel
    /// interface with an IPv4 address, preferring one with a default gateway, then wired over
    /// wireless. MAC as "AA:BB:CC:DD:EE:FF". All null when there is no such interface.
    /// </summary>
    public static (string? Broadcast, string? Ip, string? Mac) GetPrimaryNetwork()
    {
        try
        {
            var best = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                            && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                            && n.GetPhysicalAddress().GetAddressBytes().Length == 6)
                .Select(n =>
                {
                    var props = n.GetIPProperties();
                    var v4 = props.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                    bool gateway = props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork
                                                                   && !g.Address.Equals(IPAddress.Any));
                    return (Nic: n, V4: v4, Gateway: gateway);
                })
                .Where(x => x.V4 != null)
                .OrderByDescending(x => x.Gateway)
                .ThenByDescending(x => x.Nic.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet)
                .FirstOrDefault();
            if (best.Nic == null || best.V4 == null) return (null, null, null);

            var ip = best.V4.Address;
            var mask = best.V4.IPv4Mask;
            string? broadcast = mask == null || mask.Equals(IPAddress.Any) ? null : BroadcastOf(ip, mask).ToString();
            string mac = FormatMac(best.Nic.GetPhysicalAddress().GetAddressBytes());
            return (broadcast, ip.ToString(), mac);
        }
        catch (Exception ex)
        {
            AgentLogger.Debug("Primary network lookup failed: " + ex.Message);
            return (null, null, null);
        }
    }

    /// <summary>
    /// Relays a wake for another station: the magic packet for the payload's MAC goes to the
    /// payload's broadcast address, else this station's own network broadcast, else the
    /// limited broadcast. Never throws; the outcome is the result reported to the server.
    /// </summary>
    public WakeSendResult Send(WakeStationPayload payload)
    {
        var target = payload.Mac ?? string.Empty;
        string? broadcast = null;
        try
        {
            broadcast = !string.IsNullOrWhiteSpace(payload.Broadcast) ? payload.Broadcast
                      : GetPrimaryNetwork().Broadcast ?? IPAddress.Broadcast.ToString();
            if (!IPAddress.TryParse(broadcast, out var address))
                return Result(payload, false, "invalid_broadcast", broadcast);
            if (!TryParseMac(target, out var mac))
                return Result(payload, false, "invalid_mac", broadcast);

            SendMagicPacket(mac, address, payload.Port is > 0 and <= 65535 ? payload.Port.Value : DefaultPort);
            AgentLogger.Info($"Wake relay: magic packet for {FormatMac(mac)} sent to {address}.");
            return Result(payload, true, null, broadcast);
        }
        catch (Exception ex)
        {
            AgentLogger.Warn($"Wake relay for '{target}' failed: {ex.Message}");
            return Result(payload, false, ex.Message, broadcast);
        }
    }

    private static WakeSendResult Result(WakeStationPayload p, bool ok, string? error, string? broadcast) => new()
    {
        RequestId = p.RequestId,
        StationId = p.StationId,
        Mac = p.Mac,
        Broadcast = broadcast,
        Ok = ok,
        Error = error,
    };

    /// <summary>The magic packet: six 0xFF bytes, then the MAC sixteen times (102 bytes).</summary>
    public static byte[] BuildMagicPacket(byte[] mac)
    {
        if (mac.Length != 6) throw new ArgumentException("a MAC address has 6 bytes", nameof(mac));
        var packet = new byte[6 + 16 * 6];
        for (int i = 0; i < 6; i++) packet[i] = 0xFF;
        for (int r = 0; r < 16; r++) Buffer.BlockCopy(mac, 0, packet, 6 + r * 6, 6);
        return packet;
    }

    /// <summary>Sends the magic packet for the MAC as one UDP datagram to the address and port.</summary>
    private static void SendMagicPacket(byte[] mac, IPAddress broadcast, int port)
    {
        var packet = BuildMagicPacket(mac);
        using var udp = new UdpClient(broadcast.AddressFamily) { EnableBroadcast = true };
        udp.Send(packet, packet.Length, new IPEndPoint(broadcast, port));
    }

    /// <summary>Parses "AA:BB:CC:DD:EE:FF", "AA-BB-CC-DD-EE-FF", "AABB.CCDD.EEFF" or "AABBCCDDEEFF".</summary>
    public static bool TryParseMac(string text, out byte[] mac)
    {
        mac = Array.Empty<byte>();
        var hex = new string(text.Where(c => c is not (':' or '-' or '.' or ' ')).ToArray());
        if (hex.Length != 12) return false;
        var bytes = new byte[6];
        for (int i = 0; i < 6; i++)
            if (!byte.TryParse(hex.AsSpan(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out bytes[i]))
                return false;
        mac = bytes;
        return true;
    }

    private static string FormatMac(byte[] mac) => string.Join(":", mac.Select(b => b.ToString("X2")));

    private static IPAddress BroadcastOf(IPAddress ip, IPAddress mask)
    {
        var a = ip.GetAddressBytes();
        var m = mask.GetAddressBytes();
        var b = new byte[4];
        for (int i = 0; i < 4; i++) b[i] = (byte)(a[i] | ~m[i]);
        return new IPAddress(b);
    }
}
