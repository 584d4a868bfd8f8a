using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Imaging;

/// <summary>A recorded Aero bubble as placed on one frame.</summary>
internal sealed record AeroBubbleOnFrame(
    Guid PrimaryKeyframeId,
    RecordingAeroBubbleSettings Settings,
    SKPoint Center,
    SKPoint Anchor,
    float RadiusX,
    float RadiusY,
    float Pop,
    float Opacity,
    RecordingOverlayFrameMapping Mapping)
{
    /// <summary>The eliptical reach that squash allows, in radii, at which a point still lies under the bubble.</summary>
    public float Reach(SKPoint point)
    {
        // Radii below 1 are raised to 1 so a collapsed bubble never divides by zero.
        var dx = (point.X - Center.X) / Math.Max(1f, RadiusX);
        var dy = (point.Y - Center.Y) / Math.Max(1f, RadiusY);
        // A value of 1 lies on the ellipse edge; a point 10 right of a centre with radius 20 gives
        // 0.5.
        return MathF.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>The position of <paramref name="point"/> within the mapping's source bounds, as fractions clamped to 0..1;
    /// an axis without extent answers its middle.</summary>
    public (double X, double Y) SpotAt(SKPoint point)
    {
        var bounds = Mapping.SourceBounds;
        // Both corners are mapped so that the fraction is measured in frame space, whatever the
        // mapping does.
        var origin = Mapping.MapDesktop(bounds.Left, bounds.Top);
        var extent = Mapping.MapDesktop(bounds.Left + bounds.Width, bounds.Top + bounds.Height);
        var width = extent.X - origin.X;
        var height = extent.Y - origin.Y;
        // Extents under 0.001 answer 0.5, keeping the division away from near-zero widths.
        return (
            Math.Abs(width) < 0.001f ? 0.5 : Math.Clamp((double)((point.X - origin.X) / width), 0d, 1d),
            Math.Abs(height) < 0.001f ? 0.5 : Math.Clamp((double)((point.Y - origin.Y) / height), 0d, 1d));
    }

    /// <summary>The shorter side of the mapping's content rectangle.</summary>
    public float CardSide => Math.Min(Mapping.ContentRect.Width, Mapping.ContentRect.Height);
}

/// <summary>A recorded bubble's drawing, with the number of source pixels per frame pixel.</summary>
internal sealed record AeroBubblePicture(
    Action<SKCanvas> Draw,
    float SourcePixelsPerFramePixel);
