/*
 * Shows CPU and RAM use as two small arc gauges side by side, each with a tooltip. Apply passes
 * the percentages from a SystemMetrics to each UsageGaugeControl and rebuilds both tooltip texts.
 * Each gauge treats NaN as "not ready", clamps other values to 0–100 and skips repaints for
 * changes smaller than 0.4 points. OnPaint draws a 270-degree track, a colored arc in proportion
 * to the value, and the caption and value text to the right of the ring.
 */
using System.Drawing.Drawing2D;
using TalleTec.Services;

namespace TalleTec.Controls;

/// <summary>
/// A pair of small CPU and RAM gauges with tooltips.
/// </summary>
internal sealed class UsageGaugesControl : Panel
{
    private readonly UsageGaugeControl _cpu = new("CPU");
    private readonly UsageGaugeControl _ram = new("RAM");
    private readonly ToolTip _tip = new();

    public UsageGaugesControl()
    {
        Height = 28;
        Width = 130;
        BackColor = Color.Transparent;
        TabStop = false;
        DoubleBuffered = true;
        _cpu.Left = 0;
        // 68 is the gauge's preferred width of 62 plus a 6-pixel gap.
        _ram.Left = 68;
        Controls.Add(_cpu);
        Controls.Add(_ram);
    }

    public void Apply(SystemMetrics metrics)
    {
        _cpu.SetValue(metrics.CpuPercent);
        _ram.SetValue(metrics.RamPercent);
        // The CPU tooltip depends on HasCpu, while the RAM tooltip checks RamPercent for NaN.
        _tip.SetToolTip(_cpu, metrics.HasCpu ? $"CPU {metrics.CpuPercent:0}%" : "CPU · measuring…");
        _tip.SetToolTip(_ram, float.IsNaN(metrics.RamPercent)
            ? "RAM unavailable"
            : $"RAM {FormatBytes(metrics.RamUsedBytes)} / {FormatBytes(metrics.RamTotalBytes)} ({metrics.RamPercent:0}%)");
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _tip.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Uses binary units. For example, 8.5 GiB gives "8.5 GB", 16 GiB gives "16 GB" because ten or
    /// more drops the decimal, and 512 MiB gives "512 MB".
    /// </summary>
    private static string FormatBytes(ulong bytes)
    {
        const double gigabyte = 1024d * 1024d * 1024d;
        const double megabyte = 1024d * 1024d;
        if (bytes >= gigabyte)
        {
            double gigabytes = bytes / gigabyte;
            return gigabytes >= 10d ? $"{gigabytes:0} GB" : $"{gigabytes:0.0} GB";
        }

        return $"{bytes / megabyte:0} MB";
    }
}

/// <summary>
/// A single arc gauge with a caption and a percentage.
/// </summary>
internal sealed class UsageGaugeControl : Control
{
    public const int PreferredWidth = 62;
    public const int PreferredHeight = 28;

    private readonly string _caption;
    private float _percent;
    /// <summary>
    /// False until a value other than NaN arrives. While false, the gauge draws only the track and
    /// a dash.
    /// </summary>
    private bool _ready;
    private readonly Font _captionFont = Theme.Ui(6.5F, FontStyle.Bold);
    private readonly Font _valueFont = Theme.Ui(8F, FontStyle.Bold);

    public UsageGaugeControl(string caption)
    {
        _caption = caption;
        SetStyle(ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw
            | ControlStyles.SupportsTransparentBackColor
            | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer, true);
        Size = new Size(PreferredWidth, PreferredHeight);
        BackColor = Color.Transparent;
        TabStop = false;
    }

    public void SetValue(float percent)
    {
        bool ready = !float.IsNaN(percent);
        float value = ready ? Math.Clamp(percent, 0F, 100F) : 0F;
        // For example, moving from 50 to 50.3 skips the repaint, while a change from NaN to 0
        // repaints because readiness changed.
        if (ready == _ready && Math.Abs(_percent - value) < 0.4F)
        {
            return;
        }

        _ready = ready;
        _percent = value;
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _captionFont.Dispose();
            _valueFont.Dispose();
        }

        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

        using (var background = new SolidBrush(Theme.Background))
        {
            graphics.FillRectangle(background, ClientRectangle);
        }

        // At Height 28, thickness is about 2.33 and diameter is min(24, 22) = 22. The ring starts
        // 3 pixels down and is shrunk by half the thickness on each side, to about 19.7 pixels, so
        // the centered pen stroke stays inside the square.
        float thickness = Math.Max(2F, Height / 12F);
        float diameter = Math.Min(Height - 4, 22F);
        var ring = new RectangleF(thickness * 0.5F, (Height - diameter) / 2F, diameter, diameter);
        ring.Inflate(-thickness * 0.5F, -thickness * 0.5F);

        using (var track = new Pen(Theme.Border, thickness) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            // GDI+ measures angles clockwise from the positive x-axis, so the arc runs from the
            // lower left over the top to the lower right and leaves a 90-degree gap at the bottom.
            graphics.DrawArc(track, ring, 135F, 270F);
        }

        Color color = GaugeColor(_ready ? _percent : 0F);
        // At 0.4 or below the fill is skipped so the round caps do not leave a dot. At 50 the
        // sweep is 135 degrees.
        if (_ready && _percent > 0.4F)
        {
            using var fill = new Pen(color, thickness) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            graphics.DrawArc(fill, ring, 135F, 270F * (_percent / 100F));
        }

        // At the preferred size, the text starts at 26 and is 36 wide, and half is 14. The caption
        // is bottom-aligned above the middle, and the value is top-aligned below it.
        int textLeft = (int)Math.Ceiling(diameter + 4F);
        int textWidth = Math.Max(8, Width - textLeft);
        int half = Height / 2;
        TextRenderer.DrawText(
            graphics,
            _caption,
            _captionFont,
            new Rectangle(textLeft, 1, textWidth, half - 1),
            Theme.Muted,
            TextFormatFlags.Left | TextFormatFlags.Bottom | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        TextRenderer.DrawText(
            graphics,
            _ready ? $"{_percent:0}%" : "—",
            _valueFont,
            new Rectangle(textLeft, half - 1, textWidth, half),
            _ready ? color : Theme.Muted,
            TextFormatFlags.Left | TextFormatFlags.Top | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
    }

    /// <summary>
    /// Values of 90 and above use Danger, 75 up to 90 use Warning, and anything lower uses Accent.
    /// A gauge that is not ready passes 0, but its dash is drawn in Muted.
    /// </summary>
    private static Color GaugeColor(float percent)
    {
        if (percent >= 90F)
        {
            return Theme.Danger;
        }

        return percent >= 75F ? Theme.Warning : Theme.Accent;
    }
}
