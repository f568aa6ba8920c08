/*
 * Replaces the professional ToolStrip renderer's background, border, item highlight, text colour
 * and separator steps so that menus draw in the Theme colours. Each step creates its own brush or
 * pen and disposes it within the same paint call.
 */
namespace TalleTec.Controls;

/// <summary>Paints ToolStrip menus in the Theme's dark colours.</summary>
internal sealed class DarkMenuRenderer : ToolStripProfessionalRenderer
{
    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        using var brush = new SolidBrush(Theme.Surface);
        e.Graphics.FillRectangle(brush, e.AffectedBounds);
    }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        using var pen = new Pen(Theme.Border);
        // Width and height minus one keep the right and bottom edges of the rectangle inside the
        // strip.
        e.Graphics.DrawRectangle(pen, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
    }

    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        using var brush = new SolidBrush(e.Item.Selected && e.Item.Enabled ? Theme.SurfaceHover : Theme.Surface);
        e.Graphics.FillRectangle(brush, new Rectangle(Point.Empty, e.Item.Size));
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // An item's own colour (the red Delete) is kept; disabled items are muted.
        e.TextColor = e.Item.Enabled ? e.Item.ForeColor : Theme.Muted;
        base.OnRenderItemText(e);
    }

    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
    {
        using var pen = new Pen(Theme.Border);
        var y = e.Item.Height / 2;
        // The separator runs across the middle of the item, 4 pixels in from each side.
        e.Graphics.DrawLine(pen, 4, y, e.Item.Width - 4, y);
    }
}
