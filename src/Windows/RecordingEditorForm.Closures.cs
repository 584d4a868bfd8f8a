/*
 * Small helper classes nested in the editor form each hold a few captured values in public fields,
 * such as the form, a panel, a cue id or a timestamp. Their methods serve as LINQ predicates, as
 * record-to-record transforms passed to the form's update methods, or as control event handlers.
 * Callers must set the fields before any method runs, because the methods read them without
 * checks. Most handlers forward to the owning form and read or change its shared state, such as
 * _state and the Studio controls, so they expect to run on the form's thread.
 */
using GaldaVio.Imaging;
using GaldaVio.Core;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SkiaSharp;
using System.Runtime.InteropServices;
using GaldaVio.Core.Services;
using System.Diagnostics.CodeAnalysis;
using Velopack;
using Whisper.net;
using VideoSource = GaldaVio.Core.RecordingEditSourceInfo;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm : ModernChromeForm
{
  private sealed partial class CachedLambdas
  {
    /// <summary>
    /// Motion values are stored as fractions and shown as percentages, so a stored CursorFollow of
    /// 0.35 reads back as 35.
    /// </summary>
    internal double CursorFollowPercent(Tilt3DVideoSettings v) => v.Motion.CursorFollow * 100d;

    /// <summary>
    /// This inverts the getter, so an editor value of 35 stores 0.35. The nested `with` copies both
    /// the settings and its Motion value, so v itself is left unchanged and only CursorFollow
    /// differs in the result.
    /// </summary>
    internal Tilt3DVideoSettings WithCursorFollowPercent(Tilt3DVideoSettings v, double x) =>
      v with { Motion = v.Motion with { CursorFollow = x / 100d } };

    /// <summary>
    /// ZoomFollow, ZoomFlatten and ClickPunch use the same fraction-to-percent pairing as
    /// CursorFollow.
    /// </summary>
    internal double ZoomFollowPercent(Tilt3DVideoSettings v) => v.Motion.ZoomFollow * 100d;

    internal Tilt3DVideoSettings WithZoomFollowPercent(Tilt3DVideoSettings v, double x) =>
      v with { Motion = v.Motion with { ZoomFollow = x / 100d } };

    internal double ZoomFlattenPercent(Tilt3DVideoSettings v) => v.Motion.ZoomFlatten * 100d;

    internal Tilt3DVideoSettings WithZoomFlattenPercent(Tilt3DVideoSettings v, double x) =>
      v with { Motion = v.Motion with { ZoomFlatten = x / 100d } };

    internal double ClickPunchPercent(Tilt3DVideoSettings v) => v.Motion.ClickPunch * 100d;

    internal Tilt3DVideoSettings WithClickPunchPercent(Tilt3DVideoSettings v, double x) =>
      v with { Motion = v.Motion with { ClickPunch = x / 100d } };

    /// <summary>
    /// Smoothing seconds and the follow-degree limit pass through unscaled, unlike the percent
    /// pairs above.
    /// </summary>
    internal double SmoothingSeconds(Tilt3DVideoSettings v) => v.Motion.SmoothingSeconds;

    internal Tilt3DVideoSettings WithSmoothingSeconds(Tilt3DVideoSettings v, double x) =>
      v with { Motion = v.Motion with { SmoothingSeconds = x } };

    internal double MaxFollowDegrees(Tilt3DVideoSettings v) => v.Motion.MaxFollowDegrees;

    internal Tilt3DVideoSettings WithMaxFollowDegrees(Tilt3DVideoSettings v, double x) =>
      v with { Motion = v.Motion with { MaxFollowDegrees = x } };

    /// <summary>
    /// Only the diameter returns to the default settings' value; follow mode and every other bubble
    /// field are kept.
    /// </summary>
    internal RecordingAeroBubbleSettings WithDefaultDiameter(RecordingAeroBubbleSettings bubble) =>
      bubble with { Diameter = RecordingAeroBubbleSettings.Default.Diameter };
  }

  /// <summary>
  /// The trim range, kept clips and duration are captured once, and each method is then called per
  /// item. Clip ranges are half-open: the start is included and the end is excluded.
  /// </summary>
  private sealed class TimelineClipFilter
  {
    public RecordingTrimRange trim;
    public RecordingVideoClip[] clips;
    public long duration;

    /// <summary>
    /// Intersects the clip with the trim range and keeps its Id. For example, clip 10..50 with trim
    /// 20..40 gives 20..40. When they don't overlap, the result's start is at or after its end.
    /// </summary>
    internal RecordingVideoClip ClampClipToTrim(RecordingVideoClip clip) =>
      new RecordingVideoClip(
        clip.Id,
        Math.Max(clip.Start100Nanoseconds, trim.Start100Nanoseconds),
        Math.Min(clip.End100NanosecondsExclusive, trim.End100NanosecondsExclusive));

    /// <summary>
    /// A click passes when its active time falls in any clip. A click exactly at a clip's end
    /// passes only if another clip starts there. With an empty clips array Any is false, so nothing
    /// passes.
    /// </summary>
    internal bool ContainsClick(RecordingTimelineMouseButtonEvent click) =>
      clips.Any(clip => click.ActiveTime100Nanoseconds >= clip.Start100Nanoseconds
        && click.ActiveTime100Nanoseconds < clip.End100NanosecondsExclusive);

    /// <summary>
    /// Same half-open test as clicks, applied to cursor samples' active time.
    /// </summary>
    internal bool ContainsCursorSample(RecordingTimelineCursorSample sample) =>
      clips.Any(clip => sample.ActiveTime100Nanoseconds >= clip.Start100Nanoseconds
        && sample.ActiveTime100Nanoseconds < clip.End100NanosecondsExclusive);

    /// <summary>
    /// Strictly between 0 and duration, so both 0 and a time equal to duration are rejected. With a
    /// duration of 0 or less, nothing passes.
    /// </summary>
    internal bool IsInteriorTimestamp(long timestamp) => timestamp > 0L && timestamp < duration;

    /// <summary>
    /// Same test as IsInteriorTimestamp, offered as a separate predicate for marker timestamps.
    /// </summary>
    internal bool IsInteriorMarkerTimestamp(long timestamp) => timestamp > 0L && timestamp < duration;

    /// <summary>
    /// Same half-open clip test as above, applied to a raw time value rather than an event.
    /// </summary>
    internal bool ContainsTime(long time) =>
      clips.Any(clip => time >= clip.Start100Nanoseconds && time < clip.End100NanosecondsExclusive);

    /// <summary>
    /// Scroll events use the same half-open clip test on their active time.
    /// </summary>
    internal bool ContainsScroll(RecordingTimelineScrollEvent scroll) =>
      clips.Any(clip => scroll.ActiveTime100Nanoseconds >= clip.Start100Nanoseconds
        && scroll.ActiveTime100Nanoseconds < clip.End100NanosecondsExclusive);
  }

  /// <summary>
  /// Replace is meant for mapping over a caption list: the caption whose Id equals captionId
  /// becomes updated, and every other item is returned as is.
  /// </summary>
  private sealed class CaptionReplacement
  {
    public Guid captionId;
    public RecordingCaptionEdit updated;

    internal bool Matches(RecordingCaptionEdit item) => item.Id == captionId;

    internal RecordingCaptionEdit Replace(RecordingCaptionEdit item) => item.Id == captionId ? updated : item;
  }

  /// <summary>
  /// Positions a caption card's heading, and is rerun whenever the card resizes.
  /// </summary>
  private sealed class CaptionCardHeadingLayout
  {
    public ModernTextLabel heading;
    public RecordingEditorForm owner;
    public Panel card;

    internal void LayoutHeading()
    {
      // Sits 14 scaled px from the left, below a strip as tall as the resize handle, with 14 px
      // spare on each side. Width is clamped at 0 when the card is narrower than 28 scaled px.
      heading.SetBounds(
        owner.StudioPx(14),
        owner.StudioPx(StudioCaptionResizeHandleSize),
        Math.Max(0, card.ClientSize.Width - owner.StudioPx(28)),
        owner.StudioPx(24));
    }

    internal void OnCardResize(object sender, EventArgs e)
    {
      LayoutHeading();
    }

    internal void ApplyMargin()
    {
      // The bottom margin reserves room for the resize handle, and the heading is laid out again
      // right after so it matches current bounds.
      card.Margin = owner.StudioPad(0, 0, 0, StudioCaptionResizeHandleSize);
      LayoutHeading();
    }
  }

  private sealed class ZoomPhaseKeyframeMatch
  {
    public StudioZoomPhaseDescriptor phases;

    /// <summary>
    /// Matches only the keyframe that is both the descriptor's primary keyframe and an instant zoom
    /// cut.
    /// </summary>
    internal bool IsPrimaryInstantCut(RecordingCameraKeyframe item) =>
      item.Id == phases.PrimaryKeyframeId && item.IsInstantZoomCut;
  }

  /// <summary>
  /// Binds the front flag, so mapping can be passed around as a three-argument try-method. The
  /// point comes from the form's own conversion of normalized frame coordinates to preview
  /// coordinates.
  /// </summary>
  private sealed class PreviewPointMapper
  {
    public RecordingEditorForm owner;
    public bool front;

    internal bool TryMap(double px, double py, out PointF point) =>
      owner.TryMapFrameNormalizedPointToPreview(px, py, out point, front);
  }

  private sealed class SourceTimestampClipMatch
  {
    public long sourceTimestamp;

    /// <summary>
    /// The clip's own Contains decides membership, so the interval rule is whatever
    /// RecordingVideoClip defines.
    /// </summary>
    internal bool Contains(RecordingVideoClip clip) => clip.Contains(sourceTimestamp);
  }

  private sealed class SubtitleCueIdMatch
  {
    public Guid id;

    internal bool Matches(RecordingSubtitleCue cue) => cue.Id == id;
  }

  private sealed class SubtitleCueRetime
  {
    public RecordingSubtitleCue retimed;

    /// <summary>
    /// Passes the prepared retimed cue to the track's ReplaceCue and returns the resulting track.
    /// </summary>
    internal RecordingSubtitleTrack Apply(RecordingSubtitleTrack track) => track.ReplaceCue(retimed);
  }

  /// <summary>
  /// Remaps a cue's times onto a new start with a uniform scale.
  /// </summary>
  private sealed class SubtitleCueRescale
  {
    public long start;
    public RecordingSubtitleCue cue;
    public double scale;

    /// <summary>
    /// Time is made relative to the old cue start, then scaled, rounded and offset. Example: cue
    /// start 1000, start 4000, scale 0.5, time 3000 gives 4000 + round(2000 × 0.5) = 5000.
    /// Math.Round uses its default midpoint-to-even rule.
    /// </summary>
    internal long MapTime(long time) =>
      start + (long)Math.Round((time - cue.Start100Nanoseconds) * scale);

    /// <summary>
    /// Both word ends go through the same mapping, so each word keeps its relative place inside the
    /// cue.
    /// </summary>
    internal RecordingSubtitleWord RetimeWord(RecordingSubtitleWord word) =>
      word with
      {
        Start100Nanoseconds = MapTime(word.Start100Nanoseconds),
        End100NanosecondsExclusive = MapTime(word.End100NanosecondsExclusive)
      };
  }

  private sealed class SubtitleCueMenuBuilder
  {
    public RecordingEditorForm owner;
    public Guid id;

    /// <summary>
    /// Each call appends one item to the form's subtitle cue menu, and clicking it runs the
    /// captured action.
    /// </summary>
    internal void AddItem(string text, Action action, bool enabled = true)
    {
      var item = new ToolStripMenuItem(text) { Enabled = enabled };
      item.Click += (_, _) => action();
      owner._subtitleCueMenu.Items.Add(item);
    }

    internal void BeginEditCue()
    {
      // Does nothing when the cue list doesn't exist yet. Passes null as the second argument,
      // where the split and merge paths pass an explicit caret.
      owner._subtitleCueList?.BeginEdit(id, null, false);
    }
  }

  private sealed class SubtitleCueListHandlers
  {
    public RecordingEditorForm owner;
    public RecordingSubtitleCueList list;

    internal void OnCueSelected(object sender, RecordingSubtitleCueEditEventArgs eventArgs)
    {
      owner.SelectStudioSubtitleCue(eventArgs.CueId, true, false);
    }

    /// <summary>
    /// Opens an undo-history gesture and records that in _subtitleEditGestureOpen. OnEditCommitted
    /// ends by calling CloseStudioSubtitleEditGesture.
    /// </summary>
    internal void OnEditStarted(object sender, RecordingSubtitleCueEditEventArgs eventArgs)
    {
      owner.BeginRecordingEditHistoryGesture();
      owner._subtitleEditGestureOpen = true;
    }

    internal void OnTextChanged(object sender, RecordingSubtitleCueEditEventArgs eventArgs)
    {
      // While typing, an empty normalized text is ignored rather than removing the cue. Removal
      // happens only on commit.
      string text = RecordingSubtitleTrack.NormalizeCueText(eventArgs.Text);
      if (text.Length == 0)
        return;

      var match = new TextChangedCueMatch { eventArgs = eventArgs };
      // With no subtitle track the null-conditional yields null, so the method returns.
      RecordingSubtitleCue cue = owner._state.Subtitles?.Cues.FirstOrDefault(match.Matches);
      if (cue is null)
        return;

      // The track is non-null here because the cue was found in it. An empty status string is
      // passed for live typing.
      owner.ApplyStudioSubtitles(
        owner._state.Subtitles.ReplaceCue(WithStudioSubtitleText(cue, text)),
        string.Empty);
    }

    internal void OnEditCommitted(object sender, RecordingSubtitleCueEditEventArgs eventArgs)
    {
      // Empty normalized text removes the cue, and any other text replaces the cue's text, each
      // with its own status message.
      var match = new CommittedCueMatch { eventArgs = eventArgs };
      RecordingSubtitleCue cue = owner._state.Subtitles?.Cues.FirstOrDefault(match.Matches);
      if (cue is not null)
      {
        string text = RecordingSubtitleTrack.NormalizeCueText(eventArgs.Text);
        owner.ApplyStudioSubtitles(
          text.Length == 0
            ? owner._state.Subtitles.RemoveCue(cue.Id)
            : owner._state.Subtitles.ReplaceCue(WithStudioSubtitleText(cue, text)),
          text.Length == 0 ? "Empty subtitle removed." : "Subtitle text updated.");
      }

      // Runs whether or not the cue was found, so the gesture opened in OnEditStarted is closed on
      // every commit.
      owner.CloseStudioSubtitleEditGesture();
    }

    internal void OnSplitRequested(object sender, RecordingSubtitleCueEditEventArgs eventArgs)
    {
      RecordingSubtitleTrack track = owner._state.Subtitles;
      if (track is null)
        return;

      var match = new SplitCueMatch { eventArgs = eventArgs };
      RecordingSubtitleCue cue = track.Cues.FirstOrDefault(match.Matches);
      if (cue is null)
        return;

      // The editor's current text is written into the cue before splitting. The split time is the
      // cue's midpoint: start 20,000,000 with duration 10,000,000 gives 25,000,000. Odd durations
      // truncate by integer division.
      var (split, newCueId) = track
        .ReplaceCue(WithStudioSubtitleText(cue, eventArgs.Text))
        .SplitCueAt(cue.Id, cue.Start100Nanoseconds + cue.Duration100Nanoseconds / 2L, eventArgs.Caret);
      // A null id means no split happened; only the status text changes, and the track is left as
      // it was.
      if (newCueId is not Guid id)
      {
        owner._status.Text = "This cue is too short to split there.";
        return;
      }

      owner.ApplyStudioSubtitles(split, "Cue split at the caret.");
      owner.SelectStudioSubtitleCue(id, false, false);
      // The new cue is selected and editing opens with the caret at 0.
      list.BeginEdit(id, 0, false);
    }

    internal void OnMergeWithPreviousRequested(object sender, RecordingSubtitleCueEditEventArgs eventArgs)
    {
      RecordingSubtitleTrack track = owner._state.Subtitles;
      if (track is null)
        return;

      int index = track.IndexOf(eventArgs.CueId);
      // Returns for the first cue, which has no previous cue, and for any negative index.
      if (index <= 0)
        return;

      RecordingSubtitleCue previous = track.Cues[index - 1];
      // Computed from the previous cue before the merge: "Hello" gives 6, one past the end of the
      // old text.
      int caret = previous.Text.Length + 1;
      // The pending editor text is saved into the current cue first, so the merge includes it.
      RecordingSubtitleTrack edited = track.ReplaceCue(
        WithStudioSubtitleText(track.Cues[index], RecordingSubtitleTrack.NormalizeCueText(eventArgs.Text)));
      // Merging the previous cue with its next one folds the current cue into it.
      owner.ApplyStudioSubtitles(edited.MergeWithNext(previous.Id), "Cue merged into the previous one.");
      owner.SelectStudioSubtitleCue(previous.Id, false, false);
      list.BeginEdit(previous.Id, caret, false);
    }
  }

  /// <summary>
  /// This class and the two after it make the same Id comparison against the event's cue id, one
  /// for each handler that looks up a cue.
  /// </summary>
  private sealed class TextChangedCueMatch
  {
    public RecordingSubtitleCueEditEventArgs eventArgs;

    internal bool Matches(RecordingSubtitleCue cue) => cue.Id == eventArgs.CueId;
  }

  private sealed class CommittedCueMatch
  {
    public RecordingSubtitleCueEditEventArgs eventArgs;

    internal bool Matches(RecordingSubtitleCue cue) => cue.Id == eventArgs.CueId;
  }

  private sealed class SplitCueMatch
  {
    public RecordingSubtitleCueEditEventArgs eventArgs;

    internal bool Matches(RecordingSubtitleCue cue) => cue.Id == eventArgs.CueId;
  }

  private sealed class Tilt3DCardHandlers
  {
    public RecordingEditorForm owner;
    public Panel card;

    internal void OnPresetChanged(object sender, EventArgs e)
    {
      owner.OnTilt3DVideoPresetChanged();
    }

    internal void OnCardResize(object sender, EventArgs e)
    {
      // Does nothing until the row layout exists. OnCardLayout applies the same width.
      owner._tilt3DRowLayout?.Apply(card.Width);
    }

    internal void OnZoomTargetChanged(object sender, EventArgs e)
    {
      owner.OnTilt3DZoomTargetChanged();
    }

    internal void OnCardLayout(object sender, EventArgs e)
    {
      owner._tilt3DRowLayout?.Apply(card.Width);
    }

    internal void OnTabletopToggled(object sender, EventArgs e)
    {
      // Skipped while the form is writing editor values itself, so programmatic checkbox updates
      // don't change lighting.
      if (owner._updatingStudioEditors)
        return;

      // Captures the checkbox state now, and SetVideoLighting applies it through
      // TabletopLighting.Apply. The open history gesture is committed first.
      var change = new TabletopLighting { on = owner._tilt3DTabletopToggle.Checked };
      owner.CommitRecordingEditHistoryGesture();
      owner.SetVideoLighting(change.Apply);
    }

    internal void OnMotionFlagEnabled(object sender, EventArgs e)
    {
      owner.UpdateTilt3DMotionFlag(true);
    }

    internal void OnMotionFlagDisabled(object sender, EventArgs e)
    {
      owner.UpdateTilt3DMotionFlag(false);
    }

    internal void OnMotionLinkClick(object sender, EventArgs e)
    {
      owner.ShowStudioInspectorCardFromUser(owner._motionInspectorCard);
    }

    internal void OnCanvasLinkClick(object sender, EventArgs e)
    {
      owner.ShowStudioInspectorCardFromUser(owner._canvasInspectorCard);
    }
  }

  private sealed class TabletopLighting
  {
    public bool on;

    /// <summary>
    /// Copies the lighting with only Tabletop changed.
    /// </summary>
    internal SceneLighting Apply(SceneLighting lighting) => lighting with { Tabletop = on };
  }

  private sealed class ZoomCardHandlers
  {
    public RecordingEditorForm owner;
    public Panel card;
    public StudioZoomMainPage main;
    public ModernActionButton back;
    public InspectorRowLayout rows;
    public Func<RecordingAeroBubbleSettings, RecordingAeroBubbleSettings> followCursorUpdate;

    internal void OnStyleChanged(object sender, EventArgs e)
    {
      owner.UpdateSelectedStudioZoomStyle();
    }

    internal void OnFollowChanged(object sender, EventArgs e)
    {
      // The delegate is created on first use and cached in followCursorUpdate by ??=, and later
      // changes reuse it.
      owner.UpdateSelectedStudioAeroBubble(
        followCursorUpdate ??= new Func<RecordingAeroBubbleSettings, RecordingAeroBubbleSettings>(ApplyFollowCursor),
        true,
        false);
    }

    /// <summary>
    /// Reads the combo at call time: index 0 means follow the cursor, and any other index means
    /// fixed.
    /// </summary>
    internal RecordingAeroBubbleSettings ApplyFollowCursor(RecordingAeroBubbleSettings bubble) =>
      bubble with { FollowCursor = owner._zoomBubbleFollow.SelectedIndex == 0 };

    internal void OnBubbleSizeChanged(object sender, EventArgs e)
    {
      // Passes false while the slider is being dragged and true otherwise. OnBubbleSizeCommitted
      // always passes true.
      owner.OnStudioAeroBubbleSizeChanged(!owner._zoomBubbleSize.IsDragging);
    }

    internal void OnBubbleSizeCommitted(object sender, EventArgs e)
    {
      owner.OnStudioAeroBubbleSizeChanged(true);
    }

    internal void OnBubbleSizeReset(object sender, EventArgs e)
    {
      owner.UpdateSelectedStudioAeroBubble(
        bubble => bubble with { Diameter = RecordingAeroBubbleSettings.Default.Diameter },
        true,
        false);
    }

    internal void OnReplayClick(object sender, EventArgs e)
    {
      owner.ReplaySelectedStudioZoom();
    }

    internal void OnEditFocusClick(object sender, EventArgs e)
    {
      owner.EditSelectedStudioZoomFocus(true);
    }

    internal void OnPreviewToggleClick(object sender, EventArgs e)
    {
      owner.ToggleSelectedStudioZoomPreview();
    }

    internal void OnDeleteClick(object sender, EventArgs e)
    {
      owner.DeleteSelectedStudioZoom();
    }

    internal void OnTilt3DLookChanged(object sender, EventArgs e)
    {
      owner.UpdateSelectedStudioZoomTilt3DLook();
    }

    internal void OnCardResize(object sender, EventArgs e)
    {
      owner._zoomRowLayout?.Apply(card.Width);
    }

    internal void OnBackClick(object sender, EventArgs e)
    {
      // Back and More pass opposite controls: Back passes the main page's More button, and More
      // passes the Back button.
      owner.ShowStudioZoomSection(StudioZoomSectionMain, main.More);
    }

    internal void OnMoreClick(object sender, EventArgs e)
    {
      owner.ShowStudioZoomSection(StudioZoomSectionMore, back);
    }

    internal void OnCardResizeRows(object sender, EventArgs e)
    {
      // Applies the captured rows layout, separate from _zoomRowLayout used by OnCardResize.
      rows.Apply(card.Width);
    }

    internal void OnStartChanged(object sender, EventArgs e)
    {
      owner.UpdateSelectedStudioZoomTimingFromEditors(RecordingTimelineRangeEdge.Start);
    }

    internal void OnEndChanged(object sender, EventArgs e)
    {
      owner.UpdateSelectedStudioZoomTimingFromEditors(RecordingTimelineRangeEdge.End);
    }

    internal void OnAmountChanged(object sender, EventArgs e)
    {
      owner.UpdateSelectedStudioZoomAmountFromEditor();
    }

    internal void OnEditorChanged(object sender, EventArgs e)
    {
      owner.UpdateSelectedStudioZoomFromEditors();
    }

    internal void OnEditorValueChanged(object sender, EventArgs e)
    {
      owner.UpdateSelectedStudioZoomFromEditors();
    }

    internal void OnSpeedChanged(object sender, EventArgs e)
    {
      owner.UpdateSelectedStudioZoomSpeedFromEditor();
    }

    internal void OnCutTransitionChanged(object sender, EventArgs e)
    {
      owner.UpdateSelectedStudioZoomCutTransition();
    }

    internal void OnDeviceTargetChanged(object sender, EventArgs e)
    {
      owner.UpdateSelectedStudioZoomDeviceTarget();
    }

    internal void OnInPhaseChanged(object sender, EventArgs e)
    {
      // The In, Hold and Out handlers differ only in which phase they send to the same update.
      owner.UpdateSelectedStudioZoomPhaseFromEditor(StudioZoomPhase.In);
    }

    internal void OnHoldPhaseChanged(object sender, EventArgs e)
    {
      owner.UpdateSelectedStudioZoomPhaseFromEditor(StudioZoomPhase.Hold);
    }

    internal void OnOutPhaseChanged(object sender, EventArgs e)
    {
      owner.UpdateSelectedStudioZoomPhaseFromEditor(StudioZoomPhase.Out);
    }
  }

  private sealed class ZoomRangeLabelLayout
  {
    public ModernTextLabel range;
    public Panel card;
    public RecordingEditorForm owner;

    internal void LayoutRange()
    {
      // Right-aligned: x is the card width minus 134 scaled px, clamped at 0 for narrow cards. Its
      // top matches the caption heading.
      range.SetBounds(
        Math.Max(0, card.ClientSize.Width - owner.StudioPx(134)),
        owner.StudioPx(StudioCaptionResizeHandleSize),
        owner.StudioPx(StudioPopoverOpenMs),
        owner.StudioPx(24));
    }

    internal void OnCardResize(object sender, EventArgs e)
    {
      LayoutRange();
    }
  }

  private sealed class ZoomFooterLayout
  {
    public RecordingEditorForm owner;
    public Panel footer;
    public ModernActionButton edit;
    public int editWidthDip;
    public ModernActionButton more;
    public int moreWidthDip;
    public ModernActionButton delete;

    internal void OnDeleteClick(object sender, EventArgs e)
    {
      owner.DeleteSelectedStudioZoom();
    }

    /// <summary>
    /// All three buttons are 30 scaled px tall and bottom-aligned.
    /// </summary>
    internal void LayoutButtons()
    {
      int height = owner.StudioPx(30);
      int top = Math.Max(0, footer.ClientSize.Height - height);
      // Widths are held in unscaled units and converted through StudioPx.
      edit.SetBounds(0, top, owner.StudioPx(editWidthDip), height);
      more.SetBounds(edit.Right + owner.StudioPx(6), top, owner.StudioPx(moreWidthDip), height);
      // The square delete button hugs the right edge but never starts left of More's right edge.
      // Example at scale 1: footer 300 and More ending at 200 gives x = 270.
      delete.SetBounds(Math.Max(more.Right, footer.ClientSize.Width - height), top, height, height);
    }

    internal void OnFooterResize(object sender, EventArgs e)
    {
      LayoutButtons();
    }

    internal void PaintDivider(Graphics graphics)
    {
      // High-contrast mode uses the system window-text colour. Pen width is at least 1 px, and the
      // using block disposes the pen.
      using var pen = new Pen(
        SystemInformation.HighContrast ? SystemColors.WindowText : StudioPopoverBeak.LineColor(owner._theme),
        Math.Max(1, owner.StudioPx(1)));
      // A single line across the footer's top edge.
      graphics.DrawLine(pen, 0, 0, footer.ClientSize.Width, 0);
    }
  }

  private sealed class CameraSegmentKeyframeMatch
  {
    public RecordingCameraSegment segment;

    internal bool IsPrimary(RecordingCameraKeyframe item) => item.Id == segment.PrimaryKeyframeId;
  }

  private sealed class DeviceBackdropColour
  {
    public uint colour;

    /// <summary>
    /// One copy sets both the backdrop mode string and its BGRA colour.
    /// </summary>
    internal DeviceFrameSettings Apply(DeviceFrameSettings device) =>
      device with { Backdrop = "custom", BackdropBgra = colour };
  }

  private sealed class DeviceAngleThumbnailLoader
  {
    public RecordingEditorForm owner;
    public Bitmap[] slots;
    public DeviceModel device;

    internal void OnHandleCreated(object sender, EventArgs eventArgs)
    {
      // Unsubscribes first, so the handler runs once per subscription.
      owner.HandleCreated -= OnHandleCreated;
      // Decodes only if slots is still the form's current thumbnail array. If the array was
      // replaced meanwhile, this request is dropped.
      if (slots == owner._videoDeviceAngleThumbnails)
        owner.DecodeVideoDeviceAngles(device, slots);
    }
  }

  /// <summary>
  /// Bundles one preview frame's inputs so the backdrop and overlay steps can share them.
  /// </summary>
  private sealed class PreviewRenderContext
  {
    public int width;
    public int height;
    public long sourceTimestamp;
    public RecordingGpuLayer under;
    public byte[] video;
    public RecordingCardGeometry geometry;
    public RecordingPreviewFrame frame;
    public RecordingEditState state;
    public RecordingFrameCompositionPlan plan;
    public StudioPreviewCameraContext cameraContext;
    public RecordingCompositionRenderSession renderSession;
    public CancellationToken cancellation;

    /// <summary>
    /// Turns a zoom transform into a rectangle for this frame's width and height.
    /// </summary>
    internal RectangleF CameraView(RecordingZoomTransform view) => CameraViewRect(view, width, height);

    internal bool IsEffectVisible(RecordingRegionEffect effect) => effect.IsVisibleAt(sourceTimestamp);
  }

  private sealed class PreviewRenderBackdrop
  {
    public byte[] effectsPixels;
    public SKRect cameraView;
    public byte[] pixels;
    public Action<SKCanvas> pictureBackdrop;
    public PreviewRenderContext context;

    internal void DrawBackdrop(SKCanvas canvas)
    {
      DrawGlassBackdrop(
        canvas,
        context.under,
        context.video,
        effectsPixels,
        context.width,
        context.height,
        cameraView,
        context.geometry);
    }

    /// <summary>
    /// The frame is copied with its timestamp set to the source timestamp and its pixels taken from
    /// this backdrop.
    /// </summary>
    internal void RenderOverlays()
    {
      RenderStudioSemanticOverlays(
        context.frame with { Timestamp100Nanoseconds = context.sourceTimestamp, BgraPixels = pixels },
        context.state,
        context.plan.SemanticPresentation,
        context.cameraContext,
        context.renderSession,
        true,
        context.cancellation,
        context.plan.SemanticPresentation.RenderAeroBubble
          ? new AeroBubblePicture(pictureBackdrop, cameraView.Width / Math.Max(1f, context.geometry.Card.Width))
          : null);
    }
  }

  private sealed class WaveformReady
  {
    public RecordingEditorForm owner;
    public RecordingAudioWaveform waveform;

    internal void Apply()
    {
      // Drops the result if the form is closing or disposed.
      if (owner._closing || owner.IsDisposed)
        return;

      owner._studioAudioWaveform = waveform;
      // Sets the read flag together with the waveform, then redraws the timeline from state.
      owner._studioAudioWaveformRead = true;
      owner.UpdateStudioTimelineFromState();
    }

    /// <summary>
    /// Single-object-parameter shape for posted callbacks; the state argument is ignored.
    /// </summary>
    internal void OnPosted(object state)
    {
      Apply();
    }
  }

  private sealed class VoiceCleanupChange
  {
    public RecordingVoiceCleanupLevel level;
    public RecordingEditorForm owner;

    internal void Apply()
    {
      RecordingAudioEditSettings audio = owner._state.Audio;
      audio = audio with { VoiceCleanup = level };
      // The status names the level by lowercasing its enum member name; Off gets its own message.
      owner.ApplyStudioAudioFromLane(
        audio,
        level == RecordingVoiceCleanupLevel.Off
          ? "Noise removal off."
          : $"Noise removal: {level.ToString().ToLowerInvariant()}.");
      // Runs after the audio settings are applied.
      owner.WarmVoiceCleanup(level);
    }
  }

  private sealed class EdgeFadeChange
  {
    public int milliseconds;
    public RecordingEditorForm owner;

    internal void Apply()
    {
      RecordingAudioEditSettings audio = owner._state.Audio;
      audio = audio with { EdgeFadeMilliseconds = milliseconds };
      // 0 ms reads as off, and 15 gives "Edge de-click: 15 ms."
      owner.ApplyStudioAudioFromLane(
        audio,
        milliseconds == 0 ? "Edge de-click off." : $"Edge de-click: {milliseconds} ms.");
    }
  }

  private sealed class RetainedTimestampClipMatch
  {
    public long retainedTimestamp;

    /// <summary>
    /// Membership follows RecordingVideoClip.Contains, tested at the retained timestamp.
    /// </summary>
    internal bool Contains(RecordingVideoClip clip) => clip.Contains(retainedTimestamp);
  }

  private sealed partial class TimelineToolbarLayout
  {
    public RecordingEditorForm owner;
    public ModernActionButton add;
    public ModernActionButton snap;
    public Panel bar;
    public int addWidthDip;
    public int splitWidthDip;
    public int fitWidthDip;
  }
}
