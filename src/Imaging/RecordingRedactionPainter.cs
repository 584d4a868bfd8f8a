namespace GaldaVio.Imaging;

using GaldaVio.Core;
using GaldaVio.Imaging.Redaction;

/// <summary>
/// Burns the active redaction into a preview frame with the same
/// <see cref="RedactionFillRenderer"/> and the same
/// <see cref="RedactionTrack"/>s the exporter uses. Track regions are in
/// analysis pixels and are scaled to the frame's size.
/// </summary>
internal static class RecordingRedactionPainter
{
    public static RecordingPreviewFrame Apply(RecordingPreviewFrame frame, RecordingEditState state) =>
        state.ActiveRedaction is { } redaction ? Apply(frame, redaction) : frame;

    public static RecordingPreviewFrame Apply(RecordingPreviewFrame frame, RecordingRedactionSet redaction)
    {
        // An inactive set, an empty frame or an empty buffer returns the same frame object
        // untouched.
        if (!redaction.IsActive || frame.Width <= 0 || frame.Height <= 0 || frame.BgraPixels.Length == 0)
        {
            return frame;
        }

        var at = TimeSpan.FromTicks(Math.Max(0L, frame.Timestamp100Nanoseconds));
        // Regions come in analysis pixels; going from a 2560-wide analysis to a 1280-wide frame
        // gives a scale of 0.5.
        var scaleX = (double)frame.Width / redaction.FrameWidth;
        var scaleY = (double)frame.Height / redaction.FrameHeight;
        // A halo around each region that grows with the frame size.
        var margin = Math.Max(1d, Math.Round(2d * Math.Max(frame.Width, frame.Height) / 1920d));
        byte[]? painted = null;
        // One rectangle is reused across tracks and filled in by TryEvaluate.
        var stilled = default(AnnotationRect);

        foreach (var track in redaction.Tracks)
        {
            if (!track.TryEvaluate(at, ref stilled))
            {
                continue;
            }

            var region = new AnnotationRect(
                (stilled.X * scaleX) - margin,
                (stilled.Y * scaleY) - margin,
                (stilled.Width * scaleX) + (margin * 2d),
                (stilled.Height * scaleY) + (margin * 2d));
            var pixels = region.ToPixelRect(frame.Width, frame.Height);
            if (pixels.IsEmpty)
            {
                continue;
            }

            // The clone happens only once a region is actually painted, so the caller's buffer is
            // never written to.
            painted ??= (byte[])frame.BgraPixels.Clone();
            var fill = redaction.Fill == PrivacyMode.Blur
                ? RedactionFillResolver.Resolve(painted, frame.Width, frame.Height, frame.Stride, pixels, PrivacyMode.Blur)
                : new RedactionFill(PrivacyMode.SolidBlack, 0xFF000000, 0xFF000000, false);
            RedactionFillRenderer.Render(painted, frame.Width, frame.Height, frame.Stride, region, 0d, fill);
        }

        return painted is null ? frame : frame with { BgraPixels = painted };
    }
}
