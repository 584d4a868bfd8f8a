namespace GaldaVio.Windows;

/// <summary>The painter a swatch row draws each tile's glyph art with. Receives the art
/// rectangle already inset inside the tile's frame and ring; the painter owns the fill and
/// whatever is drawn on it, while <see cref="SwatchTileController"/> owns the frame, the ring
/// and the interaction states.</summary>
internal delegate void SwatchTilePainter(
    System.Drawing.Graphics graphics,
    System.Drawing.RectangleF art,
    int index,
    SwatchTileState state);
