/*
 * Checks how the palette mapper turns BGRA rows with padding into palette indices. Without
 * dithering, each pixel gets the nearest colour. With error diffusion, a mid grey is spread
 * between black and white. An empty palette, a 257-entry palette, or a pixel buffer too short for
 * the stated rows and stride is rejected. Each test builds its own pixels and index array and then
 * calls Map.
 */
using GaldaVio.Core;
using GaldaVio.Imaging;
using Xunit;

namespace GaldaVio.Tests;

public sealed class GifPaletteMapperTests
{
    /// <summary>
    /// Opaque black, white and red, read as ARGB words, so the expected indices are 0 for black, 1
    /// for white and 2 for red.
    /// </summary>
    private static readonly uint[] Palette = [0xFF000000, 0xFFFFFFFF, 0xFFFF0000];

    [Fact]
    public void MapsEachPixelToItsNearestPaletteColour()
    {
        // BGRA: near-black, near-white, pure red, dark red, each padded to a stride of 20.
        byte[] pixels = new byte[2 * 20];
        byte[][] colours = [[10, 10, 10, 255], [250, 240, 245, 255], [0, 0, 255, 255], [0, 0, 60, 255]];
        for (int i = 0; i < 4; i++)
        {
            // Pixel i goes to row i / 2 and column i % 2. Pixel 3 (dark red) starts at byte 1 * 20
            // + 1 * 4 = 24, and bytes 8..19 of each row are padding.
            colours[i].CopyTo(pixels, (i / 2) * 20 + (i % 2) * 4);
        }
        byte[] indices = new byte[4];
        new GifPaletteMapper(Palette).Map(pixels, 2, 2, 20, indices, GifDitherMode.None);
        // Dark red (red 60) is 60 from black but 195 from pure red, so it maps to 0.
        Assert.Equal(new byte[] { 0, 1, 2, 0 }, indices);
    }

    [Fact]
    public void ErrorDiffusionMixesPaletteColoursForAMidTone()
    {
        byte[] pixels = new byte[8 * 8 * 4];
        for (int i = 0; i < pixels.Length; i += 4)
        {
            pixels[i] = pixels[i + 1] = pixels[i + 2] = 128;
            pixels[i + 3] = 255;
        }
        byte[] indices = new byte[64];
        var mapper = new GifPaletteMapper([0xFF000000, 0xFFFFFFFF]);
        mapper.Map(pixels, 8, 8, 32, indices, GifDitherMode.None);
        // Without dithering, every pixel of the uniform 128 grey picks the same nearest colour.
        Assert.Single(indices.Distinct());
        mapper.Map(pixels, 8, 8, 32, indices, GifDitherMode.ErrorDiffusion);
        int white = indices.Count(index => index == 1);
        // Grey 128 sits about half way between black and white, so about half of the 64 pixels
        // (32, give or take 8) come out white.
        Assert.InRange(white, 24, 40);
    }

    [Fact]
    public void RejectsPalettesAndBuffersThatDoNotFit()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => new GifPaletteMapper(new uint[257]));
        Assert.Throws<ArgumentOutOfRangeException>(() => new GifPaletteMapper(Array.Empty<uint>()));
        var mapper = new GifPaletteMapper(Palette);
        // Two rows at stride 8 need 16 bytes, and 15 is one short.
        Assert.Throws<InvalidDataException>(() => mapper.Map(new byte[15], 2, 2, 8, new byte[4], GifDitherMode.None));
    }
}
