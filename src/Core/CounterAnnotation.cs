/*
 * Records a numbered counter marker centered on a point, with colors and stroke width.
 */
namespace GaldaVio.Core;

internal sealed record CounterAnnotation(
    Guid Id,
    AnnotationPoint Center,
    int Number,
    double Diameter,
    uint FillBgra,
    uint TextBgra,
    double StrokeWidth) : AnnotationObject(Id)
{
    /// <summary>
    /// Bounds are the square around the circle: center (10,10), diameter 4 gives (8,8,4,4).
    /// </summary>
    public override AnnotationRect Bounds => new(
        Center.X - Diameter / 2,
        Center.Y - Diameter / 2,
        Diameter,
        Diameter);
}
