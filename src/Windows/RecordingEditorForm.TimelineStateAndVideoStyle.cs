/*
 * Keeps the recording editor's studio timeline, undo/redo history, preview requests and reusable
 * video style inspector in step with the current edit state in _state. When the state changes,
 * UpdateStudioTimelineFromState re-checks the current selection against _state, pushes a fresh
 * timeline snapshot and reads the timeline's resulting selection back into _studioSelection. Undo
 * and redo stacks are capped by PushRecordingHistorySnapshot, and after a restore the playhead is
 * placed by ResolveRecordingHistoryRestoreTimestamp. Applying a video style records the mutation
 * while _state still holds the old state, swaps in the applied state, then refreshes the timeline
 * and the intro, caption and transition inspectors and queues a preview.
 */
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm : ModernChromeForm
{
    /// <summary>
    /// Picks the project timestamp for the playhead after a history restore. If the selected intro
    /// still exists, the snapshot's project time is clamped into the intro, so an intro of
    /// 50,000,000 ticks turns 60,000,000 into 49,999,999. Otherwise a preserved source time is
    /// clamped into the trim and mapped to project time, and without one the trim start is used.
    /// </summary>
    private long ResolveRecordingHistoryRestoreTimestamp(
        RecordingEditHistorySnapshot snapshot,
        long? preservedSourceTimestamp)
    {
        if (_selectedIntroId is { } selectedIntroId &&
            _state.Intro is { } intro &&
            intro.Id == selectedIntroId)
        {
            return Math.Clamp(
                snapshot.ProjectTimestamp100Nanoseconds,
                0,
                Math.Max(0, intro.Duration100Nanoseconds - 1));
        }

        // Normalizing against the source duration gives valid trim bounds. With a trim of 10 to 20
        // exclusive, a preserved 25 becomes 19. The Math.Max keeps the upper bound at the start
        // when the trim is empty.
        RecordingTrimRange trim = _state.Trim.Normalize(_source.Duration100Nanoseconds);
        long sourceTimestamp = preservedSourceTimestamp is { } preserved
            ? Math.Clamp(
                preserved,
                trim.Start100Nanoseconds,
                Math.Max(trim.Start100Nanoseconds, trim.End100NanosecondsExclusive - 1))
            : trim.Start100Nanoseconds;
        return SourceToProjectTimestamp(sourceTimestamp);
    }

    private void RestoreStudioTimelineSelection(RecordingEditHistorySnapshot snapshot)
    {
        _studioSelection = NormalizeStudioSelection(snapshot.Selection);
    }

    /// <summary>
    /// Returns null for a missing or empty id, or for an id that no longer names anything in
    /// _state. Otherwise it returns the selection, with zoom ids mapped to their segment's primary
    /// keyframe.
    /// </summary>
    private RecordingEditorSelection? NormalizeStudioSelection(RecordingEditorSelection? selection)
    {
        if (selection is not { Id: var selectedId } || selectedId == Guid.Empty)
        {
            return null;
        }

        if (selection.Value.Kind == RecordingEditorSelectionKind.Zoom)
        {
            // A zoom selection may hold the id of any keyframe in a segment. It is collapsed to
            // the segment's primary keyframe, and it becomes null when no segment contains the id
            // or the primary is empty.
            RecordingCameraSegment segment = _state.CameraTrack
                .BuildSegments(_source.Duration100Nanoseconds)
                .FirstOrDefault(candidate => candidate.KeyframeIds.Contains(selectedId));
            return segment?.PrimaryKeyframeId is { } primary && primary != Guid.Empty
                ? new RecordingEditorSelection(RecordingEditorSelectionKind.Zoom, primary)
                : null;
        }

        // Each kind is checked against its own collection. Kinds not listed here fall to false, so
        // their selection is dropped.
        bool exists = selection.Value.Kind switch
        {
            RecordingEditorSelectionKind.Transition => _state.TimelineIndex.ContainsTransition(selectedId),
            RecordingEditorSelectionKind.Intro => _state.Intro?.Id == selectedId,
            RecordingEditorSelectionKind.RegionEffect =>
                _state.RegionEffects.Any(item => item.Id == selection.Value.Id),
            RecordingEditorSelectionKind.VideoClip => _state.TimelineIndex.ContainsClip(selectedId),
            RecordingEditorSelectionKind.ShortcutBadge =>
                _state.ShortcutBadges.Any(item => item.Id == selection.Value.Id),
            RecordingEditorSelectionKind.Caption =>
                _state.Captions.Any(item => item.Id == selection.Value.Id),
            _ => false
        };
        return exists ? selection.Value : null;
    }

    /// <summary>
    /// Each button is enabled only while editing is enabled and its stack holds at least one
    /// snapshot. A button that is still null is skipped.
    /// </summary>
    private void RefreshRecordingHistoryActions()
    {
        if (_studioUndo is not null)
        {
            _studioUndo.Enabled = _recordingEditingEnabled && _recordingUndo.Count > 0;
        }

        if (_studioRedo is not null)
        {
            _studioRedo.Enabled = _recordingEditingEnabled && _recordingRedo.Count > 0;
        }
    }

    /// <summary>
    /// Pushes while keeping at most RecordingHistoryLimit entries by dropping the oldest. A Stack
    /// enumerates from the top, so Take keeps the newest entries, and they are re-pushed in reverse
    /// to restore the same order. With a limit of 3 and A, B, C from the top, A and B are kept,
    /// then the new snapshot goes on top and C is gone.
    /// </summary>
    private static void PushRecordingHistorySnapshot(
        Stack<RecordingEditHistorySnapshot> history,
        RecordingEditHistorySnapshot snapshot)
    {
        if (history.Count >= RecordingHistoryLimit)
        {
            RecordingEditHistorySnapshot[] retained = history.Take(RecordingHistoryLimit - 1).ToArray();
            history.Clear();
            for (int index = retained.Length - 1; index >= 0; index--)
            {
                history.Push(retained[index]);
            }
        }

        history.Push(snapshot);
    }

    /// <summary>
    /// The export recap and total time label are refreshed even when no timeline control exists.
    /// Selection handling below runs only when it does.
    /// </summary>
    private void UpdateStudioTimelineFromState()
    {
        RefreshExportRecap();
        if (_studioTotalTime is not null)
        {
            _studioTotalTime.Text = FormatTime(ProjectDuration100Nanoseconds());
        }

        if (_studioTimeline is null)
        {
            return;
        }

        ClearStudioTimelineHoverDetails();
        RecordingEditorSelection? previousSelection = _studioSelection;
        RecordingEditorSelection? selection = NormalizeStudioSelection(previousSelection);
        // The flag marks the span in which the timeline's selection is being set from state. The
        // finally block clears it even if ApplySnapshot throws.
        _synchronizingStudioTimelineSelection = true;
        try
        {
            _studioTimeline.ApplySnapshot(CreateStudioTimelineSnapshot(selection));
            // The timeline's selection is read back rather than assumed, so _studioSelection
            // matches what the control actually shows.
            _studioSelection = _studioTimeline.Selection;
        }
        finally
        {
            _synchronizingStudioTimelineSelection = false;
        }

        // Compared with the value before normalization, so a selection dropped because its item
        // was deleted also raises the change handler.
        if (_studioSelection != previousSelection)
        {
            OnStudioTimelineSelectionChanged();
        }

        RefreshStudioZoomTrackInspector();
    }

    /// <summary>
    /// Bundles project duration, frame duration and the edit state's collections with the
    /// selection. Subtitle cues fall back to an empty list when the project has no subtitles.
    /// </summary>
    private RecordingEditorTimelineSnapshot CreateStudioTimelineSnapshot(
        RecordingEditorSelection? selection)
    {
        return new RecordingEditorTimelineSnapshot(
            ProjectDuration100Nanoseconds(),
            StudioFrameDuration100Nanoseconds(),
            _state.ProjectTimeline,
            _state.Intro,
            _state.Captions,
            _state.Transitions,
            _state.TimelineIndex,
            _state.CameraTrack.Keyframes,
            _state.ShortcutBadges,
            _state.RegionEffects,
            _state.VideoClips,
            selection)
        {
            SubtitleCues = _state.Subtitles?.Cues ?? [],
            ZoomSuggestions = BuildStudioZoomSuggestionGhosts(),
            Webcam = StudioWebcamLane(),
            Audio = StudioAudioLane()
        };
    }

    private long CurrentStudioTimestamp()
    {
        return _currentProjectTimestamp100Nanoseconds;
    }

    private bool TryCurrentStudioSourceTimestamp(out long sourceTimestamp100Nanoseconds)
    {
        return TryProjectToSourceTimestamp(
            CurrentStudioTimestamp(),
            out sourceTimestamp100Nanoseconds);
    }

    /// <summary>
    /// Falls back to source time 0 when the current project time does not map to a source
    /// timestamp.
    /// </summary>
    private long CurrentStudioSourceTimestampOrStart()
    {
        return TryCurrentStudioSourceTimestamp(out long sourceTimestamp)
            ? sourceTimestamp
            : 0L;
    }

    private void QueueStudioPreview()
    {
        QueueStudioPreview(StudioSliderDragged());
    }

    /// <summary>
    /// A slider drag counts only when the dragged slider is still alive and sits on this form or on
    /// the studio popover. Drags in other windows therefore do not switch the preview mode.
    /// </summary>
    private bool StudioSliderDragged()
    {
        ModernSlider slider = ModernSlider.Dragged;
        return slider is not null &&
            !slider.IsDisposed &&
            slider.FindForm() is { } form &&
            (ReferenceEquals(form, this) || ReferenceEquals(form, _studioPopover));
    }

    private void QueueStudioLivePreview()
    {
        QueueStudioPreview(live: true);
    }

    /// <summary>
    /// The timestamp is clamped to the last tick of the project. A duration of 100 caps it at 99,
    /// and a zero duration gives 0. The live flag is cleared during playback, and QueuePreview
    /// receives its inverse as the second argument and the flag itself as the third.
    /// </summary>
    private void QueueStudioPreview(bool live)
    {
        long timestamp = Math.Min(
            CurrentStudioTimestamp(),
            Math.Max(0, ProjectDuration100Nanoseconds() - 1));
        UpdateStudioGapPreviewSurface(timestamp);
        live &= !_playbackActive;
        QueuePreview(timestamp, !live, live);
    }

    /// <summary>
    /// Enables or disables the add button, every look chip, the beautify button and the mode
    /// indicator together. Controls that are null are skipped.
    /// </summary>
    private void SetStudioChromeEnabled(bool enabled)
    {
        if (_studioAddButton is not null)
        {
            _studioAddButton.Enabled = enabled;
        }

        foreach (StudioLookChip chip in _studioLookChips.Values)
        {
            chip.Enabled = enabled;
        }

        if (_beautifyButton is not null)
        {
            _beautifyButton.Enabled = enabled;
        }

        if (_studioModeIndicator is not null)
        {
            _studioModeIndicator.Enabled = enabled;
        }
    }

    private void SetStudioSnapEnabled(bool enabled)
    {
        if (_snapTimeline is not null)
        {
            _snapTimeline.Enabled = enabled;
        }
    }

    /// <summary>
    /// Builds a rectangle from two corners in any order. For example, (10,40) and (30,5) give left
    /// 10, top 5, right 30 and bottom 40.
    /// </summary>
    private static Rectangle NormalizeRectangle(Point first, Point second)
    {
        int left = Math.Min(first.X, second.X);
        int top = Math.Min(first.Y, second.Y);
        int right = Math.Max(first.X, second.X);
        int bottom = Math.Max(first.Y, second.Y);
        return Rectangle.FromLTRB(left, top, right, bottom);
    }

    /// <summary>
    /// Controls are created at 0,0 and positioned later by the row layout, which is also stored in
    /// _styleRowLayout. The card's height is set to 476.
    /// </summary>
    private Panel BuildVideoStyleInspectorCard()
    {
        Panel card = CreateInspectorCard("Style", 476);
        InspectorRowLayout layout = new(card, 42, 14, 16, 14);
        _styleRowLayout = layout;
        ModernTextLabel styleLabel = AddInspectorCaption(card, "Reusable video style", 0, 0);
        _videoStyleChoice = CreateChoice(_theme, 0, 0, StudioExportCardMinWidthDip, "Reusable video style");
        _videoStyleChoice.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        _videoStyleChoice.Items.AddRange(RecordingVideoStyles.Gallery
            .Select(static item => (object)item.Name)
            .ToArray());
        RecordingVideoStyleSnapshot savedStyle = _state.VideoStyle;
        // Looks up the saved style's gallery position by an ordinal match on DefinitionId. With no
        // saved style, or no match, DefaultIfEmpty yields 0, so the first gallery entry is shown.
        int savedIndex = savedStyle is null
            ? 0
            : RecordingVideoStyles.Gallery
                .Select(static (item, index) => (item.Id, index))
                .Where(item => string.Equals(item.Id, savedStyle.DefinitionId, StringComparison.Ordinal))
                .Select(static item => item.index)
                .DefaultIfEmpty()
                .First();
        // An empty gallery leaves nothing selected (-1). Otherwise the index is clamped into
        // range.
        _videoStyleChoice.SelectedIndex = RecordingVideoStyles.Gallery.Count == 0
            ? -1
            : Math.Clamp(savedIndex, 0, RecordingVideoStyles.Gallery.Count - 1);
        card.Controls.Add(_videoStyleChoice);
        _videoStyleStatus = new ModernTextLabel
        {
            Height = 82,
            Text = "No saved style snapshot.",
            ForeColor = _theme.MutedText,
            BackColor = _theme.Card,
            Font = CreateRecordingSecondaryFont(),
            AutoEllipsis = false,
            AccessibleName = "Saved video style snapshot"
        };
        RecordingThemeRoles.SetThemeRole(_videoStyleStatus, RecordingThemeRole.Card, RecordingThemeRole.MutedText);
        card.Controls.Add(_videoStyleStatus);
        ModernTextLabel applyLabel = AddInspectorCaption(card, "Apply scope", 0, 0);

        _videoStyleApplyIntro = CreateToggle(_theme, "Intro / title", 0, 0, StudioExportCardMinWidthDip);
        // All three apply scopes start checked.
        _videoStyleApplyIntro.Checked = true;
        _videoStyleApplyIntro.AccessibleName = "Apply video style to the Intro title appearance";
        card.Controls.Add(_videoStyleApplyIntro);
        _videoStyleApplyCaptions = CreateToggle(_theme, "Existing captions", 0, 0, StudioExportCardMinWidthDip);
        _videoStyleApplyCaptions.Checked = true;
        _videoStyleApplyCaptions.AccessibleName = "Apply video style to existing caption appearance";
        card.Controls.Add(_videoStyleApplyCaptions);
        _videoStyleApplyTransitions = CreateToggle(_theme, "Existing transitions", 0, 0, StudioExportCardMinWidthDip);
        _videoStyleApplyTransitions.Checked = true;
        _videoStyleApplyTransitions.AccessibleName = "Apply video style to existing transition appearance";
        card.Controls.Add(_videoStyleApplyTransitions);
        _videoStyleApply = new ModernActionButton(_theme, false)
        {
            Height = 34,
            Text = "Apply style",
            AccessibleName = "Apply the selected reusable video style"
        };
        _videoStyleApply.Click += (_, _) => ApplyStudioVideoStyle();
        card.Controls.Add(_videoStyleApply);
        ModernTextLabel styleHelp = new()
        {
            Height = 78,
            Text = "Apply saves resolved appearance values in this project. Unchecked object groups keep their manual appearance. Timing, text, layout, logo assets, transition duration, and transition focal points stay authored.",
            ForeColor = _theme.MutedText,
            BackColor = _theme.Card,
            Font = CreateRecordingSecondaryFont(),
            AutoEllipsis = false
        };
        RecordingThemeRoles.SetThemeRole(styleHelp, RecordingThemeRole.Card, RecordingThemeRole.MutedText);
        card.Controls.Add(styleHelp);

        layout.AddRow(styleLabel, _videoStyleChoice, 0, null, -1, 18, 28, -1, false);
        layout.AddNote(_videoStyleStatus, 6, 82);
        layout.AddRow(applyLabel, _videoStyleApplyIntro, 0, null, 10, 22, 28, -1, false);
        layout.AddRow(
            null,
            _videoStyleApplyCaptions,
            0,
            null,
            2,
            18,
            28,
            -1,
            false);
        layout.AddRow(
            null,
            _videoStyleApplyTransitions,
            0,
            null,
            2,
            18,
            28,
            -1,
            false);
        layout.AddRow(null, _videoStyleApply, 0, null, 8, 18, 28, -1, false);
        layout.AddNote(styleHelp, 12, 78);
        // Changes to either note's text trigger a relayout of the inspector cards.
        styleHelp.TextChanged += (_, _) => RelayoutStudioInspectorCards();
        _videoStyleStatus.TextChanged += (_, _) => RelayoutStudioInspectorCards();
        // The layout is applied before the selection handler is attached. The explicit refresh
        // after it then fills in the status text and enabled states.
        layout.Apply(card.Width);

        _videoStyleChoice.SelectedIndexChanged += (_, _) => RefreshStudioVideoStyleInspector();
        RefreshStudioVideoStyleInspector();
        return card;
    }

    /// <summary>
    /// Returns null when there is no choice control, no selection, or an index outside the gallery.
    /// </summary>
    private RecordingVideoStyleDefinition SelectedStudioVideoStyleDefinition()
    {
        int index = _videoStyleChoice?.SelectedIndex ?? -1;
        return index >= 0 && index < RecordingVideoStyles.Gallery.Count
            ? RecordingVideoStyles.Gallery[index]
            : null;
    }

    private void ApplyStudioVideoStyle()
    {
        // Does nothing while editing is disabled or a history restore is in progress. It also does
        // nothing when no style is selected.
        if (!_recordingEditingEnabled || _restoringRecordingHistory ||
            SelectedStudioVideoStyleDefinition() is not { } definition)
        {
            return;
        }

        RecordingVideoStyleApplyScope scope = RecordingVideoStyleApplyScope.None;
        if (_videoStyleApplyIntro?.Checked ?? false)
        {
            scope |= RecordingVideoStyleApplyScope.Intro;
        }

        if (_videoStyleApplyCaptions?.Checked ?? false)
        {
            scope |= RecordingVideoStyleApplyScope.Captions;
        }

        if (_videoStyleApplyTransitions?.Checked ?? false)
        {
            scope |= RecordingVideoStyleApplyScope.Transitions;
        }

        // With no scope checked, only a status message is shown. Nothing is recorded in history
        // and the state is left unchanged.
        if (scope == RecordingVideoStyleApplyScope.None)
        {
            _status.Text = "Choose at least one Style apply scope.";
            return;
        }

        // The definition is resolved into a concrete snapshot, with fonts picked by
        // ResolveStudioStyleFontFamily. The applier then builds the next state from the current
        // one.
        RecordingVideoStyleSnapshot resolved = definition.Resolve(ResolveStudioStyleFontFamily);
        RecordingEditState next = RecordingVideoStyleApplier.Apply(_state, resolved, scope);
        // This runs while _state still holds the prior state, before the assignment below. That
        // lets a single Undo return to the previous appearance, as the status text reports.
        RecordRecordingEditMutation();
        _state = next;
        UpdateStudioTimelineFromState();
        RefreshStudioVideoStyleInspector();
        RefreshStudioIntroInspector();
        RefreshStudioCaptionInspector();
        RefreshStudioTransitionInspector();
        QueueStudioPreview();
        _status.Text = $"{resolved.DisplayName} applied • {FormatStudioVideoStyleScope(scope)} • one Undo restores the previous appearance.";
    }

    /// <summary>
    /// Returns early until every style control has been built. Editing is allowed only when it is
    /// enabled and the gallery is non-empty.
    /// </summary>
    private void RefreshStudioVideoStyleInspector()
    {
        if (_videoStyleChoice is null ||
            _videoStyleApplyIntro is null ||
            _videoStyleApplyCaptions is null ||
            _videoStyleApplyTransitions is null ||
            _videoStyleApply is null ||
            _videoStyleStatus is null)
        {
            return;
        }

        bool writable = _recordingEditingEnabled && RecordingVideoStyles.Gallery.Count > 0;
        _videoStyleChoice.Enabled = writable;
        _videoStyleApplyIntro.Enabled = writable;
        _videoStyleApplyCaptions.Enabled = writable;
        _videoStyleApplyTransitions.Enabled = writable;
        _videoStyleApply.Enabled = writable;
        RecordingVideoStyleDefinition draft = SelectedStudioVideoStyleDefinition();
        RecordingVideoStyleSnapshot saved = _state.VideoStyle;
        // Without a saved snapshot, the status names the selected draft. If nothing is selected,
        // it reports that no styles are available.
        if (saved is null)
        {
            _videoStyleStatus.Text = draft is null
                ? "No reusable styles are available."
                : $"No saved style snapshot. Selected draft: {draft.Name}. Apply resolves and owns its appearance in this project.";
            return;
        }

        // The saved snapshot is normalized before display. A null fallback warning adds nothing,
        // and the draft name is appended only when the draft differs from the saved definition.
        RecordingVideoStyleSnapshot normalizedSaved = saved.Normalize();
        string fallbackWarning = BuildStudioFontFallbackWarning(normalizedSaved.ContentFontFamily);
        string draftSuffix = draft is not null &&
            !string.Equals(
                draft.Id,
                normalizedSaved.DefinitionId,
                StringComparison.Ordinal)
                ? $" Draft: {draft.Name}."
                : string.Empty;
        _videoStyleStatus.Text =
            $"Saved: {normalizedSaved.DisplayName} • {normalizedSaved.ContentFontFamily} • " +
            $"{normalizedSaved.PreferredTransition.RecipeName}." +
            (fallbackWarning is null ? string.Empty : " " + fallbackWarning) +
            draftSuffix;
    }

    /// <summary>
    /// Lists the checked groups in a fixed order; for example, Intro with Transitions gives "Intro
    /// + Transitions". An empty scope gives "no objects".
    /// </summary>
    private static string FormatStudioVideoStyleScope(RecordingVideoStyleApplyScope scope)
    {
        List<string> names = new(3);
        if (scope.HasFlag(RecordingVideoStyleApplyScope.Intro)) names.Add("Intro");
        if (scope.HasFlag(RecordingVideoStyleApplyScope.Captions)) names.Add("Captions");
        if (scope.HasFlag(RecordingVideoStyleApplyScope.Transitions)) names.Add("Transitions");
        return names.Count == 0 ? "no objects" : string.Join(" + ", names);
    }
}
