using System.Drawing.Drawing2D;

namespace GaldaVio.Windows;

/// <summary>
/// Draws a control's keyboard-focus ring on a composition sprite just outside the control, so the
/// ring can reach past the control's own bounds and fade in without repainting it.
/// <see cref="Show"/> reports whether the layer took the ring; when it did not (no compositor,
/// high contrast, motion off) the control paints its own ring.
/// </summary>
internal sealed class EditorFocusLayer
{
    private const int FadeMs = 120;
    private readonly Control _owner;
    private readonly Func<Color> _color;
    private readonly float _outsetDip;
    private readonly float _radiusDip;
    private readonly float _strokeDip;
    private CompositionSprite? _sprite;

    public EditorFocusLayer(Control owner, Func<Color> color, float outsetDip = 1.5f, float radiusDip = 6f, float strokeDip = 2f)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        _color = color ?? throw new ArgumentNullException(nameof(color));
        _outsetDip = outsetDip;
        _radiusDip = radiusDip;
        _strokeDip = strokeDip;
        _owner.Disposed += (_, _) => Release();
        _owner.SizeChanged += (_, _) => { if (Active) Show(); };
    }

    /// <summary>The ring is on the composition layer now.</summary>
    public bool Active => _sprite is { IsAvailable: true };

    /// <summary>Puts the ring on the layer and fades it in; false when the layer cannot host it.</summary>
    public bool Show()
    {
        Release();
        if (SystemInformation.HighContrast || !UiMotion.Enabled || !_owner.IsHandleCreated || !_owner.Visible) return false;
        float scale = _owner.DeviceDpi / 96f;
        float outset = (_outsetDip + _strokeDip) * scale;
        var bounds = new RectangleF(-outset, -outset, _owner.Width + outset * 2, _owner.Height + outset * 2);
        Color color = _color();
        float stroke = _strokeDip * scale;
        float radius = (_radiusDip + _outsetDip) * scale;
        _sprite = CompositionLayerHost.TryAddSprite(_owner, bounds, graphics =>
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            var ring = new RectangleF(stroke / 2, stroke / 2, bounds.Width - stroke, bounds.Height - stroke);
            using GraphicsPath path = GaldaVioSurfacePanel.CreateRoundedPath(ring, radius);
            using var pen = new Pen(color, stroke);
            graphics.DrawPath(pen, path);
        });
        if (_sprite is null || !_sprite.IsAvailable)
        {
            Release();
            return false;
        }
        _sprite.AnimateOpacity(0f, 0);
        _sprite.AnimateOpacity(1f, FadeMs);
        return true;
    }

    public void Hide() => Release();

    private void Release()
    {
        _sprite?.Dispose();
        _sprite = null;
    }
}
