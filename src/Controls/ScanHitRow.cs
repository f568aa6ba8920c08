/*
 * Shows one scan result as a bordered row of cells (IP, tag badge, hostname, MAC, vendor and
 * round-trip time) followed by action buttons, all placed from ScanHitLayout.Measure so they line
 * up with the header strip. The constructor copies the hit into fields, builds the controls, then
 * applies the watch, wake, name and MAC displays before the first layout. Later lookups feed
 * SetHostname and SetMac, which update the shown cells and raise DetailsChanged. Button clicks
 * raise events carrying the IP, or the row itself for wake. Matches filters rows by text, and
 * clicking a filled cell copies its value with a brief "Copied" note.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using TalleTec.Services;
using Timer = System.Windows.Forms.Timer;

namespace TalleTec.Controls;

/// <summary>
/// A single row in the preview pane's results grid. Kept table-shaped so it lines up with
/// <see cref="ScanHitHeader"/> above; the OUI vendor column is derived from the learned MAC.
/// </summary>
internal sealed class ScanHitRow : Panel
{
    /// <summary>
    /// Both the row and every cell and label use this height. The 24 px buttons at top 4 sit
    /// centred only because 4 + 24 + 4 = 32.
    /// </summary>
    public const int RowHeight = 32;

    /// <summary>
    /// The string events carry this row's IP. WakeRequested and DetailsChanged pass the row itself,
    /// so a handler can read Mac, call ToHit or answer through FlashWake.
    /// </summary>
    public event Action<string>? WatchRequested;
    public event Action<string>? TraceRequested;
    public event Action<string>? DnsRequested;
    public event Action<string>? PortsRequested;
    public event Action<string>? SslRequested;
    public event Action<string>? SnmpRequested;
    public event Action<ScanHitRow>? WakeRequested;
    public event Action<ScanHitRow>? DetailsChanged;

    private readonly SingleLineLabel _ip;
    private readonly SingleLineLabel _hostname;
    private readonly SingleLineLabel _mac;
    private readonly SingleLineLabel _oui;
    private readonly Label _tag;
    private readonly Label _rtt;
    private readonly Button _watch;
    private readonly Button _trace;
    private readonly Button _dns;
    private readonly Button _ports;
    private readonly Button _ssl;
    private readonly Button _snmp;
    private readonly Button _wake;
    // One tooltip for every cell and button: setting a control's tip again replaces its text.
    private readonly ToolTip _tip = new();
    /// <summary>
    /// These three are copied from the hit once and never change; ToHit hands them back together
    /// with the current MAC and name.
    /// </summary>
    private readonly bool _self;
    private readonly bool _gateway;
    private readonly long _roundtripMs;
    /// <summary>
    /// Mirrors the last SetWatching call and stops a watch click from raising WatchRequested again.
    /// </summary>
    private bool _watching;
    private string? _macValue;
    private string? _hostnameValue;
    /// <summary>
    /// Set only by ApplyMacDisplay from _macValue; it feeds both the vendor cell and Matches.
    /// </summary>
    private string? _vendor;

    /// <summary>
    /// The address this row answered for, untouched.
    /// </summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Ip { get; }

    // The learned MAC, if any.
    public string? Mac => _macValue;

    /// <summary>
    /// Rebuilds the <see cref="ScanHit"/> this row displays, for the few jobs (opening the full
    /// inspector) that want the whole row back rather than a couple of its columns.
    /// </summary>
    public ScanHit ToHit() =>
        new(Ip, _roundtripMs, _self, _gateway, _macValue, _hostnameValue);

    public ScanHitRow(ScanHit hit, bool watching)
    {
        Ip = hit.Ip;
        Height = RowHeight;
        Margin = new Padding(0, 0, 0, 4);
        BackColor = Theme.Surface;
        DoubleBuffered = true;

        _macValue = hit.Mac;
        // A hostname equal to the IP, ignoring case, is stored as null, so the name cell shows a
        // dash rather than repeating the address.
        _hostnameValue = string.Equals(hit.Hostname, hit.Ip, StringComparison.OrdinalIgnoreCase)
            ? null
            : hit.Hostname;
        _self = hit.IsSelf;
        _gateway = hit.IsGateway;
        _roundtripMs = hit.RoundtripMs;

        _ip = Cell(hit.Ip, Theme.Mono(8.5f), Theme.Text, ContentAlignment.MiddleLeft);
        _ip.Cursor = Cursors.Hand;
        // The copied value is Ip, not the label text, so a click while "Copied" shows still copies
        // the address.
        _ip.Click += (_, _) => Copy(_ip, Ip);
        _tip.SetToolTip(_ip, "Click to copy IP");

        // Created blank; ApplyNameDisplay and ApplyMacDisplay fill this cell and the next two at
        // the end of the constructor.
        _hostname = Cell("", Theme.Ui(8f), Theme.Text, ContentAlignment.MiddleLeft);
        _hostname.Cursor = Cursors.Hand;
        _hostname.Click += (_, _) =>
        {
            // Ignored while no name is known, so the dash placeholder is never copied.
            if (!string.IsNullOrWhiteSpace(_hostnameValue)) Copy(_hostname, _hostnameValue!);
        };

        _mac = Cell("", Theme.Mono(8f), Theme.Text, ContentAlignment.MiddleLeft);
        _mac.Cursor = Cursors.Hand;
        _mac.Click += (_, _) =>
        {
            if (!string.IsNullOrWhiteSpace(_macValue)) Copy(_mac, _macValue!);
        };

        _oui = Cell("", Theme.Ui(8f), Theme.Muted, ContentAlignment.MiddleLeft);
        _oui.Cursor = Cursors.Hand;
        _oui.Click += (_, _) =>
        {
            if (!string.IsNullOrWhiteSpace(_vendor)) Copy(_oui, _vendor!);
        };

        // Shows "you" for this machine, else "gw" for the gateway, else nothing, so a hit flagged
        // as both reads "you". Matches also searches this text.
        _tag = new Label
        {
            AutoSize = false,
            Top = 0,
            Height = RowHeight,
            Width = ScanHitLayout.TagWidth,
            Text = hit.IsSelf ? "you" : hit.IsGateway ? "gw" : "",
            Font = Theme.Ui(7.5f, FontStyle.Bold),
            ForeColor = Theme.Accent,
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Color.Transparent,
        };
        _rtt = new Label
        {
            AutoSize = false,
            Width = ScanHitLayout.PingWidth,
            Height = RowHeight,
            Top = 0,
            Text = $"{hit.RoundtripMs} ms",
            Font = Theme.Mono(8f),
            ForeColor = Theme.Accent,
            TextAlign = ContentAlignment.MiddleRight,
            BackColor = Color.Transparent,
        };

        // Centres the 24 px buttons in the 32 px row: 4 above, 24 button, 4 below.
        const int actionTop = 4;
        // Built by hand rather than through ActionButton, because SetWatching owns its text,
        // colours and enabled state.
        _watch = new Button
        {
            Width = ScanHitLayout.WatchWidth,
            Height = 24,
            Top = actionTop,
            FlatStyle = FlatStyle.Flat,
            Font = ScanHitLayout.ActionFont,
            TabStop = false,
            Cursor = Cursors.Hand,
            Padding = new Padding(0),
        };
        _watch.FlatAppearance.BorderSize = 0;
        // Besides the disabled state, this flag check keeps a click from raising WatchRequested
        // while the row is already watched.
        _watch.Click += (_, _) => { if (!_watching) WatchRequested?.Invoke(Ip); };

        _trace = ActionButton(ScanHitLayout.TraceLabel, ScanHitLayout.TraceWidth, actionTop);
        _trace.Click += (_, _) => TraceRequested?.Invoke(Ip);

        _dns = ActionButton(ScanHitLayout.DnsLabel, ScanHitLayout.DnsWidth, actionTop);
        _dns.Click += (_, _) => DnsRequested?.Invoke(Ip);

        _ports = ActionButton(ScanHitLayout.PortsLabel, ScanHitLayout.PortsWidth, actionTop);
        _ports.Click += (_, _) => PortsRequested?.Invoke(Ip);

        _ssl = ActionButton(ScanHitLayout.SslLabel, ScanHitLayout.SslWidth, actionTop);
        _ssl.Click += (_, _) => SslRequested?.Invoke(Ip);

        _snmp = ActionButton(ScanHitLayout.SnmpLabel, ScanHitLayout.SnmpWidth, actionTop);
        _snmp.Click += (_, _) => SnmpRequested?.Invoke(Ip);

        _wake = ActionButton(ScanHitLayout.WakeLabel, ScanHitLayout.WakeWidth, actionTop);
        _wake.Click += (_, _) => WakeRequested?.Invoke(this);

        Controls.Add(_ip);
        Controls.Add(_tag);
        Controls.Add(_hostname);
        Controls.Add(_mac);
        Controls.Add(_oui);
        Controls.Add(_rtt);
        Controls.Add(_trace);
        Controls.Add(_dns);
        Controls.Add(_ports);
        Controls.Add(_ssl);
        Controls.Add(_snmp);
        Controls.Add(_wake);
        Controls.Add(_watch);

        // These must run after every control exists; ApplyMacDisplay also sets _vendor, which
        // Matches reads.
        SetWatching(watching);
        ApplyWakeButton();
        ApplyNameDisplay();
        ApplyMacDisplay();

        Resize += (_, _) => LayoutChildren();
        LayoutChildren();
    }

    public void SetWatching(bool watching)
    {
        _watching = watching;
        _watch.Text = watching ? ScanHitLayout.WatchingLabel : ScanHitLayout.WatchLabel;
        _watch.ForeColor = watching ? Theme.Accent : Theme.Background;
        _watch.BackColor = watching ? Color.Transparent : Theme.Accent;
        // Once disabled, the button can only return to "Watch" through another SetWatching(false)
        // call.
        _watch.Enabled = !watching;
        _tip.SetToolTip(_watch, watching ? "Already on Watch" : "Add to Watch");
    }

    // Blank answers and the bare IP echoed back are ignored, so an empty second lookup never
    // clears a name that is already shown.
    public void SetHostname(string? hostname)
    {
        if (string.IsNullOrWhiteSpace(hostname)) return;
        if (string.Equals(hostname, Ip, StringComparison.OrdinalIgnoreCase)) return;

        // Whitespace and trailing dots are stripped in that order, so " nas.home. " becomes
        // "nas.home." and then "nas.home".
        _hostnameValue = hostname.Trim().TrimEnd('.');
        ApplyNameDisplay();
        // Raised even when the new name equals the one already shown; there is no equality check.
        DetailsChanged?.Invoke(this);
    }

    // A MAC once learned is not replaced.
    public void SetMac(string? mac)
    {
        if (string.IsNullOrWhiteSpace(mac) || !string.IsNullOrEmpty(_macValue)) return;
        _macValue = mac;
        ApplyMacDisplay();
        // Rechecked because a newly learned MAC that TryParseMac accepts turns the wake button on.
        ApplyWakeButton();
        DetailsChanged?.Invoke(this);
    }

    /// <summary>
    /// Lets a WakeRequested handler report a result on the wake button for 900 ms.
    /// </summary>
    public void FlashWake(string text) => Flash(_wake, text, Theme.Accent);

    public bool Matches(string query)
    {
        // An empty or whitespace query matches every row. Otherwise the IP, name, tag and vendor
        // are searched before the MAC.
        if (string.IsNullOrWhiteSpace(query)) return true;
        query = query.Trim();

        if (Ip.Contains(query, StringComparison.OrdinalIgnoreCase)) return true;
        if (!string.IsNullOrEmpty(_hostnameValue) &&
            _hostnameValue.Contains(query, StringComparison.OrdinalIgnoreCase)) return true;
        if (!string.IsNullOrEmpty(_tag.Text) &&
            _tag.Text.Contains(query, StringComparison.OrdinalIgnoreCase)) return true;
        if (!string.IsNullOrEmpty(_vendor) &&
            _vendor.Contains(query, StringComparison.OrdinalIgnoreCase)) return true;
        if (string.IsNullOrEmpty(_macValue)) return false;

        if (_macValue.Contains(query, StringComparison.OrdinalIgnoreCase)) return true;
        // Separators are dropped from both sides: query "cc-dd" becomes "ccdd", which is found in
        // "AA:BB:CC:DD:EE:FF" as "AABBCCDDEEFF" ignoring case. A loose query shorter than 2
        // characters only matches through the plain Contains above.
        var macLoose = _macValue.Replace(":", "", StringComparison.Ordinal)
            .Replace("-", "", StringComparison.Ordinal);
        var queryLoose = query.Replace(":", "", StringComparison.Ordinal)
            .Replace("-", "", StringComparison.Ordinal);
        return queryLoose.Length >= 2 &&
            macLoose.Contains(queryLoose, StringComparison.OrdinalIgnoreCase);
    }

    protected override void Dispose(bool disposing)
    {
        // The tooltip is not in Controls, so base.Dispose does not release it; it is disposed
        // here.
        if (disposing) _tip.Dispose();
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(Theme.Border);
        // Width - 1 and Height - 1 keep the right and bottom edges inside the row, since
        // DrawRectangle covers one pixel more than the given size.
        e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }

    private void LayoutChildren()
    {
        ScanHitColumns c = ScanHitLayout.Measure(Width);
        // Unlike the header, the IP cell gets only IpWidth; the tag badge has its own column.
        Place(_ip, c.IpLeft, c.IpWidth);
        Place(_tag, c.TagLeft, c.TagWidth);
        Place(_hostname, c.NameLeft, c.NameWidth);
        Place(_mac, c.MacLeft, c.MacWidth);
        // Hidden when Measure leaves no vendor width, matching the header's vendor heading.
        _oui.Visible = c.VendorWidth > 0;
        Place(_oui, c.VendorLeft, c.VendorWidth);
        Place(_rtt, c.PingLeft, c.PingWidth);
        // Buttons keep the widths set at construction; only their left edges move.
        _trace.Left = c.TraceLeft;
        _dns.Left = c.DnsLeft;
        _ports.Left = c.PortsLeft;
        _ssl.Left = c.SslLeft;
        _snmp.Left = c.SnmpLeft;
        _wake.Left = c.WakeLeft;
        _watch.Left = c.WatchLeft;
    }

    private static void Place(Control control, int left, int width)
    {
        control.Left = left;
        control.Width = Math.Max(0, width);
    }

    private void ApplyNameDisplay()
    {
        // Whitespace-only names count as absent and show a muted dash, with the tip text emptied.
        var present = !string.IsNullOrWhiteSpace(_hostnameValue);
        _hostname.Text = present ? _hostnameValue! : "—";
        _hostname.ForeColor = present ? Theme.Text : Theme.Muted;
        _tip.SetToolTip(_hostname, present ? "Click to copy name" : "");
    }

    private void ApplyMacDisplay()
    {
        // Recomputed on every call from _macValue, which is passed even when null.
        _vendor = OuiVendor.Lookup(_macValue);

        var present = !string.IsNullOrEmpty(_macValue);
        _mac.Text = present ? _macValue! : "—";
        _mac.ForeColor = present ? Theme.Text : Theme.Muted;
        _tip.SetToolTip(_mac, present ? "Click to copy MAC" : "");

        var hasVendor = !string.IsNullOrEmpty(_vendor);
        _oui.Text = hasVendor ? _vendor! : "—";
        _oui.ForeColor = hasVendor ? Theme.Text : Theme.Muted;
        _tip.SetToolTip(_oui, hasVendor ? "Click to copy vendor" : "");
    }

    private void ApplyWakeButton()
    {
        // The row for this machine never shows wake. Other rows show it dimmed and disabled until
        // TryParseMac accepts the MAC.
        if (_self)
        {
            _wake.Visible = false;
            return;
        }
        _wake.Visible = true;
        bool ready = WakeOnLanService.TryParseMac(_macValue, out _);
        _wake.Enabled = ready;
        _wake.ForeColor = ready ? Theme.Muted : Theme.Border;
        _tip.SetToolTip(_wake, ready ? "Wake on LAN · send a magic packet" : "Wake on LAN · MAC not known yet");
    }

    /// <summary>
    /// The text and colour are restored after 900 ms. The timer stops and disposes itself on its
    /// first tick, so each flash is one-shot. While a flash shows, Tag keeps the text and colour
    /// from before it, so a second flash restores those and not the first flash's.
    /// </summary>
    private void Flash(Button button, string text, Color color)
    {
        // A tuple in Tag means a flash is running; any other Tag falls back to the button's
        // current text and colour.
        var (previous, previousColor) = button.Tag as (string, Color)? ?? (button.Text, button.ForeColor);
        button.Tag = (previous, previousColor);
        button.Text = text;
        button.ForeColor = color;
        var timer = new Timer { Interval = 900 };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            timer.Dispose();
            // The row may be gone before 900 ms pass, so the restore is skipped for a disposed
            // button.
            if (!button.IsDisposed)
            {
                button.Text = previous;
                button.ForeColor = previousColor;
                button.Tag = null;
            }
        };
        timer.Start();
    }

    private void Copy(Label label, string text)
    {
        try
        {
            // The clipboard is written first, so a refused copy leaves the label untouched and
            // shows no "Copied".
            Clipboard.SetText(text);
            var previous = label.Text;
            var color = label.ForeColor;
            label.Text = "Copied";
            label.ForeColor = Theme.Accent;
            // Each click starts its own one-shot 900 ms timer that stops and disposes itself on
            // its tick.
            var timer = new Timer { Interval = 900 };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                timer.Dispose();
                // This checks the row rather than the label, since the label is disposed with the
                // row. Only a cell still showing "Copied" is put back: a second click's timer, whose
                // previous text is "Copied", finds the value back already, and a value set meanwhile
                // stays.
                if (!IsDisposed && label.Text == "Copied")
                {
                    label.Text = previous;
                    label.ForeColor = color;
                }
            };
            timer.Start();
        }
        catch
        {
            // Clipboard can refuse (locked session, remote desktop) - better silent than crashing.
        }
    }

    private static SingleLineLabel Cell(string text, Font font, Color color, ContentAlignment align) => new()
    {
        Text = text,
        Top = 0,
        Height = RowHeight,
        Font = font,
        ForeColor = color,
        TextAlign = align,
        BackColor = Color.Transparent,
    };

    /// <summary>
    /// Flat, borderless, muted buttons with a hover background. TabStop false keeps them out of the
    /// keyboard tab order.
    /// </summary>
    private static Button ActionButton(string text, int width, int top)
    {
        var b = new Button
        {
            Text = text,
            Width = width,
            Height = 24,
            Top = top,
            FlatStyle = FlatStyle.Flat,
            Font = ScanHitLayout.ActionFont,
            ForeColor = Theme.Muted,
            BackColor = Color.Transparent,
            TabStop = false,
            Cursor = Cursors.Hand,
            Padding = new Padding(0),
        };
        b.FlatAppearance.BorderSize = 0;
        b.FlatAppearance.MouseOverBackColor = Theme.SurfaceHover;
        return b;
    }
}
