/*
 * Draws a custom-painted WinForms button in one of four layouts (standard filled, icon-only,
 * disclosure header and rail tile), with animated hover, press, focus, content cross-fade and
 * success-check feedback. The input overrides for mouse, Space key, focus and enabled state only
 * set targets on three UiTween instances. Every paint reads their current values through
 * PaintControl, which applies the press scale, then PaintButton, which picks the layout. Two
 * fields follow the same convention: _successProgress and _contentFade are -1 when idle and take
 * the animation's progress while their animation runs. A running success check replaces the label
 * and icon. PlaySuccess runs a 320 ms draw-in, then a timed hold, then EndSuccess clears the
 * check.
 */
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;

namespace GaldaVio.Windows;

internal sealed class ModernActionButton : Button, IThemedControl
{
    /// <summary>
    /// How long, in milliseconds, the finished check stays up after its 320 ms draw-in before
    /// EndSuccess restores the normal content.
    /// </summary>
    private const int SuccessHoldMs = 900;
    /// <summary>
    /// Shared cache for the rounded paths, brushes and pens requested during painting; it is
    /// disposed with the control.
    /// </summary>
    private readonly UiPaintCache _paint = new();
    private EditorThemePalette _theme = EditorThemePalette.Dark;
    private readonly bool _accent;
    private readonly UiTween _hoverAnimation;
    private readonly UiTween _pressAnimation;
    private readonly UiTween _focusAnimation;
    private UiAnimation? _successAnimation;
    private CancellationTokenSource? _successHoldCancellation;
    /// <summary>
    /// -1 means no success feedback is showing. Any value of 0 or more makes DrawContent,
    /// PaintDisclosure and PaintRailTile draw the check instead of their normal content.
    /// </summary>
    private float _successProgress = -1f;
    /// <summary>
    /// Set when PlaySuccess starts. It is true when UiMotion.MovementEnabled is off, so the check
    /// fades in as a whole glyph rather than being stroked.
    /// </summary>
    private bool _successFadeOnly;
    private bool _selected;
    private bool _expanded;
    private string? _disclosureSummary;
    private GaldaVioIcon? _icon;
    private UiAnimation? _contentAnimation;
    /// <summary>
    /// -1 when no cross-fade runs. Otherwise it holds the progress of the 170 ms fade: the new
    /// content is drawn at that opacity, and the old content in _fadeFromText and _fadeFromIcon
    /// gets the remainder.
    /// </summary>
    private float _contentFade = -1f;
    private string _fadeFromText = string.Empty;
    private GaldaVioIcon? _fadeFromIcon;

    /// <summary>
    /// Tells the compiler this constructor satisfies the required IconOnly and Quiet, so callers
    /// may omit them in an object initializer and they stay false.
    /// </summary>
    [SetsRequiredMembers]
    public ModernActionButton(EditorThemePalette theme, bool accent = false)
    {
        _accent = accent;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        UseVisualStyleBackColor = false;
        Cursor = Cursors.Hand;
        // With user painting, double buffering and ResizeRedraw, every size change repaints
        // through OnPaint. The flat style and zero border keep the base button chrome out of the
        // way.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        // Each tween is bound to this control. The handlers in this class only ever set their
        // targets to 0 or 1, and painting reads Value as the current blend amount.
        _hoverAnimation = new UiTween(this, 0, 20);
        _pressAnimation = new UiTween(this, 0, 28);
        _focusAnimation = new UiTween(this, 0, 22);
        // Registers a callback rather than a fixed rectangle, so the glass pane is described from
        // the current size, DPI and theme whenever AeroGlass asks.
        AeroGlass.RegisterPane(this, DescribeGlassPane);
        ApplyTheme(theme);
    }

    public GaldaVioIcon? Icon
    {
        get => _icon;
        set
        {
            if (_icon == value) return;
            var from = _icon;
            // CanFadeContent is checked before the new icon is stored, so the decision reflects
            // the state the button is leaving. The old icon is captured as the fade's starting
            // content.
            bool shouldFade = CanFadeContent();
            _icon = value;
            if (shouldFade) BeginContentFade(Text, from);
            Invalidate();
        }
    }

    public override string Text
    {
        get => base.Text;
        [param: AllowNull]
        set
        {
            string from = base.Text;
            // Treats null as empty, so setting null on a button with no text changes nothing and
            // starts no fade.
            if (from == (value ?? string.Empty)) return;
            bool shouldFade = CanFadeContent();
            base.Text = value;
            // The previous text is paired with the current icon, so only the text half of the
            // content changes across the fade.
            if (shouldFade) BeginContentFade(from, _icon);
        }
    }

    public required bool IconOnly { get; init; }
    public required bool Quiet { get; init; }

    /// <summary>
    /// Display-only wash for a neutral tool panel.
    /// </summary>
    public bool Tint { get; init; }
    public bool TrailingChevron { get; init; }
    /// <summary>
    /// Drawn after the label when TrailingChevron is set; it is ChevronDown unless initialized
    /// otherwise.
    /// </summary>
    public GaldaVioIcon TrailingIcon { get; init; } = GaldaVioIcon.ChevronDown;
    public bool RailTile { get; init; }
    public bool Disclosure { get; init; }
    /// <summary>The corner radius, in DIP, the button is painted with: 8, or half the height for an accent pill.</summary>
    public float CornerRadiusDip => _accent ? Height / 2f / (DeviceDpi / 96f) : 8f;
    public string? DisclosureSummary
    {
        get => _disclosureSummary;
        set
        {
            _disclosureSummary = value;
            Invalidate();
        }
    }

    public bool Expanded
    {
        get => _expanded;
        set
        {
            if (_expanded == value) return;
            _expanded = value;
            Invalidate();
        }
    }

    public void PlaySuccess()
    {
        if (IsDisposed) return;
        // Cancelling both the running draw-in and any pending hold lets a repeated call restart
        // the check from zero, instead of an older hold ending the new check early.
        _successAnimation?.Cancel();
        CancelSuccessHold();
        // Rail tiles hand the confirmation to GaldaVioToolTile when motion is on; if it returns
        // true, nothing is drawn here.
        if (RailTile && UiMotion.Enabled && GaldaVioToolTile.PlaySuccess(this, _theme))
            return;
        _successFadeOnly = !UiMotion.MovementEnabled;
        // Progress is set to 0 and painted at once, so the normal content disappears before the
        // first animation tick.
        _successProgress = 0;
        Invalidate();
        // The 320 ms emphasized draw-in advances _successProgress, and StartSuccessHold runs as
        // its completion callback.
        _successAnimation = UiAnimation.Run(this, 320, MotionEasing.Emphasized, progress =>
            {
                _successProgress = progress;
                Invalidate();
            }, StartSuccessHold);
    }

    private void StartSuccessHold()
    {
        if (IsDisposed) return;
        // A fresh token for each hold lets CancelSuccessHold stop exactly this wait. The task is
        // discarded because HoldSuccessAsync handles its own cancellation.
        _successHoldCancellation = new CancellationTokenSource();
        _ = HoldSuccessAsync(_successHoldCancellation.Token);
    }

    private async Task HoldSuccessAsync(CancellationToken cancellationToken)
    {
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so EndSuccess and its
            // Invalidate run back on the thread that started the hold. The extra checks cover a
            // cancel or disposal that raced the end of the delay.
            await Task.Delay(SuccessHoldMs, cancellationToken).ConfigureAwait(true);
            if (!cancellationToken.IsCancellationRequested && !IsDisposed) EndSuccess();
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void CancelSuccessHold()
    {
        // Cancel comes before Dispose so a pending Task.Delay sees the cancellation and
        // HoldSuccessAsync exits through its catch.
        _successHoldCancellation?.Cancel();
        _successHoldCancellation?.Dispose();
        _successHoldCancellation = null;
    }

    private void EndSuccess()
    {
        // Resets every piece of success state so the next paint returns to the normal content.
        // Each step checks for null, so it can run with nothing active.
        CancelSuccessHold();
        _successAnimation?.Cancel();
        _successAnimation = null;
        _successProgress = -1f;
        if (!IsDisposed) Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Stops both animations and the hold before the paint cache is released.
            _successAnimation?.Cancel();
            _successAnimation = null;
            CancelSuccessHold();
            _contentAnimation?.Cancel();
            _contentAnimation = null;
            _paint.Dispose();
        }
        base.Dispose(disposing);
    }

    protected override void OnVisibleChanged(EventArgs eventArgs)
    {
        // A hidden button drops any half-finished cross-fade, so it reappears showing only its
        // current content.
        if (!Visible && _contentFade >= 0f) EndContentFade();
        base.OnVisibleChanged(eventArgs);
    }

    public void ApplyTheme(EditorThemePalette theme)
    {
        // A theme change ends any cross-fade and then resets the back and fore colors the paint
        // code reads. Accent buttons take AccentText as their ForeColor.
        if (_contentFade >= 0f) EndContentFade();
        _theme = theme ?? throw new ArgumentNullException(nameof(theme));
        BackColor = theme.PanelBottom;
        ForeColor = _accent ? theme.AccentText : theme.Text;
        Invalidate();
    }

    public bool Selected
    {
        get => _selected;
        set
        {
            if (_selected == value) return;
            _selected = value;
            // Accessibility clients are notified only once a window handle exists. Before that,
            // the new value simply shows at the next paint.
            if (IsHandleCreated)
                AccessibilityNotifyClients(AccessibleEvents.StateChange, -1);
            Invalidate();
        }
    }

    /// <summary>
    /// For callers that changed what the accessible name or state is derived from. It raises both
    /// notifications for the whole control (child id -1).
    /// </summary>
    public void NotifyAccessibleNameAndStateChanged()
    {
        AccessibilityNotifyClients(AccessibleEvents.NameChange, -1);
        AccessibilityNotifyClients(AccessibleEvents.StateChange, -1);
    }

    protected override void OnPaint(PaintEventArgs eventArgs)
    {
        PaintControl(eventArgs);
    }

    private void PaintControl(PaintEventArgs eventArgs)
    {
        var graphics = eventArgs.Graphics;
        var previousState = graphics.Save();
        try
        {
            // Apply and release a subtle press scale around the button center.
            float pressScale = UiMotion.MovementEnabled && Enabled ? UiMotion.Lerp(1f, 0.97f, _pressAnimation.Value) : 1f;
            // Translating by half the shrunk amount keeps the scaled button centered. At Width 100
            // and full press (scale 0.97), the origin moves 1.5 px before everything is drawn at
            // 97%. The Save/Restore pair undoes both transforms.
            graphics.TranslateTransform(Width * (1f - pressScale) / 2f, Height * (1f - pressScale) / 2f);
            graphics.ScaleTransform(pressScale, pressScale);
            PaintButton(eventArgs);
        }
        finally
        {
            graphics.Restore(previousState);
        }
    }

    private void PaintButton(PaintEventArgs eventArgs)
    {
        // Layout precedence: a rail tile is used only when an icon is set, then the disclosure
        // header, then the standard filled button.
        if (RailTile && Icon is { } railIcon)
        {
            PaintRailTile(eventArgs.Graphics, railIcon);
            return;
        }

        if (Disclosure)
        {
            PaintDisclosure(eventArgs.Graphics);
            return;
        }

        eventArgs.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        eventArgs.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

        var parentColor = Parent?.BackColor ?? _theme.PanelBottom;
        // When AeroGlass paints the backdrop, nothing is cleared over it. Otherwise the corners
        // outside the rounded shape show the parent's back color.
        bool glass = AeroGlass.PaintBehind(this, eventArgs.Graphics);
        if (!glass) eventArgs.Graphics.Clear(parentColor);
        float scale = DeviceDpi / 96f;
        float hover = Enabled ? UiMotion.SmoothStep(_hoverAnimation.Value) : 0;
        float press = Enabled ? UiMotion.SmoothStep(_pressAnimation.Value) : 0;
        // Fill choice: accent wins, then selected or Tint uses AccentSubtle, then Quiet blends
        // into the parent, else the theme button color.
        var normalFill = _accent ? _theme.Accent : _selected || Tint ? _theme.AccentSubtle : Quiet ? parentColor : _theme.Button;
        var hoverFill = _accent ? _theme.AccentHover : Tint ? UiMotion.Blend(_theme.AccentSubtle, _theme.SelectedText, 0.10f) : _theme.ButtonHover;
        var pressedFill = _accent ? UiMotion.Blend(_theme.AccentHover, _theme.AccentText, 0.12f) : _theme.ButtonActive;
        // The blends run in order: normal to hover by the hover amount, then that result to
        // pressed by the press amount, so a press overrides hover. A disabled button ends 45% of
        // the way from the parent color to that fill.
        var fillColor = UiMotion.Blend(normalFill, hoverFill, hover);
        fillColor = UiMotion.Blend(fillColor, pressedFill, press);
        if (!Enabled) fillColor = UiMotion.Blend(parentColor, fillColor, 0.45f);
        // The shape is inset by 0.75 DIP so a border stroke stays inside the client area; at 150%
        // DPI that inset is 1.125 px.
        float strokeInset = 0.75f * scale;
        var rectangle = new RectangleF(strokeInset, strokeInset, Math.Max(1, Width - strokeInset * 2), Math.Max(1, Height - strokeInset * 2));
        // Accent buttons become a pill whose radius is half the inset height; other buttons use 8
        // DIP corners.
        float radius = _accent ? rectangle.Height / 2 : 8 * scale;
        var path = _paint.RoundedPath(rectangle, radius);
        // Accent buttons keep their opaque color even over glass.
        if (glass && !_accent) fillColor = ResolveGlassFill(fillColor, hoverFill, pressedFill, hover, press);
        eventArgs.Graphics.FillPath(_paint.Brush(fillColor), path);
        PaintActionBorder(eventArgs.Graphics, path, parentColor, scale);

        // Text color order: disabled first, then selected or tinted non-accent buttons use
        // SelectedText, else the ForeColor set by ApplyTheme.
        var textColor = !Enabled ? _theme.TextDisabled : (_selected || Tint) && !_accent ? _theme.SelectedText : ForeColor;
        DrawContent(eventArgs.Graphics, textColor, scale);
        PaintFocusRing(eventArgs.Graphics, rectangle, scale, 2);
    }

    private Color ResolveGlassFill(Color fillColor, Color hoverFill, Color pressedFill, float hover, float press)
    {
        // With glass actually rendered and the button unselected, the fill is the frosted
        // hover/press color. Its strength follows the larger of the two amounts, so an idle button
        // shows only the glass.
        if (!_selected && AeroGlass.IsRendered(this))
        {
            var interaction = UiMotion.Blend(hoverFill, pressedFill, press);
            return AeroGlass.FrostFill(interaction, Math.Max(hover, press));
        }

        // Quiet buttons show their chrome only as hover or pressed feedback.
        float chromeOpacity = Quiet && !_selected ? Math.Max(hover, press) : 1;
        // Keeps the fill's RGB but takes the alpha of its frosted form, scaled by chromeOpacity,
        // so an idle, unselected Quiet button gets alpha 0.
        return Color.FromArgb((int)Math.Round(AeroGlass.Frost(fillColor).A * chromeOpacity), fillColor);
    }

    /// <summary>
    /// The focus ring shows only when Windows keyboard focus cues are on; the tween supplies its
    /// fade-in.
    /// </summary>
    private float FocusOpacity => ShowFocusCues ? _focusAnimation.Value : 0;

    private void PaintFocusRing(Graphics graphics, RectangleF rect, float scale, float insetDip)
    {
        if (FocusOpacity <= 0.001f)
            return;
        var focusRect = RectangleF.Inflate(rect, -insetDip * scale, -insetDip * scale);
        // The ring sits inside the fill by insetDip, so it uses a 6 DIP radius against the fill's
        // 8 DIP, or a pill for accent buttons.
        float radius = _accent && !Disclosure ? focusRect.Height / 2 : 6 * scale;
        var path = _paint.RoundedPath(focusRect, radius);
        graphics.DrawPath(_paint.Pen(FocusRingColor.WithOpacity(_theme.FocusRing, FocusOpacity), 2 * scale), path);
    }

    protected override void OnGotFocus(EventArgs eventArgs)
    {
        base.OnGotFocus(eventArgs);
        // Focus gained without keyboard cues, as from a mouse click, leaves the ring hidden.
        _focusAnimation.SetTarget(ShowFocusCues ? 1 : 0);
    }

    protected override void OnLostFocus(EventArgs eventArgs)
    {
        _focusAnimation.SetTarget(0);
        // Clearing press on focus loss keeps a Space press from staying shrunk when its KeyUp goes
        // to another control.
        _pressAnimation.SetTarget(0);
        base.OnLostFocus(eventArgs);
    }

    protected override void OnChangeUICues(UICuesEventArgs eventArgs)
    {
        base.OnChangeUICues(eventArgs);
        // Shows or hides the ring when cues toggle while the button already has focus.
        _focusAnimation.SetTarget(Focused && ShowFocusCues ? 1 : 0);
    }

    protected override void OnKeyDown(KeyEventArgs eventArgs)
    {
        // Spacebar activation gets the same press feedback as a click.
        if (eventArgs.KeyCode == Keys.Space) _pressAnimation.SetTarget(1);
        base.OnKeyDown(eventArgs);
    }

    protected override void OnKeyUp(KeyEventArgs eventArgs)
    {
        if (eventArgs.KeyCode == Keys.Space) _pressAnimation.SetTarget(0);
        base.OnKeyUp(eventArgs);
    }

    /// <summary>
    /// Returns whether the label would be clipped, so
    /// <see cref="ModernFitTip"/> can offer the full text while the button is hovered.
    /// </summary>
    private bool TextOverflows()
    {
        // Icon-only buttons, rail tiles and empty labels are never reported as clipped.
        if (IconOnly || RailTile || string.IsNullOrEmpty(Text)) return false;
        float scale = DeviceDpi / 96f;
        // The chrome widths mirror the layout code. Disclosure content begins at 32 DIP with an 8
        // DIP right inset, plain text uses 6 DIP on each side, and icon buttons subtract an 18 DIP
        // icon plus 22 DIP padding as DrawContent does. At 96 DPI, a 120 px icon button overflows
        // when its text measures over 80 px.
        float chrome = Disclosure ? 40 * scale
            : Icon is null ? 12 * scale : 18 * scale + 22 * scale;
        // Measures through CreateGraphics because this runs outside painting; the graphics object
        // is disposed afterwards.
        using var graphics = CreateGraphics();
        return AppTypography.MeasureSingleLine(graphics, Text, Font).Width
               > Width - chrome;
    }

    protected override void OnMouseEnter(EventArgs eventArgs)
    {
        _hoverAnimation.SetTarget(1);
        Invalidate();
        base.OnMouseEnter(eventArgs);
        // Overflow is checked each time the pointer enters, after base handling.
        if (TextOverflows()) ModernFitTip.Show(this, Text);
    }

    protected override void OnMouseLeave(EventArgs eventArgs)
    {
        ModernFitTip.Hide(this);
        _hoverAnimation.SetTarget(0);
        _pressAnimation.SetTarget(0);
        Invalidate();
        base.OnMouseLeave(eventArgs);
    }

    protected override void OnMouseDown(MouseEventArgs eventArgs)
    {
        if (eventArgs.Button == MouseButtons.Left)
        {
            _pressAnimation.SetTarget(1);
            Invalidate();
        }
        base.OnMouseDown(eventArgs);
    }

    protected override void OnMouseUp(MouseEventArgs eventArgs)
    {
        // Press is released on any mouse-up, while only a left-button down starts it.
        _pressAnimation.SetTarget(0);
        Invalidate();
        base.OnMouseUp(eventArgs);
    }

    protected override void OnEnabledChanged(EventArgs eventArgs)
    {
        if (!Enabled)
        {
            // Disabled buttons already paint hover and press as 0. Resetting the targets means
            // they do not resume from stale values when re-enabled.
            _hoverAnimation.SetTarget(0);
            _pressAnimation.SetTarget(0);
        }
        Invalidate();
        base.OnEnabledChanged(eventArgs);
    }

    private void PaintActionBorder(
        Graphics graphics,
        GraphicsPath path,
        Color parentBackColor,
        float scale)
    {
        // High contrast always draws a border. It is heavier and in the indicator color when
        // selected, and dimmed 55% toward the parent color when disabled.
        if (SystemInformation.HighContrast)
        {
            var highContrastBorder = _selected ? _theme.AccentIndicator : _theme.BorderControl;
            if (!Enabled) highContrastBorder = UiMotion.Blend(parentBackColor, highContrastBorder, 0.55f);
            graphics.DrawPath(_paint.Pen(highContrastBorder, (_selected ? 1.35f : 1f) * scale), path);
            return;
        }

        // Accent and Quiet actions define their interactive boundary by fill.
        // A white outline on the saturated accent reads like stray content at
        // toolbar zoom, especially inside the rounded primary cluster.
        if (_accent || Quiet) return;

        // The subtle border is left out of AeroGlass layer painting and off selected buttons,
        // whose AccentSubtle fill marks them instead.
        if (AeroGlass.IsPaintingLayer) return;

        if (_selected) return;

        // Only neutral, unselected buttons reach this point; they get a 1 DIP BorderSubtle
        // outline.
        var borderColor = _theme.BorderSubtle;
        if (!Enabled) borderColor = UiMotion.Blend(parentBackColor, borderColor, 0.55f);
        graphics.DrawPath(_paint.Pen(borderColor, (_selected ? 1.35f : 1f) * scale), path);
    }

    private void PaintDisclosure(Graphics graphics)
    {
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        // Disclosure headers are transparent at rest, with glass or the parent's backdrop showing
        // through. A rounded fill appears only while hovered or pressed, its alpha following the
        // larger amount (0.5 gives alpha 128).
        if (!AeroGlass.PaintBehind(this, graphics))
            ParentBackdrop.PaintParent(this, graphics);

        float scale = DeviceDpi / 96f;
        float hover = Enabled ? UiMotion.SmoothStep(_hoverAnimation.Value) : 0f;
        float press = Enabled ? UiMotion.SmoothStep(_pressAnimation.Value) : 0f;
        var rectangle = new RectangleF(0.75f * scale, 0.75f * scale, Math.Max(1, Width - 1.5f * scale),
            Math.Max(1, Height - 1.5f * scale));
        float interaction = Math.Max(hover, press);
        if (interaction > 0.001f)
        {
            Color fill = UiMotion.Blend(_theme.ButtonHover, _theme.ButtonActive, press);
            var path = _paint.RoundedPath(rectangle, 8 * scale);
            graphics.FillPath(_paint.Brush(Color.FromArgb((int)Math.Round(255 * interaction), fill)), path);
        }

        var color = Enabled ? ForeColor : _theme.TextDisabled;
        // A running success check replaces the chevron, title and summary, but the focus ring
        // still paints.
        if (_successProgress >= 0f)
        {
            DrawSuccess(graphics, color, scale);
            PaintFocusRing(graphics, rectangle, scale, 1.5f);
            return;
        }

        float inset = 8 * scale;
        float chevron = 16 * scale;
        GaldaVioIcons.Draw(graphics,
            _expanded ? GaldaVioIcon.ChevronUp : GaldaVioIcon.ChevronDown,
            new RectangleF(inset, (Height - chevron) / 2, chevron, chevron), color);
        // Layout in DIP is an 8 inset, a 16 chevron and an 8 gap, so the title starts at 32. At 96
        // DPI and width 200, up to 160 px is available for the title.
        float contentLeft = inset + chevron + 8 * scale;
        float available = Math.Max(0, Width - contentLeft - inset);
        // Adds 2 DIP to the measured title width, capped at the available width.
        float titleWidth = Math.Min(AppTypography.MeasureSingleLine(graphics, Text, Font).Width + 2 * scale,
            available);
        var titleBounds = Rectangle.Ceiling(new RectangleF(contentLeft, 0, titleWidth, Height));
        AppTypography.DrawLabel(graphics, Text, Font, titleBounds, color);

        if (!string.IsNullOrEmpty(_disclosureSummary))
        {
            // The summary starts 10 DIP after the title's actual right edge and takes whatever
            // width remains. It uses the smaller metadata font, which is created and disposed on
            // each paint.
            float summaryLeft = titleBounds.Right + 10 * scale;
            using var summaryFont = AppTypography.CreateMetadata();
            var summaryBounds = Rectangle.Ceiling(new RectangleF(summaryLeft, 0,
                Math.Max(0, Width - summaryLeft - inset), Height));
            AppTypography.DrawLabel(graphics, _disclosureSummary, summaryFont, summaryBounds,
                Enabled ? _theme.MutedText : _theme.TextDisabled);
        }

        PaintFocusRing(graphics, rectangle, scale, 1.5f);
    }

    private void PaintRailTile(Graphics graphics, GaldaVioIcon icon)
    {
        float scale = DeviceDpi / 96f;
        // The rail tile's raw tween values, selection and keyboard-focus state are handed to
        // GaldaVioToolTile, which paints the tile and returns the color used for its content.
        var state = new ToolTileState(Enabled, _hoverAnimation.Value, _pressAnimation.Value, _selected,
            Focused && ShowFocusCues);
        var parentBackground = Parent?.BackColor ?? _theme.PanelBottom;
        var fill = GaldaVioToolTile.Paint(graphics, this, parentBackground, _theme, state, scale);

        if (_successProgress >= 0f) DrawSuccess(graphics, fill, scale);
        else GaldaVioToolTile.DrawStackedContent(graphics, ClientSize, icon, Text, Font, fill, scale);
        GaldaVioToolTile.PaintFocus(graphics, ClientSize, _theme, scale, FocusOpacity);
    }

    private void DrawContent(Graphics graphics, Color color, float scale)
    {
        if (_successProgress >= 0f)
        {
            DrawSuccess(graphics, color, scale);
            return;
        }

        // During a cross-fade both contents are drawn in the same place: the old at 1 - progress
        // opacity and the new at progress. At 0.25 the old shows at 75%.
        if (_contentFade >= 0f)
        {
            DrawContent(graphics, _fadeFromText, _fadeFromIcon, FocusRingColor.WithOpacity(color, 1 - _contentFade), scale);
            DrawContent(graphics, Text, Icon, FocusRingColor.WithOpacity(color, _contentFade), scale);
            return;
        }

        DrawContent(graphics, Text, Icon, color, scale);
    }

    private bool CanFadeContent()
        => IsHandleCreated && Visible && Enabled && !IsDisposed && !Disclosure && !RailTile &&
           _successProgress < 0f && UiMotion.Enabled && !SystemInformation.HighContrast;

    private void BeginContentFade(string fromText, GaldaVioIcon? fromIcon)
    {
        // If a fade is already running, its original content is kept as the starting point. Rapid
        // changes therefore fade from what was first on screen, not from an intermediate state.
        if (_contentFade < 0f)
        {
            _fadeFromText = fromText;
            _fadeFromIcon = fromIcon;
        }
        _contentAnimation?.Cancel();
        // Restarting at 0 gives each change a full 170 ms fade; EndContentFade runs when it
        // completes.
        _contentFade = 0f;
        _contentAnimation = UiAnimation.Run(this, 170, MotionEasing.Calm,
            progress => { _contentFade = progress; Invalidate(); }, EndContentFade);
    }

    private void EndContentFade()
    {
        _contentAnimation?.Cancel();
        _contentAnimation = null;
        _contentFade = -1f;
        // Clears the fade source so a later fade captures fresh content.
        _fadeFromText = string.Empty;
        _fadeFromIcon = null;
        if (!IsDisposed) Invalidate();
    }

    private void DrawContent(Graphics graphics, string text, GaldaVioIcon? icon, Color color, float scale)
    {
        if (icon is null)
        {
            // Without an icon, the label uses the width minus 6 DIP on each side, or is laid out
            // beside the trailing icon.
            int inset = (int)Math.Round(6 * scale);
            if (TrailingChevron)
            {
                DrawTextWithTrailingIcon(graphics, text, color, scale, inset);
                return;
            }

            var textBounds = new Rectangle(inset, 0, Math.Max(0, Width - inset * 2), Height);
            AppTypography.DrawLabel(graphics, text, Font, textBounds, color, clipToBounds: true);
            return;
        }

        // The icon is 18 DIP, shrunk on small buttons to the smaller side minus 8 DIP, and never
        // below 1.
        float imageSize = Math.Min(18 * scale, Math.Max(1, Math.Min(Width, Height) - 8 * scale));
        float trailingImageSize = TrailingChevron ? 14 * scale : 0;
        float chevronGap = TrailingChevron ? 4 * scale : 0;
        // Text width is capped at what remains after the icon, trailing chevron and 22 DIP
        // padding. Icon-only buttons get 0 width and no gap.
        float textWidth = IconOnly
            ? 0
            : Math.Min(AppTypography.MeasureSingleLine(graphics, text, Font).Width,
                Math.Max(0, Width - imageSize - trailingImageSize - chevronGap - 22 * scale));
        float gap = textWidth > 0 ? 6 * scale : 0;
        // The whole group is centered. At 96 DPI with Width 120, no chevron and text measuring 90,
        // the cap is 120-18-22=80 and the gap is 6, so left=(120-18-6-80)/2=8.
        float left = (Width - imageSize - gap - textWidth - chevronGap - trailingImageSize) / 2;
        GaldaVioIcons.Draw(graphics, icon.Value, new RectangleF(left, (Height - imageSize) / 2, imageSize, imageSize), color);
        if (TrailingChevron)
        {
            var chevronBounds = new RectangleF(left + imageSize + gap + textWidth + chevronGap, (Height - trailingImageSize) / 2,
                trailingImageSize, trailingImageSize);
            GaldaVioIcons.Draw(graphics, TrailingIcon, chevronBounds, color);
        }
        if (textWidth <= 0) return;

        // Text bounds get 2 DIP of slack and are rounded outward with Ceiling before clipping.
        var bounds = Rectangle.Ceiling(new RectangleF(left + imageSize + gap, 0,
            textWidth + 2 * scale, Height));
        AppTypography.DrawLabel(graphics, text, Font, bounds, color, clipToBounds: true);
    }

    private void DrawTextWithTrailingIcon(Graphics graphics, string text, Color color, float scale, int inset)
    {
        float chevron = 14 * scale;
        float chevronGap = 4 * scale;
        float textWidth = Math.Min(AppTypography.MeasureSingleLine(graphics, text, Font).Width,
            Math.Max(0, Width - inset * 2 - chevron - chevronGap));
        // Text and chevron are centered together. At 96 DPI with Width 100 and text measuring 50,
        // left=(100-50-4-14)/2=16 and the chevron starts at 70.
        float left = (Width - textWidth - chevronGap - chevron) / 2;
        var textBounds = Rectangle.Ceiling(new RectangleF(left, 0, textWidth + 2 * scale, Height));
        AppTypography.DrawLabel(graphics, text, Font, textBounds, color, clipToBounds: true);
        var chevronBounds = new RectangleF(left + textWidth + chevronGap, (Height - chevron) / 2, chevron, chevron);
        GaldaVioIcons.Draw(graphics, TrailingIcon, chevronBounds, color);
    }

    private void DrawSuccess(Graphics graphics, Color color, float scale)
    {
        // The check is 20 DIP, shrunk on small buttons to the smaller side minus 8 DIP, and
        // centered.
        float size = Math.Min(20 * scale, Math.Max(1, Math.Min(Width, Height) - 8 * scale));
        var bounds = new RectangleF((Width - size) / 2, (Height - size) / 2, size, size);
        // When only fading, progress is the glyph's opacity. Once a stroked draw-in reaches 1, the
        // stroke is replaced by the full Check glyph.
        if (_successFadeOnly || _successProgress >= 1f)
        {
            var fadeColor = _successFadeOnly ? FocusRingColor.WithOpacity(color, _successProgress) : color;
            GaldaVioIcons.Draw(graphics, GaldaVioIcon.Check, bounds, fadeColor);
            return;
        }
        DrawCheckStroke(graphics, bounds, color, _successProgress);
    }

    private static void DrawCheckStroke(Graphics graphics, RectangleF bounds, Color color, float progress)
    {
        if (progress <= 0f) return;
        // Coordinates sit on a 24-unit grid scaled to the bounds, describing a stroke from (4,12)
        // through the corner (9,17) to (20,6).
        float unit = bounds.Width / 24f;
        var start = new PointF(bounds.Left + 4 * unit, bounds.Top + 12 * unit);
        var corner = new PointF(bounds.Left + 9 * unit, bounds.Top + 17 * unit);
        var end = new PointF(bounds.Left + 20 * unit, bounds.Top + 6 * unit);
        // The pen is slightly thicker relative to size on checks narrower than 22 px.
        using var pen = new Pen(color, (bounds.Width < 22 ? 2f : 1.85f) * unit)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round
        };
        // The 16-unit length splits into 5 for the short leg and 11 for the long leg, in
        // proportion to their real lengths. At progress 0.5 the length is 8, which completes the
        // first leg and draws 3/11 of the second.
        float length = progress * 16;
        if (length <= 5f)
        {
            graphics.DrawLine(pen, start, InterpolatePoint(start, corner, length / 5f));
        }
        else
        {
            graphics.DrawLines(pen, [start, corner, InterpolatePoint(corner, end, (length - 5f) / 11f)]);
        }
    }

    private static PointF InterpolatePoint(PointF from, PointF to, float amount)
        => new(UiMotion.Lerp(from.X, to.X, amount), UiMotion.Lerp(from.Y, to.Y, amount));

    private static GraphicsPath CreateRoundedPath(RectangleF rectangle, float radius)
    {
        var path = new GraphicsPath();
        float diameter = Math.Min(radius * 2, Math.Min(rectangle.Width, rectangle.Height));
        if (diameter <= 1)
        {
            path.AddRectangle(rectangle);
            path.CloseFigure();
            return path;
        }
        path.AddArc(rectangle.Left, rectangle.Top, diameter, diameter, 180, 90);
        path.AddArc(rectangle.Right - diameter, rectangle.Top, diameter, diameter, 270, 90);
        path.AddArc(rectangle.Right - diameter, rectangle.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(rectangle.Left, rectangle.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    private GlassPaneSpec? DescribeGlassPane()
    {
        // Only neutral standard buttons get a glass pane; accent, Quiet, rail and disclosure
        // buttons return null.
        if (_accent || Quiet || RailTile || Disclosure) return null;
        float scale = DeviceDpi / 96f;
        float strokeInset = 0.75f * scale;
        // Uses the same inset rectangle and 8 DIP radius that PaintButton fills, so the pane lines
        // up with the painted shape.
        var rectangle = new RectangleF(strokeInset, strokeInset, Math.Max(1, Width - strokeInset * 2), Math.Max(1, Height - strokeInset * 2));
        return new GlassPaneSpec(rectangle, 8 * scale, GlassPaneKind.Control, AeroGlass.FrostFill(_theme.Button, 1f));
    }
}
