/*
 * Gives the annotation editor a borderless but resizable window, with its own caption dragging,
 * header button layout, a presentation mode and a layout that is suspended during pushes and live
 * resizes. WndProc sends each message first through TryHandleEditorFrame and the DPI batch, then
 * through the base class, and then turns client-area hit tests near the edges or on free header
 * space into resize or caption codes. Header placement runs right to left and ends in
 * UpdateFileNameControlWidth, which is bounded by the undo button's new position. Several flags
 * carry state between calls: push and live-resize suspension, a pending file-name drag,
 * grouped-click suppression and presentation mode.
 */
using System.Drawing.Imaging;
using GaldaVio.Windows;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using GaldaVio.Core;
using GaldaVio.Imaging;
using WinFormsTimer = System.Windows.Forms.Timer;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm : Form
{
    private void ResumeInspectorPushLayout()
    {
        // The guard makes a second call do nothing, so the resumes stay paired with one earlier
        // suspend.
        if (!_inspectorPushLayoutSuspended)
            return;

        // The flag is cleared before resuming, so PlaceCenterWorkspaceForPush returns at once if
        // the resulting layout pass reaches it.
        _inspectorPushLayoutSuspended = false;
        // The root resumes first so its pass sizes the center workspace before the workspace lays
        // out its own children.
        _modernRoot.ResumeLayout(performLayout: true);
        _centerWorkspace.ResumeLayout(performLayout: true);
    }

    /// <summary>
    /// During a push the measured workspace is outside the effective table layout. Give it the
    /// exact booked width and an immediate child layout pass, so every transition style fills
    /// the revealed band without waiting for a deferred WinForms layout iteration. The
    /// together-resize path calls this only after recording its directional source geometry.
    /// </summary>
    private void PlaceCenterWorkspaceForPush()
    {
        if (!_inspectorPushLayoutSuspended)
            return;

        // Width is the root client width less the root padding and the workspace margins. For
        // example, 1200 − (8 + 8) − (0 + 12) gives 1172 at x = 8. When the window is narrower than
        // the insets, the width is clamped to 0.
        var rootMargin = _modernRoot.Padding;
        var currentWorkspaceMargin = _centerWorkspace.Margin;
        int width = Math.Max(0,
            _modernRoot.ClientSize.Width - rootMargin.Horizontal - currentWorkspaceMargin.Horizontal);

        // Only X and Width are specified, so the zero Y and height arguments are ignored and the
        // vertical placement from the table is kept.
        _centerWorkspace.SetBounds(
            rootMargin.Left + currentWorkspaceMargin.Left,
            0,
            width,
            0,
            BoundsSpecified.X | BoundsSpecified.Width);

        var padding = _centerWorkspace.Padding;
        // ClientSize is read after SetBounds, so children are sized against the new booked width
        // and not the old one.
        int childWidth = Math.Max(0, _centerWorkspace.ClientSize.Width - padding.Horizontal);
        foreach (Control child in _centerWorkspace.Controls)
        {
            // Hidden children are left untouched so they keep their own bounds until they are
            // shown.
            if (!child.Visible)
                continue;
            var margin = child.Margin;
            child.SetBounds(
                padding.Left + margin.Left,
                0,
                Math.Max(0, childWidth - margin.Horizontal),
                0,
                BoundsSpecified.X | BoundsSpecified.Width);
        }
    }

    /// <summary>
    /// Settles any finished push, then decides splitter and inspector visibility, repositions the
    /// floating panels against the final center bounds and restyles the toggle button. Both guarded
    /// fields must exist, because this can run before the chrome is built.
    /// </summary>
    private void ApplyResponsiveInspectorLayout()
    {
        if (_modernRoot == null || _inspectorSurface == null)
            return;

        // The seat-awareness probes above may settle the push synchronously. In that case
        // this row has already restored its division; overwriting it with a collapsed
        // Fixed+Percent pair would contradict the settled desired width.
        if (_inspectorInMotion && !_inspectorSlideChanging)
            SettleInspectorPush();

        bool inspectorVisible = InspectorShownNow();
        // The splitter is offered only while the inspector is shown and is neither animating nor
        // being live-resized, so a drag cannot fight the animation or the manual resize layout.
        _standardInspectorSplitter.Visible = inspectorVisible && !_inspectorInMotion && !_liveWindowResize;
        if (!_standardInspectorSplitter.Visible)
        {
            // A hidden splitter gives up any drag state and mouse capture, so a later mouse move
            // is not read as a continued drag.
            _inspectorSplitterDragging = false;
            _standardInspectorSplitter.Capture = false;
        }

        _centerWorkspace.Padding = Padding.Empty;
        // Move floating panels only after the final center bounds are assigned. In live-resize
        // mode the root layout is deliberately suspended until mouse-up; animation ticks still
        // need an immediate center layout, but overlay panels must lag for their full animation.
        LayoutFloatingEditorPanels();
        // Always layout the inspector content while keeping the strip as an extensible hit target.
        _inspectorSurface.Visible = inspectorVisible;
        RefreshInspectorToggleButtonState();
    }

    /// <summary>
    /// WinForms counts SuspendLayout calls and needs a matching ResumeLayout for each, so the flag
    /// keeps the nesting at one however often live resize begins.
    /// </summary>
    private void SuspendModernRootLayoutForLiveResize()
    {
        if (_liveResizeRootLayoutSuspended || _modernRoot == null)
            return;

        _modernRoot.SuspendLayout();
        _liveResizeRootLayoutSuspended = true;
    }

    private void ResumeModernRootLayoutAfterLiveResize()
    {
        if (!_liveResizeRootLayoutSuspended || _modernRoot == null)
            return;

        // The flag is cleared before ResumeLayout, so LayoutModernRootForLiveResize returns early
        // during the layout pass that ResumeLayout triggers.
        _liveResizeRootLayoutSuspended = false;
        _modernRoot.ResumeLayout(performLayout: true);
    }

    /// <summary>
    /// While the root table is suspended, this places the header and the center by hand. For
    /// example, with a 1280×800 client, 8 px padding, a 56 px header at 100% scale and a 4 px top
    /// margin on the center, the header is 1264 wide, the center starts at y = 68 and is 724 high.
    /// </summary>
    private void LayoutModernRootForLiveResize()
    {
        if (!_liveResizeRootLayoutSuspended || _modernRoot == null)
            return;

        _modernRoot.SetBounds(0, 0, ClientSize.Width, ClientSize.Height);
        LayoutFloatingEditorPanels();
        // In presentation mode the header is hidden, so the center takes the root's whole client
        // rectangle.
        if (_presentationMode)
        {
            _centerWorkspace.Bounds = _modernRoot.ClientRectangle;
            return;
        }

        var padding = _modernRoot.Padding;
        int headerHeight = ScaleEditorMetric(56);
        int contentWidth = Math.Max(0, ClientSize.Width - padding.Horizontal);
        _headerPanel.SetBounds(padding.Left, padding.Top, contentWidth, headerHeight);

        int centerTop = padding.Top + headerHeight + _centerWorkspace.Margin.Top;
        // Only the right margin is subtracted, because the center starts at padding.Left without a
        // left margin.
        int centerWidth = Math.Max(
            0,
            contentWidth - _centerWorkspace.Margin.Right);
        _centerWorkspace.SetBounds(
            padding.Left,
            centerTop,
            centerWidth,
            Math.Max(0, ClientSize.Height - centerTop - padding.Bottom));
    }

    private void RefreshInspectorToggleButtonState()
    {
        if (_toggleInspectorButton == null)
            return;

        // The accessible name describes what a click will do, and the colors show the current
        // state.
        bool shown = InspectorShownNow();
        _toggleInspectorButton.AccessibleName = shown ? "Hide inspector" : "Show inspector";
        _toggleInspectorButton.BackColor = shown ? _editorTheme.ButtonActive : _editorTheme.SurfaceApp;
        _toggleInspectorButton.ForeColor = shown ? _editorTheme.Text : _editorTheme.MutedText;
        _toggleInspectorButton.FlatAppearance.BorderSize = 0;
        _toggleInspectorButton.BorderThickness = 0f;
        _toggleInspectorButton.FlatAppearance.MouseOverBackColor = _editorTheme.ButtonHover;
        _toggleInspectorButton.FlatAppearance.MouseDownBackColor = _editorTheme.ButtonActive;
        _toggleInspectorButton.Invalidate();
    }

    /// <summary>
    /// The same method enters and leaves presentation mode. It hides the chrome controls and sets
    /// the header and workspace rows to zero height, or restores their scaled heights of 56, 40 and
    /// 28.
    /// </summary>
    private void TogglePresentationMode()
    {
        _presentationMode = !_presentationMode;
        _leftRail.Visible = !_presentationMode;
        _headerPanel.Visible = !_presentationMode;
        _mostUsedPanel.Visible = !_presentationMode;
        _newCaptureButton.Visible = !_presentationMode;
        _modernRoot.RowStyles[0].Height = _presentationMode ? 0 : ScaleEditorMetric(56);
        _centerWorkspace.RowStyles[2].Height = _presentationMode ? 0 : ScaleEditorMetric(28);
        _workspaceFooter.Visible = !_presentationMode;
        _centerWorkspace.RowStyles[0].Height = _presentationMode ? 0 : ScaleEditorMetric(40);
        // Moving focus to the canvas sends keys such as Escape and F11 to the editor surface once
        // the chrome is gone.
        if (_presentationMode)
            _canvas.Focus();

        ApplyResponsiveInspectorLayout();
        _canvas.Invalidate();
    }

    private bool ExitPresentationMode()
    {
        // The bool result lets ProcessCmdKey consume Escape only when it actually left
        // presentation mode.
        if (!_presentationMode)
            return false;

        TogglePresentationMode();
        _canvas.Focus();
        return true;
    }

    /// <summary>
    /// Places the header actions from right to left, each step leaving a gap: 12 px between window
    /// buttons and actions, 8 px between actions, 16 px after the beautify button and 4 px around
    /// undo and redo. Narrow windows hide the copy and beautify buttons, so overflow follows the
    /// export button directly.
    /// </summary>
    private void LayoutHeaderControls()
    {
        if (_headerPanel == null || _copyCompositeButton == null)
            return;

        _headerPanel.SuspendLayout();
        try
        {
        // In compact mode, when the client is narrower than the scaled threshold, the copy and
        // beautify buttons are hidden.
        bool compact = ClientSize.Width < ScaleEditorMetric(EditorCompactHeaderThreshold);

        // The close box is the topmost action, so its right edge is the
        // title bar's right edge; every other action steps leftward from it.
        int actionRight = _headerPanel.ClientSize.Width - ScaleEditorMetric(10);
        _closeWindowButton.Left = actionRight - _closeWindowButton.Width;
        actionRight = _closeWindowButton.Left;
        _maximizeWindowButton.Left = actionRight - _maximizeWindowButton.Width;
        actionRight = _maximizeWindowButton.Left;
        _minimizeWindowButton.Left = actionRight - _minimizeWindowButton.Width;
        actionRight = _minimizeWindowButton.Left - ScaleEditorMetric(12);
        _toggleInspectorButton.Left = actionRight - _toggleInspectorButton.Width;
        _toggleInspectorButton.Top = ScaleEditorMetric(15);
        actionRight = _toggleInspectorButton.Left - ScaleEditorMetric(8);
        _exportCompositeButton.Left = actionRight - _exportCompositeButton.Width;
        _exportCompositeButton.Top = ScaleEditorMetric(15);
        actionRight = _exportCompositeButton.Left - ScaleEditorMetric(8);
        _copyCompositeButton.Visible = !compact;
        _beautifyHeaderButton.Visible = !compact;
        if (!compact)
        {
            _copyCompositeButton.Left = actionRight - _copyCompositeButton.Width;
            _copyCompositeButton.Top = ScaleEditorMetric(15);
            actionRight = _copyCompositeButton.Left - ScaleEditorMetric(8);
            _beautifyHeaderButton.Left = actionRight - _beautifyHeaderButton.Width;
            _beautifyHeaderButton.Top = ScaleEditorMetric(15);
            actionRight = _beautifyHeaderButton.Left - ScaleEditorMetric(16);
        }
        _headerOverflowButton.Left = actionRight - _headerOverflowButton.Width;
        _headerOverflowButton.Top = ScaleEditorMetric(15);
        actionRight = _headerOverflowButton.Left - ScaleEditorMetric(4);
        _redoHeaderButton.Left = actionRight - _redoHeaderButton.Width;
        _redoHeaderButton.Top = ScaleEditorMetric(15);
        actionRight = _redoHeaderButton.Left - ScaleEditorMetric(4);
        _undoHeaderButton.Left = actionRight - _undoHeaderButton.Width;
        _undoHeaderButton.Top = ScaleEditorMetric(15);
        // The badge width must be final before UpdateFileNameControlWidth reads it to reserve
        // space.
        FitBadgeWidth(_documentStateBadge, 64);
        // The window buttons sit at a top of 12, above the 15 used by the other actions.
        _minimizeWindowButton.Top = _maximizeWindowButton.Top = _closeWindowButton.Top =
            ScaleEditorMetric(12);

        // This runs last because it uses the undo button's Left, set just above, as the right
        // limit for the file name.
        UpdateFileNameControlWidth();
        }
        finally
        {
            // The layout is resumed without a pass, since every position here was set directly.
            _headerPanel.ResumeLayout(false);
        }
    }

    /// <summary>
    /// Measures the text on a throwaway 1×1 bitmap, wrapping at the given width, then adds 4 and
    /// applies the floor. For example, a measured height of 33.2 gives ceil 34 + 4 = 38, and a
    /// minimum of 40 returns 40.
    /// </summary>
    private static int FitWrappedHeight(string text, Font font, int width, int minimum)
    {
        using var measureBitmap = new Bitmap(1, 1);
        using var graphics = Graphics.FromImage(measureBitmap);
        using var format = new StringFormat { Trimming = StringTrimming.None };
        SizeF size = graphics.MeasureString(text, font, width, format);
        return Math.Max(minimum, (int)Math.Ceiling(size.Height) + 4);
    }

    private static void FitBadgeWidth(RoundedTextBadge badge, int minimum)
    {
        // The scale comes from the badge's own DPI. At 144 DPI the scale is 1.5, so a minimum of
        // 64 becomes 96, and a label width of 70 becomes 105, which wins.
        float badgeScale = badge.DeviceDpi / 96f;
        int width = Math.Max((int)Math.Round(minimum * badgeScale),
            // A badge never truncates its declared state.
            (int)Math.Ceiling(ModernFitTip.LabelWidth(badge.Text, badge.Font, 0, 20) * badgeScale));
        // Width is assigned only when it changes, so a repeated header layout does not trigger a
        // needless resize.
        if (badge.Width != width)
            badge.Width = width;
    }

    /// <summary>
    /// Sizes the file-name label and editor together to fit the text, capped by the space left
    /// before the undo button. For example, undo.Left 600, label.Left 80 and a visible 70 px badge
    /// (+10) give a maximum of 600 − 80 − 80 − 16 = 424. Text 200 wide becomes 208, and the badge
    /// moves to 80 + 208 + 6 = 294.
    /// </summary>
    private void UpdateFileNameControlWidth()
    {
        if (_fileNameLabel == null || _fileNameEditor == null || _documentStateBadge == null ||
            _undoHeaderButton == null)
            return;

        int badgeSpace = _documentStateBadge.Visible ? _documentStateBadge.Width + ScaleEditorMetric(10) : 0;
        // The floor of 1 keeps the Math.Clamp bounds ordered, since Clamp throws when its minimum
        // exceeds its maximum.
        int maxFileWidth = Math.Max(
            1,
            _undoHeaderButton.Left - _fileNameLabel.Left - badgeSpace - ScaleEditorMetric(16));
        // While renaming, the editor's live text is measured, so the width follows typing.
        string text = _fileNameEditor.Visible ? _fileNameEditor.Text : _fileNameLabel.Text;
        Font font = _fileNameEditor.Visible ? _fileNameEditor.Font : _fileNameLabel.Font;
        using Graphics graphics = _fileNameLabel.CreateGraphics();
        // Empty text is measured as a single space, so the controls keep a small positive width.
        var textSize = AppTypography.MeasureSingleLine(graphics,
            string.IsNullOrEmpty(text) ? " " : text, font);
        int fileWidth = Math.Clamp(textSize.Width + ScaleEditorMetric(8), 1, maxFileWidth);
        _fileNameLabel.Width = fileWidth;
        _fileNameEditor.Width = fileWidth;
        _documentStateBadge.Left = _fileNameLabel.Left + fileWidth + ScaleEditorMetric(6);
    }

    private void PositionNewCaptureButton() => _workspaceFooter?.PerformLayout();

    private void ApplyInitialEditorSize()
    {
        // The editor opens on the screen under the cursor.
        Rectangle workingArea = Screen.FromPoint(Cursor.Position).WorkingArea;
        // The maximum size is 92% of the working area, never less than the scaled 1024×640 and
        // never more than the working area itself.
        int maximumWidth = Math.Min(workingArea.Width, Math.Max(ScaleEditorMetric(1024), (int)Math.Round(workingArea.Width * 0.92)));
        int maximumHeight = Math.Min(workingArea.Height, Math.Max(ScaleEditorMetric(640), (int)Math.Round(workingArea.Height * 0.92)));
        // The image size plus chrome is clamped between min(1160, maximum) and the maximum. Taking
        // the min of the lower bound keeps Clamp's bounds ordered on small screens. For example, a
        // 600-high image on a 1040-high area gives 600 + 220 = 820, which falls inside [720, 957].
        int desiredWidth = Math.Clamp(_document.Original.Width + ScaleEditorMetric(EditorToolRailWidth + _standardInspectorWidth + 120), Math.Min(ScaleEditorMetric(1160), maximumWidth), maximumWidth);
        int desiredHeight = Math.Clamp(_document.Original.Height + ScaleEditorMetric(220), Math.Min(ScaleEditorMetric(720), maximumHeight), maximumHeight);
        ClientSize = new Size(desiredWidth, desiredHeight);
        // The window is centered using the outer Width and Height, which are already updated by
        // the ClientSize assignment.
        Location = new(workingArea.Left + (workingArea.Width - Width) / 2, workingArea.Top + (workingArea.Height - Height) / 2);
    }

    private void ToggleEditorMaximize()
    {
        WindowState = WindowState == FormWindowState.Maximized
            ? FormWindowState.Normal
            : FormWindowState.Maximized;
        // The corner preference and the maximize glyph are refreshed after the state change, since
        // both depend on it.
        UpdateRoundedEditorRegion();
        UpdateMaximizeButtonGlyph();
    }

    private void BeginEditorWindowDrag(object? sender, MouseEventArgs eventArgs)
    {
        if (eventArgs.Button != MouseButtons.Left)
            return;

        // Capture is released first so the system move loop that WM_NCLBUTTONDOWN with HT_CAPTION
        // starts receives the mouse, just as for a real title-bar grab.
        NativeMethods.ReleaseCapture();
        NativeMethods.SendMessage(Handle, NativeMethods.WM_NCLBUTTONDOWN,
            new IntPtr(NativeMethods.HT_CAPTION), IntPtr.Zero);
    }

    /// <summary>
    /// A single click on a file-name label should edit it, as a result thumbnail
    /// does, but a hair-trigger click must not eat any mouse-down as a 1 px drag
    /// and the ShareX-style rename trigger must survive: arm a native caption
    /// drag from the ANCHORED screen point once movement exceeds the system
    /// drag size; mouse-up before that hands the gesture back to the labels,
    /// which begin the rename.
    /// </summary>
    private void BeginFileNameHeaderDrag(object? sender, MouseEventArgs eventArgs)
    {
        if (eventArgs.Button != MouseButtons.Left || _fileNameEditor.Visible)
            return;

        // The anchor is stored in screen coordinates, so the threshold test does not depend on
        // which control reports the move.
        _headerDragStartScreen = Cursor.Position;
        _fileNameHeaderDragPending = true;
        // Keep receiving moves beyond the small label.
        _fileNameLabel.Capture = true;
    }

    /// <summary>
    /// The native drag must start from the ANCHORED position, not from wherever
    /// the mouse has already travelled: entering the caption after the threshold
    /// made the native loop restore the window to that off-caption point, which
    /// every WndProc correction then moved back by the travelled delta.
    /// </summary>
    private void ContinueFileNameHeaderDrag(object? sender, MouseEventArgs eventArgs)
    {
        if (!_fileNameHeaderDragPending || eventArgs.Button != MouseButtons.Left)
            return;

        var dragSize = SystemInformation.DragSize;
        // The threshold rectangle is centered on the anchor. With a 4×4 drag size and an anchor at
        // (500, 300), x stays inside from 498 to 501 because Contains excludes the right edge, so
        // x = 502 starts the drag.
        var dragThreshold = new Rectangle(
            _headerDragStartScreen.X - dragSize.Width / 2,
            _headerDragStartScreen.Y - dragSize.Height / 2,
            dragSize.Width,
            dragSize.Height);
        if (dragThreshold.Contains(Cursor.Position))
            return;

        // Pending is cleared before the native drag begins, so the mouse-up that ends the move is
        // not taken as a rename click.
        _fileNameHeaderDragPending = false;
        // The synthetic event only needs to pass the left-button check, because
        // BeginEditorWindowDrag uses no coordinates.
        BeginEditorWindowDrag(sender,
            new MouseEventArgs(MouseButtons.Left, 1, eventArgs.X, eventArgs.Y, 0));
    }

    private void EndFileNameHeaderDrag(object? sender, MouseEventArgs eventArgs)
    {
        if (eventArgs.Button != MouseButtons.Left)
            return;

        // If the gesture is still pending at mouse-up, the threshold was never crossed, so the
        // release counts as a click that starts renaming.
        bool clickGesture = _fileNameHeaderDragPending;
        _fileNameHeaderDragPending = false;
        _fileNameLabel.Capture = false;
        if (clickGesture)
            BeginRenameEditorFile();
    }

    private void UpdateMaximizeButtonGlyph()
    {
        if (_maximizeWindowButton is EditorVectorButton button)
        {
            button.WindowIcon = WindowState == FormWindowState.Maximized
                ? EditorWindowIcon.Restore
                : EditorWindowIcon.Maximize;
            button.Invalidate();
        }
    }

    private void PaintModernEditorShell(object? sender, PaintEventArgs eventArgs)
    {
        // Glass windows skip the clear so the DWM backdrop stays visible.
        if (AeroGlass.IsGlassWindow(this))
            return;
        eventArgs.Graphics.Clear(_editorTheme.SurfaceApp);
    }

    private void UpdateRoundedEditorRegion()
    {
        if (!IsHandleCreated)
            return;

        // Any old region is disposed and dropped, because DWM draws the corners and a window
        // region would suppress its effects.
        Region?.Dispose();
        Region = null;
        ApplyNativeEditorTheme();

        // Let DWM draw the rounded corner outline and shadow instead of using
        // SetWindowRgn, which blanks out DWM effects.
        int roundCornerPreference = 2;
        NativeMethods.DwmSetWindowAttribute(Handle, NativeMethods.DWMWA_WINDOW_CORNER_PREFERENCE, ref roundCornerPreference,
            sizeof(int));
    }

    /// <summary>
    /// Wraps base.WndProc as a callable delegate, so the DPI batch can forward messages to the
    /// default handling.
    /// </summary>
    private void BaseWndProc(ref Message message) => base.WndProc(ref message);

    /// <summary>
    /// Returns true only for a DPI message that the batch exists to take and reports as handled;
    /// otherwise WndProc continues normally.
    /// </summary>
    private bool TryHandleDpiLayoutBatch(ref Message message) =>
        DpiLayout.DpiChangeLayoutBatch.IsDpiMessage(message.Msg)
        && _dpiLayoutBatch != null
        && _dpiLayoutBatch.Handle(this, ref message, BaseWndProc);

    protected override void WndProc(ref Message message)
    {
        // Frame/top-shade preparation must interpose before WM_DPICHANGED is consumed here.
        if (TryHandleEditorFrame(ref message) || TryHandleDpiLayoutBatch(ref message))
            return;

        base.WndProc(ref message);

        // WS_THICKFRAME with zero non-client insets keeps real drag/snap, without extra chrome.
        if (message.Msg != 0x084 /* WM_NCHITTEST */ || WindowState == FormWindowState.Maximized ||
            (int)message.Result != 1 /* HTCLIENT: base class found nothing to resize */)
            return;

        // LParam packs the screen x into its low 16 bits and y into the next 16. The short casts
        // keep negative coordinates on monitors left of or above the primary, so 0xFFF60064 reads
        // as (100, −10).
        var screenPoint = new Point(unchecked((short)(long)message.LParam), unchecked((short)((long)message.LParam >> 16)));
        var clientPoint = PointToClient(screenPoint);
        // The resize band is a fixed 8 client pixels along each edge.
        const int b = 8;
        bool left = clientPoint.X <= b, right = clientPoint.X >= ClientSize.Width - b;
        bool top = clientPoint.Y <= b, bottom = clientPoint.Y >= ClientSize.Height - b;

        // Corners are tested before single edges, so the 8×8 corner squares resize diagonally.
        if (left && top)
        {
            message.Result = NativeMethods.HTTOPLEFT;
            return;
        }

        if (right && top)
        {
            message.Result = NativeMethods.HTTOPRIGHT;
            return;
        }

        if (left && bottom)
        {
            message.Result = NativeMethods.HTBOTTOMLEFT;
            return;
        }

        if (right && bottom)
        {
            message.Result = NativeMethods.HTBOTTOMRIGHT;
            return;
        }

        if (left)
        {
            message.Result = NativeMethods.HTLEFT;
            return;
        }

        if (right)
        {
            message.Result = NativeMethods.HTRIGHT;
            return;
        }

        if (top)
        {
            message.Result = NativeMethods.HTTOP;
            return;
        }

        if (bottom)
        {
            message.Result = NativeMethods.HTBOTTOM;
            return;
        }

        // Header space not covered by a visible action reports HTCAPTION, so the system handles
        // dragging and double-click maximize there.
        if (_headerPanel != null)
        {
            var headerScreen = _headerPanel.RectangleToScreen(_headerPanel.ClientRectangle);
            if (headerScreen.Contains(screenPoint) && !HeaderInteractiveControlAt(screenPoint))
                message.Result = NativeMethods.HTCAPTION;
        }
    }

    protected override bool ProcessCmdKey(ref Message message, Keys keyData)
    {
        var key = keyData & Keys.KeyCode;
        var modifiers = keyData & Keys.Modifiers;
        // Escape is consumed only when it actually left presentation mode; otherwise it falls
        // through to base handling.
        if (key == Keys.Escape && modifiers == Keys.None && ExitPresentationMode())
            return true;
        if (key == Keys.F11 && modifiers == Keys.None)
        {
            TogglePresentationMode();
            return true;
        }
        return base.ProcessCmdKey(ref message, keyData);
    }

    /// <summary>
    /// Without a success check the call returns an already completed task, so callers can always
    /// await.
    /// </summary>
    private Task ShowEditorSuccessAsync() => _successCheck?.PlayAsync() ?? Task.CompletedTask;

    private void MoveInspectorSelectionPill()
    {
        var tabs = new[] { _propertiesTabButton, _layersTabButton };
        // The pill slides to whichever of the two inspector tabs matches the current view, and
        // does not move if that tab is null.
        var selected = _inspectorShowingProperties ? _propertiesTabButton : _layersTabButton;
        if (selected != null)
            _inspectorSelectionPill.MoveTo(selected, tabs);
    }

    /// <summary>One sliding annotation pill for every visible tool in the editor window.</summary>
    private void MoveToolSelectionPill()
    {
        // Distinct keeps a button that appears under more than one dictionary key from being wired
        // or listed twice.
        var tools = _modernToolButtons.Values
            .OfType<EditorVectorButton>()
            .Distinct()
            .ToList();
        // Redaction is a command, not an annotation tool, so it remains outside the normal rail
        // enumeration but still joins the one moving rail selection.
        if (_smartRedactButton != null && !tools.Contains(_smartRedactButton))
            tools.Add(_smartRedactButton);
        // Every listed button receives the shared pill and the current theme each time, so a theme
        // change reaches them through this call.
        foreach (var button in tools)
        {
            button.SelectionPill = _toolSelectionPill;
            button.PillTheme = _editorTheme;
        }

        // With no tool selected, the pill stays where it is.
        var selected = tools.FirstOrDefault(button => button.Selected);
        if (selected != null)
            _toolSelectionPill.MoveTo(selected, tools);
    }

    // Thick-frame styles; WM_NCCALCSIZE absorbs the frame into the client area, so only the
    // borderless edges resize.
    protected override CreateParams CreateParams
    {
        get
        {
            var parameters = base.CreateParams;
            // Adding the thick-frame style keeps native resizing and snapping, while WM_NCCALCSIZE
            // below gives the frame zero thickness.
            parameters.Style |= EditorWsThickFrame;
            return parameters;
        }
    }

    private bool TryHandleEditorFrame(ref Message message)
    {
        switch (message.Msg)
        {
            case 0x083 /* WM_NCCALCSIZE */:
                // Returning 0 for a nonzero WParam keeps the proposed window rectangle as the
                // client area, so there is no non-client inset. A zero WParam goes on to base
                // handling.
                if (message.WParam != IntPtr.Zero)
                {
                    // A maximized window would extend past the screen by its frame, so its client
                    // area is set to the monitor working area.
                    if (NativeMethods.IsZoomed(Handle))
                    {
                        var area = Screen.FromHandle(Handle).WorkingArea;
                        Marshal.StructureToPtr(new NativeMethods.PhysicalRectNative
                            {
                                Left = area.Left,
                                Top = area.Top,
                                Right = area.Right,
                                Bottom = area.Bottom
                            },
                            message.LParam,
                            false);
                    }
                    message.Result = IntPtr.Zero;
                    return true;
                }
                break;
            case 0x085 /* WM_NCPAINT */:
                // The non-client area is never painted by the system, because the form draws all
                // of its chrome.
                message.Result = IntPtr.Zero;
                return true;
            case NativeMethods.WM_NCACTIVATE:
                // An LParam of −1 stops DefWindowProc from repainting the non-client frame on
                // activation changes. Glass windows always pass an active WParam, so they keep the
                // active look.
                message.Result = NativeMethods.DefWindowProc(
                    Handle,
                    unchecked((uint)message.Msg),
                    AeroGlass.IsGlassWindow(this) ? new IntPtr(1) : message.WParam,
                    new IntPtr(-1));
                return true;
        }

        return false;
    }

    private bool HeaderInteractiveControlAt(Point screenPoint)
    {
        // Lists the header controls that must keep their own clicks. The pattern check also drops
        // null entries, so this works before every control exists.
        var controls = new Control[]
        {
            _fileNameLabel, _fileNameEditor, _documentStateBadge, _undoHeaderButton,
            _redoHeaderButton, _beautifyHeaderButton, _headerOverflowButton,
            _toggleInspectorButton, _copyCompositeButton, _exportCompositeButton,
            _minimizeWindowButton, _maximizeWindowButton, _closeWindowButton
        }.Where(control => control is { Visible: true });
        return controls.Any(control => control.RectangleToScreen(control.ClientRectangle).Contains(screenPoint));
    }

    /// <summary>
    /// Hold-to-expand the extra tool variants. An elapsed timer plus the actual mouse
    /// button state is the long-press probe; right-click, a hit on the variant marker
    /// or Alt+Down open the menu at once.
    /// </summary>
    private void WireHoldMenu(Button button, ContextMenuStrip menu, WinFormsTimer timer)
    {
        // Long-press, right-click, a hit on the variant marker and Alt+Down all open the same
        // themed menu.
        if (button is EditorVectorButton variantButton)
            variantButton.ShowVariants = true;

        button.KeyDown += (_, eventArgs) =>
        {
            if (!eventArgs.Alt || eventArgs.KeyCode != Keys.Down)
                return;

            ThemeContextMenu(menu);
            menu.Show(button, new Point(button.Width, 0));
            // SuppressKeyPress stops the Down key from also reaching the button once the menu
            // opens.
            eventArgs.SuppressKeyPress = true;
        };

        timer.Tick += (_, _) =>
        {
            // The timer is stopped on its first tick, so each press fires at most once.
            timer.Stop();
            // The live button state is checked again, so a release that the timer missed does not
            // open the menu.
            if (MouseButtons == MouseButtons.Left)
            {
                // Setting suppression makes the click raised when the held button is released get
                // consumed through ConsumeGroupedClickSuppression instead of running the tool.
                _suppressGroupedClick = true;
                ThemeContextMenu(menu);
                menu.Show(button, new Point(button.Width - 4, 4));
            }
        };
        button.MouseDown += (_, eventArgs) =>
        {
            bool variantHit = eventArgs.Button == MouseButtons.Left && button is EditorVectorButton variantButton
                && variantButton.IsVariantHit(eventArgs.Location);
            // Right-click opens the menu without setting suppression.
            if (eventArgs.Button == MouseButtons.Right)
            {
                timer.Stop();
                ThemeContextMenu(menu);
                menu.Show(button, new Point(button.Width, 0));
                return;
            }
            if (variantHit)
            {
                timer.Stop();
                // A hit on the variant marker is not treated as a click on the tool itself.
                _suppressGroupedClick = true;
                ThemeContextMenu(menu);
                menu.Show(button, new Point(button.Width, 0));
                return;
            }
            if (eventArgs.Button == MouseButtons.Left)
                timer.Start();
        };
        // Releasing any button cancels a pending long-press.
        button.MouseUp += (_, _) => timer.Stop();
    }

    private void DisposeModernEditorChrome()
    {
        // Transitions and pill animations are ended before fonts and paint resources are disposed.
        EndInspectorSectionTransition();
        _toolSelectionPill.Cancel();
        _inspectorSelectionPill.Cancel();
        // The upscaler preview generation counter is raised atomically before the refresh timer is
        // disposed.
        Interlocked.Increment(ref _upscalerPreviewGeneration);
        _upscalerPreviewRefreshTimer.Dispose();
        _editorSettingsSaveTimer.Dispose();
        _canvasPresentationCommitTimer.Dispose();
        _editorToolTip?.Dispose();   // its timers must not outlive the editor
        _shapeHoldTimer.Dispose();
        _drawHighlightHoldTimer.Dispose();
        _privacyHoldTimer.Dispose();
        _shapeMenu.Dispose();
        _drawHighlightMenu.Dispose();
        _privacyMenu.Dispose();
        _moreToolsMenu.Dispose();
        _mostUsedCustomizationMenu.Dispose();
        _mostUsedSlotMenu.Dispose();
        _galdaVioMenu.Dispose();
        _layerRowFont?.Dispose();
        _layerRowSelectedFont?.Dispose();
        _railButtonFont?.Dispose();
        _headerActionFont?.Dispose();
        _layerToolbarFont?.Dispose();
        _inspectorTabFont?.Dispose();
        _inspectorTitleFont?.Dispose();
        _inspectorSectionHeadingFont?.Dispose();
        _inspectorLabelFont?.Dispose();
        _inspectorActionFont?.Dispose();
        _inspectorChoiceFont?.Dispose();
        _editorChoiceFont?.Dispose();
        _selectionOverlayFont?.Dispose();
        _editorPaint.Dispose();
        _canvasStagePath?.Dispose();
    }

    /// <summary>
    /// Clear() deliberately does NOT dispose items - a ContextMenuStrip is off
    /// the form's control list, so every menu's items must be disposed here or
    /// their icons leak (GDI handles), once per theming pass.
    /// </summary>
    private static void ClearContextMenu(ContextMenuStrip menu)
    {
        // The items are copied to an array first, because disposing a ToolStripItem removes it
        // from its owner's collection while that collection is being enumerated.
        foreach (var item in menu.Items.Cast<ToolStripItem>().ToArray())
            item.Dispose();
        menu.Items.Clear();
    }

    /// <summary>
    /// Reads and resets the one-shot flag, so only the first click after a menu opens is
    /// suppressed.
    /// </summary>
    private bool ConsumeGroupedClickSuppression()
    {
        if (!_suppressGroupedClick)
            return false;
        _suppressGroupedClick = false;
        return true;
    }

    private void ThemeContextMenu(ContextMenuStrip menu)
    {
        // The choice font is created once, reused for every menu and disposed in
        // DisposeModernEditorChrome.
        _editorChoiceFont ??= AppTypography.CreateChoice(9f, GraphicsUnit.Point);
        // Current variants are marked before styling, so the style pass sees the updated items.
        MarkCurrentVariants(menu);
        GaldaVioMenuStyle.Apply(menu, _editorTheme, _editorChoiceFont);
    }
}
