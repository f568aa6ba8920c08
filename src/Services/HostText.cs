/*
 * Turns typed or pasted text into host names, with optional ports and labels, without resolving
 * anything. SplitHostPort is the base step: ParseList, ParseNamed and ParseNamedList split text
 * into tokens and keep only the host part, and Sanitize reruns stored watch entries through
 * ParseList. The list paths drop empty hosts and hosts over 253 characters and keep the first
 * case-insensitive copy of each host in input order.
 */
namespace TalleTec.Services;

/// <summary>
/// Parse user input for host targets and watch lists (no DNS resolution).
/// </summary>
internal static class HostText
{
    /// <summary>
    /// The bracketed form is tried first: "[::1]:8080" gives ("::1", 8080) and "[::1]" gives
    /// ("::1", null). Otherwise a port is split off only when the text has exactly one colon, so
    /// "host:443" gives ("host", 443) while "fe80::1" stays whole. A port outside 1..65535 is not
    /// split, so "host:0" comes back unchanged as the host.
    /// </summary>
    public static (string Host, int? Port) SplitHostPort(string input)
    {
        var t = input.Trim();
        if (t.Length == 0) return ("", null);

        if (t.StartsWith('['))
        {
            var end = t.IndexOf(']');
            if (end > 1)
            {
                var host = t[1..end];
                if (end + 2 < t.Length && t[end + 1] == ':' && int.TryParse(t[(end + 2)..], out var port) && port is > 0 and <= 65535)
                    return (host, port);

                return (host, null);
            }
        }

        int colon = t.LastIndexOf(':');
        if (colon > 0 && t.IndexOf(':') == colon && int.TryParse(t[(colon + 1)..], out var p2) && p2 is > 0 and <= 65535)
            return (t[..colon], p2);

        return (t, null);
    }

    /// <summary>Split a pasted list into unique host targets.</summary>
    public static IReadOnlyList<string> ParseList(string text)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();

        // Newlines, commas, semicolons and tabs separate entries; spaces then split each entry
        // further, and surrounding quotes are stripped from each token.
        foreach (var line in text.Split(new[] { '\r', '\n', ',', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (var part in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var t = part.Trim().Trim('"', '\'');
                if (t.Length == 0) continue;
                var (host, _) = SplitHostPort(t);
                host = host.Trim();
                if (host.Length == 0 || host.Length > 253) continue;
                if (seen.Add(host)) result.Add(host);
            }
        }

        return result;
    }

    /// <summary>
    /// One line: <c>host</c> or <c>host = label</c> (friendly label).
    /// Only the part before <c>=</c> is treated as the host.
    /// </summary>
    public static (string Host, string? Name) ParseNamed(string input)
    {
        var t = input.Trim().Trim('"', '\'');
        if (t.Length == 0) return ("", null);

        var hostPart = t;
        string? label = null;
        int eq = t.IndexOf('=');
        // Because eq must be above 0, a leading = is not a separator; the text after = becomes the
        // label only if CleanName accepts it.
        if (eq > 0)
        {
            hostPart = t[..eq].Trim().Trim('"', '\'');
            label = CleanName(t[(eq + 1)..]);
        }

        var (host, _) = SplitHostPort(hostPart);
        host = host.Trim();
        // An invalid host still returns the label, so callers check Host for emptiness.
        if (host.Length == 0 || host.Length > 253)
            return ("", label);

        return (host, label);
    }

    /// <summary>Pasted watch list with optional <c>host = label</c> lines.</summary>
    public static IReadOnlyList<WatchHost> ParseNamedList(string text)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<WatchHost>();

        foreach (var line in text.Split(new[] { '\r', '\n', ',', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var piece = line.Trim();
            // A line containing = goes whole to ParseNamed, so spaces inside the label survive; a
            // label cannot hold commas, semicolons or tabs because the split has already happened.
            if (piece.Contains('='))
            {
                var (host, name) = ParseNamed(piece);
                if (host.Length == 0 || !seen.Add(host)) continue;
                result.Add(new WatchHost { Host = host, Name = name });
                continue;
            }

            foreach (var part in piece.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var t = part.Trim().Trim('"', '\'');
                if (t.Length == 0) continue;
                var (host, _) = SplitHostPort(t);
                host = host.Trim();
                if (host.Length == 0 || host.Length > 253) continue;
                if (!seen.Add(host)) continue;
                result.Add(new WatchHost { Host = host });
            }
        }

        return result;
    }

    public static List<WatchHost> Sanitize(IEnumerable<WatchHost>? items)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<WatchHost>();
        if (items == null) return result;
        foreach (var item in items)
        {
            // Each stored host is re-parsed and only its first token is kept, so a stored "a.com
            // b.com" becomes a.com.
            var hosts = ParseList(item.Host ?? "");
            if (hosts.Count == 0) continue;
            var host = hosts[0];
            if (!seen.Add(host)) continue;
            result.Add(new WatchHost { Host = host, Name = CleanName(item.Name) });
        }

        return result;
    }

    /// <summary>
    /// Blank names and names over 80 characters become null.
    /// </summary>
    public static string? CleanName(string? name)
    {
        var t = name?.Trim() ?? "";
        return t.Length is 0 or > 80 ? null : t;
    }
}
