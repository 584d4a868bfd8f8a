/*
 * Keeps the editor's GPU scene inputs in a record struct, so two snapshots are equal exactly when
 * every field matches, and computes frame strips around given bounds.
 */
using System.Drawing;

namespace GaldaVio.Windows;

/// <summary>
/// Comparable snapshot of the editor's GPU-drawn scene state.
/// </summary>
internal readonly record struct EditorGpuScene(
    EditorThemePalette Theme,
    float DpiScale,
    Rectangle ImageBounds,
    bool Checkerboard,
    bool Shadow,
    bool Compatibility,
    bool PreviewCropped = false,
    Rectangle PreviewSource = default,
    Rectangle PreviewDestination = default,
    bool Glass = false,
    bool CanvasEdge = false)
{
    public static (Rectangle Top, Rectangle Bottom, Rectangle Left, Rectangle Right)
        EdgeStrips(
            Rectangle bounds,
            float dpiScale)
    {
        // Thickness is the DPI scale rounded, at least 1, and Math.Round takes halves to even, so
        // 1.5 gives 2 and 2.5 gives 2. With bounds (10, 20, 100, 50) and thickness 2, top is (8,
        // 18, 104, 2), bottom (8, 70, 104, 2), left (8, 20, 2, 50) and right (110, 20, 2, 50), so
        // the strips lie outside the bounds and top and bottom cover the corners.
        var thickness = Math.Max(
            1,
            (int)Math.Round(
                dpiScale));
        return (
            new Rectangle(
                bounds.Left - thickness,
                bounds.Top - thickness,
                bounds.Width + thickness * 2,
                thickness),
            new Rectangle(
                bounds.Left - thickness,
                bounds.Bottom,
                bounds.Width + thickness * 2,
                thickness),
            new Rectangle(
                bounds.Left - thickness,
                bounds.Top,
                thickness,
                bounds.Height),
            new Rectangle(
                bounds.Right,
                bounds.Top,
                thickness,
                bounds.Height));
    }
}
