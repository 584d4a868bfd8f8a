/*
 * Paints a rounded panel background, either over glass reported by AeroGlass or over the parent's
 * painted backdrop, with an extra outline in high-contrast mode. When CastsShadow is set, the
 * panel hooks its current parent's Paint event and draws stacked translucent rounded rectangles
 * around its own bounds on the parent's surface. Location, size and visibility changes invalidate
 * the old and new shadow areas on the parent, and parent changes and disposal move or remove the
 * Paint subscription. Radius is in 96-DPI units and scaled by DeviceDpi at paint time.
 */
using System.Drawing.Drawing2D;

namespace GaldaVio.Windows;

/// <summary>
/// Rounded surface with low, layered shadows.
/// </summary>
internal sealed class GaldaVioSurfacePanel : Panel
{
    /// <summary>
    /// Number of stacked shadow fills; each is translucent, so overlapping layers darken towards
    /// the panel.
    /// </summary>
    private const int ShadowSteps = 6;
    private int _radius;
    /// <summary>
    /// The control whose Paint event carries PaintShadow, tracked so the handler is removed from
    /// exactly that control.
    /// </summary>
    private Control? _shadowParent;
    /// <summary>
    /// Parent-relative area last invalidated for the shadow, kept so that area is repainted after a
    /// move or resize.
    /// </summary>
    private Rectangle _shadowBounds;

    private void PaintGlassLayer(PaintEventArgs eventArgs)
    {
        OnPaintBackground(eventArgs);
        OnPaint(eventArgs);
    }

    /// <summary>Opt-in soft shadow, painted on the parent around the panel.</summary>
    public bool CastsShadow { get; init; }

    public int Radius
    {
        get => _radius;
        set
        {
            // Negative values clamp to 0, which CreateRoundedPath draws as a plain rectangle.
            _radius = Math.Max(0, value);
            Invalidate();
        }
    }

    protected override void OnPaintBackground(PaintEventArgs eventArgs)
    {
        Graphics graphics = eventArgs.Graphics;
        bool glass = AeroGlass.PaintBehind(this, graphics);
        // Without glass behind it, the parent's backdrop is painted so the rounded corners blend in.
        if (!glass)
        {
            ParentBackdrop.PaintParent(this, graphics);
        }

        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

        float scale = DeviceDpi / 96f;
        // Max(1, …) keeps the path non-empty while the panel has zero width or height.
        RectangleF panelBounds = new(0, 0, Math.Max(1, Width), Math.Max(1, Height));
        using GraphicsPath panelPath = CreateRoundedPath(panelBounds, _radius * scale);
        // The solid or frosted fill is skipped only when glass is behind and AeroGlass reports it
        // as rendered.
        if (!glass || !AeroGlass.IsRendered(this))
        {
            using SolidBrush fill = new(glass ? AeroGlass.PanelFrost(BackColor) : BackColor);
            graphics.FillPath(fill, panelPath);
        }

        if (SystemInformation.HighContrast)
        {
            // The outline is inset by half its width so the stroke stays inside the panel: at 144
            // DPI the pen is 1.5 wide and the inset 0.75.
            float inset = Math.Max(1f, scale) / 2f;
            using GraphicsPath contrastPath = CreateRoundedPath(RectangleF.Inflate(panelBounds, -inset, -inset), _radius * scale);
            using Pen edge = new(SystemColors.WindowText, Math.Max(1f, scale));
            graphics.DrawPath(edge, contrastPath);
        }
    }

    protected override void OnParentChanged(EventArgs eventArgs)
    {
        // Detaching from the old parent stops the shadow from being painted there.
        if (_shadowParent is not null)
        {
            _shadowParent.Paint -= PaintShadow;
        }

        _shadowParent = Parent;
        if (_shadowParent is not null)
        {
            _shadowParent.Paint += PaintShadow;
        }

        base.OnParentChanged(eventArgs);
    }

    protected override void OnLocationChanged(EventArgs eventArgs)
    {
        InvalidateShadow();
        base.OnLocationChanged(eventArgs);
    }

    protected override void OnSizeChanged(EventArgs eventArgs)
    {
        InvalidateShadow();
        base.OnSizeChanged(eventArgs);
    }

    protected override void OnVisibleChanged(EventArgs eventArgs)
    {
        InvalidateShadow();
        base.OnVisibleChanged(eventArgs);
    }

    /// <summary>
    /// 8 units at 96 DPI, 12 at 144 DPI.
    /// </summary>
    private float ShadowExtent => 8 * DeviceDpi / 96f;

    private void InvalidateShadow()
    {
        Control? parent = _shadowParent;
        // Before the parent has a handle there is nothing to repaint.
        if (parent is null || !parent.IsHandleCreated)
        {
            return;
        }

        // The previous area is invalidated first, so a moved or shrunk panel does not leave its
        // old shadow behind.
        if (!_shadowBounds.IsEmpty)
        {
            parent.Invalidate(_shadowBounds, invalidateChildren: false);
        }

        int extent = (int)Math.Ceiling(ShadowExtent);
        // A hidden panel has no shadow area, so nothing new is invalidated.
        _shadowBounds = Visible
            ? Rectangle.Inflate(Bounds, extent, extent)
            : Rectangle.Empty;
        if (!_shadowBounds.IsEmpty)
        {
            parent.Invalidate(_shadowBounds, invalidateChildren: false);
        }
    }

    private void PaintShadow(object? sender, PaintEventArgs eventArgs)
    {
        if (!CastsShadow || !Visible || Width <= 0 || Height <= 0 || SystemInformation.HighContrast)
        {
            return;
        }

        float extent = ShadowExtent;
        float scale = DeviceDpi / 96f;
        RectangleF shadowBounds = RectangleF.Inflate(Bounds, extent, extent);
        if (!eventArgs.ClipRectangle.IntersectsWith(Rectangle.Ceiling(shadowBounds)))
        {
            return;
        }

        Graphics graphics = eventArgs.Graphics;
        GraphicsState state = graphics.Save();
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Parents with brightness below 0.35 get a denser shadow, alpha 22 instead of 9 per layer,
        // so it stays visible on dark backgrounds.
        bool dark = sender is Control parentControl
            && parentControl.BackColor.GetBrightness() < 0.35f;
        using SolidBrush shadow = new(Color.FromArgb(dark ? 22 : 9, 0, 0, 0));
        try
        {
            for (int step = 0; step < ShadowSteps; step++)
            {
                // Expansion shrinks linearly from the full extent: at 96 DPI it is 8, 6.67, 5.33,
                // 4, 2.67 and 1.33, inflated by 85% of each, so the smallest rectangles overlap
                // most and the shadow is darkest near the edge, shifted 2 units down.
                float distribution = step / (float)ShadowSteps;
                float expansion = extent * (1f - distribution);
                RectangleF rectangle = RectangleF.Inflate(Bounds, expansion * 0.85f, expansion * 0.85f);
                rectangle.Offset(0, 2 * scale);
                using GraphicsPath path = CreateRoundedPath(rectangle, _radius * scale + expansion);
                graphics.FillPath(shadow, path);
            }
        }
        finally
        {
            graphics.Restore(state);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Removing the handler keeps the parent from painting a shadow for a disposed panel.
        if (disposing && _shadowParent is not null)
        {
            _shadowParent.Paint -= PaintShadow;
            _shadowParent = null;
        }

        base.Dispose(disposing);
    }

    protected override void OnParentBackColorChanged(EventArgs eventArgs)
    {
        // The corners show the parent's backdrop, so they repaint when its colour changes.
        Invalidate();
        base.OnParentBackColorChanged(eventArgs);
    }

    public static GraphicsPath CreateRoundedPath(RectangleF rectangle, float radius)
    {
        GraphicsPath path = new();
        // The diameter is capped by the shorter side, so radius 20 on a 30-high rectangle gives
        // diameter 30 and fully rounded ends; a diameter of 1 or less, including zero radius,
        // gives a plain rectangle.
        float diameter = Math.Min(radius * 2, Math.Min(rectangle.Width, rectangle.Height));
        if (diameter <= 1)
        {
            path.AddRectangle(rectangle);
            path.CloseFigure();
            return path;
        }

        // Arcs run clockwise from the top-left corner, each a quarter turn, so the closed figure
        // is one rounded outline.
        path.AddArc(rectangle.Left, rectangle.Top, diameter, diameter, 180, 90);
        path.AddArc(rectangle.Right - diameter, rectangle.Top, diameter, diameter, 270, 90);
        path.AddArc(rectangle.Right - diameter, rectangle.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(rectangle.Left, rectangle.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    private GlassPaneSpec? GlassSpec()
    {
        float scale = DeviceDpi / 96f;
        return new GlassPaneSpec(
            new RectangleF(0, 0, Math.Max(1, Width), Math.Max(1, Height)),
            _radius * scale,
            GlassPaneKind.Pane,
            AeroGlass.PanelFrost(BackColor));
    }
}
