using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// One display's part of a cross-display recording, frozen when the recording is set up.
/// </summary>
/// <param name="MonitorHandle">The display's monitor handle, the key for its capture stream.</param>
/// <param name="DeviceName">The display device name, used in messages and topology checks.</param>
/// <param name="DisplayBounds">The whole display on the desktop, in physical pixels.</param>
/// <param name="SourceBounds">The part read from the display's frame, monitor-relative.</param>
/// <param name="CompositeBounds">Where that part lands in the composite, relative to its origin.</param>
/// <param name="ColorInfo">The display's colour state when the snapshot was taken.</param>
internal sealed record MultiDisplayRecordingSourceSnapshot(
    nint MonitorHandle,
    string DeviceName,
    DesktopPhysicalRect DisplayBounds,
    MonitorPhysicalRect SourceBounds,
    DesktopPhysicalRect CompositeBounds,
    DisplayColorInfo? ColorInfo);
