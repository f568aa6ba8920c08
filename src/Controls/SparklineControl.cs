/*
 * Draws a row of ping samples as an anti-aliased polyline scaled to the highest successful round
 * trip. A failed sample gets a short red tick at its x position instead of a point. SetSamples
 * copies the list and repaints.
 */
using System.Drawing.Drawing2D;

namespace TalleTec.Controls;

/// <summary>A small line of recent round trips; failed pings show as red ticks at the bottom.</summary>
internal sealed class SparklineControl : Control
{
    private IReadOnlyList<PingSample> _samples = Array.Empty<PingSample>();

    public SparklineControl()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        TabStop = false;
    }

    public void SetSamples(IReadOnlyList<PingSample> samples)
    {
        // Copying to an array means later changes to the caller's list do not change what is
        // painted.
        _samples = samples.ToArray();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (_samples.Count == 0 || Width < 4 || Height < 4) return;
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The scale keeps at least 10 ms so a quiet LAN does not look jumpy.
        var max = Math.Max(10, _samples.Where(s => s.Success).Select(s => s.RoundtripMs ?? 0).DefaultIfEmpty(0).Max());
        // Samples are spread evenly from x=1 to x=Width-1; for example, 5 samples in a 102-pixel
        // control give a step of 25. A single sample gets step 0.
        var step = _samples.Count == 1 ? 0f : (Width - 2f) / (_samples.Count - 1);
        var points = new List<PointF>();
        using var fail = new Pen(Theme.Danger, 1.5f);
        for (var i = 0; i < _samples.Count; i++)
        {
            var x = 1 + i * step;
            var sample = _samples[i];
            if (!sample.Success)
            {
                g.DrawLine(fail, x, Height - 1, x, Height - 5);
                continue;
            }
            // A round trip of 0 sits at Height-2 and the scale maximum at 2; for example, Height
            // 20, max 40 and 20 ms give y = 18 - 16*0.5 = 10.
            var y = Height - 2 - (Height - 4) * (float)(sample.RoundtripMs ?? 0) / max;
            points.Add(new PointF(x, y));
        }
        using var line = new Pen(Theme.Accent, 1.5f);
        if (points.Count > 1) g.DrawLines(line, points.ToArray());
        else if (points.Count == 1) g.DrawEllipse(line, points[0].X - 1, points[0].Y - 1, 2, 2);
    }
}
