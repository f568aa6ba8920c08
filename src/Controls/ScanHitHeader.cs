/*
 * Lays out a strip of five bold, muted column headings (IP, NAME, MAC, VENDOR, PING) above the
 * results rows. It positions them from the same ScanHitLayout.Measure columns the rows use, and
 * repositions them on every resize. The vendor heading is hidden when the measured vendor column
 * has no width, and a one-pixel border line runs along the bottom edge, inset 8 px from each side.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TalleTec.Controls;

/// <summary>
/// Column header strip for the preview pane's results grid; lines up with each cell inside <see cref="ScanHitRow"/>.
/// </summary>
internal sealed class ScanHitHeader : Panel
{
    private readonly SingleLineLabel _ip;
    private readonly SingleLineLabel _name;
    private readonly SingleLineLabel _mac;
    private readonly SingleLineLabel _vendor;
    private readonly SingleLineLabel _ping;

    public ScanHitHeader()
    {
        Height = ScanHitLayout.HeaderHeight;
        Margin = new Padding(0, 0, 0, 2);
        BackColor = Theme.Background;

        _ip = Head("IP");
        _name = Head("NAME");
        _mac = Head("MAC");
        _vendor = Head("VENDOR");
        _ping = Head("PING");
        _ping.TextAlign = ContentAlignment.MiddleRight;

        Controls.Add(_ip);
        Controls.Add(_name);
        Controls.Add(_mac);
        Controls.Add(_vendor);
        Controls.Add(_ping);
        // Layout runs once now and again on each resize, so the headings follow the column widths
        // at any pane width.
        Resize += (_, _) => LayoutChildren();
        LayoutChildren();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(Theme.Border);
        // Math.Max keeps the line's end at x = 8 or beyond when the panel is narrower than 16 px.
        e.Graphics.DrawLine(pen, 8, Height - 1, Math.Max(8, Width - 8), Height - 1);
    }

    private void LayoutChildren()
    {
        ScanHitColumns c = ScanHitLayout.Measure(Width);
        // With IpWidth 100 and TagWidth 30, this heading is 100 + 4 + 30 = 134 px wide, covering
        // the badge column as well.
        Place(_ip, c.IpLeft, c.IpWidth + Gap + c.TagWidth);
        Place(_name, c.NameLeft, c.NameWidth);
        Place(_mac, c.MacLeft, c.MacWidth);
        _vendor.Visible = c.VendorWidth > 0;
        Place(_vendor, c.VendorLeft, c.VendorWidth);
        Place(_ping, c.PingLeft, c.PingWidth);
    }

    // The IP header absorbs the tag badge's width too, plus this gap between them.
    private const int Gap = 4;

    private static void Place(Control control, int left, int width)
    {
        control.Left = left;
        // A negative width from Measure is clamped to zero.
        control.Width = Math.Max(0, width);
    }

    private static SingleLineLabel Head(string text) => new()
    {
        Text = text,
        Top = 0,
        Height = ScanHitLayout.HeaderHeight,
        Font = Theme.Ui(7.5f, FontStyle.Bold),
        ForeColor = Theme.Muted,
        TextAlign = ContentAlignment.MiddleLeft,
        BackColor = Color.Transparent,
    };
}
