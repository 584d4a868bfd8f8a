using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class AreaPickerSession
{
    /// <summary>
    /// A committed area in the dock's area mode can be moved and resized, so it shows its
    /// resize handles; a magnetic pick commits on release and has none.
    /// </summary>
    public bool ShowHandles => _dock is { Mode: AreaDockMode.Area };

    /// <summary>An aspect ratio is in force, so only the corners resize the area.</summary>
    public bool AspectLocked => _state.AspectRatio.HasValue;

    /// <summary>
    /// The resize handle under the point, numbered clockwise from the top-left corner (0 top-left,
    /// 1 top, 2 top-right, 3 right, 4 bottom-right, 5 bottom, 6 bottom-left, 7 left), or -1.
    /// The handle markers are reached within 9 dp; elsewhere an edge is reached within 5 dp. With an
    /// aspect lock only the corners count.
    /// </summary>
    private int HandleAt(DesktopPhysicalPoint point, DesktopPhysicalRect bounds)
    {
        var scale = DipScaleAt(point);
        var handleReach = (int)Math.Round(HandleReachDip * scale);
        var middleX = bounds.Left + bounds.Width / 2;
        var middleY = bounds.Top + bounds.Height / 2;
        ReadOnlySpan<int> xs = [bounds.Left, middleX, bounds.Right, bounds.Right, bounds.Right, middleX, bounds.Left, bounds.Left];
        ReadOnlySpan<int> ys = [bounds.Top, bounds.Top, bounds.Top, middleY, bounds.Bottom, bounds.Bottom, bounds.Bottom, middleY];
        for (var handle = 0; handle < 8; handle++)
        {
            if (AspectLocked && handle % 2 == 1)
            {
                continue;
            }
            if (Math.Abs(point.X - xs[handle]) <= handleReach && Math.Abs(point.Y - ys[handle]) <= handleReach)
            {
                return handle;
            }
        }
        return AspectLocked ? -1 : EdgeAt(point, bounds, (int)Math.Round(EdgeReachDip * scale));
    }

    /// <summary>Physical pixels per dp on the display under the point; 1 off every display.</summary>
    private double DipScaleAt(DesktopPhysicalPoint point)
    {
        foreach (var display in _displays)
        {
            if (display.PhysicalBounds.Contains(point))
            {
                return display.DpiX > 0 ? display.DpiX / 96d : 1d;
            }
        }
        return 1d;
    }
}
