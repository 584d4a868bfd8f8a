namespace GaldaVio.Core;

/// <summary>
/// The hand-drawn marks a sketch overlay can draw.
/// </summary>
internal enum SketchShape
{
    Arrow,
    ArrowLoop,
    Box,
    Rectangle = Box,
    RoundedRectangle,
    Circle,
    Ellipse = Circle,
    Check,
    Cross,
    Underline,
    Line,
    Line3D,
    Dimension,
    Divider,
    Freehand,
    Draw = Freehand,
    Highlight,
    Highlighter = Highlight,
    Omnipresence
}
