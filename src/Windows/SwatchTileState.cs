using System.Drawing;

namespace GaldaVio.Windows;

/// <summary>
/// What a swatch row hands a <see cref="SwatchTilePainter"/> for one tile: whether the tile is
/// enabled and hovered, the glyph and accent colours for the current theme and state, and the
/// DPI scale the art is drawn at.
/// </summary>
internal readonly record struct SwatchTileState(
    bool Enabled,
    bool Hover,
    Color Foreground,
    Color Accent,
    float Scale);
