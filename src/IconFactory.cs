/*
 * Renders a tray badge icon at a given pixel size. The dot colour is chosen from the badge, and
 * the tile, ring and dot are drawn anti-aliased into a bitmap. The bitmap is then written out as a
 * single-image ICO stream, from which the Icon is loaded.
 */
using System.Drawing.Drawing2D;

namespace TalleTec;

/// <summary>Draws the tray icon: a dark tile with a dot in the badge's colour.</summary>
internal static class IconFactory
{
    public static Icon CreateBadge(TrayBadge badge, int size)
    {
        var color = badge switch
        {
            TrayBadge.Ok => Theme.Accent,
            TrayBadge.Warn => Theme.Warning,
            TrayBadge.Down => Theme.Danger,
            _ => Theme.Muted,
        };
        using var bitmap = new Bitmap(size, size);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            using var tile = new SolidBrush(Theme.Background);
            g.FillEllipse(tile, 0, 0, size - 1, size - 1);
            using var ring = new Pen(Theme.Border, Math.Max(1f, size / 16f));
            g.DrawEllipse(ring, 1, 1, size - 3, size - 3);
            using var dot = new SolidBrush(color);
            // The dot fills the middle half; for example, size 16 gives a 4-pixel inset and an
            // 8-pixel dot.
            var inset = size * 0.25f;
            g.FillEllipse(dot, inset, inset, size - 2 * inset, size - 2 * inset);
        }

        // The icon is kept as ICO bytes (one 32-bit image) so it owns no native handle.
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII, leaveOpen: true))
        {
            // Mask rows are padded to whole 32-bit words. Size 16 gives 4 bytes a row and 64 bytes
            // in all, so the image takes 40 + 1024 + 64 = 1128 bytes.
            var maskRow = (size + 31) / 32 * 4;
            var imageBytes = 40 + size * size * 4 + maskRow * size;
            writer.Write((short)0); writer.Write((short)1); writer.Write((short)1);
            writer.Write((byte)(size >= 256 ? 0 : size)); writer.Write((byte)(size >= 256 ? 0 : size));
            writer.Write((byte)0); writer.Write((byte)0);
            // The image data starts right after the 6-byte file header and the one 16-byte
            // directory entry.
            writer.Write((short)1); writer.Write((short)32); writer.Write(imageBytes); writer.Write(6 + 16);
            // The height is doubled because an ICO bitmap header counts the colour rows and the
            // mask rows together.
            writer.Write(40); writer.Write(size); writer.Write(size * 2); writer.Write((short)1); writer.Write((short)32);
            writer.Write(0); writer.Write(size * size * 4); writer.Write(0); writer.Write(0); writer.Write(0); writer.Write(0);
            // Rows are written bottom-up, as bitmap data expects. The all-zero mask leaves
            // transparency to each pixel's alpha.
            for (var y = size - 1; y >= 0; y--)
                for (var x = 0; x < size; x++)
                    writer.Write(bitmap.GetPixel(x, y).ToArgb());
            writer.Write(new byte[maskRow * size]);
        }
        stream.Position = 0;
        return new Icon(stream);
    }
}
