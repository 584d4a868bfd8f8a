/*
 * Value record for one input or window event shown by the recording overlay, stamped with active
 * elapsed time and carrying desktop coordinates, mouse button, virtual key and modifiers. The
 * static factories fill each kind's unused positional fields with zero or None. They set
 * kind-specific extras such as key-up state, wheel delta, scroll direction and window bounds
 * through init-only properties, which otherwise keep their defaults.
 */
namespace GaldaVio.Core;

internal readonly record struct RecordingOverlayEvent(
    RecordingOverlayEventKind Kind,
    TimeSpan ActiveElapsed,
    int DesktopX,
    int DesktopY,
    RecordingOverlayMouseButton MouseButton,
    int VirtualKey,
    RecordingOverlayKeyModifiers Modifiers)
{
    /// <summary>
    /// Only KeyRelease sets this; every other factory leaves it false, so a plain Keystroke is a
    /// key-down.
    /// </summary>
    public bool IsKeyUp { get; init; }

    /// <summary>
    /// Set only by Scroll and left at zero elsewhere; passed through unchanged from the caller's
    /// delta.
    /// </summary>
    public int WheelDelta { get; init; }

    public bool Horizontal { get; init; }

    /// <summary>
    /// Keyboard fields are zeroed so a click never carries a key or modifiers.
    /// </summary>
    public static RecordingOverlayEvent MouseClick(
        TimeSpan activeElapsed,
        int desktopX,
        int desktopY,
        RecordingOverlayMouseButton button)
        => new(
            RecordingOverlayEventKind.MouseClick,
            activeElapsed,
            desktopX,
            desktopY,
            button,
            VirtualKey: 0,
            RecordingOverlayKeyModifiers.None);

    /// <summary>
    /// Position is fixed at 0,0 because a keystroke has no desktop location here.
    /// </summary>
    public static RecordingOverlayEvent Keystroke(
        TimeSpan activeElapsed,
        int virtualKey,
        RecordingOverlayKeyModifiers modifiers)
        => new(
            RecordingOverlayEventKind.Keystroke,
            activeElapsed,
            DesktopX: 0,
            DesktopY: 0,
            RecordingOverlayMouseButton.None,
            virtualKey,
            modifiers);

    /// <summary>
    /// Reuses Keystroke and copies it with IsKeyUp flipped, so both events share the same Kind and
    /// differ only in that flag.
    /// </summary>
    public static RecordingOverlayEvent KeyRelease(
        TimeSpan activeElapsed,
        int virtualKey,
        RecordingOverlayKeyModifiers modifiers)
        => Keystroke(activeElapsed, virtualKey, modifiers) with { IsKeyUp = true };

    /// <summary>
    /// Carries only a timestamp: position, button, key and modifiers are all zero or None.
    /// </summary>
    public static RecordingOverlayEvent TypingActivity(TimeSpan activeElapsed)
        => new(
            RecordingOverlayEventKind.TypingActivity,
            activeElapsed,
            DesktopX: 0,
            DesktopY: 0,
            RecordingOverlayMouseButton.None,
            VirtualKey: 0,
            RecordingOverlayKeyModifiers.None);

    /// <summary>
    /// The object initializer runs after the positional constructor, adding the wheel data that the
    /// primary parameters cannot hold.
    /// </summary>
    public static RecordingOverlayEvent Scroll(
        TimeSpan activeElapsed,
        int desktopX,
        int desktopY,
        int delta,
        bool horizontal)
        => new(
            RecordingOverlayEventKind.Scroll,
            activeElapsed,
            desktopX,
            desktopY,
            RecordingOverlayMouseButton.None,
            VirtualKey: 0,
            RecordingOverlayKeyModifiers.None)
            { WheelDelta = delta, Horizontal = horizontal };

    /// <summary>
    /// Null unless ForegroundWindow is given a frame; other kinds never set it.
    /// </summary>
    public RecordingTimelineBounds? Area { get; init; }

    public int App { get; init; }

    /// <summary>
    /// Position fields stay at zero; the window is described by Area and App instead.
    /// </summary>
    public static RecordingOverlayEvent ForegroundWindow(
        TimeSpan activeElapsed,
        RecordingTimelineBounds? frame,
        int app)
        => new(
            RecordingOverlayEventKind.ForegroundWindow,
            activeElapsed,
            DesktopX: 0,
            DesktopY: 0,
            RecordingOverlayMouseButton.None,
            VirtualKey: 0,
            RecordingOverlayKeyModifiers.None)
            { Area = frame, App = app };
}
