/*
 * Describes an ellipse by its rectangle, stroke and optional fill, and reports that rectangle,
 * normalized, as its bounds.
 */
namespace GaldaVio.Core;

internal sealed record EllipseAnnotation(
    Guid Id,
    AnnotationRect Rect,
    uint StrokeBgra,
    double StrokeWidth,
    uint FillBgra,
    bool Filled) : AnnotationObject(Id)
{
    public override AnnotationRect Bounds => Rect.Normalize();
}
