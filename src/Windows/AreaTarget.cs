/*
 * Describes a window or a whole display as a target area, with its physical bounds and a corner
 * radius. The private constructor leaves ForWindow and ForDisplay as the only ways to build one,
 * and each sets exactly one of Window and Display.
 */
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed class AreaTarget
{
    private AreaTarget(
        AreaTargetKind kind,
        DesktopPhysicalRect bounds,
        int cornerRadius,
        WindowDescriptor? window,
        DisplayDescriptor? display)
    {
        Kind = kind;
        Bounds = bounds;
        CornerRadius = cornerRadius;
        Window = window;
        Display = display;
    }

    public AreaTargetKind Kind { get; }
    public DesktopPhysicalRect Bounds { get; }
    public int CornerRadius { get; }
    public WindowDescriptor? Window { get; }
    public DisplayDescriptor? Display { get; }

    public static AreaTarget ForWindow(WindowDescriptor window)
    {
        // A radius is kept only for windows reporting rounded corners that are not maximized;
        // otherwise it is 0.
        return new AreaTarget(
            AreaTargetKind.Window,
            window.CaptureBounds,
            window.HasRoundedCorners && !window.IsMaximized ? window.CornerRadiusPixels : 0,
            window,
            display: null);
    }

    public static AreaTarget ForDisplay(DisplayDescriptor display)
    {
        return new AreaTarget(
            AreaTargetKind.Display,
            display.PhysicalBounds,
            cornerRadius: 0,
            window: null,
            display);
    }
}
