/*
 * A play/pause button whose look and accessible name follow SetPlaybackState. Three tweens animate
 * hover, press and the play-to-pause icon morph, and painting reads their current values. Round
 * buttons are painted as a circle in the button colours with only the icon; other buttons are a
 * rounded rectangle in accent colours with the icon and a label. Both the Control properties and a
 * custom accessible object report the current state.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GaldaVio.Windows;

internal sealed partial class RecordingPlaybackButton : Button, IThemedControl
{
    private EditorThemePalette _theme;
    private bool _isPlaying;
    private readonly UiTween _hoverTween;
    private readonly UiTween _pressTween;
    private readonly UiTween _playPauseTween;

    public RecordingPlaybackButton(EditorThemePalette theme)
    {
        _theme = theme;
        _hoverTween = new UiTween(this, 0f, 20);
        _pressTween = new UiTween(this, 0f, 28);
        _playPauseTween = new UiTween(this, 0f, 22);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        UseVisualStyleBackColor = false;
        Cursor = Cursors.Hand;
        Font = AppTypography.CreateCommand(9f);
        ForeColor = theme.AccentText;
        BackColor = theme.PanelBottom;
        AccessibleRole = AccessibleRole.PushButton;
        DoubleBuffered = true;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
            ControlStyles.Selectable, true);
        // Setting the initial state here gives the button its text, accessible name and icon
        // target before first paint.
        SetPlaybackState(false);
    }

    public void ApplyTheme(EditorThemePalette theme)
    {
        // A null theme throws, and the old theme stays in place.
        _theme = theme ?? throw new ArgumentNullException(nameof(theme));
        BackColor = theme.PanelBottom;
        ForeColor = theme.AccentText;
        Invalidate();
    }

    public bool Round { get; init; }

    public void SetPlaybackState(bool isPlaying)
    {
        _isPlaying = isPlaying;
        // The icon morph reads this tween's value, from 0 for play to 1 for pause.
        _playPauseTween.SetTarget(isPlaying ? 1f : 0f);
        Text = isPlaying ? "Pause" : "Play";
        AccessibleName = isPlaying ? "Pause recording preview" : "Play recording preview";
        // Clients are notified only once a handle exists; before that the new name is simply
        // stored.
        if (IsHandleCreated)
        {
            AccessibilityNotifyClients(AccessibleEvents.NameChange, -1);
            AccessibilityNotifyClients(AccessibleEvents.StateChange, -1);
        }
        Invalidate();
    }

    protected override AccessibleObject CreateAccessibilityInstance()
    {
        return new PlaybackButtonAccessibleObject(this);
    }

    protected override void OnPaint(PaintEventArgs eventArgs)
    {
        eventArgs.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        eventArgs.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        Color parentBackColor = Parent?.BackColor ?? _theme.PanelBottom;
        if (!AeroGlass.PaintBehind(this, eventArgs.Graphics))
            eventArgs.Graphics.Clear(parentBackColor);
        float scale = DeviceDpi / 96f;

        if (Round)
        {
            PaintRound(eventArgs.Graphics, parentBackColor, scale);
            return;
        }

        // The outline is inset by 0.75 DIP, so the 1-DIP border pen stays inside the control.
        RectangleF outlineBounds = new(
            0.75f * scale,
            0.75f * scale,
            Math.Max(1f, Width - 1.5f * scale),
            Math.Max(1f, Height - 1.5f * scale));
        using GraphicsPath path = GaldaVioSurfacePanel.CreateRoundedPath(outlineBounds, 8f * scale);
        // A disabled button shows 45% accent over the parent colour. When enabled, hover blends
        // accent toward AccentHover, and press blends that toward hover tinted 12% with
        // AccentText.
        Color fillColor = !Enabled
            ? UiMotion.Blend(parentBackColor, _theme.Accent, 0.45f)
            : UiMotion.Blend(
                UiMotion.Blend(_theme.Accent, _theme.AccentHover, _hoverTween.Value),
                UiMotion.Blend(_theme.AccentHover, _theme.AccentText, 0.12f),
                _pressTween.Value);
        using SolidBrush fillBrush = new(fillColor);
        eventArgs.Graphics.FillPath(fillBrush, path);
        using Pen borderPen = new(_theme.AccentFill, scale);
        eventArgs.Graphics.DrawPath(borderPen, path);

        string label = _isPlaying ? "Pause" : "Play";
        // At 96 DPI and height 28 the icon is min(18, 18) = 18 px; shorter buttons shrink it,
        // never below 1.
        float iconSize = Math.Min(18f * scale, Math.Max(1f, Height - 10f * scale));
        // The label is capped to the width left after the icon and 24 DIPs of space.
        float labelWidth = Math.Min(
            AppTypography.MeasureSingleLine(eventArgs.Graphics, label, Font).Width,
            Math.Max(0f, Width - iconSize - 24f * scale));
        float gap = 6f * scale;
        // Centres the icon, gap and label as one group: with width 100, icon 18, gap 6 and label
        // 40, the group starts at 18.
        float contentLeft = (Width - iconSize - gap - labelWidth) / 2f;
        Color foreColor = Enabled ? ForeColor : _theme.TextDisabled;
        RectangleF iconBounds = new(
            contentLeft,
            (Height - iconSize) / 2f,
            iconSize,
            iconSize);
        GaldaVioIconMotion.Draw(
            eventArgs.Graphics,
            GaldaVioIconAnimation.PlayPause,
            iconBounds,
            foreColor,
            _playPauseTween.Value);
        RectangleF labelBounds = new(
            contentLeft + iconSize + gap,
            0f,
            labelWidth + 2f * scale,
            Height);
        AppTypography.DrawLabel(
            eventArgs.Graphics,
            label,
            Font,
            Rectangle.Ceiling(labelBounds),
            foreColor);

        if (Focused)
        {
            RectangleF focusBounds = RectangleF.Inflate(outlineBounds, -2f * scale, -2f * scale);
            using GraphicsPath focusPath = CreateRoundedPath(focusBounds, 6f * scale);
            using Pen focusPen = new(_theme.FocusRing, 2f * scale);
            eventArgs.Graphics.DrawPath(focusPen, focusPath);
        }
    }

    private void PaintRound(Graphics graphics, Color parentBackColor, float scale)
    {
        // The circle uses the smaller side minus 1.5 DIP and is centred both ways.
        float diameter = Math.Max(1f, Math.Min(Width, Height) - 1.5f * scale);
        RectangleF bounds = new(
            (Width - diameter) / 2f,
            (Height - diameter) / 2f,
            diameter,
            diameter);
        Color fillColor = !Enabled
            ? UiMotion.Blend(parentBackColor, _theme.Button, 0.45f)
            : UiMotion.Blend(
                UiMotion.Blend(_theme.Button, _theme.ButtonHover, _hoverTween.Value),
                _theme.ButtonActive,
                _pressTween.Value);
        using (SolidBrush fillBrush = new(fillColor))
            graphics.FillEllipse(fillBrush, bounds);
        // The ellipse outline is drawn only in high-contrast mode, where the fill alone may not
        // stand out.
        if (SystemInformation.HighContrast)
        {
            Color outline = SystemColors.WindowText;
            using Pen outlinePen = new(outline, scale);
            graphics.DrawEllipse(outlinePen, bounds);
        }
        float iconSize = 20f * scale;
        RectangleF iconBounds = new(
            (Width - iconSize) / 2f,
            (Height - iconSize) / 2f,
            iconSize,
            iconSize);
        GaldaVioIconMotion.Draw(
            graphics,
            GaldaVioIconAnimation.PlayPause,
            iconBounds,
            Enabled ? _theme.Text : _theme.TextDisabled,
            _playPauseTween.Value);

        if (Focused && ShowFocusCues)
        {
            RectangleF focusBounds = RectangleF.Inflate(bounds, -2f * scale, -2f * scale);
            using Pen focusPen = new(_theme.FocusRing, 2f * scale);
            graphics.DrawEllipse(focusPen, focusBounds);
        }
    }

    protected override void OnMouseEnter(EventArgs eventArgs)
    {
        _hoverTween.SetTarget(1f);
        base.OnMouseEnter(eventArgs);
    }

    protected override void OnMouseLeave(EventArgs eventArgs)
    {
        _hoverTween.SetTarget(0f);
        _pressTween.SetTarget(0f);
        base.OnMouseLeave(eventArgs);
    }

    protected override void OnMouseDown(MouseEventArgs eventArgs)
    {
        if (Enabled && eventArgs.Button == MouseButtons.Left)
            _pressTween.SetTarget(1f);
        base.OnMouseDown(eventArgs);
    }

    protected override void OnMouseUp(MouseEventArgs eventArgs)
    {
        _pressTween.SetTarget(0f);
        base.OnMouseUp(eventArgs);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _hoverTween.Dispose();
            _pressTween.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// The diameter is capped to the smaller side; at 1 or less the path is a plain rectangle
    /// instead of arcs.
    /// </summary>
    private static GraphicsPath CreateRoundedPath(RectangleF rectangle, float radius)
    {
        GraphicsPath path = new();
        float diameter = Math.Min(radius * 2f, Math.Min(rectangle.Width, rectangle.Height));
        if (diameter <= 1f)
        {
            path.AddRectangle(rectangle);
            path.CloseFigure();
            return path;
        }
        path.AddArc(rectangle.Left, rectangle.Top, diameter, diameter, 180f, 90f);
        path.AddArc(rectangle.Right - diameter, rectangle.Top, diameter, diameter, 270f, 90f);
        path.AddArc(rectangle.Right - diameter, rectangle.Bottom - diameter, diameter, diameter, 0f, 90f);
        path.AddArc(rectangle.Left, rectangle.Bottom - diameter, diameter, diameter, 90f, 90f);
        path.CloseFigure();
        return path;
    }

    private sealed partial class PlaybackButtonAccessibleObject : ControlAccessibleObject
    {
        private readonly RecordingPlaybackButton _owner;

        public PlaybackButtonAccessibleObject(RecordingPlaybackButton owner)
            : base(owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// The name comes from _isPlaying on each read, so it matches the button's current state.
        /// </summary>
        public override string Name => _owner._isPlaying
            ? "Pause recording preview"
            : "Play recording preview";

        public override string DefaultAction => "Press";

        public override AccessibleRole Role => AccessibleRole.PushButton;

        /// <summary>
        /// The accessibility default action clicks only when the button is enabled.
        /// </summary>
        public override void DoDefaultAction()
        {
            if (_owner.Enabled)
                _owner.PerformClick();
        }
    }
}
