using System.Drawing.Drawing2D;

namespace GaldaVio.Windows;

/// <summary>
/// The capture preview of the quick-access window: a picture box whose image is drawn with high
/// quality scaling inside rounded corners over a checkerboard (so transparent captures read as
/// transparent), with a one-pixel theme border.
/// </summary>
internal sealed class QuickAccessPreviewBox : PictureBox, IThemedControl
{
    private const float CornerRadiusDip = 8f;
    private EditorThemePalette _theme;

    public QuickAccessPreviewBox(EditorThemePalette theme)
    {
        _theme = theme ?? throw new ArgumentNullException(nameof(theme));
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
    }

    public void ApplyTheme(EditorThemePalette theme)
    {
        _theme = theme ?? throw new ArgumentNullException(nameof(theme));
        BackColor = theme.CanvasTop;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs eventArgs)
    {
        Graphics graphics = eventArgs.Graphics;
        using (var outside = new SolidBrush(Parent?.BackColor ?? _theme.PanelBottom))
            graphics.FillRectangle(outside, ClientRectangle);
        float scale = DeviceDpi / 96f;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var frame = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
        using GraphicsPath path = GaldaVioSurfacePanel.CreateRoundedPath(frame, CornerRadiusDip * scale);
        GraphicsState state = graphics.Save();
        graphics.SetClip(path);
        using (var background = new SolidBrush(BackColor)) graphics.FillRectangle(background, ClientRectangle);
        if (Image is { } image && image.Width > 0 && image.Height > 0)
        {
            RectangleF target = ImageBounds(image);
            PaintChecker(graphics, target, scale);
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.DrawImage(image, target);
        }
        graphics.Restore(state);
        using var border = new Pen(_theme.Border, Math.Max(1, scale));
        graphics.DrawPath(border, path);
    }

    /// <summary>Where the image lands for the size mode; Zoom and the default both fit it centred.</summary>
    private RectangleF ImageBounds(Image image)
    {
        switch (SizeMode)
        {
            case PictureBoxSizeMode.StretchImage:
                return ClientRectangle;
            case PictureBoxSizeMode.Normal:
                return new RectangleF(0, 0, image.Width, image.Height);
            case PictureBoxSizeMode.CenterImage:
                return new RectangleF((Width - image.Width) / 2f, (Height - image.Height) / 2f, image.Width, image.Height);
            default:
                float fit = Math.Min(Width / (float)image.Width, Height / (float)image.Height);
                float width = image.Width * fit, height = image.Height * fit;
                return new RectangleF((Width - width) / 2f, (Height - height) / 2f, width, height);
        }
    }

    private void PaintChecker(Graphics graphics, RectangleF area, float scale)
    {
        float cell = 8 * scale;
        using var light = new SolidBrush(_theme.CheckerLight);
        using var dark = new SolidBrush(_theme.CheckerDark);
        graphics.FillRectangle(light, area);
        for (float y = area.Top; y < area.Bottom; y += cell)
        {
            for (float x = area.Left + (((int)((y - area.Top) / cell)) % 2 == 0 ? cell : 0); x < area.Right; x += cell * 2)
            {
                graphics.FillRectangle(dark, x, y, Math.Min(cell, area.Right - x), Math.Min(cell, area.Bottom - y));
            }
        }
    }
}
