using System;
using System.Collections.Generic;

#nullable enable
namespace TalleTec;

/// <summary>
/// One row of an `ifTable` / `ifXTable` walk. <c>Status</c> is the
/// human-readable combination of oper + admin so the dashboard can paint
/// a green/red dot without re-deriving the rule each cell render.
/// </summary>
internal sealed record SnmpInterface(
    int Index,
    string Name,
    string Alias,
    /// <summary>
    /// Link state as reported by the device: "up", "down", "testing",
    /// "unknown", "dormant", "notPresent", or "lowerLayerDown". Use this
    /// together with AdminStatus to tell an actual operational outage
    /// from an administratively-disabled port.
    /// </summary>
    string OperStatus,
    /// <summary>
    /// Administrative state as configured by the operator: "up" or
    /// "down". A port that is admin-down is intentionally shut — that's
    /// different from one that's oper-down because the cable is missing.
    /// </summary>
    string AdminStatus,
    /// <summary>
    /// Composite of OperStatus + AdminStatus, used by the dashboard to
    /// pick a status colour. Examples: "up", "down", "up (admin down)",
    /// "down (admin down)".
    /// </summary>
    string Status,
    string Speed,
    string Mac,
    ulong? InOctets,
    ulong? OutOctets,
    ulong? InErrors,
    ulong? OutErrors,
    string TrafficIn,
    string TrafficOut);

/// <summary>Progress ping for the poll's per-step UI.</summary>
internal readonly record struct SnmpProgress(string Label, double Fraction);

/// <summary>
/// Result of one SNMP poll. <c>Address</c> is the actual peer that
/// answered — useful when the device's SNMP listens on a different
/// address than its data plane.
/// </summary>
internal sealed record SnmpPollResult(
    string Host,
    string Address,
    int Port,
    SnmpVersionKind Version,
    string? Error,
    SnmpSystemInfo? System,
    IReadOnlyList<SnmpInterface> Interfaces,
    IReadOnlyList<SnmpBinding> Walk,
    DateTimeOffset At,
    bool Truncated = false);

/// <summary>One MAC (or router entry) returned by <see cref="Tools.SwitchLookupAsync"/>.</summary>
/// <param name="Mac">Canonical <c>aa:bb:cc:dd:ee:ff</c>.</param>
/// <param name="Addresses">ARP IPs, in table order.</param>
/// <param name="HostName">From ARP only; host-side reverse-DNS hint.</param>
/// <param name="Vendor">IEEE OUI vendor, when available.</param>
/// <param name="Vlan">From BRIDGE-MIB only; null for router hops.</param>
internal sealed record SwitchEndpoint(
    string Mac,
    IReadOnlyList<string> Addresses,
    string? HostName,
    string? Vendor,
    int? Vlan);
