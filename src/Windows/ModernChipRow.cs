/*
 * A single-select row of chips whose geometry comes from EnsureLayout, which wraps chips into
 * rows, widens them to fill each row and resizes the control to fit. Painting, hit testing, the
 * selection pill and the accessibility children all read the resulting _chipRects. Mouse release,
 * arrow keys and accessibility actions all select through the SelectedIndex setter, which raises
 * the change event and hands the pill to MovePill for an animated slide or an instant snap. Font
 * and DPI changes only mark the layout dirty; it is rebuilt lazily on the next paint, resize or
 * selection.
 */
using System.Drawing.Drawing2D;

namespace GaldaVio.Windows;

/// <summary>
/// A single-select row of rounded pill chips — the Fluent SegmentedControl idiom — used where a
/// small fixed set of options reads better side by side than stacked in a combo box. A subtle
/// selection pill slides to the chosen chip rather than snapping when the OS animation
/// preference allows it.
/// </summary>
sealed partial class ModernChipRow : Control, IThemedControl
{
    const int ChipHeightDip = 30;
    const int ChipGapDip = 6;
    const int ChipPaddingDip = 10;
    readonly List<string> _items = new();
    readonly UiPaintCache _paint = new();
    readonly HoverHighlight _hoverFade;
    /// <summary>
    /// Chip bounds in client coordinates, one per item in _items order; they stay valid only while
    /// _layoutWidth and _layoutDpi match the control.
    /// </summary>
    RectangleF[] _chipRects = Array.Empty<RectangleF>();
    int _layoutWidth = -1;
    int _layoutDpi = -1;
    int _selectedIndex = -1;
    int _hoverIndex = -1;
    /// <summary>
    /// Chip that carries the keyboard focus ring; it follows the selection and is clamped to 0 when
    /// nothing is selected.
    /// </summary>
    int _focusIndex;
    int _pressIndex = -1;
    /// <summary>
    /// The pill is drawn at the interpolation between _pillFrom and _pillTo at _pillProgress, where
    /// 1 means it rests on the selected chip.
    /// </summary>
    RectangleF _pillFrom, _pillTo;
    float _pillProgress = 1;
    UiAnimation? _pillAnimation;
    bool _layoutDirty = true;

    public Color ChipColor { get; set; } = Color.FromArgb(199, 219, 231);
    public Color HoverColor { get; set; } = Color.FromArgb(180, 205, 222);
    public Color SelectionColor { get; set; } = Color.FromArgb(83, 132, 169);
    public Color SelectionTextColor { get; set; } = Color.White;
    public Color BorderColor { get; set; } = Color.FromArgb(101, 132, 153);
    public Color FocusBorderColor { get; set; } = Color.FromArgb(83, 132, 169);

    public ModernChipRow()
    {
        DoubleBuffered = true;
        TabStop = true;
        Cursor = Cursors.Hand;
        Font = AppTypography.DefaultUiFont;
        Height = 36;
        AccessibleRole = AccessibleRole.Grouping;
        SetStyle(ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.Selectable, true);
        _hoverFade = new HoverHighlight(this, 20, ChipDamage);
        Disposed += (_, _) =>
        {
            _pillAnimation?.Cancel();
            _paint.Dispose();
            _hoverFade.Dispose();
        };
        VisibleChanged += (_, _) => { if (!Visible) SettlePill(); };
    }

    public event EventHandler? SelectedIndexChanged;
    public IReadOnlyList<string> Items => _items;

    /// <summary>Points every chip-fill, hover, selection, border and text slot at the theme. The caller passes the surround it already knows — the card or dialog canvas the row lives on — which tracks the window rather than one fixed shade, so the row shows the theme's own chip/hover/selection values instead of the hardcoded pale-blue defaults. Idempotent, so a theme toggle and the control's own creation take the same path.</summary>
    public void ApplyTheme(EditorThemePalette theme) => ApplyTheme(theme, theme.PanelBottom);

    /// <summary>
    /// Copies palette colours into every colour slot and repaints; nothing is cached, so repeating
    /// the call is harmless.
    /// </summary>
    public void ApplyTheme(EditorThemePalette theme, Color surface)
    {
        BackColor = surface;
        ForeColor = theme.Text;
        ChipColor = theme.Input;
        HoverColor = theme.ButtonHover;
        SelectionColor = theme.Accent;
        SelectionTextColor = theme.AccentText;
        BorderColor = theme.InputOutline;
        FocusBorderColor = theme.FocusRing;
        Invalidate();
    }

    public void SetItems(params string[] items)
    {
        _items.Clear();
        _items.AddRange(items);
        // The selection survives a new list when still in range, otherwise it clamps to the last
        // item, e.g. 4 with three new items becomes 2, and an empty list gives -1.
        // SelectedIndexChanged is not raised here.
        _selectedIndex = Math.Min(_selectedIndex, _items.Count - 1);
        _focusIndex = Math.Clamp(_selectedIndex < 0 ? 0 : _selectedIndex, 0, Math.Max(0, _items.Count - 1));
        _layoutDirty = true;
        EnsureLayout();
        // The pill snaps to the new layout instead of animating from rectangles that belonged to
        // the old items.
        SettlePill();
        Invalidate();
    }

    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            // Values outside -1..Count-1 clamp to that range, and an empty list always selects -1.
            int index = _items.Count == 0 ? -1 : Math.Clamp(value, -1, _items.Count - 1);
            if (_selectedIndex == index) return;
            _selectedIndex = index;
            if (index >= 0) _focusIndex = index;
            // Layout runs first so MovePill targets the current chip rectangle rather than a stale
            // one.
            EnsureLayout();
            MovePill();
            Invalidate();
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            // Accessibility notifications need a window handle, so they are skipped before the
            // control is created.
            if (IsHandleCreated)
            {
                AccessibilityNotifyClients(AccessibleEvents.Selection, -1);
                AccessibilityNotifyClients(AccessibleEvents.ValueChange, -1);
            }
        }
    }

    // --------------------------------------------------------------- layout

    int Scaled(int dip) => GaldaVioDesign.Scale(dip, DeviceDpi);

    /// <summary>
    /// Lays the chips out in rows at the current width and DPI, wrapping when a row is full.
    /// Each row shares out its extra space in proportion to the chips' natural widths.
    /// </summary>
    void EnsureLayout()
    {
        // Returns early unless the dirty flag is set or the width or DPI changed, which also stops
        // the Height assignment below from re-running layout through OnResize.
        if (!_layoutDirty && _layoutWidth == Width && _layoutDpi == DeviceDpi) return;
        _layoutDirty = false;
        _layoutWidth = Width;
        _layoutDpi = DeviceDpi;
        int count = _items.Count;
        if (_chipRects.Length != count) _chipRects = new RectangleF[count];
        // With no items or no width, nothing is laid out and Height is left alone.
        if (count == 0 || Width <= 0) return;
        int height = Scaled(ChipHeightDip);
        int gap = Scaled(ChipGapDip);
        int padding = Scaled(ChipPaddingDip);
        int[] naturalWidths = new int[count];
        // Before the handle exists, text is measured with a screen Graphics so layout can run
        // during construction.
        using (Graphics graphics = IsHandleCreated ? CreateGraphics() : Graphics.FromHwnd(IntPtr.Zero))
        {
            for (int i = 0; i < count; i++) naturalWidths[i] = AppTypography.MeasureSingleLine(graphics, _items[i], Font).Width + padding * 2;
        }
        int row = 0;
        for (int start = 0; start < count;)
        {
            int end = start;
            int used = 0;
            // Greedy row filling: the first chip of a row is always taken even when wider than
            // Width, so an oversized chip overflows alone instead of looping forever.
            while (end < count)
            {
                int candidate = used + (end > start ? gap : 0) + naturalWidths[end];
                if (end > start && candidate > Width) break;
                used = candidate;
                end++;
            }
            int extra = Math.Max(0, Width - used);
            int widthSum = 0;
            for (int i = start; i < end; i++) widthSum += naturalWidths[i];
            float cursor = 0;
            for (int i = start; i < end; i++)
            {
                // Leftover width is shared in proportion to natural widths. Width 300, gap 6,
                // natural 120, 100, 90: the first row holds 120+6+100 = 226 (adding 90 would
                // exceed), extra 74 gives 160.4 and 133.6, filling 300; 90 alone on row two widens
                // to 300.
                float chipWidth = naturalWidths[i] + (widthSum > 0 ? extra * ((float)naturalWidths[i] / widthSum) : 0);
                _chipRects[i] = new RectangleF(cursor, row * (height + gap), chipWidth, height);
                cursor += chipWidth + gap;
            }
            row++;
            start = end;
        }
        int contentHeight = row * height + Math.Max(0, row - 1) * gap;
        // The control's height follows its content; the resulting resize re-enters EnsureLayout,
        // which returns early.
        if (Height != contentHeight) Height = contentHeight;
    }

    protected override void OnResize(EventArgs eventArgs)
    {
        base.OnResize(eventArgs);
        EnsureLayout();
        // Chip rectangles may have moved, so the pill snaps to the selected chip's new place.
        SettlePill();
    }

    protected override void OnFontChanged(EventArgs eventArgs)
    {
        base.OnFontChanged(eventArgs);
        // Layout is only marked dirty; the next paint rebuilds it with the new font.
        _layoutDirty = true;
        Invalidate();
    }

    protected override void OnDpiChangedAfterParent(EventArgs eventArgs)
    {
        base.OnDpiChangedAfterParent(eventArgs);
        _layoutDirty = true;
        Invalidate();
    }

    // ------------------------------------------------------------ animation

    RectangleF CurrentPill =>
        _selectedIndex < 0 || _selectedIndex >= _chipRects.Length ? RectangleF.Empty : Lerp(_pillFrom, _pillTo, _pillProgress);

    /// <summary>
    /// Interpolates position and size together, so the pill stretches between chips of different
    /// widths.
    /// </summary>
    static RectangleF Lerp(RectangleF a, RectangleF b, float t) => new(
        UiMotion.Lerp(a.X, b.X, t), UiMotion.Lerp(a.Y, b.Y, t), UiMotion.Lerp(a.Width, b.Width, t), UiMotion.Lerp(a.Height, b.Height, t));

    void SettlePill()
    {
        // Any running slide is cancelled so its callback cannot overwrite the settled state.
        _pillAnimation?.Cancel();
        _pillAnimation = null;
        _pillTo = _selectedIndex >= 0 && _selectedIndex < _chipRects.Length ? _chipRects[_selectedIndex] : RectangleF.Empty;
        _pillFrom = _pillTo;
        _pillProgress = 1;
    }

    void MovePill()
    {
        RectangleF target = _selectedIndex >= 0 && _selectedIndex < _chipRects.Length ? _chipRects[_selectedIndex] : RectangleF.Empty;
        // Starting from the pill's current interpolated rectangle lets a new selection during a
        // slide continue from midflight without jumping.
        RectangleF from = CurrentPill;
        _pillAnimation?.Cancel();
        _pillAnimation = null;
        // The pill snaps when there was no previous pill, nothing is selected now, the control is
        // hidden, motion is turned off or high contrast is on.
        if (from.IsEmpty || target.IsEmpty || !Visible || !UiMotion.MovementEnabled || SystemInformation.HighContrast)
        {
            _pillTo = target;
            _pillFrom = target;
            _pillProgress = 1;
            return;
        }
        _pillFrom = from;
        _pillTo = target;
        _pillProgress = 0;
        // 200 ms slide; each step stores the progress and repaints.
        _pillAnimation = UiAnimation.Run(this, 200, MotionEasing.Standard, progress =>
        {
            _pillProgress = progress;
            UiMotion.Invalidate(this);
        });
    }

    // --------------------------------------------------------------- paint

    protected override void OnPaintBackground(PaintEventArgs eventArgs) => ParentBackdrop.Paint(this, eventArgs.Graphics);

    protected override void OnPaint(PaintEventArgs eventArgs)
    {
        base.OnPaint(eventArgs);
        EnsureLayout();
        Graphics graphics = eventArgs.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        float scale = DeviceDpi / 96f;
        float radius = 8 * scale;
        bool contrast = SystemInformation.HighContrast;
        Pen border = _paint.Pen(Enabled ? BorderColor : Color.FromArgb(110, BorderColor), Math.Max(1, scale));
        // Read once so both passes and the label colouring use the same pill rectangle.
        RectangleF pill = CurrentPill;
        // Pass 1 — every chip's rest fill, so the sliding selection pill can draw between
        // them below: it spans two chips' rects at midflight and must not bury a label
        // that already repainted in the selection colour.
        for (int i = 0; i < _chipRects.Length; i++)
        {
            RectangleF chip = _chipRects[i];
            GraphicsPath path = _paint.RoundedPath(chip.Size, radius);
            graphics.TranslateTransform(chip.X, chip.Y);
            Color fill = ChipColor;
            if (!contrast && Enabled)
            {
                // A pressed chip shows the hover colour blended a quarter of the way toward the
                // selection colour; otherwise the hover level fades the chip between rest and
                // hover colours.
                if (i == _pressIndex) fill = UiMotion.Blend(HoverColor, SelectionColor, 0.25f);
                else
                {
                    float level = _hoverFade.Level(i);
                    if (level > 0) fill = UiMotion.Blend(ChipColor, HoverColor, level);
                }
            }
            else if (!Enabled) fill = Color.FromArgb(155, fill);
            graphics.FillPath(_paint.Brush(fill), path);
            graphics.DrawPath(border, path);
            graphics.TranslateTransform(-chip.X, -chip.Y);
        }
        // Pass 2 — the selection pill, then every chip's label on top.
        if (!pill.IsEmpty)
        {
            Color fill = contrast ? SystemColors.Highlight : Enabled ? SelectionColor : Color.FromArgb(120, SelectionColor);
            graphics.TranslateTransform(pill.X, pill.Y);
            // At rest, the cached path for the chip's size is used; during a slide, the size
            // changes every frame, so a path is built for this frame and disposed right after.
            if (_pillProgress >= 1)
                graphics.FillPath(_paint.Brush(fill), _paint.RoundedPath(pill.Size, radius));
            else
            {
                using GraphicsPath path = GaldaVioSurfacePanel.CreateRoundedPath(new RectangleF(PointF.Empty, pill.Size), radius);
                graphics.FillPath(_paint.Brush(fill), path);
            }
            graphics.TranslateTransform(-pill.X, -pill.Y);
        }
        for (int i = 0; i < _chipRects.Length; i++)
        {
            RectangleF chip = _chipRects[i];
            // A label switches to the selection text colour only once the pill is at least halfway
            // to it, roughly when the pill covers most of the chip.
            bool onPill = !pill.IsEmpty && i == _selectedIndex && _pillProgress >= 0.5f;
            Color color = contrast ? onPill ? SystemColors.HighlightText : SystemColors.WindowText : onPill ? SelectionTextColor : ForeColor;
            if (!Enabled) color = Color.FromArgb(140, color);
            AppTypography.DrawLabel(graphics, _items[i], Font, Rectangle.Round(chip), color, true);
        }
        // The ring is drawn only while focused with focus cues shown, inset by 1.5 DIP with its
        // radius shrunk by the inset but never below 3.
        if (Focused && ShowFocusCues && Enabled && _focusIndex >= 0 && _focusIndex < _chipRects.Length)
        {
            RectangleF focus = _chipRects[_focusIndex];
            float inset = 1.5f * scale;
            RectangleF ring = RectangleF.Inflate(focus, -inset, -inset);
            Color ringColour = contrast ? SystemColors.Highlight : FocusBorderColor;
            Pen ringPen = _paint.Pen(ringColour, 2 * scale);
            ringPen.LineJoin = LineJoin.Round;
            graphics.TranslateTransform(ring.X, ring.Y);
            graphics.DrawPath(ringPen, _paint.RoundedPath(ring.Size, Math.Max(3, radius - inset)));
            graphics.TranslateTransform(-ring.X, -ring.Y);
        }
    }

    // --------------------------------------------------------------- input

    int HitTest(Point point)
    {
        // Returns the first chip containing the point, or -1 between chips or outside them; mouse
        // input and accessibility hit tests both use it.
        for (int i = 0; i < _chipRects.Length; i++) if (_chipRects[i].Contains(point)) return i;
        return -1;
    }

    protected override void OnMouseMove(MouseEventArgs eventArgs)
    {
        base.OnMouseMove(eventArgs);
        int index = HitTest(eventArgs.Location);
        // Only a change of chip reaches the hover fade, so moving within one chip does no work.
        if (index == _hoverIndex) return;
        _hoverIndex = index;
        _hoverFade.Set(index);
    }

    /// <summary>
    /// Repaint area for one chip, grown by a pixel so the antialiased border edge is included;
    /// out-of-range indices give an empty rectangle.
    /// </summary>
    Rectangle ChipDamage(int index) => index >= 0 && index < _chipRects.Length
        ? Rectangle.Inflate(Rectangle.Ceiling(_chipRects[index]), 1, 1)
        : Rectangle.Empty;

    protected override void OnMouseLeave(EventArgs eventArgs)
    {
        base.OnMouseLeave(eventArgs);
        // Clears hover and press together, so a press dragged out of the control cannot select on
        // release.
        if (_hoverIndex >= 0 || _pressIndex >= 0)
        {
            _hoverIndex = -1;
            _hoverFade.Set(-1);
            _pressIndex = -1;
            Invalidate();
        }
    }

    protected override void OnMouseDown(MouseEventArgs eventArgs)
    {
        base.OnMouseDown(eventArgs);
        if (eventArgs.Button != MouseButtons.Left || !Enabled) return;
        Focus();
        // A press between chips stores -1, which later blocks selection on release.
        _pressIndex = HitTest(eventArgs.Location);
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs eventArgs)
    {
        base.OnMouseUp(eventArgs);
        int pressed = _pressIndex;
        _pressIndex = -1;
        Invalidate();
        // Selection happens only when the left button is released over the same chip it went down
        // on; dragging to another chip cancels.
        if (eventArgs.Button == MouseButtons.Left && Enabled && pressed >= 0 && pressed == HitTest(eventArgs.Location))
        {
            _focusIndex = pressed;
            SelectedIndex = pressed;
        }
    }

    protected override bool IsInputKey(Keys keyData)
    {
        // Unmodified arrows, Home and End are claimed as input so they reach OnKeyDown instead of
        // moving focus to another control.
        bool navigation = (keyData & Keys.Modifiers) == 0 && (keyData & Keys.KeyCode) is
            Keys.Left or Keys.Right or Keys.Up or Keys.Down or Keys.Home or Keys.End;
        return navigation || base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs eventArgs)
    {
        if (Enabled && _items.Count > 0 && (eventArgs.KeyData & Keys.Modifiers) == 0)
        {
            // With nothing selected, navigation starts from the focus chip, so Right from focus 0
            // selects chip 1.
            int current = _selectedIndex >= 0 ? _selectedIndex : _focusIndex;
            int? target = eventArgs.KeyCode switch
            {
                Keys.Left or Keys.Up => Math.Max(0, current - 1),
                Keys.Right or Keys.Down => Math.Min(_items.Count - 1, current + 1),
                Keys.Home => 0,
                Keys.End => _items.Count - 1,
                _ => null
            };
            if (target is { } index)
            {
                SelectedIndex = index;
                eventArgs.SuppressKeyPress = eventArgs.Handled = true;
            }
        }
        base.OnKeyDown(eventArgs);
    }

    protected override void OnGotFocus(EventArgs eventArgs)
    {
        base.OnGotFocus(eventArgs);
        // Repaints so the focus ring appears or disappears.
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs eventArgs)
    {
        base.OnLostFocus(eventArgs);
        Invalidate();
    }

    protected override void OnEnabledChanged(EventArgs eventArgs)
    {
        base.OnEnabledChanged(eventArgs);
        // Repaints with or without the disabled alpha applied to fills and text.
        Invalidate();
    }

    // ------------------------------------------------------- accessibility

    protected override AccessibleObject CreateAccessibilityInstance() => new ChipRowAccessibleObject(this);

    sealed partial class ChipRowAccessibleObject : ControlAccessibleObject
    {
        ModernChipRow _owner;

        public ChipRowAccessibleObject(ModernChipRow owner) : base(owner) => _owner = owner;

        /// <summary>
        /// One accessible child per item, built fresh on each request rather than cached.
        /// </summary>
        public override int GetChildCount() => _owner._items.Count;
        public override AccessibleObject GetChild(int index) =>
            index < 0 || index >= _owner._items.Count ? null! : new ChipAccessibleObject(this, _owner, index);
        public override AccessibleObject HitTest(int x, int y)
        {
            // Accessibility hit tests arrive in screen coordinates and are converted to client
            // coordinates before matching chips.
            int chip = _owner.HitTest(_owner.PointToClient(new Point(x, y)));
            return chip < 0 ? base.HitTest(x, y) : GetChild(chip);
        }
    }

    sealed class ChipAccessibleObject : AccessibleObject
    {
        readonly ChipRowAccessibleObject _parent;
        readonly ModernChipRow _owner;
        readonly int _index;

        public ChipAccessibleObject(ChipRowAccessibleObject parent, ModernChipRow owner, int index)
        {
            _parent = parent;
            _owner = owner;
            _index = index;
        }

        public override AccessibleObject Parent => _parent;
        /// <summary>
        /// The chip's text is its accessible name; attempts to set it are ignored.
        /// </summary>
        public override string Name { get => _owner._items[_index]; set { } }
        /// <summary>
        /// Chips are exposed as radio buttons, matching the single-select behaviour.
        /// </summary>
        public override AccessibleRole Role => AccessibleRole.RadioButton;
        public override AccessibleStates State
        {
            get
            {
                AccessibleStates states = AccessibleStates.Selectable | AccessibleStates.Focusable;
                if (_index == _owner._selectedIndex) states |= AccessibleStates.Selected | AccessibleStates.Checked;
                if (_owner.Focused && _index == _owner._focusIndex) states |= AccessibleStates.Focused;
                return states;
            }
        }
        public override Rectangle Bounds
        {
            get
            {
                // Layout is refreshed first so a query arriving before any paint still gets
                // current bounds.
                _owner.EnsureLayout();
                return _index >= _owner._chipRects.Length ? Rectangle.Empty : _owner.RectangleToScreen(Rectangle.Round(_owner._chipRects[_index]));
            }
        }
        public override string DefaultAction => "Select";
        public override void DoDefaultAction()
        {
            if (_owner.Enabled) _owner.SelectedIndex = _index;
        }
        public override void Select(AccessibleSelection flags)
        {
            // Only TakeSelection or AddSelection changes the selection, since the row cannot hold
            // more than one choice; removal flags do nothing.
            if (_owner.Enabled && (flags & (AccessibleSelection.TakeSelection | AccessibleSelection.AddSelection)) != 0) _owner.SelectedIndex = _index;
        }
    }
}
