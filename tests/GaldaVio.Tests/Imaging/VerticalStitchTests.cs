/*
 * Tests VerticalStitchSession and StitchScaleResampler on synthetic BGRA data. Each strip is cut
 * from one random page at a known row offset, so the expected displacement and the stitched pixels
 * are known exactly. The session must find a 100-row shift, ignore a repeated strip, and rebuild
 * the page's first 340 rows byte for byte. It must also refuse a strip of another height. A small
 * resize check confirms that enlarging repeats edge pixels rather than blending them.
 */
using GaldaVio.Core;
using GaldaVio.Imaging;
using Xunit;

namespace GaldaVio.Tests.Imaging;

public sealed class VerticalStitchTests
{
    private const int Width = 160;
    private const int ViewHeight = 240;

    [Fact]
    public void TwoOverlappingStripsStitchIntoTheDocumentTheyShow()
    {
        // A textured page taller than the viewport; the second strip is the page scrolled 100 rows.
        var page = new byte[Width * 400 * 4];
        // A fixed seed keeps the texture the same on every run, and random rows mean only the true
        // offset lines up.
        new Random(11).NextBytes(page);
        // Every fourth byte from index 3 is alpha in the B8G8R8A8 layout Frame declares, so the
        // whole page is opaque.
        for (var index = 3; index < page.Length; index += 4) page[index] = 255;

        var session = new VerticalStitchSession(Strip(page, 0), 128, 8192);
        var step = session.TryAppend(Strip(page, 100));
        Assert.Equal(StitchStepKind.Appended, step.Kind);
        Assert.Equal(100, step.DisplacementPixels);
        // The output grows by exactly the new rows: 240 + 100 = 340.
        Assert.Equal((Width, ViewHeight + 100), (step.OutputWidth, step.OutputHeight));

        // The same strip again adds nothing.
        Assert.Equal(StitchStepKind.IgnoredNearDuplicate, session.TryAppend(Strip(page, 100)).Kind);

        var stitched = session.BuildFrame(40);
        Assert.Equal((Width, ViewHeight + 100), (stitched.Width, stitched.Height));
        // The first 160 × 340 × 4 bytes of the page must equal the frame, so the overlap is not
        // blended or shifted.
        Assert.Equal(page.AsSpan(0, Width * (ViewHeight + 100) * 4).ToArray(), stitched.BgraPixels.ToArray());

        // A strip of another size cannot join the session.
        var resized = new VerticalStitchSession(Strip(page, 0), 128, 8192)
            .TryAppend(Frame(page.AsSpan(0, Width * 100 * 4).ToArray(), 100));
        Assert.Equal(StitchStepKind.NeedsUserAction, resized.Kind);
    }

    [Fact]
    public void EnlargingAFrameRepeatsItsEdgePixels()
    {
        // A black pixel beside a white one, doubled across and then down.
        byte[] pixels = [0, 0, 0, 255, 255, 255, 255, 255];

        // The first output byte is the blue channel of the leftmost (then topmost) pixel, which
        // stays 0 after doubling across (then down).
        Assert.Equal(0, StitchScaleResampler.Resize(pixels, 2, 1, 4, 1)[0]);
        Assert.Equal(0, StitchScaleResampler.Resize(pixels, 1, 2, 1, 4)[0]);
    }

    /// <summary>
    /// Skips top rows of 160 × 4 bytes each: at top 100 the slice starts at byte 64,000 and spans
    /// 153,600 bytes.
    /// </summary>
    private static AcquiredFrame Strip(byte[] page, int top) =>
        Frame(page.AsSpan(top * Width * 4, Width * ViewHeight * 4).ToArray(), ViewHeight);

    private static AcquiredFrame Frame(byte[] pixels, int height)
    {
        // The display rectangle matches the frame's size at 96 DPI and scale 1.
        var display = new DisplayDescriptor(0, "test", new DesktopPhysicalRect(0, 0, Width, height), 96, 96, 1, true);
        return new AcquiredFrame(pixels, Width, height, display, "B8G8R8A8_UNORM", "sRGB", "opaque", false, 16);
    }
}
