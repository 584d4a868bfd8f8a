/*
 * Carries the outcome of an area interaction (a pick that names a selection and its target,
 * acquired pixels, or a failure), plus a record that passes a chosen selection, target and timer
 * on for a stated purpose.
 */
namespace GaldaVio.App;

internal sealed record AreaFrameResult(
    GaldaVio.Core.CaptureResultKind Kind,
    string Message,
    GaldaVio.Core.AcquiredFrame? Frame = null,
    string? DetailCode = null,
    GaldaVio.Core.Selection? Selection = null,
    GaldaVio.Core.WindowDescriptor? PickedWindow = null,
    GaldaVio.Core.DisplayDescriptor? PickedDisplay = null)
{
    public int? TimerSeconds { get; init; }

    /// <summary>
    /// A pick reports Success with no frame. The message depends only on the window argument, so a
    /// null window reads as a screen pick even though a display is always passed.
    /// </summary>
    public static AreaFrameResult Picked(
        GaldaVio.Core.WindowDescriptor? window,
        GaldaVio.Core.DisplayDescriptor display,
        GaldaVio.Core.Selection selection) =>
        new(GaldaVio.Core.CaptureResultKind.Success, window is null ? "Screen picked." : "Window picked.",
            null, null, selection, window, display);

    public static AreaFrameResult Succeeded(GaldaVio.Core.AcquiredFrame frame,
        GaldaVio.Core.Selection? selection = null)
    {
        ArgumentNullException.ThrowIfNull(frame);
        return new AreaFrameResult(GaldaVio.Core.CaptureResultKind.Success, "Area pixels acquired.", frame,
            Selection: selection);
    }

    /// <summary>
    /// A failure never carries a frame, selection or picked target.
    /// </summary>
    public static AreaFrameResult Failure(GaldaVio.Core.CaptureResultKind kind, string message,
        string? detailCode = null) =>
        new(kind, message, null, detailCode, null, null, null);
}

internal sealed record AreaHandOff(
    GaldaVio.Core.AreaPickerPurpose Purpose,
    GaldaVio.Core.Selection Selection,
    GaldaVio.Core.WindowDescriptor? Window,
    GaldaVio.Core.DisplayDescriptor? Display,
    int TimerSeconds);
