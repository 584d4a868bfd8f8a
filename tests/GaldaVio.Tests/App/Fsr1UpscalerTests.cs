/*
 * Tests the FSR1 backend of RasterUpscaleRouter on grey BGRA test pictures. The provider is
 * registered with ConfigureProvider before Scale2X is called. A flat picture must double in size
 * unchanged. A hard vertical edge must come out steeper than plain bounded Lanczos, while staying
 * inside 1..254 with opaque alpha.
 */
using GaldaVio.App;
using GaldaVio.Core;
using GaldaVio.Imaging;
using Xunit;

namespace GaldaVio.Tests.App;

public sealed class Fsr1UpscalerTests
{
    /// <summary>
    /// Builds a BGRA picture of 4 bytes a pixel; the three colour bytes all take grey(x, y) and
    /// alpha is 255.
    /// </summary>
    private static byte[] Picture(int width, int height, Func<int, int, byte> grey)
    {
        var pixels = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var offset = (y * width + x) * 4;
                pixels[offset] = pixels[offset + 1] = pixels[offset + 2] = grey(x, y);
                pixels[offset + 3] = 255;
            }
        }

        return pixels;
    }

    /// <summary>
    /// Returns the largest absolute difference between horizontal neighbours on one row, read from
    /// the first byte of each pixel, so a sharper edge gives a larger value.
    /// </summary>
    private static int Steepest(byte[] pixels, int width, int row) =>
        Enumerable.Range(0, width - 1).Max(x => Math.Abs(pixels[(row * width + x + 1) * 4] - pixels[(row * width + x) * 4]));

    [Fact]
    public void TheFsr1BackendDoublesThePictureAndSharpensAnEdgeWithoutClipping()
    {
        RasterUpscaleRouter.ConfigureProvider(RasterUpscaleBackend.Fsr1, new WindowsAmdFsr1RasterUpscaler());

        // An 8 by 8 flat grey of 120 must come back as 16 by 16 (1024 bytes) from the FSR1 path,
        // not a fallback, with every colour byte still 120.
        var flat = RasterUpscaleRouter.Scale2X(RasterUpscaleBackend.Fsr1, Picture(8, 8, (_, _) => 120), 8, 8);
        Assert.False(flat.UsedFallback);
        Assert.Equal(16 * 16 * 4, flat.Pixels.Length);
        Assert.All(flat.Pixels.Where((_, index) => index % 4 != 3), value => Assert.Equal(120, value));

        // The picture is 12 by 6, with columns 0..5 at 30 and columns 6..11 at 230, so each row
        // has one step of 200.
        var edge = Picture(12, 6, (x, _) => x < 6 ? (byte)30 : (byte)230);
        var sharpened = RasterUpscaleRouter.Scale2X(RasterUpscaleBackend.Fsr1, edge, 12, 6);
        var plain = BoundedLanczosResampler.Scale2X(edge, 12, 6);
        // RCAS limits its lobe so the sharpened edge never clips to black or white.
        Assert.All(sharpened.Pixels.Where((_, index) => index % 4 != 3), value => Assert.InRange(value, 1, 254));
        // Compares row 6 of the 24 by 12 outputs, where the doubled edge runs vertically through
        // the row.
        Assert.True(Steepest(sharpened.Pixels, 24, 6) > Steepest(plain, 24, 6));
        Assert.All(sharpened.Pixels.Where((_, index) => index % 4 == 3), alpha => Assert.Equal(255, alpha));
    }

    [Fact]
    public void ASourceWithoutPixelsIsRefusedWithAReason()
    {
        // A 2 by 2 picture needs 16 bytes, so a 4-byte source is refused and the reason is
        // reported.
        Assert.False(new WindowsAmdFsr1RasterUpscaler().TryScale2X(new byte[4], 2, 2, out _, out var reason));
        Assert.Equal("fsr1-invalid-source-size", reason);
    }
}
