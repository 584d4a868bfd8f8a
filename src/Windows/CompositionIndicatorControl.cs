/*
 * Shows a progress-style indicator as a composition sprite when the window has a composition host,
 * and paints the same indicator in software otherwise. Handle creation and any change of size,
 * visibility, parent, DPI, theme or motion policy calls Rebuild. Rebuild drops the old sprite,
 * stops any fallback, then either asks the subclass's CreateSprite for a new sprite or starts the
 * subclass's fallback. OnPaint always paints the background and the track, and paints the fallback
 * only while no usable sprite exists.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GaldaVio.Windows;

// Base for indicators drawn as one composition sprite over a painted track, with a
// software fallback whenever composition is unavailable.
internal abstract class CompositionIndicatorControl : Control, IThemedControl
{
    private CompositionLayerHost? _host;

    protected CompositionSprite? Sprite { get; private set; }
    protected EditorThemePalette Theme { get; private set; }

    protected abstract CompositionSprite CreateSprite(CompositionLayerHost host);
    protected abstract void PaintTrack(Graphics graphics);
    protected abstract void PaintFallback(Graphics graphics);

    protected CompositionIndicatorControl(EditorThemePalette theme)
    {
        Theme = theme;
        SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = System.Drawing.Color.Transparent;
        TabStop = false;
        AccessibleRole = AccessibleRole.ProgressBar;
        AeroGlass.RegisterLayer(this, OnPaint);
        MotionPolicy.Changed += PolicyChanged;
    }

    public void ApplyTheme(EditorThemePalette theme)
    {
        ArgumentNullException.ThrowIfNull(theme);
        Theme = theme;
        Rebuild();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Rebuild();
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        ReleaseSprite();
        base.OnHandleDestroyed(e);
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        Rebuild();
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        Rebuild();
    }

    protected override void OnParentChanged(EventArgs e)
    {
        base.OnParentChanged(e);
        Rebuild();
    }

    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        Rebuild();
    }

    private void PolicyChanged(object? sender, EventArgs e)
    {
        // Policy changes arriving before the handle exists or after disposal are ignored, and
        // calls from another thread are marshalled onto the UI thread because Rebuild touches the
        // control.
        if (IsDisposed || !IsHandleCreated) return;
        if (InvokeRequired) BeginInvoke(Rebuild);
        else Rebuild();
    }

    protected void Rebuild()
    {
        // Teardown comes first, so every exit from Rebuild leaves no stale sprite or running
        // fallback, including the early return for a hidden or zero-sized control.
        ReleaseSprite();
        StopFallback();
        if (IsDisposed || !IsHandleCreated || !Visible || Width <= 0 || Height <= 0) return;
        _host = CompositionLayerHost.TryGet(this);
        if (_host is not null)
        {
            _host.Unavailable += HostUnavailable;
            // Wrapping CreateSprite in Submit makes the Submit inside AddSprite a nested call, so
            // the sprite and its initial scale are committed together once.
            _host.Submit(() => Sprite = CreateSprite(_host));
        }

        // Covers three cases: no host, a null sprite from AddSprite, and a host that failed during
        // the submit above.
        if (Sprite is null || !Sprite.IsAvailable)
        {
            ReleaseSprite();
            StartFallback();
        }
        Invalidate();
    }

    protected virtual void StartFallback()
    {
    }

    protected virtual void StopFallback()
    {
    }

    /// <summary>
    /// Raised after the host has already torn itself down, so dropping the sprite here switches the
    /// control to the software path.
    /// </summary>
    private void HostUnavailable(object? sender, EventArgs e)
    {
        ReleaseSprite();
        StartFallback();
        Invalidate();
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Painted by the OnPaint layer chain.
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        // A solid fill of the parent's back colour is used only when neither AeroGlass call paints
        // the area behind. Without a parent, the theme surface colour is used.
        if (!AeroGlass.PaintLayerBehind(this, graphics) && !AeroGlass.PaintBehind(this, graphics))
        {
            using var solid = new SolidBrush(Parent?.BackColor ?? Theme.SurfacePanel);
            graphics.FillRectangle(solid, ClientRectangle);
        }

        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        PaintTrack(graphics);
        if (Sprite is null || !Sprite.IsAvailable) PaintFallback(graphics);
        base.OnPaint(e);
    }

    private void ReleaseSprite()
    {
        Sprite?.Dispose();
        Sprite = null;
        if (_host is not null) _host.Unavailable -= HostUnavailable;
        _host = null;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            MotionPolicy.Changed -= PolicyChanged;
            StopFallback();
            ReleaseSprite();
        }
        base.Dispose(disposing);
    }
}
