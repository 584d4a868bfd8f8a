/*
 * Shows the outcome of an OCR run in a dialog: the recognized text, optional lists of QR/barcode
 * results and detected links, and a row with a status line and Copy and Close buttons. The
 * constructor places every control at fixed 96-DPI coordinates, and the layout depends on whether
 * codes or links exist. It then hands the form to DpiLayout and the modern chrome, and re-sizes
 * the text box whenever the chrome's content panel resizes. Copying and opening a link both await
 * work off the UI path, then re-check IsDisposed before they touch controls. OcrResultList is the
 * owner-drawn list used for both sections, and ParentBackdrop paints the backdrop behind its glass
 * pane.
 */
namespace GaldaVio.Windows;

using System.Diagnostics;
using System.Drawing.Drawing2D;
using GaldaVio.Core;
using GaldaVio.Imaging;

internal sealed class OcrResultForm : ModernChromeForm
{
    /// <summary>
    /// Kept so CopyToClipboard publishes the same text the dialog shows.
    /// </summary>
    private readonly OcrWorkflowResult _result;
    private readonly EditorThemePalette _theme;
    private readonly Label _status;
    private readonly ModernActionButton _copy;
    private readonly CompositionBusyIndicator _busy;
    /// <summary>
    /// Stays null when the run found no links, which is why OpenSelectedLink reads it with a
    /// null-conditional.
    /// </summary>
    private OcrResultList? _links;

    /// <summary>
    /// Two layouts come from one flag. With codes or links the client is 700x650 and the text box
    /// is 210 tall; otherwise the client is 660x460 and the box is 300 tall. Each Top, Width and
    /// Left below follows the same choice.
    /// </summary>
    public OcrResultForm(OcrWorkflowResult result, AppSettings settings)
    {
        _result = result;
        EditorThemePalette theme = EditorThemePalette.Resolve(settings.EditorTheme);
        _theme = theme;
        bool hasCodes = result.RecognizedCodes.Count > 0;
        bool hasLinks = result.DetectedLinks.Count > 0;
        bool hasRecognitionDetails = hasCodes || hasLinks;
        Text = "GaldaVio Pro — OCR Result";
        StartPosition = FormStartPosition.Manual;
        ClientSize = hasRecognitionDetails ? new Size(700, 650) : new Size(660, 460);
        MinimumSize = hasRecognitionDetails ? new Size(560, 520) : new Size(520, 360);
        BackColor = theme.PanelBottom;
        ForeColor = theme.Text;
        Font = AppTypography.Create(9f, UiFontWeight.Regular, GraphicsUnit.Point, UiFontRole.Body);

        ModernTextLabel title = new() { Left = 18, Top = 16, Width = hasRecognitionDetails ? 664 : 620, Height = 28, Text = result.Mode == OcrTextMode.PreserveLineBreaks ? "OCR — preserve line breaks" : "OCR — normalized text", Font = AppTypography.CreateDisplay(12f, UiFontWeight.SemiBold, GraphicsUnit.Point), ForeColor = theme.Text, BackColor = theme.PanelBottom, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        Controls.Add(title);
        ModernTextLabel meta = new() { Left = 18, Top = 46, Width = hasRecognitionDetails ? 664 : 620, Height = 24, Text = $"{result.Provider ?? "OCR"} • {result.Language ?? "automatic language"} • {result.LineCount} lines • {result.WordCount} words • {result.RecognizedCodes.Count} codes", ForeColor = theme.MutedText, BackColor = theme.PanelBottom, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        Controls.Add(meta);

        ModernReadOnlyTextArea text = new(theme) { Left = 18, Top = 78, Width = hasRecognitionDetails ? 664 : 624, Height = hasRecognitionDetails ? 210 : 300, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, BackColor = theme.Input, BorderColor = theme.Border, Text = result.Text ?? string.Empty, ForeColor = theme.Text, AccessibleName = "Recognized OCR text" };
        Controls.Add(text);
        AddRecognitionPanels(theme, result, hasCodes, hasLinks);

        // The copy button is sized for the wider of its two possible labels, so switching its text
        // to "Copy again" later never needs a resize.
        int copyWidth = Math.Max(ModernFitTip.ButtonWidth("Copy again", 100), ModernFitTip.ButtonWidth("No text", 100));
        int closeWidth = ModernFitTip.ButtonWidth("Close", 74);
        // Both buttons grow leftward from fixed right edges, so the status label narrows by their
        // extra width. For example, copyWidth 112 and closeWidth 80 give a status width of 420 -
        // 12 - 6 = 402 and a copy Left of 500 - 18 = 482. The status text is the pending-preview
        // notice first, then the copied notice, then the workflow's own message.
        _status = new ModernTextLabel { Left = 18, Top = hasRecognitionDetails ? 578 : 390, Width = (hasRecognitionDetails ? 420 : 388) - (copyWidth - 100) - (closeWidth - 74), Height = 30, Anchor = AnchorStyles.Bottom | AnchorStyles.Left, Text = result.PreviewPending ? "Clipboard has not been replaced yet." : result.ClipboardPublished ? "Copied to clipboard." : result.Message, ForeColor = theme.MutedText, BackColor = theme.PanelBottom };
        Controls.Add(_status);
        _busy = CreateBusyIndicator(theme, hasRecognitionDetails);
        // A blank result disables the button outright, which matches the early return in
        // CopyToClipboard.
        _copy = new ModernActionButton(theme, true) { Left = (hasRecognitionDetails ? 500 : 460) - (copyWidth - 100) - (closeWidth - 74), Top = hasRecognitionDetails ? 576 : 388, Width = copyWidth, Height = 34, Text = string.IsNullOrWhiteSpace(result.Text) ? "No text" : result.ClipboardPublished ? "Copy again" : "Copy", AccessibleName = string.IsNullOrWhiteSpace(result.Text) ? "No OCR text available to copy" : result.ClipboardPublished ? "Copy OCR text to clipboard again" : "Copy OCR text to clipboard", Anchor = AnchorStyles.Bottom | AnchorStyles.Right, Enabled = !string.IsNullOrWhiteSpace(result.Text), ForeColor = theme.AccentText };
        _copy.Click += (_, _) => CopyToClipboard();
        Controls.Add(_copy);
        _copy.BringToFront();
        // At its base width Close spans 608 to 682, so its right edge lines up with the text box
        // edge at 18 + 664.
        ModernActionButton close = new(theme, false) { Left = (hasRecognitionDetails ? 608 : 568) - (closeWidth - 74), Top = hasRecognitionDetails ? 576 : 388, Width = closeWidth, Height = 34, Text = "Close", AccessibleName = "Close OCR result", Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
        close.Click += (_, _) => Close();
        Controls.Add(close);

        // Lets Escape close the dialog through the Close button.
        CancelButton = close;
        // DPI scaling runs on the finished control tree before the chrome is applied and before
        // the window is clamped, so the clamp sees the scaled size.
        DpiLayout.ApplyToBuiltForm(this);
        ApplyModernChrome(theme, "GaldaVio Pro — OCR Result");
        EnableGlassContent();
        DpiLayout.ClampToWorkingArea(this);
        (ModernContentPanel ?? throw new InvalidOperationException("OCR result chrome did not create a content panel.")).Resize += (_, _) => LayoutRecognizedTextArea(text, hasRecognitionDetails);
        // Sizes the box once before any resize event has fired.
        LayoutRecognizedTextArea(text, hasRecognitionDetails);
    }

    /// <summary>
    /// The spinner starts hidden at the status label's left edge; SetCopyBusy shows it and pushes
    /// the label aside.
    /// </summary>
    private CompositionBusyIndicator CreateBusyIndicator(EditorThemePalette theme, bool hasRecognitionDetails)
    {
        CompositionBusyIndicator indicator = new(theme, CompositionBusyVariant.Spinner)
        {
            Left = 18,
            Top = hasRecognitionDetails ? 584 : 396,
            Size = new Size(18, 18),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
            Visible = false,
            AccessibleName = "Copying OCR text"
        };
        Controls.Add(indicator);
        return indicator;
    }

    private void LayoutRecognizedTextArea(Control text, bool hasRecognitionDetails)
    {
        // Keep the recognized-text box aligned with the copy/close row as the dialog resizes.
        int contentHeight = ModernContentPanel?.ClientSize.Height ?? ClientSize.Height;
        // The text box is top-anchored while the panels below it are bottom-anchored, so this
        // recomputation is what stretches the box into the space they leave. For example, with a
        // 650-tall content panel and Px returning 362 unchanged, 650 - 362 - 78 = 210, the
        // constructor's height; without details, 460 - 82 - 78 = 300. Math.Max keeps the height at
        // least 1.
        int bottomReserve = hasRecognitionDetails ? DpiLayout.Px(this, 362) : DpiLayout.Px(this, 82);
        text.Height = Math.Max(1, contentHeight - bottomReserve - text.Top);
    }

    /// <summary>
    /// Stacks the optional sections under the text box. Codes go at 300; links go at 422 when codes
    /// exist, otherwise at 300.
    /// </summary>
    private void AddRecognitionPanels(EditorThemePalette theme, OcrWorkflowResult result, bool hasCodes, bool hasLinks)
    {
        if (hasCodes)
        {
            AddSectionLabel(theme, "QR / barcode results", 300);
            OcrResultList list = CreateResultList(theme, 324, 664, 86, "Recognized QR and barcode results");
            foreach (RecognizedCode code in result.RecognizedCodes)
            {
                // Code rows carry no tag, so this list's SelectedTag is always null, and only the
                // link list can feed OpenSelectedLink.
                list.AddItem(code.Format + ": " + code.Text, null);
            }

            Controls.Add(list);
        }

        if (!hasLinks)
        {
            return;
        }

        int linksTop = hasCodes ? 422 : 300;
        AddSectionLabel(theme, "Detected links — opening always requires confirmation", linksTop);
        int openWidth = ModernFitTip.ButtonWidth("Open link", 100);
        // The list narrows as the open button widens. The list ends at 672 - openWidth and the
        // button starts at 682 - openWidth, which keeps a 10-pixel gap at any label width.
        _links = CreateResultList(theme, linksTop + 24, 554 - (openWidth - 100), 74, "Detected links");
        foreach (DetectedLink link in result.DetectedLinks)
        {
            // The DetectedLink itself is the tag that OpenSelectedLink pattern-matches on.
            _links.AddItem(link.Url, link);
        }

        Controls.Add(_links);
        ModernActionButton open = new(theme, false) { Left = 682 - openWidth, Top = linksTop + 24, Width = openWidth, Height = 34, Text = "Open link", AccessibleName = "Open selected detected link with confirmation", Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
        open.Click += (_, _) => OpenSelectedLink();
        Controls.Add(open);
    }

    private void AddSectionLabel(EditorThemePalette theme, string text, int top)
    {
        Controls.Add(new ModernTextLabel { Left = 18, Top = top, Width = 664, Height = 22, Text = text, Font = AppTypography.Create(9f, UiFontWeight.SemiBold, GraphicsUnit.Point, UiFontRole.Body), ForeColor = theme.Text, BackColor = theme.PanelBottom, Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right });
    }

    /// <summary>
    /// Lists are bottom-anchored like their section labels, so they move with the button row while
    /// the text box absorbs vertical resizing.
    /// </summary>
    private static OcrResultList CreateResultList(EditorThemePalette theme, int top, int width, int height, string accessibleName)
        => new(theme) { Left = 18, Top = top, Width = width, Height = height, Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, AccessibleName = accessibleName };

    protected override void OnHandleCreated(EventArgs eventArgs)
    {
        base.OnHandleCreated(eventArgs);
        // Once the native handle exists, the form is claimed for popup motion and its open
        // transition is prepared; PopIn in OnShown then plays it on first display.
        PopupMotion.Claim(this);
        MotionTransitions.PrepareOpen(this);
    }

    protected override void OnShown(EventArgs eventArgs)
    {
        base.OnShown(eventArgs);
        PopupMotion.PopIn(this);
    }

    protected override void OnLoad(EventArgs eventArgs)
    {
        base.OnLoad(eventArgs);
        // OnLoad runs before the first display and StartPosition is Manual, so this Location is
        // where the window first appears. It replaces the placement made by ClampToWorkingArea in
        // the constructor.
        PositionOnActiveMonitor();
    }

    // Open centered on whichever monitor the cursor is on, so it never appears off-screen or on the wrong monitor.
    private void PositionOnActiveMonitor()
    {
        Rectangle wa = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Example: a work area starting at 0 and 1920 wide with a 700-wide form gives x = 610,
        // inside the range 0 to 1220. When the form is wider than the area, the centering offset
        // and the upper bound both collapse to wa.Left, so the form is pinned to the left edge.
        int x = Math.Clamp(wa.Left + Math.Max(0, (wa.Width - Width) / 2), wa.Left, Math.Max(wa.Left, wa.Right - Width));
        int y = Math.Clamp(wa.Top + Math.Max(0, (wa.Height - Height) / 2), wa.Top, Math.Max(wa.Top, wa.Bottom - Height));
        Location = new Point(x, y);
    }

    /// <summary>
    /// async void because it runs as the button's click handler. The button stays disabled across
    /// the await, so further clicks cannot start overlapping publishes.
    /// </summary>
    private async void CopyToClipboard()
    {
        if (string.IsNullOrWhiteSpace(_result.Text))
        {
            return;
        }

        _copy.Enabled = false;
        SetCopyBusy(true);
        try
        {
            ClipboardPublishResult published = await TextClipboardPublisher.PublishAsync(_result.Text);
            // The dialog can be closed during the await, and updating its controls afterwards
            // would hit disposed objects.
            if (IsDisposed)
            {
                return;
            }

            _status.Text = published.Message;
            if (published.Published)
            {
                _copy.Text = "Copy again";
                _copy.AccessibleName = "Copy OCR text to clipboard again";
                _copy.PlaySuccess();
            }
        }
        catch (Exception exception)
        {
            UiWorkJournal.Report("ocr-clipboard", exception);
            if (!IsDisposed)
            {
                _status.Text = exception.Message;
            }
        }
        finally
        {
            // Re-enabling sits in finally, so the button is usable again after a failed publish as
            // well as after a successful one.
            if (!IsDisposed)
            {
                SetCopyBusy(false);
                _copy.Enabled = true;
            }
        }
    }

    private void SetCopyBusy(bool busy)
    {
        // The early return stops repeated calls from shifting the label twice.
        if (_busy.Visible == busy)
        {
            return;
        }

        // The label's right edge stays put while its left edge moves past the spinner. The spinner
        // at 18 with width 18 ends at 36, so the label starts at 42 and its width shrinks by 24.
        int left = busy ? _busy.Right + 6 : 18;
        _status.SetBounds(left, _status.Top, _status.Right - left, _status.Height);
        _busy.Visible = busy;
    }

    private async void OpenSelectedLink()
    {
        // Does nothing when no link is selected or when the selected text does not parse as an
        // absolute URI.
        if (_links?.SelectedTag is not DetectedLink link || !Uri.TryCreate(link.Url, UriKind.Absolute, out Uri? uri))
        {
            return;
        }

        // The user confirms the normalized AbsoluteUri before anything is launched.
        DialogResult confirmation = ModernDialog.Info(this, "Open detected link?", uri.AbsoluteUri, "Open Link", "Cancel");
        if (confirmation == DialogResult.OK)
        {
            try
            {
                // Shell-execute hands the URI to its registered handler on a thread-pool thread.
                // Any returned Process is disposed straight away, and exceptions come back through
                // the await into the catch below.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    ProcessStartInfo startInfo = new(uri.AbsoluteUri) { UseShellExecute = true };
                    using Process? process = Process.Start(startInfo);
                });
            }
            catch (Exception exception)
            {
                UiWorkJournal.Report("ocr-open-link", exception);
                if (!IsDisposed)
                {
                    _status.Text = exception.Message;
                }
            }
        }
    }
}

/// <summary>
/// An owner-drawn, single-selection list of text rows, each of which can carry a tag object, with
/// mouse, wheel and keyboard navigation.
/// </summary>
internal sealed class OcrResultList : Control
{
    private readonly EditorThemePalette _theme;
    private readonly UiPaintCache _paint = new();
    private readonly List<(string Text, object? Tag)> _items = [];
    /// <summary>
    /// Index of the first visible row.
    /// </summary>
    private int _top;
    /// <summary>
    /// Stays -1 only while the list is empty, because AddItem selects the first item.
    /// </summary>
    private int _selected = -1;
    public OcrResultList(EditorThemePalette theme)
    {
        _theme = theme;
        BackColor = theme.Input;
        ForeColor = theme.Text;
        TabStop = true;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);
        Font = AppTypography.Create(9.5f, UiFontWeight.Regular, GraphicsUnit.Point, UiFontRole.Body);
        // The glass pane uses the same 0.75-DIP inset and 10-DIP corner radius that OnPaint draws,
        // so the glass and the fallback outline match.
        AeroGlass.RegisterPane(this, () =>
        {
            float scale = DeviceDpi / 96f;
            float gap = 0.75f * scale;
            return new GlassPaneSpec(
                new RectangleF(gap, gap, Math.Max(1, Width - gap * 2), Math.Max(1, Height - gap * 2)),
                10f * scale, GlassPaneKind.Pane, AeroGlass.PanelFrost(BackColor));
        });
    }

    /// <summary>
    /// Returns null when nothing is selected or the index is out of range.
    /// </summary>
    public object? SelectedTag => _selected >= 0 && _selected < _items.Count ? _items[_selected].Tag : null;
    public void AddItem(string text, object? tag)
    {
        _items.Add((text, tag));
        if (_selected < 0)
        {
            _selected = 0;
        }

        Invalidate();
    }

    /// <summary>
    /// At 96 DPI rows are 24 pixels tall and padding is 6. So the 86-pixel codes list shows (86 -
    /// 12) / 24 = 3 full rows and the 74-pixel links list shows 2. VisibleRows never drops below 1,
    /// so paging still moves.
    /// </summary>
    private int RowHeight => Math.Max(20, (int)Math.Round(24 * DeviceDpi / 96d));
    private int Pad => (int)Math.Round(6 * DeviceDpi / 96d);
    private int VisibleRows => Math.Max(1, (Height - Pad * 2) / RowHeight);

    /// <summary>
    /// Claims the navigation keys so they reach OnKeyDown instead of moving focus to another
    /// control.
    /// </summary>
    protected override bool IsInputKey(Keys keyData)
        => keyData is Keys.Up or Keys.Down or Keys.Home or Keys.End or Keys.PageUp or Keys.PageDown || base.IsInputKey(keyData);

    protected override void OnPaintBackground(PaintEventArgs eventArgs)
    {
        ParentBackdrop.Paint(this, eventArgs.Graphics);
    }

    protected override void OnPaint(PaintEventArgs eventArgs)
    {
        Graphics graphics = eventArgs.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        float scale = DeviceDpi / 96f;
        float gapInset = 0.75f * scale;
        RectangleF bounds = new(gapInset, gapInset, Math.Max(1, Width - gapInset * 2), Math.Max(1, Height - gapInset * 2));
        GraphicsPath panel = _paint.RoundedPath(bounds, 10f * scale);
        // When the glass pane renders, it supplies the fill and border, so they are drawn here
        // only as a fallback.
        if (!AeroGlass.IsRendered(this))
        {
            graphics.FillPath(_paint.Brush(BackColor), panel);
            graphics.DrawPath(_paint.Pen(_theme.Border, scale), panel);
        }

        if (Focused && ShowFocusCues)
        {
            graphics.DrawPath(_paint.Pen(_theme.FocusRing, 2f * scale), panel);
        }

        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        // Rows are clipped to the rounded panel so highlights and text cannot spill past its
        // corners.
        SmoothGraphics.ClipRounded(graphics, bounds, 10f * scale, PaintRows);
    }

    private void PaintRows(Graphics g)
    {
        float scale = DeviceDpi / 96f;
        int pad = Pad;
        int rowHeight = RowHeight;
        using StringFormat format = new(StringFormatFlags.NoWrap) { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
        // Draws from _top until a row would start below the control; a partly visible last row is
        // drawn and clipped.
        for (int index = _top; index < _items.Count && (index - _top) * rowHeight + pad < Height; index++)
        {
            RectangleF row = new(pad, pad + (index - _top) * rowHeight, Width - pad * 2, rowHeight);
            if (index == _selected)
            {
                using GraphicsPath selected = GaldaVioSurfacePanel.CreateRoundedPath(new RectangleF(row.X, row.Y, row.Width, row.Height - 2f), 7f * scale);
                g.FillPath(_paint.Brush(_theme.AccentSubtle), selected);
            }

            RectangleF textBounds = new(row.X + pad, row.Y, row.Width - pad * 2, row.Height - 2f);
            g.DrawString(_items[index].Text, Font, _paint.Brush(_theme.Text), textBounds, format);
        }
    }

    protected override void OnMouseDown(MouseEventArgs eventArgs)
    {
        base.OnMouseDown(eventArgs);
        Focus();
        int index = _top + (eventArgs.Y - Pad) / RowHeight;
        // The Y >= Pad test is needed because integer division truncates toward zero. With Pad 6
        // and RowHeight 24, a click at Y 2 gives (2 - 6) / 24 = 0 and would otherwise select the
        // top row from the padding.
        if (eventArgs.Y >= Pad && index >= 0 && index < _items.Count)
        {
            SelectRow(index);
        }
    }

    protected override void OnMouseWheel(MouseEventArgs eventArgs)
    {
        base.OnMouseWheel(eventArgs);
        // Moves one row per wheel event regardless of delta size, clamped so the last page stays
        // full. For example, 5 items with 3 visible rows allow _top from 0 to 2.
        _top = Math.Clamp(_top - Math.Sign(eventArgs.Delta), 0, Math.Max(0, _items.Count - VisibleRows));
        Invalidate();
    }

    protected override void OnKeyDown(KeyEventArgs eventArgs)
    {
        base.OnKeyDown(eventArgs);
        // int.MinValue marks keys the list ignores; other targets are clamped. So PageDown from
        // row 0 in a 3-row view with 5 items lands on row 3, and Up at row 0 stays at 0.
        int target = eventArgs.KeyCode switch
        {
            Keys.Up => _selected - 1,
            Keys.Down => _selected + 1,
            Keys.Home => 0,
            Keys.End => _items.Count - 1,
            Keys.PageUp => _selected - VisibleRows,
            Keys.PageDown => _selected + VisibleRows,
            _ => int.MinValue
        };
        if (target != int.MinValue && _items.Count > 0)
        {
            SelectRow(Math.Clamp(target, 0, _items.Count - 1));
            eventArgs.Handled = true;
        }
    }

    /// <summary>
    /// Scrolls only as far as needed to bring the row into view. With _top 0 and 3 visible rows,
    /// selecting index 4 sets _top to 2.
    /// </summary>
    private void SelectRow(int index)
    {
        _selected = index;
        if (index < _top)
        {
            _top = index;
        }
        else if (index >= _top + VisibleRows)
        {
            _top = index - VisibleRows + 1;
        }

        Invalidate();
    }
    /// <summary>
    /// Repainting on focus changes shows or hides the focus ring.
    /// </summary>
    protected override void OnGotFocus(EventArgs eventArgs) { base.OnGotFocus(eventArgs); Invalidate(); }
    protected override void OnLostFocus(EventArgs eventArgs) { base.OnLostFocus(eventArgs); Invalidate(); }
    protected override void Dispose(bool disposing) { if (disposing) _paint.Dispose(); base.Dispose(disposing); }
}

/// <summary>Paints a glass pane's backdrop as its parent renders it.</summary>
internal static class ParentBackdrop
{
    /// <summary>
    /// Tries the glass layer painters first and returns true when one of them painted. Otherwise it
    /// paints the parent's background and returns false.
    /// </summary>
    public static bool Paint(Control control, Graphics graphics)
    {
        ArgumentNullException.ThrowIfNull(control);
        ArgumentNullException.ThrowIfNull(graphics);
        if (AeroGlass.PaintLayerBehind(control, graphics) || AeroGlass.PaintBehind(control, graphics))
        {
            return true;
        }

        PaintParent(control, graphics);
        return false;
    }

    public static void PaintParent(Control control, Graphics graphics)
    {
        ArgumentNullException.ThrowIfNull(control);
        ArgumentNullException.ThrowIfNull(graphics);
        if (control.Parent is null)
        {
            // With no parent to borrow from, the control's own color fills the area.
            graphics.Clear(control.BackColor);
            return;
        }

        // Clearing with the parent's color first covers any area the parent's background paint
        // leaves untouched. DrawParentBackground then has the parent paint its background into
        // this control's rectangle.
        graphics.Clear(control.Parent.BackColor);
        ButtonRenderer.DrawParentBackground(graphics, control.ClientRectangle, control);
    }
}
