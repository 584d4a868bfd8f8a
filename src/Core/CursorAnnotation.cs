namespace GaldaVio.Core;

/// <summary>
/// A cursor-annotation stamp: a cursor glyph at a hotspot.
/// </summary>
/// <param name="Hotspot">The point the cursor's hotspot is anchored on.</param>
/// <param name="Size">The 24–512 pt stamp size.</param>
/// <param name="Shape">The cursor shape.</param>
internal sealed record CursorAnnotation(
    Guid Id,
    AnnotationPoint Hotspot,
    double Size,
    CursorAnnotationShape Shape) : AnnotationObject(Id)
{
    public const double MinimumSize = 24;
    public const double MaximumSize = 512;

    public override AnnotationRect Bounds
    {
        get
        {
            // Bounds always uses the clamped size, so a stored Size of 10 still yields a 24-wide
            // rect and 900 yields 512.
            var size = Math.Clamp(Size, MinimumSize, MaximumSize);
            // The hotspot fraction scales with the stamp, keeping the glyph's tip on Hotspot at
            // any size.
            var (hostFractionX, hostFractionY) = HotspotFraction(Shape);

            // For Hand at size 128 and hotspot (200, 100), the rect starts at (178, 97), since
            // 22/128 and 3/128 of 128 are 22 and 3.
            return new AnnotationRect(
                Hotspot.X - hostFractionX * size,
                Hotspot.Y - hostFractionY * size,
                size,
                size);
        }
    }

    /// <summary>
    /// The hotspot position inside the 128-unit design square, as a fraction per axis; this
    /// offsets the placement rect from the point.
    /// </summary>
    public static (double X, double Y) HotspotFraction(CursorAnnotationShape shape) => shape switch
    {
        CursorAnnotationShape.Hand => (22.0 / 128, 3.0 / 128),
        CursorAnnotationShape.Text => (65.0 / 128, 62.0 / 128),
        CursorAnnotationShape.Crosshair => (65.0 / 128, 65.0 / 128),
        CursorAnnotationShape.Move => (38.0 / 128, 38.0 / 128),
        CursorAnnotationShape.Help => (51.0 / 128, 62.0 / 128),
        CursorAnnotationShape.No => (2.0 / 128, 2.0 / 128),
        _ => (2.0 / 128, 3.0 / 128),
    };
}
