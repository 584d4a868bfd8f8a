/*
 * Builds a swatch grid of scene-lighting presets and paints each tile's art itself. For a tile
 * whose look is Enabled, Paint draws a tinted shadow bitmap, then a rounded card, then an accent
 * light dot; other tiles get only the card. Whenever the rounded art size differs from _solvedFor,
 * Paint calls Solve before reading the per-tile arrays. Shadow bitmaps are cached by tile index
 * and colour, and the grid's Disposed event releases that cache and the paint cache.
 */
using GaldaVio.Core;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace GaldaVio.Windows;

sealed partial class LightingPresetSwatchGrid : IDisposable
{
    const double CardWidth = 100, CardHeight = 70, IconLiftScale = 4.5;
    readonly SceneLighting[] _looks;
    readonly UiPaintCache _paint = new();
    /// <summary>
    /// Keyed by tile index and full ARGB colour, so one tile gets separate bitmaps for its enabled
    /// (alpha 220) and disabled (alpha 110) shadows and for each foreground colour; Dispose
    /// releases every entry.
    /// </summary>
    readonly Dictionary<(int Index, int Colour), Bitmap> _shadowBitmaps = new();
    /// <summary>
    /// Per-tile shadow masks, card rectangles and light points, indexed like _looks and read by
    /// Paint for the size in _solvedFor.
    /// </summary>
    byte[][] _masks = Array.Empty<byte[]>();
    RectangleF[] _cards = Array.Empty<RectangleF>();
    PointF[] _lights = Array.Empty<PointF>();
    Size _solvedFor;

    LightingPresetSwatchGrid(IReadOnlyList<(SceneLightPreset Preset, string Label)> presets, string accessibleName)
    {
        // _looks is parallel to presets, so a tile index from the grid selects the matching look.
        _looks = presets.Select(preset => SceneLightPresets.Create(preset.Preset)).ToArray();
        Grid = new ModernSwatchGrid { AccessibleName = accessibleName, SelectionStyle = SwatchSelectionStyle.Pill, ShowLabels = true, MinimumTileDip = 68, MaximumTileDip = 96, TileAspect = 0.74f };
        // Each item carries the preset's enum name, an accessible name with " light" appended, and
        // the visible label.
        Grid.SetItems(presets.Select(preset => new SwatchItem(preset.Preset.ToString(), preset.Label + " light", preset.Label)));
        Grid.TilePainter = new SwatchTilePainter(Paint);
        // Ties this object's lifetime to the grid, so cached bitmaps and paint resources are
        // released when the grid goes away.
        Grid.Disposed += (_, _) => Dispose();
    }

    public ModernSwatchGrid Grid { get; }

    /// <summary>
    /// Callers receive only the grid; the painter delegate and the Disposed handler are what keep
    /// this instance reachable.
    /// </summary>
    public static ModernSwatchGrid Create(IReadOnlyList<(SceneLightPreset Preset, string Label)> presets, string accessibleName) =>
        new LightingPresetSwatchGrid(presets, accessibleName).Grid;

    Bitmap ShadowBitmap(int index, Color colour)
    {
        (int Index, int Colour) key = (index, colour.ToArgb());
        if (_shadowBitmaps.TryGetValue(key, out Bitmap? cached)) return cached;
        Bitmap bitmap = new(_solvedFor.Width, _solvedFor.Height, PixelFormat.Format32bppArgb);
        byte[] mask = _masks[index];
        int[] pixels = new int[mask.Length];
        for (int i = 0; i < mask.Length; i++)
            pixels[i] = mask[i] * colour.A / 255 << 24 | colour.R << 16 | colour.G << 8 | colour.B;
        BitmapData data = bitmap.LockBits(new Rectangle(Point.Empty, _solvedFor), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try
        {
            // Rows are copied one at a time because data.Stride need not equal Width*4; pixels is
            // packed tightly at Width ints per row.
            for (int y = 0; y < _solvedFor.Height; y++)
                Marshal.Copy(pixels, y * _solvedFor.Width, data.Scan0 + y * data.Stride, _solvedFor.Width);
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
        _shadowBitmaps[key] = bitmap;
        return bitmap;
    }

    void Paint(Graphics graphics, RectangleF art, int index, SwatchTileState state)
    {
        // Out-of-range indices and art smaller than 8 pixels in either dimension draw nothing.
        if (index < 0 || index >= _looks.Length || art.Width < 8 || art.Height < 8) return;
        Size solve = new((int)MathF.Round(art.Width), (int)MathF.Round(art.Height));
        if (solve != _solvedFor) Solve(solve);
        PointF local = new(MathF.Round(art.X), MathF.Round(art.Y));
        // The shadow goes down first so the card and the light dot paint over it.
        if (_looks[index].Enabled) graphics.DrawImageUnscaled(ShadowBitmap(index, Color.FromArgb(state.Enabled ? 220 : 110, state.Foreground)), (int)local.X, (int)local.Y);
        RectangleF card = _cards[index];
        card.Offset(local);
        SolidBrush brush = _paint.Brush(Color.FromArgb(state.Enabled ? 235 : 120, state.Foreground));
        // Corner radius is 4 DIP scaled, capped at half the card height, so a short card becomes a
        // full pill instead of overlapping arcs.
        graphics.FillPath(brush, _paint.RoundedPath(card, Math.Min(card.Height / 2, 4 * state.Scale)));
        if (!_looks[index].Enabled) return;
        PointF light = _lights[index];
        float r = 3.2f * state.Scale;
        // The dot has radius 3.2 DIP scaled and is centred on the tile's light point, offset by
        // the art origin.
        graphics.FillEllipse(_paint.Brush(Color.FromArgb(state.Enabled ? 255 : 130, state.Accent)), local.X + light.X - r, local.Y + light.Y - r, r * 2, r * 2);
    }

    public void Dispose()
    {
        foreach (Bitmap bitmap in _shadowBitmaps.Values) bitmap.Dispose();
        _shadowBitmaps.Clear();
        _paint.Dispose();
    }
}
