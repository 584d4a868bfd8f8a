/*
 * Backs the editor's size control with per-tool ranges, presets and stored defaults, and handles
 * canvas panning, wheel scrolling and fit-to-view. GetToolSizeProfile is the single table that
 * ClampToolSize, SharedSizeStops, the inspector controls and preset buttons all read. Stored
 * defaults live in _settings: most tools share one log-scale "level" that SharedLevelFromSize and
 * SizeFromSharedLevel convert to and from each tool's own pixel scale, so one level gives a
 * matching size per tool. Panning runs as TryBeginCanvasPan, ContinueCanvasPan, then EndCanvasPan,
 * sharing _canvasPanStart, _canvasPanOrigin and _ctrlClickCandidate, and a short Ctrl+click
 * becomes a selection toggle.
 */
using System.Drawing.Drawing2D;
using System.Globalization;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm : Form
{
    /// <summary>
    /// The timer is stopped even when nothing changed, so a pending tick cannot commit later; the
    /// final render is queued only when a live inset preview actually changed.
    /// </summary>
    private void CommitCanvasPresentationPreview()
    {
        _canvasPresentationCommitTimer.Stop();
        if (!_canvasInsetLivePreviewChanged)
        {
            return;
        }
        _canvasInsetLivePreviewActive = false;
        _canvasInsetLivePreviewChanged = false;
        QueuePreviewRender(false);
    }

    /// <summary>
    /// Arguments are minimum, maximum, increment, decimal places and five presets. Every case has
    /// exactly five presets, each within its range; SharedSizeStops reads all five, and the
    /// inspector indexes one preset per button, so there can be at most five preset buttons.
    /// </summary>
    private static ToolSizeProfile GetToolSizeProfile(EditorTool tool)
    {
        switch (tool)
        {
            case EditorTool.Arrow:
                return new ToolSizeProfile(1m, 32m, 0.5m, 1, new[] { 2m, 4m, 8m, 16m, 24m });
            case EditorTool.Rectangle:
            case EditorTool.FilledRectangle:
            case EditorTool.Ellipse:
            case EditorTool.Line:
                return new ToolSizeProfile(1m, 24m, 0.5m, 1, new[] { 1m, 2m, 3m, 12m, 24m });
            case EditorTool.Draw:
                return new ToolSizeProfile(1m, 32m, 0.5m, 1, new[] { 1m, 2m, 4m, 16m, 32m });
            case EditorTool.Highlight:
                return new ToolSizeProfile(6m, 48m, 1m, 0, new[] { 8m, 12m, 24m, 36m, 48m });
            case EditorTool.Ruler:
                return new ToolSizeProfile(1m, 12m, 0.5m, 1, new[] { 1m, 2m, 3m, 8m, 12m });
            case EditorTool.Text:
                return new ToolSizeProfile(8m, 320m, 1m, 0, new[] { 14m, 18m, 24m, 32m, 48m });
            case EditorTool.Counter:
                return new ToolSizeProfile(24m, 128m, 2m, 0, new[] { 32m, 40m, 48m, 64m, 80m });
            case EditorTool.Cursor:
                return new ToolSizeProfile(24m, 512m, 4m, 0, new[] { 64m, 96m, 128m, 192m, 256m });
            case EditorTool.Loupe:
                return new ToolSizeProfile(64m, 640m, 8m, 0, new[] { 96m, 128m, 160m, 240m, 320m });
            default:
                return new ToolSizeProfile(1m, 24m, 0.5m, 1, new[] { 1m, 2m, 3m, 5m, 8m });
        }
    }

    /// <summary>
    /// Writes the tooltip only when the text differs by ordinal comparison, and does nothing while
    /// _editorToolTip is null.
    /// </summary>
    private void SetEditorToolTipIfChanged(Control control, string text)
    {
        ToolTip? toolTip = _editorToolTip;
        if (toolTip is not null && !string.Equals(toolTip.GetToolTip(control), text, StringComparison.Ordinal))
        {
            toolTip.SetToolTip(control, text);
        }
    }

    /// <summary>
    /// Rebuilds labels, accessibility text, numeric range and preset buttons for a tool, then
    /// re-marks whichever preset equals the current value.
    /// </summary>
    private void ConfigureInspectorSizeControl(EditorTool? tool, AnnotationObject? selected)
    {
        // With no tool, the Line profile and stroke-width wording are used. A selected image layer
        // changes only the wording; the range still comes from the tool's profile.
        EditorTool effectiveTool = tool ?? EditorTool.Line;
        ToolSizeProfile profile = GetToolSizeProfile(effectiveTool);
        (string label, string name, string phrase) = GetInspectorSizeSemantic(effectiveTool, selected);
        _inspectorSizeLabel.Text = label;
        _inspectorThickness.AccessibleName = name;
        _inspectorThickness.AccessibleDescription = name + " in source-image pixels.";
        SetEditorToolTipIfChanged(_inspectorThickness, name + " in source-image pixels");
        if (_inspectorSizeSlider is not null)
        {
            _inspectorSizeSlider.AccessibleName = name + " slider";
            _inspectorSizeSlider.AccessibleDescription = "Drag to adjust " + phrase + " in source-image pixels; use the number field for an exact value.";
            SetEditorToolTipIfChanged(_inspectorSizeSlider, "Drag to adjust " + phrase + " in source-image pixels.");
        }
        _inspectorThickness.Minimum = profile.Minimum;
        _inspectorThickness.Maximum = profile.Maximum;
        _inspectorThickness.Increment = profile.Increment;
        _inspectorThickness.DecimalPlaces = profile.DecimalPlaces;
        // Each button's Tag holds its decimal preset, which RefreshInspectorSizePresetSelection
        // compares against the numeric value.
        for (int i = 0; i < _inspectorSizePresetButtons.Length; i++)
        {
            Button button = _inspectorSizePresetButtons[i];
            decimal preset = profile.Presets[i];
            button.Tag = preset;
            button.Text = FormatInspectorPreset(preset, profile.DecimalPlaces);
            button.AccessibleName = name + " preset " + button.Text + " pixels";
            button.AccessibleDescription = $"Set {phrase} to {button.Text} source-image pixels.";
            // Presets follow the numeric field's enabled state, so they are disabled whenever
            // exact entry is.
            button.Enabled = _inspectorThickness.Enabled;
            SetEditorToolTipIfChanged(button, $"Set {phrase} to {button.Text} px");
        }
        RefreshInspectorSizePresetSelection();
    }

    /// <summary>
    /// Returns the visible label, the accessible name, and a lowercase phrase used inside tooltip
    /// and description sentences.
    /// </summary>
    private static (string Label, string Name, string Phrase) GetInspectorSizeSemantic(EditorTool tool, AnnotationObject? selected)
    {
        // An image layer's size is its border, whatever tool is active.
        if (selected is ImageLayerAnnotation)
        {
            return ("Border width (px)", "Border width", "border width");
        }
        switch (tool)
        {
            case EditorTool.Highlight:
            case EditorTool.Draw:
                return ("Brush size (px)", "Brush size", "brush size");
            case EditorTool.Text:
                return ("Text size (px)", "Text size", "text size");
            case EditorTool.Counter:
                return ("Counter size (px)", "Counter size", "counter size");
            case EditorTool.Cursor:
                return ("Cursor size (px)", "Cursor size", "cursor size");
            case EditorTool.Loupe:
                return ("Bubble size (px)", "Aero Bubble size", "Aero Bubble size");
            default:
                return ("Stroke width (px)", "Stroke width", "stroke width");
        }
    }

    /// <summary>
    /// Paints a hue-ring swatch around the current color, drawing a checkerboard under it when the
    /// color is translucent. Graphics state is saved and restored in finally, so the smoothing and
    /// offset modes set here never leak to the caller.
    /// </summary>
    private void DrawInspectorColorSwatch(Graphics graphics, Rectangle bounds)
    {
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }
        GraphicsState state = graphics.Save();
        try
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            float scale = _inspectorColorSwatch.DeviceDpi / 96f;
            PointF center = new(bounds.Left + bounds.Width / 2f, bounds.Top + bounds.Height / 2f);
            // The ring is inset by half its width because a pen strokes centered on its path. At
            // 96 DPI with 32x32 bounds: outerRadius 15, ringWidth 3, the ring diameter is 27, and
            // the stroke spans radius 12 to 15.
            float outerRadius = Math.Min(bounds.Width, bounds.Height) / 2f - 1f * scale;
            float ringWidth = 3f * scale;
            RectangleF ringBounds = new(center.X - outerRadius + ringWidth / 2f, center.Y - outerRadius + ringWidth / 2f, 2f * outerRadius - ringWidth, 2f * outerRadius - ringWidth);
            // High contrast mode replaces the rainbow with one ring in the system text color.
            if (SystemInformation.HighContrast)
            {
                using Pen pen = new(SystemColors.WindowText, ringWidth);
                graphics.DrawEllipse(pen, ringBounds);
            }
            else
            {
                // 48 arcs of 7.5 degrees each, hue stepping by 7.5 degrees; the sweep of -8.7 is
                // slightly wider than the step, so neighbouring arcs overlap with no hairline
                // gaps. Negative angles run counterclockwise.
                for (int segment = 0; segment < 48; segment++)
                {
                    using Pen pen = new(QuickColorWheel.FromHsv(segment * 360d / 48d, 0.85, 1d), ringWidth);
                    graphics.DrawArc(pen, ringBounds, -segment * 360f / 48f, -8.7f);
                }
            }
            // Leaves a 1.8 px (DPI-scaled) gap inside the ring; in the 32 px example the inner
            // radius is 10.2.
            float innerRadius = outerRadius - ringWidth - 1.8f * scale;
            RectangleF innerBounds = new(center.X - innerRadius, center.Y - innerRadius, 2f * innerRadius, 2f * innerRadius);
            using GraphicsPath path = new();
            path.AddEllipse(innerBounds);
            if (_inspectorColorSwatchAlpha < 255)
            {
                TextureBrush checker = GetCheckerboardBrush();
                // The transform is reset before scaling so that transforms already on the returned
                // brush do not compound. The translation anchors the pattern to the swatch's
                // corner rather than to the control origin.
                checker.ResetTransform();
                checker.ScaleTransform(0.5f * scale, 0.5f * scale);
                checker.TranslateTransform(innerBounds.Left, innerBounds.Top, MatrixOrder.Append);
                graphics.FillPath(checker, path);
            }
            using SolidBrush fill = new(Color.FromArgb(_inspectorColorSwatchAlpha, _inspectorColorSwatchColor));
            graphics.FillPath(fill, path);
            using Pen outline = new(UiMotion.Blend(_editorTheme.Button, _editorTheme.Text, 0.35f), Math.Max(1f, scale));
            graphics.DrawPath(outline, path);
        }
        finally
        {
            graphics.Restore(state);
        }
    }

    /// <summary>
    /// Restyles every preset button from the theme, marks the one equal to the current value, then
    /// relays out and repaints the row and its children.
    /// </summary>
    private void RefreshInspectorSizePresetSelection()
    {
        foreach (Button button in _inspectorSizePresetButtons)
        {
            // Decimal equality ignores scale, so a Tag of 2 matches a value of 2.0; a value
            // between presets selects no button.
            bool selected = button.Tag is decimal preset && preset == _inspectorThickness.Value;
            button.BackColor = selected ? _editorTheme.ButtonActive : _editorTheme.Button;
            button.ForeColor = _editorTheme.Text;
            // In segment-track mode borders are dropped and the row background carries the
            // grouping instead.
            button.FlatAppearance.BorderSize = !PaintsSegmentTracks ? 1 : 0;
            button.FlatAppearance.BorderColor = selected ? _editorTheme.Accent : _editorTheme.Border;
            if (button is EditorVectorButton vectorButton)
            {
                vectorButton.FocusRingColor = _editorTheme.Accent;
                vectorButton.Selected = selected;
                vectorButton.Radius = PaintsSegmentTracks ? 8 : 7;
            }
        }
        FlowLayoutPanel? row = _inspectorSizePresetRow;
        if (row is not null)
        {
            row.BackColor = PaintsSegmentTracks ? _editorTheme.Button : _editorTheme.PanelBottom;
        }
        LayoutInspectorSizePresets();
        _inspectorSizePresetRow?.Invalidate(true);
    }

    private static string FormatInspectorPreset(decimal value, int decimalPlaces)
    {
        if (decimalPlaces > 0)
        {
            // "0.#" keeps at most one decimal in invariant culture, so 0.5 shows "0.5" and 2 shows
            // "2".
            return value.ToString("0.#", CultureInfo.InvariantCulture);
        }
        // decimal.ToInt32 truncates toward zero, which is exact for the whole-number presets these
        // profiles use.
        return decimal.ToInt32(value).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Precedence: shared level for tools that follow it, then the per-tool stored size, then the
    /// caller's fallback. Non-finite stored values are skipped, and every result is clamped to the
    /// tool's range.
    /// </summary>
    private double GetToolDefaultSize(EditorTool tool, double fallback)
    {
        if (FollowsSharedSize(tool) && _settings.EditorSharedSizeLevel is double level && double.IsFinite(level))
        {
            return SizeFromSharedLevel(tool, level);
        }
        if (_settings.EditorToolSizeDefaults.TryGetValue(tool.ToString(), out double stored) && double.IsFinite(stored))
        {
            return ClampToolSize(tool, stored);
        }
        return ClampToolSize(tool, fallback);
    }

    /// <summary>
    /// These four tools have no size profile of their own, so they keep no default.
    /// </summary>
    private void SetToolDefaultSize(EditorTool tool, double size)
    {
        if (tool is EditorTool.Select or EditorTool.HighlightText or EditorTool.Privacy or EditorTool.Spotlight)
        {
            return;
        }
        double clamped = ClampToolSize(tool, size);
        // The level is computed from the clamped size before the settings lambda runs, so the
        // lambda only stores precomputed values.
        double? level = FollowsSharedSize(tool) ? SharedLevelFromSize(tool, clamped) : null;
        // Writes the per-tool size and, when applicable, the shared level in one mutation, so the
        // two can be read back together, then queues a save.
        SettingsGate.Mutate(_settings, settings =>
        {
            settings.EditorToolSizeDefaults[tool.ToString()] = clamped;
            if (level.HasValue)
            {
                settings.EditorSharedSizeLevel = level;
            }
        });
        QueueEditorSettingsSave();
    }

    /// <summary>
    /// Only Loupe keeps an independent size; every other tool follows the shared level.
    /// </summary>
    private static bool FollowsSharedSize(EditorTool tool)
    {
        return tool != EditorTool.Loupe;
    }

    /// <summary>
    /// Maps a pixel size to a level where stop k is level k-1: minimum -1, presets 0 to 4, maximum
    /// 5. Interpolation is linear in log size. Draw, size 8: between stops 4 and 16, fraction
    /// ln2/ln4 = 0.5, so i=4 gives 4-2+0.5 = 2.5.
    /// </summary>
    private static double SharedLevelFromSize(EditorTool tool, double size)
    {
        double[] stops = SharedSizeStops(tool);
        // Clamping to the outer stops keeps the log finite and the level within -1 to 5.
        double logSize = Math.Log(Math.Clamp(size, stops[0], stops[stops.Length - 1]));
        for (int i = 1; i < stops.Length; i++)
        {
            double lower = Math.Log(stops[i - 1]);
            double upper = Math.Log(stops[i]);
            // The last-segment test guarantees a return even if rounding puts logSize just above
            // the top stop.
            if (logSize <= upper || i == stops.Length - 1)
            {
                double fraction = upper > lower ? Math.Clamp((logSize - lower) / (upper - lower), 0d, 1d) : 0d;
                return i - 2 + fraction;
            }
        }
        return 5d;
    }

    /// <summary>
    /// Inverse of SharedLevelFromSize. Rectangle, level 2.5: position 3.5, index 3, halfway in log
    /// space between 3 and 12 gives 6, rounded to the 0.5 increment gives 6. For Draw the same
    /// level gives 8.
    /// </summary>
    private static double SizeFromSharedLevel(EditorTool tool, double level)
    {
        double[] stops = SharedSizeStops(tool);
        double position = Math.Clamp(level, -1d, 5d) + 1d;
        // Capping the index at 5 makes level 5 use the last segment with fraction 1, landing
        // exactly on the maximum stop.
        int index = Math.Min((int)Math.Floor(position), stops.Length - 2);
        double fraction = position - index;
        double size = Math.Exp(Math.Log(stops[index]) + (Math.Log(stops[index + 1]) - Math.Log(stops[index])) * fraction);
        ToolSizeProfile profile = GetToolSizeProfile(tool);
        double increment = decimal.ToDouble(profile.Increment);
        // Snapping to the profile increment keeps the result a value the numeric field can hold.
        return ClampToolSize(tool, Math.Round(size / increment) * increment);
    }

    /// <summary>
    /// Builds seven strictly increasing stops: minimum, five presets, maximum. The 0.1 floor keeps
    /// logs defined, and each +0.01 nudge keeps segments non-empty; for Rectangle, preset 1 equal
    /// to the minimum becomes 1.01 and the maximum 24 becomes 24.01.
    /// </summary>
    private static double[] SharedSizeStops(EditorTool tool)
    {
        ToolSizeProfile profile = GetToolSizeProfile(tool);
        double[] stops = new double[7];
        stops[0] = Math.Max(0.1, decimal.ToDouble(profile.Minimum));
        for (int i = 0; i < 5; i++)
        {
            stops[i + 1] = Math.Max(stops[i] + 0.01, decimal.ToDouble(profile.Presets[i]));
        }
        stops[6] = Math.Max(stops[5] + 0.01, decimal.ToDouble(profile.Maximum));
        return stops;
    }

    /// <summary>
    /// NaN or infinity is first replaced by a tool default and then clamped. For Highlight the
    /// default 3 clamps up to its minimum of 6.
    /// </summary>
    private static double ClampToolSize(EditorTool tool, double size)
    {
        if (!double.IsFinite(size))
        {
            size = tool switch
            {
                EditorTool.Counter => 48d,
                EditorTool.Cursor => DefaultCursorSize,
                EditorTool.Text => 28d,
                EditorTool.Loupe => 160d,
                _ => 3d,
            };
        }
        ToolSizeProfile profile = GetToolSizeProfile(tool);
        return Math.Clamp(size, decimal.ToDouble(profile.Minimum), decimal.ToDouble(profile.Maximum));
    }

    /// <summary>
    /// Highlight defaults to three times the stroke width, at least 12: a stroke of 5 gives 15. The
    /// result is unclamped; GetToolDefaultSize clamps it.
    /// </summary>
    private double GetToolSizeFallback(EditorTool tool)
    {
        return tool switch
        {
            EditorTool.Counter => 48d,
            EditorTool.Cursor => DefaultCursorSize,
            EditorTool.Text => 28d,
            EditorTool.Highlight => Math.Max(12d, _editorState.DefaultStrokeWidth * 3d),
            EditorTool.Loupe => 160d,
            _ => _editorState.DefaultStrokeWidth,
        };
    }

    /// <summary>
    /// Tools whose shapes take a corner radius; Spotlight is included although it has no size
    /// profile.
    /// </summary>
    private static bool ToolSupportsCornerRadius(EditorTool tool)
    {
        return tool is EditorTool.Rectangle or EditorTool.FilledRectangle
            or EditorTool.Text or EditorTool.Highlight
            or EditorTool.Spotlight;
    }

    private static bool ToolSupportsColorOpacity(EditorTool tool)
    {
        return tool is EditorTool.Rectangle or EditorTool.FilledRectangle or EditorTool.Ellipse
            or EditorTool.Line or EditorTool.Arrow or EditorTool.Text
            or EditorTool.Counter or EditorTool.Draw or EditorTool.Loupe
            or EditorTool.Ruler or EditorTool.Cursor or EditorTool.Spotlight;
    }

    private static bool ToolSupportsFeather(EditorTool tool)
    {
        return tool is EditorTool.Rectangle or EditorTool.FilledRectangle or EditorTool.Ellipse
            or EditorTool.Line or EditorTool.Arrow or EditorTool.Text or EditorTool.Highlight
            or EditorTool.Counter or EditorTool.Draw or EditorTool.Loupe
            or EditorTool.Ruler or EditorTool.Cursor or EditorTool.Spotlight;
    }

    /// <summary>
    /// The twelve tools with a size profile of their own; Select, Spotlight, Privacy and
    /// HighlightText fall through to false.
    /// </summary>
    private static bool ToolSupportsUniversalSize(EditorTool tool)
    {
        switch (tool)
        {
            case EditorTool.Rectangle:
            case EditorTool.FilledRectangle:
            case EditorTool.Ellipse:
            case EditorTool.Line:
            case EditorTool.Arrow:
            case EditorTool.Text:
            case EditorTool.Highlight:
            case EditorTool.Counter:
            case EditorTool.Draw:
            case EditorTool.Loupe:
            case EditorTool.Ruler:
            case EditorTool.Cursor:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Extends ToolForAnnotation with tools used only to label layer rows: spotlight, text
    /// highlight and privacy.
    /// </summary>
    private static EditorTool? LayerRowTool(AnnotationObject annotation)
    {
        EditorTool? tool = ToolForAnnotation(annotation);
        if (tool.HasValue)
        {
            return tool;
        }
        return annotation switch
        {
            SpotlightAnnotation => EditorTool.Spotlight,
            HighlightAnnotation => EditorTool.HighlightText,
            PrivacyAnnotation => EditorTool.Privacy,
            _ => null,
        };
    }

    /// <summary>
    /// Filled rectangles and highlighter freehand strokes resolve to separate tools by their flags.
    /// Any other type, such as an image layer, gives null.
    /// </summary>
    private static EditorTool? ToolForAnnotation(AnnotationObject annotation)
    {
        return annotation switch
        {
            RectangleAnnotation rectangle => rectangle.Filled ? EditorTool.FilledRectangle : EditorTool.Rectangle,
            EllipseAnnotation => EditorTool.Ellipse,
            LineAnnotation => EditorTool.Line,
            ArrowAnnotation => EditorTool.Arrow,
            TextAnnotation => EditorTool.Text,
            FreehandAnnotation freehand => freehand.Highlighter ? EditorTool.Highlight : EditorTool.Draw,
            CounterAnnotation => EditorTool.Counter,
            CursorAnnotation => EditorTool.Cursor,
            LoupeAnnotation => EditorTool.Loupe,
            RulerAnnotation => EditorTool.Ruler,
            _ => null,
        };
    }

    /// <summary>
    /// Reads the one number the size control edits: diameter, cursor size, font pixels, the loupe
    /// lens's longer side, an image border, or otherwise the stroke width. An image with no border
    /// reports null.
    /// </summary>
    private static double? GetUniversalObjectSize(AnnotationObject annotation)
    {
        switch (annotation)
        {
            case CounterAnnotation counter:
                return counter.Diameter;
            case CursorAnnotation cursor:
                return cursor.Size;
            case TextAnnotation text:
                return text.FontSizePixels;
            case LoupeAnnotation loupe:
                AnnotationRect lens = loupe.LensRect.Normalize();
                return Math.Max(lens.Width, lens.Height);
            case ImageLayerAnnotation image:
                return image.BorderWidth > 0d ? image.BorderWidth : null;
            default:
                return GetStrokeWidth(annotation);
        }
    }

    /// <summary>
    /// Returns a modified copy through record with-expressions. Each value is clamped by the
    /// matching tool's range; a type with no tool, such as an image layer, is clamped to 1 to 24
    /// and written as a stroke width.
    /// </summary>
    private static AnnotationObject ApplyUniversalObjectSize(AnnotationObject annotation, double size)
    {
        switch (annotation)
        {
            case CounterAnnotation counter:
                return counter with { Diameter = ClampToolSize(EditorTool.Counter, size) };
            case CursorAnnotation cursor:
                return KeepTurnAnchor(cursor, cursor with { Size = ClampToolSize(EditorTool.Cursor, size) });
            case TextAnnotation text:
                return ScaleTextToSize(text, ClampToolSize(EditorTool.Text, size));
            case LoupeAnnotation loupe:
                return ResizeLoupeLens(loupe, ClampToolSize(EditorTool.Loupe, size));
            default:
                EditorTool? tool = ToolForAnnotation(annotation);
                double width = tool.HasValue ? ClampToolSize(tool.Value, size) : Math.Clamp(size, 1d, 24d);
                return SetStrokeWidth(annotation, width);
        }
    }

    /// <summary>
    /// Rebuilds the lens around its current center at the new size and shape, keeping the zoom
    /// factor.
    /// </summary>
    private static LoupeAnnotation ResizeLoupeLens(LoupeAnnotation loupe, double size)
    {
        AnnotationRect lens = loupe.LensRect.Normalize();
        AnnotationPoint center = new(lens.Left + lens.Width / 2d, lens.Top + lens.Height / 2d);
        return WithLoupeLens(loupe, FitLoupeLens(center, size, loupe.Shape), loupe.ZoomFactor);
    }

    /// <summary>
    /// Middle button, or Ctrl with left button, starts a pan. Capturing the mouse keeps move and up
    /// events arriving after the pointer leaves the canvas.
    /// </summary>
    private bool TryBeginCanvasPan(MouseEventArgs eventArgs)
    {
        bool middleButton = eventArgs.Button == MouseButtons.Middle;
        bool ctrlLeftButton = eventArgs.Button == MouseButtons.Left && (ModifierKeys & Keys.Control) == Keys.Control;
        if (!middleButton && !ctrlLeftButton)
        {
            return false;
        }
        _canvasPanning = true;
        // A Ctrl+left press in Select mode may turn out to be a click; EndCanvasPan decides from
        // how far the pointer moved.
        _ctrlClickCandidate = eventArgs.Button == MouseButtons.Left && _editorState.Tool == EditorTool.Select;
        _canvasPanStart = eventArgs.Location;
        _canvasPanOrigin = _canvasPanOffset;
        _canvas.Capture = true;
        _canvas.Cursor = Cursors.SizeAll;
        return true;
    }

    private bool ContinueCanvasPan(MouseEventArgs eventArgs)
    {
        if (!_canvasPanning)
        {
            return false;
        }
        Rectangle before = GetImageDisplayRect();
        // The offset is the origin plus the total movement since the press, not a per-event delta,
        // so repeated moves cannot drift.
        _canvasPanOffset = new PointF(_canvasPanOrigin.X + eventArgs.X - _canvasPanStart.X, _canvasPanOrigin.Y + eventArgs.Y - _canvasPanStart.Y);
        Rectangle after = GetImageDisplayRect();
        Rectangle dirty = Rectangle.Union(before, after);
        // The repaint covers both the old and new image positions plus a 48 px margin, clipped to
        // the client area.
        dirty.Inflate(48, 48);
        dirty.Intersect(_canvas.ClientRectangle);
        _canvas.Invalidate(dirty);
        return true;
    }

    /// <summary>
    /// Ends the pan and releases capture. If the Ctrl+left press moved less than the system drag
    /// size on both axes, it is handled as a click at the press point.
    /// </summary>
    private bool EndCanvasPan(MouseEventArgs eventArgs)
    {
        if (!_canvasPanning)
        {
            return false;
        }
        _canvasPanning = false;
        _canvas.Capture = false;
        _canvas.Cursor = Cursors.Default;
        bool ctrlClick = _ctrlClickCandidate;
        _ctrlClickCandidate = false;
        Size dragSize = SystemInformation.DragSize;
        if (ctrlClick && Math.Abs(eventArgs.X - _canvasPanStart.X) < dragSize.Width && Math.Abs(eventArgs.Y - _canvasPanStart.Y) < dragSize.Height)
        {
            TryApplyCtrlClickToggle(_canvasPanStart);
        }
        _canvas.Invalidate();
        return true;
    }

    /// <summary>
    /// Hit-tests with the active editing mode: 3D tilt picking, device picking, or a
    /// canvas-to-source mapping followed by a pointer hit test. With no hit the small pan stays.
    /// </summary>
    private void TryApplyCtrlClickToggle(Point client)
    {
        _tilt3DPointerClient = client;
        AnnotationObject? hit = Tilt3DEditActive
            ? PickTilt3DObject(client, out _)
            : DeviceEditActive
                ? PickDeviceObject(client, out _)
                : TryClientToSource(client, out AnnotationPoint source, false) ? HitTestPointer(source) : null;
        if (hit is null)
        {
            return;
        }
        // On a hit the pan offset goes back to where the press started, undoing the few pixels
        // moved before release.
        _canvasPanOffset = _canvasPanOrigin;
        _editorState.ToggleSelected(hit.Id);
        _editorState.BaseImageSelected = false;
        SyncInspector();
        RefreshLayerSelectionStyles();
    }

    /// <summary>
    /// Ignored until a preview bitmap exists. Ctrl zooms around the pointer; otherwise the wheel
    /// scrolls vertically.
    /// </summary>
    private void CanvasMouseWheelModern(object? sender, MouseEventArgs eventArgs)
    {
        if (_previewBitmap is null)
        {
            return;
        }
        Rectangle before = GetImageDisplayRect();
        if ((ModifierKeys & Keys.Control) == Keys.Control)
        {
            NudgeViewZoom(WheelZoomFactor(eventArgs.Delta), eventArgs.Location);
            return;
        }
        // Delta/3 gives 40 px for a standard 120-unit notch; scrolling up (positive delta) moves
        // the image down.
        _canvasPanOffset = new PointF(_canvasPanOffset.X, _canvasPanOffset.Y + eventArgs.Delta / 3f);
        Rectangle dirty = Rectangle.Union(before, GetImageDisplayRect());
        dirty.Inflate(ScaleCanvasDip(48), ScaleCanvasDip(48));
        dirty.Intersect(_canvas.ClientRectangle);
        if (!dirty.IsEmpty)
        {
            _canvas.Invalidate(dirty);
        }
    }

    /// <summary>
    /// Cancels any running zoom animation and clears actual-size mode first, so neither can
    /// override the reset to zoom 1 with no pan offset.
    /// </summary>
    private void FitCanvasToWorkspace()
    {
        _viewZoomFollower?.Cancel();
        _pendingActualSizeView = false;
        _actualSizeViewActive = false;
        _canvasZoom = 1d;
        _canvasPanOffset = PointF.Empty;
        QueueDisplayPreviewCacheRefresh();
        _canvas.Invalidate();
        UpdateToolStatus("Fit view", true);
    }
}
