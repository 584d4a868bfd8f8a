/*
 * Keeps a floating camera box inside the unit canvas. Normalize clamps width and height to 0.08..1
 * first, so X and Y can then be bounded by the space that is left and the box never spills past
 * the right or bottom edge. Any non-finite value falls back to Default.
 */
using System.Text.Json.Serialization;

namespace GaldaVio.Core;

/// <summary>
/// Floating-camera box as fractions of the canvas (0..1; Y down), so it keeps its place across
/// output sizes.
/// </summary>
internal readonly record struct RecordingCameraNormalizedRect(
    double X,
    double Y,
    double Width,
    double Height)
{
    public static RecordingCameraNormalizedRect Default { get; } = new(X: 0.72, Y: 0.70, Width: 0.26, Height: 0.26);

    public RecordingCameraNormalizedRect Normalize()
    {
        var width = ClampFinite(Width, minimum: 0.08, maximum: 1, fallback: Default.Width);
        var height = ClampFinite(Height, minimum: 0.08, maximum: 1, fallback: Default.Height);
        // For example, X 0.9 with width 0.26 clamps to 0.74. Width is at most 1, so the maximum 1
        // - width never drops below 0.
        return new RecordingCameraNormalizedRect(
            X: ClampFinite(X, minimum: 0, maximum: 1 - width, fallback: Default.X),
            Y: ClampFinite(Y, minimum: 0, maximum: 1 - height, fallback: Default.Y),
            Width: width,
            Height: height);
    }

    private static double ClampFinite(double value, double minimum, double maximum, double fallback) =>
        Math.Clamp(double.IsFinite(value) ? value : fallback, minimum, maximum);
}
