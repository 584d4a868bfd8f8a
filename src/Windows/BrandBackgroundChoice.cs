using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Windows;

/// <summary>
/// A background generated from a logo: the art style, the logo's brand colours and the seed
/// that fixes the layout, so the same choice always renders the same picture.
/// </summary>
internal sealed record BrandBackgroundChoice(BrandArtStyle Style, IReadOnlyList<SKColor> BrandColors, int Seed)
{
    /// <summary>The long side of the rendered picture, in pixels.</summary>
    public const int LongSide = 2560;

    /// <summary>Renders the picture at the given width-to-height ratio as JPEG bytes.</summary>
    public byte[] RenderJpeg(double aspect)
    {
        double ratio = double.IsFinite(aspect) && aspect > 0 ? Math.Clamp(aspect, 0.2, 5.0) : 16.0 / 9.0;
        int width = ratio >= 1 ? LongSide : Math.Max(1, (int)Math.Round(LongSide * ratio));
        int height = ratio >= 1 ? Math.Max(1, (int)Math.Round(LongSide / ratio)) : LongSide;
        return BrandArt.RenderJpeg(Style, BrandColors, Seed, width, height);
    }
}
