/*
 * Checks source motion blur. A still pair of frames must leave the output untouched. A frame moved
 * 12 pixels right must be streaked, so that inside the picture its blue bytes differ from the
 * sharp frame by more than 10 on average. Apply writes into its first buffer and must report true
 * for the moved pair.
 */
using GaldaVio.Imaging;
using Xunit;

namespace GaldaVio.Tests.Imaging;

public sealed class SourceMotionBlurTests
{
    [Fact]
    public void AMovedPictureStreaksAndAStillOneStaysSharp()
    {
        const int width = 320, height = 192, stride = width * 4;
        var random = new Random(7);
        // Blocky noise gives every cell texture to lock onto; the current frame is the previous moved 12 pixels right.
        var previous = new byte[stride * height];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var i = y * stride + x * 4;
                // The top-left pixel of each 4 x 4 cell takes a random grey.
                if (x % 4 == 0 && y % 4 == 0)
                {
                    previous[i] = previous[i + 1] = previous[i + 2] = (byte)random.Next(256);
                }
                else
                {
                    // Every other pixel copies its cell's top-left grey, making flat 4 x 4 blocks.
                    previous[i] = previous[i + 1] = previous[i + 2] = previous[(y / 4 * 4) * stride + (x / 4 * 4) * 4];
                }
                previous[i + 3] = 255;
            }
        }
        var current = new byte[previous.Length];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                // Columns 0 to 11 all repeat source column 0, so the left edge is smeared.
                var from = y * stride + Math.Max(0, x - 12) * 4;
                previous.AsSpan(from, 4).CopyTo(current.AsSpan(y * stride + x * 4, 4));
            }
        }

        var still = previous.ToArray();
        // With previous and current the same, no motion is found and the copy must stay
        // byte-identical.
        RecordingSourceMotionField.Apply(still, previous, previous, width, height, stride, 1, CancellationToken.None);
        Assert.Equal(previous, still);

        var moved = current.ToArray();
        Assert.True(RecordingSourceMotionField.Apply(moved, previous, current, width, height, stride, 1, CancellationToken.None));
        // Inside the picture the streak averages along the movement, so the pixels differ from the sharp frame.
        long difference = 0;
        // Skipping 32 rows and 48 columns at each side keeps the check clear of edge effects.
        for (var y = 32; y < height - 32; y++)
        {
            for (var x = 48; x < width - 48; x++)
            {
                difference += Math.Abs(moved[y * stride + x * 4] - current[y * stride + x * 4]);
            }
        }
        // The mean is taken over the inner 128 x 224 pixels.
        Assert.True(difference / ((height - 64) * (width - 96)) > 10, $"mean difference {difference / ((height - 64) * (width - 96))}");
    }
}
