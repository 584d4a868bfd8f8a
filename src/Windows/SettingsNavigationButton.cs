namespace GaldaVio.Windows;

/// <summary>
/// One row of the settings navigation: an icon and the section name. Hover is drawn by the shared
/// <see cref="RowHover"/> glide and selection by the shared <see cref="Pill"/>, so both travel
/// between rows instead of blinking; the selected row's text is in the full text colour.
/// </summary>
internal sealed class SettingsNavigationButton : Control, IThemedControl
{
    private EditorThemePalette _theme;
    private bool _selected;

    public SettingsNavigationButton(EditorThemePalette theme)
    {
        _theme = theme ?? throw new ArgumentNullException(nameof(theme));
        // Selectable and TabStop let the row take keyboard focus. The transparent back colour lets
        // it sit over glass.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor, true);
        TabStop = true;
        Cursor = Cursors.Hand;
        // Announced as a page tab; the Selected setter raises StateChange so assistive tools see
        // selection changes.
        AccessibleRole = AccessibleRole.PageTab;
    }

    public GaldaVioIcon? Icon { get; set; }

    public SettingsNavigationPill? Pill { get; set; }

    public HoverGlide? RowHover { get; set; }

    public bool Selected
    {
        get => _selected;
        set
        {
            // Setting the same value raises no accessibility event and causes no repaint.
            if (_selected == value) return;
            _selected = value;
            AccessibilityNotifyClients(AccessibleEvents.StateChange, -1);
            Invalidate();
        }
    }

    public void ApplyTheme(EditorThemePalette theme)
    {
        _theme = theme ?? throw new ArgumentNullException(nameof(theme));
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs eventArgs)
    {
        Graphics graphics = eventArgs.Graphics;
        if (!AeroGlass.PaintBehind(this, graphics))
        {
            // Without glass the row takes its parent's colour, so only the hover and the pill
            // stand out. ShellTop is used when there is no parent.
            using var background = new SolidBrush(Parent?.BackColor ?? _theme.ShellTop);
            graphics.FillRectangle(background, ClientRectangle);
        }
        // 1.0 at 96 DPI. At 144 DPI it is 1.5, so the 14 px text inset becomes 21.
        float scale = DeviceDpi / 96f;
        // Hover and pill are drawn after the background and before the icon and text, so the label
        // stays on top. Hover is positioned by the row's Location, in parent coordinates.
        RowHover?.Paint(graphics, Location, Size, _theme.ButtonHover, 7 * scale);
        Pill?.Paint(this, graphics);
        Color text = !Enabled ? SystemColors.GrayText : _selected ? _theme.Text : _theme.MutedText;
        int left = (int)Math.Round(14 * scale);
        if (Icon is { } icon)
        {
            float size = 16 * scale;
            GaldaVioIcons.Draw(graphics, icon, new RectangleF(left, (Height - size) / 2, size, size), _selected ? _theme.Accent : text);
            left += (int)Math.Round(28 * scale);
        }
        // The text box keeps 6 px clear on the right, and its width is clamped at 0. NoPrefix
        // shows an ampersand literally.
        TextRenderer.DrawText(graphics, Text, Font, new Rectangle(left, 0, Math.Max(0, Width - left - 6), Height), text,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        if (Focused && ShowFocusCues)
        {
            using var focus = new Pen(_theme.FocusRing, 1.5f * scale);
            // The ring is inset by the pen's width so the stroke stays inside the control.
            using var path = GaldaVioSurfacePanel.CreateRoundedPath(new RectangleF(1.5f * scale, 1.5f * scale, Width - 3 * scale, Height - 3 * scale), 7 * scale);
            graphics.DrawPath(focus, path);
        }
    }

    protected override void OnMouseEnter(EventArgs eventArgs)
    {
        base.OnMouseEnter(eventArgs);
        RowHover?.Enter(this);
    }

    protected override void OnMouseLeave(EventArgs eventArgs)
    {
        base.OnMouseLeave(eventArgs);
        RowHover?.Leave(this);
    }

    protected override void OnKeyDown(KeyEventArgs eventArgs)
    {
        base.OnKeyDown(eventArgs);
        if (eventArgs.KeyCode is Keys.Enter or Keys.Space)
        {
            // Enter and Space act as a click, so keyboard users can select a section.
            OnClick(EventArgs.Empty);
            eventArgs.Handled = true;
        }
    }

    protected override void OnGotFocus(EventArgs eventArgs) { base.OnGotFocus(eventArgs); Invalidate(); }

    protected override void OnLostFocus(EventArgs eventArgs) { base.OnLostFocus(eventArgs); Invalidate(); }

    protected override void OnTextChanged(EventArgs eventArgs) { base.OnTextChanged(eventArgs); Invalidate(); }
}
