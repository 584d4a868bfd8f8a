/*
 * Provides the rotate grip for single selections and in-place editing of text annotations on the
 * canvas. Typing goes into an off-screen multiline TextBox that holds the text, caret and
 * selection. Each change is refitted and written back into the document by ReplaceObject, and the
 * canvas draws the result through the live preview. The edit's state lives in the _textEdit*
 * fields, with _textEditId null whenever no edit is active. BeginTextEdit always ends any running
 * edit first. EndTextEdit deletes a block left blank and records a single undo step against the
 * snapshot taken before the edit began. The canvas mouse handlers call the press, move and up
 * methods here to turn pointer input into TextBox selections.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm : Form
{
    // Rotate grip position: a fixed on-screen distance above the top center, measured through
    // the tilt/device projection when one is active.
    private GaldaVio.Core.AnnotationPoint RotateHandlePoint(AnnotationObject annotation)
    {
        // Normalizing keeps the top centre correct for a rect stored with negative width or
        // height; the handle is built in the unrotated frame and only turned by ToVisual at the
        // end.
        GaldaVio.Core.AnnotationRect b = annotation.Bounds.Normalize();
        GaldaVio.Core.AnnotationPoint handle = new(b.Left + (b.Width / 2), b.Top);
        // Probe length in source units: the larger of ViewZoomMax and a quarter of the longer
        // side, so a 400×200 block probes 100 units unless ViewZoomMax is bigger.
        double reachSource = Math.Max(ViewZoomMax, Math.Max(b.Width, b.Height) / 4.0);
        // Flat fallback: the grip distance converted from DIPs to source units with no projection
        // taken into account.
        double offsetSource = GetSourceHitTolerance(RotateHandleOffsetDips);
        // Under tilt or device mapping the source-to-client scale varies across the shape, so the
        // top centre and a point reachSource above it are both projected and their on-screen
        // distance is measured.
        if ((Tilt3DEditActive || DeviceScreenMapping) &&
            TryLayerSourceToClient(annotation, annotation.ToVisual(handle), out var tilted) &&
            TryLayerSourceToClient(
                annotation,
                annotation.ToVisual(handle.Offset(0, -reachSource)),
                out var outward))
        {
            // Client pixels spanned by reachSource source units in the upward direction at the
            // grip's location.
            double clientPerReach = Math.Sqrt(
                (outward.X - tilted.X) * (outward.X - tilted.X) +
                (outward.Y - tilted.Y) * (outward.Y - tilted.Y));
            // A segment shorter than half a pixel would make the division below produce a huge
            // offset, so the flat tolerance is kept instead.
            if (clientPerReach > 0.5)
            {
                // DIPs become device pixels (at least 1×), then source units at
                // reachSource/clientPerReach per pixel; at 144 DPI with 100 units spanning 50
                // pixels, the offset is dips × 1.5 × 2.
                offsetSource =
                    RotateHandleOffsetDips * Math.Max(1, _canvas.DeviceDpi / 96.0) * reachSource / clientPerReach;
            }
        }

        // The offset is applied before ToVisual, so the grip stays above the shape's rotated top
        // edge.
        return annotation.ToVisual(handle.Offset(0, -offsetSource));
    }

    // Hit on the rotate grip of a single rotatable selection that isn't being text-edited.
    private bool IsRotateHandleHit(AnnotationObject annotation, GaldaVio.Core.AnnotationPoint point)
        => annotation.SupportsRotation &&
           !IsMultiSelection &&
           annotation.Id != _textEditId &&
           Distance(RotateHandlePoint(annotation), point) <= GetSourceHitTolerance(10);

    // Double-click: the rotate grip snaps back to 0°; over text, edits it.
    private bool TrySelectDoubleClick(GaldaVio.Core.AnnotationPoint point)
    {
        // The grip reset is tried first, so double-clicking the grip of a text block resets its
        // rotation instead of opening the editor.
        if (TryResetRotationAt(point))
        {
            return true;
        }

        // No text editing starts while tilt 3D editing is active; the caret lands at the character
        // under the click, and the snapshot becomes the undo baseline for the whole edit.
        if (!Tilt3DEditActive && HitTestPointer(point) is TextAnnotation text)
        {
            ClearGesture();
            BeginTextEdit(text, false, AnnotationCompositor.HitTestText(text, point), Snapshot());
            return true;
        }

        return false;
    }

    // True (and resets) when the point is over the selected object's rotate grip.
    private bool TryResetRotationAt(GaldaVio.Core.AnnotationPoint point)
    {
        // Only a single selection has a rotate grip, matching the check inside IsRotateHandleHit.
        if (!IsMultiSelection &&
            GetSelected() is { } selected &&
            IsRotateHandleHit(selected, point))
        {
            CancelLivePreviewGesture();
            ClearGesture();
            // An unrotated shape records no undo step, yet the method still returns true, so the
            // double-click is consumed and does not fall through to text editing.
            if (selected.RotationDegrees != 0)
            {
                // The snapshot is taken before ReplaceObject so the undo entry holds the pre-reset
                // rotation.
                EditorSnapshot before = Snapshot();
                ReplaceObject(selected with { RotationDegrees = 0 }, syncInspector: true);
                RecordUndo(before);
                QueuePreviewRender(true);
            }

            _canvas.Invalidate();
            return true;
        }

        return false;
    }

    // Client-space corners of a shape's bounds under its live rotation, in the order
    // [TL, TR, BR, BL]; false when any corner fell off-screen.
    private bool TryTurnedClientQuad(AnnotationObject annotation, PointF[] quad)
    {
        // Corners are taken on the unrotated rect, turned by ToVisual, then projected; the &&
        // chain stops at the first failure, leaving later entries of the caller's four-element
        // array unwritten.
        GaldaVio.Core.AnnotationRect r = annotation.Bounds.Normalize();
        return TryLayerSourceToClient(annotation, annotation.ToVisual(new GaldaVio.Core.AnnotationPoint(r.Left, r.Top)), out quad[0]) &&
               TryLayerSourceToClient(annotation, annotation.ToVisual(new GaldaVio.Core.AnnotationPoint(r.Right, r.Top)), out quad[1]) &&
               TryLayerSourceToClient(annotation, annotation.ToVisual(new GaldaVio.Core.AnnotationPoint(r.Right, r.Bottom)), out quad[2]) &&
               TryLayerSourceToClient(annotation, annotation.ToVisual(new GaldaVio.Core.AnnotationPoint(r.Left, r.Bottom)), out quad[3]);
    }

    // Screen angle (degrees, positive = clockwise) of the shape's rotation as actually composited.
    private float TurnedClientAngle(AnnotationObject annotation, Rectangle imageRect, out PointF pivot)
    {
        // The pivot is reported even for an unrotated shape so callers always get the rotation
        // centre in client space.
        GaldaVio.Core.AnnotationPoint center = annotation.RotationCenter;
        pivot = SourceToClient(center, imageRect);
        if (annotation.EffectiveRotationDegrees == 0)
        {
            return 0;
        }

        // The probe runs along +X for at least 64 source units so the angle stays stable after
        // SourceToClient rounds to whole pixels.
        GaldaVio.Core.AnnotationPoint beforeX = center.Offset(Math.Max(64, annotation.Bounds.Width), 0);
        Point a = SourceToClient(beforeX, imageRect);
        Point b = SourceToClient(annotation.ToVisual(beforeX), imageRect);
        // Angle between the probe before and after ToVisual, measured on screen; with y pointing
        // down, a probe turned from straight right to straight down gives +90.
        return (float)((Math.Atan2(b.Y - pivot.Y, b.X - pivot.X) -
                        Math.Atan2(a.Y - pivot.Y, a.X - pivot.X)) * 180 / Math.PI);
    }

    /// <summary>
    /// Draws a stem from the rotated top centre to the grip and a white circle on the grip; nothing
    /// is drawn if either point fails to project.
    /// </summary>
    private void DrawRotateHandle(Graphics graphics, AnnotationObject annotation, float scale)
    {
        GaldaVio.Core.AnnotationRect r = annotation.Bounds.Normalize();
        if (!TryLayerSourceToClient(
                annotation,
                annotation.ToVisual(new GaldaVio.Core.AnnotationPoint(r.Left + (r.Width / 2), r.Top)),
                out PointF top) ||
            !TryLayerSourceToClient(annotation, RotateHandlePoint(annotation), out PointF point))
        {
            return;
        }

        // Graphics state is saved so the antialiasing switch does not leak into later canvas
        // drawing.
        GraphicsState state = graphics.Save();
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.DrawLine(_editorPaint.Pen(_editorTheme.Accent, 1.5f * scale), top, point);
        DrawCircleHandle(graphics, Point.Round(point), _editorPaint.Brush(Color.White), scale);
        graphics.Restore(state);
    }

    // Kick off the deferred capture-time OCR hand-off if one is waiting.
    private void StartPendingSmartRedact()
    {
        // TryTake consumes the hand-off for this image, so a pending result starts smart redaction
        // at most once; nothing runs once the form is closing.
        if (_closing || !SensitiveRedactHandoff.TryTake(_document.Original, out CapturedTextAnalysisResult? handoff))
        {
            return;
        }

        // A ready result seeds the OCR task only when none exists yet; an existing task is left in
        // place and smart redaction runs either way.
        if (handoff.Status == CapturedTextAnalysisStatus.Ready && _redactionOcr is null)
        {
            _redactionOcr = Task.FromResult(handoff);
        }

        _ = RunSmartRedactAsync();
    }

    /// <summary>
    /// The block is looked up by id on every access because edits replace the record; the result is
    /// null when no edit is active or the id no longer names a text annotation.
    /// </summary>
    private GaldaVio.Core.TextAnnotation? EditingText =>
        _textEditId is { } id
            ? _document.Objects.FirstOrDefault(annotation => annotation.Id == id) as GaldaVio.Core.TextAnnotation
            : null;

    private bool TryTextToolObjectPress(GaldaVio.Core.AnnotationPoint point, int clicks)
    {
        // The selected block's own grips act first so a resize doesn't start a re-edit.
        if (!IsMultiSelection &&
            GetSelected() is GaldaVio.Core.TextAnnotation selectedText &&
            (IsRotateHandleHit(selectedText, point) || IsResizeHandleHit(selectedText, point)))
        {
            // Both grips use the Resize gesture, so the rotate hit is kept separately to choose
            // the handle afterwards.
            bool rotateHit = IsRotateHandleHit(selectedText, point);
            // Rotate grip double-click snaps back to 0° (the same double-click rule as hit targets).
            if (rotateHit && clicks >= 2 && TryResetRotationAt(point))
            {
                return true;
            }

            // BeginObjectPressGesture resets _arrowHandle to None, which is why the Rotate handle
            // is assigned after this call.
            BeginObjectPressGesture(
                selectedText,
                point,
                GestureKind.Resize);
            if (rotateHit)
            {
                _arrowHandle = ArrowHandle.Rotate;
            }

            return true;
        }

        // A press that misses every text block is left for the caller, for example to start a new
        // block.
        if (HitTestPointer(point) is not GaldaVio.Core.TextAnnotation text)
        {
            return false;
        }

        // A double-click opens the editor with the caret at the clicked character; a single press
        // selects and starts moving the block.
        if (clicks >= 2)
        {
            ClearGesture();
            BeginTextEdit(text, false, AnnotationCompositor.HitTestText(text, point), Snapshot());
            return true;
        }

        BeginObjectPressGesture(text, point, GestureKind.Move);
        return true;
    }

    private void BeginObjectPressGesture(AnnotationObject annotation, GaldaVio.Core.AnnotationPoint point, GestureKind kind)
    {
        // The selection counts as changed when another object was selected, several were selected,
        // or the base image was selected.
        bool selectionChanged = _editorState.SelectedId != annotation.Id ||
                                _editorState.SelectionCount != 1 ||
                                _editorState.BaseImageSelected;
        _editorState.SelectedId = annotation.Id;
        _editorState.BaseImageSelected = false;
        _gestureStart = point;
        _gestureCurrent = point;
        // The snapshot taken at press time is the undo baseline for whatever the gesture changes.
        _gestureBefore = Snapshot();
        _gestureKind = kind;
        _arrowHandle = ArrowHandle.None;
        // Mouse capture keeps move events arriving if the drag leaves the canvas.
        _canvas.Capture = true;
        if (selectionChanged)
        {
            // The inspector update is deferred to the end of the gesture, while layer styles
            // refresh at once.
            _inspectorSyncAfterGesture = true;
            RefreshLayerSelectionStyles();
        }

        BeginLivePreviewGesture();
        BeginTilt3DGesture();
        _canvas.Invalidate();
    }

    private static GaldaVio.Core.TextAnnotation ResizeTextFromCorner(
        GaldaVio.Core.TextAnnotation original,
        GaldaVio.Core.AnnotationPoint start,
        GaldaVio.Core.AnnotationPoint current)
    {
        // The text scales by how far the dragged corner moved along the block's original diagonal.
        GaldaVio.Core.AnnotationRect r = original.Bounds;
        // Width and height are floored at 1 so a degenerate block cannot cause a division by zero.
        double width = Math.Max(1, r.Width);
        double height = Math.Max(1, r.Height);
        double draggedWidth = r.Width + (current.X - start.X);
        double draggedHeight = r.Height + (current.Y - start.Y);
        // The dragged size is projected onto the original diagonal: a 200×100 block dragged by
        // (+50, +25) gives (250·200 + 125·100) / (200² + 100²) = 1.25, so 40 px text becomes 50
        // px.
        double projectedRatio = ((draggedWidth * width) + (draggedHeight * height)) / ((width * width) + (height * height));
        // The ratio floor of 0.01 keeps the size positive when the corner is dragged past the
        // opposite side; the size is then rounded to whole pixels and clamped to the text tool's
        // range.
        double size = Math.Round(ClampToolSize(EditorTool.Text, original.FontSizePixels * Math.Max(0.01, projectedRatio)));
        return ScaleTextToSize(original, ClampToolSize(EditorTool.Text, size));
    }

    // Scales the type to an exact size, keeping the block's turn anchor.
    private static GaldaVio.Core.TextAnnotation ScaleTextToSize(GaldaVio.Core.TextAnnotation text, double size)
    {
        // Non-finite, non-positive and effectively unchanged sizes return the same instance, so
        // callers can detect a no-op.
        if (!double.IsFinite(size) || size <= 0 || Math.Abs(size - text.FontSizePixels) < 0.001)
        {
            return text;
        }

        GaldaVio.Core.AnnotationRect r = text.Bounds;
        // Dividing by at least 0.1 guards against a zero font size; growing 20 px text to 30 px
        // gives a ratio of 1.5.
        double ratio = size / Math.Max(0.1, text.FontSizePixels);
        // A block that was not wrapping grows wide enough to keep its lines at the new size.
        GaldaVio.Core.TextAnnotation sized = text with { FontSizePixels = size };
        double width = Math.Max(1, r.Width * ratio);
        // A block at least as wide as its unwrapped text (with 2 px slack) counts as non-wrapping,
        // so its new width is raised to the unwrapped width at the new size.
        if (r.Width >= AnnotationCompositor.MeasureTextBlock(text, null).Width - 2)
        {
            width = Math.Max(width, AnnotationCompositor.MeasureTextBlock(sized, null).Width);
        }

        // Height is always remeasured at the chosen width, so wrapped lines determine it.
        double height = AnnotationCompositor.MeasureTextBlock(sized, width).Height;
        return (GaldaVio.Core.TextAnnotation)KeepTurnAnchor(text, sized with { Rect = new GaldaVio.Core.AnnotationRect(r.Left, r.Top, width, height) });
    }

    private void StartTextToolAt(GaldaVio.Core.AnnotationPoint point)
    {
        // The snapshot predates adding the block, so creation and typing become one undo step when
        // EndTextEdit compares against it.
        EditorSnapshot before = Snapshot();
        double size = GetToolDefaultSize(EditorTool.Text, 28);
        // The block starts empty at a 1×1 rect; the last dialog font is reused when set, otherwise
        // Inter.
        GaldaVio.Core.TextAnnotation text = new(
            Guid.NewGuid(),
            new GaldaVio.Core.AnnotationRect(point.X, point.Y, 1, 1),
            string.Empty,
            AnnotationTextDialog.LastFontFamily ?? "Inter",
            size,
            600,
            _editorState.DefaultColorBgra,
            null)
        {
            OpacityAlpha = _editorState.DefaultOpacityAlpha
        };
        (double width, double height) = AnnotationCompositor.MeasureTextBlock(text, null);
        // The block's left edge sits at the click and its measured empty-line height is centred
        // vertically on it.
        text = text with { Rect = new GaldaVio.Core.AnnotationRect(point.X, point.Y - (height / 2), width, height) };
        text = (GaldaVio.Core.TextAnnotation)OnPressedDevicePlane(text);
        // The new block is appended at the end of the object list.
        _document = _document with { Objects = _document.Objects.Append(text).ToArray() };
        RefreshLayersPanel(true);
        // isNew turns on hugging and makes EndTextEdit count this as a text tool use if the
        // document ends up changed.
        BeginTextEdit(text, true, 0, before);
        SyncInspector();
    }

    private void BeginTextEdit(GaldaVio.Core.TextAnnotation text, bool isNew, int caret, EditorSnapshot before)
    {
        // Any edit already in progress is committed first, so only one block is edited at a time.
        EndTextEdit();
        EnsureTextEditBox();
        _textEditId = text.Id;
        _textEditOriginal = text;
        _textEditBefore = before;
        _textEditIsNew = isNew;
        // A new block hugs its text while typing.
        _textEditHugs = isNew;
        _editorState.SelectedId = text.Id;
        _editorState.BaseImageSelected = false;
        _gestureKind = GestureKind.None;
        BeginLivePreviewGesture();
        // The syncing flag makes OnTextEditChanged ignore the text load below, so opening a block
        // does not refit it.
        _textEditSyncing = true;
        try
        {
            _textEditBox.Text = text.Text;
            // The caret is clamped because HitTestText or callers may pass an index past the
            // text's end.
            _textEditBox.SelectionStart = Math.Clamp(caret, 0, text.Text.Length);
            _textEditBox.SelectionLength = 0;
        }
        finally
        {
            _textEditSyncing = false;
        }

        _textEditBox.Focus();
        // The pending flag is set before RestartTextCaret so the timer starts at the 60 ms polling
        // rate.
        _textEditRenderPending = true;
        RestartTextCaret();
        RefreshLayerSelectionStyles();
        _canvas.Invalidate();
    }

    private void EnsureTextEditBox()
    {
        // The box and timer are created once and reused for every later edit.
        if (_textEditBox is not null)
        {
            return;
        }

        // The box sits far outside the visible canvas; it only supplies keyboard input, caret and
        // selection, while the canvas draws the text itself.
        _textEditBox = new TextBox
        {
            Multiline = true,
            AcceptsReturn = true,
            AcceptsTab = false,
            WordWrap = false,
            BorderStyle = BorderStyle.None,
            Bounds = new Rectangle(-4000, -4000, 200, 40),
            TabStop = false,
            AccessibleName = "Text",
            AccessibleDescription = "Type the annotation text. Escape or Ctrl+Enter finishes.",
        };
        _textEditBox.TextChanged += (_, _) => OnTextEditChanged();
        _textEditBox.KeyDown += TextEditBoxKeyDown;
        _textEditBox.KeyUp += (_, _) => OnTextEditCaretMoved();
        _textEditBox.MouseUp += (_, _) => OnTextEditCaretMoved();
        // The check is posted with BeginInvoke so focus has settled; the edit ends only if focus
        // really left and no drag selection or quick-style hold is keeping it.
        _textEditBox.LostFocus += (_, _) => BeginInvoke(new Action(() =>
        {
            if (TextEditActive &&
                _textEditBox is not null &&
                !_textEditBox.Focused &&
                _textEditDragAnchor is null &&
                !_quickStyleHoldsTextEdit)
            {
                EndTextEdit();
            }
        }));
        _canvas.Controls.Add(_textEditBox);
        _textCaretTimer = new System.Windows.Forms.Timer { Interval = 530 };
        // While a render is pending each tick retries it instead of blinking; once the render goes
        // through, the interval returns to 530 ms.
        _textCaretTimer.Tick += (_, _) =>
        {
            if (_textEditRenderPending)
            {
                QueueTextEditRender();
                if (_textEditRenderPending)
                {
                    return; // still pending — keep polling
                }

                _textCaretTimer.Interval = 530;
                return; // back to the normal blink rate
            }

            _textCaretOn = !_textCaretOn;
            InvalidateTextEdit();
        };
    }

    private void TextEditBoxKeyDown(object? sender, KeyEventArgs eventArgs)
    {
        // Escape or Ctrl+Enter commits; suppressing the key press keeps Ctrl+Enter from inserting
        // a line break.
        if (eventArgs.KeyCode == Keys.Escape || (eventArgs.KeyCode == Keys.Enter && eventArgs.Control))
        {
            eventArgs.Handled = true;
            eventArgs.SuppressKeyPress = true;
            EndTextEdit();
            _canvas.Focus();
        }
        else
        {
            if (eventArgs.KeyCode == Keys.Tab)
            {
                eventArgs.SuppressKeyPress = true; // the box has TabStop off; don't beep/insert
            }

            // The caret update is posted because at KeyDown the box has not yet moved its caret.
            BeginInvoke(new Action(OnTextEditCaretMoved));
        }
    }

    private void OnTextEditChanged()
    {
        // Changes made while loading text, with no active block, or without a box are ignored.
        if (_textEditSyncing || EditingText is not { } text || _textEditBox is null)
        {
            return;
        }

        // The block refits to its content as the user types.
        GaldaVio.Core.TextAnnotation fitted = FitTextBlock(text with { Text = _textEditBox.Text });
        // The record comparison skips redrawing when the refitted block equals the current one.
        if (fitted == text)
        {
            return;
        }

        // The inspector is left alone while typing; EndTextEdit syncs it once at the end.
        ReplaceObject(fitted, syncInspector: false);
        QueueTextEditRender();
        RestartTextCaret();
        _canvas.Invalidate();
    }

    private void OnTextEditCaretMoved()
    {
        if (!TextEditActive)
        {
            return;
        }

        RestartTextCaret();
        InvalidateTextEdit();
    }

    // The width the block wants: its natural width while hugging; otherwise the natural width
    // capped at the crop's right edge, but never narrower than the drawn width.
    private GaldaVio.Core.TextAnnotation FitTextBlock(GaldaVio.Core.TextAnnotation text)
    {
        GaldaVio.Core.AnnotationRect r = text.Rect.Normalize();
        // Without hugging, the width is the natural width capped at the crop's right edge but
        // never below the current width: left 100, width 150, crop right 400 and natural 500 gives
        // 300, while natural 100 keeps 150.
        double width = _textEditHugs ? AnnotationCompositor.MeasureTextBlock(text, null).Width :
            Math.Max(r.Width, Math.Min(AnnotationCompositor.MeasureTextBlock(text, null).Width, Math.Max(r.Width, _document.CropBounds.Right - r.Left)));
        double height = AnnotationCompositor.MeasureTextBlock(text, width).Height;
        return (GaldaVio.Core.TextAnnotation)KeepTurnAnchor(text, text with { Rect = new GaldaVio.Core.AnnotationRect(r.Left, r.Top, width, height) });
    }

    private void QueueTextEditRender()
    {
        if (_textEditOriginal is null || EditingText is not { } current)
        {
            return;
        }

        QueueLivePreviewRender(_textEditOriginal, current);
        // The pending flag stays set while no live preview bitmap exists yet, so the caret timer
        // keeps retrying every 60 ms.
        _textEditRenderPending = _livePreviewBitmap is null;
    }

    // The caret restarts lit; it polls faster while the edit render is still pending.
    private void RestartTextCaret()
    {
        _textCaretOn = true;
        if (_textCaretTimer is null)
        {
            return;
        }

        _textCaretTimer.Stop();
        // The timer is restarted so the full blink interval begins lit after every caret move.
        _textCaretTimer.Interval = _textEditRenderPending ? 60 : 530;
        _textCaretTimer.Start();
    }

    private void InvalidateTextEdit()
    {
        if (EditingText is null)
        {
            return;
        }

        // Only the block's client rect is invalidated, padded by 8 DIPs (12 px at 144 DPI) for the
        // caret and frame drawn around it.
        Rectangle r = SourceRectToClient(EditingText.VisualBounds, GetImageDisplayRect());
        int pad = (int)Math.Ceiling(8.0f * _canvas.DeviceDpi / 96.0f);
        r.Inflate(pad, pad);
        _canvas.Invalidate(r);
    }

    private void EndTextEdit()
    {
        // Calling this with no active edit does nothing, so BeginTextEdit and focus loss can call
        // it freely.
        if (_textEditId is not { } id)
        {
            return;
        }

        // The undo baseline and the new flag are read before the fields are cleared, which makes
        // EditingText return null from here on.
        EditorSnapshot? before = _textEditBefore;
        bool isNew = _textEditIsNew;
        _textEditId = null;
        _textEditOriginal = null;
        _textEditBefore = null;
        _textEditDragAnchor = null;
        _textEditRenderPending = false;
        _textCaretTimer?.Stop();
        // keepUntilFullRender keeps the preview on screen until the full render replaces it.
        EndLivePreviewGesture(keepUntilFullRender: true);
        // A block left empty or whitespace-only is deleted, and a selection pointing at it falls
        // back to the base image.
        if (_document.Objects.FirstOrDefault(annotation => annotation.Id == id) is GaldaVio.Core.TextAnnotation edited &&
            string.IsNullOrWhiteSpace(edited.Text))
        {
            _document = _document with { Objects = _document.Objects.Where(annotation => annotation.Id != id).ToArray() };
            if (_editorState.SelectedId == id)
            {
                _editorState.SelectedId = null;
                _editorState.BaseImageSelected = true;
            }

            RefreshLayersPanel(true);
        }

        // Undo is recorded only when the document differs from the pre-edit snapshot; a new block
        // removed for being blank leaves them equal and records nothing.
        if (before is { } originalBefore && !SnapshotsEqual(originalBefore, Snapshot()))
        {
            RecordUndo(originalBefore);
            if (isNew)
            {
                RecordEditorToolUsage(EditorTool.Text);
            }
        }

        // The full preview render is queued after the document has reached its final state.
        QueuePreviewRender(false);
        SyncInspector();
        _canvas.Invalidate();
    }

    private TextEditZone GetTextEditZone(GaldaVio.Core.TextAnnotation text, GaldaVio.Core.AnnotationPoint point)
    {
        GaldaVio.Core.AnnotationRect bounds = text.Bounds.Normalize();
        // Hit testing happens in the block's unrotated frame, so the zones follow a turned block's
        // outline.
        point = text.ToLocal(point); // tilted blocks are hugged in their own frame
        // Within 3 DIPs of the box is Inside and places the caret; the band out to 14 DIPs is the
        // Frame, which moves the block.
        if (bounds.Contains(point, GetSourceHitTolerance(3)))
        {
            return TextEditZone.Inside;
        }

        return bounds.Contains(point, GetSourceHitTolerance(14))
            ? TextEditZone.Frame
            : TextEditZone.Outside;
    }

    private bool TryTextEditMouseDown(MouseEventArgs eventArgs)
    {
        if (!TextEditActive || eventArgs.Button != MouseButtons.Left || EditingText is not { } text)
        {
            return false;
        }

        // A press that cannot be mapped to source space falls through to the outside branch and
        // commits the edit.
        if (TryPressClientToSource(eventArgs.Location, out GaldaVio.Core.AnnotationPoint point))
        {
            TextEditZone zone = GetTextEditZone(text, point);
            if (zone == TextEditZone.Frame)
            {
                // Frame hit: leave edit mode and drag (or select) the block itself.
                Guid frameId = text.Id;
                // The id is kept because EndTextEdit may delete a blank block; if it is gone, no
                // move starts but the press is still consumed.
                EndTextEdit();
                _canvas.Focus();
                if (_document.Objects.FirstOrDefault(annotation => annotation.Id == frameId) is GaldaVio.Core.TextAnnotation restored)
                {
                    BeginObjectPressGesture(restored, point, GestureKind.Move);
                }

                return true;
            }

            if (zone == TextEditZone.Inside)
            {
                // Character index under the pointer, in the block's text, which is the same string
                // the TextBox holds.
                int caret = AnnotationCompositor.HitTestText(text, point);
                if (eventArgs.Clicks >= 2)
                {
                    SelectTextWordAt(caret);
                }
                else
                {
                    // Shift-click extends from the current selection anchor; a drag selects live.
                    int anchorIndex = Control.ModifierKeys.HasFlag(Keys.Shift) ? TextSelectionAnchor() : caret;
                    SetTextSelection(anchorIndex, caret);
                    // The drag anchor keeps the edit alive through focus loss and lets mouse moves
                    // extend the selection.
                    _textEditDragAnchor = anchorIndex;
                }

                _textEditBox?.Focus();
                return true;
            }
        }

        // Outside the block: commit the text. With the Text tool active the press is consumed,
        // unless it lands on another text block.
        bool textToolArming = _editorState.Tool == EditorTool.Text;
        EndTextEdit();
        return textToolArming && (!TryPressClientToSource(eventArgs.Location, out GaldaVio.Core.AnnotationPoint otherPoint) || HitTestPointer(otherPoint) is not GaldaVio.Core.TextAnnotation);
    }

    // While editing, the cursor follows what a press at the pointer will do: an I-beam over the
    // block, move over its frame, default outside; otherwise the Pointer and Text tools show
    // grip cursors.
    private void UpdateCanvasHoverCursor(Point location)
    {
        // The cursor stays default during tilt 3D editing and off the image.
        Cursor cursor = Cursors.Default;
        if (!Tilt3DEditActive && TryClientToSource(location, out GaldaVio.Core.AnnotationPoint source, clampToContentBounds: false))
        {
            if (TextEditActive && EditingText is { } editing)
            {
                TextEditZone zone = GetTextEditZone(editing, source);
                cursor = zone == TextEditZone.Frame ? Cursors.SizeAll : zone == TextEditZone.Inside ? Cursors.IBeam : Cursors.Default;
            }
            else if (_editorState.Tool == EditorTool.Select || _editorState.Tool == EditorTool.Text)
            {
                // The rotate grip shows the hand cursor for any shape under the Select tool, but
                // only for text blocks under the Text tool.
                if ((IsMultiSelection ? null : GetSelected()) is { } selected &&
                    (_editorState.Tool == EditorTool.Select ||
                     selected is GaldaVio.Core.TextAnnotation) &&
                    IsRotateHandleHit(selected, source))
                {
                    cursor = Cursors.Hand;
                }
                else if (!IsMultiSelection && GetSelected() is { } selectedForGrip && selectedForGrip is not ArrowAnnotation && (_editorState.Tool == EditorTool.Select || selectedForGrip is GaldaVio.Core.TextAnnotation) && IsResizeHandleHit(selectedForGrip, source))
                {
                    cursor = Cursors.SizeNWSE;
                }
                else if (_editorState.Tool == EditorTool.Text)
                {
                    // Under the Text tool, the move cursor over a text block shows that a press
                    // moves it; the I-beam shows elsewhere.
                    cursor = HitTest(source) is GaldaVio.Core.TextAnnotation
                        ? Cursors.SizeAll
                        : Cursors.IBeam;
                }
            }
        }

        // The cursor is assigned only when it differs from the current one.
        if (_canvas.Cursor != cursor)
        {
            _canvas.Cursor = cursor;
        }
    }

    // Native text-box mouse handling: press sets the caret / a selection anchor (plus
    // Shift/double-click word selection), move extends a live drag selection, up releases it.
    private bool TryTextEditMouseMove(MouseEventArgs eventArgs)
    {
        // Returns true for as long as a drag selection is active, even when no button is reported,
        // so the caller skips its own move handling.
        if (!TextEditActive || _textEditDragAnchor is not { } anchor || EditingText is not { } text)
        {
            return false;
        }

        if (eventArgs.Button == MouseButtons.Left && TryGestureClientToSource(eventArgs.Location, out GaldaVio.Core.AnnotationPoint point))
        {
            SetTextSelection(anchor, AnnotationCompositor.HitTestText(text, point));
        }

        return true;
    }

    private bool TryTextEditMouseUp()
    {
        if (!TextEditActive)
        {
            return false;
        }

        // Releasing the anchor ends the drag, letting focus loss end the edit again.
        _textEditDragAnchor = null;
        _textEditBox?.Focus(); // restore keyboard focus (it may be mid-drag on the canvas)
        return true;
    }

    /// <summary>
    /// The current selection's start position serves as the anchor for Shift-click extension.
    /// </summary>
    private int TextSelectionAnchor() => _textEditBox is null ? 0 : _textEditBox.SelectionStart;

    // A caret at the anchor, or the selected range between anchor and caret.
    private void SetTextSelection(int anchor, int caret)
    {
        if (_textEditBox is null)
        {
            return;
        }

        // The TextBox selection has no direction, so the lower index is the start: anchor 8 with
        // caret 3 selects characters 3 to 8.
        int start = Math.Min(anchor, caret);
        _textEditBox.Select(start, Math.Abs(caret - anchor));
        RestartTextCaret(); // the selection replaces the blink; keep it lit during drags
        InvalidateTextEdit();
    }

    private void SelectTextWordAt(int index)
    {
        if (_textEditBox is null)
        {
            return;
        }

        string value = _textEditBox.Text;
        // The scan widens in both directions over letters and digits; in "hello world" index 7
        // selects "world", and an index on a space between non-word characters gives an empty
        // selection.
        int start = Math.Clamp(index, 0, value.Length);
        int end = start;
        while (start > 0 && char.IsLetterOrDigit(value[start - 1]))
        {
            start--;
        }

        while (end < value.Length && char.IsLetterOrDigit(value[end]))
        {
            end++;
        }

        SetTextSelection(start, end);
    }
}
