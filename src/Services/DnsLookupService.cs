/*
 * Resolves a name or IP address through the Windows DnsQuery_W API and returns the records
 * together with a resolver label and health checks. LookupAsync reduces the input to a bare host
 * and runs the blocking Lookup on the thread pool. Lookup issues one Query per record type. Query
 * walks the unmanaged DNS_RECORD list and turns each node into a DnsRecordItem through ReadRecord
 * and the per-type readers. A shared seen set, keyed on type, name and value, keeps each record
 * once across all queries of one lookup, and Query frees every native list it receives.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace TalleTec.Services;

/// <summary>
/// Forward and reverse DNS using this computer's own Windows DNS client (<c>DnsQuery_W</c>).
/// No third-party resolver.
/// </summary>
internal static class DnsLookupService
{
    /// <summary>
    /// Record type numbers passed to DnsQuery_W and matched against wType in ReadRecord; these are
    /// the standard DNS resource record type codes.
    /// </summary>
    internal const ushort TypeA = 1;
    internal const ushort TypeCname = 5;
    internal const ushort TypePtr = 12;
    internal const ushort TypeMx = 15;
    internal const ushort TypeTxt = 16;
    internal const ushort TypeAaaa = 28;

    /// <summary>
    /// Option 0 asks for a standard query; the free type goes to DnsRecordListFree, and the three
    /// status codes are compared with DnsQuery_W's return value in Query and DnsError.
    /// </summary>
    private const uint DnsQueryStandard = 0;
    private const int DnsFreeRecordList = 1;
    private const int DnsRcodeNameError = 9003;
    private const int DnsInfoNoRecords = 9501;
    private const int DnsRequestTimedOut = 1460;

    /// <summary>
    /// Returns a status code and, on success, a pointer to a native record list that must be
    /// released with DnsRecordListFree.
    /// </summary>
    [DllImport("dnsapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true, EntryPoint = "DnsQuery_W")]
    private static extern int DnsQuery(
        string name, ushort type, uint options, IntPtr extra, out IntPtr results, IntPtr reserved);

    [DllImport("dnsapi.dll", CharSet = CharSet.Unicode, SetLastError = false)]
    private static extern void DnsRecordListFree(IntPtr records, int freeType);

    /// <summary>
    /// Builds the resolver label shown with each result. Servers from lan.DnsServers, split on the
    /// middle dot, come first, followed by the DNS servers of every interface that is up, minus
    /// loopback addresses. AddUnique drops case-insensitive repeats, so each server appears once.
    /// If nothing is found, the label falls back to the Windows DNS client wording.
    /// </summary>
    public static string DescribeResolvers(LanInfo? lan)
    {
        var parts = new List<string>();
        if (lan != null && lan.DnsServers != "—")
        {
            foreach (var p in lan.DnsServers.Split('·', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                AddUnique(parts, p);
            }
        }

        // Interface enumeration errors are caught, so the label still returns whatever was
        // gathered before the failure.
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                foreach (var a in nic.GetIPProperties().DnsAddresses)
                {
                    if (IPAddress.IsLoopback(a)) continue;
                    AddUnique(parts, a.ToString());
                }
            }
        }
        catch
        {
        }

        return parts.Count == 0 ? "Windows DNS client" : string.Join(" · ", parts);
    }

    public static async Task<DnsLookupResult> LookupAsync(string input, LanInfo? lan, CancellationToken cancellationToken)
    {
        // SplitHostPort drops any port and brackets, and the trailing dot is removed, so
        // "example.com:53" and "example.com." both query example.com.
        var target = HostText.SplitHostPort(input).Host.Trim().TrimEnd('.');
        if (target.Length == 0)
        {
            return new DnsLookupResult(input.Trim(), DescribeResolvers(lan), "Enter a name or IP.", Array.Empty<DnsRecordItem>(), Array.Empty<DnsCheckItem>());
        }

        // DnsQuery_W blocks, so the work runs on the thread pool; the token only cancels a run
        // that has not started yet.
        return await Task.Run(() => Lookup(target, lan), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// An IP literal gets a single PTR query. A name is queried for A, AAAA, CNAME, MX and TXT in
    /// that order, stopping at the first name error, and then gets a PTR query for every distinct
    /// A/AAAA address found.
    /// </summary>
    private static DnsLookupResult Lookup(string query, LanInfo? lan)
    {
        var resolver = DescribeResolvers(lan);
        var records = new List<DnsRecordItem>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (IPAddress.TryParse(query, out var ip))
        {
            // Query's error text is shown only when no PTR record came back.
            Query(ToPtrName(ip), TypePtr, records, seen, out var perr);
            var ptrChecks = DnsHealthChecks.Evaluate(query, records, seen);
            if (perr != null && records.Count == 0)
            {
                return new DnsLookupResult(query, resolver, perr, records, ptrChecks);
            }

            return new DnsLookupResult(query, resolver, records.Count == 0 ? "No PTR record." : null, records, ptrChecks);
        }

        ushort[] types = { TypeA, TypeAaaa, TypeCname, TypeMx, TypeTxt };
        string? nameError = null;
        foreach (var t in types)
        {
            var rc = Query(query, t, records, seen, out _);
            // A name error means the domain does not exist, so the remaining types are skipped.
            if (rc == DnsRcodeNameError)
            {
                nameError = "Name does not exist.";
                break;
            }
        }

        // If the name error arrived after earlier types had already returned records, the lookup
        // continues with those records.
        if (nameError != null && records.Count == 0)
        {
            return new DnsLookupResult(query, resolver, nameError, records, Array.Empty<DnsCheckItem>());
        }

        // PTR for the A/AAAA answers.
        var forward = records
            .Where(r => r.Type is "A" or "AAAA")
            .Select(r => r.Value)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Values are parsed back to IPAddress before the reverse name is built; values that fail
        // to parse are skipped.
        foreach (var value in forward)
        {
            if (!IPAddress.TryParse(value, out var address)) continue;
            Query(ToPtrName(address), TypePtr, records, seen, out _);
        }

        // Records are ordered by TypeOrder (A, AAAA, CNAME, MX, TXT, PTR, then others) and, within
        // a type, by value ignoring case.
        records.Sort((a, b) =>
        {
            var c = TypeOrder(a.Type).CompareTo(TypeOrder(b.Type));
            return c != 0 ? c : string.Compare(a.Value, b.Value, StringComparison.OrdinalIgnoreCase);
        });

        var checks = DnsHealthChecks.Evaluate(query, records, seen);
        records.Sort((a, b) =>
        {
            var c = TypeOrder(a.Type).CompareTo(TypeOrder(b.Type));
            return c != 0 ? c : string.Compare(a.Value, b.Value, StringComparison.OrdinalIgnoreCase);
        });

        return new DnsLookupResult(
            query,
            resolver,
            records.Count == 0 ? "No records returned." : null,
            records,
            checks);
    }

    /// <summary>
    /// Lets other services add one record type's answers to a shared list and seen set, discarding
    /// the status and error text.
    /// </summary>
    internal static void Collect(string name, ushort type, List<DnsRecordItem> records, HashSet<string> seen)
    {
        Query(name, type, records, seen, out _);
    }

    /// <summary>
    /// Runs one DnsQuery_W call and appends any new records. It returns the raw status, where 0
    /// means the list was walked. A name error, a timeout or any other nonzero code sets error. The
    /// no-records status or a null list returns with error left null.
    /// </summary>
    private static int Query(string name, ushort type, List<DnsRecordItem> records, HashSet<string> seen, out string? error)
    {
        error = null;
        int rc = DnsQuery(name, type, DnsQueryStandard, IntPtr.Zero, out var plist, IntPtr.Zero);
        try
        {
            if (rc == DnsRcodeNameError)
            {
                error = "Name does not exist.";
                return rc;
            }

            if (rc == DnsRequestTimedOut || rc == DnsInfoNoRecords || plist == IntPtr.Zero)
            {
                if (rc == DnsRequestTimedOut) error = "DNS timed out.";
                return rc;
            }

            if (rc != 0)
            {
                error = DnsError(rc);
                return rc;
            }

            // Each node's first field is pNext, so reading a pointer at offset 0 moves to the next
            // record until that pointer is null.
            for (var node = plist; node != IntPtr.Zero; node = Marshal.ReadIntPtr(node))
            {
                var rec = ReadRecord(node);
                if (rec == null) continue;
                // seen compares keys ignoring case, and Add returns false for a repeat, so a
                // record returned by two queries is kept once.
                var key = $"{rec.Type}|{rec.Name}|{rec.Value}";
                if (seen.Add(key)) records.Add(rec);
            }

            return 0;
        }
        finally
        {
            // Runs on every return path, including the early ones, so each native list is released
            // exactly once.
            if (plist != IntPtr.Zero) DnsRecordListFree(plist, DnsFreeRecordList);
        }
    }

    /// <summary>
    /// Reads one DNS_RECORD_W node by offset. After pNext and pName come wType at h, then
    /// wDataLength and the 4-byte Flags, dwTtl at h+8, and Data at h+16. On x64, h is 16, so the
    /// type sits at 16, the TTL at 24 and the data at 32. Unsupported types and blank values return
    /// null, which Query skips.
    /// </summary>
    private static DnsRecordItem? ReadRecord(IntPtr ptr)
    {
        int ps = IntPtr.Size;
        int h = ps * 2; // nextRR + pName (x86: 4 + 4), (x64: 8 + 8)

        var wType = (ushort)Marshal.ReadInt16(ptr, h);
        var ttl = (uint)Marshal.ReadInt32(ptr, h + 8);
        var name = Marshal.PtrToStringUni(Marshal.ReadIntPtr(ptr, ps)) ?? "";

        // RData union at h+16 in DNS_RECORD_W.
        var data = IntPtr.Add(ptr, h + 16);
        var value = wType switch
        {
            TypeA => ReadA(data),
            TypeAaaa => ReadAaaa(data),
            TypeCname or TypePtr => Marshal.PtrToStringUni(Marshal.ReadIntPtr(data)),
            TypeMx => ReadMx(data),
            TypeTxt => ReadTxt(data),
            _ => null,
        };

        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Known types get their mnemonic; any other type falls back to its number as text.
        return new DnsRecordItem(
            wType switch { TypeA => "A", TypeAaaa => "AAAA", TypeCname => "CNAME", TypePtr => "PTR", TypeMx => "MX", TypeTxt => "TXT", _ => wType.ToString() },
            name.TrimEnd('.'),
            value.TrimEnd('.'),
            ttl);
    }

    /// <summary>
    /// A data holds the IPv4 address as 4 bytes in network order, which the IPAddress byte-array
    /// constructor takes as is.
    /// </summary>
    private static string ReadA(IntPtr data)
    {
        var b = new byte[4];
        Marshal.Copy(data, b, 0, 4);
        return new IPAddress(b).ToString();
    }

    private static string ReadAaaa(IntPtr data)
    {
        var b = new byte[16];
        Marshal.Copy(data, b, 0, 16);
        return new IPAddress(b).ToString();
    }

    private static string? ReadMx(IntPtr data)
    {
        // DNS_MX_DATA_W: pNameExchange (ptr), then wPreference.
        var name = Marshal.PtrToStringUni(Marshal.ReadIntPtr(data));
        // The preference sits one pointer past the start, so an MX value reads like "10
        // mail.example.com".
        var pref = (ushort)Marshal.ReadInt16(data, IntPtr.Size);
        return string.IsNullOrWhiteSpace(name) ? null : $"{pref} {name.TrimEnd('.')}";
    }

    private static string? ReadTxt(IntPtr data)
    {
        // DNS_TXT_DATA_W: dwStringCount (DWORD), then the pStringArray pointers.
        int count = Marshal.ReadInt32(data);
        if (count <= 0) return null;
        // The pointer array starts at the next pointer-size boundary after the 4-byte count:
        // offset 8 on x64 and 4 on x86.
        int ps = IntPtr.Size == 8 ? 8 : 4;
        var parts = new List<string>(count);
        // At most 16 strings are read; empty ones are dropped and the rest are joined with single
        // spaces.
        for (var i = 0; i < count && i < 16; i++)
        {
            var part = Marshal.PtrToStringUni(Marshal.ReadIntPtr(data, ps + i * IntPtr.Size));
            if (!string.IsNullOrEmpty(part)) parts.Add(part);
        }

        return parts.Count == 0 ? null : string.Join(" ", parts);
    }

    internal static string ToPtrName(IPAddress ip)
    {
        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = ip.GetAddressBytes();
            return $"{b[3]}.{b[2]}.{b[1]}.{b[0]}.in-addr.arpa";
        }

        var hex = Convert.ToHexString(ip.GetAddressBytes()).ToLowerInvariant();
        return string.Join('.', hex.Reverse().Select(c => c.ToString())) + ".ip6.arpa";
    }

    /// <summary>
    /// Types not listed sort after PTR.
    /// </summary>
    private static int TypeOrder(string type) => type switch
    {
        "A" => 0,
        "AAAA" => 1,
        "CNAME" => 2,
        "MX" => 3,
        "TXT" => 4,
        "PTR" => 5,
        _ => 9,
    };

    /// <summary>
    /// Turns a nonzero status into user text; unlisted codes show their number.
    /// </summary>
    private static string DnsError(int code) => code switch
    {
        DnsRcodeNameError => "Name does not exist.",
        DnsInfoNoRecords => "No records returned.",
        DnsRequestTimedOut => "DNS timed out.",
        9002 => "DNS server failure.",
        _ => $"DNS error {code}.",
    };

    /// <summary>
    /// A linear, case-insensitive check that keeps the first-seen order.
    /// </summary>
    private static void AddUnique(List<string> list, string value)
    {
        if (!list.Contains(value, StringComparer.OrdinalIgnoreCase)) list.Add(value);
    }
}
