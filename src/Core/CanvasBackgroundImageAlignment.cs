namespace GaldaVio.Core;

/// <summary>
/// Where a background image sits when it does not fill the canvas.
/// </summary>
internal enum CanvasBackgroundImageAlignment
{
    Center,
    Middle = Center,
    TopLeft,
    Top,
    TopRight,
    Left,
    Right,
    BottomLeft,
    Bottom,
    BottomRight
}
