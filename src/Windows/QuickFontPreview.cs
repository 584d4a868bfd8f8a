namespace GaldaVio.Windows;

internal static class QuickFontPreview
{
    /// <summary>
    /// These names are matched as substrings, so any family that contains one of them is treated as
    /// a picture font.
    /// </summary>
    private static readonly string[] PictureFamilies =
    [
        "MDL2 Assets", "Fluent Icons", "Wingdings", "Webdings",
    ];

    /// <summary>
    /// A preview font for a font family, or null when the row must render as
    /// plain label text: empty names, picture families (by substring), Marlett,
    /// Symbol and symbol faces are excluded, and any family GDI+ cannot construct
    /// yields null. A bundled family is preferred over an installed one.
    /// </summary>
    public static Font? Create(string? family, float points)
    {
        if (string.IsNullOrWhiteSpace(family)
            || PictureFamilies.Any(name => family.Contains(name, StringComparison.OrdinalIgnoreCase))
            || string.Equals(family, "Marlett", StringComparison.OrdinalIgnoreCase)
            || string.Equals(family, "Symbol", StringComparison.OrdinalIgnoreCase)
            || TextFontFaces.IsSymbol(family))
        {
            return null;
        }

        // A family GDI+ cannot load raises ArgumentException; the row then falls back to plain
        // text instead of failing the list.
        try
        {
            var bundled = AppTypography.FindBundledFamily(family);
            if (bundled is not null)
            {
                return new Font(bundled, points, RestingStyle(bundled), GraphicsUnit.Point);
            }

            // The family is disposed after use; the Font holds its own reference to the family.
            using var installed = new FontFamily(family);
            return new Font(installed, points, RestingStyle(installed), GraphicsUnit.Point);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// The resting style for a family: Regular when available, else Bold, else
    /// Italic, since Font construction throws on an unavailable style.
    /// </summary>
    private static FontStyle RestingStyle(FontFamily family)
    {
        // Italic is the last fallback with no check of its own, so a family with none of these
        // three styles can still throw, which the caller turns into null.
        return family.IsStyleAvailable(FontStyle.Regular)
            ? FontStyle.Regular
            : family.IsStyleAvailable(FontStyle.Bold)
                ? FontStyle.Bold
                : FontStyle.Italic;
    }
}
