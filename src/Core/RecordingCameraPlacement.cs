/*
 * Enums for recording camera moves (how keyframes connect, ease, originate and behave) plus
 * placement presets, frame shapes and run status.
 */
namespace GaldaVio.Core;

internal enum RecordingCameraContinuity
{
    Legacy,
    LinkedHandoff,
    ContinuousSplit,
    Discontinuous
}

internal enum RecordingCameraEasing
{
    Linear,
    EaseOutCubic,
    EaseInOutCubic
}

/// <summary>
/// Matches RecordingTimelineZoomReason member for member, but that enum starts at 1 and this one at
/// 0, so a direct cast between them shifts every value by one.
/// </summary>
internal enum RecordingCameraKeyframeOrigin
{
    Manual,
    AutomaticPointer,
    AutomaticClick,
    AutomaticCommand
}

internal enum RecordingCameraMotionSemantics
{
    Legacy,
    Cinematic
}

internal enum RecordingCameraPositionPreset
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
    Custom,
    Fullscreen
}

internal enum RecordingCameraShape
{
    Rectangle,
    RoundedRectangle,
    Circle
}

internal enum RecordingCameraStatus
{
    Starting,
    Running,
    Disabled,
    Unavailable
}
