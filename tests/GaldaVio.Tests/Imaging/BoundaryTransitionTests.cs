/*
 * Checks a split transition at a video clip entrance. The outgoing frame is all black and the
 * incoming one all white. Composed at progress 0.5, white must show around the middle column and
 * black near both edges. Only the blue byte is read, on the top and bottom rows, so the front must
 * be straight across the height.
 */
using GaldaVio.Core;
using GaldaVio.Imaging;
using Xunit;

namespace GaldaVio.Tests.Imaging;

public sealed class BoundaryTransitionTests
{
    [Fact]
    public void ASplitOpensTheIncomingClipFromTheMiddleOutward()
    {
        const int width = 200, height = 4, stride = width * 4;
        // Builds a fully opaque frame with every colour byte set to one value.
        byte[] Filled(byte value)
        {
            var pixels = new byte[stride * height];
            for (var i = 0; i < pixels.Length; i += 4)
            {
                (pixels[i], pixels[i + 1], pixels[i + 2], pixels[i + 3]) = (value, value, value, 255);
            }
            return pixels;
        }
        var outgoing = Filled(0);
        var incoming = Filled(255);
        // One second long, linear easing, with the wipe direction set. The split is expected to
        // open from the middle regardless of that direction.
        var split = new RecordingTransitionEdit(Guid.NewGuid(), RecordingTransitionBoundaryKind.VideoClipEntrance,
            RecordingTransitionKind.Split, TimeSpan.TicksPerSecond, RecordingWipeDirection.LeftToRight, 0,
            RecordingPresentationEasing.Linear);
        var destination = new byte[stride * height];

        RecordingAuthoredPresentationRenderer.ComposeVideoBoundaryTransition(destination, outgoing, incoming, width,
            height, stride, 0.5, split);

        // Halfway the front has travelled half of the half width (plus its one-pixel feather) each way from the middle.
        foreach (var y in new[] { 0, height - 1 })
        {
            // With a width of 200, the half width is 100. Halfway through, the front is about 50
            // pixels out from column 100 each way, so columns 60 to 140 show the incoming white
            // and columns 10 and 190 still show black.
            Assert.Equal(255, destination[y * stride + 100 * 4]);
            Assert.Equal(255, destination[y * stride + 60 * 4]);
            Assert.Equal(255, destination[y * stride + 140 * 4]);
            Assert.Equal(0, destination[y * stride + 10 * 4]);
            Assert.Equal(0, destination[y * stride + 190 * 4]);
        }
    }
}
