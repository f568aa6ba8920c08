using System.Net;
using System.Net.Sockets;

namespace TalleTec.Services;

/// <summary>Wake on LAN: a magic packet (6 × FF, then the MAC 16 times) to UDP port 9 of the subnet's broadcast address.</summary>
internal static class WakeOnLanService
{
    public const int Port = 9;

    /// <summary>Takes 12 hex digits, separated by ':', '-' or '.', or not at all.</summary>
    public static bool TryParseMac(string? text, out byte[] mac)
    {
        mac = Array.Empty<byte>();
        if (string.IsNullOrWhiteSpace(text)) return false;
        var hex = new string(text!.Trim().Where(c => c is not (':' or '-' or '.')).ToArray());
        if (hex.Length != 12 || !hex.All(Uri.IsHexDigit)) return false;
        mac = Enumerable.Range(0, 6).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        return true;
    }

    /// <summary>Sends the packet from <paramref name="selfIp"/>; without it, to 255.255.255.255. Returns what happened.</summary>
    public static string Send(string mac, string? selfIp, int prefix)
    {
        if (!TryParseMac(mac, out var bytes)) return $"Not a MAC address: {mac}";
        var packet = Enumerable.Repeat((byte)0xFF, 6).Concat(Enumerable.Repeat(bytes, 16).SelectMany(b => b)).ToArray();
        var local = IPAddress.TryParse(selfIp, out var self) && self.AddressFamily == AddressFamily.InterNetwork ? self : null;
        var target = local is null || prefix is < 0 or > 32
            ? IPAddress.Broadcast
            : NetworkInfoService.FromUint(NetworkInfoService.ToUint(local) | ~NetworkInfoService.Mask(prefix));
        try
        {
            using var udp = new UdpClient(new IPEndPoint(local ?? IPAddress.Any, 0)) { EnableBroadcast = true };
            udp.Send(packet, packet.Length, new IPEndPoint(target, Port));
            return $"Magic packet sent to {string.Join(":", bytes.Select(b => b.ToString("X2")))} via {target}";
        }
        catch (SocketException ex)
        {
            return $"Wake on LAN failed: {ex.Message}";
        }
    }
}
