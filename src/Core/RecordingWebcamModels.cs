/*
 * Small value types for webcam placement: a rectangle with derived edges, center and a hit test,
 * plus time ranges for hiding the overlay or pinning it to a corner.
 */
namespace GaldaVio.Core;

internal readonly record struct RecordingWebcamRect(double Left, double Top, double Width, double Height)
{
    public double Right => Left + Width;

    public double Bottom => Top + Height;

    public double CenterX => Left + (Width / 2.0);

    public double CenterY => Top + (Height / 2.0);

    /// <summary>
    /// Half-open test: the left and top edges count as inside, the right and bottom do not. For
    /// (0,0,10,10), (0,0) is inside and (10,5) is not.
    /// </summary>
    public bool Contains(double x, double y) =>
        x >= Left && x < Right && y >= Top && y < Bottom;
}

internal readonly record struct RecordingWebcamHiddenRange(long Start100Nanoseconds, long End100Nanoseconds);

internal readonly record struct RecordingWebcamCornerPin(long Start100Nanoseconds, long End100Nanoseconds, int Corner);
