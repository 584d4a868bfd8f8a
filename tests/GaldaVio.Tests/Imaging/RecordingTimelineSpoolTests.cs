/*
 * Checks that the timeline spool round-trips each event kind shown. Events are appended to a spool
 * in a fresh temporary folder and read back after BeginRead. They must come back in the same count
 * and order, with only the sequence number filled in by reading. Written and read records are
 * compared by their ToString text, with the read sequence rewritten as -1 to match the written
 * ones. The folder is deleted whatever the outcome.
 */
using GaldaVio.Core;
using GaldaVio.Imaging;
using Xunit;

namespace GaldaVio.Tests.Imaging;

public sealed class RecordingTimelineSpoolTests
{
    [Fact]
    public void SpooledEventsReadBackAsTheyWereWritten()
    {
        // A new GUID per run keeps parallel or repeated runs from sharing a folder.
        var directory = Path.Combine(Path.GetTempPath(), "galdavio-spool-" + Guid.NewGuid().ToString("N"));
        var pane = new RecordingTimelineBounds(10, 20, 810, 620);
        // The values cover a negative x, a negative scroll delta, a null window, non-ASCII caption
        // text and combined flag values.
        RecordingTimelineEvent[] events =
        [
            new RecordingTimelineSegmentBoundary(0, 0, RecordingTimelineSegmentReason.RecordingStart),
            new RecordingTimelineCursorSample(100, 640, 360, RecordingTimelineCursorShape.IBeam, true),
            new RecordingTimelineMouseButtonEvent(200, -5, 12, RecordingOverlayMouseButton.Primary, RecordingTimelineButtonState.Down),
            new RecordingTimelineKeystrokeEvent(300, 0x41, RecordingOverlayKeyModifiers.Control | RecordingOverlayKeyModifiers.Windows, RecordingTimelineKeyState.Down),
            new RecordingTimelineZoomKeyframe(400, 5_000_000, 320, 180, 1.75, RecordingTimelineZoomReason.Manual, RecordingTimelineEasing.Cinematic),
            new RecordingTimelineCaptionCue(500, 20_000_000, "Grüße, world", 0.875),
            new RecordingTimelineScrollEvent(600, 400, 300, -120, false, pane),
            new RecordingTimelineForegroundWindowEvent(700, null, 3),
            new RecordingTimelineMasterPresentationState(800, RecordingTimelineBakedPresentation.Cursor | RecordingTimelineBakedPresentation.MotionBlur),
        ];

        try
        {
            // The spool is declared inside try, so it is disposed when the try block ends, before
            // finally deletes the folder.
            using var spool = RecordingTimelineSpool.Create(directory, new RecordingTimelineDescriptor(new RecordingTimelineBounds(0, 0, 1920, 1080)));
            foreach (var item in events) spool.Append(item);
            // Reading starts only once every event has been appended.
            spool.BeginRead();
            var read = new List<RecordingTimelineEvent>();
            while (spool.TryReadNext(out var item)) read.Add(item!);

            // A matching count shows no record was lost or split.
            Assert.Equal(events.Length, read.Count);
            for (var index = 0; index < events.Length; index++)
            {
                // Reading numbers the events in file order; everything else comes back unchanged.
                Assert.Equal(index, read[index].Sequence);
                // Replacing the read sequence with -1 makes the text match the written events.
                Assert.Equal(events[index].ToString(), read[index].ToString().Replace($"Sequence = {index}", "Sequence = -1"));
            }
        }
        finally
        {
            // The delete is recursive, so whatever files the spool wrote are removed with the
            // folder.
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
        }
    }
}
