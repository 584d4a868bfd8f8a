/*
 * Gives one control press, hover and success effects by covering it with two composition sprites
 * while an effect plays. The first sprite is a mask filled with the parent's background; the
 * second, created after it, is a scalable snapshot of the control's own painting. Mouse, capture
 * and Space-key events drive scaling through EnsureSprite, which builds the pair on demand.
 * Release drops both sprites and invalidates the control so it paints normally again. A change to
 * size, colors, text, font, DPI, visibility, enabled state, focus, handle or parent releases the
 * pair, because the snapshot would be stale.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace GaldaVio.Windows;

/// <summary>Instance-scoped press, hover and success motion for a tile control.</summary>
internal sealed class CompositionTileMotion : IDisposable
{
    private readonly Control _anchor;
    private CompositionLayerHost _host;
    private CompositionSprite _mask;
    private CompositionSprite _sprite;
    private bool _pressed;
    private bool _disposed;
    private readonly List<UiTween> _tweens = [];

    public CompositionTileMotion(Control anchor)
    {
        _anchor = anchor;
        anchor.HandleCreated += Ready;
        anchor.MouseDown += MouseDown;
        anchor.MouseUp += MouseUp;
        anchor.MouseEnter += MouseEnter;
        anchor.MouseLeave += MouseLeave;
        anchor.MouseCaptureChanged += CaptureChanged;
        anchor.KeyDown += KeyDown;
        anchor.KeyUp += KeyUp;
        anchor.LostFocus += Reset;
        anchor.SizeChanged += Reset;
        anchor.EnabledChanged += Reset;
        anchor.BackColorChanged += Reset;
        anchor.ForeColorChanged += Reset;
        anchor.FontChanged += Reset;
        anchor.TextChanged += Reset;
        anchor.DpiChangedAfterParent += Reset;
        anchor.VisibleChanged += Reset;
        anchor.HandleDestroyed += Reset;
        anchor.ParentChanged += Reset;
        anchor.Disposed += Disposed;
        MotionPolicy.Changed += PolicyChanged;
    }

    /// <summary>
    /// Tweens registered here are snapped to their targets before a snapshot is taken, so the
    /// captured pixels show their end state rather than a mid-animation frame.
    /// </summary>
    internal void Observe(UiTween tween) => _tweens.Add(tween);
    internal bool OwnsPixels => _sprite?.IsAvailable == true;
    /// <summary>
    /// The mask paints this background color solid, so it matches the area behind the control only
    /// when the color's alpha is 255.
    /// </summary>
    private bool CanPresent => !_disposed
        && _anchor.Enabled
        && _anchor.Visible
        && _anchor.IsHandleCreated
        && !SystemInformation.HighContrast
        && !AeroGlass.IsInGlass(_anchor)
        && (_anchor.Parent?.BackColor ?? _anchor.BackColor).A == byte.MaxValue;

    /// <summary>
    /// Controls that are not a ModernActionButton count as tiles (null != false is true); a
    /// ModernActionButton counts only when RailTile is true.
    /// </summary>
    private bool IsTile => (_anchor as ModernActionButton)?.RailTile != false;
    private bool Eligible => CanPresent && IsTile && UiMotion.MovementEnabled;

    private bool EnsureSprite(bool fadeOnly = false)
    {
        if (_sprite?.IsAvailable == true)
        {
            return true;
        }
        // fadeOnly, used by PlaySuccess, needs only UiMotion.Enabled; scaling also needs a tile
        // and MovementEnabled.
        if (!CanPresent || (fadeOnly ? !UiMotion.Enabled : !IsTile || !UiMotion.MovementEnabled))
        {
            return false;
        }
        _host = CompositionLayerHost.TryGet(_anchor);
        if (_host is null)
        {
            return false;
        }
        foreach (var tween in _tweens)
        {
            tween.Snap(tween.Target);
        }

        // The mask is added before the snapshot sprite and both cover the full client rectangle.
        // The snapshot is painted through TilePainter with movement suppressed.
        _host.Submit(() =>
        {
            _mask = _host.AddSprite(_anchor, _anchor.ClientRectangle, graphics =>
            {
                using var brush = new SolidBrush(_anchor.Parent?.BackColor ?? _anchor.BackColor);
                graphics.FillRectangle(brush, _anchor.ClientRectangle);
            });
            _sprite = _host.AddSprite(_anchor, _anchor.ClientRectangle, graphics =>
            {
                using var painter = new TilePainter();
                UiMotion.RenderWithoutMovement(() => painter.Render(_anchor, graphics));
            });
        });
        // If either sprite is missing or unavailable once Submit returns, both are released so a
        // lone mask or snapshot does not stay over the control.
        if (_mask?.IsAvailable != true || _sprite?.IsAvailable != true)
        {
            Release();
            return false;
        }
        return true;
    }

    private void Scale(float target, bool release = false)
    {
        if (!EnsureSprite())
        {
            return;
        }
        // With release set, Release runs when the 120 ms scale finishes, which hands painting back
        // to the control.
        _sprite.AnimateScale(new PointF(target, target), new PointF(_anchor.Width / 2f, _anchor.Height / 2f), 120, MotionEasing.Standard, release ? Release : null);
    }

    private void Ready(object sender, EventArgs e)
    {
        if (UiMotion.Enabled && (_anchor as ModernActionButton)?.RailTile == true)
        {
            _host = CompositionLayerHost.TryGet(_anchor);
        }
    }

    private void MouseDown(object sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left || !Eligible)
        {
            return;
        }
        _pressed = true;
        Scale(.97f);
    }

    private void MouseUp(object sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
        {
            return;
        }
        _pressed = false;
        // Releasing inside the control keeps the snapshot at the hover scale of 1.015; releasing
        // outside settles it to 1 and then drops the sprites.
        if (_anchor.ClientRectangle.Contains(_anchor.PointToClient(Cursor.Position)))
        {
            Scale(1.015f);
        }
        else
        {
            Scale(1f, true);
        }
    }

    private void MouseEnter(object sender, EventArgs e)
    {
        if (!Eligible || !EnsureSprite())
        {
            return;
        }
        _sprite.AnimateScale(new PointF(1.015f, 1.015f), new PointF(_anchor.Width / 2f, _anchor.Height / 2f), 120);
    }

    private void MouseLeave(object sender, EventArgs e)
    {
        _pressed = false;
        Scale(1f, true);
    }

    private void CaptureChanged(object sender, EventArgs e)
    {
        // A press whose mouse capture is lost gets no matching MouseUp, so the effect is reset
        // here instead.
        if (_pressed && !_anchor.Capture)
        {
            Reset(sender, e);
        }
    }

    /// <summary>
    /// Space press and release mirror the mouse path but skip the Eligible check; EnsureSprite
    /// still applies the same tile and movement conditions when it builds sprites.
    /// </summary>
    private void KeyDown(object sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Space)
        {
            Scale(.97f);
        }
    }

    private void KeyUp(object sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Space)
        {
            Scale(1f, true);
        }
    }

    private void Reset(object sender, EventArgs e)
    {
        _pressed = false;
        Release();
    }

    private void PolicyChanged(object sender, EventArgs e)
    {
        if (_anchor.IsDisposed || !_anchor.IsHandleCreated)
        {
            return;
        }
        // The InvokeRequired check allows for policy changes that arrive off the control's thread;
        // in that case Release is posted to the control's thread.
        if (_anchor.InvokeRequired)
        {
            _anchor.BeginInvoke(Release);
            return;
        }
        Release();
    }

    public bool PlaySuccess(EditorThemePalette theme)
    {
        ArgumentNullException.ThrowIfNull(theme);
        // Any scale effect in progress is dropped first, so the success tick starts from a freshly
        // built mask and sprite pair.
        Release();
        if (!EnsureSprite(true))
        {
            return false;
        }
        // The snapshot sprite is swapped for a tick sprite over the kept mask, so the tick appears
        // on the parent's background instead of on the control's painting.
        _sprite.Dispose();
        _host = CompositionLayerHost.TryGet(_anchor);
        _sprite = _host?.AddSprite(_anchor, _anchor.ClientRectangle, context =>
        {
            context.SmoothingMode = SmoothingMode.AntiAlias;
            // For an 80×60 control, mark is 24 and the center is (40,30), so the tick runs through
            // (28,30), (37,38) and (52,22).
            var mark = MathF.Min(_anchor.Width, _anchor.Height) * .4f;
            var center = new PointF(_anchor.Width / 2f, _anchor.Height / 2f);
            using var pen = new Pen(theme.StatusSuccess, Math.Max(1f, 2f * _anchor.DeviceDpi / 96f))
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round
            };
            context.DrawLines(pen,
            [
                new PointF(center.X - mark / 2f, center.Y),
                new PointF(center.X - mark / 8f, center.Y + mark / 3f),
                new PointF(center.X + mark / 2f, center.Y - mark / 3f)
            ]);
        });
        if (_sprite is null)
        {
            Release();
            return false;
        }
        _sprite.AnimateOpacity(0f);
        // Without movement the tick only fades in. With movement it also springs from 0.8 to 1
        // scale about the center. Both paths end in HoldSuccess.
        if (!UiMotion.MovementEnabled)
        {
            _sprite.AnimateOpacity(1f, 200, completed: HoldSuccess);
            return true;
        }
        _sprite.AnimateOpacity(1f, 200);
        _sprite.AnimateScale(new PointF(.8f, .8f), new PointF(_anchor.Width / 2f, _anchor.Height / 2f));
        _sprite.AnimateScale(new PointF(1f, 1f), new PointF(_anchor.Width / 2f, _anchor.Height / 2f), 320, MotionEasing.Spring, HoldSuccess);
        return true;
    }

    /// <summary>
    /// Holds full opacity for 320 ms, fades out over 200 ms, then calls Release, which removes the
    /// mask as well.
    /// </summary>
    private void HoldSuccess() => _sprite?.AnimateOpacity(1f, 320, completed: () => _sprite?.AnimateOpacity(0f, 200, completed: Release));

    /// <summary>
    /// Disposes both sprites and forgets the host; the invalidate makes the control repaint its own
    /// pixels where the sprites were.
    /// </summary>
    private void Release()
    {
        _sprite?.Dispose();
        _mask?.Dispose();
        _sprite = null;
        _mask = null;
        _host = null;
        if (!_anchor.IsDisposed)
        {
            _anchor.Invalidate();
        }
    }

    private void Disposed(object sender, EventArgs e) => Dispose();

    public void Dispose()
    {
        // The guard limits handler removal and Release to one run, since both the Disposed event
        // and an explicit call lead here.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // The static MotionPolicy event would otherwise keep referencing this instance after the
        // control is gone.
        MotionPolicy.Changed -= PolicyChanged;
        _anchor.HandleCreated -= Ready;
        _anchor.MouseDown -= MouseDown;
        _anchor.MouseUp -= MouseUp;
        _anchor.MouseEnter -= MouseEnter;
        _anchor.MouseLeave -= MouseLeave;
        _anchor.MouseCaptureChanged -= CaptureChanged;
        _anchor.KeyDown -= KeyDown;
        _anchor.KeyUp -= KeyUp;
        _anchor.LostFocus -= Reset;
        _anchor.SizeChanged -= Reset;
        _anchor.EnabledChanged -= Reset;
        _anchor.BackColorChanged -= Reset;
        _anchor.ForeColorChanged -= Reset;
        _anchor.FontChanged -= Reset;
        _anchor.TextChanged -= Reset;
        _anchor.DpiChangedAfterParent -= Reset;
        _anchor.VisibleChanged -= Reset;
        _anchor.HandleDestroyed -= Reset;
        _anchor.ParentChanged -= Reset;
        _anchor.Disposed -= Disposed;
        Release();
    }

    /// <summary>
    /// Derives from Control only to reach the protected InvokePaintBackground and InvokePaint,
    /// which run another control's background and foreground painting into the given Graphics.
    /// </summary>
    private sealed class TilePainter : Control
    {
        public void Render(Control control, Graphics graphics)
        {
            using var args = new PaintEventArgs(graphics, control.ClientRectangle);
            InvokePaintBackground(control, args);
            InvokePaint(control, args);
        }
    }
}
