/*
 * Lets the user edit a zoom keyframe's area by dragging on the preview, and draws the overlay for
 * that edit. A press starts the drag and opens an edit-history gesture, each move applies a new
 * focus and scale through ApplyStudioZoomArea, and release commits the gesture while Escape-style
 * cancel discards it. The shared drag fields carry the state from the press to later moves: the
 * grabbed part, keyframe id, anchor, grab offset, pan start and a changed flag. The same hit test
 * drives both the drag mode and the cursor, and the hint text tracks whether the playhead sits on
 * an existing zoom.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Vortice.Direct3D11;
using Vortice.DXGI;
using MFMediaType = Vortice.MediaFoundation.IMFMediaType;
using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm : ModernChromeForm
{
  /// <summary>
  /// With a device frame enabled, any press starts a pan: the anchor keeps the focus at press time
  /// and the pan start keeps the pointer pixel, so each move is measured from the press and not
  /// from the last move. Otherwise the press is hit-tested against the area.
  /// </summary>
  private void BeginStudioZoomAreaDrag(Point location)
  {
    if (!TryGetStudioZoomAreaKeyframe(out RecordingCameraKeyframe keyframe))
    {
      return;
    }

    if (_state.Device.Enabled)
    {
      BeginRecordingEditHistoryGesture();
      _zoomAreaDragChanged = false;
      _zoomAreaDrag = StudioZoomAreaPart.Pan;
      _zoomAreaDragKeyframeId = keyframe.Id;
      _zoomAreaDragAnchor = (keyframe.FocusX, keyframe.FocusY);
      _zoomAreaPanStart = location;
      _preview.Capture = true;
      _preview.Cursor = Cursors.SizeAll;
      return;
    }

    StudioZoomAreaPart part = HitStudioZoomArea(location, keyframe);
    if (part == StudioZoomAreaPart.None
        || !TryMapPreviewPointToStudioZoomSpace(
          location, StudioZoomIsOnDevice(keyframe), true, out double x, out double y))
    {
      return;
    }

    BeginRecordingEditHistoryGesture();
    _zoomAreaDragChanged = false;
    // A click outside the area first recenters it on the pointer at the same scale, then reloads
    // the keyframe so the offset is taken from the stored, normalized focus, and the drag
    // continues as an Inside move.
    if (part == StudioZoomAreaPart.Outside)
    {
      _zoomAreaDragChanged = ApplyStudioZoomArea(keyframe.Id, x, y, keyframe.Scale);
      TryGetStudioZoomAreaKeyframe(out keyframe);
      part = StudioZoomAreaPart.Inside;
    }

    // The anchor is the corner opposite the grabbed one and stays fixed while resizing. For
    // example, focus (0.5, 0.5) at scale 2 gives half extent 0.25, so grabbing TopLeft anchors at
    // (0.75, 0.75).
    double halfExtent = 0.5d / keyframe.Scale;
    _zoomAreaDrag = part;
    _zoomAreaDragKeyframeId = keyframe.Id;
    _zoomAreaDragOffset = (x - keyframe.FocusX, y - keyframe.FocusY);
    _zoomAreaDragAnchor = part switch
    {
      StudioZoomAreaPart.TopLeft => (keyframe.FocusX + halfExtent, keyframe.FocusY + halfExtent),
      StudioZoomAreaPart.TopRight => (keyframe.FocusX - halfExtent, keyframe.FocusY + halfExtent),
      StudioZoomAreaPart.BottomRight => (keyframe.FocusX - halfExtent, keyframe.FocusY - halfExtent),
      StudioZoomAreaPart.BottomLeft => (keyframe.FocusX + halfExtent, keyframe.FocusY - halfExtent),
      _ => (keyframe.FocusX, keyframe.FocusY)
    };
    _preview.Capture = true;
    _preview.Cursor = CursorForStudioZoomAreaPart(part);
  }

  /// <summary>
  /// Returns true whenever a drag is active, even when nothing could be applied, so the caller
  /// treats the move as consumed; returns false only when no drag is active.
  /// </summary>
  private bool UpdateStudioZoomAreaDrag(Point location)
  {
    if (_zoomAreaDrag == StudioZoomAreaPart.None)
    {
      return false;
    }

    if (_zoomAreaDrag == StudioZoomAreaPart.Pan)
    {
      RecordingCameraKeyframe? keyframe = _state.CameraTrack.Keyframes
        .FirstOrDefault(item => item.Id == _zoomAreaDragKeyframeId);
      if (keyframe is not null && TryGetStudioPreviewFrameBounds(out RectangleF bounds)
                                 && bounds.Width > 0f && bounds.Height > 0f)
      {
        // Pointer travel in pixels becomes a fraction of the frame, then is divided by the scale
        // (at least 1) so the view tracks the zoomed image. Example: frame width 800, drag right
        // 80 px at scale 2 gives 0.1 / 2 = 0.05, so focus X moves 0.05 below the anchor.
        double amount = Math.Max(1d, keyframe.Scale);
        if (ApplyStudioZoomArea(
            keyframe.Id,
            _zoomAreaDragAnchor.X - ((location.X - _zoomAreaPanStart.X) / (double)bounds.Width) / amount,
            _zoomAreaDragAnchor.Y - ((location.Y - _zoomAreaPanStart.Y) / (double)bounds.Height) / amount,
            keyframe.Scale))
        {
          _zoomAreaDragChanged = true;
          QueueStudioPreview();
        }
      }

      return true;
    }

    RecordingCameraKeyframe? anchored = _state.CameraTrack.Keyframes
      .FirstOrDefault(item => item.Id == _zoomAreaDragKeyframeId);
    if (anchored is null || !TryMapPreviewPointToStudioZoomSpace(
          location, StudioZoomIsOnDevice(anchored), true, out double pointerX, out double pointerY))
    {
      return true;
    }

    // Subtracting the grab offset keeps the point under the pointer fixed instead of snapping the
    // area's center to it.
    if (_zoomAreaDrag == StudioZoomAreaPart.Inside)
    {
      _zoomAreaDragChanged |= ApplyStudioZoomArea(
        anchored.Id,
        pointerX - _zoomAreaDragOffset.X,
        pointerY - _zoomAreaDragOffset.Y,
        anchored.Scale);
      return true;
    }

    (double fixedX, double fixedY) = _zoomAreaDragAnchor;
    // The signs point from the fixed anchor toward the dragged corner: -1 for left or top corners,
    // +1 for right or bottom ones.
    double horizontal = _zoomAreaDrag is StudioZoomAreaPart.TopLeft or StudioZoomAreaPart.BottomLeft
      ? -1d
      : 1d;
    double vertical = _zoomAreaDrag is StudioZoomAreaPart.TopLeft or StudioZoomAreaPart.TopRight
      ? -1d
      : 1d;
    double maximumScale = StudioZoomAreaMaximum(anchored);
    double minimumExtent = 1d / maximumScale;
    // This is the room from the anchor to the frame edge in the drag direction, taking the tighter
    // axis so the square area stays inside the 0 to 1 range.
    double outerExtent = Math.Min(horizontal > 0 ? 1d - fixedX : fixedX, vertical > 0 ? 1d - fixedY : fixedY);
    // The larger axis distance wins, so the area stays square and follows whichever axis the
    // pointer leads. The outer Max keeps the upper bound at least the lower one, because
    // Math.Clamp throws when min exceeds max.
    double requestedExtent = Math.Clamp(
      Math.Max((pointerX - fixedX) * horizontal, (pointerY - fixedY) * vertical),
      minimumExtent,
      Math.Max(minimumExtent, Math.Min(outerExtent, 1d / StudioZoomAreaMinimumScale)));
    // The scale is rounded to two decimals and the extent is recomputed from it, so the area
    // matches the value shown in the badge. Example, if the clamps leave it unchanged: anchor
    // (0.75, 0.75) with TopLeft dragged to (0.3, 0.35) gives extent 0.45, scale 2.22, extent
    // 0.4505, and focus 0.75 - 0.2252 ≈ 0.5248.
    double scale = Math.Round(Math.Clamp(
      1d / requestedExtent,
      StudioZoomAreaMinimumScale,
      maximumScale), 2);
    requestedExtent = 1d / scale;
    _zoomAreaDragChanged |= ApplyStudioZoomArea(
      anchored.Id,
      fixedX + horizontal * requestedExtent / 2d,
      fixedY + vertical * requestedExtent / 2d,
      scale);
    return true;
  }

  /// <summary>
  /// Only a left-button release ends the drag. It applies the release point first. The moved flag
  /// must be read before the drag part is reset: it is true for corner resizes, which report the
  /// scale, and false for Inside and Pan, which report a move.
  /// </summary>
  private bool EndStudioZoomAreaDrag(MouseEventArgs eventArgs)
  {
    if (_zoomAreaDrag == StudioZoomAreaPart.None
        || eventArgs.Button != MouseButtons.Left)
    {
      return false;
    }

    UpdateStudioZoomAreaDrag(eventArgs.Location);
    bool moved = _zoomAreaDrag is not (StudioZoomAreaPart.Inside or StudioZoomAreaPart.Pan);
    bool changed = _zoomAreaDragChanged;
    _zoomAreaDrag = StudioZoomAreaPart.None;
    _zoomAreaDragChanged = false;
    _preview.Capture = false;
    // Retiming runs before the gesture is committed, so its recorded mutation joins the same
    // history step as the drag.
    if (changed)
    {
      RetimeStudioZoomForItsArea(_zoomAreaDragKeyframeId);
    }

    CommitRecordingEditHistoryGesture();
    SynchronizeStudioZoomToggleFromState();
    UpdateStudioTimelineFromState();
    RefreshStudioZoomInspector();
    QueueStudioPreview();
    _preview.Invalidate();
    _preview.Cursor = ResolveStudioZoomToolCursor(eventArgs.Location);
    if (changed
        && _state.CameraTrack.Keyframes.FirstOrDefault(item => item.Id == _zoomAreaDragKeyframeId)
          is RecordingCameraKeyframe created)
    {
      _status.Text = moved ? $"Zoom {created.Scale:0.00}×." : "Zoom area moved.";
    }

    return true;
  }

  /// <summary>
  /// Clears the drag state and cancels the history gesture without retiming. Returns false when no
  /// drag is active.
  /// </summary>
  private bool CancelStudioZoomAreaDrag()
  {
    if (_zoomAreaDrag == StudioZoomAreaPart.None)
    {
      return false;
    }

    _zoomAreaDrag = StudioZoomAreaPart.None;
    _zoomAreaDragChanged = false;
    _preview.Capture = false;
    CancelRecordingEditHistoryGesture();
    UpdateStudioTimelineFromState();
    RefreshStudioZoomInspector();
    QueueStudioPreview();
    _preview.Invalidate();
    _status.Text = "Zoom change canceled.";
    return true;
  }

  /// <summary>
  /// Works on a copy of the keyframes and replaces the track only when something differs. The exact
  /// equality check returns false for a no-op, which keeps the callers' changed flags accurate. The
  /// edited keyframe is marked Manual.
  /// </summary>
  private bool ApplyStudioZoomArea(Guid keyframeId, double x, double y, double scale)
  {
    RecordingCameraKeyframe[] keyframes = _state.CameraTrack.Keyframes.ToArray();
    int index = Array.FindIndex(keyframes, item => item.Id == keyframeId);
    if (index < 0)
    {
      return false;
    }

    RecordingCameraKeyframe keyframe = keyframes[index];
    (double normalizedX, double normalizedY) = ResolveNormalizedZoomCenter(x, y, scale);
    if (keyframe.FocusX == normalizedX && keyframe.FocusY == normalizedY && keyframe.Scale == scale)
    {
      return false;
    }

    // The old bounds are captured before the keyframe is replaced, so the old outline's pixels are
    // repainted along with the new ones.
    Rectangle originalTravelBounds = ResolveStudioZoomAreaRepaintBounds(keyframe);
    keyframes[index] = keyframe with
    {
      FocusX = normalizedX,
      FocusY = normalizedY,
      Scale = scale,
      Origin = RecordingCameraKeyframeOrigin.Manual
    };
    // A segment led by this keyframe may have a reset keyframe. That keyframe takes the same focus
    // but keeps its own scale, so the zoom moves out from the same spot.
    RecordingCameraSegment? segment = _state.CameraTrack
      .BuildSegments(_source.Duration100Nanoseconds)
      .FirstOrDefault(item => item.PrimaryKeyframeId == keyframeId);
    int resetIndex = segment?.ResetKeyframeId is Guid resetId
      ? Array.FindIndex(keyframes, item => item.Id == resetId)
      : -1;
    if (resetIndex >= 0)
    {
      keyframes[resetIndex] = keyframes[resetIndex] with { FocusX = normalizedX, FocusY = normalizedY };
    }

    RecordRecordingEditMutation();
    _state = _state.WithCameraKeyframes(keyframes);
    _preview.Invalidate(Rectangle.Union(originalTravelBounds, ResolveStudioZoomAreaRepaintBounds(keyframes[index])));
    return true;
  }

  /// <summary>
  /// Reapplies the motion profile to the segment holding the keyframe, using that keyframe's Speed,
  /// on a list copy that then replaces the track. It does nothing if the segment or keyframe is not
  /// found.
  /// </summary>
  private void RetimeStudioZoomForItsArea(Guid keyframeId)
  {
    RecordingCameraSegment? segment = _state.CameraTrack
      .BuildSegments(_source.Duration100Nanoseconds)
      .FirstOrDefault(item => item.KeyframeIds.Contains(keyframeId));
    var keyframes = _state.CameraTrack.Keyframes.ToList();
    int index = keyframes.FindIndex(item => item.Id == keyframeId);
    if (segment is null || index < 0)
    {
      return;
    }

    ApplyStudioZoomMotionProfile(keyframes, segment, keyframes[index].Speed, true);
    RecordRecordingEditMutation();
    _state = _state.WithCameraKeyframes(keyframes);
  }

  /// <summary>
  /// Returns Pan in device mode while editing focus. It returns None when not editing focus, when
  /// previewing the zoom, or when the area cannot be mapped to the preview.
  /// </summary>
  private StudioZoomAreaPart HitStudioZoomArea(Point location, RecordingCameraKeyframe keyframe)
  {
    if (_editingZoomFocus && !_previewZoomDuringFocusEdit && _state.Device.Enabled)
    {
      return StudioZoomAreaPart.Pan;
    }

    if (!_editingZoomFocus || _previewZoomDuringFocusEdit
                           || !TryMapStudioZoomArea(keyframe, out PointF[] corners))
    {
      return StudioZoomAreaPart.None;
    }

    // The grab radius is given in DIPs and scaled by DPI, so at 144 DPI the factor is 1.5. The
    // variable holds a squared distance and shrinks to each closer match, so the nearest corner
    // wins when handles overlap.
    float grabDip = StudioZoomAreaGrabDip * DeviceDpi / 96f;
    float grabRadius = grabDip * grabDip;
    StudioZoomAreaPart part = StudioZoomAreaPart.Outside;
    for (int index = 0; index < corners.Length; index++)
    {
      float dx = location.X - corners[index].X;
      float dy = location.Y - corners[index].Y;
      if (dx * dx + dy * dy <= grabRadius)
      {
        grabRadius = dx * dx + dy * dy;
        // The lookup table is indexed in the corner order produced by TryMapStudioZoomQuad.
        part = StudioZoomAreaCorners[index];
      }
    }

    if (part != StudioZoomAreaPart.Outside)
    {
      return part;
    }

    // The interior test uses the same clamped half extent as the drawn outline, so the hit area
    // matches what is shown.
    double halfExtent = 0.5d / Math.Clamp(keyframe.Scale, 1d, StudioZoomAreaMaximum(keyframe));
    return TryMapPreviewPointToStudioZoomSpace(
             location, StudioZoomIsOnDevice(keyframe), false, out double x, out double y)
           && Math.Abs(x - keyframe.FocusX) <= halfExtent
           && Math.Abs(y - keyframe.FocusY) <= halfExtent
      ? StudioZoomAreaPart.Inside
      : StudioZoomAreaPart.Outside;
  }

  private Cursor ResolveStudioZoomToolCursor(Point location)
  {
    return TryGetStudioZoomAreaKeyframe(out RecordingCameraKeyframe keyframe)
      ? CursorForStudioZoomAreaPart(HitStudioZoomArea(location, keyframe))
      : CrosshairCursor.For(_preview);
  }

  private Cursor CursorForStudioZoomAreaPart(StudioZoomAreaPart part)
  {
    return part switch
    {
      StudioZoomAreaPart.Inside or StudioZoomAreaPart.Pan => Cursors.SizeAll,
      StudioZoomAreaPart.TopLeft or StudioZoomAreaPart.BottomRight => Cursors.SizeNWSE,
      StudioZoomAreaPart.TopRight or StudioZoomAreaPart.BottomLeft => Cursors.SizeNESW,
      _ => CrosshairCursor.For(_preview)
    };
  }

  /// <summary>
  /// The area is a square centered on the focus with side 1/scale. The scale is clamped to between
  /// 1 and the maximum, so the square never grows beyond the full frame.
  /// </summary>
  private bool TryMapStudioZoomArea(RecordingCameraKeyframe keyframe, out PointF[] corners)
  {
    double halfExtent = 0.5d / Math.Clamp(keyframe.Scale, 1d, StudioZoomAreaMaximum(keyframe));
    return TryMapStudioZoomQuad(
      keyframe.FocusX - halfExtent,
      keyframe.FocusY - halfExtent,
      keyframe.FocusX + halfExtent,
      keyframe.FocusY + halfExtent,
      StudioZoomIsOnDevice(keyframe),
      out corners);
  }

  /// <summary>
  /// Corners come out in the order top-left, top-right, bottom-right, bottom-left. The &amp;&amp;
  /// chain stops at the first point that fails to map.
  /// </summary>
  private bool TryMapStudioZoomQuad(
    double left,
    double top,
    double right,
    double bottom,
    bool onDevice,
    out PointF[] corners)
  {
    corners =
    [
      new PointF(), new PointF(), new PointF(), new PointF()
    ];
    return TryMapStudioZoomSpacePointToPreview(left, top, onDevice, out corners[0])
           && TryMapStudioZoomSpacePointToPreview(right, top, onDevice, out corners[1])
           && TryMapStudioZoomSpacePointToPreview(right, bottom, onDevice, out corners[2])
           && TryMapStudioZoomSpacePointToPreview(left, bottom, onDevice, out corners[3]);
  }

  /// <summary>
  /// The margin covers the handle circles and pen widths that extend past the outline. If the area
  /// cannot be mapped, the whole client area is repainted.
  /// </summary>
  private Rectangle ResolveStudioZoomAreaRepaintBounds(RecordingCameraKeyframe keyframe)
  {
    if (!TryMapStudioZoomArea(keyframe, out PointF[] corners))
    {
      return _preview.ClientRectangle;
    }

    int margin = (int)Math.Ceiling(15f * DeviceDpi / 96f);
    return Rectangle.FromLTRB(
      (int)Math.Floor(corners.Min(point => point.X)) - margin,
      (int)Math.Floor(corners.Min(point => point.Y)) - margin,
      (int)Math.Ceiling(corners.Max(point => point.X)) + margin,
      (int)Math.Ceiling(corners.Max(point => point.Y)) + margin);
  }

  /// <summary>
  /// Nothing is drawn in device mode, where dragging pans instead of showing an area.
  /// </summary>
  private void DrawStudioZoomAreaEditor(Graphics graphics)
  {
    if (!TryGetStudioZoomAreaKeyframe(out RecordingCameraKeyframe keyframe)
        || _state.Device.Enabled
        || !TryMapStudioZoomArea(keyframe, out PointF[] corners)
        || !TryMapStudioZoomQuad(
          0d, 0d, 1d, 1d, StudioZoomIsOnDevice(keyframe), out PointF[] frame))
    {
      return;
    }

    float dpiScale = DeviceDpi / 96f;
    graphics.SmoothingMode = SmoothingMode.AntiAlias;
    // Putting the frame and the area in one path with Alternate fill leaves their overlap
    // unfilled, so only the frame outside the area is dimmed.
    using (var outside = new GraphicsPath(System.Drawing.Drawing2D.FillMode.Alternate))
    {
      outside.AddPolygon(frame);
      outside.AddPolygon(corners);
      using var dim = new SolidBrush(Color.FromArgb(StudioPopoverOpenMs, 0, 0, 0));
      graphics.FillPath(dim, outside);
    }

    // The wider translucent pen is drawn first so the white outline sits on a dark edge and stays
    // visible over bright video.
    using var shadow = new Pen(Color.FromArgb(110, 0, 0, 0), 3f * dpiScale);
    using var outline = new Pen(Color.White, 1.5f * dpiScale);
    graphics.DrawPolygon(shadow, corners);
    graphics.DrawPolygon(outline, corners);
    float radius = 5f * dpiScale;
    using var fill = new SolidBrush(Color.White);
    using var accent = new Pen(_theme.Accent, 1.5f * dpiScale);
    foreach (PointF point in corners)
    {
      var rect = new RectangleF(point.X - radius, point.Y - radius, radius * 2f, radius * 2f);
      graphics.FillEllipse(fill, rect);
      graphics.DrawEllipse(accent, rect);
    }

    // Since device mode returns early, in practice the badge appears only during a corner resize.
    if (_zoomAreaDrag is not (StudioZoomAreaPart.None or StudioZoomAreaPart.Inside))
    {
      DrawStudioZoomAreaAmount(graphics, corners[0], keyframe.Scale, dpiScale);
    }
  }

  /// <summary>
  /// The pill is built from two half-circle arcs whose diameter equals the badge height, placed 10
  /// DIPs in from the area's top-left corner.
  /// </summary>
  private void DrawStudioZoomAreaAmount(Graphics graphics, PointF topLeft, double amount, float scale)
  {
    string label = $"{amount:0.00}×";
    graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
    SizeF textSize = graphics.MeasureString(label, Font);
    var badge = new RectangleF(
      topLeft.X + 10f * scale,
      topLeft.Y + 10f * scale,
      textSize.Width + 12f * scale,
      textSize.Height + 4f * scale);
    using var badgePath = new GraphicsPath();
    float radius = badge.Height;
    badgePath.AddArc(badge.Left, badge.Top, radius, radius, 90f, 180f);
    badgePath.AddArc(badge.Right - radius, badge.Top, radius, radius, 270f, 180f);
    badgePath.CloseFigure();
    using var background = new SolidBrush(Color.FromArgb(210, StudioPopoverBeakWidthDip, StudioPopoverBeakWidthDip, FilterCaptionHeightDip));
    using var foreground = new SolidBrush(Color.White);
    graphics.FillPath(background, badgePath);
    graphics.DrawString(label, Font, foreground, badge.Left + 6f * scale, badge.Top + 2f * scale);
  }

  private string ResolveStudioZoomToolHint()
  {
    bool existing = TryCurrentStudioSourceTimestamp(out long sourcePosition)
      && FindStudioZoomAt(sourcePosition) is not null;
    // Stores whether the hint was built for an existing zoom, so the playhead refresh can tell
    // when it needs to change.
    _studioZoomHintAtZoom = existing;
    return existing
      ? "Click on the video to set this zoom's area"
      : _state.Device.Enabled
        ? "Click on the device to add a zoom there"
        : "Click on the video to add a zoom";
  }

  /// <summary>
  /// Rebuilds the mode indicator only when the playhead crosses into or out of a zoom, instead of
  /// on every playhead update. It skips the check outside the zoom tool, while editing focus, or
  /// when the indicator is hidden.
  /// </summary>
  private void RefreshStudioZoomToolHintForPlayhead()
  {
    if (_studioToolMode != RecordingEditorToolMode.Zoom || _editingZoomFocus
        || _studioModeIndicator is not { Visible: true })
    {
      return;
    }

    bool existing = TryCurrentStudioSourceTimestamp(out long sourcePosition)
      && FindStudioZoomAt(sourcePosition) is not null;
    if (existing != _studioZoomHintAtZoom)
    {
      RefreshStudioModeIndicator();
    }
  }
}
