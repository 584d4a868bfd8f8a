/*
 * Immutable outcome of one capture; every optional field defaults to null or zero.
 */
namespace GaldaVio.Core;

internal sealed record RecordingResult(
    CaptureResultKind Kind,
    string Message,
    string? FilePath = null,
    long DurationMilliseconds = 0,
    int Width = 0,
    int Height = 0,
    int FrameCount = 0,
    int FrameRate = 0,
    bool HardwareTransformsPermitted = false,
    string? DetailCode = null,
    string? TimelinePath = null,
    string? CameraDetailCode = null)
{
    /// <summary>
    /// Failure sets only kind, message and detail code, leaving path, duration, size and frame
    /// fields at defaults.
    /// </summary>
    public static RecordingResult Failure(CaptureResultKind kind, string message, string? detailCode = null) =>
        new(kind, message, DetailCode: detailCode);
}
