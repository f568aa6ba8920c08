/*
 * Polls one SNMP agent over UDP and turns the replies into view models: either a raw walk of one
 * chosen subtree, or the MIB-II system group plus the ifTable and ifXTable interface rows.
 * PollAsync resolves the host, then runs SnmpClient calls in sequence and reports progress
 * fractions that only rise from 0 to 1. The walked rows for one interface index are merged into a
 * single Builder and then into an SnmpInterface. WithRates is called separately with two
 * successive interface lists to derive traffic rates from the change in the octet counters.
 */
using System.Net;
using System.Net.Sockets;
using TalleTec.Models;

namespace TalleTec.Services;

internal static class SnmpMonitorService
{
    /// <summary>
    /// Scalar objects fetched in one GetAsync request; ReadSystem looks them up by these exact
    /// strings, so the two lists must stay in step.
    /// </summary>
    private static readonly string[] SystemOids =
    [
        "1.3.6.1.2.1.1.1.0", "1.3.6.1.2.1.1.2.0", "1.3.6.1.2.1.1.3.0",
        "1.3.6.1.2.1.1.4.0", "1.3.6.1.2.1.1.5.0", "1.3.6.1.2.1.1.6.0"
    ];
    /// <summary>
    /// Walk roots; ReadInterfaces uses the same constants to split each returned OID into column
    /// and index.
    /// </summary>
    private const string IfEntry = "1.3.6.1.2.1.2.2.1";
    private const string IfXEntry = "1.3.6.1.2.1.31.1.1.1";

    /// <summary>
    /// Never throws for resolution, timeout or protocol errors; each becomes a result carrying an
    /// error text. Only cancellation propagates.
    /// </summary>
    public static async Task<SnmpPollResult> PollAsync(
        SnmpTarget target,
        CancellationToken cancellationToken,
        IProgress<SnmpProgress>? progress = null)
    {
        var host = target.Host.Trim();
        if (host.Length == 0)
            return new SnmpPollResult(
                host, "", target.Port, target.Version, "Enter a host",
                null, [], [], DateTimeOffset.Now, false);

        progress?.Report(new SnmpProgress("Resolving…", 0.04));

        IPAddress address;
        try
        {
            // A literal IP skips DNS. Otherwise the OrderBy puts IPv4 addresses first (false sorts
            // before true), and an empty lookup throws so it lands in the same "unresolved"
            // result.
            address = IPAddress.TryParse(host, out var parsed)
                ? parsed
                : (await Dns.GetHostAddressesAsync(host, cancellationToken).ConfigureAwait(false))
                    .OrderBy(a => a.AddressFamily != AddressFamily.InterNetwork)
                    .FirstOrDefault() ?? throw new SocketException((int)SocketError.HostNotFound);
        }
        catch (Exception ex) when (ex is SocketException or ArgumentException)
        {
            return new SnmpPollResult(host, "", target.Port, target.Version, "unresolved",
                null, [], [], DateTimeOffset.Now, false);
        }

        var endpoint = new IPEndPoint(address, target.Port);
        // A blank community falls back to "public".
        var community = string.IsNullOrWhiteSpace(target.Community) ? "public" : target.Community;

        try
        {
            // A walk OID switches the poll to raw-walk mode and skips the system and interface
            // queries entirely.
            if (!string.IsNullOrWhiteSpace(target.WalkOid))
            {
                progress?.Report(new SnmpProgress("Walking OID…", 0.10));
                // Progress runs from 0.10 to 0.95 against the walk cap: a count of half of MaxWalk
                // gives 0.10 + 0.85 × 0.5 = 0.525.
                var walked = await SnmpClient.WalkAsync(
                    endpoint, community, target.Version, target.WalkOid, cancellationToken,
                    Progress(count => progress?.Report(new SnmpProgress(
                        count == 0 ? "Walking OID…" : $"Walking OID · {count}",
                        0.10 + 0.85 * Math.Min(1, count / (double)SnmpClient.MaxWalk)))))
                    .ConfigureAwait(false);
                progress?.Report(new SnmpProgress(
                    walked.Count == 0 ? "No bindings" : $"{walked.Count} binding{(walked.Count == 1 ? "" : "s")}",
                    1));
                // The final argument is true when the walk stopped at SnmpClient.MaxWalk bindings,
                // so the list may not cover the whole subtree.
                return new SnmpPollResult(
                    host,
                    address.ToString(),
                    target.Port,
                    target.Version,
                    walked.Count == 0 ? "No bindings" : null,
                    null,
                    [],
                    [.. walked.Select(ToBinding)],
                    DateTimeOffset.Now,
                    walked.Count >= SnmpClient.MaxWalk);
            }

            progress?.Report(new SnmpProgress("Querying system…", 0.12));
            // Not wrapped in WalkSafe, so a timeout or protocol error here ends the whole poll
            // through the catch blocks below.
            var sys = await SnmpClient.GetAsync(endpoint, community, target.Version, SystemOids, cancellationToken)
                .ConfigureAwait(false);
            progress?.Report(new SnmpProgress("Walking interfaces…", 0.22));
            // Interface walks fail soft to empty lists. Progress assumes about 400 bindings: 200
            // gives 0.22 + 0.38 × 0.5 = 0.41, and anything from 400 up is capped at 0.60.
            var ifTable = await WalkSafe(endpoint, community, target.Version, IfEntry, cancellationToken,
                    Progress(count => progress?.Report(new SnmpProgress(
                        count == 0 ? "Walking interfaces…" : $"Walking interfaces · {count}",
                        0.22 + 0.38 * Math.Min(1, count / 400.0)))))
                .ConfigureAwait(false);
            progress?.Report(new SnmpProgress("Reading ifX…", 0.62));
            var ifX = await WalkSafe(endpoint, community, target.Version, IfXEntry, cancellationToken,
                    Progress(count => progress?.Report(new SnmpProgress(
                        count == 0 ? "Reading ifX…" : $"Reading ifX · {count}",
                        0.62 + 0.33 * Math.Min(1, count / 400.0)))))
                .ConfigureAwait(false);

            var system = ReadSystem(sys);
            var interfaces = ReadInterfaces(ifTable, ifX);
            // An error is set only when both the system group and the interface tables came back
            // empty.
            var error = system is null && interfaces.Count == 0 ? "No SNMP objects" : null;
            progress?.Report(new SnmpProgress("Done", 1));
            return new SnmpPollResult(host, address.ToString(), target.Port, target.Version, error,
                system, interfaces, [], DateTimeOffset.Now, false);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so cancellation reaches the caller instead of being reported as a poll
            // error.
            throw;
        }
        catch (TimeoutException)
        {
            return new SnmpPollResult(host, address.ToString(), target.Port, target.Version,
                "No response · check IP, UDP 161, and community",
                null, [], [], DateTimeOffset.Now, false);
        }
        catch (SnmpProtocolException ex)
        {
            return new SnmpPollResult(host, address.ToString(), target.Port, target.Version, ex.Message,
                null, [], [], DateTimeOffset.Now, false);
        }
        catch (Exception ex)
        {
            // The inner exception's message is preferred when there is one.
            return new SnmpPollResult(host, address.ToString(), target.Port, target.Version, ex.InnerException?.Message ?? ex.Message,
                null, [], [], DateTimeOffset.Now, false);
        }
    }

    /// <summary>
    /// Pairs interfaces by Index with the previous poll and fills TrafficIn/TrafficOut. Gaps under
    /// 0.4 s return the current list unchanged. Interfaces missing from the previous list, and
    /// counters that Rate cannot use, keep their existing traffic text. Index must be unique within
    /// the previous list or ToDictionary throws.
    /// </summary>
    public static IReadOnlyList<SnmpInterface> WithRates(
        IReadOnlyList<SnmpInterface> current,
        IReadOnlyList<SnmpInterface>? previous,
        TimeSpan elapsed)
    {
        if (previous is null || elapsed.TotalSeconds < 0.4) return current;
        var prior = previous.ToDictionary(i => i.Index);
        var seconds = elapsed.TotalSeconds;
        return [.. current.Select(iface =>
        {
            if (!prior.TryGetValue(iface.Index, out var before))
                return iface;
            var inRate = Rate(before.InOctets, iface.InOctets, seconds);
            var outRate = Rate(before.OutOctets, iface.OutOctets, seconds);
            return iface with { TrafficIn = inRate ?? iface.TrafficIn, TrafficOut = outRate ?? iface.TrafficOut };
        })];
    }

    /// <summary>
    /// Wraps a callback so SnmpClient's counts reach the caller's IProgress directly on the
    /// reporting thread.
    /// </summary>
    private static IProgress<int> Progress(Action<int> report) => new SyncProgress<int>(report);

    /// <summary>
    /// Unlike Progress&lt;T&gt;, Report calls the delegate at once instead of posting it to a
    /// captured synchronization context.
    /// </summary>
    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    /// <summary>
    /// Used for the interface tables, where a failing walk should leave that table empty instead of
    /// failing the poll. Cancellation is not caught.
    /// </summary>
    private static async Task<IReadOnlyList<(string Oid, SnmpValue Value)>> WalkSafe(
        IPEndPoint endpoint, string community, SnmpVersionKind version, string root,
        CancellationToken cancellationToken,
        IProgress<int>? progress)
    {
        try
        {
            return await SnmpClient.WalkAsync(endpoint, community, version, root, cancellationToken, progress)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TimeoutException or SnmpProtocolException)
        {
            return [];
        }
    }

    private static SnmpSystemInfo? ReadSystem(IReadOnlyList<(string Oid, SnmpValue Value)> binds)
    {
        // Exception values returned in place of data are dropped first, so an agent that answers
        // every OID with noSuchObject yields null instead of an all-empty record.
        var map = binds.Where(b => b.Value.Type is not ("noSuchObject" or "noSuchInstance" or "NULL" or "endOfMibView"))
            .ToDictionary(b => b.Oid, b => b.Value, StringComparer.Ordinal);
        if (map.Count == 0) return null;
        static string? Text(Dictionary<string, SnmpValue> m, string oid) =>
            m.TryGetValue(oid, out var v) && v.Display.Length > 0 ? v.Display : null;
        static string? Display(Dictionary<string, SnmpValue> m, string oid) =>
            m.TryGetValue(oid, out var v) && v.Display.Length > 0 ? v.Display : null;
        // A non-empty object ID is passed through SnmpOidNames.Format; empty or missing stays as
        // is.
        static string? ObjectId(Dictionary<string, SnmpValue> m)
        {
            var oid = Text(m, "1.3.6.1.2.1.1.2.0");
            return string.IsNullOrEmpty(oid) ? oid : SnmpOidNames.Format(oid);
        }
        return new SnmpSystemInfo(
            Text(map, "1.3.6.1.2.1.1.5.0"),
            Text(map, "1.3.6.1.2.1.1.1.0"),
            ObjectId(map),
            Display(map, "1.3.6.1.2.1.1.3.0"),
            Text(map, "1.3.6.1.2.1.1.4.0"),
            Text(map, "1.3.6.1.2.1.1.6.0"));
    }

    private static SnmpBinding ToBinding((string Oid, SnmpValue Value) bind)
    {
        // Display text is preferred, with the raw value as fallback. OID-typed values are always
        // reformatted from the raw value through SnmpOidNames.Format.
        var value = string.IsNullOrEmpty(bind.Value.Display) ? bind.Value.Value : bind.Value.Display;
        if (bind.Value.Type == "OID")
            value = SnmpOidNames.Format(bind.Value.Value);
        return new SnmpBinding(bind.Oid, bind.Value.Type, bind.Value.Value, value,
            SnmpOidNames.Format(bind.Oid));
    }

    /// <summary>
    /// ifTable is read before ifX, and both fill the same Builder per index, so an index seen in
    /// only one table still yields a row. Columns not listed in the switches are ignored. The
    /// result is sorted by index.
    /// </summary>
    private static List<SnmpInterface> ReadInterfaces(
        IReadOnlyList<(string Oid, SnmpValue Value)> ifTable,
        IReadOnlyList<(string Oid, SnmpValue Value)> ifX)
    {
        var rows = new Dictionary<int, Builder>();
        foreach (var (oid, value) in ifTable)
        {
            // Bindings whose OID TryLastArc cannot split under the root are skipped.
            if (!SnmpClient.TryLastArc(oid, IfEntry, out var column, out var index)) continue;
            var row = Get(rows, index);
            switch (column)
            {
                case 2: row.Descr = value.Display; break;
                case 5: row.Speed = ToUInt(value); break;
                case 6: row.Mac = value.Display; break;
                case 7: row.Admin = ToInt(value); break;
                case 8: row.Oper = ToInt(value); break;
                case 10: row.In32 = ToULong(value); break;
                case 14: row.InErrors = ToULong(value); break;
                case 16: row.Out32 = ToULong(value); break;
                case 20: row.OutErrors = ToULong(value); break;
            }
        }

        foreach (var (oid, value) in ifX)
        {
            if (!SnmpClient.TryLastArc(oid, IfXEntry, out var column, out var index)) continue;
            var row = Get(rows, index);
            switch (column)
            {
                case 1: row.Name = value.Display; break;
                case 6: row.In64 = ToULong(value); break;
                case 10: row.Out64 = ToULong(value); break;
                case 15: row.HighSpeed = ToULong(value); break;
                case 18: row.Alias = value.Display; break;
            }
        }

        return [.. rows.Values.Select(b => b.ToInterface()).OrderBy(i => i.Index)];
    }

    private static Builder Get(Dictionary<int, Builder> rows, int index)
    {
        if (!rows.TryGetValue(index, out var row))
        {
            row = new Builder(index);
            rows[index] = row;
        }
        return row;
    }

    private static int? ToInt(SnmpValue value) =>
        int.TryParse(value.Value, out var n) ? n : null;

    private static uint? ToUInt(SnmpValue value) =>
        uint.TryParse(value.Value, out var n) ? n : null;

    private static ulong? ToULong(SnmpValue value) =>
        ulong.TryParse(value.Value, out var n) ? n : null;

    /// <summary>
    /// Returns null when either sample is missing or the time is not positive. A smaller current
    /// value is treated as a 32-bit wrap only if the previous value fits in 32 bits: previous
    /// 4294967290 and current 10 give 10 + 5 + 1 = 16 octets. Otherwise the counter is taken as
    /// reset, and null is returned.
    /// </summary>
    private static string? Rate(ulong? previous, ulong? current, double seconds)
    {
        if (previous is null || current is null || seconds <= 0) return null;
        ulong delta;
        if (current.Value >= previous.Value) delta = current.Value - previous.Value;
        else if (previous.Value <= uint.MaxValue) delta = current.Value + (uint.MaxValue - previous.Value) + 1;
        else return null;
        // Octets become bits: 16 octets over 2 s is 64 bits per second.
        return SnmpClient.FormatBitsPerSec(delta * 8.0 / seconds);
    }

    /// <summary>
    /// Mutable row collecting one interface's columns from both tables before they are converted to
    /// an immutable SnmpInterface.
    /// </summary>
    private sealed class Builder(int index)
    {
        public int Index { get; } = index;
        public string? Name { get; set; }
        public string? Descr { get; set; }
        public string? Alias { get; set; }
        public string? Mac { get; set; }
        public int? Oper { get; set; }
        public int? Admin { get; set; }
        public uint? Speed { get; set; }
        public ulong? HighSpeed { get; set; }
        public ulong? In32 { get; set; }
        public ulong? Out32 { get; set; }
        public ulong? In64 { get; set; }
        public ulong? Out64 { get; set; }
        public ulong? InErrors { get; set; }
        public ulong? OutErrors { get; set; }

        public SnmpInterface ToInterface()
        {
            // The 64-bit ifX counters take priority; the 32-bit ifTable counters are used only
            // when the agent gave no 64-bit value.
            var inOctets = In64 ?? In32;
            var outOctets = Out64 ?? Out32;
            var op = SnmpClient.StatusName(Oper);
            var adm = SnmpClient.StatusName(Admin);
            return new SnmpInterface(
                Index,
                First(Name, Descr) ?? $"if{Index}",
                Blank(Alias),
                op,
                adm,
                adm == "down" && op != "up" ? "admin down" : op,
                SnmpClient.FormatSpeed(HighSpeed, Speed),
                Blank(Mac),
                inOctets,
                outOctets,
                InErrors,
                OutErrors,
                inOctets.HasValue ? SnmpClient.FormatBytes(inOctets.Value) : "—",
                outOctets.HasValue ? SnmpClient.FormatBytes(outOctets.Value) : "—");
        }

        /// <summary>
        /// Returns the first value that is not blank, untrimmed, or null if all are blank.
        /// </summary>
        private static string? First(params string?[] values) => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
        /// <summary>
        /// Blank or whitespace-only strings become null; others are trimmed.
        /// </summary>
        private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
