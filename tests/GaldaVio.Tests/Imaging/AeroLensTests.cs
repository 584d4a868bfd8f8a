using GaldaVio.Core;
using GaldaVio.Imaging;
using Xunit;

namespace GaldaVio.Tests.Imaging;

public sealed class AeroLensTests
{
    [Fact]
    public void TheLoupeShowsItsSourcePointMagnifiedAndLeavesTheRestAlone()
    {
        const int size = 200, stride = size * 4;
        // Blue everywhere but a red square at 40..80; the lens sits over blue at (140, 140) and reads (60, 60).
        var pixels = new byte[stride * size];
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                var red = x is >= 40 and < 80 && y is >= 40 and < 80;
                var i = y * stride + x * 4;
                (pixels[i], pixels[i + 1], pixels[i + 2], pixels[i + 3]) = red ? ((byte)0, (byte)0, (byte)255, (byte)255)
                    : ((byte)255, (byte)0, (byte)0, (byte)255);
            }
        }

        GlassDropletLens.RenderLoupe(pixels, size, size, 140, 140, 40, 40, 60, 60, 2, LoupeLensShape.Round,
            0, 0xFFFFFFFF, 1, 0);

        (byte B, byte G, byte R) At(int x, int y) => (pixels[y * stride + x * 4], pixels[y * stride + x * 4 + 1],
            pixels[y * stride + x * 4 + 2]);
        // At twice the size, 16 pixels off the centre still shows the square 8 pixels off the source point.
        foreach (var (x, y) in new[] { (140, 140), (156, 140), (140, 124) })
        {
            var (b, _, r) = At(x, y);
            Assert.True(r > 180 && b < 100, $"({x},{y}) is {At(x, y)}");
        }
        // Beyond the rim and its shadow the picture is untouched.
        Assert.Equal(((byte)255, (byte)0, (byte)0), At(20, 190));
        Assert.Equal(((byte)0, (byte)0, (byte)255), At(60, 60));
    }
}
