/*
 * Builds a swatch grid whose tiles are the gradient presets, when asked for, followed by the
 * built-in pictures, and paints each tile itself. Tile ids carry a kind prefix that Paint strips
 * to find the preset or picture. Pictures are decoded lazily into a per-id thumbnail cache that
 * also records failures as null. The grid's Disposed event disposes this object, freeing the
 * thumbnails and the paint cache, so callers only need to hold the grid that Create returns.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// The background chooser grid: the built-in pictures, optionally preceded by the gradient
/// presets. Tile ids say which kind a tile is ("image:" or "gradient:" and the preset's id), so
/// callers can select the tile that matches a stored background. The grid owns this painter and
/// the decoded thumbnails, and disposes them.
/// </summary>
sealed class BackgroundSwatchGrid : IDisposable
{
    const string ImagePrefix = "image:";
    const string GradientPrefix = "gradient:";
    readonly List<SwatchItem> _items = new();
    /// <summary>
    /// A null value records a picture with no bytes or one that failed to decode, so it is not
    /// retried on every paint.
    /// </summary>
    readonly Dictionary<string, Bitmap?> _thumbnails = new(StringComparer.Ordinal);
    readonly UiPaintCache _paint = new();

    BackgroundSwatchGrid(bool includeGradients, string accessibleName)
    {
        if (includeGradients)
        {
            _items.AddRange(BackgroundGradientPresets.All.Select(preset =>
                new SwatchItem(GradientTileId(preset.Id), preset.Label + " gradient", preset.Label)));
        }

        _items.AddRange(BuiltInBackgrounds.All.Select(picture =>
            new SwatchItem(ImageTileId(picture.Id), picture.Name + ". " + picture.Description, picture.Name)));
        Grid = new ModernSwatchGrid { AccessibleName = accessibleName, SelectionStyle = SwatchSelectionStyle.Pill, ShowLabels = true, MinimumTileDip = 56, MaximumTileDip = 88, TileAspect = 0.68f };
        Grid.SetItems(_items);
        Grid.TilePainter = new SwatchTilePainter(Paint);
        // This handler keeps the instance reachable through the grid and ties the cleanup to the
        // grid's lifetime.
        Grid.Disposed += (_, _) => Dispose();
    }

    public ModernSwatchGrid Grid { get; }

    public static ModernSwatchGrid Create(bool includeGradients, string accessibleName) =>
        new BackgroundSwatchGrid(includeGradients, accessibleName).Grid;

    public static string ImageTileId(string builtInId) => ImagePrefix + builtInId;

    public static string GradientTileId(string presetId) => GradientPrefix + presetId;

    void Paint(Graphics graphics, RectangleF art, int index, SwatchTileState state)
    {
        // Skips indices outside the item list and tiles too small to hold a rounded path.
        if (index < 0 || index >= _items.Count || art.Width < 2 || art.Height < 2) return;
        string id = _items[index].Id;
        GraphicsPath path = _paint.RoundedPath(art, 4 * state.Scale);
        if (id.StartsWith(GradientPrefix, StringComparison.Ordinal))
        {
            // The preset id is the text after "gradient:".
            var preset = BackgroundGradientPresets.Find(id[GradientPrefix.Length..]);
            PaintGradient(graphics, path, art, preset);
        }
        else if (Thumbnail(id[ImagePrefix.Length..]) is { } thumbnail)
        {
            var state2 = graphics.Save();
            graphics.SetClip(path);
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // Cover: the picture fills the tile and its overflow is cut off.
            float fit = Math.Max(art.Width / thumbnail.Width, art.Height / thumbnail.Height);
            float width = thumbnail.Width * fit, height = thumbnail.Height * fit;
            graphics.DrawImage(thumbnail, art.X + (art.Width - width) / 2f, art.Y + (art.Height - height) / 2f, width, height);
            graphics.Restore(state2);
        }
        else
        {
            // Shown for a picture with no thumbnail: a faint fill in the foreground colour.
            graphics.FillPath(_paint.Brush(Color.FromArgb(60, state.Foreground)), path);
        }

        if (!state.Enabled)
        {
            // The disabled wash is drawn over whatever the tile already shows.
            graphics.FillPath(_paint.Brush(Color.FromArgb(120, Color.Gray)), path);
        }
    }

    static void PaintGradient(Graphics graphics, GraphicsPath path, RectangleF art, BackgroundGradientPreset preset)
    {
        // With no stops nothing is painted, and the tile shows only the surface under it.
        if (preset.Stops.Count == 0) return;
        using var brush = new LinearGradientBrush(art, Rgb(preset.Stops[0].Rgb), Rgb(preset.Stops[^1].Rgb), preset.AngleDegrees);
        // Two stops are already the brush's end colours. More stops need a ColorBlend, whose first
        // and last positions are forced to 0 and 1, as GDI+ requires, while the middle ones are
        // clamped to [0, 1].
        if (preset.Stops.Count > 2)
        {
            brush.InterpolationColors = new ColorBlend(preset.Stops.Count)
            {
                Colors = preset.Stops.Select(stop => Rgb(stop.Rgb)).ToArray(),
                Positions = preset.Stops.Select((stop, i) => i == 0 ? 0f : i == preset.Stops.Count - 1 ? 1f : Math.Clamp(stop.Position, 0f, 1f)).ToArray(),
            };
        }

        graphics.FillPath(brush, path);
    }

    /// <summary>
    /// Example: 0x3366CC gives R 0x33, G 0x66, B 0xCC; any bits above the low 24 are ignored and
    /// alpha is always 255.
    /// </summary>
    static Color Rgb(uint rgb) => Color.FromArgb(255, (int)(rgb >> 16) & 0xFF, (int)(rgb >> 8) & 0xFF, (int)rgb & 0xFF);

    /// <summary>The built-in picture decoded once, scaled down to a thumbnail; null when it is not in this build.</summary>
    Bitmap? Thumbnail(string builtInId)
    {
        if (_thumbnails.TryGetValue(builtInId, out var cached)) return cached;
        Bitmap? thumbnail = null;
        if (BuiltInBackgrounds.TryGetImageBytes(builtInId) is { Length: > 0 } bytes)
        {
            try
            {
                using var stream = new MemoryStream(bytes);
                using var decoded = new Bitmap(stream);
                // Example: 3840×2160 gives fit = 192/3840 = 0.05, so the thumbnail is 192×108.
                // Pictures already within 192 px keep their size because fit is capped at 1.
                float fit = Math.Min(1f, 192f / Math.Max(decoded.Width, decoded.Height));
                thumbnail = new Bitmap(decoded, Math.Max(1, (int)(decoded.Width * fit)), Math.Max(1, (int)(decoded.Height * fit)));
            }
            catch (ArgumentException exception)
            {
                UiWorkJournal.Report("background-thumbnail", exception);
            }
        }

        _thumbnails[builtInId] = thumbnail;
        return thumbnail;
    }

    public void Dispose()
    {
        // Null entries, which mark pictures that failed to load, are skipped.
        foreach (var thumbnail in _thumbnails.Values) thumbnail?.Dispose();
        _thumbnails.Clear();
        _paint.Dispose();
    }
}
