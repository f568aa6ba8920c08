namespace TalleTec.Services;

/// <summary>Value at an SNMP OID: its type, raw value and display form.</summary>
internal readonly record struct SnmpValue(string Type, string Value, string Display)
{
    /// <summary>
    /// Keeps the type but leaves Value and Display empty.
    /// </summary>
    public static SnmpValue Missing(string type) => new(type, "", "");

    /// <summary>Sentinel for a walk that ran past the end of the MIB.</summary>
    public static SnmpValue EndOfMib { get; } = new("endOfMibView", "", "");
}
