namespace GaldaVio.Core;

/// <summary>
/// The cursor glyph a cursor stamp shows; Arrow is the default pointer.
/// </summary>
internal enum CursorAnnotationShape
{
    Arrow,
    Hand,
    Text,
    IBeam = Text,
    Crosshair,
    Move,
    Help,
    No
}
