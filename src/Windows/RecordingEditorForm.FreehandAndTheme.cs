/*
 * Lets the user draw freehand strokes on the studio preview and adds each finished stroke to the
 * edit state as a timed annotation. It also sizes and fills the export summary label, passes
 * status-label text to a single toast, keeps every selection kind in one shared slot, re-themes
 * the control tree and converts between DIPs and device pixels. A freehand gesture runs
 * TryBeginStudioFreehand, then UpdateStudioFreehand on each move, then EndStudioFreehand. During
 * the gesture, _freehandPoints holds source-normalized samples and _freehandPreviewPoints holds
 * preview pixels for the rubber band. Both lists are non-null only while a gesture is active. A
 * theme change captures the old palette before the new one is resolved, because untagged controls
 * are translated from old colors to new ones.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Diagnostics;
using Path = System.IO.Path;

using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm : ModernChromeForm
{
    /// <summary>
    /// Draws a dashed outline of the non-freehand sketch shape being dragged. Line draws start to
    /// current, a thin Underline draws a flat line, Ellipse draws an ellipse, and every other shape
    /// falls through to a rectangle.
    /// </summary>
    private void DrawStudioSketchRubberBand(Graphics graphics, Point start, Point current)
    {
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // ORing in 0xff000000 sets the top byte of the BGRA value, so the preview pen is opaque
        // even when the sketch color is translucent.
        using var pen = new Pen(DrawingColorFromBgra(_sketchDefaults.ColorBgra | 0xff000000u), 2)
        {
            DashStyle = DashStyle.Dash
        };
        if (_sketchDefaults.Shape == SketchShape.Line)
        {
            graphics.DrawLine(pen, start, current);
            return;
        }

        var rect = NormalizeRectangle(start, current);
        // An Underline drag less than 6 px tall draws a horizontal line at the starting Y across
        // the rectangle's width. For example, a drag from (10,50) to (90,53) draws from x 10 to 90
        // at y 50. Taller drags fall through to a rectangle.
        if (_sketchDefaults.Shape == SketchShape.Underline && rect.Height < 6)
        {
            graphics.DrawLine(pen, rect.Left, start.Y, rect.Right, start.Y);
            return;
        }
        if (_sketchDefaults.Shape == SketchShape.Ellipse)
        {
            graphics.DrawEllipse(pen, rect);
            return;
        }
        graphics.DrawRectangle(pen, rect);
    }

    /// <summary>
    /// Returns false when the tool is not Freehand or the point cannot be mapped, so the caller can
    /// treat the press another way. Each sample stores normalized source coordinates and a
    /// TickCount64 millisecond stamp. Capturing the mouse keeps move and up events arriving at the
    /// preview after the pointer leaves it.
    /// </summary>
    private bool TryBeginStudioFreehand(Point location)
    {
        if (_sketchDefaults.Shape != SketchShape.Freehand
            || !TryMapPreviewPointToSourceNormalized(location, clampToContent: true, out var x, out var y))
        {
            return false;
        }

        _freehandPoints = [(x, y, Environment.TickCount64)];
        _freehandPreviewPoints = [location];
        _preview.Capture = true;
        _preview.Invalidate();
        return true;
    }

    private void UpdateStudioFreehand(Point location)
    {
        // Returns quietly when no gesture is active or the point maps outside the content.
        if (_freehandPoints is null || _freehandPreviewPoints is null
            || !TryMapPreviewPointToSourceNormalized(location, clampToContent: true, out var x, out var y))
        {
            return;
        }
        var previous = _freehandPreviewPoints[^1];
        // Drops moves shorter than 2 px in Manhattan distance, so a move from (10,10) to (11,10)
        // adds nothing. Both lists grow together, which keeps them the same length.
        if (Math.Abs(previous.X - location.X) + Math.Abs(previous.Y - location.Y) < 2)
        {
            return;
        }
        _freehandPoints.Add((x, y, Environment.TickCount64));
        _freehandPreviewPoints.Add(location);
        // Repaints only the new segment's bounding box, grown by 6 px on every side so the 3 px
        // round-capped pen is fully covered.
        _preview.Invalidate(Rectangle.Inflate(
            Rectangle.FromLTRB(Math.Min(previous.X, location.X), Math.Min(previous.Y, location.Y), Math.Max(previous.X, location.X), Math.Max(previous.Y, location.Y)),
            6, 6));
    }

    private bool EndStudioFreehand(MouseEventArgs eventArgs)
    {
        var gesture = _freehandPoints;
        // Returning false means no freehand gesture was in progress, so the caller handles the
        // mouse-up itself.
        if (gesture is null)
        {
            return false;
        }
        // A non-left button release is consumed but leaves the gesture running.
        if (eventArgs.Button != MouseButtons.Left)
        {
            return true;
        }
        // The release point is added first. Both lists are then cleared before the commit, so the
        // repaint no longer draws the rubber band. The commit uses the local copy of the samples.
        UpdateStudioFreehand(eventArgs.Location);
        _freehandPoints = null;
        _freehandPreviewPoints = null;
        _preview.Capture = false;
        _preview.Invalidate();
        CommitStudioFreehand(gesture);
        return true;
    }

    private void CommitStudioFreehand(List<(double X, double Y, long Time)> points)
    {
        // The duration is at least 1, which keeps the clamp ranges below valid for an empty
        // source.
        var fullDuration = Math.Max(1, _source.Duration100Nanoseconds);
        // A click without a drag, or a playhead outside the source video, only sets a status
        // message and adds nothing.
        if (points.Count < 2 || !TryCurrentStudioSourceTimestamp(out var currentTimestamp))
        {
            _status.Text = points.Count < 2 ? "Drag to draw a freehand line." : "Move the playhead onto the source video before drawing.";
            return;
        }

        var left = points.Min(p => p.X);
        var top = points.Min(p => p.Y);
        var right = points.Max(p => p.X);
        var bottom = points.Max(p => p.Y);
        // The bounding box is widened to the minimum sketch extent in each axis. A narrow box is
        // shifted back by half the minimum and clamped inside 0..1. For example, a vertical stroke
        // at x 0.5 with a minimum width of 0.02 gets left 0.49 and width 0.02, which centers the
        // stroke.
        var minimumExtent = MinimumSketchExtent();
        var width = Math.Max(right - left, minimumExtent.Width);
        var height = Math.Max(bottom - top, minimumExtent.Height);
        if (right - left < minimumExtent.Width) left = Math.Clamp(left - minimumExtent.Width / 2, 0, 1 - width);
        if (bottom - top < minimumExtent.Height) top = Math.Clamp(top - minimumExtent.Height / 2, 0, 1 - height);

        // At most the first 4096 samples are stored. Path holds interleaved x,y pairs relative to
        // the box, and times holds each sample's fraction of the gesture duration. Both are
        // clamped to 0..1.
        var count = Math.Min(points.Count, 4096);
        var path = new double[count * 2];
        var times = new double[count];
        // The gesture time is at least 1 ms, so a stroke whose samples share one tick does not
        // divide by zero.
        var gestureTime = Math.Max(1, points[count - 1].Time - points[0].Time);
        for (var index = 0; index < count; index++)
        {
            path[index * 2] = Math.Clamp((points[index].X - left) / width, 0, 1);
            path[index * 2 + 1] = Math.Clamp((points[index].Y - top) / height, 0, 1);
            times[index] = Math.Clamp((double)(points[index].Time - points[0].Time) / gestureTime, 0, 1);
        }
        // The replay length is the gesture milliseconds times RecordingAutosaveIdleMilliseconds,
        // clamped between TranscriptPauseKeep100Nanoseconds and 100,000,000 ticks (10 s).
        var drawIn = Math.Clamp(gestureTime * RecordingAutosaveIdleMilliseconds, TranscriptPauseKeep100Nanoseconds, 100_000_000);
        var start = Math.Clamp(currentTimestamp, 0, fullDuration - 1);
        // The annotation ends after the draw-in, a 2.5 s hold and the default exit time, capped at
        // the source end and always at least one tick after the start. For example, with a start
        // of 10 s, a draw-in of 2 s and no exit time, the end is 14.5 s.
        var end = Math.Min(fullDuration, Math.Max(start + 1, start + drawIn + 25_000_000 + _sketchDefaults.Exit100Nanoseconds));
        // The defaults record is copied with the freehand path, per-point times, draw-in and a
        // fresh random seed.
        var style = _sketchDefaults with { Shape = SketchShape.Freehand, Path = path, PathTimes = times, DrawIn100Nanoseconds = drawIn, Seed = Random.Shared.Next() };
        var annotation = new RecordingRegionEffect(Guid.NewGuid(), start, end, left, top, width, height, RecordingRegionEffectKind.Annotation) { Sketch = style };
        RecordRecordingEditMutation();
        _state = _state.WithRegionEffects([.. _state.RegionEffects, annotation]);
        // All selection kinds share one slot, so selecting the new annotation replaces whatever
        // was selected before.
        _selectedRegionEffectId = annotation.Id;
        _selectedZoomKeyframeId = null;
        _selectedVideoClipId = null;
        UpdateStudioTimelineFromState();
        RefreshStudioRegionSummary();
        ShowStudioSelectionInspector();
        QueueStudioPreview();
        _status.Text = $"Freehand line drawn at {FormatTime(start)}; it replays over {drawIn/1e7:0.0#} s and leaves at {FormatTime(end)}.";
    }

    /// <summary>
    /// A single point makes no line, so drawing waits for at least two preview points.
    /// </summary>
    private void DrawStudioFreehandRubberBand(Graphics graphics)
    {
        if (_freehandPreviewPoints is not { Count: >= 2 } points) return;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(DrawingColorFromBgra(_sketchDefaults.ColorBgra | 0xff000000u), 3)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round
        };
        graphics.DrawLines(pen, [.. points]);
    }

    private ModernTextLabel CreateExportRecap()
    {
        // Sizes are given in DIPs and scaled with StudioPx. The role tags let later theme changes
        // resolve the label's colors straight from the new palette.
        _exportRecap = new ModernTextLabel
        {
            Width = StudioPx(ExportRecapWidthDip),
            Height = StudioPx(36),
            Margin = new Padding(0, 0, StudioPx(StudioCaptionResizeHandleSize), 0),
            TextAlign = ContentAlignment.MiddleRight,
            BackColor = _theme.ShellBottom,
            ForeColor = _theme.MutedText,
            Font = AppTypography.CreateMetadata(9),
            AutoEllipsis = true,
            AccessibleName = "Export output"
        };
        RecordingThemeRoles.SetThemeRole(_exportRecap, RecordingThemeRole.ShellBottom, RecordingThemeRole.MutedText);
        RefreshExportRecap();
        return _exportRecap;
    }

    private void RefreshExportRecap()
    {
        // Output resolution names are refreshed even when the recap label does not exist yet.
        RefreshOutputResolutionNames();
        if (_exportRecap is null)
        {
            return;
        }

        // Source sizes are at least 2 px, so the resize plan always gets a non-degenerate frame.
        var width = Math.Max(2, _source.Width);
        var height = Math.Max(2, _source.Height);
        var outputPlan = RecordingEditFrameResizer.CreatePlan(width, height, _state.OutputResolution, _state.ExportsAtSceneSize);
        // The aspect reframe plan is used when ResolveEncodePlan returns one. Otherwise the plain
        // resize plan gives the encode size.
        var aspectFraming = RecordingAspectReframe.ResolveEncodePlan(outputPlan, _state.OutputAspect) ?? outputPlan;
        var frameRate = Math.Clamp(_state.OutputFrameRate, 10, 120);
        var sourceSeconds = Math.Max(0, ProjectDuration100Nanoseconds()) / 10_000_000.0;
        var videoBitrate = RecordingOptions.ResolveRenderedVideoBitrate(aspectFraming.EncodeWidth, aspectFraming.EncodeHeight, frameRate, _state.OutputQuality);
        var audioBitrate = _state.IncludeAudio ? 128_000d : 0d;
        // The size is the bits per second divided by 8, times the project seconds. For example, an
        // 8,000,000 bit/s video with 128,000 bit/s audio over 60 s gives 60,960,000 bytes.
        var estimatedBytes = (long)Math.Round((videoBitrate + audioBitrate) / 8 * sourceSeconds);
        _exportRecap.Text = $"{aspectFraming.EncodeWidth}×{aspectFraming.EncodeHeight} · {frameRate} fps · ~{FormatBytes(estimatedBytes)}";

        // Before the label has a handle, a zero HWND gives a screen-based Graphics, so the text
        // can still be measured.
        using var graphics = Graphics.FromHwnd(_exportRecap.IsHandleCreated ? _exportRecap.Handle : IntPtr.Zero);
        var metrics = AppTypography.MeasureSingleLine(graphics, _exportRecap.Text, _exportRecap.Font).Width + StudioPx(12);
        // The label width is the measured text plus 12 px, kept between the scaled
        // StudioPopoverOpenMs value and the scaled maximum recap width.
        _exportRecap.Width = Math.Clamp(metrics, StudioPx(StudioPopoverOpenMs), StudioPx(ExportRecapWidthDip));
        _exportRecap.AccessibleDescription = $"The export will be {aspectFraming.EncodeWidth} by {aspectFraming.EncodeHeight} pixels at {frameRate} frames per second, about {FormatBytes(estimatedBytes)}.";
    }

    private RecordingEditorStatusToast CreateStatusToast()
    {
        var toast = new RecordingEditorStatusToast(_theme)
        {
            Height = StudioPx(32),
            Margin = Padding.Empty
        };
        // The toast's undo button runs the same undo path as the editor's other undo commands.
        toast.UndoRequested += (_, _) => UndoRecordingEdit();
        _studioToast = toast;
        // Everything that reports through the status label rides the single toast.
        _status.TextChanged += (_, _) => RelayStudioStatus(_status.Text);
        return toast;
    }

    /// <summary>
    /// Blank text is ignored. Every other status change hides any pending undo offer. Errors appear
    /// in full, confirmations are cut to their first clause, and all other text produces no toast.
    /// </summary>
    private void RelayStudioStatus(string text)
    {
        var toast = _studioToast;
        if (toast is null || string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        toast.HideUndo();
        if (IsStudioStatusError(text))
        {
            toast.ShowMessage(text, error: true);
        }
        else if (IsStudioStatusConfirmation(text))
        {
            toast.ShowMessage(FirstStudioStatusClause(text), error: false);
        }
    }

    /// <summary>
    /// An error is any text that contains one of the marks, matched case-insensitively anywhere in
    /// the text.
    /// </summary>
    private static bool IsStudioStatusError(string text)
        => StudioStatusErrorMarks.Any(mark => text.Contains(mark, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The "Saved" and "Exported" prefixes are matched with case. "export cancelled" may appear
    /// anywhere in the text, in any case.
    /// </summary>
    private static bool IsStudioStatusConfirmation(string text)
        => text.StartsWith("Saved", StringComparison.Ordinal)
           || text.StartsWith("Exported", StringComparison.Ordinal)
           || text.Contains("export cancelled", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Cuts at the first " • " and then after the first ". ". For example, "Saved project. Backup
    /// kept • 3 files" becomes "Saved project.". A marker at index 0 is ignored because of the
    /// greater-than-zero tests.
    /// </summary>
    private static string FirstStudioStatusClause(string text)
    {
        var bullet = text.IndexOf(" • ", StringComparison.Ordinal);
        if (bullet > 0)
        {
            text = text[..bullet];
        }
        var sentenceEnd = text.IndexOf(". ", StringComparison.Ordinal);
        return sentenceEnd > 0 ? text[..(sentenceEnd + 1)] : text;
    }

    private void OfferStatusUndo()
    {
        var toast = _studioToast;
        // An undo is offered only when the undo history has entries, and only when the toast
        // exists.
        if (toast is null || _recordingUndo.Count == 0)
        {
            return;
        }
        toast.ShowMessage(FirstStudioStatusClause(_status.Text), error: false);
        toast.OfferUndo(10_000);
    }

    /// <summary>
    /// Each of these seven properties reads and writes the one _studioSelection slot. Reading
    /// returns an id only while the slot holds that kind, so setting one kind implicitly deselects
    /// every other kind.
    /// </summary>
    private Guid? _selectedZoomKeyframeId
    {
        get => GetStudioSelectionId(RecordingEditorSelectionKind.Zoom);
        set => SetStudioSelectionSlot(RecordingEditorSelectionKind.Zoom, value);
    }
    private Guid? _selectedTransitionId
    {
        get => GetStudioSelectionId(RecordingEditorSelectionKind.Transition);
        set => SetStudioSelectionSlot(RecordingEditorSelectionKind.Transition, value);
    }
    private Guid? _selectedIntroId
    {
        get => GetStudioSelectionId(RecordingEditorSelectionKind.Intro);
        set => SetStudioSelectionSlot(RecordingEditorSelectionKind.Intro, value);
    }
    private Guid? _selectedRegionEffectId
    {
        get => GetStudioSelectionId(RecordingEditorSelectionKind.RegionEffect);
        set => SetStudioSelectionSlot(RecordingEditorSelectionKind.RegionEffect, value);
    }
    private Guid? _selectedVideoClipId
    {
        get => GetStudioSelectionId(RecordingEditorSelectionKind.VideoClip);
        set => SetStudioSelectionSlot(RecordingEditorSelectionKind.VideoClip, value);
    }
    private Guid? _selectedShortcutBadgeId
    {
        get => GetStudioSelectionId(RecordingEditorSelectionKind.ShortcutBadge);
        set => SetStudioSelectionSlot(RecordingEditorSelectionKind.ShortcutBadge, value);
    }
    private Guid? _selectedCaptionId
    {
        get => GetStudioSelectionId(RecordingEditorSelectionKind.Caption);
        set => SetStudioSelectionSlot(RecordingEditorSelectionKind.Caption, value);
    }
    private Guid? GetStudioSelectionId(RecordingEditorSelectionKind kind)
        => _studioSelection is { Kind: var selected, Id: var id } && selected == kind ? id : null;

    private void SetStudioSelectionSlot(RecordingEditorSelectionKind kind, Guid? id)
    {
        // A selection change ends any pending caption recomposition first.
        var changed = id is Guid selectedId
            ? _studioSelection != new RecordingEditorSelection(kind, selectedId)
            : _studioSelection is { } existing && existing.Kind == kind;
        // Setting an id counts as a change when it differs from the slot in kind or id. Setting
        // null counts only when the slot holds this same kind. Clearing a kind that is not
        // selected leaves the slot and any pending recomposition untouched.
        if (changed)
        {
            FlushPendingStudioCaptionRecomposition();
        }
        if (id is Guid selected)
        {
            _studioSelection = new RecordingEditorSelection(kind, selected);
        }
        else if (_studioSelection is { Kind: var current } && current == kind)
        {
            _studioSelection = null;
        }
    }

    private void ApplyRecordingEditorTheme()
    {
        // During playback the theme applies at once, with no cross-fade.
        if (_playbackActive)
        {
            ApplyRecordingEditorThemeNow();
            return;
        }

        MotionTransitions.Swap(this, ApplyRecordingEditorThemeNow, SwapMotion.CrossFade, 320, 1);
    }

    private void ApplyRecordingEditorThemeNow()
    {
        // The old palette must be read before _theme is replaced, because untagged controls are
        // mapped from old colors to new ones.
        var previousTheme = _theme;
        _studioBaseTheme = EditorThemePalette.Resolve(_themePreference);
        var resolved = StudioPalette(_studioBaseTheme);
        _theme = resolved;

        UpdateModernChromeTheme(resolved);
        ApplyRecordingThemeRecursive(this, previousTheme, resolved);
        _studioTimeline?.ApplyTheme(resolved);
        if (_studioTimelineViewport is not null)
        {
            ApplyNativeScrollbarTheme(_studioTimelineViewport, resolved);
        }
        _status.Theme = resolved;
        _position.Theme = resolved;
        GaldaVioMenuStyle.Apply(_studioMoreMenu, resolved, _studioMenuChoiceFont);
        GaldaVioMenuStyle.Apply(_studioAddMenu, resolved, _studioMenuChoiceFont);
        ApplyStudioTimelineScaleColors(resolved);
        ApplyStudioPopoverTheme(previousTheme, resolved);
        _studioExportCard?.ApplyTheme(resolved);
        // Clearing the cached swatch background makes RefreshStudioLookSwatch rebuild it in the
        // new palette.
        _studioLookSwatchBackground = null;
        RefreshStudioLookSwatch();

        // The preview is excluded from the glass tree. Invalidate(true) repaints every child as
        // well.
        AeroGlass.ApplyGlassTree(this, null, control => control == _preview);
        Invalidate(true);
    }

    private static void ApplyNativeScrollbarTheme(Control control, EditorThemePalette theme)
    {
        // SetWindowTheme needs a window handle, so a control without one is skipped.
        if (!control.IsHandleCreated)
        {
            return;
        }
        // Color.GetBrightness returns 0..1, so a panel color below 0.35 selects the dark Explorer
        // scrollbar theme.
        bool dark = theme.PanelBottom.GetBrightness() < 0.35f;
        NativeMethods.SetWindowTheme(control.Handle, dark ? "DarkMode_Explorer" : "Explorer", null);
        control.Invalidate(true);
    }

    // Role-tagged controls resolve straight from the target palette. Untagged
    // controls fall back to translating known palette colors; any other color
    // is kept as it is.
    private static void ApplyRecordingThemeRecursive(Control control, EditorThemePalette previousTheme, EditorThemePalette nextTheme)
    {
        RecordingThemeRoles.TryGetRoles(control, out var backRole, out var textRole);
        control.BackColor = backRole is { } back
            ? RecordingThemeRoles.Resolve(nextTheme, back)
            : TranslateRecordingBackColor(control.BackColor, previousTheme, nextTheme, control);
        control.ForeColor = textRole is { } text
            ? RecordingThemeRoles.Resolve(nextTheme, text)
            : TranslateRecordingForeColor(control.ForeColor, previousTheme, nextTheme, control);
        // IThemedControl takes precedence. The switch below only covers the built-in modern
        // controls that do not implement it.
        if (control is IThemedControl themedControl)
        {
            themedControl.ApplyTheme(nextTheme);
        }
        else
        {
            switch (control)
            {
                case ModernTextField textField:
                    textField.BackColor = nextTheme.Input;
                    textField.ForeColor = nextTheme.Text;
                    textField.BorderColor = nextTheme.InputOutline;
                    textField.FocusBorderColor = nextTheme.FocusRing;
                    textField.Invalidate();
                    break;
                case ModernNumberBox numberBox:
                    numberBox.BackColor = nextTheme.Input;
                    numberBox.ForeColor = nextTheme.Text;
                    numberBox.BorderColor = nextTheme.InputOutline;
                    numberBox.FocusBorderColor = nextTheme.FocusRing;
                    numberBox.Invalidate();
                    break;
                case ModernChoice choice:
                    choice.BackColor = nextTheme.Input;
                    choice.ForeColor = nextTheme.Text;
                    choice.SelectionColor = nextTheme.AccentSubtle;
                    choice.BorderColor = nextTheme.InputOutline;
                    choice.FocusBorderColor = nextTheme.FocusRing;
                    choice.PopupBackColor = nextTheme.PanelBottom;
                    choice.PopupForeColor = nextTheme.Text;
                    choice.Invalidate();
                    break;
                case ModernToggle toggle:
                    // The tree is walked parent first, so the parent's BackColor has already been
                    // re-themed when the toggle copies it.
                    toggle.BackColor = toggle.Parent?.BackColor ?? nextTheme.PanelBottom;
                    toggle.ForeColor = nextTheme.Text;
                    toggle.TrackOffColor = nextTheme.Button;
                    toggle.TrackOnColor = nextTheme.AccentFill;
                    toggle.FocusBorderColor = nextTheme.FocusRing;
                    toggle.ThumbColor = nextTheme.AccentText;
                    toggle.Invalidate();
                    break;
                case ModernSlider slider:
                    slider.TrackColor = nextTheme.BorderControl;
                    slider.FillColor = nextTheme.AccentIndicator;
                    slider.ThumbColor = nextTheme.Text;
                    slider.FocusRingColor = nextTheme.FocusRing;
                    slider.Invalidate();
                    break;
            }
        }

        foreach (Control child in control.Controls)
        {
            // Every child is re-themed with the same old and new palettes, whether or not its
            // parent carried a role tag.
            ApplyRecordingThemeRecursive(child, previousTheme, nextTheme);
        }
    }

    private static Color TranslateRecordingBackColor(Color color, EditorThemePalette previousTheme, EditorThemePalette nextTheme, Control owner)
    {
        var translated = TranslateRecordingBackColorCore(color, previousTheme, nextTheme);
        // Because of the Conditional attribute, this call and its argument evaluation are removed
        // from non-DEBUG builds.
        LogUntaggedRecordingColor(owner, "back", color, translated);
        return translated;
    }

    private static Color TranslateRecordingBackColorCore(Color color, EditorThemePalette previousTheme, EditorThemePalette nextTheme)
    {
        // Colors are compared by ARGB value, and the first match wins. For example, if the old
        // ShellTop and PanelTop were equal, a control in that color becomes the new ShellTop.
        if (color.ToArgb() == previousTheme.ShellTop.ToArgb()) return nextTheme.ShellTop;
        if (color.ToArgb() == previousTheme.ShellBottom.ToArgb()) return nextTheme.ShellBottom;
        if (color.ToArgb() == previousTheme.PanelTop.ToArgb()) return nextTheme.PanelTop;
        if (color.ToArgb() == previousTheme.PanelBottom.ToArgb()) return nextTheme.PanelBottom;
        if (color.ToArgb() == previousTheme.CanvasTop.ToArgb()) return nextTheme.CanvasTop;
        if (color.ToArgb() == previousTheme.CanvasBottom.ToArgb()) return nextTheme.CanvasBottom;
        if (color.ToArgb() == previousTheme.Button.ToArgb()) return nextTheme.Button;
        if (color.ToArgb() == previousTheme.ButtonHover.ToArgb()) return nextTheme.ButtonHover;
        if (color.ToArgb() == previousTheme.ButtonActive.ToArgb()) return nextTheme.ButtonActive;
        if (color.ToArgb() == previousTheme.Card.ToArgb()) return nextTheme.Card;
        if (color.ToArgb() == previousTheme.Input.ToArgb()) return nextTheme.Input;
        if (color.ToArgb() == previousTheme.Badge.ToArgb()) return nextTheme.Badge;
        if (color.ToArgb() == previousTheme.Accent.ToArgb()) return nextTheme.Accent;
        if (color.ToArgb() == previousTheme.AccentHover.ToArgb()) return nextTheme.AccentHover;
        if (color.ToArgb() == previousTheme.CheckerLight.ToArgb()) return nextTheme.CheckerLight;
        if (color.ToArgb() == previousTheme.CheckerDark.ToArgb()) return nextTheme.CheckerDark;
        if (color.ToArgb() == previousTheme.Texture.ToArgb()) return nextTheme.Texture;
        return color;
    }

    private static Color TranslateRecordingForeColor(Color color, EditorThemePalette previousTheme, EditorThemePalette nextTheme, Control owner)
    {
        var translated = TranslateRecordingForeColorCore(color, previousTheme, nextTheme);
        LogUntaggedRecordingColor(owner, "text", color, translated);
        return translated;
    }

    private static Color TranslateRecordingForeColorCore(Color color, EditorThemePalette previousTheme, EditorThemePalette nextTheme)
    {
        // Text colors use a separate, smaller role list than back colors, so a text color equal to
        // an old background color stays unchanged.
        if (color.ToArgb() == previousTheme.Text.ToArgb()) return nextTheme.Text;
        if (color.ToArgb() == previousTheme.MutedText.ToArgb()) return nextTheme.MutedText;
        if (color.ToArgb() == previousTheme.AccentText.ToArgb()) return nextTheme.AccentText;
        if (color.ToArgb() == previousTheme.AccentIndicator.ToArgb()) return nextTheme.AccentIndicator;
        if (color.ToArgb() == previousTheme.TextDisabled.ToArgb()) return nextTheme.TextDisabled;
        return color;
    }

    // Debug-only: reports untagged controls whose color the translation changed.
    [Conditional("DEBUG")]
    private static void LogUntaggedRecordingColor(Control owner, string channel, Color before, Color after)
    {
        // Only colors the translation actually changed are reported.
        if (!before.Equals(after))
        {
            Debug.WriteLine(
                $"[RecordingTheme] untagged {owner.GetType().Name} \"{owner.Name}\" {channel} {ArgbHex(before)}->{ArgbHex(after)}");
        }
    }

    /// <summary>
    /// Converts a DIP value to pixels at the form's current DPI.
    /// </summary>
    private int StudioPx(int dip) => GaldaVioDesign.Scale(dip, DeviceDpi);

    private Padding StudioPad(int all) => new(StudioPx(all));

    private Padding StudioPad(int left, int top, int right, int bottom)
        => new(StudioPx(left), StudioPx(top), StudioPx(right), StudioPx(bottom));

    /// <summary>
    /// Registers a metric setter and runs it once right away. ReapplyStudioMetrics later reruns
    /// every registered setter in registration order.
    /// </summary>
    private void StudioMetrics(Action apply)
    {
        _studioMetricAppliers.Add(apply);
        apply();
    }

    private void ReapplyStudioMetrics()
    {
        // Iterating a snapshot lets a setter register further setters without breaking the loop,
        // because adding to a list while iterating it directly throws.
        foreach (var apply in _studioMetricAppliers.ToArray())
        {
            apply();
        }
    }

    /// <summary>
    /// The reverse of StudioPx, dividing by at least 96 DPI. For example, 150 px at 144 DPI gives
    /// 100 DIP, and a DPI below 96 never enlarges the result.
    /// </summary>
    private int ToStudioDip(int pixels) => (int)Math.Round(pixels * 96f / Math.Max(96, DeviceDpi));
}
