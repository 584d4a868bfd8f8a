using GaldaVio.Core;
using GaldaVio.Imaging;
using Xunit;

namespace GaldaVio.Tests.Imaging;

public sealed class RapidOcrDetectionTests
{
    [Fact]
    public void ScoreMapComponentsBecomeUnclippedFrameBoxes()
    {
        // A 64 x 32 detection map over a 256 x 128 frame: four map pixels per frame pixel.
        const int width = 64, height = 32;
        var map = new float[width * height];
        void Fill(int left, int top, int right, int bottom, float score)
        {
            for (var y = top; y < bottom; y++)
                for (var x = left; x < right; x++) map[y * width + x] = score;
        }

        Fill(10, 10, 30, 16, 0.9f);  // a text line, 20 x 6
        Fill(40, 20, 60, 22, 0.9f);  // two rows thin: noise
        Fill(40, 2, 50, 7, 0.35f);   // above the binary threshold but too weak on average
        Fill(58, 26, 64, 32, 0.9f);  // 6 x 6 at the corner, unclipped past the frame edge

        var boxes = RapidOcrEngine.ExtractBoxes(map, width, height, 4, 4, 256, 128);

        // Unclip distance is area x 1.6 / perimeter: 120 x 1.6 / 52 = 3.69 map pixels for the
        // line, 36 x 1.6 / 24 = 2.4 for the corner block, which is then clamped to the frame.
        Assert.Equal(new[] { new ImagePixelRect(25, 25, 135, 79), new ImagePixelRect(222, 94, 256, 128) }, boxes);
    }
}
