/*
 * Computes pixel geometry for scan-result rows. Widths of text-bearing columns are measured once
 * from sample strings in the theme fonts and cached in static properties. Measure(int) then places
 * the seven action buttons from the right edge inward and fits the IP, tag, name, MAC and ping
 * columns into what is left, returning every position as a ScanHitColumns.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TalleTec.Controls;

/// <summary>
/// Every Check row stays on one measured line. The fixed space on the right owns the action
/// cluster and lets the IP, tag, name, MAC, and ping columns share the remaining room
/// without overlapping.
/// </summary>
internal static class ScanHitLayout
{
	public const int RowHeight = 32;
	public const int HeaderHeight = 22;
	public const int MiniGap = 4;
	public const int Pad = 8;
	public const int Gap = 8;
	public const int TagWidth = 26;
	public const int PingWidth = 50;
	public const int NameMin = 80;

	public const string TraceLabel = "Trace route";
	public const string DnsLabel = "DNS lookup";
	public const string PortsLabel = "Port check";
	public const string SslLabel = "SSL";
	public const string SnmpLabel = "SNMP";
	public const string WakeLabel = "Wake on LAN";
	public const string WatchLabel = "Watch";
	public const string WatchingLabel = "Watching";

	/// <summary>
	/// Static initializers run in declaration order, so ActionFont must stay above the width
	/// properties that measure text with it.
	/// </summary>
	public static Font ActionFont { get; } = Theme.Ui(8f, FontStyle.Bold);
	public static int TraceWidth { get; } = ButtonWidth(TraceLabel);
	public static int DnsWidth { get; } = ButtonWidth(DnsLabel);
	public static int PortsWidth { get; } = ButtonWidth(PortsLabel);
	public static int SslWidth { get; } = ButtonWidth(SslLabel);
	public static int SnmpWidth { get; } = ButtonWidth(SnmpLabel);
	public static int WakeWidth { get; } = ButtonWidth(WakeLabel);
	/// <summary>
	/// Sized from WatchingLabel, the longer text, so either watch label fits.
	/// </summary>
	public static int WatchWidth { get; } = ButtonWidth(WatchingLabel);
	/// <summary>
	/// Widest dotted IPv4 address in the monospace font, never less than 112.
	/// </summary>
	public static int IpWidth { get; } = Measure("255.255.255.255", Theme.Mono(8.5f), 112);
	public static int MacColWidth { get; } = Measure("AA:BB:CC:DD:EE:FF", Theme.Mono(8f), 124);

	public static int ActionCluster =>
		TraceWidth + DnsWidth + PortsWidth + SslWidth + SnmpWidth + WakeWidth + WatchWidth + 24;

	public static int MinRowWidth =>
		Pad + IpWidth + Gap / 2 + TagWidth + Pad + NameMin + Pad + MacColWidth + Pad + PingWidth + 6 + ActionCluster + 4;

	/// <summary>
	/// Measured text width, at least 36, plus 10 pixels for the button's edges.
	/// </summary>
	public static int ButtonWidth(string text) => Measure(text, ActionFont, 36) + 10;

	/// <summary>
	/// From right to left, each button's left edge is the previous one's left minus MiniGap and its
	/// own width, and the ping column starts 6 pixels plus PingWidth left of Trace. From left to
	/// right, the IP sits at Pad, the tag follows after MiniGap and the name after Pad.
	/// </summary>
	public static ScanHitColumns Measure(int width)
	{
		const int left = Pad;
		int watchL = width - MiniGap - WatchWidth;
		int wakeL = watchL - MiniGap - WakeWidth;
		int snmpL = wakeL - MiniGap - SnmpWidth;
		int sslL = snmpL - MiniGap - SslWidth;
		int portsL = sslL - MiniGap - PortsWidth;
		int dnsL = portsL - MiniGap - DnsWidth;
		int traceL = dnsL - MiniGap - TraceWidth;
		int pingLabelL = traceL - 6 - PingWidth;
		const int ipLeft = left;
		int ipW = IpWidth;
		int tagLeft = ipLeft + ipW + MiniGap;
		int tagW = TagWidth;
		int nameLeft = tagLeft + tagW + Pad;

		int macW = MacColWidth;
		int available = pingLabelL - Pad - nameLeft;
		int nameW, macLeft, pingLabel, pingLabelW;
		// With enough room, extra space first widens the ping label up to 130 and then goes to the
		// name. With available 500 and a MAC width of 124, the label's 280 is clamped to 130 and
		// the name gets 500 - 8 - 124 - 8 - 130 = 230.
		if (available >= NameMin + Pad + macW + Pad + 64)
		{
			pingLabelW = Math.Clamp(available - NameMin - Pad - macW - Pad, 64, 130);
			nameW = available - Pad - macW - Pad - pingLabelW;
			macLeft = nameLeft + nameW + Pad;
			pingLabel = macLeft + macW + Pad;
		}
		else
		{
			// When there is too little room, the ping label gets zero width and sits at the ping
			// column's edge, and the name takes what is left after the MAC column, at least 40.
			pingLabelW = 0;
			pingLabel = pingLabelL;
			nameW = Math.Max(40, available - Pad - macW);
			macLeft = nameLeft + nameW + Pad;
			// When the MAC column would run into the ping column, it shrinks instead of
			// overlapping it.
			if (macLeft + macW > pingLabelL - 4)
			{
				macW = Math.Max(72, pingLabelL - Pad - nameLeft - 40 - Pad);
				nameW = Math.Max(40, available - Pad - macW);
				macLeft = nameLeft + nameW + Pad;
			}
		}

		return new ScanHitColumns(
			left, ipW, tagLeft, tagW, nameLeft, nameW, macLeft, macW, pingLabel, pingLabelW, pingLabelL,
			PingWidth, traceL, dnsL, portsL, sslL, snmpL, wakeL, watchL);
	}

	/// <summary>
	/// Single-line width of the sample with no padding, plus 2 and never below fallback; if
	/// measuring throws, fallback is returned.
	/// </summary>
	private static int Measure(string sample, Font font, int fallback)
	{
		try
		{
			var proposed = new Size(int.MaxValue, 20);
			var result = TextRenderer.MeasureText(
				sample, font, proposed, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
			return Math.Max(fallback, result.Width + 2);
		}
		catch
		{
			return fallback;
		}
	}
}
