/*
 * Shows one monitored host as a fixed-height row and keeps a list of at most 24 ping samples. Bind
 * sets the host and display text and wipes the history when the host changes. Seed can then
 * back-fill from earlier samples, and Apply appends each new one. Both match hosts
 * case-insensitively and do nothing for a row not marked pingable. LayoutChildren pins the status
 * to the right edge and fits the value field around the sparkline, rerunning on every resize and
 * rebind.
 */
namespace TalleTec.Controls;

// One host pinned to the Connection Monitor: the tag on the left, the value (click to copy), a
// sparkline of recent pings for hosts that can be pinged, and the latest ping status on the right.
internal sealed class MonitorPinRow : Panel
{
    /// <summary>
    /// The label and status heights reuse this so their text centres vertically in the row.
    /// </summary>
    public const int RowHeight = 34;

    private readonly Label _tag;
    private readonly SingleLineLabel _value;
    private readonly SparklineControl _spark;
    private readonly SingleLineLabel _status;
    private readonly ToolTip _tip = new();
    /// <summary>
    /// Newest sample last; handed to the sparkline after every change.
    /// </summary>
    private readonly List<PingSample> _recent = new();
    private string _host = "";
    /// <summary>
    /// When false, Seed and Apply drop samples and the sparkline is hidden.
    /// </summary>
    private bool _pingable;

    public string Host => _host;

    public MonitorPinRow(string tag)
    {
        Height = RowHeight;
        Margin = new Padding(0, 0, 0, 6);
        BackColor = Theme.Surface;
        DoubleBuffered = true;

        _tag = new Label
        {
            AutoSize = false, Left = 8, Top = 0, Width = 28, Height = RowHeight, Text = tag,
            Font = Theme.Ui(7.5f, FontStyle.Bold), ForeColor = Theme.Accent, TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Color.Transparent
        };

        _value = new SingleLineLabel
        {
            Left = 38, Top = 0, Height = RowHeight, Font = Theme.Mono(8.5f), ForeColor = Theme.Text,
            TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent, Cursor = Cursors.Hand
        };
        _value.Click += (_, _) => CopyValue();

        _spark = new SparklineControl { Top = 8, Width = 64, Height = 18 };

        _status = new SingleLineLabel
        {
            Width = 72, Height = RowHeight, Top = 0, Font = Theme.Mono(8), ForeColor = Theme.Muted,
            TextAlign = ContentAlignment.MiddleRight, BackColor = Color.Transparent
        };

        Controls.Add(_tag);
        Controls.Add(_value);
        Controls.Add(_spark);
        Controls.Add(_status);
        Resize += (_, _) => LayoutChildren();
        LayoutChildren();
    }

    public void Bind(string host, bool pingable, string display)
    {
        // Null becomes "", and trimming makes " host" and "host" the same row.
        var normalized = host?.Trim() ?? "";
        // The same host in a different letter case keeps its history; only a real change clears
        // the samples and shows "…" while a ping is pending.
        if (!string.Equals(_host, normalized, StringComparison.OrdinalIgnoreCase))
        {
            _recent.Clear();
            _spark.SetSamples(Array.Empty<PingSample>());
            _status.Text = pingable ? "…" : "";
            _status.ForeColor = Theme.Muted;
        }

        _host = normalized;
        _pingable = pingable;
        _spark.Visible = pingable;
        _value.Text = string.IsNullOrWhiteSpace(display) ? "—" : display;
        // Placeholder texts are greyed out; CopyValue refuses these same strings.
        _value.ForeColor = _value.Text is "—" or "Unavailable" or "Looking up…" ? Theme.Muted : Theme.Text;
        _tip.SetToolTip(_value, pingable ? "Click to copy · live ping" : "Click to copy");
        LayoutChildren();
    }

    // Fills the row from samples already collected for this host. Only into an empty row, and
    // only once.
    public void Seed(IReadOnlyList<PingSample> samples)
    {
        // Skipped once the row holds samples, so it cannot duplicate ones that Apply has already
        // added.
        if (!_pingable || _recent.Count > 0 || samples.Count == 0 || string.IsNullOrWhiteSpace(_host)) return;

        // The last 24 are taken before filtering by host: if 30 samples arrive and 10 of the last
        // 24 are for this host, the row gets those 10.
        foreach (var sample in samples.TakeLast(24))
            if (string.Equals(sample.Host, _host, StringComparison.OrdinalIgnoreCase)) _recent.Add(sample);

        _spark.SetSamples(_recent);
        if (_recent.Count > 0)
        {
            _status.Text = _recent[^1].Status;
            _status.ForeColor = _recent[^1].Success ? Theme.Accent : Theme.Danger;
        }
    }

    public void Apply(PingSample sample)
    {
        if (!_pingable || !string.Equals(sample.Host, _host, StringComparison.OrdinalIgnoreCase)) return;

        _recent.Add(sample);
        // With 24 stored, the 25th sample gives an excess of 1 and the oldest is dropped, keeping
        // the window at 24.
        var excess = _recent.Count - 24;
        if (excess > 0) _recent.RemoveRange(0, excess);
        _spark.SetSamples(_recent);
        _status.Text = sample.Status;
        _status.ForeColor = sample.Success ? Theme.Accent : Theme.Danger;
    }

    protected override void Dispose(bool disposing)
    {
        // The ToolTip is not in Controls, so the base Dispose would not release it.
        if (disposing) _tip.Dispose();
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(Theme.Border);
        // Width-1 and Height-1 keep the right and bottom lines inside the painted area.
        e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }

    private void LayoutChildren()
    {
        // At width 300: status at 220, sparkline at 220-64-6=150, value 150-38-4=108 wide; without
        // the sparkline the value is 178 wide. The 40 floor keeps a narrow row from giving the
        // value a negative width.
        _status.Left = Math.Max(0, Width - _status.Width - 8);
        // The sparkline sits just left of the ping, and the value field gives way to it.
        if (_spark.Visible)
        {
            _spark.Left = _status.Left - _spark.Width - 6;
            _value.Width = Math.Max(40, _spark.Left - _value.Left - 4);
        }
        else
        {
            _value.Width = Math.Max(40, _status.Left - _value.Left - 4);
        }
    }

    private void CopyValue()
    {
        var value = _value.Text;
        // "Copied" is refused so a click during the feedback does not copy the word itself.
        if (string.IsNullOrWhiteSpace(value) || value is "—" or "Unavailable" or "Looking up…" or "Copied") return;
        try
        {
            // If setting the clipboard throws, the empty catch leaves the label as it was.
            Clipboard.SetText(value);
            var previous = _value.Text;
            var previousColor = _value.ForeColor;
            _value.Text = "Copied";
            _value.ForeColor = Theme.Accent;
            // A WinForms timer ticks on the UI thread, so the tick handler may touch the labels
            // directly.
            var timer = new System.Windows.Forms.Timer { Interval = 900 };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                timer.Dispose();
                // The row may be disposed before the 900 ms tick, so the restore is skipped then; so it
                // is when Bind has shown a new value meanwhile.
                if (!IsDisposed && _value.Text == "Copied") { _value.Text = previous; _value.ForeColor = previousColor; }
            };
            timer.Start();
        }
        catch
        {
        }
    }
}
