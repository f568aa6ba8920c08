/*
 * Declares immutable, value-equal record types that carry the results of port checks and the
 * settings and results of SNMP queries; they hold only data and have no behaviour of their own.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing.Text;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Timers;
using SysTimer = System.Timers.Timer;
using Microsoft.Win32;
using System.Windows.Forms;

namespace TalleTec
{
    /// <summary>
    /// RoundtripMs is nullable, so a result can be built without any round-trip time.
    /// </summary>
    internal sealed record PortCheckResult(int Port, string Name, bool Open, long? RoundtripMs, string Status);
    internal sealed record SnmpTarget(string Host, int Port, string Community, SnmpVersionKind Version, string WalkOid);
    internal sealed record SnmpBinding(string Oid, string Type, string Value, string Display, string Name);
    /// <summary>
    /// Every field is a string, uptime included, so values are stored exactly as given.
    /// </summary>
    internal sealed record SnmpSystemInfo(string Name, string Description, string ObjectId, string Uptime, string Contact, string Location);
}
