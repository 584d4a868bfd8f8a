namespace GaldaVio.Core;

/// <summary>
/// The look of an arrow's shaft and head. The values follow the inspector's arrow-style list
/// (open, filled, double open, double filled), whose selected index is cast to this type.
/// </summary>
internal enum ArrowPresentationStyle
{
    MonocularOutline,
    MonocularSolid,
    BinocularOutline,
    BinocularSolid,
    // The hand-drawn renderer's names for the same looks.
    Sharp = MonocularSolid,
    DoubleHollow = BinocularOutline,
    Double = BinocularSolid
}
