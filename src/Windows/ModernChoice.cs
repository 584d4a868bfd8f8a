/*
 * A custom-painted drop-down selector that keeps a list of arbitrary objects, paints the selected
 * one's string inside a rounded frame with a chevron, and opens a popup to pick another. Items are
 * edited through ChoiceItems, which writes into the same list the control paints from and calls
 * back so the control repaints and drops the selection when the list empties. Every selection
 * change goes through the SelectedIndex setter, which clamps the value, repaints, raises
 * SelectedIndexChanged and notifies accessibility clients. A click or Return, Space, F4 or
 * Alt+Down opens a ContextMenuStrip of checked rows for up to 64 items and an
 * AnnotationEditorChoicePopup above that. Arrow keys, Home, End and the mouse wheel step the
 * selection directly. Hover, press and focus tweens feed the fill blend and focus ring in OnPaint.
 */
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace GaldaVio.Windows;

/// <summary>
/// Provides Windows Forms functionality for ModernChoice.
/// </summary>
internal sealed class ModernChoice : Control
{
    /// <summary>
    /// Shares the very same list instance as _items, so edits made through Items are immediately
    /// visible to painting, key handling and SelectedIndex.
    /// </summary>
    private readonly ChoiceItems _itemCollection;
    /// <summary>
    /// The popup last shown; it is disposed before a new one is built and when the control is
    /// disposed, and the accessible object reads its Visible flag to report Expanded or Collapsed.
    /// </summary>
    private ToolStripDropDown? _openMenu;
    private readonly List<object> _items = new();
    private readonly UiTween _hoverAnimation;
    private readonly UiTween _pressAnimation;
    private readonly UiTween _focusAnimation;
    /// <summary>
    /// -1 means nothing is selected; the setter keeps the value within -1..Count-1.
    /// </summary>
    private int _selectedIndex = -1;
    /// <summary>
    /// When its Show succeeds on focus, OnPaint skips the painted focus ring because the layer
    /// reports Active.
    /// </summary>
    private readonly EditorFocusLayer _focusLayer;
    public Color SelectionColor { get; set; } = Color.FromArgb(199, 219, 231);
    public Color BorderColor { get; set; } = Color.FromArgb(101, 132, 153);
    public Color FocusBorderColor { get; set; } = Color.FromArgb(83, 132, 169);
    public Color PopupBackColor { get; set; } = Color.FromArgb(194, 213, 225);
    public Color PopupForeColor { get; set; } = Color.FromArgb(29, 47, 60);

    /// <summary>
    /// Initializes a new <c>ModernChoice</c> instance.
    /// </summary>
    public ModernChoice()
    {
        // Runs after every mutation through Items; an emptied list forces the selection back to
        // -1, while other edits only repaint and leave the index as it was.
        _itemCollection = new ChoiceItems(_items, () => { if (_items.Count == 0) SelectedIndex = -1; Invalidate(); });
        AutoSize = false; Height = 36; DoubleBuffered = true; Cursor = Cursors.Hand; TabStop = true; Font = AppTypography.DefaultUiFont;
        AccessibleRole = AccessibleRole.ComboBox; SetStyle(ControlStyles.Selectable | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        _hoverAnimation = new(this, 0, 20); _pressAnimation = new(this, 0, 28); _focusAnimation = new UiTween(this, 0, 22); _focusLayer = new(this, () => FocusBorderColor);
        // The delegate recomputes the glass pane on each call, using the same one-device-pixel
        // inset and 7px-per-96-DPI corner radius as OnPaint so the pane lines up with the painted
        // frame; at 144 DPI the scale is 1.5, the inset rounds to 2 and the radius is 10.5.
        AeroGlass.RegisterPane(this, delegate
        {
            var scale = DeviceDpi / 96F;
            var inset = Math.Max(1, (int)Math.Round(scale));
            return new GlassPaneSpec(
                new RectangleF(inset, inset, Math.Max(1, Width - inset * 2), Math.Max(1, Height - inset * 2)),
                7F * scale,
                GlassPaneKind.Control,
                AeroGlass.FrostFill(BackColor, strokeAlpha: 1));
        });
    }

    /// <summary>
    /// The parent's backdrop is painted instead of BackColor so the area outside the rounded
    /// corners shows whatever lies behind the control.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs eventArgs) => ParentBackdrop.Paint(this, eventArgs.Graphics);

    /// <summary>
    /// Gets or sets an optional provider of the font used for each item in the dropdown.
    /// </summary>
    public System.Func<object, Font>? ItemFontProvider { get; set; }

    /// <summary>
    /// Gets the collection of items available in the choice dropdown.
    /// </summary>
    public ChoiceItems Items => _itemCollection;

    /// <summary>
    /// Gets or sets the index of the currently selected item.
    /// </summary>
    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            // Out-of-range values are clamped, not rejected: with 3 items, 7 becomes 2 and -5
            // becomes -1; with no items, every value becomes -1.
            var bounded = _items.Count == 0 ? -1 : Math.Clamp(value, -1, _items.Count - 1);
            // Returning early on an unchanged value means the event and accessibility
            // notifications fire only on a real change.
            if (_selectedIndex == bounded) return;
            _selectedIndex = bounded;
            Invalidate();
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            // AccessibilityNotifyClients needs a window handle, so selections made before the
            // handle exists raise only the event.
            if (IsHandleCreated)
            {
                AccessibilityNotifyClients(AccessibleEvents.Selection, -1);
                AccessibilityNotifyClients(AccessibleEvents.ValueChange, -1);
            }
        }
    }

    /// <summary>
    /// Occurs when the selected index changes.
    /// </summary>
    public event EventHandler? SelectedIndexChanged;

    /// <summary>
    /// Raises the Paint event or handles painting logic.
    /// </summary>
    protected override void OnPaint(PaintEventArgs eventArgs)
    {
        base.OnPaint(eventArgs); var g = eventArgs.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        var scale = DeviceDpi / 96F;
        var inset = Math.Max(1, (int)Math.Round(scale));
        // Returns without drawing when the inset leaves no positive area, which protects
        // CreateChoicePath from an empty rectangle.
        var rect = Rectangle.Inflate(ClientRectangle, -inset, -inset); if (rect.Width <= 0 || rect.Height <= 0) return; using var path = CreateChoicePath(rect, 7 * scale);
        // SmoothStep eases each tween value; the fill moves up to 22% of the way toward
        // SelectionColor on hover and then toward a 38% blend while pressed, so with hover 1 and
        // press 0 the fill is the 22% blend. Disabled fill becomes 155-alpha, or the system window
        // color in high contrast.
        var hover = UiMotion.SmoothStep(_hoverAnimation.Value); var press = UiMotion.SmoothStep(_pressAnimation.Value); var hoverColor = UiMotion.Blend(BackColor, SelectionColor, .22F); var pressed = UiMotion.Blend(BackColor, SelectionColor, .38F); var fill = UiMotion.Blend(BackColor, hoverColor, hover); fill = UiMotion.Blend(fill, pressed, press); if (!Enabled) fill = SystemInformation.HighContrast ? SystemColors.Window : Color.FromArgb(155, fill);
        bool glassRendered = AeroGlass.IsRendered(this);
        // With glass rendered, the fill is replaced by a frost fill driven by the stronger of the
        // hover and press amounts, which also replaces the disabled fill chosen above.
        if (glassRendered) fill = AeroGlass.FrostFill(UiMotion.Blend(hoverColor, pressed, press), Math.Max(hover, press));
        using (var brush = new SolidBrush(fill)) g.FillPath(brush, path);
        // The outline is drawn only without glass, because the glass pane supplies its own edge.
        if (!glassRendered)
        {
            var stroke = SystemInformation.HighContrast ? SystemColors.GrayText : Color.FromArgb(120, BorderColor);
            using var borderPen = new Pen(Enabled ? BorderColor : stroke, Math.Max(1F, scale));
            g.DrawPath(borderPen, path);
        }
        var chevron = Math.Max(1, (int)Math.Round(28 * scale));
        var gap = Math.Max(1, (int)Math.Round(9 * scale));
        var textInset = Math.Max(1, (int)Math.Round(12 * scale));
        // Text starts 9px-per-96-DPI from the left and stops before the 28px chevron zone plus a
        // 12px inset; at 96 DPI on a 200px-wide control the text rectangle is x 9, width 160.
        var textRect = new Rectangle(gap, 0, Math.Max(0, Width - chevron - textInset), Height);
        // A missing selection, an out-of-range index or a null string conversion all paint as
        // empty text.
        var text = _selectedIndex >= 0 && _selectedIndex < _items.Count ? Convert.ToString(_items[_selectedIndex], CultureInfo.CurrentCulture) ?? string.Empty : string.Empty;
        AppTypography.DrawLabel(g, text, Font, textRect, Enabled ? ForeColor : SystemInformation.HighContrast ? SystemColors.GrayText : Color.FromArgb(145, ForeColor));
        // The chevron is centred 14px-per-96-DPI from the right edge and slightly below the
        // middle; the two lines form a V 8 units wide and 4 units tall at that scale.
        var x = Width - 14 * scale; var y = Height / 2F + 1 * scale;
        using var chevronPen = new Pen(Enabled ? ForeColor : SystemInformation.HighContrast ? SystemColors.GrayText : Color.FromArgb(130, ForeColor), 1.4F * scale) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        g.DrawLine(chevronPen, x - 4 * scale, y - 2 * scale, x, y + 2 * scale);
        g.DrawLine(chevronPen, x, y + 2 * scale, x + 4 * scale, y - 2 * scale);
        // The ring shows only while the focus tween is above zero, focus cues are on, the control
        // is enabled and the focus layer is not drawing its own indicator; its alpha follows the
        // tween, so 0.5 gives 128.
        if (_focusAnimation.Value > 0 && ShowFocusCues && Enabled && !_focusLayer.Active)
        {
            var ringInset = Math.Max(2, (int)Math.Round(2 * scale));
            var ringRect = Rectangle.Inflate(ClientRectangle, -ringInset, -ringInset);
            var ringColor = SystemInformation.HighContrast ? SystemColors.Highlight : FocusBorderColor;
            using var ringPath = CreateChoicePath(ringRect, Math.Max(3F, 5.5F * scale));
            using var ringPen = new Pen(Color.FromArgb((int)Math.Round(255 * _focusAnimation.Value), ringColor), 2 * scale) { LineJoin = LineJoin.Round };
            g.DrawPath(ringPen, ringPath);
        }
    }

    protected override AccessibleObject CreateAccessibilityInstance() => new ModernChoiceAccessibleObject(this);

    /// <summary>
    /// Reports Expanded while the popup is visible and Collapsed otherwise, and exposes the
    /// selected item's text as Value; writes to Value are ignored.
    /// </summary>
    private sealed class ModernChoiceAccessibleObject(ModernChoice owner) : Control.ControlAccessibleObject(owner)
    {
        public override AccessibleStates State => base.State | ((owner._openMenu?.Visible ?? false) ? AccessibleStates.Expanded : AccessibleStates.Collapsed);
        public override string? Value
        {
            get => owner.SelectedIndex >= 0 && owner.SelectedIndex < owner._items.Count ? Convert.ToString(owner._items[owner.SelectedIndex], CultureInfo.CurrentCulture) : string.Empty;
            set { }
        }
    }

    /// <summary>
    /// Declaring these keys as input keys lets them reach OnKeyDown instead of being consumed as
    /// dialog navigation.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => keyData is Keys.Return or Keys.Space or Keys.F4 or (Keys.Down | Keys.Alt) or Keys.Down or Keys.Up or Keys.Home or Keys.End || base.IsInputKey(keyData);
    protected override void OnMouseEnter(EventArgs eventArgs)
    {
        _hoverAnimation.SetTarget(1);
        base.OnMouseEnter(eventArgs);
        var scale = DeviceDpi / 96F;
        var textInset = Math.Max(1, (int)Math.Round(12 * scale));
        // Uses the same available width as the painted text rectangle, so the tip appears exactly
        // when the painted label would be cut short.
        var availableWidth = Math.Max(0, Width - (int)Math.Round(28 * scale) - textInset);
        var text = _selectedIndex >= 0 && _selectedIndex < _items.Count ? Convert.ToString(_items[_selectedIndex], CultureInfo.CurrentCulture) ?? string.Empty : string.Empty;
        using var measurement = CreateGraphics();
        if (text.Length > 0 && AppTypography.MeasureSingleLine(measurement, text, Font).Width > availableWidth)
        {
            ModernFitTip.Show(this, text);
        }
    }
    /// <summary>
    /// Leaving also cancels the press state, so a press dragged off the control does not stay
    /// highlighted.
    /// </summary>
    protected override void OnMouseLeave(EventArgs eventArgs) { _hoverAnimation.SetTarget(0); _pressAnimation.SetTarget(0); ModernFitTip.Hide(this); base.OnMouseLeave(eventArgs); }
    /// <summary>
    /// Only a left press on an enabled control takes focus and starts the press animation.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs eventArgs) { if (eventArgs.Button == MouseButtons.Left && Enabled) { Focus(); _pressAnimation.SetTarget(1); } base.OnMouseDown(eventArgs); }
    protected override void OnMouseUp(MouseEventArgs eventArgs) { _pressAnimation.SetTarget(0); base.OnMouseUp(eventArgs); }

    protected override void OnClick(EventArgs eventArgs)
    {
        base.OnClick(eventArgs);
        if (Enabled) ShowChoices();
    }

    protected override void OnKeyDown(KeyEventArgs eventArgs)
    {
        if (Enabled && HandleChoiceKey(eventArgs.KeyData))
        {
            // Suppressing the key press stops a KeyPress from following a key this control already
            // handled.
            eventArgs.SuppressKeyPress = true;
        }

        base.OnKeyDown(eventArgs);
    }

    private bool HandleChoiceKey(Keys keyData)
    {
        var key = keyData & Keys.KeyCode;
        // Opening keys are matched against the full key data, so Alt+Down is the only modified
        // combination accepted; they count as handled even with an empty list, where ShowChoices
        // returns at once.
        if (keyData is Keys.Return or Keys.Space or Keys.F4 or (Keys.Down | Keys.Alt)) { ShowChoices(true); return true; }
        // Any other key combined with a modifier is left to the base class.
        if ((keyData & ~Keys.KeyCode) != Keys.None) return false;
        // From -1, both Down and Up land on 0; End on an empty list yields -1, which the next
        // check never applies.
        int? index = key switch
        {
            Keys.Down => Math.Max(0, SelectedIndex + 1),
            Keys.Up => Math.Max(0, SelectedIndex - 1),
            Keys.Home => 0,
            Keys.End => _items.Count - 1,
            _ => null
        };
        if (index is not int next) return false;
        // With 5 items at index 4, Down computes 5, which clamps back to 4, so the setter sees no
        // change and raises nothing.
        if (_items.Count > 0) SelectedIndex = Math.Clamp(next, 0, _items.Count - 1);
        return true;
    }

    protected override void OnMouseWheel(MouseEventArgs eventArgs)
    {
        if (_items.Count > 0)
        {
            // Wheeling up (delta at or above zero) selects the previous item and wheeling down the
            // next, both kept within 0..Count-1; base.OnMouseWheel is never called, so MouseWheel
            // handlers do not run.
            SelectedIndex = eventArgs.Delta >= 0 ? Math.Max(0, SelectedIndex - 1) : Math.Min(_items.Count - 1, Math.Max(0, SelectedIndex + 1));
        }

        if (eventArgs is HandledMouseEventArgs handledEventArgs)
        {
            // Marking the event handled keeps the wheel from also being passed on to the parent.
            handledEventArgs.Handled = true;
        }
    }

    /// <summary>
    /// When the focus layer shows, it replaces the painted ring, so the focus tween is not started.
    /// </summary>
    protected override void OnGotFocus(EventArgs eventArgs) { base.OnGotFocus(eventArgs); if (ShowFocusCues && Enabled && _focusLayer.Show()) return; _focusAnimation.SetTarget(1); }
    /// <summary>
    /// The layer is always hidden and the ring faded out, whichever indicator was in use.
    /// </summary>
    protected override void OnLostFocus(EventArgs eventArgs) { base.OnLostFocus(eventArgs); _focusLayer.Hide(); _focusAnimation.SetTarget(0); Invalidate(); }

    private void ShowChoices(bool keyboard = false)
    {
        // An empty list opens nothing, not even focus is taken.
        if (_items.Count == 0) return;
        Focus();
        // Disposing the previous popup first keeps at most one popup alive per control.
        _openMenu?.Dispose();
        // Lists longer than 64 items go to the dedicated popup instead of one menu row per item.
        if (_items.Count > 64)
        {
            ShowLongChoices(keyboard);
            return;
        }
        var scale = DeviceDpi / 96F;
        var padding = Math.Max(2, (int)Math.Round(4 * scale));
        // Rows are 28px per 96 DPI but never below 24; at 144 DPI a row is 42.
        var rowHeight = Math.Max(24, (int)Math.Round(28 * scale));
        var itemMargin = Math.Max(2, (int)Math.Round(4 * scale));
        var popupWidth = MeasureChoicePopupWidth(scale);
        var menu = new ContextMenuStrip
        {
            AutoSize = false,
            Width = popupWidth,
            BackColor = PopupBackColor,
            ForeColor = PopupForeColor,
            // Match the owning input's scaled typography.
            Font = DpiLayout.FontForNewControl(this),
            ShowImageMargin = false,
            ShowCheckMargin = true,
            ShowItemToolTips = false,
            Padding = new Padding(padding),
            RenderMode = ToolStripRenderMode.Professional
        };
        _openMenu = menu;
        EditorPopupMotion.Attach(menu);
        EditorPopupMotion.KeyboardOpening = keyboard;
        // Opening and closing raise a state change so assistive tools re-read Expanded or
        // Collapsed.
        menu.Opened += (_, _) => NotifyDropDownStateChanged();
        menu.Closed += (_, _) => NotifyDropDownStateChanged();
        menu.Renderer = new ChoiceMenuRenderer(
            new ChoiceColorTable(PopupBackColor, SelectionColor, BorderColor),
            BorderColor,
            SelectionColor);
        menu.Opened += (_, _) =>
        {
            // A popup background with brightness below 0.35 is treated as dark when the corners
            // are rounded.
            var dark = PopupBackColor.GetBrightness() < .35;
            PopupMotion.RoundDropDown(menu, dark, 8);
        };
        for (var index = 0; index < _items.Count; index++)
        {
            // A copy is taken because the for-loop variable is shared by every iteration;
            // capturing index directly would make every row select the final value.
            var captured = index;
            var choiceText = Convert.ToString(_items[index], CultureInfo.CurrentCulture) ?? string.Empty;
            var item = new ToolStripMenuItem(choiceText)
            {
                Checked = index == _selectedIndex,
                AutoSize = false,
                Width = Math.Max(1, popupWidth - itemMargin),
                Height = rowHeight,
                ForeColor = PopupForeColor,
                ToolTipText = choiceText
            };
            // A provider that returns null leaves the row on the menu's font.
            if (ItemFontProvider?.Invoke(_items[index]) is { } itemFont)
            {
                item.Font = itemFont;
            }
            // Selecting through the setter means a click on the already checked row changes
            // nothing and raises no event.
            item.Click += (_, _) => SelectedIndex = captured;
            menu.Items.Add(item);
        }
        // The menu fits its rows plus 6px per 96 DPI, capped at 320px per 96 DPI; at 96 DPI, 5
        // rows give 146, while 20 rows would give 566 and are capped at 320.
        menu.Height = Math.Min((int)Math.Round(320 * scale), menu.Items.Count * rowHeight + (int)Math.Round(6 * scale));
        menu.Show(this, new Point(0, Height + Math.Max(1, (int)Math.Round(2 * scale))));
    }

    private void ShowLongChoices(bool keyboard)
    {
        // The popup receives an array copy of the items, so edits made through Items while it is
        // open do not reach it; its width is at least 320.
        var popup = new AnnotationEditorChoicePopup(_items.ToArray(), _selectedIndex, DpiLayout.FontForNewControl(this), PopupBackColor, PopupForeColor, SelectionColor, Math.Max(Width, 320), DeviceDpi, index => SelectedIndex = index, ItemFontProvider!);
        _openMenu = popup;
        EditorPopupMotion.Attach(popup);
        EditorPopupMotion.KeyboardOpening = keyboard;
        popup.Opened += (_, _) => NotifyDropDownStateChanged();
        popup.Closed += (_, _) => NotifyDropDownStateChanged();
        popup.Show(this, new Point(0, Height + 2));
        // Focus moves into the list after Show so keyboard navigation works at once.
        popup.FocusChoices();
    }

    /// <summary>
    /// The width fits the widest item text plus 48px per 96 DPI and is never below the control's
    /// own width before capping; it is capped by the screen working area minus 16 and by 640 per 96
    /// DPI. With width 200, a longest text of 300 and scale 1, the preferred 348 is returned.
    /// </summary>
    private int MeasureChoicePopupWidth(float scale)
    {
        using var measurement = CreateGraphics();
        var longestText = 0;
        foreach (var item in _items)
        {
            var text = Convert.ToString(item, CultureInfo.CurrentCulture) ?? string.Empty;
            longestText = Math.Max(longestText, AppTypography.MeasureSingleLine(measurement, text, Font).Width);
        }
        var preferred = Math.Max(Width, longestText + (int)Math.Ceiling(48 * scale));
        var screenLimit = Math.Max(1, Screen.FromControl(this).WorkingArea.Width - (int)Math.Ceiling(16 * scale));
        var readableLimit = Math.Max(Width, (int)Math.Ceiling(640 * scale));
        return Math.Min(preferred, Math.Min(screenLimit, readableLimit));
    }

    /// <summary>
    /// Needs a window handle, like the notifications in the SelectedIndex setter.
    /// </summary>
    private void NotifyDropDownStateChanged()
    {
        if (IsHandleCreated)
        {
            AccessibilityNotifyClients(AccessibleEvents.StateChange, -1);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Releases the popup the control owns; no other member disposes _openMenu apart from
            // ShowChoices.
            _openMenu?.Dispose();
            _openMenu = null;
        }
        base.Dispose(disposing);
    }

    private static GraphicsPath CreateChoicePath(Rectangle rectangle, float radius)
    {
        // The diameter is capped at the shorter side so the arcs always fit; a 100x20 rectangle
        // with radius 14 gets diameter 20, not 28, giving fully rounded ends.
        var path = new GraphicsPath(); var diameter = Math.Min(radius * 2, Math.Min(rectangle.Width, rectangle.Height));
        // Four quarter arcs run clockwise from the top-left corner, and CloseFigure adds the
        // straight edges between them.
        path.AddArc(rectangle.Left, rectangle.Top, diameter, diameter, 180, 90); path.AddArc(rectangle.Right - diameter, rectangle.Top, diameter, diameter, 270, 90); path.AddArc(rectangle.Right - diameter, rectangle.Bottom - diameter, diameter, diameter, 0, 90); path.AddArc(rectangle.Left, rectangle.Bottom - diameter, diameter, diameter, 90, 90); path.CloseFigure(); return path;
    }

    /// <summary>
    /// Renders the open dropdown as a calm rounded popup with restrained hover states.
    /// </summary>
    private sealed class ChoiceMenuRenderer : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// The colors are captured when the popup is built, so later changes to the control's color
        /// properties do not affect an open menu.
        /// </summary>
        private Color _border; private Color _selection;
        public ChoiceMenuRenderer(ProfessionalColorTable colors, Color border, Color selection) : base(colors)
        {
            _border = border; _selection = selection;
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs eventArgs)
            => AppTypography.DrawToolStripItemText(eventArgs);

        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs eventArgs)
        {
            // Scale never drops below 1, and a missing owner counts as 96 DPI.
            var scale = Math.Max(1F, (eventArgs.Item?.Owner?.DeviceDpi ?? 96) / 96F);
            // The check icon is 14px per 96 DPI, shrunk to the image area's height when smaller,
            // and centred in that area.
            var size = Math.Min(14F * scale, Math.Max(1F, eventArgs.ImageRectangle.Height));
            var icon = new RectangleF(
                eventArgs.ImageRectangle.Left + (eventArgs.ImageRectangle.Width - size) / 2F,
                eventArgs.ImageRectangle.Top + (eventArgs.ImageRectangle.Height - size) / 2F,
                size,
                size);
            GaldaVioIcons.Draw(eventArgs.Graphics, GaldaVioIcon.Check, icon, eventArgs.Item?.ForeColor ?? _border);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs eventArgs)
        {
            // Degenerate sizes are skipped so the rounded path always has positive width and
            // height.
            if (eventArgs.ToolStrip.Width <= 1 || eventArgs.ToolStrip.Height <= 1) return;
            eventArgs.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            var scale = Math.Max(1F, eventArgs.ToolStrip.DeviceDpi / 96F);
            // The half-pixel offset and one-pixel reduction put the stroke on pixel centres inside
            // the strip bounds.
            using var path = GaldaVioSurfacePanel.CreateRoundedPath(new RectangleF(.5F, .5F, eventArgs.ToolStrip.Width - 1, eventArgs.ToolStrip.Height - 1), 8 * scale);
            using var pen = new Pen(_border, Math.Max(1F, scale)); eventArgs.Graphics.DrawPath(pen, path);
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs eventArgs)
        {
            var scale = Math.Max(1F, eventArgs.Item.Owner?.DeviceDpi / 96F ?? 1F);
            // The hover highlight is inset 3px per 96 DPI on each side and 1px top and bottom,
            // leaving a gap between adjacent rows.
            var bounds = new RectangleF(3 * scale, 1, Math.Max(1, eventArgs.Item.Width - 6 * scale), Math.Max(1, eventArgs.Item.Height - 2));
            MenuHoverGlide.Paint(eventArgs, bounds, _selection, 6 * scale);
        }
    }

    /// <summary>
    /// Supplies the calm palette used by the dropdown choices list.
    /// </summary>
    private sealed class ChoiceColorTable : ProfessionalColorTable
    {
        private readonly Color _background; private readonly Color _selection; private readonly Color _border;
        public ChoiceColorTable(Color background, Color selection, Color border)
        {
            _background = background; _selection = selection; _border = border;
            // Turning off system colors makes the renderer use the overrides below instead of the
            // system palette.
            UseSystemColors = false;
        }
        /// <summary>
        /// Background and all image-margin stops share one color so the margin blends in; hover and
        /// check states all use the selection color.
        /// </summary>
        public override Color ToolStripDropDownBackground => _background; public override Color ImageMarginGradientBegin => _background; public override Color ImageMarginGradientMiddle => _background; public override Color ImageMarginGradientEnd => _background; public override Color MenuBorder => _border; public override Color MenuItemBorder => _border; public override Color MenuItemSelected => _selection; public override Color MenuItemSelectedGradientBegin => _selection; public override Color MenuItemSelectedGradientEnd => _selection; public override Color CheckBackground => _selection; public override Color CheckSelectedBackground => _selection;
    }

    /// <summary>
    /// Each mutating member calls the change callback; AddRange and Clear skip it when nothing
    /// changes, Add always calls it, and the indexer setter replaces an item in place without
    /// moving the selection.
    /// </summary>
    internal sealed class ChoiceItems(List<object> items, Action changed)
    {
        private readonly List<object> _items = items;
        private readonly Action _changed = changed;
        public void AddRange(object[] items) { if (items.Length == 0) return; _items.AddRange(items); _changed(); }
        public void Add(object item) { _items.Add(item); _changed(); }
        public void Clear() { if (_items.Count == 0) return; _items.Clear(); _changed(); }
        public int Count => _items.Count;
        public object this[int index] { get => _items[index]; set { _items[index] = value; _changed(); } }
    }
}
