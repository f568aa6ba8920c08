namespace TalleTec.Services;

/// <summary>The fields of a decoded SNMP PDU.</summary>
internal sealed record SnmpPdu(int RequestId, int ErrorStatus, int ErrorIndex,
    IReadOnlyList<(string Oid, SnmpValue Value)> Bindings);
