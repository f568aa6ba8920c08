using System.Text.RegularExpressions;

namespace TalleTec.Services;

/// <summary>Reads the OS neighbour (ARP) table: IPv4 address → MAC, upper case with colons.</summary>
internal static class NeighborService
{
    // Windows `arp -a` ("10.0.0.1   aa-bb-cc-dd-ee-ff   dynamic") and Linux /proc/net/arp
    // ("10.0.0.1  0x1  0x2  aa:bb:cc:dd:ee:ff  *  eth0") both pair an address with a MAC on one line.
    private static readonly Regex Entry = new(
        @"\b(?<ip>\d{1,3}(?:\.\d{1,3}){3})\b.*?\b(?<mac>[0-9a-f]{2}(?:[:-][0-9a-f]{2}){5})\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>This PC's own MAC for its own address, else the table's entry, else null.</summary>
    public static string? LookupMac(string ip, string? selfIp, string? selfMac)
    {
        if (string.Equals(ip, selfIp, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(selfMac))
            return selfMac;
        return SnapshotByIp().TryGetValue(ip, out var mac) ? mac : null;
    }

    public static Dictionary<string, string> SnapshotByIp() => Parse(ReadTable());

    internal static Dictionary<string, string> Parse(string table)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in table.Split('\n'))
        {
            var match = Entry.Match(line);
            if (!match.Success) continue;
            var mac = match.Groups["mac"].Value.Replace('-', ':').ToUpperInvariant();
            // Incomplete entries (all zero) and broadcast or multicast MACs (low bit of the first
            // octet) name no device.
            if (mac == "00:00:00:00:00:00" || (Convert.ToByte(mac.Substring(0, 2), 16) & 1) != 0) continue;
            result[match.Groups["ip"].Value] = mac;
        }
        return result;
    }

    private static string ReadTable()
    {
        const string procTable = "/proc/net/arp";
        return File.Exists(procTable) ? File.ReadAllText(procTable) : NetworkInfoService.RunTool("arp", "-a");
    }
}
