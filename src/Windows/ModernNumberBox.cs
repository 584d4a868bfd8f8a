/*
 * A numeric entry control that places a borderless, right-aligned TextBox inside a custom-painted
 * rounded field and clamps and rounds each stored value to Minimum, Maximum and DecimalPlaces.
 * Typed text flows through TryParseTextValue into SetValueCore, and programmatic values flow back
 * through UpdateTextFromValue; the _syncingText flag stops each direction from re-triggering the
 * other. When the control sits in glass and is not being edited, the native editor is moved below
 * the visible area and OnPaint draws the text itself. BeginEdit, OnLeave and SyncEditor switch
 * between these modes, and WndProc filters WM_PRINT so bitmap captures show the value text once.
 */
using System.Windows.Forms.VisualStyles;
using System.Drawing.Drawing2D;

namespace GaldaVio.Windows;

internal sealed partial class ModernNumberBox : UserControl
{
    /// <summary>
    /// Native message and flag values: the first two forward a left click to the edit control, the
    /// print pair recognises print requests and strips child printing from them, and EmPosFromChar
    /// asks the edit control for the client position of a character.
    /// </summary>
    private const uint WmLButtonDown = 0x0201;
    private const int MkLButton = 0x0001;
    private const int WmPrint = 0x0317;
    private const long PrfChildren = 0x00000010L;
    private const uint EmPosFromChar = 0x00D6;

    private readonly TextBox _editor;
    /// <summary>
    /// True only while WndProc runs the filtered print, telling OnPaint to draw the value text
    /// itself.
    /// </summary>
    private bool _printingValue;
    private decimal _minimum;
    private decimal _maximum = 100;
    private decimal _value;
    private decimal _increment = 1;
    private readonly UiTween _focusAnimation;
    private readonly EditorFocusLayer _focusLayer;
    private int _decimalPlaces;
    /// <summary>
    /// Set while UpdateTextFromValue writes the editor text, so the resulting TextChanged is not
    /// parsed back into the value.
    /// </summary>
    private bool _syncingText;
    /// <summary>
    /// True from focus or click until OnLeave; together with the glass state it decides
    /// WantsEditor.
    /// </summary>
    private bool _editing;
    /// <summary>
    /// Whether the editor sits over TextBounds or is parked below the control; starts true, so the
    /// constructor lays it out visibly.
    /// </summary>
    private bool _editorShown = true;
    /// <summary>
    /// Keeps OnPaint from posting more than one SyncEditor call before the first one runs.
    /// </summary>
    private bool _editorSyncQueued;
    private Func<decimal, string>? _textFormatter;

    public event EventHandler? ValueChanged;
    public event EventHandler? RangeChanged;

    public decimal Minimum
    {
        get => _minimum;
        set
        {
            // A minimum above the maximum drags the maximum up, and reassigning Value re-clamps;
            // e.g. range 0..100 with value 5, Minimum = 150 yields 150..150 and value 150, raising
            // ValueChanged before RangeChanged.
            _minimum = value;
            if (_maximum < _minimum)
            {
                _maximum = _minimum;
            }

            Value = _value;
            RangeChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public decimal Maximum
    {
        get => _maximum;
        set
        {
            // The maximum cannot fall below the minimum; with Minimum 10, setting 5 stores 10.
            _maximum = Math.Max(value, _minimum);
            Value = _value;
            RangeChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public decimal Value
    {
        get => _value;
        // Programmatic sets rewrite the editor text even when the clamped value is unchanged, so
        // pending typed text is replaced by the formatted value.
        set => SetValueCore(value, updateText: true);
    }

    public decimal Increment
    {
        get => _increment; set
        {
            // Zero or negative steps fall back to 1, so arrow keys and the wheel always move the
            // value when the range allows.
            _increment = value <= 0 ? 1m : value;
            RangeChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public int DecimalPlaces
    {
        get => _decimalPlaces;
        set
        {
            // Reassigning Value rounds the stored value to the new precision and reformats it;
            // e.g. 2.345 becomes 2.35 when going from 3 to 2 places, rounding away from zero.
            _decimalPlaces = Math.Clamp(value, 0, 6);
            Value = _value;
            RangeChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public Color BorderColor { get; set; } = Color.FromArgb(101, 132, 153);
    public Color FocusBorderColor { get; set; } = Color.FromArgb(82, 151, 195);
    public Func<decimal, string>? TextFormatter
    {
        get => _textFormatter;
        set
        {
            _textFormatter = value;
            // The text is reformatted at once, so a new formatter shows without waiting for the
            // next value change.
            UpdateTextFromValue();
        }
    }

    /// <summary>
    /// When set, it is the only parser: a null result rejects the text, and the incomplete-entry
    /// check in EditorTextChanged is skipped.
    /// </summary>
    public Func<string, decimal?>? TextParser { get; set; }

    public new string? AccessibleName
    {
        get => base.AccessibleName;
        set
        {
            base.AccessibleName = value;
            // The inner editor is what takes keyboard focus, so it carries the same accessible
            // name.
            _editor.AccessibleName = value;
        }
    }

    public ModernNumberBox()
    {
        AutoSize = false;
        Height = 36;
        TabStop = true;
        DoubleBuffered = true;
        Cursor = Cursors.IBeam;
        SetStyle(ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw
            | ControlStyles.UserPaint, true);

        _focusAnimation = new UiTween(this, 0f, 22f);
        _focusLayer = new EditorFocusLayer(
            this, () => FocusBorderColor, 0.75f, 7.5f, 1.7f);

        _editor = new TextBox
        {
            AutoSize = false,
            BorderStyle = BorderStyle.None,
            TextAlign = HorizontalAlignment.Right,
            TabStop = true
        };
        Font = AppTypography.DefaultUiFont;
        _editor.KeyDown += EditorKeyDown;
        _editor.TextChanged += EditorTextChanged;
        // Leaving the editor commits typed text, or reverts it when unparsable, then fades the
        // focus border out.
        _editor.LostFocus += (_, _) =>
        {
            CommitTextValue();
            _focusLayer.Hide();
            _focusAnimation.SetTarget(0f);
            Invalidate();
        };
        _editor.GotFocus += (_, _) =>
        {
            BeginEdit();
            // When the focus layer's Show reports true, the control's own border stays at rest;
            // otherwise it animates toward FocusBorderColor.
            _focusAnimation.SetTarget(_focusLayer.Show() ? 0f : 1f);
        };
        _editor.MouseWheel += EditorMouseWheel;
        Controls.Add(_editor);
        LayoutEditor();
        UpdateTextFromValue();
        AeroGlass.RegisterLayer(this, eventArgs =>
        {
            // Glass children cannot paint via WM_PRINT; use the background as
            // their parent and paint this control's own frost plus the field.
            OnPaintBackground(eventArgs);
            OnPaint(eventArgs);
        });
        // The pane is inset by a whole-pixel border; at 150% DPI the scale of 1.5 rounds to an
        // inset of 2 and the corner radius becomes 11.25.
        AeroGlass.RegisterPane(this, () =>
        {
            float scale = DeviceDpi / 96f;
            int borderInset = Math.Max(1, (int)Math.Round(scale));
            return new GlassPaneSpec(
                new RectangleF(
                    borderInset,
                    borderInset,
                    Math.Max(1, Width - borderInset * 2),
                    Math.Max(1, Height - borderInset * 2)),
                7.5f * scale,
                GlassPaneKind.Control,
                AeroGlass.FrostFill(BackColor, 1f));
        });
    }

    public Rectangle TextBounds { get; private set; }
    public bool ValueOverlaid { get; set; }

    /// <summary>
    /// Only the idle-in-glass case parks the editor and uses painted text.
    /// </summary>
    private bool WantsEditor => _editing || !AeroGlass.IsInGlass(this);

    private void SyncEditor()
    {
        // The queued flag is cleared first so a later paint can post another sync; a matching
        // state returns without relayout.
        _editorSyncQueued = false;
        if (IsDisposed) return;
        bool show = WantsEditor;
        if (_editorShown == show) return;
        _editorShown = show;
        LayoutEditor();
        Invalidate();
    }

    private void BeginEdit()
    {
        _editing = true;
        SyncEditor();
    }

    protected override void OnPaintBackground(PaintEventArgs eventArgs)
    {
        // See SegmentedSwitch.OnPaintBackground: glass children must not snapshot
        // this rect via WM_PRINT.
        if (!AeroGlass.PaintLayerBehind(this, eventArgs.Graphics)
            && !AeroGlass.PaintBehind(this, eventArgs.Graphics))
        {
            ParentBackdrop.PaintParent(this, eventArgs.Graphics);
        }
    }

    protected override void OnPaint(PaintEventArgs eventArgs)
    {
        eventArgs.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        eventArgs.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        float scale = DeviceDpi / 96f;
        float borderInset = 0.75f * scale;
        using var path = CreateRoundedPath(
            new RectangleF(borderInset, borderInset,
                Math.Max(1, Width - borderInset * 2),
                Math.Max(1, Height - borderInset * 2)), 7.5f * scale);

        // A mismatch between shown and wanted editor state is resolved after this paint through
        // BeginInvoke rather than by moving the child here; the flag limits it to one posted call,
        // and the handle check avoids BeginInvoke before a handle exists.
        if (_editorShown != WantsEditor && !_editorSyncQueued && IsHandleCreated)
        {
            _editorSyncQueued = true;
            BeginInvoke(new Action(SyncEditor));
        }

        bool glassRendered = AeroGlass.IsRendered(this);
        // The fill is skipped only when glass is rendered and the editor is parked, leaving the
        // frost visible behind the painted text.
        if (_editorShown || !glassRendered)
        {
            using var baseBrush = new SolidBrush(
                !Enabled && SystemInformation.HighContrast ? SystemColors.Window
                    : glassRendered ? _editor.BackColor : BackColor);
            eventArgs.Graphics.FillPath(baseBrush, path);
        }
        // In idle glass mode the control draws the editor text in TextBounds, right-aligned,
        // dimmed to alpha 145 when disabled outside high contrast.
        if (!_editorShown)
        {
            var dormantText = Enabled ? ForeColor
                : SystemInformation.HighContrast ? SystemColors.GrayText
                    : Color.FromArgb(145, ForeColor);
            AppTypography.DrawText(eventArgs.Graphics, _editor.Text,
                _editor.Font, TextBounds, dormantText,
                StringAlignment.Far, StringAlignment.Center);
        }
        else if (_printingValue)
        {
            // During a filtered print, an overlaid value uses the same layout as the idle text;
            // otherwise TextRenderer draws at the position the edit control reports, so the
            // captured text lines up with the native one.
            if (ValueOverlaid)
            {
                AppTypography.DrawText(eventArgs.Graphics, _editor.Text,
                    _editor.Font, TextBounds, ForeColor,
                    StringAlignment.Far, StringAlignment.Center);
            }
            else if (ValueTextOrigin() is { } origin)
            {
                System.Windows.Forms.TextRenderer.DrawText(eventArgs.Graphics,
                    _editor.Text, _editor.Font, origin, _editor.ForeColor,
                    System.Windows.Forms.TextFormatFlags.NoPrefix
                        | System.Windows.Forms.TextFormatFlags.SingleLine
                        | System.Windows.Forms.TextFormatFlags.NoPadding);
            }
        }

        // The border blends from the normal to the focus colour as focus rises, and the pen widens
        // from 1.35 to 1.7 pixels at 96 DPI.
        float focus = UiMotion.SmoothStep(_focusAnimation.Value);
        var border = UiMotion.Blend(
            Enabled ? BorderColor
                : SystemInformation.HighContrast ? SystemColors.GrayText
                    : Color.FromArgb(110, BorderColor), FocusBorderColor, focus);
        // In idle glass the border appears only in proportion to focus; at focus 0 the alpha is 0
        // and the return below skips drawing.
        if (glassRendered && !_editorShown)
            border = Color.FromArgb((int)Math.Round(255 * focus),
                FocusBorderColor);
        if (border.A == 0) return;
        using var pen = new Pen(border, (1.35f + 0.35f * focus) * scale)
        { LineJoin = LineJoin.Round };
        eventArgs.Graphics.DrawPath(pen, path);
    }

    protected override void WndProc(ref Message m)
    {
        // Only an unfocused, visible editor with text is handled here; other prints pass through
        // unchanged.
        if (m.Msg == WmPrint && _editorShown
            && !_editor.Focused && _editor.TextLength > 0)
        {
            // DrawToBitmap follows GetWindow(DC) with WM_PRINT(PRF_CHILDREN),
            // then paints its own formatted text. For native EDIT controls the
            // child step leaves a second bold overlay shifted by the text
            // inset. For the translucent control, however, a WM_PRINT(PRF_CHILD)
            // request can fail and print its background through. Keep the live
            // edit overlaid only there, and explicitly composite the saved
            // text while suppressing the bitmap's follow-up native print.
            if (ValueOverlaid || (Enabled && ValueTextOrigin() is not null))
            {
                // Clearing the child-printing bit keeps the edit control out of the print, while
                // _printingValue lets OnPaint supply the text; the finally resets the flag even if
                // painting throws.
                m.LParam = new IntPtr(unchecked((int)(long)m.LParam & ~PrfChildren));
                _printingValue = true;
                try { base.WndProc(ref m); } finally { _printingValue = false; }
                return;
            }
        }
        base.WndProc(ref m);
    }

    private Point? ValueTextOrigin()
    {
        // EM_POSFROMCHAR with index 0 returns the first character's client position packed as x in
        // the low word and y in the high word, or -1 on failure.
        if (!_editor.IsHandleCreated || _editor.TextLength == 0) return null;

        long pack = NativeMethods.SendMessage(
            _editor.Handle, EmPosFromChar, IntPtr.Zero, IntPtr.Zero);
        if (pack == -1) return null;

        unchecked
        {
            // The short casts sign-extend, so negative coordinates survive, and adding the
            // editor's offset converts to this control's space; e.g. pack 0x00030010 gives (16,
            // 3), and with the editor at (9, 9) the origin is (25, 12).
            return new Point(
                _editor.Left + (short)(pack & 0xffff),
                _editor.Top + (short)((pack >> 16) & 0xffff));
        }
    }

    protected override void OnResize(EventArgs eventArgs)
    {
        base.OnResize(eventArgs);
        LayoutEditor();
    }

    protected override void OnBackColorChanged(EventArgs eventArgs)
    {
        base.OnBackColorChanged(eventArgs);
        _editor.BackColor = BackColor;
        Invalidate();
    }

    protected override void OnForeColorChanged(EventArgs eventArgs)
    {
        base.OnForeColorChanged(eventArgs);
        _editor.ForeColor = ForeColor;
        Invalidate();
    }

    protected override void OnFontChanged(EventArgs eventArgs)
    {
        base.OnFontChanged(eventArgs);
        // PreferredHeight depends on the font, so the editor is laid out again.
        DpiLayout.ShareFont(this, _editor);
        LayoutEditor();
    }

    protected override void OnEnabledChanged(EventArgs eventArgs)
    {
        base.OnEnabledChanged(eventArgs);
        _editor.Enabled = Enabled;
        Invalidate();
    }

    protected override void OnEnter(EventArgs eventArgs)
    {
        base.OnEnter(eventArgs);
        FocusEditor();
    }

    protected override void OnGotFocus(EventArgs eventArgs)
    {
        base.OnGotFocus(eventArgs);
        FocusEditor();
    }

    private void FocusEditor()
    {
        // Captured before BeginEdit reveals the editor: select-all happens only when revealing
        // from idle and no mouse button is down, so a click keeps the caret placed by
        // OnMouseDown's forwarded click.
        bool selectOnFocus = !_editorShown;
        BeginEdit();
        if (_editor.Focused) return;

        _editor.Focus();
        if (selectOnFocus && MouseButtons == MouseButtons.None)
        {
            _editor.SelectAll();
        }
    }

    protected override void OnLeave(EventArgs eventArgs)
    {
        base.OnLeave(eventArgs);
        // Ending the edit lets SyncEditor park the editor again if the control is in glass.
        _editing = false;
        SyncEditor();
    }

    protected override void OnMouseDown(MouseEventArgs eventArgs)
    {
        if (eventArgs.Button == MouseButtons.Left && Enabled && !_editorShown)
        {
            // While the native editor is parked off-surface this control is
            // its own mouse target. Reveal it and hand the same selecting
            // click to the edit control so the caret starts where the user
            // clicked.
            BeginEdit();
            // BeginEdit has already moved the editor to TextBounds, so the conversion uses its
            // visible position; the point is clamped into the editor and packed as y in the high
            // word, x in the low, e.g. (40, 12) becomes 0x000C0028.
            var local = _editor.PointToClient(PointToScreen(eventArgs.Location));
            local.X = Math.Clamp(local.X, 0, Math.Max(0, _editor.Width - 1));
            local.Y = Math.Clamp(local.Y, 0, Math.Max(0, _editor.Height - 1));
            NativeMethods.SendMessage(_editor.Handle, WmLButtonDown,
                new IntPtr(MkLButton),
                new IntPtr((local.Y << 16) | (local.X & 0xffff)));
        }

        base.OnMouseDown(eventArgs);
    }

    protected override void OnVisibleChanged(EventArgs eventArgs)
    {
        base.OnVisibleChanged(eventArgs);
        // Visibility and parent changes can change glass membership, so the editor state is
        // re-evaluated.
        SyncEditor();
    }

    protected override void OnParentChanged(EventArgs eventArgs)
    {
        base.OnParentChanged(eventArgs);
        SyncEditor();
    }

    private void EditorKeyDown(object? sender, KeyEventArgs eventArgs)
    {
        // Up and Down step through Value, so the result is clamped and rounded; Enter commits
        // typed text and Escape discards it by reformatting the stored value, each selecting all
        // afterwards.
        if (eventArgs.KeyCode == Keys.Up)
        {
            Value += Increment;
            eventArgs.SuppressKeyPress = true;
        }
        else if (eventArgs.KeyCode == Keys.Down)
        {
            Value -= Increment;
            eventArgs.SuppressKeyPress = true;
        }
        else if (eventArgs.KeyCode == Keys.Enter)
        {
            CommitTextValue();
            _editor.SelectAll();
            eventArgs.SuppressKeyPress = true;
        }
        else if (eventArgs.KeyCode == Keys.Escape)
        {
            UpdateTextFromValue();
            _editor.SelectAll();
            eventArgs.SuppressKeyPress = true;
        }
    }

    private void EditorMouseWheel(object? sender, MouseEventArgs eventArgs)
    {
        // Only the sign of Delta counts, so each notification moves one step, and a zero delta
        // steps up; marking it handled stops further wheel handling.
        Value += eventArgs.Delta >= 0 ? Increment : -Increment;
        if (eventArgs is HandledMouseEventArgs handled)
        {
            handled.Handled = true;
        }
    }

    private void EditorTextChanged(object? sender, EventArgs eventArgs)
    {
        if (_syncingText) return;
        string text = _editor.Text.Trim();
        // With the default parser, partial entries such as "-" or the lone decimal separator wait
        // for more input.
        if (TextParser is null && IsIncompleteNumericText(text)) return;

        if (!TryParseTextValue(text, out var parsed)) return;
        // Out-of-range text is ignored rather than clamped, so with range 10..100 typing "5" on
        // the way to "50" does not rewrite the field to 10; updateText false leaves the caret
        // undisturbed.
        if (parsed < _minimum || parsed > _maximum) return;
        SetValueCore(parsed, updateText: false);
    }

    private void CommitTextValue()
    {
        if (_syncingText) return;
        // A parsed value goes through Value, so it is clamped and the text reformatted; unparsable
        // text is reverted to the stored value.
        if (TryParseTextValue(_editor.Text.Trim(), out var parsed))
        {
            Value = parsed;
            return;
        }

        UpdateTextFromValue();
    }

    private bool TryParseTextValue(string text, out decimal parsed)
    {
        if (TextParser is not null)
        {
            var custom = TextParser(text);
            if (custom is { } value)
            {
                parsed = value;
                return true;
            }
            parsed = 0;
            return false;
        }

        // NumberStyles.Number accepts surrounding whitespace, a leading or trailing sign, a
        // decimal point and group separators in the current culture.
        return decimal.TryParse(
            text,
            System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.CurrentCulture,
            out parsed);
    }

    private static bool IsIncompleteNumericText(string text)
    {
        // Empty text, a lone sign, the lone separator or a sign followed by the separator count as
        // incomplete.
        if (string.IsNullOrWhiteSpace(text) || text is "+" or "-") return true;
        string separator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
        return text == separator || text == "+" + separator || text == "-" + separator;
    }

    private void UpdateTextFromValue()
    {
        if (_syncingText) return;
        _syncingText = true;
        try
        {
            // The default format uses fixed decimals in the current culture; e.g. 3.5 with 2
            // places becomes "3.50" where the separator is a point.
            _editor.Text = TextFormatter is null
                ? _value.ToString($"F{_decimalPlaces}", System.Globalization.CultureInfo.CurrentCulture)
                : TextFormatter(_value);
        }
        finally { _syncingText = false; }
        // With the editor parked the text is painted by OnPaint, so the control must repaint to
        // show it.
        if (!_editorShown) Invalidate();
    }

    private void SetValueCore(decimal value, bool updateText)
    {
        // The value is clamped first, then rounded; e.g. range 0..10 with 2 places turns 12.345
        // into 10 and 3.455 into 3.46.
        decimal clamped = Math.Round(
            Math.Clamp(value, _minimum, _maximum),
            _decimalPlaces,
            MidpointRounding.AwayFromZero);

        // An unchanged value raises no ValueChanged, but the text can still be refreshed so stale
        // edits are replaced.
        if (_value == clamped)
        {
            if (updateText) UpdateTextFromValue();
            return;
        }

        _value = clamped;
        if (updateText) UpdateTextFromValue();
        ValueChanged?.Invoke(this, EventArgs.Empty);
    }

    private void LayoutEditor()
    {
        // Guards calls that arrive before _editor is assigned, such as the resize raised by
        // setting Height in the constructor.
        if (_editor is null) return;
        float scale = DeviceDpi / 96f;
        int paddingX = Math.Max(1, (int)Math.Round(9f * scale));
        int minimumHeight = Math.Max(1, (int)Math.Round(18f * scale));
        int verticalInset = Math.Max(1, (int)Math.Round(6f * scale));
        // At 96 DPI with height 36 and a preferred height of 20, textHeight is min(max(18, 20),
        // max(18, 30)) = 20, so TextBounds starts at y 8 and x 9 with width Width - 18.
        int textHeight = Math.Min(
            Math.Max(minimumHeight, _editor.PreferredHeight),
            Math.Max(minimumHeight, Height - verticalInset));

        TextBounds = new Rectangle(
            paddingX,
            Math.Max(1, (Height - textHeight) / 2),
            Math.Max(1, Width - paddingX * 2),
            textHeight);
        // A parked editor keeps its size but moves to y Height + textHeight, below the visible
        // area.
        _editor.Bounds = _editorShown
            ? TextBounds
            : TextBounds with { Y = Height + textHeight };
    }

    private static GraphicsPath CreateRoundedPath(RectangleF rectangle, float radius)
    {
        var path = new GraphicsPath();
        // The diameter is capped by the shorter side so arcs cannot overlap; a diameter of 1 or
        // less yields a plain rectangle, and otherwise the arcs run clockwise from the top-left
        // corner.
        float diameter = Math.Min(radius * 2f, Math.Min(rectangle.Width, rectangle.Height));
        if (diameter <= 1f)
        {
            path.AddRectangle(rectangle);
            path.CloseFigure();
            return path;
        }
        RectangleF arc = new(rectangle.X, rectangle.Y, diameter, diameter);
        path.AddArc(arc, 180, 90);
        arc.X = rectangle.Right - diameter;
        path.AddArc(arc, 270, 90);
        arc.Y = rectangle.Bottom - diameter;
        path.AddArc(arc, 0, 90);
        arc.X = rectangle.X;
        path.AddArc(arc, 90, 90);
        path.CloseFigure();
        return path;
    }
}
