namespace GaldaVio.Core;

/// <summary>
/// One push/pan segment of camera motion: a zoom scale and the center point
/// it is aimed at.
/// </summary>
internal readonly record struct Tilt3DCameraPush(
    double Scale,
    double CenterX,
    double CenterY);

/// <summary>
/// A single cursor position along the recording, in 100ns ticks.
/// </summary>
internal readonly record struct Tilt3DCursorSample(long Time100ns, double X, double Y);

/// <summary>
/// The camera state at an instant: a zoom scale and the focus point being
/// zoomed into.
/// </summary>
internal readonly record struct Tilt3DZoomState(double Scale, double FocusX, double FocusY);

/// <summary>
/// The camera's focus velocity and zoom speed at an instant, in canvas
/// coordinates and log-scale units respectively.
/// </summary>
internal readonly record struct Tilt3DCameraVelocity(
    double FocusX,
    double FocusY,
    double LogScale);

/// <summary>
/// The result of applying a 3D tilt to one frame: the settings to render with
/// and a scale multiplier.
/// </summary>
internal readonly record struct Tilt3DFramePose(Tilt3DSettings Settings, double ScaleMultiplier);
