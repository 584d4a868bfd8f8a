using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// One card of the editor's 2× upscaler comparison: a centre crop rendered by the card's model,
/// its title and a detail line. Clicking a card chooses its model; the selected card carries the
/// accent ring. The card owns the thumbnail it is given.
/// </summary>
internal sealed class UpscalerPreviewCard : Control
{
    private readonly UiPaintCache _paint = new();
    private EditorThemePalette _theme = EditorThemePalette.Light;
    private Bitmap? _thumbnail;
    private string _detail = "Waiting for preview";
    private bool _fallback;
    private bool _selected;
    private bool _hover;

    public UpscalerPreviewCard(RasterUpscaleBackend backend, string title)
    {
        Backend = backend;
        Title = title;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        AccessibleRole = AccessibleRole.PushButton;
        // The card owns its thumbnail and paint cache, so both are released when the control is
        // disposed.
        Disposed += (_, _) =>
        {
            _thumbnail?.Dispose();
            _thumbnail = null;
            _paint.Dispose();
        };
    }

    public RasterUpscaleBackend Backend { get; }

    public string Title { get; }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Selected
    {
        get => _selected;
        set
        {
            if (_selected == value)
            {
                return;
            }

            _selected = value;
            AccessibleDescription = value ? "Selected upscaler" : AccessibleDescription;
            Invalidate();
        }
    }

    public void ApplyTheme(EditorThemePalette theme)
    {
        _theme = theme;
        Invalidate();
    }

    /// <summary>Shows that a fresh preview is being rendered; the old thumbnail is dropped.</summary>
    public void SetLoading()
    {
        _thumbnail?.Dispose();
        _thumbnail = null;
        _detail = "Rendering 2× preview…";
        _fallback = false;
        Invalidate();
    }

    /// <summary>Takes ownership of <paramref name="thumbnail"/>; fallback marks a result the model could not give.</summary>
    public void SetPreview(Bitmap? thumbnail, string detail, bool fallback)
    {
        // Passing the bitmap that is already shown must not dispose it, because it remains the
        // thumbnail.
        if (!ReferenceEquals(_thumbnail, thumbnail))
        {
            _thumbnail?.Dispose();
        }

        // A null thumbnail draws the Input-colored placeholder in the art area.
        _thumbnail = thumbnail;
        _detail = detail;
        _fallback = fallback;
        Invalidate();
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        _hover = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hover = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        Invalidate();
        base.OnEnabledChanged(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Scale relative to 96 DPI: at 144 DPI it is 1.5, so the corner radius becomes 12 px.
        float scale = DeviceDpi / 96f;
        // A half-pixel inset puts the 1 px stroke on pixel centres, so the border stays inside the
        // control.
        var bounds = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
        // A disabled card ignores hover and keeps the plain card fill.
        Color fill = !Enabled ? _theme.Card : _hover ? _theme.ButtonHover : _theme.Card;
        graphics.FillPath(_paint.Brush(fill), _paint.RoundedPath(bounds, 8f * scale));
        graphics.DrawPath(_paint.Pen(_selected ? _theme.Accent : _theme.Border, _selected ? 2f * scale : scale),
            _paint.RoundedPath(bounds, 8f * scale));

        float pad = 8f * scale;
        // The art is at most half the card width: a 200 px card at 96 DPI gets min(112, 100) =
        // 100.
        var art = new RectangleF(pad, pad, Math.Min(112f * scale, Width / 2f), Height - 2f * pad);
        if (_thumbnail is { } thumbnail)
        {
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // The thumbnail is stretched to the art rectangle, so its aspect ratio is not
            // preserved.
            graphics.DrawImage(thumbnail, art);
        }
        else
        {
            graphics.FillRectangle(_paint.Brush(_theme.Input), art);
        }

        float textLeft = art.Right + pad;
        // Math.Max keeps the text width at least 1 on a card narrower than the art and padding.
        var titleBounds = new Rectangle((int)textLeft, (int)pad, Math.Max(1, Width - (int)textLeft - (int)pad), (int)(20 * scale));
        var detailBounds = new Rectangle(titleBounds.Left, titleBounds.Bottom, titleBounds.Width, Math.Max(1, Height - titleBounds.Bottom - (int)pad));
        TextRenderer.DrawText(graphics, Title, Font, titleBounds, Enabled ? _theme.Text : _theme.MutedText,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        // A fallback result shows its detail in the warning color to set it apart from a real
        // model preview.
        Color detailColor = _fallback ? _theme.WarningColor : _theme.MutedText;
        TextRenderer.DrawText(graphics, _detail, Font, detailBounds, detailColor,
            TextFormatFlags.Left | TextFormatFlags.Top | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}
