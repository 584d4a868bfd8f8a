/*
 * Immutable records describe each display's physical bounds, DPI, capture scale, rotation and
 * optional color data, and map frame pixel rectangles back to a source display.
 */
namespace GaldaVio.Core;

/// <summary>
/// ColorInfo defaults to null and Rotation to Unknown when they are not supplied.
/// </summary>
internal sealed record DisplayDescriptor(
    nint MonitorHandle,
    string DeviceName,
    DesktopPhysicalRect PhysicalBounds,
    double DpiX,
    double DpiY,
    double CaptureScale,
    bool IsPrimary,
    DisplayColorInfo? ColorInfo = null,
    DisplayRotation Rotation = DisplayRotation.Unknown
);

internal sealed record DisplayColorInfo(
    string DxgiColorSpace,
    int BitsPerColor,
    double MinLuminanceNits,
    double MaxLuminanceNits,
    double MaxFullFrameLuminanceNits,
    bool IsAdvancedColor,
    bool IsHdrActive
);

/// <summary>
/// Carries the source display's name, DPI, scale and rotation alongside the frame and source
/// rectangles.
/// </summary>
internal sealed record CaptureScaleRegion(
    FramePixelRect FrameBounds,
    DesktopPhysicalRect SourceBounds,
    string DisplayDeviceName,
    double SourceDpiX,
    double SourceDpiY,
    double SourceCaptureScale,
    DisplayRotation SourceRotation
);
