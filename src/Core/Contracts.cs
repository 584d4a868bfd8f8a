/*
 * Defines the option and value records for a camera overlay and a separate webcam track. Each
 * option record has a Normalize method that turns undefined enums, out-of-range numbers and blank
 * device ids into usable values. The camera overlay clamps its values, while the webcam options
 * zero a format or frame rate that falls outside its accepted range.
 */
namespace GaldaVio.Core;

internal sealed record RecordingCameraOptions(
    bool Enabled,
    string? DeviceId,
    RecordingCameraPositionPreset PositionPreset,
    RecordingCameraNormalizedRect CustomBounds,
    RecordingCameraShape Shape,
    bool MirrorHorizontal,
    double SizeFraction,
    double MarginFraction,
    double RoundedCornerFraction)
{
    /// <summary>
    /// These defaults match the fallbacks that Normalize uses for bad input.
    /// </summary>
    public static RecordingCameraOptions Disabled { get; } = new(
        Enabled: false,
        DeviceId: null,
        PositionPreset: RecordingCameraPositionPreset.BottomRight,
        CustomBounds: RecordingCameraNormalizedRect.Default,
        Shape: RecordingCameraShape.RoundedRectangle,
        MirrorHorizontal: true,
        SizeFraction: 0.24d,
        MarginFraction: 0.02d,
        RoundedCornerFraction: 0.12d);

    public RecordingCameraOptions Normalize()
    {
        // A blank or whitespace-only device id becomes null, and any other id is trimmed.
        // Undefined enum values fall back to BottomRight and RoundedRectangle.
        return this with
        {
            DeviceId = string.IsNullOrWhiteSpace(DeviceId) ? null : DeviceId.Trim(),
            PositionPreset = Enum.IsDefined(PositionPreset)
                ? PositionPreset
                : RecordingCameraPositionPreset.BottomRight,
            CustomBounds = CustomBounds.Normalize(),
            Shape = Enum.IsDefined(Shape) ? Shape : RecordingCameraShape.RoundedRectangle,
            SizeFraction = ClampFinite(SizeFraction, minimum: 0.08d, maximum: 1d, fallback: 0.24d),
            MarginFraction = ClampFinite(MarginFraction, minimum: 0d, maximum: 0.20d, fallback: 0.02d),
            RoundedCornerFraction = ClampFinite(RoundedCornerFraction, minimum: 0d, maximum: 0.5d, fallback: 0.12d)
        };
    }

    private static double ClampFinite(double value, double minimum, double maximum, double fallback)
    {
        // A non-finite value takes the fallback before clamping, so a NaN size gives 0.24, while a
        // size of 1.5 clamps to 1.
        return Math.Clamp(double.IsFinite(value) ? value : fallback, minimum, maximum);
    }
}

internal sealed record RecordingCameraDeviceDescriptor(string Id, string DisplayName);

internal readonly record struct RecordingCameraFormat(int Width, int Height, int FrameRate);

internal sealed record RecordingWebcamOptions(
    bool Enabled,
    string? DeviceId,
    int Width,
    int Height,
    int FrameRate)
{
    public static RecordingWebcamOptions Disabled { get; } = new(false, null, 0, 0, 0);

    public RecordingWebcamOptions Normalize()
    {
        // Width and height are checked as a pair, so 1920 by 4000 zeroes both of them. The frame
        // rate is checked on its own, so 240 becomes 0 while the resolution is kept.
        var formatIsValid = Width is >= 64 and <= 3_840 && Height is >= 64 and <= 2_160;
        return this with
        {
            DeviceId = string.IsNullOrWhiteSpace(DeviceId) ? null : DeviceId.Trim(),
            Width = formatIsValid ? Width : 0,
            Height = formatIsValid ? Height : 0,
            FrameRate = FrameRate is >= 5 and <= 120 ? FrameRate : 0
        };
    }
}

internal static class RecordingWebcamTrack
{
    public const string Suffix = ".galdavio-camera.mp4";

    /// <summary>
    /// The suffix is appended to the full path, extension included, so "a.mp4" gives
    /// "a.mp4.galdavio-camera.mp4".
    /// </summary>
    public static string PathFor(string recordingPath) => recordingPath + Suffix;
}

internal readonly record struct RecordingCameraFrameInfo(int Width, int Height, int Stride, long Generation);
internal readonly record struct RecordingCameraFailure(string Message, string DetailCode, int HResult = 0);
