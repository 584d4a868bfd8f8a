/*
 * Caption editing for the recording editor form. New captions are built at the playhead with a
 * duration sized to their text and a lower-third position that avoids visible highlight regions.
 * Edits made in the inspector controls are written back into the immutable `_state` as new caption
 * records. `RefreshStudioCaptionInspector` copies the selected caption into those controls while
 * `_updatingStudioEditors` is set, so the change handlers ignore its writes. Typing in the text
 * box only updates state and defers the timeline and preview refresh to
 * `FlushPendingStudioCaptionRecomposition`. The full editor update runs that flush first, so no
 * deferred refresh is left behind.
 */
using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm : ModernChromeForm
{
    private void AddStudioCaptionAtCurrentTime()
    {
        // Duration is floored at 1 so that `duration - 1` below is never negative when the source
        // reports zero length.
        var duration = Math.Max(1L, _source.Duration100Nanoseconds);
        var trim = _state.Trim.Normalize(duration);
        // Uses the playhead if it can be read, otherwise the trim start, and clamps into [0,
        // duration - 1] so at least one unit remains after the start.
        var start = Math.Clamp(
            TryCurrentStudioSourceTimestamp(out var playhead) ? playhead : trim.Start100Nanoseconds,
            0L,
            duration - 1L);
        // The end is sized from the placeholder text and capped at the source end.
        var end = ResolveStudioCaptionAutoEnd(duration, start, "Your title");
        // This is reached only when the recommended duration is zero or negative. The end is then
        // forced one unit past the start so the caption is never empty.
        if (end <= start)
        {
            end = Math.Min(duration, start + 1L);
        }

        // The default position depends on the source aspect ratio and on any highlight region
        // visible at the start time.
        var placement = ResolveStudioDefaultLowerThirdPlacement(start);
        // The text color, background color, animation and easing below are the fixed defaults for
        // a new caption.
        var caption = new RecordingCaptionEdit(
            Guid.NewGuid(),
            start,
            end,
            "Your title",
            placement.X,
            placement.Y,
            placement.Width,
            placement.Height,
            100,
            RecordingPresentationAnimation.FadeRise,
            RecordingPresentationEasing.EaseOutCubic,
            0xFFFFFFFF,
            0xB31C1C24)
        {
            Treatment = RecordingCaptionTreatment.SoftPanel,
            EnterDuration100Nanoseconds = MediaPlaybackClockMaximumDrift100Nanoseconds,
            ExitDuration100Nanoseconds = 6L * MediaPlaybackClockMaximumDrift100Nanoseconds / 12L,
            AccentColorBgra = ResolveStudioLowerThirdAccentColor()
        };
        // Brand caption colors, if any, override the default colors.
        if (_brandCaptionColors is { } brandCaptionColors)
        {
            caption = BrandKits.WithCaptionColors(caption, brandCaptionColors);
        }

        // The project video style is applied after the brand colors, so whatever it sets is final
        // before normalization.
        var projectStyle = _state.VideoStyle;
        if (projectStyle is not null)
        {
            caption = RecordingVideoStyleApplier.ApplyCaptionAppearance(caption, projectStyle);
        }

        caption = caption.Normalize(duration);

        // Called before `_state` is replaced, so it runs while `_state` still holds the caption
        // list without the new entry.
        RecordRecordingEditMutation();
        _state = _state.WithCaptions(_state.Captions.Append(caption).ToArray());
        // Selecting the new caption clears every other selection kind. The inspector and timeline
        // refreshes that follow then show this caption.
        SelectStudioCaption(caption.Id);
        UpdateStudioTimelineFromState();
        RefreshStudioCaptionInspector();
        ShowStudioSelectionInspector();
        QueueStudioPreview();
        _captionText?.Focus();
        _status.Text = $"Caption added • {FormatTime(caption.Start100Nanoseconds)} → {FormatTime(caption.End100NanosecondsExclusive)}.";
    }

    private void DeleteSelectedStudioCaption()
    {
        // Does nothing if there is no selection, or if the selected id no longer exists in the
        // caption list.
        if (_selectedCaptionId is not { } captionId ||
            !_state.Captions.Any(item => item.Id == captionId))
        {
            return;
        }

        RecordRecordingEditMutation();
        _state = _state.WithCaptions(_state.Captions.Where(item => item.Id != captionId).ToArray());
        // The selection is cleared so the inspector refresh below shows its empty "no selection"
        // state.
        _selectedCaptionId = null;
        UpdateStudioTimelineFromState();
        RefreshStudioCaptionInspector();
        ShowStudioInspectorCard(_captionInspectorCard);
        QueueStudioPreview();
        _status.Text = "Text box deleted. The original recording remains unchanged.";
        OfferStatusUndo();
    }

    private void UpdateSelectedStudioCaptionFromEditors()
    {
        // Skips writes caused by the inspector refresh or by history restoration, and skips while
        // any editor control is still unbuilt.
        if (_updatingStudioEditors ||
            _restoringRecordingHistory ||
            _selectedCaptionId is not { } captionId ||
            _captionText is null ||
            _captionStart is null ||
            _captionEnd is null ||
            _captionX is null ||
            _captionY is null ||
            _captionWidth is null ||
            _captionHeight is null ||
            _captionFontSize is null ||
            _captionFontFamily is null ||
            _captionAlignment is null ||
            _captionAnimation is null ||
            _captionEasing is null ||
            _captionBackgroundOpacity is null ||
            _captionTreatment is null ||
            _captionEnterDuration is null ||
            _captionExitDuration is null)
        {
            return;
        }

        // Runs any deferred text recomposition first, so the pending id from a text edit does not
        // outlive this fuller update.
        FlushPendingStudioCaptionRecomposition();

        var existing = _state.Captions.FirstOrDefault(item => item.Id == captionId);
        if (existing is null)
        {
            return;
        }

        // Index mapping: 0 Legacy, 1 Minimal, 2 AccentRule, 3 SoftPanel. It must stay in step with
        // the reverse switch in `RefreshStudioCaptionInspector`. Any other index, including -1,
        // falls back to Legacy.
        var treatment = _captionTreatment.SelectedIndex switch
        {
            1 => RecordingCaptionTreatment.Minimal,
            2 => RecordingCaptionTreatment.AccentRule,
            3 => RecordingCaptionTreatment.SoftPanel,
            _ => RecordingCaptionTreatment.Legacy
        };
        // Editor percentages 0–100 become fractions 0–1. For example, X = 25 gives 0.25.
        var updated = (existing with
            {
                Start100Nanoseconds = StudioSecondsToTimestamp(_captionStart.Value),
                End100NanosecondsExclusive = StudioSecondsToTimestamp(_captionEnd.Value),
                Text = _captionText.Text,
                X = (double)_captionX.Value / 100d,
                Y = (double)_captionY.Value / 100d,
                Width = (double)_captionWidth.Value / 100d,
                Height = (double)_captionHeight.Value / 100d,
                FontSizePercent = (int)_captionFontSize.Value,
                FontFamily = RecordingIntroScene.NormalizeFontFamilyName(GetChoiceText(_captionFontFamily)),
                Alignment = CaptionAlignmentFromChoiceIndex(_captionAlignment.SelectedIndex),
                Animation = CaptionAnimationFromChoiceIndex(_captionAnimation.SelectedIndex),
                Easing = PresentationEasingFromChoiceIndex(_captionEasing.SelectedIndex),
                Treatment = treatment,
                AccentColorBgra = treatment == RecordingCaptionTreatment.AccentRule &&
                                  existing.Treatment != RecordingCaptionTreatment.AccentRule
                    ? ResolveStudioLowerThirdAccentColor()
                    : existing.AccentColorBgra,
                EnterDuration100Nanoseconds = StudioSecondsToTimestamp(_captionEnterDuration.Value),
                ExitDuration100Nanoseconds = StudioSecondsToTimestamp(_captionExitDuration.Value),
                BackgroundColorBgra = WithBgraAlpha(
                    existing.BackgroundColorBgra,
                    (byte)Math.Clamp(
                        (int)Math.Round((double)_captionBackgroundOpacity.Value * 255d / 100d),
                        0,
                        255))
            }).Normalize(_source.Duration100Nanoseconds);
        // Records compare by value. If the editors only echo the current values, nothing is
        // recorded or refreshed.
        if (updated == existing)
        {
            return;
        }

        RecordRecordingEditMutation();
        _state = _state.WithCaptions(_state.Captions.Select(item => item.Id == captionId ? updated : item).ToArray());
        _selectedCaptionId = updated.Id;
        UpdateStudioTimelineFromState();
        RefreshStudioCaptionInspector();
        QueueStudioPreview();
        _status.Text = $"Caption updated • {FormatTime(updated.Start100Nanoseconds)} → {FormatTime(updated.End100NanosecondsExclusive)}.";
    }

    private void UpdateSelectedStudioCaptionTextFromEditor()
    {
        // Handles only the text box. It bypasses the checks on the other editor controls, so
        // typing still works when other controls are unbuilt.
        if (_updatingStudioEditors ||
            _restoringRecordingHistory ||
            _selectedCaptionId is not { } captionId ||
            _captionText is null)
        {
            return;
        }

        var existing = _state.Captions.FirstOrDefault(item => item.Id == captionId);
        if (existing is null)
        {
            return;
        }

        var duration = Math.Max(1L, _source.Duration100Nanoseconds);
        var end = existing.End100NanosecondsExclusive;
        // Legacy captions keep their end time unchanged when the text changes.
        if (existing.Treatment != RecordingCaptionTreatment.Legacy)
        {
            // The end follows the new text only if it still equals the auto end computed for the
            // old text. That auto end must also be short of the source end, which shows it was not
            // capped. For example, with an auto end of 4 s, a user-set end of 6 s stays at 6 s.
            var currentPopulatedEnd = ResolveStudioCaptionAutoEnd(duration, existing.Start100Nanoseconds, existing.Text);
            if (currentPopulatedEnd < duration && end == currentPopulatedEnd)
            {
                end = ResolveStudioCaptionAutoEnd(duration, existing.Start100Nanoseconds, _captionText.Text);
            }
        }

        var updated = (existing with
            {
                Text = _captionText.Text,
                End100NanosecondsExclusive = end
            }).Normalize(duration);
        if (updated == existing)
        {
            return;
        }

        // Unlike the full update, this does not refresh the timeline or queue a preview. Both are
        // deferred through the pending id and the timer.
        RecordRecordingEditMutation();
        _state = _state.WithCaptions(_state.Captions.Select(item => item.Id == captionId ? updated : item).ToArray());
        _pendingCaptionTextRecompositionId = updated.Id;
        // Stopping before starting restarts the timer on each text change. Only the latest edit's
        // id is kept pending.
        _captionTextRecompositionTimer.Stop();
        _captionTextRecompositionTimer.Start();
        _status.Text = $"Caption updated • {FormatTime(updated.Start100Nanoseconds)} → {FormatTime(updated.End100NanosecondsExclusive)}.";
    }

    private void FlushPendingStudioCaptionRecomposition()
    {
        // The timer is stopped even when nothing is pending, so a later tick finds nothing to
        // redo.
        _captionTextRecompositionTimer.Stop();
        if (_pendingCaptionTextRecompositionId is not { } captionId)
        {
            return;
        }

        // The pending id is cleared before the existence check. A caption deleted in the meantime
        // therefore drops its pending refresh silently.
        _pendingCaptionTextRecompositionId = null;
        if (!_state.Captions.Any(item => item.Id == captionId))
        {
            return;
        }

        if (_studioTimeline is not null)
        {
            // Only the caption list is pushed to the timeline here, rather than calling
            // `UpdateStudioTimelineFromState`.
            _studioTimeline.Captions = _state.Captions;
        }

        QueueStudioPreview();
    }

    private void RefreshStudioCaptionInspector()
    {
        if (!StudioCaptionInspectorReady())
        {
            return;
        }

        // Runs before the readiness-guarded updates below, whether or not a caption is selected.
        RefreshStudioCaptionCardExtras();

        var selected = _selectedCaptionId is { } captionId
            ? _state.Captions.FirstOrDefault(item => item.Id == captionId)
            : null;
        var editable = _recordingEditingEnabled && selected is not null;
        // The previous flag value is saved and restored in `finally`, so nested refreshes do not
        // clear it early. The early return on no selection also restores it.
        var previousUpdating = _updatingStudioEditors;
        _updatingStudioEditors = true;
        try
        {
            _captionAdd.Enabled = _recordingEditingEnabled;
            _captionRemove.Enabled = editable;
            // Every editor is enabled only when editing is allowed and a caption is selected. The
            // accent and phase-duration controls are narrowed further below.
            foreach (var control in new Control[]
                     {
                         _captionText, _captionStart, _captionEnd, _captionX, _captionY,
                         _captionWidth, _captionHeight, _captionFontSize, _captionFontFamily,
                         _captionAlignment, _captionTextColor, _captionBackgroundColor,
                         _captionBackgroundOpacity, _captionAnimation, _captionEasing,
                         _captionTreatment, _captionAccentColor, _captionEnterDuration,
                         _captionExitDuration
                     })
            {
                control.Enabled = editable;
            }

            // With no selection, only the text, labels and accessible names are reset. The numeric
            // editors keep stale values but are disabled.
            if (selected is null)
            {
                _captionSelection.Text = _state.Captions.Count == 0
                    ? "No text boxes yet. Add one at the playhead."
                    : "Select a text box in the CAPTIONS lane.";
                _captionText.Text = string.Empty;
                _captionFontFamily.AccessibleDescription = "Choose the selected caption font family.";
                _studioToolTip?.SetToolTip(_captionFontFamily, "Choose the selected caption font family.");
                _captionTextColor.Text = "Text color";
                _captionBackgroundColor.Text = "Background";
                _captionAccentColor.Text = "Accent";
                _captionTextColor.AccessibleName = "Choose selected caption text color";
                _captionBackgroundColor.AccessibleName = "Choose selected caption background color";
                _captionAccentColor.AccessibleName = "Choose selected Accent rule color";
                _captionTextColor.NotifyAccessibleNameAndStateChanged();
                _captionBackgroundColor.NotifyAccessibleNameAndStateChanged();
                _captionAccentColor.NotifyAccessibleNameAndStateChanged();
                return;
            }

            var normalizedFontFamily = RecordingIntroScene.NormalizeFontFamilyName(selected.FontFamily);
            var fontFallbackWarning = BuildStudioFontFallbackWarning(normalizedFontFamily);
            _captionSelection.Text = "Selected • " +
                                     FormatTime(selected.Start100Nanoseconds) +
                                     " → " +
                                     FormatTime(selected.End100NanosecondsExclusive) +
                                     (fontFallbackWarning is null ? string.Empty : " • " + fontFallbackWarning);
            _captionText.Text = selected.Text;
            // Time and numeric values are clamped to each control's own range before being
            // assigned, so out-of-range captions cannot make the assignment fail.
            _captionStart.Value = Math.Clamp(
                TimestampToStudioSeconds(selected.Start100Nanoseconds),
                _captionStart.Minimum,
                _captionStart.Maximum);
            _captionEnd.Value = Math.Clamp(
                TimestampToStudioSeconds(selected.End100NanosecondsExclusive),
                _captionEnd.Minimum,
                _captionEnd.Maximum);
            // Stored fractions are shown as percentages. For example, X = 0.25 becomes 25.
            _captionX.Value = Math.Clamp((decimal)(selected.X * 100d), 0m, 100m);
            _captionY.Value = Math.Clamp((decimal)(selected.Y * 100d), 0m, 100m);
            _captionWidth.Value = Math.Clamp((decimal)(selected.Width * 100d), 0m, 100m);
            _captionHeight.Value = Math.Clamp((decimal)(selected.Height * 100d), 0m, 100m);
            _captionFontSize.Value = Math.Clamp(selected.FontSizePercent, 25, 400);
            SelectStudioChoiceText(_captionFontFamily, normalizedFontFamily);
            _captionFontFamily.AccessibleDescription = fontFallbackWarning ?? "Caption font " + normalizedFontFamily + ".";
            _studioToolTip?.SetToolTip(_captionFontFamily, fontFallbackWarning ?? "Caption font: " + normalizedFontFamily);
            _captionAlignment.SelectedIndex = CaptionAlignmentChoiceIndex(selected.Alignment);
            _captionTextColor.Text = FormatStudioColorButton("Text", selected.TextColorBgra);
            _captionBackgroundColor.Text = FormatStudioColorButton("Background", selected.BackgroundColorBgra);
            _captionTextColor.AccessibleName = "Choose selected caption text color, current " + FormatStudioColorValue(selected.TextColorBgra);
            _captionBackgroundColor.AccessibleName = "Choose selected caption background color, current " + FormatStudioColorValue(selected.BackgroundColorBgra);
            _captionTextColor.NotifyAccessibleNameAndStateChanged();
            _captionBackgroundColor.NotifyAccessibleNameAndStateChanged();
            // The top byte of the background color is the alpha, shown as a percentage. For
            // example, 0xB3 (179) becomes about 70.2.
            _captionBackgroundOpacity.Value = Math.Clamp(
                (decimal)(((selected.BackgroundColorBgra >> 24) & 0xFF) * 100d / 255d),
                _captionBackgroundOpacity.Minimum,
                _captionBackgroundOpacity.Maximum);
            _captionAnimation.SelectedIndex = CaptionAnimationChoiceIndex(selected.Animation);
            _captionEasing.SelectedIndex = PresentationEasingChoiceIndex(selected.Easing);
            _captionTreatment.SelectedIndex = selected.Treatment switch
            {
                RecordingCaptionTreatment.Minimal => 1,
                RecordingCaptionTreatment.AccentRule => 2,
                RecordingCaptionTreatment.SoftPanel => 3,
                _ => 0
            };
            _captionAccentColor.Text = FormatStudioColorButton("Accent", selected.AccentColorBgra);
            _captionAccentColor.AccessibleName = "Choose selected Accent rule color, current " + FormatStudioColorValue(selected.AccentColorBgra);
            _captionAccentColor.NotifyAccessibleNameAndStateChanged();
            // The accent picker is usable only for the AccentRule treatment.
            _captionAccentColor.Enabled = editable && selected.Treatment == RecordingCaptionTreatment.AccentRule;
            var (enterDuration, exitDuration) = selected.ResolvePhaseDurations();
            var styledCaption = selected.Treatment != RecordingCaptionTreatment.Legacy;
            _captionEnterDuration.Enabled = editable && styledCaption;
            _captionExitDuration.Enabled = editable && styledCaption;
            // Legacy captions show fixed placeholder durations of the drift constant for enter and
            // 250 ms for exit. Their duration editors are disabled, so these values are never
            // written back.
            _captionEnterDuration.Value = Math.Clamp(
                TimestampToStudioSeconds(styledCaption ? enterDuration : MediaPlaybackClockMaximumDrift100Nanoseconds),
                _captionEnterDuration.Minimum,
                _captionEnterDuration.Maximum);
            _captionExitDuration.Value = Math.Clamp(
                TimestampToStudioSeconds(styledCaption ? exitDuration : 250L * TimeSpan.TicksPerMillisecond),
                _captionExitDuration.Minimum,
                _captionExitDuration.Maximum);
        }
        finally
        {
            _updatingStudioEditors = previousUpdating;
        }
    }

    /// <summary>
    /// When this returns true, the compiler treats every listed control field as non-null, which
    /// lets callers skip per-field null checks.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.MemberNotNullWhen(true,
        nameof(_captionAdd), nameof(_captionRemove), nameof(_captionSelection),
        nameof(_captionText),
        nameof(_captionStart), nameof(_captionEnd), nameof(_captionX), nameof(_captionY),
        nameof(_captionWidth), nameof(_captionHeight), nameof(_captionFontSize),
        nameof(_captionFontFamily), nameof(_captionAlignment), nameof(_captionTextColor),
        nameof(_captionBackgroundColor), nameof(_captionBackgroundOpacity), nameof(_captionAnimation), nameof(_captionEasing),
        nameof(_captionTreatment), nameof(_captionAccentColor),
        nameof(_captionEnterDuration), nameof(_captionExitDuration))]
    private bool StudioCaptionInspectorReady()
    {
        return _captionAdd is not null &&
               _captionRemove is not null &&
               _captionSelection is not null &&
               _captionText is not null &&
               _captionStart is not null &&
               _captionEnd is not null &&
               _captionX is not null &&
               _captionY is not null &&
               _captionWidth is not null &&
               _captionHeight is not null &&
               _captionFontSize is not null &&
               _captionFontFamily is not null &&
               _captionAlignment is not null &&
               _captionTextColor is not null &&
               _captionBackgroundColor is not null &&
               _captionBackgroundOpacity is not null &&
               _captionAnimation is not null &&
               _captionEasing is not null &&
               _captionTreatment is not null &&
               _captionAccentColor is not null &&
               _captionEnterDuration is not null &&
               _captionExitDuration is not null;
    }

    private void ChooseSelectedStudioCaptionAccentColor()
    {
        if (_selectedCaptionId is not { } captionId ||
            _state.Captions.FirstOrDefault(item => item.Id == captionId) is not { } caption)
        {
            return;
        }

        // An accent with zero alpha counts as unset, so the dialog opens on the resolved default
        // accent instead.
        var initialColor = (caption.AccentColorBgra >> 24) & 0xFF;
        using var dialog = new EditorColorPickerDialog(
            DrawingColorFromBgra(initialColor == 0
                ? ResolveStudioLowerThirdAccentColor()
                : caption.AccentColorBgra),
            _theme,
            "Choose lower-third accent color");
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // The picked color is stored with full alpha, so it never reads as unset afterwards.
        var color = BgraFromDrawingColor(dialog.SelectedColor, 255);
        if (color == caption.AccentColorBgra)
        {
            return;
        }

        // Only the accent changes here. The caption is not normalized and the timeline is not
        // rebuilt.
        RecordRecordingEditMutation();
        _state = _state.WithCaptions(_state.Captions
            .Select(item => item.Id == captionId ? item with { AccentColorBgra = color } : item)
            .ToArray());
        _selectedCaptionId = captionId;
        RefreshStudioCaptionInspector();
        QueueStudioPreview();
        _status.Text = "Lower-third accent updated • " + FormatStudioColorValue(color) + ".";
    }

    /// <summary>
    /// Resolves the accent by priority. A project style accent with non-zero alpha wins, then the
    /// brand accent forced to full alpha, then an intro accent with non-zero alpha, then a fixed
    /// fallback color.
    /// </summary>
    private uint ResolveStudioLowerThirdAccentColor()
    {
        var projectAccent = _state.VideoStyle?.AccentColorBgra ?? 0;
        if (((projectAccent >> 24) & 0xFF) > 0)
        {
            return projectAccent;
        }

        if (_brandCaptionColors is { } brand)
        {
            return brand.AccentBgra | 0xFF000000u;
        }

        var introAccent = _state.Intro?.AccentColorBgra ?? 0;
        return ((introAccent >> 24) & 0xFF) <= 0 ? 0xFFFF8A3Du : introAccent;
    }

    /// <summary>
    /// Returns start plus the text's recommended duration, capped at the source end. For example,
    /// with duration 100, start 95 and recommendation 20, the available time is 5, so the result is
    /// 100.
    /// </summary>
    private static long ResolveStudioCaptionAutoEnd(long sourceDuration, long start, string text)
    {
        var duration = Math.Max(1L, sourceDuration);
        // Clamping keeps at least one unit available after the start.
        var safeStart = Math.Clamp(start, 0L, duration - 1L);
        var availableDuration = duration - safeStart;
        var recommended = RecordingCaptionEdit.ResolveRecommendedLowerThirdDuration100Nanoseconds(text);
        return safeStart + Math.Min(availableDuration, recommended);
    }

    /// <summary>
    /// Chooses between four lower-third boxes in normalized 0–1 coordinates. The box overlapping
    /// visible highlights least wins, and small penalties break ties in favor of bottom-left
    /// placement.
    /// </summary>
    private (double X, double Y, double Width, double Height) ResolveStudioDefaultLowerThirdPlacement(long sourceTimestamp)
    {
        var sourceWidth = Math.Max(1, _source.Width);
        var sourceHeight = Math.Max(1, _source.Height);
        var aspect = (double)sourceWidth / sourceHeight;
        // Aspect thresholds: below 0.9 is vertical, and 1.4 or above is wide. Values in between
        // use the middle defaults.
        var isVertical = aspect < 0.9;
        var isUltraWide = aspect >= 1.4;
        var margin = isVertical ? 0.08 : 0.06;
        var lowerInset = isVertical ? 0.08 : 0.07;
        var captionWidth = Math.Min(isUltraWide ? 0.62 : isVertical ? 0.84 : 0.78, 1 - margin * 2);
        var captionHeight = isVertical ? 0.15 : 0.14;
        // This value is the box's top Y, not its bottom. For a 1920x1080 source, the width is
        // 0.62, the height 0.14 and the top Y 1 - 0.07 - 0.14 = 0.79.
        var preferredBottom = Math.Clamp(1 - lowerInset - captionHeight, lowerInset, 1 - captionHeight);
        // The raised row sits one box height plus 0.04 higher, but never above 0.5. For 1920x1080
        // this gives 0.79 - 0.14 - 0.04 = 0.61.
        var elevatedBottom = Math.Clamp(preferredBottom - captionHeight - 0.04, 0.5, preferredBottom);
        // The right-aligned X mirrors the margin, and is never left of the margin. For 1920x1080
        // this gives 1 - 0.06 - 0.62 = 0.32. For a vertical source it equals the margin.
        var alternateX = Math.Max(margin, 1 - margin - captionWidth);

        (double X, double Y, double Width, double Height, double Penalty)[] candidates =
        [
            (margin, preferredBottom, captionWidth, captionHeight, 0),
            (alternateX, preferredBottom, captionWidth, captionHeight, 0.0001),
            (margin, elevatedBottom, captionWidth, captionHeight, 0.001),
            (alternateX, elevatedBottom, captionWidth, captionHeight, 0.0011)
        ];

        // Only highlight effects visible at the caption's start time are considered. With none,
        // the penalties alone pick the first candidate.
        var highlights = _state.RegionEffects
            .Where(effect => effect.Kind == RecordingRegionEffectKind.Highlight &&
                             effect.IsVisibleAt(sourceTimestamp))
            .ToArray();
        // The score is the penalty plus the total overlap area with the highlights. The penalties
        // (≤ 0.0011) only decide between boxes whose overlap is nearly equal.
        var best = candidates
            .OrderBy(candidate => candidate.Penalty + highlights.Sum(highlight =>
                ResolveStudioNormalizedOverlapArea(
                    candidate.X,
                    candidate.Y,
                    candidate.Width,
                    candidate.Height,
                    highlight.X,
                    highlight.Y,
                    highlight.Width,
                    highlight.Height)))
            .First();
        return (best.X, best.Y, best.Width, best.Height);
    }

    /// <summary>
    /// Computes the intersection area of two axis-aligned boxes. Width and height are floored at 0,
    /// so separated boxes give 0. For example, (0.06, 0.79, 0.62, 0.14) against (0.5, 0.7, 0.4,
    /// 0.3) overlaps 0.18 × 0.14 = 0.0252.
    /// </summary>
    private static double ResolveStudioNormalizedOverlapArea(
        double x1,
        double y1,
        double width1,
        double height1,
        double x2,
        double y2,
        double width2,
        double height2)
    {
        var overlapWidth = Math.Max(0, Math.Min(x1 + width1, x2 + width2) - Math.Max(x1, x2));
        var overlapHeight = Math.Max(0, Math.Min(y1 + height1, y2 + height2) - Math.Max(y1, y2));
        return overlapWidth * overlapHeight;
    }

    /// <summary>
    /// Clears every other selection id so only one kind of timeline item is selected at a time. The
    /// caller refreshes the UI afterwards.
    /// </summary>
    private void SelectStudioCaption(Guid captionId)
    {
        _selectedCaptionId = captionId;
        _selectedTransitionId = null;
        _selectedZoomKeyframeId = null;
        _selectedRegionEffectId = null;
        _selectedVideoClipId = null;
        _selectedShortcutBadgeId = null;
    }
}
