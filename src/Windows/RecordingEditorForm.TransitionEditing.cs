/*
 * Edits the transitions at boundaries on a recording's video timeline. The entry points are
 * inspector control changes, the color picker, gallery recipes applied by click or drag, duration
 * and boundary drags on the timeline, bulk apply and remove, and the audition toggle.
 * Single-boundary edits resolve a target boundary, build a new transition record with a
 * with-expression, and pass it to CommitStudioTransitionEdit. That method re-resolves the boundary
 * on the current state, clamps the duration, and then removes, appends or replaces the transition.
 * Every path that changes the state captures the source position, calls
 * RecordRecordingEditMutation before replacing _state, rebuilds the timeline, restores the
 * position, refreshes the inspector and queues a preview. These paths share _state, the remembered
 * _transitionTargetBoundary, the selection Ids and the _status text.
 */
using KeyEventArgs = System.Windows.Forms.KeyEventArgs;
using KeyPressEventArgs = System.Windows.Forms.KeyPressEventArgs;
using KeyEventHandler = System.Windows.Forms.KeyEventHandler;
using KeyPressEventHandler = System.Windows.Forms.KeyPressEventHandler;
using MouseEventArgs = System.Windows.Forms.MouseEventArgs;
using MouseEventHandler = System.Windows.Forms.MouseEventHandler;
using Keys = System.Windows.Forms.Keys;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm : ModernChromeForm
{
    /// <summary>
    /// Turns one inspector control change into a new transition record for the current target
    /// boundary and commits it. Only the property named by change is taken from its control; every
    /// other field comes from the transition already at that boundary, so a boundary with no
    /// transition yet gets no edit.
    /// </summary>
    private void UpdateStudioTransitionFromEditors(StudioTransitionEditorChange change)
    {
        // Returns without editing while either flag is set, while the inspector is not ready, when
        // no boundary resolves, or when the boundary holds no transition.
        if (_updatingStudioEditors || _restoringRecordingHistory ||
            !StudioTransitionInspectorReady() ||
            !TryResolveStudioTransitionTargetBoundary(out var target) ||
            _state.ResolveTransitionAtBoundary(target.BoundaryKind, target.TargetClipId) is not { } currentEdit)
        {
            return;
        }

        // Direction maps the list index as follows: 1 is right-to-left, 2 is top-to-bottom, 3 is
        // bottom-to-top, and 0 or any other non-negative index is left-to-right. The "is var
        // updated" pattern only lets the record be built inside the guard. A negative index on
        // Direction or Easing falls to the last arm and yields the unchanged record. Focal values
        // arrive as percentages and are divided by 100, so 50 becomes 0.5, and either focal change
        // also sets the motion profile to Refined.
        var edit = change switch
        {
            StudioTransitionEditorChange.Direction when _transitionDirection.SelectedIndex >= 0 &&
                currentEdit with
                {
                    Direction = _transitionDirection.SelectedIndex switch
                    {
                        1 => RecordingWipeDirection.RightToLeft,
                        2 => RecordingWipeDirection.TopToBottom,
                        3 => RecordingWipeDirection.BottomToTop,
                        _ => RecordingWipeDirection.LeftToRight
                    }
                } is var updated => updated,
            StudioTransitionEditorChange.Duration =>
                currentEdit with { Duration100Nanoseconds =
                    StudioSecondsToTimestamp(_transitionDuration.Value) },
            StudioTransitionEditorChange.Feather =>
                currentEdit with { FeatherPercent = (int)_transitionFeather.Value },
            StudioTransitionEditorChange.Intensity =>
                currentEdit with { IntensityPercent = (int)_transitionIntensity.Value },
            StudioTransitionEditorChange.Easing when _transitionEasing.SelectedIndex >= 0 =>
                currentEdit with { Easing = PresentationEasingFromChoiceIndex(_transitionEasing.SelectedIndex) },
            StudioTransitionEditorChange.FocalX =>
                currentEdit with { FocalX = (double)_transitionFocalX.Value / 100d,
                    MotionProfile = RecordingTransitionMotionProfile.Refined },
            StudioTransitionEditorChange.FocalY =>
                currentEdit with { FocalY = (double)_transitionFocalY.Value / 100d,
                    MotionProfile = RecordingTransitionMotionProfile.Refined },
            _ => currentEdit
        };
        // Records compare by value, so a control set to the value the transition already has
        // produces no commit.
        if (edit == currentEdit)
        {
            return;
        }

        // The label leads the status line. For duration it shows the committed value in seconds,
        // so 7,500,000 ticks becomes "Duration 0.75 s". For intensity, the kind's own label loses
        // its " %" suffix. Focal X, focal Y and any other change fall to "Zoom focus".
        var label = change switch
        {
            StudioTransitionEditorChange.Duration =>
                $"Duration {TimeSpan.FromTicks(edit.Duration100Nanoseconds).TotalSeconds:0.00} s",
            StudioTransitionEditorChange.Direction => "Direction",
            StudioTransitionEditorChange.Easing => "Easing",
            StudioTransitionEditorChange.Feather => "Softness",
            StudioTransitionEditorChange.Intensity =>
                GaldaVio.Core.RecordingTransitionKindTraits.IntensityLabel(edit.Kind).Replace(" %", string.Empty, StringComparison.Ordinal),
            _ => "Zoom focus"
        };
        // The boundary passed here is resolved again inside the commit, which also clamps the
        // duration to what that boundary allows.
        CommitStudioTransitionEdit(
            target,
            edit,
            $"{label} • {FormatStudioTransitionKind(edit.Kind)} • Ctrl+Z undoes.");
    }

    /// <summary>
    /// Lets the user pick a color for the targeted transition in a modal dialog. Nothing happens
    /// unless editing is enabled, a transition exists at the target, and its kind uses a color.
    /// </summary>
    private void ChooseStudioTransitionColor()
    {
        if (!_recordingEditingEnabled ||
            !TryResolveStudioTransitionTargetBoundary(out var target) ||
            _state.ResolveTransitionAtBoundary(target.BoundaryKind, target.TargetClipId) is not { } transition ||
            !GaldaVio.Core.RecordingTransitionKindTraits.UsesColor(transition.Kind))
        {
            return;
        }
        // The dialog opens on the transition's current color and is disposed when the method
        // returns.
        using var dialog = new EditorColorPickerDialog(
            DrawingColorFromBgra(transition.ColorBgra), _theme, "Choose transition color");
        // Cancel, or any other result that is not OK, leaves the transition untouched.
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        // Alpha is forced to 255 whatever the dialog returned.
        var bgra = BgraFromDrawingColor(dialog.SelectedColor, 255);
        CommitStudioTransitionEdit(
            target,
            transition with { ColorBgra = bgra, ColorMode = RecordingTransitionColorMode.Authored },
            $"Transition color {FormatStudioColorValue(bgra)} • Ctrl+Z undoes.");
    }

    /// <summary>
    /// Applies a gallery recipe chosen by click. The tool mode and the transition inspector card
    /// switch before the target is resolved, so they are shown even when no boundary is found and
    /// only a status hint appears.
    /// </summary>
    private void ApplyStudioTransitionRecipe(RecordingTransitionRecipe recipe)
    {
        if (!_recordingEditingEnabled)
        {
            return;
        }

        SetStudioToolMode(RecordingEditorToolMode.Transition);
        ShowStudioInspectorCard(_transitionInspectorCard);
        if (!TryResolveStudioTransitionTargetBoundary(out var boundary))
        {
            _status.Text = $"{recipe.Name} • select a cut on the VIDEO lane first.";
            return;
        }
        ApplyStudioTransitionRecipeAtBoundary(recipe, boundary);
    }

    /// <summary>
    /// Runs on each pointer update of a drag from the gallery. It converts the screen point to
    /// timeline coordinates, has the timeline update its drop highlight, and reports in the status
    /// line whether the pointer is over an accepted boundary.
    /// </summary>
    private void UpdateStudioTransitionGalleryDrag(RecordingTransitionGalleryPointerEventArgs eventArgs)
    {
        if (!_recordingEditingEnabled || _studioTimeline is null)
        {
            return;
        }
        // The mode is set only when it differs, since this runs for every pointer update.
        if (_studioToolMode != RecordingEditorToolMode.Transition)
        {
            SetStudioToolMode(RecordingEditorToolMode.Transition);
        }

        var point = _studioTimeline.PointToClient(eventArgs.ScreenPoint);
        var accepted = _studioTimeline.UpdateTransitionDropPreview(
            point, out var target);
        _status.Text = accepted
            ? $"Drop {eventArgs.Recipe.Name} on {FormatStudioTransitionBoundaryTarget(target)}."
            : $"Drag {eventArgs.Recipe.Name} to a highlighted cut on the VIDEO lane.";
    }

    /// <summary>
    /// Finishes a gallery drag by testing the drop point again instead of relying on the last
    /// preview. The recipe is placed only if that point is accepted and editing is still enabled.
    /// </summary>
    private void CompleteStudioTransitionGalleryDrag(RecordingTransitionGalleryPointerEventArgs eventArgs)
    {
        if (_studioTimeline is null)
        {
            return;
        }
        try
        {
            var point = _studioTimeline.PointToClient(eventArgs.ScreenPoint);
            if (!_recordingEditingEnabled ||
                !_studioTimeline.UpdateTransitionDropPreview(point, out var target))
            {
                _status.Text = "Transition not placed • drop a style on a highlighted cut on the VIDEO lane.";
                return;
            }
            ApplyStudioTransitionRecipeAtBoundary(eventArgs.Recipe, target);
        }
        finally
        {
            // Runs on success, on the early return and on exceptions, so the drop highlight never
            // outlives the drag.
            _studioTimeline.ClearTransitionDropPreview();
        }
    }

    /// <summary>
    /// An abandoned drag only clears the highlight and leaves the state as it is; a missing
    /// timeline is skipped.
    /// </summary>
    private void CancelStudioTransitionGalleryDrag()
    {
        _studioTimeline?.ClearTransitionDropPreview();
    }

    /// <summary>
    /// Builds a recipe's draft at the boundary and commits it. The existing transition's Id goes
    /// into the draft, and the commit reuses that Id too, so a boundary that already has a
    /// transition gets it replaced.
    /// </summary>
    private void ApplyStudioTransitionRecipeAtBoundary(
        RecordingTransitionRecipe recipe,
        RecordingResolvedTransitionBoundary target)
    {
        var existing = _state.ResolveTransitionAtBoundary(target.BoundaryKind, target.TargetClipId);
        var transition = recipe.CreateDraft(target, existing?.Id);
        transition = ResolveStudioTransitionRecipeColor(recipe, transition);
        CommitStudioTransitionEdit(
            target,
            transition,
            $"{recipe.Name} • {FormatStudioTransitionBoundaryRelationship(target)} at " +
            $"{FormatStudioTransitionBoundaryTarget(target)} • Ctrl+Z undoes.");
    }

    /// <summary>
    /// Only for the recipe with id "dip-to-brand" does the color come from the project's video
    /// style accent. Any other recipe, or a project without a video style, gets the draft back
    /// unchanged.
    /// </summary>
    private RecordingTransitionEdit ResolveStudioTransitionRecipeColor(
        RecordingTransitionRecipe recipe,
        RecordingTransitionEdit edit)
    {
        if (!string.Equals(recipe.Id, "dip-to-brand", StringComparison.Ordinal) ||
            _state.VideoStyle is not { } style)
        {
            return edit;
        }
        // The mask keeps the low three bytes of the accent and sets the top byte to 0xFF, so an
        // accent of 0x80336699 becomes 0xFF336699.
        return edit with
        {
            ColorBgra = (style.AccentColorBgra & 0x00FFFFFFu) | 0xFF000000u,
            ColorMode = RecordingTransitionColorMode.Authored
        };
    }

    /// <summary>
    /// This is the central commit for single-boundary edits, and a null edit turns the boundary
    /// into a hard cut. The requested boundary is resolved again against the current state, and a
    /// boundary that no longer resolves stops the commit. The resolved boundary, not the requested
    /// one, supplies the kind, clip and maximum duration.
    /// </summary>
    private void CommitStudioTransitionEdit(
        RecordingResolvedTransitionBoundary requestedBoundary,
        RecordingTransitionEdit? edit,
        string status)
    {
        if (!_recordingEditingEnabled ||
            !_state.TryResolveTransitionBoundary(
                requestedBoundary.BoundaryKind,
                requestedBoundary.TargetClipId,
                out var target))
        {
            return;
        }

        var existing = _state.ResolveTransitionAtBoundary(
            target.BoundaryKind, target.TargetClipId);
        // The applied record keeps the Id of any transition already at the boundary. Its duration
        // is clamped between 1 and the maximum, and a maximum below 1 counts as 1. So a request of
        // 0 becomes 1, and 8,000,000 against a maximum of 5,000,000 becomes 5,000,000. Normalize
        // then runs on the result.
        var applied = edit is null
            ? null
            : (edit with
            {
                Id = existing?.Id ?? edit.Id,
                BoundaryKind = target.BoundaryKind,
                TargetClipId = target.TargetClipId,
                Duration100Nanoseconds = Math.Min(
                    Math.Max(1L, edit.Duration100Nanoseconds),
                    Math.Max(1L, target.MaximumDuration100Nanoseconds))
            }).Normalize();
        // The boundary is remembered before the no-op check, so later edits target it even when
        // nothing changed.
        _transitionTargetBoundary = target;
        // Both values being null means a hard cut was asked to become a hard cut; an equal record
        // means the edit changes nothing. Either way no mutation is recorded: the inspector is
        // refreshed and a status is shown.
        if (applied == existing)
        {
            RefreshStudioTransitionInspector();
            _status.Text = applied is null
                ? "This cut is already a hard cut."
                : status;
            return;
        }

        // The audition flag and the source position are captured before the state is replaced. The
        // position is restored once the timeline is rebuilt, and the audition is restarted at the
        // end.
        var wasAuditioning = _transitionAuditionActive;
        var previewSourceTimestamp = TryCurrentStudioSourceTimestamp(out var sourceTimestamp)
            ? (long?)sourceTimestamp : null;
        // Every path reaching this point calls it before _state is replaced.
        RecordRecordingEditMutation();
        // A null edit reaching here means existing is not null, because null equal to null would
        // have returned above; that is why existing is dereferenced with !. After removal the clip
        // after the cut is selected, or the clip before it when there is none.
        if (applied is null)
        {
            _state = _state.WithTransitions(
                _state.Transitions.Where(item => item.Id != existing!.Id).ToArray());
            _selectedTransitionId = null;
            _selectedVideoClipId = target.IncomingClipId ?? target.OutgoingClipId;
        }
        else if (existing is null)
        {
            // A new transition is appended to the end of the list.
            _state = _state.WithTransitions(_state.Transitions.Append(applied).ToArray());
            SelectStudioTransitionAfterBoundaryEdit(applied.Id);
        }
        else
        {
            // A replacement takes the old transition's position in the list.
            _state = _state.WithTransitions(_state.Transitions
                .Select(item => item.Id == existing.Id ? applied : item)
                .ToArray());
            SelectStudioTransitionAfterBoundaryEdit(applied.Id);
        }
        UpdateStudioTimelineFromState();
        RestoreStudioProjectPositionAfterPreRollChange(previewSourceTimestamp);
        RefreshStudioTransitionInspector();
        QueueStudioPreview();
        // The audition restarts silently at the resolved boundary, but only when one was running
        // and a transition remains; it is not restarted after a removal.
        if (wasAuditioning && applied is not null)
        {
            StartStudioTransitionAudition(target, announce: false);
        }
        _status.Text = status;
    }

    /// <summary>
    /// Turns the targeted boundary into a hard cut by committing a null edit. If no boundary
    /// resolves, nothing happens.
    /// </summary>
    private void RemoveStudioTransitionAtTarget()
    {
        if (!TryResolveStudioTransitionTargetBoundary(out var target))
        {
            return;
        }
        CommitStudioTransitionEdit(
            target,
            null,
            $"Hard cut • {FormatStudioTransitionBoundaryRelationship(target)} • Ctrl+Z restores the transition.");
    }

    /// <summary>
    /// Puts one transition on every cut in a single state change. A null template uses the first
    /// gallery recipe, drafted at the first cut with the recipe's own duration and the brand color
    /// rule. A given template is used as is, and its matching recipe only names it in the status.
    /// </summary>
    private void ApplyStudioTransitionToAllCuts(RecordingTransitionEdit? template)
    {
        if (!_recordingEditingEnabled)
        {
            return;
        }
        var cuts = RecordingTransitionBulkEdits.ResolveCuts(_state);
        if (cuts.Count == 0)
        {
            _status.Text = "No cuts yet • split the VIDEO lane to create cuts.";
            return;
        }

        var recipe = template is null
            ? GaldaVio.Core.RecordingTransitionRecipes.Gallery[0]
            : GaldaVio.Core.RecordingTransitionRecipes.Match(template);
        var transition = template ?? ResolveStudioTransitionRecipeColor(
            recipe,
            recipe.CreateDraft(cuts[0], null) with
            {
                Duration100Nanoseconds = recipe.Duration100Nanoseconds
            });
        var updated = RecordingTransitionBulkEdits.WithTransitionAtAllCuts(_state, transition);
        // The lists are compared element by element with record equality. If no transition would
        // change, the state stays as is and no mutation is recorded.
        if (updated.Transitions.SequenceEqual(_state.Transitions))
        {
            _status.Text = "Every cut already uses this transition.";
            return;
        }

        // Any running audition is stopped before the bulk change and is not restarted.
        StopStudioTransitionAudition(false);
        var previewSourceTimestamp = TryCurrentStudioSourceTimestamp(out var sourceTimestamp)
            ? (long?)sourceTimestamp : null;
        RecordRecordingEditMutation();
        _state = updated;
        UpdateStudioTimelineFromState();
        RestoreStudioProjectPositionAfterPreRollChange(previewSourceTimestamp);
        RefreshStudioTransitionInspector();
        QueueStudioPreview();
        // Match may find no recipe, so the kind's display name is the fallback. The plural rule
        // gives "1 cut" but "3 cuts".
        var name = recipe?.Name ?? FormatStudioTransitionKind(transition.Kind);
        _status.Text = $"{name} on all {cuts.Count} cut{(cuts.Count == 1 ? string.Empty : "s")} • one Undo reverts.";
    }

    /// <summary>
    /// Deletes every transition as one mutation, and does nothing when editing is off or no
    /// transitions exist. The count is taken before the state is replaced so the status reports
    /// what was removed, and the undo offer follows the status.
    /// </summary>
    private void RemoveAllStudioTransitions()
    {
        if (!_recordingEditingEnabled || _state.Transitions.Count == 0)
        {
            return;
        }
        StopStudioTransitionAudition(false);
        var removedCount = _state.Transitions.Count;
        var previewSourceTimestamp = TryCurrentStudioSourceTimestamp(out var sourceTimestamp)
            ? (long?)sourceTimestamp : null;
        RecordRecordingEditMutation();
        _state = RecordingTransitionBulkEdits.WithoutTransitions(_state);
        _selectedTransitionId = null;
        UpdateStudioTimelineFromState();
        RestoreStudioProjectPositionAfterPreRollChange(previewSourceTimestamp);
        RefreshStudioTransitionInspector();
        QueueStudioPreview();
        _status.Text = $"Deleted {removedCount} transition{(removedCount == 1 ? string.Empty : "s")}.";
        OfferStatusUndo();
    }

    /// <summary>
    /// Picks the boundary that edits apply to, trying in order: the remembered boundary if it still
    /// resolves, the selected transition's boundary, the target clip's entrance, and the primary
    /// video entrance. The last step can fail too, in which case false is returned.
    /// </summary>
    private bool TryResolveStudioTransitionTargetBoundary(
        out RecordingResolvedTransitionBoundary boundary)
    {
        if (_transitionTargetBoundary is { } remembered &&
            _state.TryResolveTransitionBoundary(
                remembered.BoundaryKind, remembered.TargetClipId, out boundary))
        {
            return true;
        }
        if (GetSelectedStudioTransition() is { } selectedTransition &&
            _state.TryResolveTransitionBoundary(selectedTransition, out boundary))
        {
            return true;
        }
        if (GetStudioTransitionTargetClip() is { } clip &&
            _state.TryResolveTransitionBoundary(
                RecordingTransitionBoundaryKind.VideoClipEntrance,
                clip.Id,
                out boundary))
        {
            return true;
        }
        return _state.TryResolveTransitionBoundary(
            RecordingTransitionBoundaryKind.PrimaryVideoEntrance,
            null,
            out boundary);
    }

    /// <summary>
    /// Forgets the remembered boundary, so target resolution falls back to the selection.
    /// </summary>
    private void ClearStudioTransitionDraftState()
    {
        _transitionTargetBoundary = null;
    }

    /// <summary>
    /// Describes a boundary by which of its sides have clips: both, only incoming, only outgoing,
    /// or neither.
    /// </summary>
    private static string FormatStudioTransitionBoundaryRelationship(
        RecordingResolvedTransitionBoundary boundary)
    {
        return (boundary.OutgoingClipId, boundary.IncomingClipId) switch
        {
            (not null, not null) => "Clip → clip",
            (null, not null) => "Canvas → clip",
            (not null, null) => "Clip → canvas",
            _ => "Canvas boundary"
        };
    }

    /// <summary>
    /// A clip exit reads as a clip end and the project entrance has no time. Every other kind reads
    /// as a cut at its source timestamp.
    /// </summary>
    private static string FormatStudioTransitionBoundaryTarget(
        RecordingResolvedTransitionBoundary target)
    {
        return target.BoundaryKind switch
        {
            RecordingTransitionBoundaryKind.PrimaryVideoEntrance => "the project entrance",
            RecordingTransitionBoundaryKind.VideoClipExit =>
                $"the clip end at {FormatTime(target.SourceTimestamp100Nanoseconds)}",
            _ => $"the cut at {FormatTime(target.SourceTimestamp100Nanoseconds)}"
        };
    }

    /// <summary>
    /// Returns null when nothing is selected or the selected Id is no longer in the state.
    /// </summary>
    private RecordingTransitionEdit? GetSelectedStudioTransition()
    {
        return _selectedTransitionId is not { } transitionId ? null :
            _state.Transitions.FirstOrDefault(item => item.Id == transitionId);
    }

    /// <summary>
    /// A selected transition on a clip entrance or exit takes priority and yields its clip;
    /// otherwise the selected video clip is used. Either lookup yields null when the clip is gone.
    /// </summary>
    private RecordingVideoClip? GetStudioTransitionTargetClip()
    {
        if (GetSelectedStudioTransition() is
            {
                BoundaryKind: RecordingTransitionBoundaryKind.VideoClipEntrance or
                    RecordingTransitionBoundaryKind.VideoClipExit,
                TargetClipId: { } transitionClipId
            })
        {
            return _state.VideoClips.FirstOrDefault(item => item.Id == transitionClipId);
        }
        return _selectedVideoClipId is { } selectedClipId
            ? _state.VideoClips.FirstOrDefault(item => item.Id == selectedClipId)
            : null;
    }

    /// <summary>
    /// Makes the transition the only selection by clearing every other selection Id, then enters
    /// transition mode.
    /// </summary>
    private void SelectStudioTransitionAfterBoundaryEdit(Guid transitionId)
    {
        _selectedTransitionId = transitionId;
        _selectedIntroId = null;
        _selectedZoomKeyframeId = null;
        _selectedRegionEffectId = null;
        _selectedVideoClipId = null;
        _selectedShortcutBadgeId = null;
        _selectedCaptionId = null;
        SetStudioToolMode(RecordingEditorToolMode.Transition);
    }

    /// <summary>
    /// Clip boundaries show the clip's own start or exclusive end. A missing clip, or any other
    /// kind, reads as the project entrance.
    /// </summary>
    private string StudioTransitionTargetLabel(RecordingTransitionEdit transition)
    {
        if (transition.BoundaryKind is RecordingTransitionBoundaryKind.VideoClipExit or
                RecordingTransitionBoundaryKind.VideoClipEntrance &&
            transition.TargetClipId is { } targetClipId &&
            _state.VideoClips.FirstOrDefault(item => item.Id == targetClipId) is { } clip)
        {
            return transition.BoundaryKind == RecordingTransitionBoundaryKind.VideoClipExit
                ? $"Clip exit at {FormatTime(clip.End100NanosecondsExclusive)}"
                : $"Clip entrance at {FormatTime(clip.Start100Nanoseconds)}";
        }
        return "Project entrance";
    }

    private static string FormatStudioTransitionKind(RecordingTransitionKind kind)
    {
        return GaldaVio.Core.RecordingTransitionKindTraits.DisplayName(kind).ToLowerInvariant();
    }

    /// <summary>
    /// Applies a duration dragged on the timeline to one transition, raised to at least 1. The drag
    /// is ignored when the duration is unchanged or the transition is gone. The transition becomes
    /// selected, and the status shows the new length in seconds.
    /// </summary>
    private void ResizeStudioTransitionDurationFromTimeline(
        RecordingTimelineTransitionDurationChangedEventArgs eventArgs)
    {
        var transition = _state.Transitions.FirstOrDefault(item => item.Id == eventArgs.TransitionId);
        if (transition is null)
            return;

        var duration = Math.Max(1L, eventArgs.Duration100Nanoseconds);
        if (transition.Duration100Nanoseconds == duration)
            return;

        var previewSourceTimestamp = TryCurrentStudioSourceTimestamp(out var sourceTimestamp)
            ? (long?)sourceTimestamp : null;
        RecordRecordingEditMutation();
        _state = _state.WithTransitions(_state.Transitions
            .Select(item => item.Id != transition.Id
                ? item
                : item with { Duration100Nanoseconds = duration })
            .ToArray());
        _selectedTransitionId = transition.Id;
        UpdateStudioTimelineFromState();
        RefreshStudioTransitionInspector();
        RestoreStudioProjectPositionAfterPreRollChange(previewSourceTimestamp);
        QueueStudioPreview();
        _status.Text = $"{StudioTransitionTargetLabel(transition)} duration • " +
                       $"{TimeSpan.FromTicks(duration).TotalSeconds:0.00} s.";
    }

    /// <summary>
    /// Moves a transition to the boundary it was dropped on. A drop on its current boundary ends
    /// without recording a mutation. So does a state that comes back as the same instance, or a
    /// result that no longer holds the transition.
    /// </summary>
    private void MoveStudioTransitionBoundaryFromTimeline(
        RecordingTimelineTransitionBoundaryChangedEventArgs eventArgs)
    {
        if (!_recordingEditingEnabled ||
            _state.Transitions.FirstOrDefault(item => item.Id == eventArgs.TransitionId) is not { } transition ||
            !_state.TryResolveTransitionBoundary(transition, out var current))
        {
            return;
        }
        var target = eventArgs.Target;
        if (current.BoundaryKind == target.BoundaryKind &&
            current.TargetClipId == target.TargetClipId)
        {
            return;
        }
        var previewSourceTimestamp = TryCurrentStudioSourceTimestamp(out var sourceTimestamp)
            ? (long?)sourceTimestamp : null;
        var updated = _state.WithTransitionBoundary(
            transition.Id, target.BoundaryKind, target.TargetClipId);
        if (ReferenceEquals(updated, _state) ||
            updated.Transitions.All(item => item.Id != transition.Id))
        {
            return;
        }

        RecordRecordingEditMutation();
        _state = updated;
        // The remembered boundary is checked first when resolving the target. Clearing it here
        // lets later inspector edits follow the moved transition to its new boundary instead of
        // the old one.
        _transitionTargetBoundary = null;
        SelectStudioTransitionAfterBoundaryEdit(transition.Id);
        UpdateStudioTimelineFromState();
        RestoreStudioProjectPositionAfterPreRollChange(previewSourceTimestamp);
        RefreshStudioTransitionInspector();
        ShowStudioInspectorCard(_transitionInspectorCard);
        QueueStudioPreview();
        _status.Text = $"{FormatStudioTransitionKind(transition.Kind)} moved to " +
                       $"{FormatStudioTransitionBoundaryTarget(target)}.";
    }

    private static RecordingEditState ResolveStudioTransitionAuditionState(
        RecordingEditState savedState)
    {
        return savedState;
    }

    private RecordingEditState StudioPlaybackState => _state;

    /// <summary>
    /// Stops a running audition, queuing the saved preview. Otherwise starts one at the resolved
    /// boundary with an announcement, or asks for a cut when no boundary resolves.
    /// </summary>
    private void ToggleStudioTransitionBoundaryPreview()
    {
        if (_transitionAuditionActive)
        {
            StopStudioTransitionAudition(queueSavedPreview: true);
            _status.Text = "Transition preview stopped.";
            RefreshStudioTransitionInspector();
            return;
        }
        if (!TryResolveStudioTransitionTargetBoundary(out var target))
        {
            _status.Text = "Select a cut before previewing.";
            return;
        }
        StartStudioTransitionAudition(target, announce: true);
    }
}
