/*
 * Computes where the edited image sits on the canvas and paints the stage, checkerboard, edge
 * strips and shadow around it. It also manages the right-hand inspector: its splitter, its
 * DPI-scaled layout and its animated show and hide. _canvasZoom and _canvasPanOffset feed
 * GetModernImageDisplayRect, which fits, centres and shifts the preview, and the paint helpers
 * draw relative to that rectangle. Keyboard and drag input on the splitter change
 * _standardInspectorWidth within the editor's min and max, relay out through
 * LayoutFloatingEditorPanels and persist the width. ChangeInspectorVisibility either applies the
 * layout at once or snapshots the inspector into a slide sprite and drives push frames until
 * FinishInspectorPush or SettleInspectorPush clears the shared slide, push and settled-callback
 * fields.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm : Form
{
    /// <summary>
    /// Sets the zoom so that one preview bitmap pixel lands on one screen pixel, undoing the fit
    /// scale the canvas would otherwise apply, and resets pan to centre.
    /// </summary>
    private void ShowCanvasAtActualSize()
    {
        _viewZoomFollower?.Cancel();
        // With no preview or a zero-size canvas there is nothing to measure, so the request is
        // only recorded in the pending flag and no zoom is computed.
        if (_previewBitmap is null || _canvas.ClientSize.Width <= 0 || _canvas.ClientSize.Height <= 0)
        {
            _pendingActualSizeView = true;
            return;
        }

        var geometry = GetCanvasPresentationGeometry();
        var fitWidth = Math.Max(1, (int)Math.Ceiling(geometry.OutputWidth));
        var fitHeight = Math.Max(1, (int)Math.Ceiling(geometry.OutputHeight));
        // Fit scale for the presentation output inside the client area less the margin. For
        // example, an 800 by 600 usable area and a 1600 by 900 output give min(0.5, 0.667) = 0.5.
        var fitScale = Math.Min(
            (_canvas.ClientSize.Width - CanvasFitMargin) / (double)fitWidth,
            (_canvas.ClientSize.Height - CanvasFitMargin) / (double)fitHeight);
        // Capped at 1.0 so small images are never enlarged to fit. Floored at 0.01 so a canvas
        // narrower than the margin cannot yield a zero or negative scale.
        fitScale = Math.Max(0.01, Math.Min(fitScale, 1.0));
        // Zoom is bitmap width over fitted display width. A 1600-pixel bitmap with fitWidth 1600
        // at scale 0.5 shows 800 wide, so zoom becomes 2 and restores 1:1.
        _canvasZoom = _previewBitmap.Width / Math.Max(1d, fitWidth * fitScale);
        _canvasPanOffset = PointF.Empty;
        _pendingActualSizeView = false;
        _actualSizeViewActive = true;
        // The cached display preview was rendered for the old zoom, so it is dropped and a rebuild
        // queued before repainting.
        DisposeDisplayPreviewCache();
        QueueDisplayPreviewCacheRefresh();
        _canvas.Invalidate();
        // When 3D tilt is enabled and a tilt frame exists, the status also reports the grown
        // export size. Otherwise only the flat output size is announced.
        var tiltFrame = GetCanvasStyle().Tilt3D.Enabled ? _tilt3DFrame : null;
        var exportSize = tiltFrame?.GrownOutputSize(GetCanvasStyle().Tilt3D);
        var sizeText = exportSize is { } size
            ? $"100% view • {_previewBitmap.Width} × {_previewBitmap.Height} flat • 3D export {size.Item1} × {size.Item2} pixels"
            : $"100% view • {_previewBitmap.Width} × {_previewBitmap.Height} output pixels";
        UpdateToolStatus(sizeText, announce: true);
    }

    /// <summary>
    /// Fits the preview into the client area less the margin, multiplies by _canvasZoom, then
    /// centres it on the full client area and adds the pan offset. With a 1000 by 600 usable area
    /// and a 2000 by 1000 preview, the display scale is 0.5. At zoom 2 the rectangle is 2000 by
    /// 1000 and starts left of the client when it overflows.
    /// </summary>
    private Rectangle GetModernImageDisplayRect(Bitmap preview)
    {
        // A zero-size canvas yields Rectangle.Empty, which the checkerboard, edge and shadow
        // painters treat as nothing to draw.
        if (_canvas.ClientSize.Width <= 0 || _canvas.ClientSize.Height <= 0)
        {
            return Rectangle.Empty;
        }

        var displayScale = Math.Min(
            (_canvas.ClientSize.Width - CanvasFitMargin) / (double)preview.Width,
            (_canvas.ClientSize.Height - CanvasFitMargin) / (double)preview.Height);
        displayScale = Math.Max(0.01, Math.Min(displayScale, 1.0));
        var totalScale = displayScale * _canvasZoom;
        // Rounded sizes are kept at least one pixel so a tiny scale never produces an empty
        // rectangle.
        var width = Math.Max(1, (int)Math.Round(preview.Width * totalScale));
        var height = Math.Max(1, (int)Math.Round(preview.Height * totalScale));
        var x = (int)Math.Round((_canvas.ClientSize.Width - width) / 2d + _canvasPanOffset.X);
        var y = (int)Math.Round((_canvas.ClientSize.Height - height) / 2d + _canvasPanOffset.Y);
        return new Rectangle(x, y, width, height);
    }

    private void DrawModernCanvasBackground(Graphics graphics)
    {
        // In GPU compatibility painting with a composition-enabled GPU canvas, the surface is
        // cleared to transparent so the GPU content shows through instead of the stage.
        if (_paintingGpuCompatibility && _gpuCanvas is { Composition: true })
        {
            graphics.Clear(Color.Transparent);
            return;
        }
        DrawStageSurface(graphics, _canvas);
    }

    private void DrawStageSurface(Graphics graphics, Control target)
    {
        // The glass backdrop is tried only outside GPU compatibility painting. When it paints, the
        // solid clear is skipped, and if AeroGlass reports the canvas as rendered, the stage shape
        // is not drawn either.
        var backdrop = !_paintingGpuCompatibility && AeroGlass.PaintBehind(target, graphics);
        if (!backdrop) graphics.Clear(_editorTheme.SurfaceApp);
        if (backdrop && AeroGlass.IsRendered(_canvas)) return;
        var rectangle = target.ClientRectangle;
        if (rectangle.Width <= 0 || rectangle.Height <= 0) return;

        // Graphics state is saved so the smoothing and pixel-offset changes below do not leak into
        // later painting on the same Graphics.
        var state = graphics.Save();
        try
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            var scale = target.DeviceDpi / 96f;
            // Inset by half a scaled pixel so the one-pixel high-contrast outline falls inside the
            // client bounds.
            var border = RectangleF.Inflate(rectangle, -0.5f * scale, -0.5f * scale);
            // The rounded path is cached and rebuilt only when the client size or DPI scale
            // changes; the old path is disposed first. The corner radius is 14 logical pixels
            // scaled by DPI.
            if (_canvasStagePath is null || _canvasStageSize != rectangle.Size || _canvasStageScale != scale)
            {
                _canvasStagePath?.Dispose();
                _canvasStagePath = CreateStagePath(border, 14 * scale);
                _canvasStageSize = rectangle.Size;
                _canvasStageScale = scale;
            }
            var path = _canvasStagePath;
            // Over a glass backdrop the stage uses a frosted version of the panel colour;
            // otherwise it uses the theme's stage colour.
            var brush = _editorPaint.Brush(backdrop ? AeroGlass.PanelFrost(_editorTheme.SurfacePanel) : _editorTheme.SurfaceStage);
            graphics.FillPath(brush, path);
            // The outline is drawn only in high contrast mode, where the fill alone may not show
            // the stage edge.
            if (SystemInformation.HighContrast)
            {
                graphics.DrawPath(_editorPaint.Pen(_editorTheme.BorderSubtle, scale), path);
            }
        }
        finally
        {
            graphics.Restore(state);
        }
    }

    /// <summary>
    /// Builds a rounded rectangle clockwise from the top-left corner. The corner diameter is
    /// clamped to the shorter side so opposite arcs never overlap; for example, radius 21 on a
    /// 30-pixel-high rectangle gives diameter 30. At one pixel or less the path is a plain
    /// rectangle.
    /// </summary>
    private static GraphicsPath CreateStagePath(RectangleF rectangle, float radius)
    {
        var path = new GraphicsPath();
        var diameter = Math.Min(radius * 2, Math.Min(rectangle.Width, rectangle.Height));
        if (diameter <= 1)
        {
            path.AddRectangle(rectangle);
            return path;
        }
        path.AddArc(rectangle.Left, rectangle.Top, diameter, diameter, 180, 90);
        path.AddArc(rectangle.Right - diameter, rectangle.Top, diameter, diameter, 270, 90);
        path.AddArc(rectangle.Right - diameter, rectangle.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(rectangle.Left, rectangle.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    private void DrawTransparencyCheckerboard(Graphics graphics, Rectangle rect)
    {
        if (rect.IsEmpty) return;
        // Only the part of the image inside the current clip is filled; ClipBounds is rounded
        // outward so partial pixels are still covered.
        var visible = Rectangle.Intersect(rect, Rectangle.Ceiling(graphics.ClipBounds));
        if (visible.IsEmpty) return;
        var brush = GetCheckerboardBrush();
        // The brush is cached and shared, so its transform must be reset before scaling. The DPI
        // scale comes first, and the appended translation then anchors the pattern at the image's
        // top-left corner, so the checks do not shift with the clip.
        brush.ResetTransform();
        var dpiScale = _canvas.DeviceDpi / 96f;
        brush.ScaleTransform(dpiScale, dpiScale);
        brush.TranslateTransform(rect.Left, rect.Top, MatrixOrder.Append);
        graphics.FillRectangle(brush, visible);
    }

    /// <summary>
    /// Returns a 24 by 24 tile brush with two dark 12-pixel squares on the light colour. It is
    /// reused until either theme checker colour changes; then the old brush is disposed and a new
    /// one built.
    /// </summary>
    private TextureBrush GetCheckerboardBrush()
    {
        if (_checkerboardBrush is not null &&
            _checkerboardLight == _editorTheme.CheckerLight &&
            _checkerboardDark == _editorTheme.CheckerDark)
        {
            return _checkerboardBrush;
        }

        _checkerboardBrush?.Dispose();
        using var tile = new Bitmap(24, 24, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(tile))
        using (var dark = new SolidBrush(_editorTheme.CheckerDark))
        {
            g.Clear(_editorTheme.CheckerLight);
            g.FillRectangle(dark, 12, 0, 12, 12);
            g.FillRectangle(dark, 0, 12, 12, 12);
        }

        _checkerboardBrush = new TextureBrush(tile, WrapMode.Tile);
        _checkerboardLight = _editorTheme.CheckerLight;
        _checkerboardDark = _editorTheme.CheckerDark;
        return _checkerboardBrush;
    }

    private bool ShowsCanvasEdge()
    {
        var style = GetCanvasStyle();
        // The edge is drawn only when the style changes the frame around the image: an inset, an
        // expansion or a fixed aspect ratio.
        return style.InsetPixels > 0 || style.ExpansionPixels > 0 || style.AspectRatio > 0;
    }

    private void DrawCanvasEdge(Graphics graphics, Rectangle imageRect)
    {
        if (imageRect.IsEmpty || !ShowsCanvasEdge()) return;
        // EditorGpuScene.EdgeStrips supplies the four strip rectangles around the image for the
        // current DPI scale; all four are filled with the same subtle track colour.
        var (left, top, right, bottom) = EditorGpuScene.EdgeStrips(imageRect, _canvas.DeviceDpi / 96f);
        var brush = _editorPaint.Brush(_editorTheme.TrackSubtle);
        graphics.FillRectangle(brush, left);
        graphics.FillRectangle(brush, top);
        graphics.FillRectangle(brush, right);
        graphics.FillRectangle(brush, bottom);
    }

    private void DrawEditorOnlyImageShadow(Graphics graphics, Rectangle imageRect)
    {
        if (imageRect.IsEmpty) return;

        // Draws twenty one-pixel rings outward from the image, outermost first, with alpha rising
        // toward the image. At i = 20 alpha is round(12 × (1/21)²) = 0, and at i = 1 it is
        // round(12 × (20/21)²) = 11, so the shadow fades out completely.
        for (var i = 20; i >= 1; i--)
        {
            var alpha = (int)Math.Round(12 * Math.Pow(1 - i / 21.0, 2));
            var pen = _editorPaint.Pen(Color.FromArgb(alpha, 20, 24, 35), 1);
            graphics.DrawRectangle(pen, Rectangle.Inflate(imageRect, i, i));
        }
    }

    private Panel BuildInspectorSplitter()
    {
        // The splitter starts hidden and is focusable so keyboard users can resize the inspector.
        // Its accessible text describes the same range the width clamps enforce.
        var splitter = new Panel
        {
            Visible = false,
            Width = 8,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            Cursor = Cursors.VSplit,
            TabStop = true,
            AccessibleName = "Resize inspector",
            AccessibleDescription = "Drag horizontally or use Left and Right Arrow to resize the inspector between 280 and 400 pixels.",
            AccessibleRole = AccessibleRole.Separator,
            BackColor = _editorTheme.ShellTop
        };
        // The focus rectangle is drawn only while focused. Enter and Leave invalidate the splitter
        // so the rectangle appears and disappears.
        splitter.Paint += (_, eventArgs) =>
        {
            if (splitter.Focused)
            {
                ControlPaint.DrawFocusRectangle(eventArgs.Graphics, Rectangle.Inflate(splitter.ClientRectangle, -1, -2));
            }
        };
        splitter.Enter += (_, _) => splitter.Invalidate();
        splitter.Leave += (_, _) => splitter.Invalidate();
        splitter.PreviewKeyDown += (_, eventArgs) =>
        {
            // Arrow keys normally move focus; marking them as input keys lets KeyDown receive
            // them.
            if (eventArgs.KeyCode is Keys.Left or Keys.Right)
            {
                eventArgs.IsInputKey = true;
            }
        };
        splitter.KeyDown += (_, eventArgs) =>
        {
            // Resizing is ignored with modifier keys, while the inspector is hidden, while a push
            // animation runs, and in presentation mode.
            if (eventArgs.Modifiers != Keys.None ||
                eventArgs.KeyCode is not (Keys.Left or Keys.Right) ||
                !_inspectorVisible ||
                _inspectorPush is not null ||
                _presentationMode)
            {
                return;
            }

            // The inspector is anchored to the right edge, so Left moves its border left and
            // widens it by 8 logical pixels. At the minimum width, Right clamps back to the same
            // value and nothing is relaid out.
            var delta = eventArgs.KeyCode == Keys.Left ? 8 : -8;
            var width = Math.Clamp(_standardInspectorWidth + delta, EditorInspectorMinWidth, EditorInspectorMaxWidth);
            if (width != _standardInspectorWidth)
            {
                _standardInspectorWidth = width;
                LayoutFloatingEditorPanels();
                _modernRoot.PerformLayout();
                QueueDisplayPreviewCacheRefresh();
                _canvas.Invalidate();
                PersistInspectorWidthPreference();
            }
            // The key is consumed even when the width is already at a limit, so the arrow never
            // falls through to other handling.
            eventArgs.Handled = true;
            eventArgs.SuppressKeyPress = true;
        };
        splitter.MouseDown += BeginInspectorSplitterDrag;
        splitter.MouseMove += ContinueInspectorSplitterDrag;
        splitter.MouseUp += EndInspectorSplitterDrag;
        // Losing capture without a mouse-up, for example to another window, still ends the drag
        // and saves the width. Saving twice is harmless because PersistInspectorWidthPreference
        // returns early when the value is unchanged.
        splitter.MouseCaptureChanged += (_, _) =>
        {
            if (!splitter.Capture && _inspectorSplitterDragging)
            {
                _inspectorSplitterDragging = false;
                PersistInspectorWidthPreference();
            }
        };
        return splitter;
    }

    private void BeginInspectorSplitterDrag(object? sender, MouseEventArgs eventArgs)
    {
        if (eventArgs.Button != MouseButtons.Left ||
            !_inspectorVisible ||
            _inspectorPush is not null ||
            _presentationMode)
        {
            return;
        }

        // Screen coordinates are recorded because the splitter itself moves as the width changes,
        // which would skew client-relative mouse positions.
        _inspectorSplitterDragging = true;
        _inspectorSplitterDragStartScreenX = Cursor.Position.X;
        _inspectorSplitterDragStartWidth = _standardInspectorWidth;
        _standardInspectorSplitter.Capture = true;
    }

    private void ContinueInspectorSplitterDrag(object? sender, MouseEventArgs eventArgs)
    {
        if (!_inspectorSplitterDragging || !_standardInspectorSplitter.Capture)
        {
            return;
        }

        // The screen delta is converted to 96-DPI logical units because the width is stored
        // logically. At 144 DPI a 30-pixel drag left gives a delta of −20, widening the inspector
        // by 20.
        var physicalDelta = Cursor.Position.X - _inspectorSplitterDragStartScreenX;
        var logicalDelta = (int)Math.Round(physicalDelta * 96d / DeviceDpi);
        var width = Math.Clamp(
            _inspectorSplitterDragStartWidth - logicalDelta,
            EditorInspectorMinWidth,
            EditorInspectorMaxWidth);
        // An unchanged width, including one pinned at a limit, skips the relayout and repaint.
        if (width == _standardInspectorWidth)
        {
            return;
        }

        _standardInspectorWidth = width;
        LayoutFloatingEditorPanels();
        _modernRoot.PerformLayout();
        QueueDisplayPreviewCacheRefresh();
        _canvas.Invalidate();
    }

    private void EndInspectorSplitterDrag(object? sender, MouseEventArgs eventArgs)
    {
        if (eventArgs.Button != MouseButtons.Left)
        {
            return;
        }

        // Releasing capture also raises MouseCaptureChanged, but the drag flag is already cleared
        // here, so that handler does not save a second time.
        _inspectorSplitterDragging = false;
        _standardInspectorSplitter.Capture = false;
        PersistInspectorWidthPreference();
    }

    private void PersistInspectorWidthPreference()
    {
        // The width is clamped again before saving. The settings are changed through SettingsGate
        // and a save queued only when the stored value differs.
        var width = Math.Clamp(_standardInspectorWidth, EditorInspectorMinWidth, EditorInspectorMaxWidth);
        _standardInspectorWidth = width;
        if (_settings.EditorInspectorWidth == width)
        {
            return;
        }

        SettingsGate.Mutate(_settings, settings => settings.EditorInspectorWidth = width);
        QueueEditorSettingsSave();
    }

    private void LayoutStandardInspectorSplitter()
    {
        if (_standardInspectorSplitter is null || _inspectorSurface is null)
        {
            return;
        }

        // Places the splitter in an 8-logical-pixel strip just left of the inspector, matching its
        // top and height.
        var width = ScaleEditorMetric(8);
        var bounds = GetFloatingInspectorBounds();
        _standardInspectorSplitter.SetBounds(bounds.Left - width, bounds.Top, width, bounds.Height);
    }

    /// <summary>
    /// Converts 96-DPI logical pixels to device pixels; for example, 8 at 120 DPI becomes 10.
    /// </summary>
    private int ScaleEditorMetric(int value) => (int)Math.Round(value * DeviceDpi / 96d);
    private Padding EditorPad(int all) => new(ScaleEditorMetric(all));
    private Padding EditorPad(int left, int top, int right, int bottom) => new(
        ScaleEditorMetric(left), ScaleEditorMetric(top), ScaleEditorMetric(right), ScaleEditorMetric(bottom));

    private void EditorMetrics(Action apply)
    {
        // The applier runs once now and is kept so ReapplyEditorMetrics can rerun it after a DPI
        // change.
        _editorMetricAppliers.Add(apply);
        apply();
    }

    private void RescaleLegacyInspector()
    {
        // Uses the larger of the build DPI and the current DPI, so legacy controls are never
        // scaled below the size they were built at. Nothing happens when that DPI is already
        // applied.
        var dpi = Math.Max(_legacyInspectorBuiltDpi, DeviceDpi);
        if (dpi == _legacyInspectorDpi || _inspectorPanel is null) return;
        _legacyInspectorDpi = dpi;
        _inspectorPanel.SuspendLayout();
        try
        {
            foreach (var control in EnumerateControls(_inspectorPanel))
            {
                // Controls shown now are rescaled at once. Hidden ones are registered once with a
                // 0 marker and rescaled when they become visible.
                if (IsShownWithin(control, _inspectorPanel)) RescaleLegacyInspectorControl(control, dpi);
                else if (_legacyInspectorControlDpi.TryAdd(control, 0)) control.VisibleChanged += LegacyInspectorControlShown;
            }
        }
        finally { _inspectorPanel.ResumeLayout(true); }
    }

    private static bool IsShownWithin(Control control, Control root)
    {
        // Walks from the control up its parent chain using the reflected state query and falls
        // back to Visible when that query is unavailable. It returns false at the first ancestor
        // whose state is false and true on reaching root.
        if (ControlGetState is null) return control.Visible;
        for (Control? cursor = control; cursor is not null; cursor = cursor.Parent)
        {
            if (!(bool)ControlGetState.Invoke(cursor, new object[] { 2 })!) return false;
            if (ReferenceEquals(cursor, root)) return true;
        }
        return true;
    }

    private void LegacyInspectorControlShown(object? sender, EventArgs e)
    {
        // The handler stays attached, but repeat calls do nothing further because the control's
        // recorded DPI already equals the target.
        if (sender is not Control control || !control.Visible) return;
        control.SuspendLayout();
        RescaleLegacyInspectorControl(control, Math.Max(_legacyInspectorBuiltDpi, DeviceDpi));
        control.ResumeLayout(true);
    }

    private void RescaleLegacyInspectorControl(Control control, int dpi)
    {
        // A recorded value of 0 means the control was never scaled, so the build DPI is the
        // starting point. The record is updated before the early return so later calls start from
        // the new DPI.
        var built = _legacyInspectorControlDpi.TryGetValue(control, out var recorded) && recorded != 0
            ? recorded
            : _legacyInspectorBuiltDpi;
        _legacyInspectorControlDpi[control] = dpi;
        if (built == dpi) return;
        // For example, built at 96 and moved to 144, the factor is 1.5, so a margin of 4 becomes
        // 6. Zero values stay zero, and empty minimum or maximum sizes are left alone.
        var factor = dpi / (double)built;

        int Scale(int value) => value == 0 ? 0 : (int)Math.Round(value * factor);
        control.Margin = new Padding(Scale(control.Margin.Left), Scale(control.Margin.Top),
            Scale(control.Margin.Right), Scale(control.Margin.Bottom));
        control.Padding = new Padding(Scale(control.Padding.Left), Scale(control.Padding.Top),
            Scale(control.Padding.Right), Scale(control.Padding.Bottom));
        if (control.MinimumSize != Size.Empty)
            control.MinimumSize = new Size(Scale(control.MinimumSize.Width), Scale(control.MinimumSize.Height));
        if (control.MaximumSize != Size.Empty)
            control.MaximumSize = new Size(Scale(control.MaximumSize.Width), Scale(control.MaximumSize.Height));
        // AutoSize controls size themselves, so only their spacing is scaled.
        if (control.AutoSize) return;
        // Docked controls scale only the dimension their dock does not set, and only undocked
        // controls have their location scaled.
        var width = control.Dock is DockStyle.None or DockStyle.Left or DockStyle.Right ? Scale(control.Width) : control.Width;
        var height = control.Dock is DockStyle.None or DockStyle.Top or DockStyle.Bottom ? Scale(control.Height) : control.Height;
        var location = control.Dock == DockStyle.None ? new Point(Scale(control.Left), Scale(control.Top)) : control.Location;
        control.SetBounds(location.X, location.Y, width, height);
    }

    private void ReapplyEditorMetrics()
    {
        // A snapshot is iterated so an applier that registers another applier does not break the
        // enumeration.
        foreach (var apply in _editorMetricAppliers.ToArray()) apply();
    }

    /// <summary>
    /// The inspector sits below a top band of two gaps plus 56 logical pixels and is right-aligned
    /// with a gap. At 96 DPI, a width of 320 in a 1200 by 800 client gives x 872, y 72 and height
    /// 720.
    /// </summary>
    private Rectangle GetFloatingInspectorBounds()
    {
        var gap = ScaleEditorMetric(8);
        var top = gap * 2 + ScaleEditorMetric(56);
        var width = ScaleEditorMetric(_standardInspectorWidth);
        return new Rectangle(ClientSize.Width - gap - width, top, width, Math.Max(0, ClientSize.Height - top - gap));
    }

    private void LayoutFloatingEditorPanels()
    {
        var gap = ScaleEditorMetric(8);
        var railWidth = ScaleEditorMetric(EditorToolRailWidth);
        var bounds = GetFloatingInspectorBounds();
        ApplyFloatingPanelInsets(gap);
        _leftRail.SetBounds(gap, bounds.Top, railWidth, bounds.Height);
        // While sliding, the real inspector is parked just beyond the right edge and the slide
        // sprite stands in for it.
        _inspectorSurface.Bounds = _inspectorInMotion
            ? new Rectangle { X = ClientSize.Width + gap, Y = bounds.Y, Width = bounds.Width, Height = bounds.Height }
            : bounds;
        var surfacePadding = _presentationMode ? Padding.Empty : new Padding(railWidth + gap * 2, gap, gap, gap);
        // Properties are assigned only when they differ, since each assignment can trigger another
        // layout pass.
        if (_modernRoot.Padding != surfacePadding) _modernRoot.Padding = surfacePadding;
        // Space reserved for the inspector follows the reveal fraction. With reveal 0.5, width 320
        // and gap 8, the workspace keeps (320 + 8) × 0.5 = 164 pixels free on the right.
        var reservedRight = _presentationMode ? 0 : (int)Math.Round((bounds.Width + gap) * Math.Clamp(_inspectorReveal, 0f, 1f));
        var workspaceMargin = new Padding(0, _presentationMode ? 0 : gap, reservedRight, 0);
        if (_centerWorkspace.Margin != workspaceMargin) _centerWorkspace.Margin = workspaceMargin;
        LayoutStandardInspectorSplitter();
    }

    private void ApplyFloatingPanelInsets(int gap)
    {
        // The top row's 56-logical-pixel inset is removed in presentation mode so the canvas fills
        // the form.
        var topInset = _presentationMode ? 0 : ScaleEditorMetric(56);
        if (_modernRoot.RowStyles[0].Height != topInset)
        {
            _modernRoot.RowStyles[0].Height = topInset;
        }
        _leftRail.Padding = new Padding(gap, ScaleEditorMetric(9), gap, ScaleEditorMetric(9));
        _inspectorSurface.Padding = new Padding(gap);
        _modernInspectorFrame.Padding = new Padding(ScaleEditorMetric(8));
        var canvasMargin = _presentationMode ? Padding.Empty : new Padding(0, gap, 0, gap);
        if (_canvasHost.Margin != canvasMargin) _canvasHost.Margin = canvasMargin;
    }

    private void ToggleInspectorVisibility()
    {
        // Presentation mode pins the panel hidden; there is no "show" in it.
        if (_presentationMode) return;
        ChangeInspectorVisibility(!_inspectorVisible);
    }

    private void ShowInspector()
    {
        if (!_presentationMode && !_inspectorVisible) ChangeInspectorVisibility(true);
    }

    private bool InspectorShownNow() => !_presentationMode && _inspectorVisible;

    private void RunInspectorChange(Action change)
    {
        // The previous value is restored rather than cleared, so a nested call does not end an
        // outer change early.
        var wasChanging = _inspectorSlideChanging;
        _inspectorSlideChanging = true;
        try
        {
            change();
        }
        finally
        {
            _inspectorSlideChanging = wasChanging;
        }
    }

    private void ChangeInspectorVisibility(bool shown, Action? settled = null)
    {
        if (_presentationMode) return;   // presentation mode never shows the inspector
        var target = shown ? 1f : 0f;

        if (_inspectorSlide is not null)
        {
            // Re-toggled mid-slide: the sprite art still matches the old geometry,
            // so only the new target and the realised state change here.
            _inspectorVisible = shown;
            _inspectorSlideSettled = settled;
            RunInspectorChange(ApplyResponsiveInspectorLayout);
            StartInspectorPush(target);
            return;
        }

        // Already in the requested state with no slide running, so only the callback runs.
        if (_inspectorVisible == shown)
        {
            settled?.Invoke();
            return;
        }

        EditorInspectorSlide? art = null;
        // Animation is attempted only for a visible, non-minimized window with a handle and motion
        // enabled. Otherwise the change is applied at once below.
        if (IsHandleCreated && Visible && WindowState != FormWindowState.Minimized && UiMotion.Enabled)
        {
            var panelBounds = GetFloatingInspectorBounds();
            if (shown)
            {
                // Capture the panel's closed shape first, open everything else under
                // the overlay, then grow the panel over its settled content.
                _inspectorVisible = true;
                _inspectorInMotion = true;
                RunInspectorChange(ApplyResponsiveInspectorLayout);
                var bitmap = MotionCompositor.Snapshot(_inspectorSurface);
                art = bitmap is null ? null : EditorInspectorSlide.TryCreate(this, bitmap, panelBounds, _inspectorSpriteReveal);
            }
            else
            {
                // When hiding, the snapshot is taken while the panel is still laid out, and state
                // flips only if a sprite could be created.
                var bitmap = MotionCompositor.Snapshot(_inspectorSurface);
                art = bitmap is null ? null : EditorInspectorSlide.TryCreate(this, bitmap, panelBounds, _inspectorSpriteReveal);
                if (art is not null)
                {
                    _inspectorVisible = false;
                    _inspectorInMotion = true;
                    RunInspectorChange(ApplyResponsiveInspectorLayout);
                }
            }
        }

        // With no sprite, the state, both reveal values and the layout snap straight to the target
        // and the callback runs now.
        if (art is null)
        {
            _inspectorVisible = shown;
            _inspectorInMotion = false;
            _inspectorReveal = _inspectorSpriteReveal = target;
            ApplyResponsiveInspectorLayout();
            EditorInspectorSlide.PaintPending(this);
            settled?.Invoke();
            return;
        }

        _inspectorSlide = art;
        _inspectorSlideSettled = settled;
        StartInspectorPush(target);
    }

    private void StartInspectorPush(float target)
    {
        // Any running push is cancelled first so two runners never drive the reveal values at
        // once.
        _inspectorPush?.Cancel();
        _inspectorPush = null;
        // The structural controls are resized/moved every frame; without this
        // the dock engine relays the whole form once per tick.
        SuspendInspectorPushLayout();
        var movement = UiMotion.MovementEnabled;
        if (!movement)
        {
            // Reduce motion: the panel is simply shown or hidden at once.
            _inspectorReveal = target;
            ApplyInspectorPushFrame();
        }
        // Starting from the sprite's current reveal lets a retarget mid-slide continue from where
        // the panel is.
        var from = _inspectorSpriteReveal;
        var distance = Math.Abs(target - from);
        // The full 0-to-1 slide takes 220 ms, and shorter moves scale down with a floor: 0.5 gives
        // 110 ms and 0.1 gives 88 ms. Opening uses the standard easing and closing uses linear.
        var duration = (int)Math.Round(220f * Math.Max(0.4f, distance));
        var easing = target > from ? MotionEasing.Standard : MotionEasing.Linear;
        var runner = UiAnimation.Run(this, duration, easing, amount =>
        {
            _inspectorSpriteReveal = UiMotion.Lerp(from, target, amount);
            // With movement disabled, the layout value stays at the target set above while only
            // the sprite animates.
            if (movement) _inspectorReveal = _inspectorSpriteReveal;
            ApplyInspectorPushFrame();
        }, FinishInspectorPush);
        // The runner is kept only while running, so _inspectorPush being non-null means an
        // animation is in progress.
        if (runner.IsRunning) _inspectorPush = runner;
    }

    private void ApplyInspectorPushFrame()
    {
        // Frames after the slide is cleared or the form is disposed are ignored.
        if (_inspectorSlide is not { } slide || IsDisposed) return;
        // One GPU frame per push tick: the layout passes in between must not
        // submit their own frames, and the sprite composites the same frame.
        _gpuInvalidateNow = true;
        try
        {
            RunInspectorChange(LayoutFloatingEditorPanels);
            PlaceCenterWorkspaceForPush();
        }
        finally
        {
            _gpuInvalidateNow = false;
        }
        EditorInspectorSlide.PaintPending(this);
        slide.SetReveal(_inspectorSpriteReveal);
    }

    private void FinishInspectorPush()
    {
        // All slide fields are cleared before any callback runs, so a callback that starts a new
        // change sees a settled state.
        _inspectorPush = null;
        var art = _inspectorSlide;
        _inspectorSlide = null;
        _inspectorInMotion = false;
        var settled = _inspectorSlideSettled;
        _inspectorSlideSettled = null;

        if (IsDisposed)
        {
            art?.Dispose();
            return;
        }

        // Reveal values snap to exactly 0 or 1 from the final visibility, and the layout suspended
        // for the push is resumed.
        _inspectorReveal = _inspectorSpriteReveal = _inspectorVisible ? 1f : 0f;
        ResumeInspectorPushLayout();
        RunInspectorChange(ApplyResponsiveInspectorLayout);

        if (art is not null && InspectorShownNow() && IsHandleCreated)
        {
            // The handoff is legal only once the real surface has presented its own
            // frame, otherwise it reveals the stale backdrop the sprite replaced.
            EditorInspectorSlide.PaintNow(_inspectorSurface);
            EditorInspectorSlide.PaintPending(this);
            settled?.Invoke();
            // The sprite is disposed on a later message, after the real surface has painted, so no
            // gap shows between the two.
            BeginInvoke(new Action(art.Dispose));
            return;
        }

        art?.Dispose();
        settled?.Invoke();
    }

    /// <summary>
    /// Ends a running push without animating — the edit gesture owns the canvas.
    /// </summary>
    private void SettleInspectorPush()
    {
        _inspectorPush?.Cancel();
        _inspectorPush = null;
        var art = _inspectorSlide;
        _inspectorSlide = null;
        var settled = _inspectorSlideSettled;
        _inspectorSlideSettled = null;
        _inspectorInMotion = false;
        // Unlike the animated finish, this snaps reveal values and resumes layout without
        // reapplying the responsive layout; the sprite is then disposed and the callback run.
        _inspectorReveal = _inspectorSpriteReveal = _inspectorVisible ? 1f : 0f;
        ResumeInspectorPushLayout();
        if (art is null)
        {
            settled?.Invoke();
            return;
        }

        art.Dispose();
        settled?.Invoke();
    }

    private void SuspendInspectorPushLayout()
    {
        // The flag keeps the suspension one level deep, so a retarget mid-push cannot stack extra
        // SuspendLayout calls on the root and workspace.
        if (_inspectorPushLayoutSuspended) return;
        _inspectorPushLayoutSuspended = true;
        _modernRoot.SuspendLayout();
        _centerWorkspace.SuspendLayout();
    }
}
