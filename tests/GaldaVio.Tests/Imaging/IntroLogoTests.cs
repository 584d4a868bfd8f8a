/*
 * Checks the intro logo built from SVG. This covers sniffing SVG bytes and parsing shapes and
 * group transforms into a logo with bounds. The logo is rasterised to a PNG whose longer edge is
 * RasterSize and which carries the SVG text so it can be recovered. Documents that draw nothing
 * are refused with a reason. The logo is also drawn on a coloured tile at build 0 and build 1.
 * Draw renders into a transparent 512-pixel square canvas for those checks.
 */
using System.Text;
using GaldaVio.Imaging;
using SkiaSharp;
using Xunit;

namespace GaldaVio.Tests.Imaging;

public sealed class IntroLogoTests
{
    /// <summary>
    /// The 100 x 50 viewBox holds a red square filling the left half and a blue circle placed in
    /// the right half by the group's translate. The circle is coloured through a style attribute
    /// rather than a fill attribute.
    /// </summary>
    private const string TwoShapes =
        "<?xml version=\"1.0\"?><svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 100 50\">" +
        "<rect x=\"0\" y=\"0\" width=\"50\" height=\"50\" fill=\"#ff0000\"/>" +
        "<g transform=\"translate(50 0)\"><circle cx=\"25\" cy=\"25\" r=\"20\" style=\"fill: blue\"/></g></svg>";

    [Fact]
    public void SvgLogoRastersIntoAPngThatCarriesItsSource()
    {
        Assert.True(IntroVectorLogo.LooksLikeSvg(Encoding.UTF8.GetBytes(TwoShapes)));
        var logo = IntroVectorLogo.Parse(TwoShapes, out var reason);
        Assert.NotNull(logo);
        Assert.Null(reason);
        Assert.Equal(SKRect.Create(100, 50), logo!.Bounds);

        var png = IntroLogoFile.FromSvg(TwoShapes, logo);
        using var bitmap = SKBitmap.Decode(png);
        // The longer edge is the raster size; 100 x 50 units become 1024 x 512 pixels.
        Assert.Equal(IntroLogoFile.RasterSize, bitmap.Width);
        Assert.Equal(IntroLogoFile.RasterSize / 2, bitmap.Height);
        // At 10.24 pixels per unit, pixel (256, 256) is (25, 25) units, inside the red square.
        Assert.Equal(new SKColor(255, 0, 0), bitmap.GetPixel(256, 256));
        // The circle is drawn through its group's translation.
        Assert.Equal(new SKColor(0, 0, 255), bitmap.GetPixel(768, 256));
        // Pixel (1020, 4) is near the top-right corner of the viewBox, outside the circle, so it
        // is transparent.
        Assert.Equal(0, bitmap.GetPixel(1020, 4).Alpha);
        // The exact SVG text comes back out of the PNG.
        Assert.Equal(TwoShapes, IntroLogoFile.ExtractSvg(png));
    }

    [Fact]
    public void DocumentsThatDrawNothingAreRefusedWithAReason()
    {
        // These are the first four bytes of a PNG signature, not markup.
        Assert.False(IntroVectorLogo.LooksLikeSvg([0x89, 0x50, 0x4E, 0x47]));
        // Three refusals: a root that is not SVG, truncated XML, and a rectangle of zero width.
        foreach (var text in new[] { "<html><body/></html>", "<svg><rect", "<svg xmlns=\"http://www.w3.org/2000/svg\"><rect width=\"0\" height=\"5\"/></svg>" })
        {
            Assert.Null(IntroVectorLogo.Parse(text, out var reason));
            Assert.False(string.IsNullOrEmpty(reason));
        }
    }

    [Fact]
    public void LogoOnATileBuildsFromNothingToTheWholeMark()
    {
        var logo = IntroVectorLogo.Parse(TwoShapes, out _)!.OnTile(new SKColor(0x17, 0xA2, 0x4F));
        Assert.Equal(SKRect.Create(IntroVectorLogo.TileSize, IntroVectorLogo.TileSize), logo.Bounds);
        Assert.NotNull(logo.Tile);

        using var start = Draw(logo, 0);
        // At build 0, eight points spaced 60 pixels apart along row 256 are all fully transparent.
        Assert.All(Enumerable.Range(0, 8), i => Assert.Equal(0, start.GetPixel(i * 60 + 15, 256).Alpha));

        using var end = Draw(logo, 1);
        // The tile shows near its edge; the mark's red square sits left of centre, fitted into
        // the tile's middle square.
        Assert.Equal(new SKColor(0x17, 0xA2, 0x4F), end.GetPixel(30, 256));
        Assert.Equal(new SKColor(255, 0, 0), end.GetPixel(180, 256));
    }

    private static SKBitmap Draw(IntroVectorLogo logo, double build)
    {
        var bitmap = new SKBitmap(new SKImageInfo(512, 512, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.Transparent);
        logo.Draw(canvas, build, 1, true);
        canvas.Flush();
        return bitmap;
    }
}
