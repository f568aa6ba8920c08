/*
 * Holds an immutable set of integer column positions and widths, compared by value as a record
 * struct.
 */
using System.Windows.Forms;
namespace TalleTec.Controls;
/// <summary>
/// The last seven columns carry only a left position, with no width.
/// </summary>
internal readonly record struct ScanHitColumns(int IpLeft, int IpWidth, int TagLeft, int TagWidth, int NameLeft, int NameWidth, int MacLeft, int MacWidth, int VendorLeft, int VendorWidth, int PingLeft, int PingWidth, int TraceLeft, int DnsLeft, int PortsLeft, int SslLeft, int SnmpLeft, int WakeLeft, int WatchLeft);
