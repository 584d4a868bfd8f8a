/*
 * Custom-drawn Windows Forms input controls and helpers that show modal message dialogs.
 * ModernTextField and ModernReadOnlyTextArea each host a borderless TextBox. Each paints the
 * parent backdrop, a rounded fill and a border behind that box, and fades a focus ring driven by a
 * UiTween whose target follows the inner box's focus events. The read-only area replaces the
 * native scrollbar with an EditorScrollThumb: it reads and moves the TextBox's scroll position
 * with edit-control messages and re-syncs the thumb, through posted calls, after keys, mouse, text
 * and layout changes. AppDialog and StartupDialog wrap ModernMessageDialog; StartupDialog runs it
 * on a new STA thread when the caller's thread is not STA, and blocks until it closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace GaldaVio.Windows;

/// <summary>
/// Wraps one TextBox and forwards its text, selection, length, accessibility name, focus and key
/// events, so callers treat the wrapper as the editor.
/// </summary>
internal sealed class ModernTextField : UserControl
{
    private readonly TextBox _editor;
    /// <summary>
    /// Runs from 0 when unfocused to 1 when focused; PaintControl reads its Value to set the focus
    /// ring's opacity.
    /// </summary>
    private readonly UiTween _focusAnimation;
    /// <summary>
    /// Caches pens, brushes and paths across paints; Dispose releases it.
    /// </summary>
    private readonly UiPaintCache _paint = new();

    public ModernTextField()
    {
        AutoSize = false;
        Height = 36;
        TabStop = true;
        DoubleBuffered = true;

        // Colors start from the system theme; callers can overwrite BorderColor and
        // FocusBorderColor afterwards.
        var palette = EditorThemePalette.Resolve(GaldaVio.Core.EditorThemePreference.System);
        BorderColor = palette.InputOutline;
        FocusBorderColor = palette.FocusRing;
        Font = AppTypography.DefaultUiFont;
        _editor = new TextBox
        {
            AutoSize = false,
            BorderStyle = BorderStyle.None,
            TabStop = true
        };
        _focusAnimation = new UiTween(this, 0, 22);
        _editor.GotFocus += delegate { _focusAnimation.SetTarget(1); };
        _editor.LostFocus += delegate { _focusAnimation.SetTarget(0); };
        // Re-raises the inner box's edits as this control's TextChanged, so handlers attached to
        // the wrapper see typing.
        _editor.TextChanged += delegate { OnTextChanged(EventArgs.Empty); };
        // Passes the inner box's KeyEventArgs object itself, with the wrapper as sender, so a
        // handler setting Handled or SuppressKeyPress affects the inner box.
        _editor.KeyDown += delegate(object? _, KeyEventArgs eventArgs) { EditorKeyDown?.Invoke(this, eventArgs); };
        Controls.Add(_editor);
        LayoutEditor();
    }

    public event KeyEventHandler? EditorKeyDown;

    public Color BorderColor { get; set; }

    public Color FocusBorderColor { get; set; }

    public string PlaceholderText
    {
        get => _editor.PlaceholderText;
        set => _editor.PlaceholderText = value;
    }

    public int MaxLength
    {
        get => _editor.MaxLength;
        // Zero or a negative value maps to short.MaxValue, so MaxLength = 0 allows 32767
        // characters.
        set => _editor.MaxLength = value <= 0 ? short.MaxValue : value;
    }

    public override string Text
    {
        // The null checks cover calls made before the constructor assigns _editor; until then the
        // text is kept in base.Text.
        get => _editor?.Text ?? base.Text;
        [param: AllowNull]
        set
        {
            string next = value ?? string.Empty;
            if (_editor == null)
            {
                base.Text = next;
                return;
            }
            // Writing only when the text differs means assigning the current text raises no
            // TextChanged.
            if (_editor.Text != next)
            {
                _editor.Text = next;
            }
        }
    }

    public int SelectionStart
    {
        get => _editor.SelectionStart;
        // Out-of-range values are clamped, e.g. 50 on a 12-character text becomes 12 and -3
        // becomes 0.
        set => _editor.SelectionStart = Math.Clamp(value, 0, _editor.TextLength);
    }

    public int TextLength => _editor.TextLength;

    /// <summary>
    /// Also copied to the inner box, because that box is the control that actually holds focus.
    /// </summary>
    public new string AccessibleName
    {
        get => base.AccessibleName;
        set
        {
            base.AccessibleName = value;
            _editor.AccessibleName = value;
        }
    }

    /// <summary>
    /// Hides Control.Focus, so calls made through a Control reference reach the base method
    /// instead; OnEnter then forwards focus.
    /// </summary>
    public new bool Focus()
    {
        return _editor.Focus();
    }

    protected override void OnPaintBackground(PaintEventArgs eventArgs)
    {
        // Painting the parent first lets the area outside the rounded corners show the parent's
        // background.
        ParentBackdrop.PaintParent(this, eventArgs.Graphics);
    }

    protected override void OnPaint(PaintEventArgs eventArgs)
    {
        PaintControl(eventArgs);
    }

    private void PaintControl(PaintEventArgs eventArgs)
    {
        Graphics graphics = eventArgs.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        // At 144 DPI the scale is 1.5, giving a 1.125 inset, an 11.25 corner radius, a 1.8 border
        // pen and a 2.55 focus pen.
        float scale = DeviceDpi / 96f;
        float focus = UiMotion.SmoothStep(_focusAnimation.Value);
        float inset = 0.75f * scale;
        RectangleF borderRect = new(inset, inset, Math.Max(1, Width - inset * 2), Math.Max(1, Height - inset * 2));
        GraphicsPath border = _paint.RoundedPath(borderRect, 7.5f * scale);
        // A disabled field uses the system Window color in high contrast and otherwise BackColor
        // at alpha 155.
        Color fill = Enabled
            ? BackColor
            : SystemInformation.HighContrast ? SystemColors.Window : Color.FromArgb(155, BackColor);
        graphics.FillPath(_paint.Brush(fill), border);
        Color normalBorder = !Enabled && SystemInformation.HighContrast ? SystemColors.GrayText : BorderColor;
        // Outside high contrast this is simply FocusBorderColor.
        Color highContrastFocusBorder = SystemInformation.HighContrast ? SystemColors.Highlight : FocusBorderColor;
        graphics.DrawPath(_paint.Pen(normalBorder, 1.2f * scale), border);
        // The focus ring is drawn over the normal border, with its opacity following the smoothed
        // tween value.
        graphics.DrawPath(_paint.Pen(FocusRingColor.WithOpacity(highContrastFocusBorder, focus), 1.7f * scale), border);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _paint.Dispose();
        }
        base.Dispose(disposing);
    }

    protected override void OnResize(EventArgs eventArgs)
    {
        base.OnResize(eventArgs);
        LayoutEditor();
    }

    protected override void OnBackColorChanged(EventArgs eventArgs)
    {
        base.OnBackColorChanged(eventArgs);
        // Guards calls that arrive before _editor is assigned.
        if (_editor != null)
        {
            _editor.BackColor = BackColor;
        }
        Invalidate();
    }

    protected override void OnForeColorChanged(EventArgs eventArgs)
    {
        base.OnForeColorChanged(eventArgs);
        if (_editor != null)
        {
            _editor.ForeColor = ForeColor;
        }
        Invalidate();
    }

    protected override void OnFontChanged(EventArgs eventArgs)
    {
        base.OnFontChanged(eventArgs);
        if (_editor != null)
        {
            DpiLayout.ShareFont(this, _editor);
        }
        // A new font changes the inner box's PreferredHeight, so the box is re-centered.
        LayoutEditor();
    }

    protected override void OnEnter(EventArgs eventArgs)
    {
        base.OnEnter(eventArgs);
        // Tabbing onto the wrapper moves focus straight into the inner box.
        _editor.Focus();
    }

    /// <summary>
    /// Insets the box horizontally and centers it vertically. At 96 DPI and height 36 the insets
    /// are 10 and 5; with a PreferredHeight of 20, the height is min(max(18, 20), 26) = 20 and Top
    /// = (36 - 20) / 2 = 8.
    /// </summary>
    private void LayoutEditor()
    {
        if (_editor == null)
        {
            return;
        }
        float scale = DeviceDpi / 96f;
        int horizontalInset = Math.Max(1, (int)Math.Round(10 * scale));
        int verticalInset = Math.Max(1, (int)Math.Round(5 * scale));
        _editor.Left = horizontalInset;
        _editor.Width = Math.Max(1, Width - horizontalInset * 2);
        int preferred = Math.Max((int)Math.Round(18 * scale), _editor.PreferredHeight);
        _editor.Height = Math.Max(1, Math.Min(preferred, Height - verticalInset * 2));
        _editor.Top = Math.Max(1, (Height - _editor.Height) / 2);
    }
}

internal sealed class ModernReadOnlyTextArea : UserControl
{
    /// <summary>
    /// Standard edit-control messages for line count, first visible line and relative line
    /// scrolling.
    /// </summary>
    private const uint EmGetLineCount = 0x00BA;
    private const uint EmGetFirstVisibleLine = 0x00CE;
    private const uint EmLineScroll = 0x00B6;

    private readonly TextBox _editor;
    private readonly EditorScrollThumb _scrollbar;
    private readonly EditorThemePalette _theme;
    private readonly UiTween _focusAnimation;
    private readonly UiPaintCache _paint = new();

    public ModernReadOnlyTextArea(EditorThemePalette theme)
    {
        _theme = theme;
        DoubleBuffered = true;
        BackColor = theme.Input;
        ForeColor = theme.Text;
        BorderColor = theme.Border;
        // ResizeRedraw repaints the rounded border whenever the size changes.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        _editor = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            ScrollBars = ScrollBars.None,
            WordWrap = true,
            BackColor = theme.Input,
            ForeColor = theme.Text,
            Font = AppTypography.Create(9.5f, UiFontWeight.Regular, GraphicsUnit.Point, UiFontRole.Body),
            TabStop = true
        };
        _focusAnimation = new UiTween(this, 0, 22);
        _editor.MouseWheel += EditorMouseWheel;
        _editor.GotFocus += delegate
        {
            // The ring is only raised when the window shows focus cues; OnChangeUICues
            // re-evaluates this later.
            _focusAnimation.SetTarget(ShowFocusCues ? 1 : 0);
            // Skipped for empty text or while the mouse holds capture, so a click-drag selection
            // is left alone.
            if (_editor.TextLength > 0 && !_editor.Capture)
            {
                _editor.BeginInvoke(delegate
                {
                    if (_editor.IsDisposed)
                    {
                        return;
                    }
                    // The second posted call runs after one more message-queue turn, so a
                    // select-all produced by the focus change has already been applied when the
                    // check runs. Only a full selection is cleared; a partial one is kept.
                    _editor.BeginInvoke(delegate
                    {
                        if (!_editor.IsDisposed && !_editor.Capture && _editor.SelectionLength == _editor.TextLength)
                        {
                            _editor.Select(0, 0);
                        }
                    });
                });
            }
        };
        _editor.LostFocus += delegate { _focusAnimation.SetTarget(0); };
        // Line positions have settled only after these events finish, so the thumb update is
        // posted, not run inline.
        _editor.KeyUp += delegate { BeginInvokeUpdateScrollState(); };
        _editor.MouseUp += delegate { BeginInvokeUpdateScrollState(); };
        _editor.TextChanged += delegate { BeginInvokeUpdateScrollState(); };
        Controls.Add(_editor);

        _scrollbar = new EditorScrollThumb
        {
            AccessibleName = "Scroll text",
            TabStop = true
        };
        _scrollbar.ApplyTheme(theme);
        // The thumb reports a target first line, which ScrollToLine clamps and applies.
        _scrollbar.ScrollRequested += ScrollToLine;
        Controls.Add(_scrollbar);
    }

    public Color BorderColor { get; set; }

    public override string Text
    {
        get => _editor?.Text ?? base.Text;
        [param: AllowNull]
        set
        {
            string ui = value ?? string.Empty;
            base.Text = ui;
            // The edit control is given CRLF line breaks. The lookbehind converts only bare LF, so
            // "a\nb\r\nc" becomes "a\r\nb\r\nc". base.Text keeps the value as given, but the
            // getter returns the converted editor text.
            string editor = ui.Contains('\n') ? Regex.Replace(ui, @"(?<!\r)\n", "\r\n") : ui;
            if (_editor != null && _editor.Text != editor)
            {
                _editor.Text = editor;
            }
        }
    }

    public new string AccessibleName
    {
        get => base.AccessibleName;
        set
        {
            base.AccessibleName = value;
            if (_editor != null)
            {
                _editor.AccessibleName = value;
            }
        }
    }

    protected override void OnPaintBackground(PaintEventArgs eventArgs)
    {
        ParentBackdrop.PaintParent(this, eventArgs.Graphics);
    }

    protected override void OnPaint(PaintEventArgs eventArgs)
    {
        Graphics graphics = eventArgs.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        float scale = DeviceDpi / 96f;
        float inset = 0.75f * scale;
        RectangleF borderRect = new(inset, inset, Math.Max(1, Width - inset * 2), Math.Max(1, Height - inset * 2));
        GraphicsPath border = _paint.RoundedPath(borderRect, 10 * scale);
        graphics.FillPath(_paint.Brush(BackColor), border);
        graphics.DrawPath(_paint.Pen(BorderColor, scale), border);
        // Unlike the text field, the ring opacity here uses the raw tween value, without
        // SmoothStep.
        float focus = ShowFocusCues ? _focusAnimation.Value : 0;
        graphics.DrawPath(_paint.Pen(FocusRingColor.WithOpacity(_theme.FocusRing, focus), 2 * scale), border);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _paint.Dispose();
        }
        base.Dispose(disposing);
    }

    protected override void OnChangeUICues(UICuesEventArgs eventArgs)
    {
        base.OnChangeUICues(eventArgs);
        _focusAnimation.SetTarget(_editor.Focused && ShowFocusCues ? 1 : 0);
    }

    protected override void OnLayout(LayoutEventArgs eventArgs)
    {
        base.OnLayout(eventArgs);
        if (_editor == null || _scrollbar == null)
        {
            return;
        }
        double scale = DeviceDpi / 96.0;
        // At 96 DPI: scrollbar 15, inset 10, scroll inset 2, vertical inset 5; the minimums of 14
        // and 8 apply below that. For a width of 300, the editor is 265 wide at x 10 and the
        // scrollbar sits at x 283.
        int scrollbarWidth = Math.Max(14, (int)Math.Round(15 * scale));
        int inset = Math.Max(8, (int)Math.Round(10 * scale));
        int scrollInset = Math.Max(1, (int)Math.Round(2 * scale));
        int verticalInset = Math.Max(1, (int)Math.Round(5 * scale));
        _editor.SetBounds(
            inset,
            inset,
            Math.Max(1, ClientSize.Width - scrollbarWidth - inset * 2),
            Math.Max(1, ClientSize.Height - inset * 2));
        _scrollbar.SetBounds(
            ClientSize.Width - scrollbarWidth - scrollInset,
            verticalInset,
            scrollbarWidth,
            Math.Max(1, ClientSize.Height - verticalInset * 2));
        // Resizing changes word wrapping and so the line counts.
        BeginInvokeUpdateScrollState();
    }

    private void EditorMouseWheel(object? sender, MouseEventArgs eventArgs)
    {
        int configured = SystemInformation.MouseWheelScrollLines;
        int lines = configured < 0 ? VisibleLineCount() : Math.Max(1, configured);
        ScrollToLine(FirstVisibleLine() - Math.Sign(eventArgs.Delta) * lines);
        if (eventArgs is HandledMouseEventArgs handled)
        {
            // Marking the event handled keeps the inner box from scrolling a second time on its
            // own.
            handled.Handled = true;
        }
    }

    private void ScrollToLine(int targetLine)
    {
        if (!_editor.IsHandleCreated)
        {
            return;
        }
        int first = FirstVisibleLine();
        int visualCount = VisualLineCount();
        int visible = VisibleLineCount();
        // With 50 wrapped lines and 10 visible, the maximum first line is 40, so a target of 45 is
        // clamped to 40. EM_LINESCROLL takes the relative delta from the current first line.
        int maximum = Math.Max(0, visualCount - visible);
        int clamped = Math.Clamp(targetLine, 0, maximum);
        int delta = clamped - first;
        if (delta != 0)
        {
            NativeMethods.SendMessage(_editor.Handle, EmLineScroll, IntPtr.Zero, new IntPtr(delta));
        }
        UpdateScrollState();
    }

    private int FirstVisibleLine()
    {
        return _editor.IsHandleCreated
            ? (int)NativeMethods.SendMessage(_editor.Handle, EmGetFirstVisibleLine, IntPtr.Zero, IntPtr.Zero).ToInt64()
            : 0;
    }

    private int VisibleLineCount()
    {
        // This is an estimate by integer division: a 200-pixel client area with a 16-pixel font
        // gives 12 lines.
        return Math.Max(1, _editor.ClientSize.Height / Math.Max(1, _editor.Font.Height));
    }

    private int VisualLineCount()
    {
        // Before the handle exists, the count falls back to logical lines, which ignores word
        // wrapping.
        return _editor.IsHandleCreated
            ? Math.Max(1, (int)NativeMethods.SendMessage(_editor.Handle, EmGetLineCount, IntPtr.Zero, IntPtr.Zero).ToInt64())
            : Math.Max(1, _editor.Lines.Length);
    }

    private void UpdateScrollState()
    {
        if (IsDisposed || _scrollbar.IsDisposed)
        {
            return;
        }
        int visual = VisualLineCount();
        int visible = VisibleLineCount();
        int maximum = Math.Max(0, visual - visible);
        int first = Math.Clamp(FirstVisibleLine(), 0, maximum);
        // The thumb is hidden when all lines fit.
        _scrollbar.Visible = maximum > 0;
        _scrollbar.UpdateRange(first, maximum, visible);
    }

    private void BeginInvokeUpdateScrollState()
    {
        // BeginInvoke needs a window handle, so updates requested before the handle exists or
        // after disposal are dropped.
        if (!IsHandleCreated || IsDisposed)
        {
            return;
        }
        BeginInvoke(UpdateScrollState);
    }
}

internal static class AppDialog
{
    public static DialogResult Show(IWin32Window? owner, EditorThemePalette theme, string title, string message, MessageBoxButtons buttons = MessageBoxButtons.OK, AppDialogKind kind = AppDialogKind.Information, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
    {
        using var dialog = new ModernMessageDialog(theme, title, message, buttons, kind, defaultButton);
        // With an owner the dialog is modal to that window; the using statement disposes the
        // dialog once it closes.
        return owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
    }

    public static DialogResult Ask(EditorThemePalette theme, string title, string message, AppDialogKind kind, IReadOnlyList<(string Text, DialogResult Result)> choices, int defaultChoice, TimeSpan? timeout = null)
    {
        // There is no owner, so the dialog is centered on screen, listed in the taskbar and kept
        // on top; activating it on Shown brings it to the foreground.
        using var dialog = new ModernMessageDialog(theme, title, message, kind, choices, defaultChoice)
        {
            StartPosition = FormStartPosition.CenterScreen,
            ShowInTaskbar = true,
            TopMost = true
        };

        dialog.Shown += delegate
        {
            dialog.Activate();
        };

        using var expiry = new System.Windows.Forms.Timer();
        if (timeout != null)
        {
            // A zero or negative timeout becomes 1 ms, and very long timeouts are capped at
            // int.MaxValue ms. The timer starts on Shown, so the countdown begins once the dialog
            // is visible.
            expiry.Interval = (int)Math.Clamp(timeout.Value.TotalMilliseconds, 1, int.MaxValue);
            expiry.Tick += delegate
            {
                expiry.Stop();
                // Setting DialogResult on a modal form closes it and makes ShowDialog return
                // Abort, which callers read as no answer.
                dialog.DialogResult = DialogResult.Abort;
            };
            dialog.Shown += delegate
            {
                expiry.Start();
            };
        }

        return dialog.ShowDialog();
    }
}

internal static class StartupDialog
{
    /// <summary>
    /// Returns true only when the dialog was shown, closed with OK, and threw nothing.
    /// </summary>
    public static bool ShowError(string title, string message)
    {
        var state = new StartupDialogState
        {
            Title = title,
            Message = message,
            Shown = false
        };

        // Windows Forms dialogs need an STA thread, so a non-STA caller hands the work to a new
        // STA thread and blocks until it ends.
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
        {
            state.ShowOnCurrentThread();
        }
        else
        {
            using var completed = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                try
                {
                    state.ShowOnCurrentThread();
                }
                finally
                {
                    // Setting the event in finally guarantees that Wait returns however the thread
                    // exits.
                    completed.Set();
                }
            })
            {
                // A background thread does not keep the process alive on its own.
                IsBackground = true,
                Name = "GaldaVio startup message"
            };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            completed.Wait();
        }

        return state.Failure == null && state.Shown;
    }

    /// <summary>
    /// Holds the inputs and results shared between the caller and the dialog thread; the caller
    /// reads Shown and Failure only after completed.Wait returns.
    /// </summary>
    private sealed class StartupDialogState
    {
        public string Title = string.Empty;
        public string Message = string.Empty;
        public bool Shown;
        public Exception? Failure;

        public void ShowOnCurrentThread()
        {
            try
            {
                var theme = EditorThemePalette.Resolve(GaldaVio.Core.EditorThemePreference.System);
                using var dialog = new ModernMessageDialog(
                    theme,
                    Title,
                    Message,
                    MessageBoxButtons.OK,
                    AppDialogKind.Error,
                    MessageBoxDefaultButton.Button1);
                dialog.StartPosition = FormStartPosition.CenterScreen;
                dialog.ShowInTaskbar = true;
                dialog.TopMost = true;
                Shown = dialog.ShowDialog() == DialogResult.OK;
            }
            catch (Exception ex)
            {
                // The exception is stored, not rethrown, so a failure on the dialog thread reaches
                // the caller as a false result.
                Failure = ex;
            }
        }
    }
}
