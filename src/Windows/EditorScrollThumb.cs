/*
 * A custom-drawn vertical scroll indicator whose position is set only from outside: the owner
 * pushes offset, maximum and page through UpdateRange, and every click, drag or key press only
 * raises ScrollRequested with a proposed offset that is not clamped here. ThumbBounds turns those
 * three values into a DPI-scaled thumb rectangle that both painting and hit testing use, so the
 * drag math and the drawing agree. Three tweens drive hover, drag and focus, which widen, recolor
 * or outline the thumb.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GaldaVio.Windows;

/// <summary>Scroll indicator with a pointer drag path.</summary>
internal sealed class EditorScrollThumb : Control, IThemedControl
{
    private int _offset;
    private int _maximum;
    private int _page;
    private int _dragY;
    private int _dragOffset;
    private bool _dragging;
    private EditorThemePalette _theme = EditorThemePalette.Light;
    private readonly UiPaintCache _paint = new();
    private readonly UiTween _hoverMotion,_dragMotion,_focusMotion;
    public event Action<int>? ScrollRequested;
    public EditorScrollThumb()
    {
        Disposed+=(_,_)=>_paint.Dispose();
        SetStyle(ControlStyles.AllPaintingInWmPaint|ControlStyles.UserPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.ResizeRedraw|ControlStyles.Selectable|ControlStyles.SupportsTransparentBackColor,true);
        BackColor=Color.Transparent;
        AccessibleRole=AccessibleRole.ScrollBar;
        Cursor=Cursors.Hand;
        _hoverMotion=new(this,0,20); _dragMotion=new(this,0,28); _focusMotion=new(this,0,22);
        // Registers a full-paint callback and a background-only callback with the glass layer.
        AeroGlass.RegisterLayer(this,w=>{OnPaintBackground(w);OnPaint(w);},OnPaintBackground);
    }
    public void ApplyTheme(EditorThemePalette theme)
    {
        _theme = theme;
        Invalidate();
    }
    protected override void OnPaintBackground(PaintEventArgs pevent)
    {
        if (!AeroGlass.PaintLayerBehind(this, pevent.Graphics) &&
            !AeroGlass.PaintBehind(this, pevent.Graphics))
            base.OnPaintBackground(pevent);
    }
    /// <summary>
    /// Returns early when nothing changed, so no repaint happens. The ValueChange notification
    /// fires only on an offset change because the accessible Value is derived from the offset.
    /// </summary>
    public void UpdateRange(int offset, int maximum, int page)
    {
        if (_offset == offset && _maximum == maximum && _page == page)
            return;
        bool accessibleValueChanged = _offset != offset;
        _offset = offset;
        _maximum = maximum;
        _page = page;
        Invalidate();
        if (accessibleValueChanged)
            AccessibilityNotifyClients(AccessibleEvents.ValueChange, -1);
    }
    private RectangleF ThumbBounds()
    {
        float scale = DeviceDpi / 96f;
        // Length is the page's share of the content, at least 30 scaled pixels and at most the
        // track. At 96 DPI with Height 208, page 100 and maximum 300, the track is 200, the length
        // is max(30, 200*100/400) = 50, and offset 150 gives y = 4 + 150*150/300 = 79. Math.Max(1,
        // ...) avoids dividing by zero when the maximum is 0.
        float margin = 4 * scale, track = Math.Max(1, Height - margin * 2), length = Math.Min(track,Math.Max(30 * scale, track * _page / Math.Max(1, _maximum + _page))),
            y = margin + (track - length) * _offset / Math.Max(1, _maximum);
        // The width is 4 scaled pixels at rest and grows up to 7 with hover or drag, unless motion
        // is disabled.
        float width = (UiMotion.MovementEnabled ? 4 + 3 * Math.Max(_hoverMotion.Value,_dragMotion.Value) : 4) * scale;
        return new((Width - width) / 2, y, width, length);
    }
    protected override void OnPaint(PaintEventArgs eventArgs)
    {
        Graphics graphics = eventArgs.Graphics; graphics.SmoothingMode = SmoothingMode.AntiAlias;
        RectangleF r = ThumbBounds();
        Color rest = Color.FromArgb(90, _theme.MutedText), hover = Color.FromArgb(190, _theme.Text);
        Color color = UiMotion.Blend(UiMotion.Blend(rest, hover, _hoverMotion.Value), _theme.Accent, _dragMotion.Value);
        if (SystemInformation.HighContrast) color = SystemColors.WindowText;
        Pen pen = _paint.Pen(color, r.Width);
        pen.StartCap = pen.EndCap = LineCap.Round;
        float cx = r.X + r.Width / 2;
        // Round caps extend half the pen width past each end, so the endpoints are inset by that
        // amount to keep the stroke inside r. Math.Max stops the end from rising above the start
        // on very short thumbs.
        graphics.DrawLine(pen, cx, r.Top + r.Width / 2, cx, Math.Max(r.Top + r.Width / 2, r.Bottom - r.Width / 2));
        if (_focusMotion.Value>.01f)
        {
            float scale=DeviceDpi/96f, inset=Math.Max(1,scale);
            RectangleF bounds=RectangleF.Inflate(ClientRectangle,-inset,-inset);
            graphics.DrawPath(_paint.Pen(Color.FromArgb((int)Math.Round(255*_focusMotion.Value),SystemInformation.HighContrast?SystemColors.WindowText:_theme.Accent),Math.Max(1,1.5f*scale)),_paint.RoundedPath(bounds,4*scale));
        }
    }
    protected override void OnMouseDown(MouseEventArgs eventArgs)
    {
        base.OnMouseDown(eventArgs); if (eventArgs.Button != MouseButtons.Left) return;
        Focus(); RectangleF r = ThumbBounds();
        // A click above or below the thumb requests a move of one page in that direction instead
        // of starting a drag.
        if (eventArgs.Y < r.Top || eventArgs.Y > r.Bottom)
        {
            ScrollRequested?.Invoke(_offset + (eventArgs.Y < r.Top ? -_page : _page));
            return;
        }
        // Capture keeps move events arriving when the pointer leaves the control. The start Y and
        // offset are stored so the drag is applied relative to where it began.
        _dragging = true; _dragMotion.SetTarget(1); _dragY = eventArgs.Y; _dragOffset = _offset; Capture = true; Invalidate();
    }
    protected override void OnMouseMove(MouseEventArgs eventArgs)
    {
        base.OnMouseMove(eventArgs); if (!_dragging) return;
        // The travel is the number of pixels the thumb can move, which maps to the full maximum.
        // With a travel of 150 and a maximum of 300, a 10-pixel drag requests the start offset
        // plus 20.
        float margin = 4 * DeviceDpi / 96f, travel = Math.Max(1, Height - margin * 2 - ThumbBounds().Height);
        ScrollRequested?.Invoke(_dragOffset + (int)Math.Round((eventArgs.Y - _dragY) * _maximum / travel));
    }
    protected override void OnMouseUp(MouseEventArgs eventArgs)
    {
        base.OnMouseUp(eventArgs); _dragging = false; _dragMotion.SetTarget(0); Capture = false; Invalidate();
    }
    protected override void OnMouseCaptureChanged(EventArgs eventArgs)
    {
        base.OnMouseCaptureChanged(eventArgs);
        // Losing capture by any route ends the drag, so the thumb does not stay in its dragging
        // state.
        if (!Capture)
        {
            _dragging=false;_dragMotion.SetTarget(0);
        }
        Invalidate();
    }
    protected override void OnMouseEnter(EventArgs eventArgs)
    {
        base.OnMouseEnter(eventArgs);
        _hoverMotion.SetTarget(1);
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs eventArgs)
    {
        base.OnMouseLeave(eventArgs);
        _hoverMotion.SetTarget(0);
        Invalidate();
    }
    protected override bool IsInputKey(Keys keyData)
    {
        return keyData is Keys.Up or Keys.Down or Keys.PageUp or Keys.PageDown or Keys.Home or Keys.End || base.IsInputKey(keyData);
    }
    protected override void OnKeyDown(KeyEventArgs eventArgs)
    {
        base.OnKeyDown(eventArgs);
        // Arrow keys move 24 pixels at 96 DPI and 36 at 144 DPI, never less than 1.
        int step = Math.Max(1, (int)Math.Round(24 * DeviceDpi / 96d));
        int? value = eventArgs.KeyCode switch
        {
            Keys.Up => _offset - step,
            Keys.Down => _offset + step,
            Keys.PageUp => _offset - _page,
            Keys.PageDown => _offset + _page,
            Keys.Home => 0,
            Keys.End => _maximum,
            _ => null
        };
        // Keys not in the table leave Handled false.
        if (value is not int next)
            return;
        ScrollRequested?.Invoke(next);
        eventArgs.Handled = true;
    }
    protected override void OnGotFocus(EventArgs eventArgs)
    {
        // The focus ring animates in only when the system asks for keyboard focus cues.
        base.OnGotFocus(eventArgs);_focusMotion.SetTarget(ShowFocusCues?1:0);Invalidate();
    }
    protected override void OnLostFocus(EventArgs eventArgs)
    {
        base.OnLostFocus(eventArgs);_focusMotion.SetTarget(0);Invalidate();
    }
    protected override AccessibleObject CreateAccessibilityInstance() => new ScrollAccessibleObject(this);
    private sealed class ScrollAccessibleObject(EditorScrollThumb owner) : ControlAccessibleObject(owner)
    {
        /// <summary>
        /// Reports the offset as a percentage of the maximum, so offset 150 of 300 reads "50%".
        /// Assigned values are ignored.
        /// </summary>
        public override string? Value { get => $"{Math.Round(owner._offset * 100D / Math.Max(1, owner._maximum))}%"; set { } }
    }
}
