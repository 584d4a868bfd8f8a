/*
 * Records a colored highlight rectangle, optionally flagged as a text highlight, with normalized
 * bounds.
 */
namespace GaldaVio.Core;

internal sealed record HighlightAnnotation(
    Guid Id,
    AnnotationRect Rect,
    uint FillBgra,
    bool TextHighlight) : AnnotationObject(Id)
{
    public override AnnotationRect Bounds => Rect.Normalize();
}
