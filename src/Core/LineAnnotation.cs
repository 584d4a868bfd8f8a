/*
 * Describes a straight line, whose bounds are the box spanning its two endpoints.
 */
namespace GaldaVio.Core;

internal sealed record LineAnnotation(Guid Id, AnnotationPoint Start, AnnotationPoint End, uint StrokeBgra, double StrokeWidth) : AnnotationObject(Id)
{
    /// <summary>
    /// For Start (5,2) and End (1,4), the box is x 1, y 2, width 4, height 2.
    /// </summary>
    public override AnnotationRect Bounds => new AnnotationRect(
        Math.Min(Start.X, End.X),
        Math.Min(Start.Y, End.Y),
        Math.Abs(End.X - Start.X),
        Math.Abs(End.Y - Start.Y)).Normalize();
}
