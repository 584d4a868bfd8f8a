/*
 * Byte-sized codes for recording timeline events: event kinds, input states, cursor shapes,
 * easing, segment and zoom reasons, and two flag sets for presentation.
 */
namespace GaldaVio.Core;

/// <summary>
/// Like most byte enums here, the members start at 1, so a zero byte or a default value matches no
/// named member.
/// </summary>
internal enum RecordingTimelineAudioSource : byte
{
    Microphone = 1,
    System = 2
}

[Flags]
internal enum RecordingTimelineBakedPresentation : byte
{
    None = 0,
    Cursor = 1,
    MouseClicks = 2,
    CommandKeys = 4,
    MotionBlur = 8,
    /// <summary>
    /// All is 15, every bit the four flags use; a byte with higher bits set still converts but
    /// names no flag.
    /// </summary>
    All = Cursor | MouseClicks | CommandKeys | MotionBlur
}

internal enum RecordingTimelineButtonState : byte
{
    Down = 1,
    Up = 2
}

internal enum RecordingTimelineCursorShape : byte
{
    Unknown,
    Arrow,
    IBeam,
    Hand,
    Crosshair,
    Wait,
    Move,
    ResizeHorizontal,
    ResizeVertical,
    ResizeDiagonalDown,
    ResizeDiagonalUp,
    Busy,
    UpArrow,
    No,
    Help,
    Location,
    Person,
    Pen
}

internal enum RecordingTimelineEasing : byte
{
    Linear = 1,
    EaseOutCubic = 2,
    EaseInOutCubic = 3,
    Cinematic = 4
}

internal enum RecordingTimelineEventKind : byte
{
    MediaClockAnchor = 1,
    CursorSample = 2,
    MouseButton = 3,
    Keystroke = 4,
    AudioClockAnchor = 5,
    ZoomKeyframe = 6,
    CaptionCue = 7,
    SegmentBoundary = 8,
    MasterPresentationState = 9,
    PresentationIntent = 10,
    Scroll = 11,
    ForegroundWindow = 12
}

internal enum RecordingTimelineKeyState : byte
{
    Down = 1,
    Up = 2
}

[Flags]
internal enum RecordingTimelinePresentationIntentFlags : byte
{
    None = 0,
    Cursor = 1,
    MouseClicks = 2,
    /// <summary>
    /// KnownFlags is 3 and covers only Cursor and MouseClicks, so masking a value with it drops any
    /// other bits read in.
    /// </summary>
    KnownFlags = Cursor | MouseClicks
}

internal enum RecordingTimelineSegmentReason : byte
{
    RecordingStart = 1,
    ResumeAfterPause = 2,
    CaptureReset = 3
}

internal enum RecordingTimelineZoomReason : byte
{
    Manual = 1,
    AutomaticPointer = 2,
    AutomaticClick = 3,
    AutomaticCommand = 4
}
