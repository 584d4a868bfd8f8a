using System.Buffers;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Runtime.InteropServices;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm : Form
{
    /// <summary>
    /// Saves the crop aspect and snap choices as settings. The index mapping here must match
    /// CropAspectPresetToIndex. An index outside 1 to 5 saves "Free".
    /// </summary>
    private void ApplyInspectorCropDefaults()
    {
        // Changes made while the inspector is being synced are ignored, so filling the controls
        // never writes back.
        if (_syncingInspector || _inspectorCropAspect.SelectedIndex < 0)
        {
            return;
        }

        var aspect = _inspectorCropAspect.SelectedIndex switch
        {
            1 => "1:1",
            2 => "4:3",
            3 => "3:2",
            4 => "16:9",
            5 => "9:16",
            _ => "Free"
        };
        var snap = _inspectorCropSnap.Checked;
        SettingsGate.Mutate(_settings, settings =>
        {
            settings.EditorCropAspectPreset = aspect;
            settings.EditorCropSnapToEdges = snap;
        });
        QueueEditorSettingsSave();
        // Invalidating repaints the canvas with the new crop settings.
        _canvas.Invalidate();
    }

    /// <summary>
    /// This is the inverse of the mapping in ApplyInspectorCropDefaults. Any unknown preset string
    /// maps to 0, the "Free" entry.
    /// </summary>
    private static int CropAspectPresetToIndex(string preset)
    {
        return preset switch
        {
            "1:1" => 1,
            "4:3" => 2,
            "3:2" => 3,
            "16:9" => 4,
            "9:16" => 5,
            _ => 0
        };
    }

    /// <summary>
    /// Returns width over height for each preset. "Free" and unknown strings return 0.
    /// </summary>
    private static double CropAspectPresetRatio(string preset)
    {
        return preset switch
        {
            "1:1" => 1.0,
            "4:3" => 4.0 / 3.0,
            "3:2" => 3.0 / 2.0,
            "16:9" => 16.0 / 9.0,
            "9:16" => 9.0 / 16.0,
            _ => 0.0
        };
    }

    /// <summary>
    /// Maps a width-to-height ratio to the nearest preset index, but only within 0.01. For example,
    /// 1.777 maps to 4 (16:9), while 1.6 is 0.1 from 3:2 and maps to 0 ("Free"). Non-positive
    /// ratios also map to 0.
    /// </summary>
    private static int CanvasAspectToIndex(double ratio)
    {
        if (ratio <= 0)
        {
            return 0;
        }

        double[] presets = [1.0, 4.0 / 3.0, 3.0 / 2.0, 16.0 / 9.0, 9.0 / 16.0];
        var bestIndex = 0;
        var bestDelta = double.MaxValue;
        for (var i = 0; i < presets.Length; i++)
        {
            var delta = Math.Abs(presets[i] - ratio);
            if (delta < bestDelta)
            {
                bestDelta = delta;
                // Index 0 is "Free", so preset i is item i + 1.
                bestIndex = i + 1;
            }
        }

        return bestDelta <= 0.01 ? bestIndex : 0;
    }

    /// <summary>
    /// Each guarded arm must stay ahead of the plain arm for the same type, or the guarded case
    /// never matches. This title is part of the layer row signature, so changing it forces a row
    /// rebuild.
    /// </summary>
    private static string GetInspectorTitle(AnnotationObject annotation)
    {
        return annotation switch
        {
            CounterAnnotation counter => $"Counter {counter.Number}",
            CursorAnnotation => "Cursor",
            LoupeAnnotation => "Aero Bubble",
            PrivacyAnnotation => "Blur / Censor",
            FreehandAnnotation freehand when freehand.Highlighter => "Highlight",
            FreehandAnnotation => "Draw",
            HighlightAnnotation => "Text highlight",
            RectangleAnnotation rectangle when rectangle.Filled => "Filled rectangle",
            RectangleAnnotation => "Rectangle",
            EllipseAnnotation => "Circle / Ellipse",
            ArrowAnnotation => "Arrow",
            LineAnnotation => "Line",
            TextAnnotation => "Text",
            SpotlightAnnotation => "Spotlight",
            RulerAnnotation => "Ruler",
            ImageLayerAnnotation => "Image layer",
            _ => "Visual object"
        };
    }

    private void ApplyInspectorOpacity()
    {
        if (_syncingInspector)
        {
            return;
        }

        // The slider percent becomes a byte. For example, 100 gives 255, and 50 gives 127.5, which
        // rounds to 128.
        var alpha = (byte)Math.Clamp((int)Math.Round(_inspectorOpacity.Value * 255.0 / 100.0), 0, 255);
        var selected = GetSelected();
        if (selected is not null)
        {
            ApplyInspectorObject(selected, annotation => SetOpacity(annotation, alpha));
            return;
        }

        // With nothing selected, the value becomes the tool default only for tools that use
        // opacity. The base image never takes it.
        if (!_editorState.BaseImageSelected && ToolSupportsColorOpacity(_editorState.Tool))
        {
            _editorState.DefaultOpacityAlpha = alpha;
        }
    }

    private void ApplyInspectorThickness()
    {
        if (_syncingInspector)
        {
            return;
        }

        var size = decimal.ToDouble(_inspectorThickness.Value);
        var selected = GetSelected();
        if (selected is not null && GetUniversalObjectSize(selected).HasValue)
        {
            // The loupe lens is refitted to the crop after the resize.
            ApplyInspectorObject(selected, annotation => FitLoupeLensToCrop(ApplyUniversalObjectSize(annotation, size)));
            if (ToolForAnnotation(selected) is { } tool)
            {
                // The tool that draws this object also takes the size as its default, so the next
                // object drawn matches.
                SetToolDefaultSize(tool, size);
            }
            return;
        }

        if (!_editorState.BaseImageSelected && _editorState.Tool != EditorTool.Select)
        {
            SetToolDefaultSize(_editorState.Tool, size);
        }
    }

    /// <summary>
    /// Shrinks a loupe's lens uniformly so it fits inside the crop, keeping its center where it can
    /// and never enlarging it. For example, a 400 by 200 lens in a 200 px wide crop becomes 200 by
    /// 100. Other annotations are returned unchanged.
    /// </summary>
    private AnnotationObject FitLoupeLensToCrop(AnnotationObject annotation)
    {
        if (annotation is not LoupeAnnotation loupe)
        {
            return annotation;
        }

        var original = loupe.LensRect.Normalize();
        var crop = _document.CropBounds;
        // Math.Max keeps a zero-size lens from causing a division by zero.
        var scale = Math.Min(1.0, Math.Min(crop.Width / Math.Max(1.0, original.Width), crop.Height / Math.Max(1.0, original.Height)));
        var width = original.Width * scale;
        var height = original.Height * scale;
        var left = Math.Clamp(original.Left + (original.Width - width) / 2.0, crop.Left, crop.Right - width);
        var top = Math.Clamp(original.Top + (original.Height - height) / 2.0, crop.Top, crop.Bottom - height);
        var updated = new AnnotationRect(left, top, width, height);
        // An unchanged lens returns the same loupe instance.
        return updated == original ? loupe : WithLoupeLens(loupe, updated, loupe.ZoomFactor);
    }

    private void ApplyInspectorFeather()
    {
        if (_syncingInspector)
        {
            return;
        }

        var radius = decimal.ToDouble(_inspectorFeather.Value);
        if (_editorState.BaseImageSelected)
        {
            ApplyInspectorCanvas(style => style with { FeatherRadius = radius });
            return;
        }

        var selected = GetSelected();
        // An opaque privacy cover takes no feather, so it falls through to the tool default below.
        if (selected is not null && selected is not PrivacyAnnotation { IsOpaqueCover: true })
        {
            ApplyInspectorObject(selected, annotation => SetFeather(annotation, radius));
            return;
        }

        if (!_editorState.BaseImageSelected && ToolSupportsFeather(_editorState.Tool))
        {
            _editorState.DefaultFeatherRadius = radius;
        }
    }

    private void ApplyInspectorCornerRadius()
    {
        if (_syncingInspector)
        {
            return;
        }

        var radius = decimal.ToDouble(_inspectorCornerRadius.Value);
        if (_editorState.BaseImageSelected)
        {
            ApplyInspectorCanvas(style => style with { CornerRadius = radius });
            return;
        }

        var selected = GetSelected();
        if (selected is not null)
        {
            ApplyInspectorObject(selected, annotation => SetCornerRadius(annotation, radius));
            return;
        }

        if (!_editorState.BaseImageSelected && _editorState.Tool != EditorTool.Select)
        {
            _editorState.DefaultCornerRadius = radius;
        }
    }

    private void ApplyInspectorLoupeZoom()
    {
        if (_syncingInspector)
        {
            return;
        }

        var zoom = decimal.ToDouble(_inspectorLoupeZoom.Value);
        if (GetSelected() is LoupeAnnotation)
        {
            ApplyInspectorObject(GetSelected()!, annotation => ResizeLoupeForZoom((LoupeAnnotation)annotation, zoom));
            return;
        }

        if (!_editorState.BaseImageSelected && _editorState.Tool == EditorTool.Loupe)
        {
            _editorState.DefaultLoupeZoom = zoom;
        }
    }

    private void ApplyInspectorPrivacyStrength()
    {
        if (_syncingInspector)
        {
            return;
        }

        var strength = decimal.ToInt32(_inspectorPrivacyStrength.Value);
        if (GetSelected() is PrivacyAnnotation)
        {
            ApplyInspectorObject(GetSelected()!, annotation => (PrivacyAnnotation)annotation with { Strength = strength });
            return;
        }

        if (!_editorState.BaseImageSelected && _editorState.Tool is EditorTool.Privacy or EditorTool.RedactArea)
        {
            _editorState.DefaultPrivacyStrength = strength;
        }
    }

    private void ApplyInspectorArrowStyle()
    {
        if (_syncingInspector || _inspectorArrowStyle.SelectedIndex < 0)
        {
            return;
        }

        // The combo item order must match the enum values, because the index is cast directly.
        var style = (ArrowPresentationStyle)_inspectorArrowStyle.SelectedIndex;
        if (GetSelected() is ArrowAnnotation)
        {
            ApplyInspectorObject(GetSelected()!, annotation => (ArrowAnnotation)annotation with { PresentationStyle = style });
            return;
        }

        if (!_editorState.BaseImageSelected && _editorState.Tool == EditorTool.Arrow)
        {
            _editorState.DefaultArrowStyle = style;
        }
    }

    /// <summary>
    /// The shape control is enabled for a selected cursor, or when nothing is selected and the
    /// Cursor tool is active. Otherwise it shows the tool default.
    /// </summary>
    private void SyncInspectorCursorShape(AnnotationObject? selected)
    {
        var cursor = selected as CursorAnnotation;
        _inspectorCursorShape.Enabled = cursor is not null || selected is null && !_editorState.BaseImageSelected && _editorState.Tool == EditorTool.Cursor;
        _inspectorCursorShape.SelectedIndex = (int)(cursor?.Shape ?? _editorState.DefaultCursorShape);
    }

    private void ApplyInspectorCursorShape()
    {
        if (_syncingInspector || _inspectorCursorShape.SelectedIndex < 0)
        {
            return;
        }

        var shape = (CursorAnnotationShape)_inspectorCursorShape.SelectedIndex;
        if (GetSelected() is CursorAnnotation)
        {
            ApplyInspectorObject(GetSelected()!, annotation => (CursorAnnotation)annotation with { Shape = shape });
            return;
        }

        if (!_editorState.BaseImageSelected && _editorState.Tool == EditorTool.Cursor)
        {
            _editorState.DefaultCursorShape = shape;
        }
    }

    private void SyncInspectorLineStyle(AnnotationObject? selected)
    {
        var hasSelection = selected is not null && SupportsHandDrawn(selected);
        _inspectorLineStyle.Enabled = hasSelection
            || (selected is null && !_editorState.BaseImageSelected && ToolSupportsHandDrawn(_editorState.Tool));
        // Index 1 is the hand-drawn style and index 0 is the plain style.
        _inspectorLineStyle.SelectedIndex = (hasSelection ? selected!.HandDrawn : _editorState.DefaultHandDrawn) ? 1 : 0;
    }

    private static bool SupportsHandDrawn(AnnotationObject annotation)
    {
        return annotation is RectangleAnnotation or EllipseAnnotation or ArrowAnnotation or FreehandAnnotation or HighlightAnnotation;
    }

    /// <summary>
    /// Lists the tools whose defaults take the hand-drawn style. SupportsHandDrawn covers the
    /// matching annotation types.
    /// </summary>
    private static bool ToolSupportsHandDrawn(EditorTool tool)
    {
        return tool is EditorTool.Rectangle or EditorTool.FilledRectangle or EditorTool.Ellipse
            or EditorTool.Arrow or EditorTool.Highlight or EditorTool.Draw or EditorTool.HighlightText;
    }

    private void ApplyInspectorLineStyle()
    {
        if (_syncingInspector || _inspectorLineStyle.SelectedIndex < 0)
        {
            return;
        }

        var handDrawn = _inspectorLineStyle.SelectedIndex == 1;
        var selected = GetSelected();
        if (selected is not null && SupportsHandDrawn(selected))
        {
            ApplyInspectorObject(selected, annotation => annotation with { HandDrawn = handDrawn });
        }

        // Unlike the other setters, this changes the default even when a shape is selected.
        _editorState.DefaultHandDrawn = handDrawn;
    }

    private void BeginInspectorTextContentEdit()
    {
        if (_syncingInspector || GetSelected() is not TextAnnotation)
        {
            return;
        }

        // The ??= keeps the snapshot from the start of the edit, so a whole typing session becomes
        // one undo step.
        _textContentEditBefore ??= Snapshot();
    }

    /// <summary>
    /// Applies typed text at once without recording undo. CommitInspectorTextContentEdit records
    /// the single step.
    /// </summary>
    private void ApplyInspectorTextContentLive()
    {
        if (_syncingInspector || GetSelected() is not TextAnnotation selected)
        {
            return;
        }

        _textContentEditBefore ??= Snapshot();
        var updated = selected with { Text = _inspectorTextContent.Text };
        // Records compare by value, so unchanged text skips the replace and the preview render.
        if (updated == selected)
        {
            return;
        }

        ReplaceObject(updated, syncInspector: true);
        QueuePreviewRender();
    }

    private void CommitInspectorTextContentEdit()
    {
        if (_textContentEditBefore is not { } before)
        {
            return;
        }

        // The pending snapshot is cleared first, so the next edit starts fresh. Undo is recorded
        // only when the document actually changed.
        _textContentEditBefore = null;
        if (!SnapshotsEqual(before, Snapshot()))
        {
            RecordUndo(before);
        }
    }

    private void ChooseInspectorTextFont()
    {
        if (_syncingInspector || GetSelected() is not TextAnnotation text)
        {
            return;
        }

        // Weights of 700 or more open as bold.
        using var dialog = new EditorFontPickerDialog(
            text.FontFamily,
            text.FontSizePixels,
            text.FontWeight >= 700,
            text.FontStyle == TextFontStyle.Italic,
            _editorTheme,
            "Choose text font");
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // The size is clamped to 5 to 512 pixels.
        var sizePixels = Math.Clamp(dialog.SelectedSizePixels, 5, 512);
        // The dialog has only a bold flag, so the weight becomes 700 or 400. A weight such as 600
        // turns into 400 unless Bold is checked.
        ApplyInspectorObject(text, annotation =>
        {
            var t = (TextAnnotation)annotation;
            return t with
            {
                FontFamily = dialog.SelectedFamilyName,
                FontSizePixels = sizePixels,
                FontWeight = dialog.Bold ? 700 : 400,
                FontStyle = dialog.Italic ? TextFontStyle.Italic : TextFontStyle.Normal
            };
        });
        // The chosen size also becomes the Text tool default.
        SetToolDefaultSize(EditorTool.Text, sizePixels);
    }

    private void ApplyInspectorTextStyle()
    {
        if (_syncingInspector
            || GetSelected() is not TextAnnotation text
            || _inspectorTextWeight.SelectedIndex < 0
            || _inspectorTextAlignment.SelectedIndex < 0
            || _inspectorTextPresentation.SelectedIndex < 0)
        {
            return;
        }

        ApplyInspectorObject(text, annotation =>
        {
            var t = (TextAnnotation)annotation;
            return t with
            {
                FontWeight = TextWeightIndexToValue(_inspectorTextWeight.SelectedIndex),
                FontStyle = _inspectorTextItalic.Checked ? TextFontStyle.Italic : TextFontStyle.Normal,
                Alignment = (TextHorizontalAlignment)_inspectorTextAlignment.SelectedIndex,
                PresentationStyle = (TextPresentationStyle)_inspectorTextPresentation.SelectedIndex
            };
        });
    }

    private void ApplyInspectorTextBackgroundEnabled()
    {
        if (_syncingInspector || GetSelected() is not TextAnnotation text)
        {
            return;
        }

        // Enabling keeps an existing background color, or falls back to a fixed default when none
        // is set. Disabling stores null.
        uint? background = _inspectorTextBackgroundEnabled.Checked
            ? text.BackgroundBgra ?? 0xE6FFFFFF
            : null;
        ApplyInspectorObject(text, annotation => (TextAnnotation)annotation with { BackgroundBgra = background });
        SyncInspector();
    }

    private void ChooseInspectorTextBackground()
    {
        if (_syncingInspector || GetSelected() is not TextAnnotation text)
        {
            return;
        }

        using var dialog = new EditorColorPickerDialog(
            text.BackgroundBgra is { } bg ? ToDrawingColor(bg) : Color.White,
            _editorTheme,
            "Choose text background");
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        ApplyInspectorObject(text, annotation =>
            ((TextAnnotation)annotation) with { BackgroundBgra = ToOpaqueBgra(dialog.SelectedColor) });
        SyncInspector();
    }

    /// <summary>
    /// Weights map to indexes 0 to 8 by hundreds, so 400 gives 3 and 700 gives 6. Values outside
    /// 100 to 900 clamp to the ends.
    /// </summary>
    private static int TextFontWeightToIndex(int weight)
    {
        return Math.Clamp((int)Math.Round(weight / 100.0) - 1, 0, 8);
    }

    /// <summary>
    /// This is the inverse mapping, so index 3 gives 400. Out-of-range indexes clamp to 100 or 900.
    /// </summary>
    private static int TextWeightIndexToValue(int index)
    {
        return Math.Clamp(index + 1, 1, 9) * 100;
    }

    private void ApplyInspectorImageBorder()
    {
        if (_syncingInspector || GetSelected() is not ImageLayerAnnotation image)
        {
            return;
        }

        ApplyInspectorObject(image, annotation =>
        {
            var layer = (ImageLayerAnnotation)annotation;
            // Enabling keeps an existing border width, or uses the default stroke width if there
            // is none, with a minimum of 1. Disabling sets the width to 0.
            return layer with
            {
                BorderWidth = _inspectorImageBorder.Checked
                    ? Math.Max(1, layer.BorderWidth <= 0 ? _editorState.DefaultStrokeWidth : layer.BorderWidth)
                    : 0
            };
        });
        SyncInspector();
    }

    private void ApplyInspectorImageShadow()
    {
        if (_syncingInspector || GetSelected() is not ImageLayerAnnotation image)
        {
            return;
        }

        ApplyInspectorObject(image, annotation => ((ImageLayerAnnotation)annotation) with { Shadow = _inspectorImageShadow.Checked });
    }

    private void ApplyInspectorCanvasExpansion()
    {
        if (_syncingInspector || !_editorState.BaseImageSelected)
        {
            return;
        }

        var expansion = decimal.ToDouble(_inspectorCanvasExpansion.Value);
        ApplyInspectorCanvas(style => style with { ExpansionPixels = expansion });
    }

    private void ApplyInspectorCanvasShadow()
    {
        if (_syncingInspector || !_editorState.BaseImageSelected)
        {
            return;
        }

        ApplyInspectorCanvas(style => style with
        {
            Shadow = _inspectorCanvasShadow.Checked,
            InsetPixels = _inspectorCanvasShadow.Checked && style.InsetPixels <= 0 ? ViewZoomMax : style.InsetPixels
        });
        SyncInspector();
    }

    private void ApplyInspectorCanvasShadowDetails()
    {
        // Shadow details are applied only while the shadow is on.
        if (_syncingInspector || !_editorState.BaseImageSelected || !_inspectorCanvasShadow.Checked)
        {
            return;
        }

        // The shadow opacity percent converts to a byte the same way as layer opacity does.
        var opacity = (byte)Math.Clamp((int)Math.Round(decimal.ToDouble(_inspectorCanvasShadowOpacity.Value) * 255.0 / 100.0), 0, 255);
        ApplyInspectorCanvas(style => style with
        {
            ShadowAlpha = opacity,
            ShadowBlur = decimal.ToDouble(_inspectorCanvasShadowBlur.Value),
            ShadowOffsetX = decimal.ToDouble(_inspectorCanvasShadowOffsetX.Value),
            ShadowOffsetY = decimal.ToDouble(_inspectorCanvasShadowOffsetY.Value)
        });
    }

    private void ApplyInspectorCanvasCornerRadius()
    {
        if (_syncingInspector || !_editorState.BaseImageSelected)
        {
            return;
        }

        var radius = decimal.ToDouble(_inspectorCanvasCornerRadius.Value);
        ApplyInspectorCanvas(style => style with { CornerRadius = radius });
    }

    private void ApplyInspectorCanvasFeather()
    {
        if (_syncingInspector || !_editorState.BaseImageSelected)
        {
            return;
        }

        var radius = decimal.ToDouble(_inspectorCanvasFeather.Value);
        ApplyInspectorCanvas(style => style with { FeatherRadius = radius });
    }

    /// <summary>
    /// Switches tools. Any text edit ends first, and a tool other than Select clears both the
    /// object selection and the base selection.
    /// </summary>
    private void SelectTool(EditorTool tool)
    {
        EndTextEdit();
        var wasSelected = _editorState.SelectedId;
        var wasBase = _editorState.BaseImageSelected;
        _editorState.Tool = tool;
        if (tool != EditorTool.Select)
        {
            _editorState.SelectedId = null;
            _editorState.BaseImageSelected = false;
        }
        // Gesture and preview state is reset, so a gesture begun under the previous tool cannot
        // continue under the new one.
        _gestureStart = null;
        _gestureCurrent = null;
        _freehandPoints = null;
        _freehandGestureId = null;
        _freehandPreviewAnnotation = null;
        _arrowPreviewAnnotation = null;
        _gestureKind = GestureKind.None;
        _arrowHandle = ArrowHandle.None;
        UpdateToolStatus(null, announce: true);
        SyncInspector();
        SyncModernToolSelection();
        // Layer rows are restyled only when the selection actually changed.
        if (wasSelected != _editorState.SelectedId || wasBase != _editorState.BaseImageSelected)
        {
            RefreshLayerSelectionStyles();
        }
        _canvas.Invalidate();
    }

    private void EnterSelectionMode()
    {
        SelectTool(EditorTool.Select);
    }
}
