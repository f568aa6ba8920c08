namespace TalleTec;

/// <summary>
/// Dark surface palette shared by every window so the app reads as one piece.
/// </summary>
internal static class Theme
{
    public static readonly Color Background = Color.FromArgb(13, 17, 23);
    public static readonly Color Surface = Color.FromArgb(22, 27, 34);
    public static readonly Color SurfaceHover = Color.FromArgb(33, 40, 50);
    public static readonly Color Border = Color.FromArgb(48, 54, 61);

    public static readonly Color Accent = Color.FromArgb(61, 220, 151);
    public static readonly Color AccentDim = Color.FromArgb(35, 134, 90);

    public static readonly Color Text = Color.FromArgb(230, 237, 243);
    public static readonly Color Muted = Color.FromArgb(139, 148, 158);

    public static readonly Color Danger = Color.FromArgb(248, 81, 73);
    public static readonly Color Warning = Color.FromArgb(210, 153, 34);

    /// <summary>
    /// Accent at alpha 48 gives a translucent tint for filled areas.
    /// </summary>
    public static readonly Color AccentFill = Color.FromArgb(48, Accent);
    public static readonly Color DangerFill = Color.FromArgb(70, Danger);

    /// <summary>
    /// Returns a new Font on every call, and the caller owns and disposes it.
    /// </summary>
    public static Font Ui(float size = 9f, FontStyle style = FontStyle.Regular)
        => new("Segoe UI", size, style, GraphicsUnit.Point);

    public static Font Mono(float size, FontStyle style = FontStyle.Regular)
    {
        // Cascadia ships with Windows 11; fall back down the chain on older
        // installs so the target readouts never render in a proportional font.
        foreach (var family in new[] { "Cascadia Mono", "Cascadia Code", "Consolas", "Courier New" })
        {
            try
            {
                var font = new Font(family, size, style, GraphicsUnit.Point);
                // GDI+ substitutes a default family instead of throwing when the name is not
                // installed, so comparing Name is what detects the fallback.
                if (font.Name == family)
                    return font;
                // Releases the substituted font's handle before trying the next family.
                font.Dispose();
            }
            catch (ArgumentException)
            {
                // Family not usable; try the next one.
            }
        }

        // Last resort when none of the named families resolve.
        return new Font(FontFamily.GenericMonospace, size, style, GraphicsUnit.Point);
    }
}
