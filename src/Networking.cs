/*
 * Immutable record types hold a network scan's scope, traceroute hops and DNS lookup results, with
 * DNS records and checks nested in each lookup result.
 */
using System;
using System.Collections.Generic;

namespace TalleTec
{
    // -------- shared models --------

    internal sealed record ScanScope(string Cidr, int Prefix, IReadOnlyList<string> Hosts, string SelfIp,
                                     string GatewayIp, bool Truncated, string Summary, string SelfMac, string SelfName);

    /// <summary>
    /// RoundtripMs is nullable, so a hop can be recorded without a measured time.
    /// </summary>
    internal sealed record TraceHop(int Ttl, string Address, long? RoundtripMs, string Kind, bool IsDestination);

    internal sealed record DnsRecordItem(string Type, string Name, string Value, uint Ttl);
    internal sealed record DnsCheckItem(string Kind, string Title, string Detail, DnsCheckLevel Level);

    /// <summary>
    /// Error is nullable, and records and checks are exposed as read-only lists.
    /// </summary>
    internal sealed record DnsLookupResult(string Query, string Resolvers, string? Error,
                                           IReadOnlyList<DnsRecordItem> Records,
                                           IReadOnlyList<DnsCheckItem> Checks);

}
