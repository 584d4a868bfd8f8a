namespace GaldaVio.Core;

/// <summary>A displayable-image coordinate with origin at the top-left.</summary>
internal readonly record struct AnnotationPoint(double X, double Y)
{
    /// <summary>
    /// Returns a new translated point; the record struct is never changed in place.
    /// </summary>
    public AnnotationPoint Offset(double x, double y) => new(X + x, Y + y);
}
