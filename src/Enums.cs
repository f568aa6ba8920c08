/*
 * Declares enums whose members take implicit values counting up from zero in listed order.
 */
namespace TalleTec
{
    /// <summary>
    /// V2c is zero, so it is the default.
    /// </summary>
    internal enum SnmpVersionKind { V2c, V1 }
    internal enum DnsCheckLevel { Ok, Warn, Fail }
    internal enum TrayBadge { Idle, Ok, Warn, Down }

    internal enum SwitchPortKind { Copper, Fiber, Lag }
    internal enum SwitchPortRole { Down, Empty, Access, Shared, Uplink }
}
