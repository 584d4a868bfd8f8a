using System.Drawing;
using System.Drawing.Drawing2D;

namespace GaldaVio.Windows;

/// <summary>Geometry shared by segmented controls: the track the segment buttons sit on.</summary>
internal static class UiSegmentedMetrics
{
    /// <summary>The track's corner radius for a bar of the given height, at most 9 px.</summary>
    public static float TrackRadius(float height) => Math.Max(0f, Math.Min(height / 2f, 9f));

    /// <summary>The rounded track behind a row of segment buttons; the caller disposes it.</summary>
    public static GraphicsPath TrackPath(RectangleF bounds) =>
        GaldaVioSurfacePanel.CreateRoundedPath(bounds, TrackRadius(bounds.Height));
}
