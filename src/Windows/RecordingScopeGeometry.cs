/*
 * Computes, in physical desktop pixels, the rectangles for an outline around the recorded area and
 * for dimming the rest of a display. Both methods clip to the display bounds and drop empty
 * rectangles, so callers get between zero and four regions.
 */
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal static class RecordingScopeGeometry
{
    /// <summary>
    /// Builds four bands whose thickness is clamped to the recorded size, and the vertical bands
    /// overlap the horizontal ones at the corners. For recorded (100,100)-(300,200) with thickness
    /// 4: top (100,100,300,104), bottom (100,196,300,200), left (100,100,104,200), right
    /// (296,100,300,200). Parts off the display are then clipped away.
    /// </summary>
    public static IReadOnlyList<DesktopPhysicalRect> GetOutlineRegions(
        DesktopPhysicalRect displayBounds,
        DesktopPhysicalRect recordedBounds,
        int thicknessPixels)
    {
        if (displayBounds.Width <= 0 || displayBounds.Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(displayBounds));
        }

        if (recordedBounds.Width <= 0 || recordedBounds.Height <= 0 || thicknessPixels <= 0)
        {
            return [];
        }

        int edgeWidth = Math.Min(thicknessPixels, recordedBounds.Width);
        int edgeHeight = Math.Min(thicknessPixels, recordedBounds.Height);
        DesktopPhysicalRect[] edges =
        [
            new DesktopPhysicalRect(
                recordedBounds.Left, recordedBounds.Top,
                recordedBounds.Right, recordedBounds.Top + edgeHeight),
            new DesktopPhysicalRect(
                recordedBounds.Left, recordedBounds.Bottom - edgeHeight,
                recordedBounds.Right, recordedBounds.Bottom),
            new DesktopPhysicalRect(
                recordedBounds.Left, recordedBounds.Top,
                recordedBounds.Left + edgeWidth, recordedBounds.Bottom),
            new DesktopPhysicalRect(
                recordedBounds.Right - edgeWidth, recordedBounds.Top,
                recordedBounds.Right, recordedBounds.Bottom),
        ];

        var regions = new List<DesktopPhysicalRect>(capacity: 4);
        foreach (DesktopPhysicalRect edge in edges)
        {
            AddIfNonEmpty(regions, displayBounds.Intersect(edge));
        }

        return regions;
    }

    // Complete dark shield for the display that is being recorded.
    // Intersecting with the chosen scope leaves the recorded area fully visible.
    public static IReadOnlyList<DesktopPhysicalRect> GetDimmedRegions(
        DesktopPhysicalRect displayBounds,
        DesktopPhysicalRect recordedBounds)
    {
        if (displayBounds.Width <= 0 || displayBounds.Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(displayBounds));
        }

        DesktopPhysicalRect visibleScope = displayBounds.Intersect(recordedBounds);
        // When the scope lies entirely off this display, the whole display is dimmed.
        if (visibleScope.Width <= 0 || visibleScope.Height <= 0)
        {
            return [displayBounds];
        }

        // The top and bottom bands span the full width, and the side bands cover only the scope's
        // rows, so none overlap. For display (0,0,1920,1080) and scope (100,100,300,200):
        // (0,0,1920,100), (0,200,1920,1080), (0,100,100,200), (300,100,1920,200).
        var regions = new List<DesktopPhysicalRect>(capacity: 4);
        AddIfNonEmpty(regions, new DesktopPhysicalRect(
            displayBounds.Left, displayBounds.Top,
            displayBounds.Right, visibleScope.Top));
        AddIfNonEmpty(regions, new DesktopPhysicalRect(
            displayBounds.Left, visibleScope.Bottom,
            displayBounds.Right, displayBounds.Bottom));
        AddIfNonEmpty(regions, new DesktopPhysicalRect(
            displayBounds.Left, visibleScope.Top,
            visibleScope.Left, visibleScope.Bottom));
        AddIfNonEmpty(regions, new DesktopPhysicalRect(
            visibleScope.Right, visibleScope.Top,
            displayBounds.Right, visibleScope.Bottom));
        return regions;
    }

    private static void AddIfNonEmpty(
        List<DesktopPhysicalRect> destination,
        DesktopPhysicalRect bounds)
    {
        if (bounds.Width > 0 && bounds.Height > 0)
        {
            destination.Add(bounds);
        }
    }
}
