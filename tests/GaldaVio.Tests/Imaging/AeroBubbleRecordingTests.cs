/*
 * Checks where the glass bubble sits over the recorded pointer as time passes. At rest it covers
 * the pointer. Just after a jump its anchor is nearer the new place than the glass, which is still
 * moving. Later the glass settles on the new place. The moving moment is then drawn into a striped
 * frame: pixels through the glass must change, and pixels near opposite corners must not.
 */
using GaldaVio.Core;
using GaldaVio.Imaging;
using SkiaSharp;
using Xunit;

namespace GaldaVio.Tests.Imaging;

public sealed class AeroBubbleRecordingTests
{
    private const int Width = 640, Height = 360;
    private static readonly long Second = TimeSpan.TicksPerSecond;

    [Fact]
    public void TheGlassRestsOnThePointerAndLagsBehindItsAnchorAfterAJump()
    {
        // The single keyframe runs from 0 to 0.3 s at zoom 2 with the default bubble. The pointer
        // holds at (200, 150) until 3 s, then jumps one tick later to (450, 250).
        var keyframe = new RecordingCameraKeyframe(Guid.NewGuid(), 0, 3 * Second / 10, 0.5, 0.5, 2,
            default, default) { AeroBubble = RecordingAeroBubbleSettings.Default };
        var state = new RecordingEditState(new RecordingEditSourceInfo("clip.mp4", 10 * Second, Width, Height, 0),
            new RecordingTrimRange(0, 10 * Second), RecordingEditSaveIntent.KeepOriginal)
        {
            CameraTrack = new RecordingCameraTrack(true, [keyframe]),
            CursorSamples =
            [
                new(0, 200, 150, default, true),
                new(3 * Second, 200, 150, default, true),
                new(3 * Second + 1, 450, 250, default, true),
                new(10 * Second, 450, 250, default, true),
            ],
        };
        // The camera passed in has zoom 1 and is centred on the 640 x 360 frame.
        var camera = new RecordingZoomTransform(1, Width / 2.0, Height / 2.0);

        // At 2.5 s the pointer has been still for a long time, so the glass should lie within a
        // pixel of it.
        var resting = RecordingAeroBubbleRenderer.Locate(state, 2 * Second + Second / 2, camera, Width, Height);
        Assert.NotNull(resting);
        var before = resting!.Mapping.MapDesktop(200, 150);
        var after = resting.Mapping.MapDesktop(450, 250);
        Assert.True(SKPoint.Distance(resting.Center, before) < 1, $"{resting.Center} vs {before}");

        // 50 ms after the jump the quicker anchor is nearer the new place than the glass, which is on its way.
        var moving = RecordingAeroBubbleRenderer.Locate(state, 3 * Second + Second / 20, camera, Width, Height)!;
        Assert.True(SKPoint.Distance(moving.Anchor, after) < SKPoint.Distance(moving.Center, after));
        Assert.True(SKPoint.Distance(moving.Center, after) > 20);
        // The glass has left the old place, so it is truly between the two positions.
        Assert.True(SKPoint.Distance(moving.Center, before) > 1);

        // Two seconds after the jump, the glass is within a pixel of the new place.
        var settled = RecordingAeroBubbleRenderer.Locate(state, 5 * Second, camera, Width, Height)!;
        Assert.True(SKPoint.Distance(settled.Center, after) < 1);

        // Drawn into a frame, across the shutter while moving, the lens changes the pixels round the glass only.
        var frame = new byte[Width * 4 * Height];
        for (var i = 0; i < frame.Length; i += 4)
        {
            // Blue ramps from 0 to 255 across the width, and red flips every 8 columns, so any
            // refraction near the glass changes these channels.
            var x = i / 4 % Width;
            (frame[i], frame[i + 1], frame[i + 2], frame[i + 3]) = ((byte)(x * 255 / Width), 90, (byte)(x / 8 % 2 * 255), 255);
        }
        var original = frame.ToArray();
        RecordingAeroBubbleRenderer.RenderInPlace(frame, Width, Height, Width * 4, 3 * Second + Second / 20, state,
            camera, Width, Height, Width, Height, true, null, CancellationToken.None);
        // Adds up the change in the red and blue bytes of one pixel.
        int Changed(int x, int y) => Math.Abs(frame[(y * Width + x) * 4 + 2] - original[(y * Width + x) * 4 + 2])
            + Math.Abs(frame[(y * Width + x) * 4] - original[(y * Width + x) * 4]);
        var centre = moving.Center;
        // Across 21 pixels on the row through the glass centre, the summed change must exceed 200.
        Assert.True(Enumerable.Range(-10, 21).Sum(dx => Changed((int)centre.X + dx, (int)centre.Y)) > 200);
        // Pixels two in from the top-left and bottom-right corners must come through unchanged.
        Assert.Equal(0, Changed(2, 2) + Changed(Width - 3, Height - 3));
    }
}
