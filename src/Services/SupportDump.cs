using System;
using System.Collections.Generic;
using System.Linq;

namespace TalleTec.Services;

/// <summary>
/// Builds the plain-text block that's ready to paste into a support request.
/// </summary>
internal static class SupportDump
{
    /// <param name="identityFallback">Used for the host name when the adapter's identity isn't known.</param>
    /// <param name="watch">Monitored hosts in display order, each with the latest reading (<c>null</c> until the first one lands).</param>
    public static string Build(string version, DateTimeOffset at, string customer, string user, LanInfo? lan,
                               string? identityFallback, string? publicIp,
                               PingSample? gatewayPing, PingSample? publicPing,
                               IReadOnlyList<(string Name, string Host, PingSample? Ping)> watch)
    {
        // The zzz offset is included so support can place the time relative to their own clock.
        var lines = new List<string>
        {
            $"{ProductInfo.Name} {version}  ·  {at.ToLocalTime():d MMM yyyy HH:mm zzz}",
            "",
        };

        Field(lines, "Customer", Blank(customer));
        Field(lines, "User", Blank(user));

        lines.Add("");
        lines.Add("This host");
        Field(lines, "Name", Blank(lan?.Identity, identityFallback), indent: 2);
        Field(lines, "MAC", Blank(lan?.Mac), indent: 2);
        Field(lines, "Speed", Blank(lan?.Speed), indent: 2);
        Field(lines, "DHCP", Blank(lan?.Dhcp), indent: 2);
        Field(lines, "DNS", Blank(lan?.DnsServers), indent: 2);
        Field(lines, "Suffix", Blank(lan?.DnsSuffix), indent: 2);
        // Wi-Fi gets a row only when known; wired machines show no dash row.
        if (lan?.Wifi is { } wifi) Field(lines, "Wi-Fi", wifi, indent: 2);

        lines.Add("");
        lines.Add("LAN");
        Field(lines, "Adapter", Blank(lan?.Adapter), indent: 2);
        Field(lines, "IP", Blank(lan?.Ip), indent: 2);
        Field(lines, "Subnet", Subnet(lan), indent: 2);
        // An unknown gateway prints as a dash even if a reading exists, because HostLine drops the
        // reading when there's no host.
        Field(lines, "Gateway", HostLine(Blank(lan?.Gateway), gatewayPing), indent: 2);

        lines.Add("");
        Field(lines, "Public IP", HostLine(Blank(publicIp), publicPing));

        lines.Add("");
        lines.Add("Watch");
        if (watch.Count == 0)
        {
            lines.Add("  (none)");
        }
        else
        {
            const int minColumn = 8;
            // cap the column width so one long host can't push every other row out of line
            int column = Math.Clamp(watch.Max(w => HostCaption(w.Name, w.Host).Length), minColumn, 48);
            foreach (var (name, host, ping) in watch)
                lines.Add("  " + HostCaption(name, host).PadRight(column) + "  " + Ping(ping));
        }

        lines.Add("");
        // The last empty line makes the block end with a newline.
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>Dotted-quad mask plus CIDR, e.g. <c>255.255.255.0  (/24)</c>. CIDR used when there's no mask.</summary>
    private static string Subnet(LanInfo? lan)
    {
        if (lan is null) return "—";
        string mask = Blank(lan.Subnet), cidr = Blank(lan.Cidr);
        if (mask == "—" && cidr == "—") return "—";
        if (mask == "—" || mask == cidr) return cidr;      // no mask to show, or it adds nothing
        if (cidr == "—") return mask;                      // no CIDR to show
        return mask + "  (" + cidr + ")";
    }

    /// <summary>Nickname followed by the address in brackets. Unnamed rows are just the address.</summary>
    private static string HostCaption(string name, string host) =>
        string.IsNullOrWhiteSpace(name = name?.Trim()) ? host : $"{name} ({host})";

    /// <summary>A host plus its latest reading, or just the host when nothing has answered yet.</summary>
    private static string HostLine(string host, PingSample? ping) =>
        host == "—" ? "—" : ping is null ? host : $"{host}  {Ping(ping)}";

    /// <summary>
    /// "up" and "down" are padded to four characters so the status and time start at the same place
    /// on every row.
    /// </summary>
    private static string Ping(PingSample? sample) =>
        sample is null
            ? "waiting"
            : $"{(sample.Success ? "up" : "down"),-4}  {sample.Status}  {sample.At.ToLocalTime():HH:mm:ss}";

    /// <summary>
    /// Labels are padded to 10 characters, which fits the longest one, "Public IP", so values start
    /// at indent plus 12.
    /// </summary>
    private static void Field(List<string> lines, string name, string value, int indent = 0) =>
        lines.Add(new string(' ', indent) + name.PadRight(10) + "  " + value);

    /// <param name="fallback">Used instead of an empty dash when <paramref name="value"/> isn't known yet.</param>
    private static string Blank(string? value, string? fallback = null) =>
        !string.IsNullOrWhiteSpace(value) && value != "—" && value != "Looking up…" && value != "Unavailable" ? value.Trim()
        : !string.IsNullOrWhiteSpace(fallback) && fallback != "—" ? fallback.Trim()
        : "—";
}
