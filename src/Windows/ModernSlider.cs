/*
 * Turns the value's position between Minimum and Maximum into a thumb position on a track that is
 * inset by the thumb radius, so the thumb stays inside the control at either end. A left press
 * captures the mouse, sets IsDragging and the static Dragged, and moves the value to the pointer;
 * later moves keep doing so until the button is released or capture is lost. Both of those paths
 * go through EndDrag. Every change of value, whether from the mouse, the keyboard, accessibility
 * or a range change, passes through the Value setter. Two tweens animate the thumb growth on hover
 * and the fade of the focus ring.
 */
using System.Drawing.Drawing2D;

namespace GaldaVio.Windows;

/// <summary>
/// Themed horizontal slider over an integer range. Clicking or dragging moves the thumb to the
/// pointer; arrow keys step by one, Page Up/Down by a tenth of the range, Home/End jump to the ends.
/// ValueChanged is raised for every change, DragCompleted once when a drag ends.
/// </summary>
internal sealed class ModernSlider : Control
{
    /// <summary>
    /// The Minimum and Maximum setters keep _minimum &lt;= _maximum, and _value always lies between
    /// them.
    /// </summary>
    private int _minimum;
    private int _maximum = 100;
    private int _value;
    private readonly UiTween _hover;
    private readonly UiTween _focus;

    public ModernSlider()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor, true);
        TabStop = true;
        AccessibleRole = AccessibleRole.Slider;
        Height = 24;
        // The hover and focus tweens are read in OnPaint: hover scales the thumb, and focus sets
        // the opacity of the focus ring.
        _hover = new UiTween(this, 0, 20);
        _focus = new UiTween(this, 0, 22);
    }

    /// <summary>The slider being dragged right now, in any window; null when none is.</summary>
    public static ModernSlider? Dragged { get; private set; }

    public event EventHandler? ValueChanged;

    public event EventHandler? DragCompleted;

    public bool IsDragging { get; private set; }

    public Color TrackColor { get; set; } = Color.FromArgb(70, 128, 128, 128);

    public Color FillColor { get; set; } = Color.FromArgb(0, 120, 212);

    public Color ThumbColor { get; set; } = Color.White;

    public Color ThumbBorderColor { get; set; } = Color.Empty;

    public Color FocusRingColor { get; set; } = Color.FromArgb(0, 120, 212);

    /// <summary>Track height in DIPs.</summary>
    public float TrackThickness { get; set; } = 4f;

    /// <summary>Thumb radius in DIPs.</summary>
    public float ThumbRadius { get; set; } = 7f;

    public int Minimum
    {
        get => _minimum;
        set
        {
            // Raising Minimum past Maximum moves Maximum up with it. For example, with range
            // 0..100 and value 80, setting Minimum to 120 gives range 120..120 and value 120, and
            // raises ValueChanged.
            _minimum = value;
            if (_maximum < value) _maximum = value;
            // Assigning the current value again re-clamps it to the new range; this raises
            // ValueChanged only if the clamp moved it.
            Value = _value;
            Invalidate();
        }
    }

    public int Maximum
    {
        get => _maximum;
        set
        {
            _maximum = value;
            if (_minimum > value) _minimum = value;
            Value = _value;
            Invalidate();
        }
    }

    /// <summary>Clamped to Minimum..Maximum; setting the same value raises nothing.</summary>
    public int Value
    {
        get => _value;
        set
        {
            // For example, with range 0..100, setting 150 stores 100, and setting 100 again then
            // returns early.
            int clamped = Math.Clamp(value, _minimum, _maximum);
            if (clamped == _value) return;
            _value = clamped;
            // Accessibility clients are notified and a repaint is queued before the ValueChanged
            // handlers run.
            AccessibilityNotifyClients(AccessibleEvents.ValueChange, -1);
            Invalidate();
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private float Scale => DeviceDpi / 96f;

    private float ThumbRadiusPx => Math.Max(2, ThumbRadius * Scale);

    private float TrackLeft => ThumbRadiusPx + 1;

    /// <summary>
    /// On a control narrower than two thumb radii, TrackRight is held at TrackLeft, so the track
    /// span becomes zero.
    /// </summary>
    private float TrackRight => Math.Max(TrackLeft, Width - ThumbRadiusPx - 1);

    /// <summary>
    /// An empty range gives fraction 0, which avoids a division by zero and puts the thumb at the
    /// left end.
    /// </summary>
    private float Fraction => _maximum == _minimum ? 0 : (_value - _minimum) / (float)(_maximum - _minimum);

    /// <summary>The value under an x position: the track ends map to Minimum and Maximum, rounded to the nearest step.</summary>
    private int ValueAt(float x)
    {
        float span = TrackRight - TrackLeft;
        // For example, at 96 DPI with width 200, the track runs from 8 to 192. x = 100 then gives
        // fraction 0.5, which maps to 50 on a 0..100 range. MathF.Round rounds halves to even.
        float fraction = span <= 0 ? 0 : Math.Clamp((x - TrackLeft) / span, 0, 1);
        return _minimum + (int)MathF.Round(fraction * (_maximum - _minimum));
    }

    protected override void OnPaint(PaintEventArgs eventArgs)
    {
        Graphics graphics = eventArgs.Graphics;
        // When the glass backdrop has already been painted behind the slider, the background fill
        // is skipped.
        if (!AeroGlass.PaintBehind(this, graphics))
        {
            using var background = new SolidBrush(BackColor);
            graphics.FillRectangle(background, ClientRectangle);
        }
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        float middle = Height / 2f;
        float thickness = Math.Max(1, TrackThickness * Scale);
        float thumbX = TrackLeft + (TrackRight - TrackLeft) * Fraction;
        using (var track = new Pen(Enabled ? TrackColor : SystemColors.GrayText, thickness) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            graphics.DrawLine(track, TrackLeft, middle, TrackRight, middle);
        // At the minimum value no fill is drawn, because a zero-length line with round caps would
        // still show as a dot.
        if (thumbX > TrackLeft)
        {
            using var fill = new Pen(Enabled ? FillColor : SystemColors.GrayText, thickness) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            graphics.DrawLine(fill, TrackLeft, middle, thumbX, middle);
        }
        // The thumb grows by up to 12 percent while hovered, and by the full 12 percent while
        // dragging.
        float radius = ThumbRadiusPx * (1 + 0.12f * Math.Max(_hover.Value, IsDragging ? 1 : 0));
        var thumb = new RectangleF(thumbX - radius, middle - radius, radius * 2, radius * 2);
        if (_focus.Value > 0.01f)
        {
            float ring = 2 * Scale;
            using var focus = new Pen(Windows.FocusRingColor.WithOpacity(FocusRingColor, _focus.Value), 2 * Scale);
            graphics.DrawEllipse(focus, RectangleF.Inflate(thumb, ring, ring));
        }
        using (var thumbBrush = new SolidBrush(Enabled ? ThumbColor : SystemColors.Control))
            graphics.FillEllipse(thumbBrush, thumb);
        Color border = ThumbBorderColor.IsEmpty ? FillColor : ThumbBorderColor;
        using var thumbPen = new Pen(Enabled ? border : SystemColors.GrayText, Math.Max(1, Scale));
        graphics.DrawEllipse(thumbPen, thumb);
    }

    protected override void OnMouseDown(MouseEventArgs eventArgs)
    {
        base.OnMouseDown(eventArgs);
        if (eventArgs.Button != MouseButtons.Left || !Enabled) return;
        Focus();
        IsDragging = true;
        Dragged = this;
        // Capturing the mouse keeps moves outside the control driving the value until the button
        // is released.
        Capture = true;
        Value = ValueAt(eventArgs.X);
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs eventArgs)
    {
        base.OnMouseMove(eventArgs);
        if (IsDragging) Value = ValueAt(eventArgs.X);
    }

    protected override void OnMouseUp(MouseEventArgs eventArgs)
    {
        base.OnMouseUp(eventArgs);
        if (eventArgs.Button == MouseButtons.Left) EndDrag();
    }

    protected override void OnMouseCaptureChanged(EventArgs eventArgs)
    {
        base.OnMouseCaptureChanged(eventArgs);
        // If capture is lost without a mouse-up, for example because another window takes it, the
        // drag ends here too.
        if (!Capture) EndDrag();
    }

    private void EndDrag()
    {
        // The guard makes DragCompleted fire once per drag. Setting Capture to false below raises
        // a capture change that calls back into EndDrag, and that call returns here.
        if (!IsDragging) return;
        IsDragging = false;
        // Dragged is cleared only if it still refers to this slider.
        if (ReferenceEquals(Dragged, this)) Dragged = null;
        Capture = false;
        Invalidate();
        DragCompleted?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnMouseEnter(EventArgs eventArgs)
    {
        base.OnMouseEnter(eventArgs);
        _hover.SetTarget(1);
    }

    protected override void OnMouseLeave(EventArgs eventArgs)
    {
        base.OnMouseLeave(eventArgs);
        _hover.SetTarget(0);
    }

    protected override void OnGotFocus(EventArgs eventArgs)
    {
        base.OnGotFocus(eventArgs);
        // The ring fades in only when the form shows keyboard focus cues.
        _focus.SetTarget(ShowFocusCues ? 1 : 0);
    }

    protected override void OnLostFocus(EventArgs eventArgs)
    {
        base.OnLostFocus(eventArgs);
        _focus.SetTarget(0);
    }

    /// <summary>
    /// Arrow keys are claimed as input keys so that they reach OnKeyDown instead of moving focus to
    /// another control.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) =>
        (keyData & Keys.KeyCode) is Keys.Left or Keys.Right or Keys.Up or Keys.Down || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs eventArgs)
    {
        base.OnKeyDown(eventArgs);
        // For example, a range of 0..100 gives a page of 10, and a range of 0..5 gives a page of
        // 1.
        int page = Math.Max(1, (_maximum - _minimum) / 10);
        int? next = eventArgs.KeyCode switch
        {
            Keys.Left or Keys.Down => _value - 1,
            Keys.Right or Keys.Up => _value + 1,
            Keys.PageDown => _value - page,
            Keys.PageUp => _value + page,
            Keys.Home => _minimum,
            Keys.End => _maximum,
            _ => null
        };
        // Any other key leaves Handled unset for the base handling.
        if (next is not { } value) return;
        Value = value;
        eventArgs.Handled = true;
    }

    protected override AccessibleObject CreateAccessibilityInstance() => new SliderAccessibleObject(this);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposing a slider in mid-drag clears the static Dragged, so it no longer refers to
            // the disposed control.
            if (ReferenceEquals(Dragged, this)) Dragged = null;
            _hover.Dispose();
            _focus.Dispose();
        }
        base.Dispose(disposing);
    }

    private sealed class SliderAccessibleObject(ModernSlider owner) : ControlAccessibleObject(owner)
    {
        public override string Value
        {
            get => owner.Value.ToString(System.Globalization.CultureInfo.CurrentCulture);
            set
            {
                // Text that does not parse as an integer is ignored; parsed values are clamped by
                // the Value setter.
                if (int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out int parsed))
                    owner.Value = parsed;
            }
        }
    }
}
