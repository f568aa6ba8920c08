namespace TalleTec;

/// <summary>Current Wi-Fi association (if any).</summary>
internal sealed record WlanLink(string Ssid, int Quality, string Bssid)
{
    /// <summary>
    /// Joins fields with middle dots and appends a percent sign to Quality without clamping it, so
    /// an SSID of "Home" at 72 reads "Home · 72% · " followed by the BSSID.
    /// </summary>
    public string Display => $"{Ssid} · {Quality}% · {Bssid}";
}

/// <summary>Local network settings: IP, mask, CIDR, gateway, DHCP, DNS.</summary>
internal sealed record LanInfo(
    string Adapter,
    string Ip,
    string Subnet,
    string Gateway,
    int Prefix,
    string Cidr,
    string Identity,
    string Mac,
    string Speed,
    string Dhcp,
    string DnsServers,
    string DnsSuffix,
    string Wifi,
    string? WifiSsid,
    int? WifiQuality);

/// <summary>One ping result.</summary>
internal sealed record PingSample(
    string Host,
    bool Success,
    long? RoundtripMs,
    string Status,
    DateTimeOffset At);

/// <summary>One live host from the LAN ping sweep.</summary>
internal sealed record ScanHit(string Ip, long RoundtripMs, bool IsSelf, bool IsGateway, string Mac, string Hostname);
