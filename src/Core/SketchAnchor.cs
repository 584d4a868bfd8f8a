namespace GaldaVio.Core;

/// <summary>
/// The corner a sketch mark is anchored to; Start and End are the left and right corners.
/// </summary>
internal enum SketchAnchor
{
    TopLeft,
    TopStart = TopLeft,
    TopRight,
    TopEnd = TopRight,
    BottomLeft,
    BottomStart = BottomLeft,
    BottomRight,
    BottomEnd = BottomRight
}
