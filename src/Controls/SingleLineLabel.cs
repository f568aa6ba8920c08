/*
 * Paints its own text with TextRenderer on a single line, cut with an ellipsis when it does not
 * fit. The TextAlign column becomes a horizontal flag, and the text is always centred vertically.
 */
namespace TalleTec.Controls;

/// <summary>A label that keeps to one line and ends in an ellipsis when the text does not fit.</summary>
internal class SingleLineLabel : Label
{
    public SingleLineLabel()
    {
        AutoSize = false;
        AutoEllipsis = true;
        UseMnemonic = false;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var flags = TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
            | TextFormatFlags.NoPadding | Horizontal(TextAlign) | TextFormatFlags.VerticalCenter;
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, flags);
    }

    /// <summary>
    /// Picks left, right or centre from the column of the alignment and ignores its row, because
    /// OnPaint always centres vertically.
    /// </summary>
    private static TextFormatFlags Horizontal(ContentAlignment align) => align switch
    {
        ContentAlignment.TopRight or ContentAlignment.MiddleRight or ContentAlignment.BottomRight => TextFormatFlags.Right,
        ContentAlignment.TopCenter or ContentAlignment.MiddleCenter or ContentAlignment.BottomCenter => TextFormatFlags.HorizontalCenter,
        _ => TextFormatFlags.Left,
    };
}
