using SkiaSharp;

namespace GaldaVio.Imaging;

internal static partial class IntroStyleRenderer
{
    /// <summary>The ink bounds of a run of a block's glyphs, in frame pixels, each measured in the
    /// font it is drawn with and placed on its line's baseline.</summary>
    private static SKRect GlyphBounds(TextBlock block, IReadOnlyList<TextGlyph> glyphs)
    {
        var bounds = SKRect.Empty;
        var any = false;
        foreach (var glyph in glyphs)
        {
            block.FontOf(glyph).MeasureText(glyph.Text, out var box);
            box.Offset(glyph.X, block.Baselines[glyph.Line]);
            bounds = any ? SKRect.Union(bounds, box) : box;
            any = true;
        }

        return bounds;
    }
}
