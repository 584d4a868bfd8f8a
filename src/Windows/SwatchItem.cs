namespace GaldaVio.Windows;

/// <summary>
/// One tile of a <see cref="ModernSwatchGrid"/>: the id the form selects by, the name screen readers
/// and tooltips use, and an optional short label drawn under the tile.
/// </summary>
internal sealed record SwatchItem(string Id, string Name, string? Label = null);
