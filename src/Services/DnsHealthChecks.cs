/*
 * Runs DNS health checks for a queried IP address, reverse name or domain and returns a list of
 * pass, warn and fail items. Evaluate chooses the checks from the form of the query. The check
 * methods share the caller's record list and seen set, ask DnsLookupService.Collect for further
 * record types, and then read the answers back out of that list. SPF expansion and blacklist
 * queries use their own scratch lists instead, so their answers stay out of the shared list. Order
 * sorts the collected items last, with failures first.
 */
using System.Net;
using System.Net.Sockets;

namespace TalleTec.Services;

internal static class DnsHealthChecks
{
    /// <summary>
    /// Cap on DNS lookups during SPF expansion. It is shared through a ref counter across every
    /// nested include, redirect, mx and a term of one walk.
    /// </summary>
    private const int SpfMaxLookups = 10;

    /// <summary>
    /// DNSBL zones queried for each IPv4 address, paired with the display name used in results. The
    /// zone order only affects the order of hits within the output.
    /// </summary>
    private static readonly (string Zone, string Name)[] Blacklists =
    [
        ("zen.spamhaus.org", "Spamhaus"),
        ("bl.spamcop.net", "SpamCop"),
        ("b.barracudacentral.org", "Barracuda"),
        ("dnsbl.dronebl.org", "DroneBL"),
        ("all.s5h.net", "S5H")
    ];

    /// <summary>
    /// The query's form picks the path. An IP literal gets reverse-DNS and blacklist checks. A name
    /// ending in .arpa gets only blacklist checks on A records already gathered. Anything else is
    /// treated as a domain and gets MX, SPF, DMARC, PTR and blacklist checks.
    /// </summary>
    public static IReadOnlyList<DnsCheckItem> Evaluate(string query, List<DnsRecordItem> records, HashSet<string> seen)
    {
        var checks = new List<DnsCheckItem>();

        if (IPAddress.TryParse(query, out var ip))
        {
            CheckForwardConfirm(ip, records, seen, checks);
            CheckBlacklists([ip], checks);
            return Order(checks);
        }

        if (query.EndsWith(".arpa", StringComparison.OrdinalIgnoreCase))
        {
            // For a reverse name, the only usable addresses are A records already in the list. At
            // most four are checked.
            CheckBlacklists(Addresses(records, "A").Take(4).ToList(), checks);
            return Order(checks);
        }

        // Addresses are taken before the mail checks run. Those checks add A records for MX hosts
        // to the same list, so only addresses present at entry are checked for PTR and
        // blacklisting.
        var addresses = Addresses(records, "A");
        // MX, SPF and DMARC are all checked against one mail domain. That may be the parent of the
        // query rather than the query itself.
        var mailDomain = ResolveMailDomain(query, records, seen);
        CheckMx(mailDomain, records, seen, checks);
        CheckSpf(mailDomain, records, seen, checks);
        CheckDmarc(mailDomain, records, seen, checks);
        foreach (var a in addresses.Take(4))
        {
            CheckForwardConfirm(a, records, seen, checks);
        }

        CheckBlacklists(addresses.Take(4).ToList(), checks);
        return Order(checks);
    }

    /// <summary>
    /// Sorts Fail before Warn before any other level, then by Kind ignoring case. OrderBy is
    /// stable, so items with the same level and kind keep the order they were added.
    /// </summary>
    private static List<DnsCheckItem> Order(List<DnsCheckItem> checks)
        => checks
            .OrderBy(c => c.Level switch { DnsCheckLevel.Fail => 0, DnsCheckLevel.Warn => 1, _ => 2 })
            .ThenBy(c => c.Kind, StringComparer.OrdinalIgnoreCase)
            .ToList();

    private static string ResolveMailDomain(string query, List<DnsRecordItem> records, HashSet<string> seen)
    {
        // A query that already has its own MX records is its own mail domain, and nothing more is
        // fetched.
        if (HasMx(query, records)) return query;
        // A subdomain like mail.photoshop.com inherits its parent's MX, SPF and DMARC
        const int TypeMx = 15, TypeTxt = 16;
        // Only one level is tried. For a.b.example.com the parent is b.example.com, not
        // example.com.
        var parent = ParentDomain(query);
        if (parent is null) return query;
        DnsLookupService.Collect(parent, TypeMx, records, seen);
        DnsLookupService.Collect(parent, TypeTxt, records, seen);
        // The parent is used only if it actually has MX records once its MX and TXT lookups are
        // done. Otherwise checks stay on the original query.
        return HasMx(parent, records) ? parent : query;
    }

    private static void CheckMx(string domain, List<DnsRecordItem> records, HashSet<string> seen, List<DnsCheckItem> checks)
    {
        // An MX host is counted as resolving if it has an A or an AAAA record. A host is looked up
        // only when neither is already in the list.
        var hosts = MxHosts(domain, records);
        if (hosts.Count == 0)
        {
            checks.Add(new DnsCheckItem("MX", "No MX record", $"{domain} has no mail exchanger.", DnsCheckLevel.Warn));
            return;
        }

        var broken = new List<string>();
        foreach (var host in hosts)
        {
            if (!HasAddress(host, records))
            {
                const int TypeA = 1, TypeAaaa = 28;
                DnsLookupService.Collect(host, TypeA, records, seen);
                DnsLookupService.Collect(host, TypeAaaa, records, seen);
            }
            // The check runs a second time after the lookups, so only hosts still without
            // addresses are reported as broken.
            if (!HasAddress(host, records)) broken.Add(host);
        }

        if (broken.Count > 0)
        {
            checks.Add(new DnsCheckItem("MX", "MX host does not resolve", string.Join(" · ", broken), DnsCheckLevel.Fail));
        }
        else
        {
            checks.Add(new DnsCheckItem("MX", hosts.Count == 1 ? "MX resolves" : $"{hosts.Count} MX hosts resolve", string.Join(" · ", hosts), DnsCheckLevel.Ok));
        }
    }

    private static void CheckSpf(string domain, List<DnsRecordItem> records, HashSet<string> seen, List<DnsCheckItem> checks)
    {
        // The TXT lookup happens here so that a domain whose TXT was never fetched can still be
        // checked.
        DnsLookupService.Collect(domain, DnsLookupService.TypeTxt, records, seen);
        var spfRecords = SpfTexts(domain, records);
        if (spfRecords.Count == 0)
        {
            checks.Add(new DnsCheckItem("SPF", "No SPF record", $"{domain} has no v=spf1 TXT.", DnsCheckLevel.Warn));
            return;
        }
        if (spfRecords.Count > 1)
        {
            // With several SPF records, this Fail is added and the checks go on using the first
            // record only.
            checks.Add(new DnsCheckItem("SPF", "Multiple SPF records", "Publish a single v=spf1 TXT. Extra records are ignored or fail.", DnsCheckLevel.Fail));
        }

        var spf = spfRecords[0];
        // A bare "all" yields "+", so it fails the same way as an explicit "+all". A "-all" falls
        // through to the final branch and counts as Ok.
        var all = AllQualifier(spf);
        if (all == "+")
        {
            checks.Add(new DnsCheckItem("SPF", "SPF +all", "Anyone may send. Use -all or ~all.", DnsCheckLevel.Fail));
        }
        else if (all == "")
        {
            checks.Add(new DnsCheckItem("SPF", "SPF has no all", "Missing all is treated as ?all. Add -all or ~all.", DnsCheckLevel.Warn));
        }
        else if (all == "?")
        {
            checks.Add(new DnsCheckItem("SPF", "SPF ?all", "Neutral policy. Receivers treat this as no policy.", DnsCheckLevel.Warn));
        }
        else if (all == "~")
        {
            checks.Add(new DnsCheckItem("SPF", "SPF ~all (soft fail)", spf, DnsCheckLevel.Warn));
        }
        else
        {
            checks.Add(new DnsCheckItem("SPF", "SPF present", spf, DnsCheckLevel.Ok));
        }

        var mx = MxHosts(domain, records);
        // The authorization check only makes sense when MX hosts exist. Without them, only the
        // qualifier results above are reported.
        if (mx.Count == 0) return;

        var authorized = new List<(IPAddress Network, int Prefix)>();
        var lookups = 0;
        // These are a fresh scratch list and seen set. They keep records fetched during expansion
        // (include targets and their hosts) out of the caller's list, while the caller's records
        // are still read.
        var scratch = new List<DnsRecordItem>();
        var scratchSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        WalkSpf(domain, spf, 0, ref lookups, records, scratch, scratchSeen, authorized);

        // No authorized ranges means none of the MX addresses can be judged. The message tells
        // whether the lookup cap was the cause.
        if (authorized.Count == 0)
        {
            checks.Add(new DnsCheckItem(
                "SPF",
                "Could not expand SPF for MX check",
                lookups >= SpfMaxLookups ? "Hit the 10-lookup SPF limit." : "No ip4/mx/a/include addresses were collected.",
                DnsCheckLevel.Warn));
            return;
        }

        var missing = new List<string>();
        foreach (var host in mx)
        {
            // Only A records are used here. IPv6 addresses are out of scope for the CIDR
            // comparison.
            DnsLookupService.Collect(host, DnsLookupService.TypeA, records, seen);
            var ips = records.Where(r => r.Type == "A" && string.Equals(r.Name, host, StringComparison.OrdinalIgnoreCase))
                .Select(r => r.Value).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (ips.Count == 0) continue;
            foreach (var ipText in ips)
            {
                // Any value that does not parse as IPv4 is skipped, not reported as missing.
                if (!IPAddress.TryParse(ipText, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork) continue;
                if (!authorized.Any(range => InCidr(ip, range.Network, range.Prefix)))
                {
                    missing.Add($"{host} ({ip})");
                }
            }
        }

        if (missing.Count > 0)
        {
            checks.Add(new DnsCheckItem(
                "SPF",
                lookups >= SpfMaxLookups ? "SPF MX check incomplete" : "SPF does not match MX",
                "Not authorized: " + string.Join(" · ", missing),
                lookups >= SpfMaxLookups ? DnsCheckLevel.Warn : DnsCheckLevel.Fail));
        }
        else if (mx.Count > 0 && HasMx(domain, records))
        {
            checks.Add(new DnsCheckItem("SPF", "SPF authorizes MX", "MX host addresses are covered by ip4/mx/a/include.", DnsCheckLevel.Ok));
        }
    }

    /// <summary>
    /// Collects IPv4 ranges from the terms of one SPF record, recursing into include and redirect
    /// targets. Each DNS query adds one to lookups. The walk stops descending when it is deeper
    /// than three nested records, or when lookups had already reached the cap as this walk began.
    /// </summary>
    private static void WalkSpf(string domain, string spf, int depth, ref int lookups, List<DnsRecordItem> records, List<DnsRecordItem> scratch, HashSet<string> scratchSeen, List<(IPAddress Network, int Prefix)> authorized)
    {
        if (depth > 3 || lookups >= SpfMaxLookups) return;
        foreach (var term in Terms(spf))
        {
            // Qualifiers are dropped because every mechanism is gathered, whatever its pass or
            // fail sense.
            var t = StripQualifier(term);
            if (t.Equals("mx", StringComparison.OrdinalIgnoreCase) || t.StartsWith("mx:", StringComparison.OrdinalIgnoreCase) || t.StartsWith("mx/", StringComparison.OrdinalIgnoreCase))
            {
                // For example, "mx" targets the current domain, and "mx:mail.example.org/24"
                // targets mail.example.org.
                var target = Target(t, "mx", domain);
                DnsLookupService.Collect(target, DnsLookupService.TypeMx, scratch, scratchSeen);
                lookups++;
                // MX answers may sit in the caller's list or in scratch, so both are searched.
                foreach (var host in MxHosts(target, records.Concat(scratch)))
                {
                    AddHostAddresses(host, records, scratch, scratchSeen, ref lookups, authorized);
                }
            }
            else if (t.Equals("a", StringComparison.OrdinalIgnoreCase) || t.StartsWith("a:", StringComparison.OrdinalIgnoreCase) || t.StartsWith("a/", StringComparison.OrdinalIgnoreCase))
            {
                AddHostAddresses(Target(t, "a", domain), records, scratch, scratchSeen, ref lookups, authorized);
            }
            else if (t.StartsWith("ip4:", StringComparison.OrdinalIgnoreCase))
            {
                AddCidr(t[4..], authorized);
            }
            else if (t.StartsWith("include:", StringComparison.OrdinalIgnoreCase))
            {
                // An include target is followed only if it has an SPF TXT record. Only the first
                // distinct one is walked, one level deeper, with the current domain swapped for
                // the include name.
                var included = t[8..].Trim().TrimEnd('.');
                if (included.Length == 0) continue;
                DnsLookupService.Collect(included, DnsLookupService.TypeTxt, scratch, scratchSeen);
                lookups++;
                var texts = SpfTexts(included, scratch);
                if (texts.Count > 0) WalkSpf(included, texts[0], depth + 1, ref lookups, records, scratch, scratchSeen, authorized);
            }
            else if (t.StartsWith("redirect=", StringComparison.OrdinalIgnoreCase))
            {
                // A redirect is expanded the same way as an include. Its terms are walked with the
                // redirect target as the domain.
                var redirect = t[9..].Trim().TrimEnd('.');
                if (redirect.Length == 0) continue;
                DnsLookupService.Collect(redirect, DnsLookupService.TypeTxt, scratch, scratchSeen);
                lookups++;
                var texts = SpfTexts(redirect, scratch);
                if (texts.Count > 0) WalkSpf(redirect, texts[0], depth + 1, ref lookups, records, scratch, scratchSeen, authorized);
            }
        }
    }

    /// <summary>
    /// Adds each A record for host as a /32 range. A lookup is made and counted only when neither
    /// list already holds an A or AAAA record for the host.
    /// </summary>
    private static void AddHostAddresses(string host, List<DnsRecordItem> records, List<DnsRecordItem> scratch, HashSet<string> scratchSeen, ref int lookups, List<(IPAddress Network, int Prefix)> authorized)
    {
        if (!HasAddress(host, records.Concat(scratch)))
        {
            DnsLookupService.Collect(host, DnsLookupService.TypeA, scratch, scratchSeen);
            lookups++;
        }
        foreach (var record in records.Concat(scratch).Where(r => r.Type == "A" && string.Equals(r.Name, host, StringComparison.OrdinalIgnoreCase)))
        {
            AddCidr(record.Value, authorized);
        }
    }

    private static void AddCidr(string spec, List<(IPAddress Network, int Prefix)> authorized)
    {
        var parts = spec.Trim().Split('/');
        if (!IPAddress.TryParse(parts[0], out var network)) return;
        if (network.AddressFamily != AddressFamily.InterNetwork) return; // IPv6 outside scope
        var prefix = 32;
        if (parts.Length == 2 && int.TryParse(parts[1], out var p)) prefix = Math.Clamp(p, 0, 32);
        authorized.Add((network, prefix));
    }

    private static void CheckDmarc(string domain, List<DnsRecordItem> records, HashSet<string> seen, List<DnsCheckItem> checks)
    {
        // The DMARC policy is read from the TXT record at the _dmarc label under the mail domain.
        var host = "_dmarc." + domain;
        const int TypeTxt = 16;
        DnsLookupService.Collect(host, TypeTxt, records, seen);
        // The first TXT containing the version tag is taken, and any others are ignored.
        var txt = records.Where(r => r.Type == "TXT" && string.Equals(r.Name, host, StringComparison.OrdinalIgnoreCase))
            .Select(r => r.Value).FirstOrDefault(v => v.Contains("v=DMARC1", StringComparison.OrdinalIgnoreCase));

        if (txt is null)
        {
            checks.Add(new DnsCheckItem("DMARC", "No DMARC record", $"Missing TXT at {host}.", DnsCheckLevel.Warn));
            return;
        }

        var policy = PolicyValue(txt, "p");
        // A missing p tag is treated the same as p=none.
        if (policy == "none" || policy == "")
        {
            checks.Add(new DnsCheckItem("DMARC", "DMARC p=none", txt, DnsCheckLevel.Warn));
            return;
        }

        // Only reject is Ok. Quarantine, or any other value, is a Warn that shows the policy
        // found.
        checks.Add(new DnsCheckItem("DMARC", $"DMARC p={policy}", txt, policy == "reject" ? DnsCheckLevel.Ok : DnsCheckLevel.Warn));
    }

    private static void CheckForwardConfirm(IPAddress ip, List<DnsRecordItem> records, HashSet<string> seen, List<DnsCheckItem> checks)
    {
        if (ip.AddressFamily != AddressFamily.InterNetwork) return;
        var ptr = DnsLookupService.ToPtrName(ip);
        const int TypePtr = 12;
        DnsLookupService.Collect(ptr, TypePtr, records, seen);
        var names = records.Where(r => r.Type == "PTR" && string.Equals(r.Name, ptr, StringComparison.OrdinalIgnoreCase))
            .Select(r => r.Value).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        if (names.Count == 0)
        {
            checks.Add(new DnsCheckItem("PTR", "No PTR", $"{ip} has no reverse DNS.", DnsCheckLevel.Warn));
            return;
        }

        var confirmed = new List<string>();
        foreach (var name in names)
        {
            const int TypeA = 1;
            DnsLookupService.Collect(name, TypeA, records, seen);
            // The match is a string comparison against the IPAddress text form of the queried
            // address.
            if (records.Any(r => r.Type == "A" && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase) && r.Value == ip.ToString()))
            {
                confirmed.Add(name);
            }
        }

        if (confirmed.Count == 0)
        {
            checks.Add(new DnsCheckItem("PTR", "PTR does not match A", $"{ip} → {string.Join(" · ", names)} does not resolve back.", DnsCheckLevel.Fail));
        }
        else
        {
            checks.Add(new DnsCheckItem("PTR", "PTR matches A", $"{ip} → {string.Join(" · ", confirmed)}", DnsCheckLevel.Ok));
        }
    }

    private static void CheckBlacklists(IReadOnlyList<IPAddress> addresses, List<DnsCheckItem> checks)
    {
        // At most four distinct IPv4 addresses are checked, each against all five zones, so up to
        // twenty queries run.
        var ipv4 = addresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork).Distinct().Take(4).ToList();
        if (ipv4.Count == 0) return;

        var listed = new List<string>();
        var blocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var queries = 0;
        foreach (var ip in ipv4)
        {
            var reversed = ReverseIpv4(ip);
            foreach (var (zone, name) in Blacklists)
            {
                // A fresh result list for each query keeps answers from one zone from counting
                // toward another. It also keeps DNSBL answers out of the caller's records.
                var results = new List<DnsRecordItem>();
                var resultsSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                const int TypeA = 1;
                DnsLookupService.Collect($"{reversed}.{zone}", TypeA, results, resultsSeen);
                queries++;
                foreach (var answer in results.Where(r => r.Type == "A"))
                {
                    if (!IPAddress.TryParse(answer.Value, out var address)) continue;
                    var o = address.GetAddressBytes();
                    // Only IPv4 answers whose first octet is 127 are read. Any other answer is
                    // ignored.
                    if (o.Length != 4 || o[0] != 127) continue;
                    if (o[1] == 255) blocked.Add($"{ip}|{name}");
                    else if (o[1] != 0 || o[2] != 0 || o[3] > 1) listed.Add($"{ip} · {name}");
                }
            }
        }

        var hits = listed.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (hits.Count > 0)
        {
            checks.Add(new DnsCheckItem("RBL", hits.Count == 1 ? "Listed on a blacklist" : $"Listed on {hits.Count} blacklists", string.Join(" · ", hits), DnsCheckLevel.Fail));
            return;
        }

        // A Warn appears only if every query was refused. Partial refusals fall through to the Ok
        // result with a note.
        if (queries > 0 && blocked.Count == queries)
        {
            checks.Add(new DnsCheckItem("RBL", "Blacklist query blocked", "DNSBLs refused this resolver. Try another DNS server.", DnsCheckLevel.Warn));
            return;
        }

        var checkedLists = string.Join(", ", Blacklists.Select(b => b.Name));
        checks.Add(new DnsCheckItem(
            "RBL",
            ipv4.Count == 1 ? $"{ipv4[0]} not listed" : $"{ipv4.Count} IPv4 addresses not listed",
            checkedLists + (blocked.Count > 0 ? " · some lists blocked this resolver" : ""),
            DnsCheckLevel.Ok));
    }

    /// <summary>
    /// Values that do not parse as IP addresses are dropped, and duplicates are removed. Record
    /// names are not filtered.
    /// </summary>
    private static List<IPAddress> Addresses(IEnumerable<DnsRecordItem> records, string type)
        => records.Where(r => r.Type == type)
            .Select(r => IPAddress.TryParse(r.Value, out var ip) ? ip : null)
            .OfType<IPAddress>()
            .Distinct()
            .ToList();

    private static bool HasMx(string domain, IEnumerable<DnsRecordItem> records)
        => records.Any(r => r.Type == "MX" && string.Equals(r.Name, domain, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// MX values are expected as "preference host". For example, "10 mx1.example.com." gives
    /// mx1.example.com. A value with no space is used whole, minus any trailing dot.
    /// </summary>
    private static List<string> MxHosts(string domain, IEnumerable<DnsRecordItem> records)
        => records.Where(r => r.Type == "MX" && string.Equals(r.Name, domain, StringComparison.OrdinalIgnoreCase))
            .Select(r =>
            {
                var parts = r.Value.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                return parts.Length == 2 ? parts[1].TrimEnd('.') : r.Value.TrimEnd('.');
            })
            .Where(h => h.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    private static bool HasAddress(string host, IEnumerable<DnsRecordItem> records)
        => records.Any(r => (r.Type is "A" or "AAAA") && string.Equals(r.Name, host, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Values are trimmed before the v=spf1 prefix test. Case-insensitive duplicates collapse, so
    /// the same record seen twice still counts once.
    /// </summary>
    private static List<string> SpfTexts(string domain, IEnumerable<DnsRecordItem> records)
        => records.Where(r => r.Type == "TXT" && string.Equals(r.Name, domain, StringComparison.OrdinalIgnoreCase))
            .Select(r => r.Value.Trim())
            .Where(v => v.StartsWith("v=spf1", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    private static IEnumerable<string> Terms(string spf)
        => spf.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).SkipWhile(t => t.StartsWith("v=spf1", StringComparison.OrdinalIgnoreCase));

    private static string StripQualifier(string term)
        => term.Length > 0 && "+-?~".Contains(term[0]) ? term[1..] : term;

    private static string AllQualifier(string spf)
    {
        // Scanning from the end picks the last "all" term. A term with no qualifier gives "+", and
        // an SPF with no "all" gives an empty string.
        foreach (var term in Terms(spf).Reverse())
        {
            if (StripQualifier(term).Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                return term.Length > 0 && "+-?~".Contains(term[0]) ? term[0].ToString() : "+";
            }
        }

        return "";
    }

    /// <summary>
    /// Returns the domain named by an mx or a term, and falls back to the current domain. For
    /// example, "a:mail.example.com/24" gives mail.example.com and "a/24" gives the current domain.
    /// The prefix after the slash is dropped, so addresses gathered this way become /32 ranges.
    /// </summary>
    private static string Target(string term, string prefix, string domain)
    {
        var rest = term.Length == prefix.Length ? "" : term[prefix.Length..];
        if (rest.StartsWith(':')) rest = rest[1..];
        var slash = rest.IndexOf('/');
        if (slash >= 0) rest = rest[..slash];
        rest = rest.Trim().TrimEnd('.');
        return rest.Length == 0 ? domain : rest;
    }

    /// <summary>The parent of a multi-label name (mail.photoshop.com → photoshop.com), or null at the public-suffix level.</summary>
    private static string? ParentDomain(string name)
    {
        // A name with a leading or trailing dot, or with no dot at all, gives null.
        var dot = name.IndexOf('.');
        if (dot <= 0 || dot == name.Length - 1) return null;
        var parent = name[(dot + 1)..];
        return parent.Contains('.') ? parent : null;
    }

    /// <summary>
    /// Splits on semicolons and returns the lower-cased value of the first tag named key. For
    /// example, "v=DMARC1; p=Reject" with key p gives "reject". If the tag is absent, the result is
    /// an empty string.
    /// </summary>
    private static string PolicyValue(string txt, string key)
    {
        foreach (var part in txt.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var eq = part.IndexOf('=');
            if (eq > 0 && part[..eq].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                return part[(eq + 1)..].Trim().ToLowerInvariant();
            }
        }

        return "";
    }

    private static bool InCidr(IPAddress ip, IPAddress network, int prefix)
    {
        if (ip.AddressFamily != AddressFamily.InterNetwork || network.AddressFamily != AddressFamily.InterNetwork) return false;
        var value = ToUint(ip);
        var net = ToUint(network);
        var mask = prefix == 0 ? 0u : 0xFFFF_FFFFu << (32 - prefix);
        return (value & mask) == (net & mask);
    }

    private static uint ToUint(IPAddress ip)
    {
        // The address bytes are packed in network order, with the first octet as the most
        // significant byte.
        var b = ip.GetAddressBytes();
        return (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3];
    }

    private static string ReverseIpv4(IPAddress ip)
    {
        var b = ip.GetAddressBytes();
        return $"{b[3]}.{b[2]}.{b[1]}.{b[0]}";
    }
}
