/*
 * Holds three WinForms controls that paint themselves. ModernToggle is a switch: its Checked flag
 * drives an animated drawn position from 0 to 1. Three tweens for hover, press and focus are read
 * in OnPaint to tint the track, grow the thumb and fade in a focus ring, and high-contrast mode
 * uses system colors instead. MouseStableFlowLayoutPanel keeps its scroll position while a mouse
 * button is down. RoundedTextBadge draws text on a rounded fill, describing a glass pane to
 * AeroGlass and skipping its own fill when the glass or a same-colored parent already shows it.
 */
using System.Drawing.Drawing2D;

namespace GaldaVio.Windows;

sealed class ModernToggle : Control
{
    /// <summary>
    /// _checked is the logical state. _checkProgress is the drawn thumb position, from 0 (off) to 1
    /// (on), which trails _checked while the animation runs.
    /// </summary>
    private bool _checked;
    private UiAnimation? _checkAnimation;
    private float _checkProgress;

    public event EventHandler? CheckedChanged;

    public bool Checked
    {
        get => _checked;
        set
        {
            // Assigning the current value returns early, so no animation, repaint or
            // CheckedChanged event happens.
            if (_checked == value)
            {
                return;
            }

            _checked = value;
            AnimateCheck(value ? 1f : 0f);
            Invalidate();
            CheckedChanged?.Invoke(this, EventArgs.Empty);
            // The accessibility notification needs a window handle, so a toggle made before the
            // handle exists skips it.
            if (IsHandleCreated)
            {
                AccessibilityNotifyClients(AccessibleEvents.StateChange, -1);
            }
        }
    }

    public Color TrackOffColor { get; set; } = Color.FromArgb(199, 219, 231);
    public Color TrackOnColor { get; set; } = Color.FromArgb(83, 132, 169);
    public Color FocusBorderColor { get; set; } = Color.FromArgb(83, 132, 169);
    public Color ThumbColor { get; set; } = Color.White;
    private readonly UiPaintCache _paint = new();

    public ModernToggle()
    {
        Height = 36;
        DoubleBuffered = true;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        TabStop = true;
        Cursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.CheckButton;
        // These readonly tweens are declared further down but must be built here. Each starts at
        // 0, and OnPaint reads their Value.
        _hover = new UiTween(this, 0, 20f);
        _press = new UiTween(this, 0, 28f);
        _focus = new UiTween(this, 0, 22f);
        // On disposal any running check animation is cancelled and the cached brushes, pens and
        // paths are released.
        Disposed += (_, _) =>
        {
            _checkAnimation?.Cancel();
            _paint.Dispose();
        };
        // When the control is hidden, any animation in flight is cancelled and the drawn position
        // jumps to its end state, so the switch looks settled when shown again.
        VisibleChanged += (_, _) =>
        {
            if (Visible)
            {
                return;
            }

            _checkAnimation?.Cancel();
            _checkProgress = _checked ? 1f : 0f;
        };
    }

    protected override void OnPaintBackground(PaintEventArgs eventArgs) => ParentBackdrop.Paint(this, eventArgs.Graphics);

    protected override void OnPaint(PaintEventArgs eventArgs)
    {
        base.OnPaint(eventArgs);
        eventArgs.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        eventArgs.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        // All sizes are defined at 96 DPI and scaled, so at 144 DPI scale is 1.5 and the track is
        // 57 by 30.
        float scale = DeviceDpi / 96f;
        float trackWidth = 38f * scale;
        float trackHeight = 20f * scale;
        // The track is right-aligned with a gap of 2*scale and clamped at 0. For a 200 by 36
        // control at 96 DPI, trackX = 200 - 38 - 2 = 160 and trackY = (36 - 20) / 2 = 8.
        float trackX = Math.Max(0f, Width - trackWidth - 2f * scale);
        float trackY = Math.Max(0f, (Height - trackHeight) / 2f);
        RectangleF trackBounds = new(trackX, trackY, trackWidth, trackHeight);
        GraphicsPath trackPath = _paint.RoundedPath(trackBounds, trackHeight / 2f);
        // With motion disabled, the drawn progress ignores the animation and uses the end state of
        // _checked.
        float progress = UiMotion.Enabled ? _checkProgress : _checked ? 1f : 0f;
        Color trackColor = SystemInformation.HighContrast
            ? (_checked ? SystemColors.Highlight : SystemColors.WindowText)
            : UiMotion.Blend(TrackOffColor, TrackOnColor, progress);
        if (!SystemInformation.HighContrast)
        {
            // Hover tints the track up to 15% toward FocusBorderColor and press up to 30%, and the
            // stronger of the two wins.
            trackColor = UiMotion.Blend(trackColor, FocusBorderColor, Math.Max(_hover.Value * 0.15f, _press.Value * 0.30f));
        }

        if (!Enabled)
        {
            trackColor = SystemInformation.HighContrast ? SystemColors.GrayText : Color.FromArgb(150, trackColor);
        }

        SolidBrush trackBrush = _paint.Brush(trackColor);
        eventArgs.Graphics.FillPath(trackBrush, trackPath);
        if (!Enabled && !SystemInformation.HighContrast)
        {
            eventArgs.Graphics.DrawPath(_paint.Pen(Color.FromArgb(90, ForeColor), Math.Max(1f, scale)), trackPath);
        }

        // The thumb grows by up to 1.5*scale: full hover adds 0.75 and full press adds 1.5, while
        // without movement it stays at 16*scale.
        float thumbSize = (16f + (UiMotion.MovementEnabled ? 1.5f * Math.Max(_hover.Value * 0.5f, _press.Value) : 0f)) * scale;
        float thumbX = trackX + (2f * scale);
        // thumbTravel is the thumb's left edge when fully on. With trackX 160 at scale 1 and a 16
        // px thumb, it moves from 162 to 160 + 38 - 16 - 2 = 180, and progress 0.5 puts it at 171.
        float thumbTravel = trackX + trackWidth - thumbSize - (2f * scale);
        float thumbProgress = UiMotion.MovementEnabled ? progress : _checked ? 1f : 0f;
        float thumbLeft = thumbX + ((thumbTravel - thumbX) * thumbProgress);
        float thumbY = trackY + ((trackHeight - thumbSize) / 2f);
        // thumbColor is the disabled thumb (ThumbColor at alpha 165), and activeThumb is used
        // while enabled.
        Color thumbColor = SystemInformation.HighContrast
            ? SystemColors.Window
            : Color.FromArgb(165, ThumbColor);
        Color activeThumb = SystemInformation.HighContrast
            ? (_checked ? SystemColors.HighlightText : SystemColors.Window)
            : ThumbColor;
        SolidBrush thumbBrush = _paint.Brush(Enabled ? activeThumb : thumbColor);
        eventArgs.Graphics.FillEllipse(thumbBrush, thumbLeft, thumbY, thumbSize, thumbSize);

        // The label ends 8*scale before the track, so with trackX 160 the text gets 152 pixels.
        Rectangle textBounds = new(0, 0, Math.Max(0, (int)Math.Floor(trackX - 8f * scale)), Height);
        AppTypography.DrawLabel(eventArgs.Graphics, Text, Font, textBounds, Enabled ? ForeColor : SystemInformation.HighContrast ? SystemColors.GrayText : Color.FromArgb(140, ForeColor), false);

        // The focus ring fades in with alpha 255 * _focus.Value and is drawn only when Windows
        // asks for focus cues and the control is enabled.
        if (_focus.Value > 0f && ShowFocusCues && Enabled)
        {
            Color focusColor = SystemInformation.HighContrast ? SystemColors.Highlight : FocusBorderColor;
            float focusInset = 2f * scale;
            RectangleF focusBounds = new(
                focusInset,
                focusInset,
                Math.Max(1f, Width - focusInset * 2f - 1f),
                Math.Max(1f, Height - focusInset * 2f - 1f));
            GraphicsPath focusPath = _paint.RoundedPath(focusBounds, Math.Max(3f, 7.5f * scale));
            Pen focusPen = _paint.Pen(Color.FromArgb((int)Math.Round(255f * _focus.Value), focusColor), 2f * scale);
            focusPen.LineJoin = LineJoin.Round;
            eventArgs.Graphics.DrawPath(focusPen, focusPath);
        }
    }

    private void AnimateCheck(float target)
    {
        // The start value is taken from the current drawn position, so reversing mid-animation
        // continues from where the thumb is instead of jumping.
        float source = _checkProgress;
        // While hidden or in high contrast, no animation runs and the position snaps to the
        // target.
        if (!Visible || SystemInformation.HighContrast)
        {
            _checkAnimation?.Cancel();
            _checkProgress = target;
            return;
        }

        _checkAnimation?.Cancel();
        // Any earlier animation is cancelled first, so only one callback writes _checkProgress.
        // Each callback maps its progress onto source..target and requests a repaint.
        _checkAnimation = UiAnimation.Run(
            this,
            200,
            UiMotion.MovementEnabled ? MotionEasing.Spring : MotionEasing.Standard,
            progress =>
            {
                _checkProgress = UiMotion.Lerp(source, target, progress);
                UiMotion.Invalidate(this);
            });
    }

    protected override AccessibleObject CreateAccessibilityInstance()
    {
        return new ModernToggleAccessibleObject(this);
    }

    /// <summary>
    /// Adds the Checked flag to the standard accessible state, so assistive tools can read whether
    /// the switch is on.
    /// </summary>
    private sealed class ModernToggleAccessibleObject(ModernToggle owner) : ControlAccessibleObject(owner)
    {
        public override AccessibleStates State
        {
            get
            {
                return base.State | (owner.Checked ? AccessibleStates.Checked : AccessibleStates.None);
            }
        }
    }

    protected override void OnClick(EventArgs eventArgs)
    {
        // A disabled toggle ignores clicks, but base.OnClick still runs, so Click subscribers are
        // still called.
        if (Enabled)
        {
            Checked = !Checked;
        }

        base.OnClick(eventArgs);
    }

    protected override void OnKeyDown(KeyEventArgs eventArgs)
    {
        // Space and Enter toggle the switch and show the press effect, which OnKeyUp releases.
        // SuppressKeyPress stops a KeyPress from following.
        if (Enabled && eventArgs.KeyCode is Keys.Space or Keys.Enter)
        {
            _press.SetTarget(1f);
            Checked = !Checked;
            eventArgs.SuppressKeyPress = true;
        }

        base.OnKeyDown(eventArgs);
    }

    protected override void OnGotFocus(EventArgs eventArgs)
    {
        base.OnGotFocus(eventArgs);
        _focus.SetTarget(1f);
    }

    protected override void OnLostFocus(EventArgs eventArgs)
    {
        base.OnLostFocus(eventArgs);
        // Press is also cleared so that a key or button still down when focus leaves does not
        // leave the thumb enlarged.
        _focus.SetTarget(0f);
        _press.SetTarget(0f);
    }

    private readonly UiTween _hover;
    private readonly UiTween _press;
    private readonly UiTween _focus;

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        _hover.SetTarget(1f);
        float scale = DeviceDpi / 96f;
        // 48*scale is reserved for the track, so the fit tip only appears when the text is wider
        // than the rest. For example, at width 200 and 96 DPI, that is text wider than 152 pixels.
        int textWidth = Math.Max(0, Width - (int)Math.Ceiling(48f * scale));
        using Graphics graphics = CreateGraphics();
        if (!string.IsNullOrEmpty(Text)
            && AppTypography.MeasureSingleLine(graphics, Text, Font).Width > textWidth)
        {
            ModernFitTip.Show(this, Text);
        }
    }
    protected override void OnMouseLeave(EventArgs e)
    {
        // The fit tip is hidden and the hover and press effects are reset when the pointer leaves.
        ModernFitTip.Hide(this);
        base.OnMouseLeave(e);
        _hover.SetTarget(0f);
        _press.SetTarget(0f);
    }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left)
        {
            // A left press takes focus as well, so the focus ring follows mouse use.
            Focus();
            _press.SetTarget(1f);
        }
    }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _press.SetTarget(0f);
    }
    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        base.OnMouseCaptureChanged(e);
        // If capture is lost without a mouse-up, the press effect is released here.
        if (!Capture) _press.SetTarget(0f);
    }
    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        _press.SetTarget(0f);
    }
}

/// <summary>
/// A flow container that does not scroll the focused control into view
/// while a mouse button is held down.
/// </summary>
sealed class MouseStableFlowLayoutPanel : FlowLayoutPanel
{
    protected override Point ScrollToControl(Control? activeControl)
    {
        // Keep focus-following for keyboard navigation, but never reposition
        // the view from a click.
        if (MouseButtons != MouseButtons.None)
        {
            // Returning the current AutoScrollPosition leaves the view where it is.
            return AutoScrollPosition;
        }

        return base.ScrollToControl(activeControl);
    }
}

sealed class RoundedTextBadge : Control
{
    /// <summary>
    /// Radius is in 96-DPI units and is multiplied by the DPI scale wherever it is used.
    /// </summary>
    public float Radius { get; set; } = 9f;

    public RoundedTextBadge()
    {
        AutoSize = false;
        DoubleBuffered = true;
        TabStop = false;
        AccessibleRole = AccessibleRole.StaticText;
        SetStyle(ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.ResizeRedraw
            | ControlStyles.UserPaint, true);
        // The pane callback returns null when the parent has the same color, so no separate glass
        // pane is described. Otherwise it returns the half-pixel-inset rounded bounds with a frost
        // fill of BackColor.
        AeroGlass.RegisterPane(this, () =>
        {
            if (Parent is { } parentControl && parentControl.BackColor.ToArgb() == BackColor.ToArgb())
            {
                return null;
            }

            float scale = DeviceDpi / 96f;
            float inset = 0.5f * scale;
            return new GlassPaneSpec(
                new RectangleF(inset, inset, Math.Max(1f, Width - inset * 2f),
                    Math.Max(1f, Height - inset * 2f)),
                Radius * scale,
                GlassPaneKind.Control,
                AeroGlass.FrostFill(BackColor, 1f));
        });
    }

    protected override void OnTextChanged(EventArgs eventArgs)
    {
        base.OnTextChanged(eventArgs);
        // The text is drawn in OnPaint, so a text change needs an explicit repaint.
        Invalidate();
    }

    protected override void OnPaintBackground(PaintEventArgs eventArgs)
    {
        // If AeroGlass does not paint behind the badge, the parent's backdrop is painted instead.
        if (!AeroGlass.PaintBehind(this, eventArgs.Graphics))
        {
            ParentBackdrop.PaintParent(this, eventArgs.Graphics);
        }
    }

    protected override void OnPaint(PaintEventArgs eventArgs)
    {
        eventArgs.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        eventArgs.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        float scale = DeviceDpi / 96f;
        float inset = 0.5f * scale;
        RectangleF bounds = new(inset, inset, Math.Max(1f, Width - inset * 2f), Math.Max(1f, Height - inset * 2f));
        using GraphicsPath path = CreateRoundedPath(bounds, Radius * scale);
        // Skip the backing fill when a glass parent already shows the same tint.
        if (Parent is not { } parent
            || parent.BackColor.ToArgb() != BackColor.ToArgb()
            || !AeroGlass.IsOnGlass(this))
        {
            // Even where a fill is needed, it is skipped when AeroGlass reports the badge as
            // already rendered.
            if (!AeroGlass.IsRendered(this))
            {
                using SolidBrush brush = new(BackColor);
                eventArgs.Graphics.FillPath(brush, path);
            }
        }

        AppTypography.DrawLabel(eventArgs.Graphics, Text, Font, ClientRectangle, ForeColor, true);
    }

    private static GraphicsPath CreateRoundedPath(RectangleF rectangle, float radius)
    {
        GraphicsPath path = new();
        // The diameter is clamped to the shorter side, so a 40 by 18 badge with radius 9 becomes a
        // pill with diameter 18. At 1 or less, a plain rectangle is used.
        float diameter = Math.Min(radius * 2f, Math.Min(rectangle.Width, rectangle.Height));
        if (diameter <= 1f)
        {
            path.AddRectangle(rectangle);
            path.CloseFigure();
            return path;
        }

        RectangleF arc = new(rectangle.X, rectangle.Y, diameter, diameter);
        // The corner arcs go clockwise from the top-left (180°) through top-right (270°),
        // bottom-right (0°) and bottom-left (90°), and CloseFigure joins the straight edges.
        path.AddArc(arc, 180f, 90f);
        arc.X = rectangle.Right - diameter;
        path.AddArc(arc, 270f, 90f);
        arc.Y = rectangle.Bottom - diameter;
        path.AddArc(arc, 0f, 90f);
        arc.X = rectangle.X;
        path.AddArc(arc, 90f, 90f);
        path.CloseFigure();
        return path;
    }
}
