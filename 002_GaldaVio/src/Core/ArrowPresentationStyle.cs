namespace GaldaVio.Core;

/// <summary>
/// The look of an arrow's shaft and head.
/// </summary>
internal enum ArrowPresentationStyle
{
    Sharp,
    Double,
    DoubleHollow,
    MonocularSolid,
    BinocularSolid,
    BinocularOutline
}
