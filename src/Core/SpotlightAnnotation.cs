namespace GaldaVio.Core;

/// <summary>
/// A spotlight rectangle: the canvas is dimmed except inside the rectangle.
/// </summary>
internal sealed record SpotlightAnnotation(
    Guid Id,
    AnnotationRect Rect,
    uint DimBgra) : AnnotationObject(Id)
{
    /// <summary>
    /// Normalized so the undimmed area has non-negative extents whatever the drag direction.
    /// </summary>
    public override AnnotationRect Bounds => Rect.Normalize();
}
