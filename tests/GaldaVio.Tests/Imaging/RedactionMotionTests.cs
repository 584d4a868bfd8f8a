/*
 * Checks frame motion estimation and scene-change detection used by redaction tracking, on 160 x
 * 90 random noise. A frame shifted 5 right and 3 up must be found exactly with full confidence. An
 * identical frame must give zero shift. An unrelated noise frame must be unreliable. An inverted
 * frame must count as a cut, and an identical one must not. One seeded Random feeds all the noise,
 * so each run repeats.
 */
using GaldaVio.Imaging.Redaction.Tracking;
using Xunit;

namespace GaldaVio.Tests.Imaging;

public sealed class RedactionMotionTests
{
    private const int Width = 160;
    private const int Height = 90;

    [Fact]
    public void ShiftedFramesAreFollowedAndReplacedFramesAreCuts()
    {
        var random = new Random(7);
        var previous = Noise(random);
        // The content moves 5 px right and 3 px up; the uncovered edge is new noise.
        var shifted = Noise(random);
        for (var y = 0; y < Height; y++)
        for (var x = 0; x < Width; x++)
        {
            // Each target pixel copies from 5 left and 3 below, which moves the content 5 right
            // and 3 up. Targets with no source keep their own fresh noise.
            int sourceX = x - 5, sourceY = y + 3;
            if (sourceX < 0 || sourceY >= Height) continue;
            Array.Copy(previous, (sourceY * Width + sourceX) * 4, shifted, (y * Width + x) * 4, 4);
        }

        var motion = FrameMotionEstimator.Estimate(previous, shifted, Width, Height, Width * 4, Width * 4);
        Assert.True(motion.IsReliable);
        // Moving up is a negative y shift, so the result is (5, -3) with confidence 1.
        Assert.Equal((5d, -3d, 1d), (motion.Dx, motion.Dy, motion.Confidence));
        Assert.False(SceneChangeDetector.Compare(previous, previous, Width, Height, Width * 4, Width * 4).IsSceneChange);

        var still = FrameMotionEstimator.Estimate(previous, previous, Width, Height, Width * 4, Width * 4);
        Assert.Equal((0d, 0d, 1d), (still.Dx, still.Dy, still.Confidence));

        // An unrelated frame matches at no shift, and an inverted one is a cut.
        var unrelated = FrameMotionEstimator.Estimate(previous, Noise(random), Width, Height, Width * 4, Width * 4);
        Assert.False(unrelated.IsReliable);
        // Only the colour bytes are inverted; alpha stays at 255.
        var inverted = previous.Select((value, index) => index % 4 == 3 ? value : (byte)(255 - value)).ToArray();
        Assert.True(SceneChangeDetector.Compare(previous, inverted, Width, Height, Width * 4, Width * 4).IsSceneChange);
    }

    private static byte[] Noise(Random random)
    {
        var pixels = new byte[Width * Height * 4];
        random.NextBytes(pixels);
        // Forces alpha to 255 so only colour bytes carry the noise.
        for (var index = 3; index < pixels.Length; index += 4) pixels[index] = 255;
        return pixels;
    }
}
