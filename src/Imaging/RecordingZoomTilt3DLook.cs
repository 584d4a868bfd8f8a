using System;
using System.Collections.Generic;
using System.Linq;
using GaldaVio.Core;

namespace GaldaVio.Imaging;

/// <summary>Blends the 3D tilt look of a recording's zoom keyframes into the video's own tilt settings, in proportion to how far the camera has zoomed in. Two adjacent zoom looks crossfade over the keyframe's transition, and never in less than <c>450 ms</c>.</summary>
internal static class RecordingZoomTilt3DLook
{
  public static Tilt3DFramePose Apply(
    Tilt3DFramePose pose,
    IReadOnlyList<RecordingCameraKeyframe> keyframes,
    long time,
    double cameraScale
  )
  {
    // A camera scale at or below 1.000001 counts as not zoomed, so the pose is returned unchanged
    // and no tilt look is blended in.
    if (keyframes.Count == 0 || cameraScale <= ZoomEpsilon)
      return pose;
    var current = LatestZoom(keyframes, time, out var previous, out var handoffScale);
    if (current == null || (!current.Tilt3DPreset.HasValue && previous?.Tilt3DPreset == null))
      return pose;
    var currentLook = Look(current.Tilt3DPreset, pose.Settings);
    var look = currentLook;
    if (previous != null)
    {
      // Transition durations shorter than 450 ms are raised to 450 ms, so a zero-length transition
      // still crossfades instead of snapping.
      var duration = Math.Max(MinimumLookBlend, current.TransitionDuration100Nanoseconds);
      var progress = Math.Clamp(
        (double)(time - current.MediaTime100Nanoseconds) / duration,
        0,
        1
      );
      // Smoothstep easing: a linear progress of 0.25 becomes 0.15625, so the crossfade starts and
      // ends slowly.
      progress = progress * progress * (3 - 2 * progress);
      look = Tilt3DMath.Lerp(Look(previous.Tilt3DPreset, pose.Settings), currentLook, progress);
    }
    // During a handoff the look is measured against the smaller of the two zoom levels.
    var fromScale = handoffScale > ZoomEpsilon ? Math.Min(current.Scale, handoffScale) : current.Scale;
    // The share of the look follows how far the zoom has got: at camera scale 1.5 towards a 2x
    // zoom the amount is 0.5. The 0.0001 floor keeps a zoom of almost exactly 1x from dividing by
    // zero.
    var amount = Math.Clamp((cameraScale - 1) / Math.Max(0.0001, fromScale - 1), 0, 1);
    return pose with
    {
      Settings = Tilt3DMath.Lerp(pose.Settings, look, amount),
    };
  }

  /// <summary>
  /// The sort is stable, so keyframes with the same media time keep their input order.
  /// </summary>
  public static RecordingCameraKeyframe[] Order(
    IReadOnlyList<RecordingCameraKeyframe> keyframes
  ) => keyframes.OrderBy(item => item.MediaTime100Nanoseconds).ToArray();

  public static double ReferenceScale(RecordingCameraKeyframe[] ordered, long time)
  {
    var current = LatestZoom(ordered, time, out _, out var handoffScale);
    if (current == null)
      return 1;
    return handoffScale > ZoomEpsilon ? Math.Min(current.Scale, handoffScale) : current.Scale;
  }

  private static RecordingCameraKeyframe? LatestZoom(
    IReadOnlyList<RecordingCameraKeyframe> keyframes,
    long time,
    out RecordingCameraKeyframe? previous,
    out double handoffScale
  ) => LatestZoom(Order(keyframes), time, out previous, out handoffScale);

  // Walks the ordered keyframes up to `time`: `current` is the latest zoom, `previous` the zoom it crossfades from — the zoom right before it, also across a restore whose transition had not finished or that handed off to it — and null after a restore or when nothing has zoomed before. `handoffScale` is the next zoom's scale while the latest keyframe is a restore that hands off to another zoom.
  private static RecordingCameraKeyframe? LatestZoom(
    RecordingCameraKeyframe[] ordered,
    long time,
    out RecordingCameraKeyframe? previous,
    out double handoffScale
  )
  {
    RecordingCameraKeyframe? current = null;
    RecordingCameraKeyframe? followed = null;
    var isAtRest = true;
    var wasReset = false;
    var restEnd = long.MinValue;
    handoffScale = 0;
    for (var index = 0; index < ordered.Length && ordered[index].MediaTime100Nanoseconds <= time; index++)
    {
      var item = ordered[index];
      if (item.Scale > ZoomEpsilon)
      {
        // A zoom that starts before the previous restore's transition ends, or one that a restore
        // handed off to, still crossfades from the earlier zoom.
        var fromRest = current != null && (item.MediaTime100Nanoseconds < restEnd || wasReset);
        followed = isAtRest && !fromRest ? null : current;
        current = item;
        isAtRest = false;
        wasReset = false;
        handoffScale = 0;
      }
      else
      {
        followed = null;
        isAtRest = true;
        restEnd = item.MediaTime100Nanoseconds + item.EffectiveTransitionDuration100Nanoseconds;
        // A handoff is only possible once some zoom has happened. The next keyframe's scale is
        // read only when the handoff is true, which assumes such a keyframe exists.
        wasReset = current != null && RecordingCameraTrack.IsZoomHandoff(ordered, index);
        handoffScale = wasReset ? ordered[index + 1].Scale : 0;
      }
    }
    previous = followed;
    return current;
  }

  /// <summary>
  /// A null or Interactive preset keeps the video's own tilt and Off zeroes its rotations. Any
  /// other preset replaces the tilt but keeps the video's framing, offsets, depth scale and preset
  /// id.
  /// </summary>
  private static Tilt3DSettings Look(Tilt3DPresetId? preset, Tilt3DSettings video) =>
    preset == null || preset == Tilt3DPresetId.Interactive
      ? video
      : preset == Tilt3DPresetId.Off
        ? video with
        {
          RotateXDegrees = 0,
          RotateYDegrees = 0,
          RotateZDegrees = 0,
        }
        : Tilt3DPresets.Create(preset.Value, video) with
        {
          FitMargin = video.FitMargin,
          OffsetX = video.OffsetX,
          OffsetY = video.OffsetY,
          LayerDepthScale = video.LayerDepthScale,
          Preset = video.Preset,
        };

  private static readonly long MinimumLookBlend = TimeSpan.FromMilliseconds(450).Ticks;
  /// <summary>
  /// This tolerance above 1 keeps floating-point noise on an unzoomed scale from counting as a
  /// zoom.
  /// </summary>
  private const double ZoomEpsilon = 1.000001;
}
