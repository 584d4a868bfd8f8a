/*
 * Represents an arrow between two endpoints with two optional control points. When a control point
 * is not set, it is resolved to a point on the straight segment, at one third or two thirds of the
 * way from Start to End. Bounds takes the minimum and maximum over Start, End and both resolved
 * control points.
 */
namespace GaldaVio.Core;

internal sealed record ArrowAnnotation(
    Guid Id,
    AnnotationPoint Start,
    AnnotationPoint End,
    uint StrokeBgra,
    double StrokeWidth) : AnnotationObject(Id)
{
    public AnnotationPoint? Control1 { get; init; }

    public AnnotationPoint? Control2 { get; init; }

    public ArrowPresentationStyle PresentationStyle { get; init; }

    public override AnnotationRect Bounds
    {
        get
        {
            var resolvedControl1 = ResolveControl1();
            var resolvedControl2 = ResolveControl2();
            var minX = Math.Min(Math.Min(Start.X, End.X), Math.Min(resolvedControl1.X, resolvedControl2.X));
            var maxX = Math.Max(Math.Max(Start.X, End.X), Math.Max(resolvedControl1.X, resolvedControl2.X));
            var minY = Math.Min(Math.Min(Start.Y, End.Y), Math.Min(resolvedControl1.Y, resolvedControl2.Y));
            var maxY = Math.Max(Math.Max(Start.Y, End.Y), Math.Max(resolvedControl1.Y, resolvedControl2.Y));

            return new AnnotationRect(minX, minY, maxX - minX, maxY - minY).Normalize();
        }
    }

    public AnnotationPoint ResolveControl1()
    {
        // For Start (0,0) and End (9,3), this resolves to (3,1).
        return Control1 ?? Lerp(Start, End, 1d / 3d);
    }

    public AnnotationPoint ResolveControl2()
    {
        // For Start (0,0) and End (9,3), this resolves to (6,2).
        return Control2 ?? Lerp(Start, End, 2d / 3d);
    }

    /// <summary>
    /// An amount of 0 returns start and 1 returns end, and values in between move linearly.
    /// </summary>
    private static AnnotationPoint Lerp(AnnotationPoint start, AnnotationPoint end, double amount)
    {
        return new AnnotationPoint(
            start.X + ((end.X - start.X) * amount),
            start.Y + ((end.Y - start.Y) * amount));
    }
}
