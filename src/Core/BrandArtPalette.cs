using SkiaSharp;

namespace GaldaVio.Core;

/// <summary>
/// Five colors derived from a brand: three that carry it plus a pale wash and a
/// deep ink. Every color is derived here, in Oklab. When the brand has no color
/// at all, <see cref="Monochrome"/> is set.
/// </summary>
internal readonly record struct BrandArtPalette(
    SKColor Primary, SKColor Secondary, SKColor Tertiary, SKColor Light, SKColor Deep, bool Monochrome)
{
    /// <summary>Chroma below which a color reads as ink, not as brand.</summary>
    public const float NeutralChroma = 0.045f;

    /// <summary>
    /// Builds the palette from brand colors:
    /// <list type="bullet">
    /// <item><description>Three colors that carry the brand, chromatic first, completed from the primary's hue where missing.</description></item>
    /// <item><description>A pale wash in the primary's hue.</description></item>
    /// <item><description>A deep ink in the primary's hue.</description></item>
    /// </list>
    /// </summary>
    public static BrandArtPalette From(IReadOnlyList<SKColor> colors)
    {
        var labs = colors.Select(Oklab.From).ToList();
        var chromatic = labs.Where(lab => lab.Chroma >= NeutralChroma).ToList();
        // An empty list also lands here and gets the fixed neutral palette.
        if (chromatic.Count == 0)
        {
            // With no chromatic color, fixed defaults are used and the palette is
            // marked monochrome; a dark first color becomes the base of the deep ink.
            var ink = labs.Count > 0 && labs[0].L < 0.5f ? labs[0] : Oklab.FromLch(0.2f, 0.01f, 260);
            // Ink is capped at lightness 0.2 and chroma 0.015 so it always stays a near-black.
            var deep = Oklab.FromLch(Math.Min(ink.L, 0.2f), Math.Min(ink.Chroma, 0.015f), 255);
            return new BrandArtPalette(
                Oklab.FromLch(0.5f, 0.07f, 252).ToColor(), Oklab.FromLch(0.82f, 0.04f, 222).ToColor(),
                Oklab.FromLch(0.55f, 0.025f, 240).ToColor(),
                Oklab.FromLch(0.955f, 0.016f, 88).ToColor(), deep.ToColor(), true);
        }

        Oklab primary = chromatic[0];
        // A brand with one hue gets a second one turned away from it; hues between
        // 30 and 120 degrees turn the other way.
        Oklab secondary = chromatic.Count > 1
            ? chromatic[1]
            : ((Func<Oklab>)(() => {
                float hue = primary.Hue;
                // A primary at hue 60 gets hue 270 for its secondary; one at hue 200 gets hue 242.
                float step = hue > 30 && hue < 120 ? -150 : 42;
                return primary.RotateHue(step).WithLightness(0.7f, 0.85f);
            }))();
        Oklab tertiary = chromatic.Count > 2
            ? chromatic[2]
            : primary.RotateHue(-58).WithLightness(0.48f, 0.8f);

        // Wash chroma is a fifth of the primary's, capped at 0.028; a primary with chroma 0.1
        // gives 0.02.
        Oklab wash = Oklab.FromLch(0.955f, Math.Min(0.028f, primary.Chroma * 0.2f), primary.Hue);
        // Deep lightness is 45% of the primary's, held between 0.17 and 0.3; a primary at 0.5
        // gives 0.225.
        Oklab deepest = Oklab.FromLch(Math.Clamp(primary.L * 0.45f, 0.17f, 0.3f),
            primary.Chroma * 0.7f, primary.Hue);
        return new BrandArtPalette(
            primary.ToColor(), secondary.ToColor(), tertiary.ToColor(), wash.ToColor(), deepest.ToColor(), false);
    }

    /// <summary>
    /// Uses the given colors in order, chromatic ones first, and fills any missing
    /// second or third color from the primary's hue without turning it.
    /// </summary>
    public static BrandArtPalette AsGiven(IReadOnlyList<SKColor> colors)
    {
        // An empty list goes to From, which returns the monochrome defaults.
        if (colors.Count == 0) return From(colors);
        var labs = colors.Select(Oklab.From).ToList();
        // Neutral colors are kept after the chromatic ones instead of being dropped, so a
        // gray-only list still has a primary.
        var chromatic = labs.Where(lab => lab.Chroma >= NeutralChroma)
            .Concat(labs.Where(lab => lab.Chroma < NeutralChroma)).ToList();
        Oklab primary = chromatic[0];
        Oklab secondary = chromatic.Count > 1 ? chromatic[1] : Oklab.FromLch(0.7f, primary.Chroma * 0.85f, primary.Hue);
        Oklab tertiary = chromatic.Count > 2 ? chromatic[2] : Oklab.FromLch(0.48f, primary.Chroma * 0.8f, primary.Hue);
        Oklab wash = Oklab.FromLch(0.955f, Math.Min(0.028f, primary.Chroma * 0.2f), primary.Hue);
        Oklab deep = Oklab.FromLch(Math.Clamp(primary.L * 0.45f, 0.17f, 0.3f), primary.Chroma * 0.7f, primary.Hue);
        return new BrandArtPalette(primary.ToColor(), secondary.ToColor(), tertiary.ToColor(),
            wash.ToColor(), deep.ToColor(), primary.Chroma < NeutralChroma);
    }
}
