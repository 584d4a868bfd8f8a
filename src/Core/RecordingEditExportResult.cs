/*
 * Records passed back from exporting and previewing an edit. One gives the outcome, with a success
 * flag and optional output details. One is a progress snapshot, and one is a preview frame of raw
 * BGRA pixels.
 */
namespace GaldaVio.Core;

internal sealed record RecordingEditExportResult(
    bool Succeeded,
    string Message,
    string? FilePath = null,
    long Duration100Nanoseconds = 0,
    int VideoFrameCount = 0,
    bool AudioPreserved = false,
    string? DetailCode = null,
    string? SidecarPath = null)
{
    /// <summary>
    /// A failure carries no file, duration, frames, audio or sidecar; detailCode names the reason.
    /// </summary>
    public static RecordingEditExportResult Failure(string message, string detailCode)
        => new(false, message, DetailCode: detailCode);
}

/// <summary>
/// Processed and Total use the same 100-nanosecond units as the result's Duration.
/// </summary>
internal readonly record struct RecordingEditExportProgress(
    int Percent,
    string Stage,
    int VideoFrameCount,
    long Processed100Nanoseconds,
    long Total100Nanoseconds);

internal sealed record RecordingPreviewFrame(
    int Width,
    int Height,
    int Stride,
    long Timestamp100Nanoseconds,
    byte[] BgraPixels)
{
    /// <summary>
    /// Stays null unless set through its initializer.
    /// </summary>
    public System.Numerics.Matrix4x4? Tilt3DPlateToOutput { get; init; }
}
