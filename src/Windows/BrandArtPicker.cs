/*
 * Owns four controls that are built together and forwards their changes as one Changed event,
 * after repainting the style grid so its tiles follow the new colours or seed. Each style tile is
 * rendered with SkiaSharp at 96×64, passed through PNG into a GDI+ bitmap and cached by style,
 * seed and colour list. The cache is emptied wholesale once it passes 64 entries, and again on
 * Dispose. A logo file dropped into the zone is loaded as a thumbnail of at most 160 px a side,
 * shown in the zone, and its name is kept.
 */
using System.Drawing.Drawing2D;
using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Windows;

/// <summary>
/// The controls of the welcome brand step, built together and hosted by the page: a logo drop zone,
/// the brand colour row, the background style grid (each tile a small render of that style in the
/// brand colours) and a shuffle button that picks a new seed. <see cref="Changed"/> is raised
/// whenever the logo, colours, style or seed change; <see cref="Inputs"/> holds what the art is
/// rendered from.
/// </summary>
internal sealed class BrandArtPicker : IThemedControl, IDisposable
{
    private const int ThumbnailWidth = 96;
    private const int ThumbnailHeight = 64;
    /// <summary>
    /// The colours are keyed as a joined string, because a list would compare by reference. Entries
    /// for old seeds or colours stay until the cache overflows.
    /// </summary>
    private readonly Dictionary<(BrandArtStyle Style, int Seed, string Colors), Bitmap> _thumbnails = new();
    private int _seed;

    public BrandArtPicker(Color startColor)
    {
        // The seed is replaced on each Shuffle click and feeds both the tiles and Inputs.
        _seed = Random.Shared.Next();
        Logo = new WelcomeLogoZone { AccessibleName = "Logo" };
        Swatches = new WelcomeSwatchRow { Colors = [new SKColor(startColor.R, startColor.G, startColor.B, 255)] };
        Styles = new ModernSwatchGrid
        {
            AccessibleName = "Background style",
            SelectionStyle = SwatchSelectionStyle.Ring,
            ShowLabels = true,
            MinimumTileDip = 72,
            MaximumTileDip = 104,
            TileAspect = 0.66f,
            TilePainter = PaintStyleTile
        };
        // Tile i stands for BrandArt.Styles[i]; PaintStyleTile and SelectedStyle rely on this
        // order.
        Styles.SetItems(BrandArt.Styles.Select(style => new SwatchItem(style.ToString(), BrandArt.Name(style) + " background", BrandArt.Name(style))));
        Styles.SelectedIndex = 0;
        Shuffle = new ModernDialogButton { Text = "Shuffle", AccessibleName = "Shuffle the background" };

        Logo.FileChosen += (_, path) => LoadLogo(path);
        Swatches.ColorsChanged += (_, _) => RaiseChanged();
        Styles.SelectedIndexChanged += (_, _) => RaiseChanged();
        Shuffle.Click += (_, _) =>
        {
            _seed = Random.Shared.Next();
            RaiseChanged();
        };
    }

    public event EventHandler? Changed;

    public WelcomeLogoZone Logo { get; }

    public WelcomeSwatchRow Swatches { get; }

    public ModernSwatchGrid Styles { get; }

    public ModernDialogButton Shuffle { get; }

    /// <summary>The chosen logo's file name without its extension; empty when there is none.</summary>
    public string LogoName { get; private set; } = string.Empty;

    /// <summary>What the background art is rendered from.</summary>
    public (IReadOnlyList<SKColor> Colors, BrandArtStyle Style, int Seed) Inputs =>
        (Swatches.Colors, SelectedStyle, _seed);

    private BrandArtStyle SelectedStyle =>
        Styles.SelectedIndex >= 0 ? BrandArt.Styles[Styles.SelectedIndex] : BrandArt.Styles[0];

    public void ApplyTheme(EditorThemePalette theme)
    {
        ArgumentNullException.ThrowIfNull(theme);
        Logo.ApplyTheme(theme);
        Swatches.ApplyTheme(theme);
        Styles.ApplyTheme(theme, theme.PanelBottom);
        Shuffle.BackColor = theme.Button;
        Shuffle.ForeColor = theme.Text;
    }

    private void RaiseChanged()
    {
        // Repainting the grid makes every tile look up the cache with the new seed or colours,
        // which renders any missing tile.
        Styles.Invalidate();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void LoadLogo(string path)
    {
        string fileName = Path.GetFileName(path);
        Logo.ShowLoading(fileName);
        try
        {
            // Disposing the decoded image releases the file that Image.FromFile keeps open; the
            // thumbnail is a separate bitmap.
            using var image = Image.FromFile(path);
            // Example: 800×400 gives fit = min(1, 0.2, 0.4) = 0.2, so the thumbnail is 160×80.
            // Images within 160 px keep their size.
            float fit = Math.Min(1f, Math.Min(160f / image.Width, 160f / image.Height));
            var thumbnail = new Bitmap(image, Math.Max(1, (int)(image.Width * fit)), Math.Max(1, (int)(image.Height * fit)));
            // Set only on success; after a failed load, the previous name and logo stay.
            LogoName = Path.GetFileNameWithoutExtension(path);
            Logo.ShowLogo(fileName, thumbnail, "Your logo is on every capture's brand kit.");
            RaiseChanged();
        }
        catch (Exception exception) when (exception is IOException or OutOfMemoryException or ArgumentException or UnauthorizedAccessException)
        {
            // GDI+ reports an unreadable image as out of memory.
            Logo.ShowError("This file could not be read as an image.");
        }
    }

    private void PaintStyleTile(Graphics graphics, RectangleF art, int index, SwatchTileState state)
    {
        BrandArtStyle style = BrandArt.Styles[index];
        IReadOnlyList<SKColor> colors = Swatches.Colors;
        string key = string.Join(",", colors.Select(color => color.ToString()));
        if (!_thumbnails.TryGetValue((style, _seed, key), out Bitmap? thumbnail))
        {
            // Drops the whole cache, not the oldest entry, and disposes every bitmap in it.
            if (_thumbnails.Count > 64) ClearThumbnails();
            using SKBitmap rendered = BrandArt.Render(style, colors, _seed, ThumbnailWidth, ThumbnailHeight, grain: false);
            using SKImage image = SKImage.FromBitmap(rendered);
            using SKData png = image.Encode(SKEncodedImageFormat.Png, 100);
            using var stream = new MemoryStream(png.ToArray());
            using var decoded = new Bitmap(stream);
            // The copy no longer depends on the memory stream, which is disposed here; GDI+ needs
            // a stream to stay open for as long as a bitmap is read from it.
            thumbnail = new Bitmap(decoded);
            _thumbnails[(style, _seed, key)] = thumbnail;
        }
        GraphicsState saved = graphics.Save();
        // The path can be disposed right after SetClip, because the Graphics keeps its own clip
        // region.
        using (var path = GaldaVioSurfacePanel.CreateRoundedPath(art, Styles.ArtCornerRadiusPixels))
            graphics.SetClip(path);
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        graphics.DrawImage(thumbnail, art);
        graphics.Restore(saved);
    }

    private void ClearThumbnails()
    {
        foreach (Bitmap bitmap in _thumbnails.Values) bitmap.Dispose();
        _thumbnails.Clear();
    }

    /// <summary>
    /// Frees only the cached tiles; the four controls are not disposed here.
    /// </summary>
    public void Dispose() => ClearThumbnails();
}
