using System.Drawing.Drawing2D;

namespace GaldaVio.Windows;

/// <summary>
/// A rounded surface panel: a vertical gradient from <see cref="SurfaceTop"/> to
/// <see cref="SurfaceBottom"/> with a faint texture tint and a one-pixel border, corners rounded by
/// <see cref="Radius"/> DIPs. On Aero glass it paints the glass behind itself first and frosts its
/// fill; with <see cref="TransparentOnGlass"/> it shows only the glass there. Setting a colour
/// repaints it, so it can be animated.
/// </summary>
internal class GlassPanel : Panel
{
    private Color _surfaceTop = Color.Empty;
    private Color _surfaceBottom = Color.Empty;
    private Color _borderColor = Color.Empty;
    private Color _textureColor = Color.Empty;
    private float _radius = 8;

    public GlassPanel()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        AeroGlass.RegisterPane(this, PaneSpec);
    }

    /// <summary>Corner radius in DIPs; 0 gives a square panel.</summary>
    public float Radius
    {
        get => _radius;
        set { _radius = Math.Max(0, value); Invalidate(); }
    }

    /// <summary>An input field's frame: the glass keeps its fill opaque enough to type on.</summary>
    public bool IsInputSurface { get; set; }

    /// <summary>On glass the panel paints no fill or border of its own.</summary>
    public bool TransparentOnGlass { get; set; }

    public Color SurfaceTop
    {
        get => _surfaceTop.IsEmpty ? BackColor : _surfaceTop;
        set { _surfaceTop = value; Invalidate(); }
    }

    public Color SurfaceBottom
    {
        get => _surfaceBottom.IsEmpty ? SurfaceTop : _surfaceBottom;
        set { _surfaceBottom = value; Invalidate(); }
    }

    /// <summary>Empty draws no border.</summary>
    public Color BorderColor
    {
        get => _borderColor;
        set { _borderColor = value; Invalidate(); }
    }

    /// <summary>A colour washed faintly over the surface; empty for none.</summary>
    public Color TextureColor
    {
        get => _textureColor;
        set { _textureColor = value; Invalidate(); }
    }

    private float Scale => DeviceDpi / 96f;

    private GlassPaneSpec? PaneSpec()
    {
        if (TransparentOnGlass || Width <= 0 || Height <= 0) return null;
        return new GlassPaneSpec(new RectangleF(0, 0, Width, Height), _radius * Scale,
            IsInputSurface ? GlassPaneKind.Control : GlassPaneKind.Pane, SurfaceBottom);
    }

    protected override void OnPaintBackground(PaintEventArgs eventArgs)
    {
        Graphics graphics = eventArgs.Graphics;
        bool onGlass = AeroGlass.PaintBehind(this, graphics);
        if (!onGlass)
        {
            // The corners outside the rounded surface show the parent's colour.
            using var parent = new SolidBrush(Parent?.BackColor ?? BackColor);
            graphics.FillRectangle(parent, ClientRectangle);
        }
        if (onGlass && TransparentOnGlass) return;
        if (Width <= 0 || Height <= 0) return;
        float scale = Scale;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var bounds = new RectangleF(0.5f * scale, 0.5f * scale, Width - scale, Height - scale);
        using GraphicsPath path = GaldaVioSurfacePanel.CreateRoundedPath(bounds, _radius * scale);
        Color top = SurfaceTop, bottom = SurfaceBottom;
        if (onGlass)
        {
            top = IsInputSurface ? AeroGlass.PanelFrost(top) : AeroGlass.Frost(top);
            bottom = IsInputSurface ? AeroGlass.PanelFrost(bottom) : AeroGlass.Frost(bottom);
        }
        using (var fill = new LinearGradientBrush(new RectangleF(0, 0, Math.Max(1, Width), Math.Max(1, Height)), top, bottom, LinearGradientMode.Vertical))
            graphics.FillPath(fill, path);
        if (!_textureColor.IsEmpty && _textureColor != top)
        {
            using var texture = new SolidBrush(Color.FromArgb(Math.Min(24, (int)_textureColor.A), _textureColor));
            graphics.FillPath(texture, path);
        }
        if (!_borderColor.IsEmpty)
        {
            using var border = new Pen(_borderColor, Math.Max(1, scale));
            graphics.DrawPath(border, path);
        }
    }

}
