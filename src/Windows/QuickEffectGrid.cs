/*
 * Shows a "None" entry plus every text effect preset as a four-column grid of miniatures, sized
 * from DIP constants scaled by the monitor DPI. Painting draws a rounded placeholder for each cell
 * and, the first time a cell is painted, starts a thread-pool render of its thumbnail; the result
 * is baked into a GDI+ bitmap and handed back through BeginInvoke, where its arrival timestamp
 * drives a short fade-in. Pointer hover and keyboard focus share one highlight ring, and a click
 * or Enter raises EffectChosen with the item's id, null for None. One cancellation source ties all
 * background renders to the control's lifetime.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using GaldaVio.Core;
using GaldaVio.Imaging;
using SkiaSharp;

namespace GaldaVio.Windows;

/// <summary>
/// The text-effect picker: each effect is shown as a small rendered miniature.
/// Thumbnails are rendered off the UI thread, baked into rounded premultiplied
/// ARGB bitmaps and faded in once they arrive.
/// Keyboard: arrows move the cell, Enter applies.
/// </summary>
internal sealed class QuickEffectGrid : Control
{
    private const int Columns = 4;
    private const float TileDip = 84f;
    private const float GapDip = 8f;
    private const float InsetDip = 12f;
    private const float CaptionDip = 26f;
    private const float LabelDip = 20f;
    /// <summary>
    /// Art height is the tile width times this ratio: at 96 dpi an 84 DIP tile gets 52.08 DIP of
    /// art, with the label row below it.
    /// </summary>
    private const float ArtAspect = 0.62f;

    private readonly EditorThemePalette _theme;
    private readonly float _scale;
    /// <summary>
    /// Index 0 is always the "None" entry with a null Id; presets follow in TextEffectPresets.All
    /// order.
    /// </summary>
    private readonly (string? Id, string Name, string Brief)[] _items;
    private readonly int _selected;
    private readonly Bitmap?[] _tiles;
    /// <summary>
    /// Set once per index before its render starts and never cleared, so a failed render leaves
    /// that cell showing its placeholder instead of retrying on every paint.
    /// </summary>
    private readonly bool[] _requested;
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Stopwatch timestamp of each tile's arrival; zero means no fade is running for that tile,
    /// either because none has arrived or because it has finished.
    /// </summary>
    private readonly long[] _tileReadyAt;
    private UiAnimation? _tileFade;
    private readonly Font _captionFont;
    private readonly Font _labelFont;
    private int _hover = -1;
    private int _focus;
    /// <summary>
    /// True after an arrow or Home/End move, so the ring follows _focus instead of the pointer
    /// until the mouse moves again.
    /// </summary>
    private bool _keyboard;
    private readonly HoverHighlight _hot;

    public event Action<string?>? EffectChosen;

    public QuickEffectGrid(EditorThemePalette theme, int dpi, string? currentId)
    {
        SetStyle(ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        _theme = theme;
        // Clamped to at least 1, so the grid is never drawn smaller than its 96 dpi layout.
        _scale = Math.Max(1f, dpi / 96f);
        var list = new List<(string?, string, string)> { (null, "None", "Plain text, no effect") };
        list.AddRange(TextEffectPresets.All.Select(preset => (preset.Id, preset.Label, preset.Description)));
        _items = list.ToArray();
        // An unknown or missing current id makes FindIndex return -1, which Math.Max turns into 0,
        // marking "None" as current.
        _selected = Math.Max(0, Array.FindIndex(_items, item => string.Equals(item.Id, currentId, StringComparison.Ordinal)));
        _focus = _selected;
        _hot = new HoverHighlight(this, LabelDip, TileDamage);
        _tiles = new Bitmap[_items.Length];
        _requested = new bool[_items.Length];
        _tileReadyAt = new long[_items.Length];
        _captionFont = AppTypography.Create(8f, UiFontWeight.SemiBold, GraphicsUnit.Point, UiFontRole.Body);
        _labelFont = AppTypography.Create(8.25f, UiFontWeight.Medium, GraphicsUnit.Point, UiFontRole.Body);
        BackColor = theme.PanelBottom;
        ForeColor = theme.Text;
        AccessibleName = "Text effects";
        AccessibleRole = AccessibleRole.Grouping;
        // Ceiling division: with 9 items, (9 + 3) / 4 gives 3 rows.
        int rows = (_items.Length + Columns - 1) / Columns;
        float width = InsetDip * 2 + Columns * TileDip + (Columns - 1) * GapDip;
        // With 3 rows at 96 dpi: 12 + 26 + 3 × (52.08 + 20) + 2 × 8 + 12 = 282.24, rounded up to
        // 283 pixels; the width is 24 + 336 + 24 = 384.
        float height = InsetDip + CaptionDip + rows * (TileDip * ArtAspect + LabelDip) + (rows - 1) * GapDip + InsetDip;
        Size = new Size((int)Math.Ceiling(width * _scale), (int)Math.Ceiling(height * _scale));
    }

    private float S(float dip) => dip * _scale;

    /// <summary>The effect name, just under the art and inside the cell.</summary>
    private RectangleF LabelBounds(int index)
    {
        RectangleF art = ArtBounds(index);
        // Starts 2 DIP below the art, reaches 2 DIP past each side and is 2 DIP shorter than the
        // label row, so the text stays inside the cell.
        return new RectangleF(art.Left - S(2), art.Bottom + S(2), art.Width + S(4), S(LabelDip) - S(2));
    }

    // The selection and hover rings sit just outside the art; the label row belongs too.
    private Rectangle TileDamage(int index)
    {
        // HoverHighlight can ask about -1, meaning no cell, which yields no repaint area.
        if (index < 0 || index >= _items.Length)
        {
            return Rectangle.Empty;
        }
        // A 5 DIP inflation covers the ring, which sits 3 DIP outside the art with a pen up to 2
        // DIP wide.
        return Rectangle.Union(
            Rectangle.Ceiling(RectangleF.Inflate(ArtBounds(index), S(5), S(5))),
            Rectangle.Ceiling(LabelBounds(index)));
    }

    /// <summary>The effect miniature alone; the whole cell rides the hit test and focus ring.</summary>
    private RectangleF ArtBounds(int index)
    {
        int column = index % Columns;
        int row = index / Columns;
        float gap = S(GapDip);
        float width = S(TileDip);
        float height = width * ArtAspect;
        // Row stride is art height plus label row plus gap; every edge is rounded to whole pixels
        // so the art and its baked bitmap line up.
        float x = S(InsetDip) + column * (width + gap);
        float y = S(InsetDip) + S(CaptionDip) + row * (height + S(LabelDip) + gap);
        return new RectangleF(MathF.Round(x), MathF.Round(y), MathF.Round(width), MathF.Round(height));
    }

    private RectangleF CellBounds(int index)
    {
        RectangleF art = ArtBounds(index);
        return new RectangleF(art.Left, art.Top, art.Width, art.Height + S(LabelDip));
    }

    private int TileAt(Point point)
    {
        for (int index = 0; index < _items.Length; index++)
        {
            // Inflating by 4 DIP on each side spans the 8 DIP gaps, so a point between cells still
            // selects a neighbour; where two inflated cells touch, the lower index wins.
            if (RectangleF.Inflate(CellBounds(index), S(4), S(4)).Contains(point))
            {
                return index;
            }
        }
        return -1;
    }

    private void Choose(int index)
    {
        if (index >= 0 && index < _items.Length)
        {
            EffectChosen?.Invoke(_items[index].Id);
        }
    }

    protected override bool IsInputKey(Keys keyData)
    {
        Keys key = keyData & Keys.KeyCode;
        // Without this the arrows and Enter would be used for dialog navigation and never reach
        // OnKeyDown.
        return key is Keys.Right or Keys.Left or Keys.Down or Keys.Up or Keys.Home or Keys.End or Keys.Enter
            || base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Moves are linear over the index, so Right at the end of a row lands on the next row's
        // first cell; Down from the last row clamps to the last item.
        int? next = e.KeyCode switch
        {
            Keys.Right => _focus + 1,
            Keys.Left => _focus - 1,
            Keys.Down => _focus + Columns,
            Keys.Up => _focus - Columns,
            Keys.Home => 0,
            Keys.End => _items.Length - 1,
            _ => null,
        };
        if (next is int target)
        {
            _focus = Math.Clamp(target, 0, _items.Length - 1);
            _keyboard = true;
            SyncHot(false);
            Invalidate();
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Enter)
        {
            Choose(_focus);
            e.Handled = true;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int hit = TileAt(e.Location);
        // The same cell only returns early when the pointer already drives the ring; after
        // keyboard movement any mouse move hands the ring back to the pointer.
        if (hit == _hover && !_keyboard)
        {
            return;
        }
        _hover = hit;
        _keyboard = false;
        // Moving into empty space keeps _focus on the last hovered cell, so Enter still applies
        // it.
        if (hit >= 0)
        {
            _focus = hit;
        }
        Cursor = hit >= 0 ? Cursors.Hand : Cursors.Default;
        SyncHot(true);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hover >= 0)
        {
            // When the keyboard drives the ring, SyncHot keeps targeting _focus, so leaving the
            // control does not clear it.
            _hover = -1;
            SyncHot(true);
        }
    }

    /// <summary>Pointer moves fade the ring between cells; keyboard moves snap it.</summary>
    private void SyncHot(bool fade)
    {
        int target = _keyboard ? _focus : _hover;
        if (fade)
        {
            _hot.Set(target);
        }
        else
        {
            _hot.Jump(target);
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button == MouseButtons.Left)
        {
            // TileAt returns -1 outside every cell, which Choose ignores.
            Choose(TileAt(e.Location));
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _hot.Dispose();
            _tileFade?.Cancel();
            // Cancelling before the tiles are freed makes pending BeginInvoke callbacks discard
            // their bitmaps instead of storing them in the freed array.
            _lifetime.Cancel();
            _lifetime.Dispose();
            for (int index = 0; index < _tiles.Length; index++)
            {
                _tiles[index]?.Dispose();
                _tiles[index] = null;
            }
            _captionFont.Dispose();
            _labelFont.Dispose();
        }
        base.Dispose(disposing);
    }

    private void PaintTile(Graphics graphics, int index, Brush placeholder)
    {
        RectangleF art = ArtBounds(index);
        float radius = S(7);
        float fade = TileAlpha(index);
        // Once the fade reaches full opacity the tile is drawn directly and its timestamp cleared,
        // which drops it from InvalidateFadingTiles.
        if (_tiles[index] is Bitmap tile && fade >= 1f)
        {
            graphics.DrawImage(tile, Rectangle.Round(art));
            _tileReadyAt[index] = 0;
        }
        else if (_tiles[index] is Bitmap faded)
        {
            using (GraphicsPath path = GaldaVioSurfacePanel.CreateRoundedPath(art, radius))
            {
                graphics.FillPath(placeholder, path);
            }
            ImageAttributes attributes = new();
            try
            {
                // Matrix33 scales alpha, so the tile is blended over the placeholder just painted
                // at the current fade level.
                attributes.SetColorMatrix(new ColorMatrix { Matrix33 = fade });
                Rectangle rectangle = Rectangle.Round(art);
                graphics.DrawImage(faded, rectangle, 0, 0, faded.Width, faded.Height, GraphicsUnit.Pixel, attributes);
            }
            finally
            {
                attributes?.Dispose();
            }
        }
        else
        {
            using (GraphicsPath path = GaldaVioSurfacePanel.CreateRoundedPath(art, radius))
            {
                graphics.FillPath(placeholder, path);
                if (!_requested[index])
                {
                    // Requested at the rounded art size, so the bake is a 1:1 pixel match for
                    // where it is drawn.
                    RequestTile(index, Size.Round(art.Size), radius);
                }
            }
        }
        bool selected = index == _selected;
        float hover = _hot.Level(index);
        if (selected || hover > 0f)
        {
            using GraphicsPath ring = GaldaVioSurfacePanel.CreateRoundedPath(RectangleF.Inflate(art, S(3), S(3)), radius + S(3));
            Color blend = UiMotion.Blend(BackColor, _theme.Text, 0.45f);
            using Pen pen = new(selected ? _theme.Accent : Color.FromArgb((int)Math.Round(255 * hover), blend), selected ? S(2f) : S(1.6f));
            graphics.DrawPath(pen, ring);
        }
        AppTypography.DrawText(graphics, _items[index].Name, _labelFont, Rectangle.Round(LabelBounds(index)),
            selected ? _theme.Text : UiMotion.Blend(_theme.MutedText, _theme.Text, hover), StringAlignment.Center, StringAlignment.Center, false, true);
    }

    private void RequestTile(int index, Size size, float radius)
    {
        _requested[index] = true;
        string? id = _items[index].Id;
        CancellationToken token = _lifetime.Token;
        // Passing the token means a render cancelled before it starts never runs.
        _ = Task.Run(() =>
        {
            Bitmap tile;
            try
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }
                using SKBitmap rendered = TextEffectRenderer.RenderTile(id, AnnotationEditorForm.TextEffectTileSample(id), size.Width, size.Height, AnnotationEditorForm.TextEffectTileBackground);
                tile = Bake(rendered, radius);
            }
            catch (Exception exception)
            {
                UiWorkJournal.Report("quick-effect-tile", exception);
                return;
            }
            try
            {
                // BeginInvoke throws InvalidOperationException when the window handle is gone; the
                // catch below then frees the tile, since nothing else owns it.
                BeginInvoke(new Action(() =>
                {
                    // The callback owns the tile until it is stored; if the control is gone or
                    // cancelled it frees it here.
                    if (IsDisposed || token.IsCancellationRequested)
                    {
                        tile.Dispose();
                        return;
                    }
                    _tiles[index]?.Dispose();
                    _tiles[index] = tile;
                    _tileReadyAt[index] = Stopwatch.GetTimestamp();
                    Invalidate(TileArtDamage(index));
                    _tileFade?.Cancel();
                    // One shared animation restarts on each arrival and repaints every tile that
                    // still has a timestamp for about 120 ms.
                    _tileFade = UiAnimation.Run(this, 120, MotionEasing.Standard, _ => InvalidateFadingTiles());
                }));
            }
            catch (InvalidOperationException)
            {
                tile.Dispose();
            }
        }, token);
    }

    private float TileAlpha(int index)
    {
        long readyAt = _tileReadyAt[index];
        int duration = UiMotion.Duration(120);
        // When the motion duration comes back as zero or less, tiles appear at full opacity at
        // once.
        if (readyAt == 0 || duration <= 0)
        {
            return 1f;
        }
        // 60 ms into a 120 ms fade gives alpha 0.5.
        return (float)Math.Clamp(Stopwatch.GetElapsedTime(readyAt).TotalMilliseconds / duration, 0, 1);
    }

    private Rectangle TileArtDamage(int index) => Rectangle.Ceiling(RectangleF.Inflate(ArtBounds(index), S(4), S(4)));

    private void InvalidateFadingTiles()
    {
        for (int index = 0; index < _tileReadyAt.Length; index++)
        {
            if (_tileReadyAt[index] != 0)
            {
                Invalidate(TileArtDamage(index));
            }
        }
    }

    private static Bitmap Bake(SKBitmap source, float radius)
    {
        int width = source.Width;
        int height = source.Height;
        using SKSurface surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        SKCanvas canvas = surface.Canvas;
        canvas.Clear(SKColors.Transparent);
        using SKRoundRect clip = new(new SKRect(0, 0, width, height), radius, radius);
        // The antialiased clip leaves the corners outside the rounded rectangle transparent, with
        // soft edges.
        canvas.ClipRoundRect(clip, SKClipOperation.Intersect, true);
        // 1:1 blit with nearest sampling, clipped to the rounded tile.
        canvas.DrawBitmap(source, 0, 0, new SKSamplingOptions(SKFilterMode.Nearest), null);
        using SKPixmap pixels = surface.PeekPixels();
        Bitmap tile = new(width, height, PixelFormat.Format32bppPArgb);
        BitmapData destination = tile.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
        try
        {
            // Copied row by row through a managed buffer because the Skia row pitch and the GDI+
            // stride may differ; each row carries exactly width × 4 bytes.
            byte[] row = new byte[width * 4];
            for (int y = 0; y < height; y++)
            {
                Marshal.Copy(pixels.GetPixels() + y * pixels.RowBytes, row, 0, row.Length);
                Marshal.Copy(row, 0, destination.Scan0 + y * destination.Stride, row.Length);
            }
        }
        finally
        {
            tile.UnlockBits(destination);
        }
        return tile;
    }

    protected override AccessibleObject CreateAccessibilityInstance() => new GridAccessibleObject(this);

    private sealed class GridAccessibleObject(QuickEffectGrid owner) : ControlAccessibleObject(owner)
    {
        public override int GetChildCount() => owner._items.Length;
        /// <summary>
        /// One accessible child per item, in the same order as the grid.
        /// </summary>
        public override AccessibleObject? GetChild(int index) => index < 0 || index >= owner._items.Length ? null : new TileAccessibleObject(owner, index);
    }

    private sealed class TileAccessibleObject(QuickEffectGrid owner, int index) : AccessibleObject
    {
        public override string Name => owner._items[index].Name + ". " + owner._items[index].Brief;
        public override AccessibleRole Role => AccessibleRole.PushButton;
        public override AccessibleObject? Parent => owner.AccessibilityObject;
        public override Rectangle Bounds => owner.RectangleToScreen(Rectangle.Round(owner.CellBounds(index)));
        /// <summary>
        /// Checked marks the effect that was current when the grid opened, matching the accent
        /// ring.
        /// </summary>
        public override AccessibleStates State => AccessibleStates.Focusable | (index == owner._selected ? AccessibleStates.Checked : AccessibleStates.None);
        public override string DefaultAction => "Press";
        public override void DoDefaultAction() => owner.Choose(index);
    }
}
