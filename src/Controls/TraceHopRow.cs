/*
 * Shows one trace hop as a bordered row of four single-line cells: TTL, address, round trip and
 * kind. TTL and address sit at fixed left positions. On every resize the kind cell is pinned to
 * the right edge, the round trip goes to its left, and the address stretches into the gap.
 * SetHostname later rewrites the address cell with the reverse name in front.
 */
namespace TalleTec.Controls;

/// <summary>One hop of a trace: TTL, address (then its name), round trip and kind.</summary>
internal sealed class TraceHopRow : Panel
{
    private readonly SingleLineLabel _address;
    private readonly string _addressText;

    public TraceHopRow(TraceHop hop)
    {
        Height = 28;
        Margin = new Padding(0, 0, 0, 4);
        BackColor = Theme.Surface;
        // Any kind other than "hop" or "ok" counts as a failure. "timeout" stays muted, other
        // failures show in danger colour, and a successful destination shows in accent.
        var failed = hop.Kind is not ("hop" or "ok");
        _addressText = hop.Address ?? "*";

        var ttl = Cell(hop.Ttl.ToString(), Theme.Mono(8.5f), Theme.Muted, 8, 28);
        _address = Cell(_addressText, Theme.Mono(8.5f), hop.Address is null ? Theme.Muted : Theme.Text, 40, 200);
        var rtt = Cell(hop.RoundtripMs is { } ms ? $"{ms} ms" : "—", Theme.Mono(8f), Theme.Accent, 0, 60);
        rtt.TextAlign = ContentAlignment.MiddleRight;
        var kind = Cell(hop.Kind, Theme.Ui(7.5f, FontStyle.Bold),
            hop.IsDestination && !failed ? Theme.Accent : failed && hop.Kind != "timeout" ? Theme.Danger : Theme.Muted, 0, 90);
        kind.TextAlign = ContentAlignment.MiddleRight;

        Controls.Add(ttl);
        Controls.Add(_address);
        Controls.Add(rtt);
        Controls.Add(kind);
        Resize += (_, _) =>
        {
            kind.Left = Math.Max(0, Width - kind.Width - 8);
            rtt.Left = Math.Max(0, kind.Left - rtt.Width - 8);
            // The address keeps at least 40 pixels even when the row is too narrow for all the
            // cells.
            _address.Width = Math.Max(40, rtt.Left - _address.Left - 8);
        };
        Paint += (_, e) =>
        {
            using var pen = new Pen(Theme.Border);
            e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        };
    }

    /// <summary>Shows the reverse name beside the address, e.g. "gw.netbench.test (10.77.0.1)".</summary>
    public void SetHostname(string hostname) => _address.Text = $"{hostname.TrimEnd('.')} ({_addressText})";

    private SingleLineLabel Cell(string text, Font font, Color color, int left, int width) => new()
    {
        Text = text, Left = left, Top = 0, Width = width, Height = Height, Font = font, ForeColor = color,
        TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent,
    };
}
