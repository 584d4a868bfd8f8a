/*
 * Fixes what one recording captures (display, window or area) with its native handle and physical
 * bounds, and derives a display label from Kind.
 */
namespace GaldaVio.Core;

/// <summary>
/// Immutable snapshot: exactly what this recording records.
/// </summary>
internal sealed record RecordingSource(
    RecordingSourceKind Kind,
    DisplayDescriptor Display,
    nint NativeHandle,
    DesktopPhysicalRect PhysicalBounds,
    WindowDescriptor? Window = null,
    Selection? AreaSelection = null)
{
    /// <summary>
    /// Tests Kind alone, so a set Window with another Kind is not a window; the window label falls
    /// back to "Window" when Window is null.
    /// </summary>
    public bool IsWindow => Kind == RecordingSourceKind.Window;

    /// <summary>Snapshot target name for display.</summary>
    public string DisplayLabel => Kind switch
    {
        RecordingSourceKind.Area => $"Area {PhysicalBounds.Width} × {PhysicalBounds.Height}",
        RecordingSourceKind.Window => Window?.DisplayLabel ?? "Window",
        _ => Display.IsPrimary ? "Primary display" : Display.DeviceName
    };
}
