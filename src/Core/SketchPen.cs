namespace GaldaVio.Core;

/// <summary>
/// The pen a sketch mark is drawn with.
/// </summary>
internal enum SketchPen
{
    Marker,
    Pencil,
    FinePen,
    Highlighter,
    Round
}
