/*
 * Runs three parts of the recording editor: a looping preview around one transition cut, the menu
 * that opens on a timeline cut, and the trim and webcam inspector editors. An audition resolves a
 * playback window, stores its bounds under _previewSync, seeks to the start and plays up to a stop
 * timestamp. TryLoopStudioTransitionAudition restarts that window while the audition is active,
 * and StopStudioTransitionAudition clears it. Trim edits flow from the two number boxes into
 * UpdateTrimFromEditors, which enforces a minimum length, writes rounded values back under the
 * _updatingTrimEditors guard, replaces the state and moves the playhead. Menu poster bitmaps are
 * cached per recipe and DPI.
 */
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;
using GaldaVio.Core;
using GaldaVio.Core.Services;
using Vortice.Direct2D1;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Color = System.Drawing.Color;
using D2DColor = Vortice.Mathematics.Color;
using Size = System.Drawing.Size;

namespace GaldaVio.Windows;

/// <summary>
/// Edits a recording's non-destructive timeline preview and exports only that timeline to an MP4
/// copy. The original recording remains playable as recorded.
/// </summary>
internal sealed partial class RecordingEditorForm : ModernChromeForm {
    /// <summary>
    /// Needs a transition already resolved at this boundary; otherwise it only reports a hint. The
    /// loop window comes from RecordingTransitionPreviewRange using that transition's duration.
    /// </summary>
    private void StartStudioTransitionAudition(RecordingResolvedTransitionBoundary boundary, bool announce) {
        RecordingTransitionEdit? edit = _state.ResolveTransitionAtBoundary(boundary.BoundaryKind, boundary.TargetClipId);
        if (edit is null) {
            _status.Text = "Choose a transition style before previewing this cut.";
            return;
        }

        RecordingTransitionPreviewRange range = RecordingTransitionPreviewRange.Resolve(_state, boundary, edit.Duration100Nanoseconds);
        // An empty or inverted window means there is no room around the cut to play, so nothing
        // starts.
        if (range.End <= range.Start) {
            _status.Text = "This cut is too close to the source edge to loop safely.";
            return;
        }
        // Existing playback is stopped first so the toggle below begins a fresh run from the
        // window start.
        if (_playbackActive) {
            StopPlayback(updateButton: true);
        }
        // The flag and both bounds change together under _previewSync, so code holding that lock
        // never sees a half-set window.
        lock (_previewSync) {
            _transitionAuditionActive = true;
            _transitionAuditionStartProjectTimestamp100Nanoseconds = range.Start;
            _transitionAuditionEndProjectTimestamp100Nanoseconds = range.End;
        }
        // Playback halts at the window end; looping back relies on TryLoopStudioTransitionAudition
        // being called.
        _playbackStopProjectTimestamp100Nanoseconds = range.End;
        SeekStudioTimeline(range.Start);
        TogglePlayback();
        RefreshStudioTransitionInspector();
        // Callers pass announce false to restart the loop without replacing the current status
        // text.
        if (announce) {
            _status.Text = "Looping " + FormatStudioTransitionBoundaryRelationship(boundary).ToLowerInvariant()
                + " • edits apply live • Stop ends the loop.";
        }
    }

    /// <summary>
    /// Returns false without touching playback when no audition is active, the form is closing,
    /// disposed or hidden, or the transition card is missing or hidden (a null card fails the !=
    /// true test).
    /// </summary>
    private bool TryLoopStudioTransitionAudition() {
        if (!_transitionAuditionActive || _closing || IsDisposed || !Visible || _transitionInspectorCard?.Visible != true) {
            return false;
        }
        long start = _transitionAuditionStartProjectTimestamp100Nanoseconds;
        long end = _transitionAuditionEndProjectTimestamp100Nanoseconds;
        // StopStudioTransitionAudition resets both bounds to zero, so a cleared window fails this
        // check and never loops.
        if (end <= start) {
            return false;
        }
        // Same restart order as the first start: stop, reset the stop point, seek to the start,
        // then play.
        StopPlayback(updateButton: true);
        _playbackStopProjectTimestamp100Nanoseconds = end;
        SeekStudioTimeline(start);
        TogglePlayback();
        return true;
    }

    /// <summary>
    /// Returns early when no audition runs, so repeated calls do nothing. queueSavedPreview asks
    /// for a fresh preview frame unless the form is closing or disposed.
    /// </summary>
    private void StopStudioTransitionAudition(bool queueSavedPreview) {
        if (!_transitionAuditionActive) {
            return;
        }
        lock (_previewSync) {
            _transitionAuditionActive = false;
            _transitionAuditionStartProjectTimestamp100Nanoseconds = 0;
            _transitionAuditionEndProjectTimestamp100Nanoseconds = 0;
        }
        if (_playbackActive) {
            StopPlayback(updateButton: true);
        }
        if (queueSavedPreview && !_closing && !IsDisposed) {
            QueueStudioPreview();
        }
        // The preview button may not exist yet, so its caption is reset only when it does.
        if (_transitionPreview is not null) {
            _transitionPreview.Text = "Preview";
        }
    }

    private void WireStudioTransitionTimelineEvents(RecordingEditorTimelineControl timeline) {
        timeline.TransitionCutMenuRequested += (_, eventArgs) => ShowStudioTransitionCutMenu(eventArgs);
    }

    /// <summary>
    /// Ignored while editing is disabled or before the timeline exists. Before the menu opens it
    /// remembers the boundary, selects any transition already on it, and switches to the transition
    /// tool and inspector.
    /// </summary>
    private void ShowStudioTransitionCutMenu(RecordingTimelineTransitionCutMenuEventArgs eventArgs) {
        if (!_recordingEditingEnabled || _studioTimeline is null) {
            return;
        }
        RecordingResolvedTransitionBoundary boundary = eventArgs.Boundary;
        RecordingTransitionEdit? existing = _state.ResolveTransitionAtBoundary(boundary.BoundaryKind, boundary.TargetClipId);
        _transitionTargetBoundary = boundary;
        if (existing is not null) {
            SelectStudioTransitionAfterBoundaryEdit(existing.Id);
            UpdateStudioTimelineFromState();
        }
        SetStudioToolMode(RecordingEditorToolMode.Transition);
        ShowStudioInspectorCard(_transitionInspectorCard);
        RefreshStudioTransitionInspector();

        // The one shared menu is rebuilt on every open. Items are copied out before Clear and then
        // disposed, because Clear only removes them and their images and handlers would otherwise
        // stay alive.
        ContextMenuStrip menu = EnsureStudioTransitionCutMenu();
        ToolStripItem[] oldItems = [.. menu.Items.Cast<ToolStripItem>()];
        menu.Items.Clear();
        foreach (ToolStripItem item in oldItems) {
            item.Dispose();
        }

        // A quick add shows a disabled header, the essential recipes and a link to the full
        // gallery; the normal menu offers categories, duration, removal and bulk actions.
        if (eventArgs.QuickAdd) {
            ToolStripMenuItem header = new(existing is null ? "Add a transition" : "Change transition") { Enabled = false };
            menu.Items.Add(header);
            foreach (RecordingTransitionRecipe recipe in RecordingTransitionRecipes.Essentials) {
                menu.Items.Add(CreateStudioTransitionRecipeMenuItem(recipe, boundary, existing));
            }
            menu.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem moreStyles = new("More styles…");
            moreStyles.Click += (_, _) => OpenStudioTransitionInspectorFromMenu();
            menu.Items.Add(moreStyles);
        } else {
            ToolStripMenuItem addOrChange = new(existing is null ? "Add" : "Change");
            // Add(string) creates a plain item, so the item just added is fetched back with [^1]
            // and cast to hold the category's recipes.
            foreach (RecordingTransitionCategory category in RecordingTransitionRecipes.Categories) {
                addOrChange.DropDownItems.Add(RecordingTransitionRecipes.CategoryName(category));
                ToolStripMenuItem child = (ToolStripMenuItem)addOrChange.DropDownItems[^1];
                foreach (RecordingTransitionRecipe recipe in RecordingTransitionRecipes.InCategory(category)) {
                    child.DropDownItems.Add(CreateStudioTransitionRecipeMenuItem(recipe, boundary, existing));
                }
            }
            menu.Items.Add(addOrChange);
            ToolStripMenuItem duration = new("Duration") { Enabled = existing is not null };
            // Durations are in 100 ns ticks: 5_000_000 ticks shows as 0.5 s. If the boundary
            // allows 8_000_000, the 1.0 s entry (10_000_000) is disabled and 0.5 s stays enabled.
            // Math.Max(1, …) turns a zero or negative maximum into 1, so nearly every entry is
            // disabled.
            foreach (long ticks in StudioTransitionMenuDurations) {
                double seconds = ticks / 10_000_000d;
                bool fits = ticks <= Math.Max(1, boundary.MaximumDuration100Nanoseconds);
                ToolStripMenuItem item = new($"{seconds:0.0} s") {
                    Enabled = fits,
                    Checked = existing?.Duration100Nanoseconds == ticks
                };
                item.Click += (_, _) => {
                    // The transition is resolved again at click time, so edits made after the menu
                    // opened are kept. The with copy changes only the duration.
                    RecordingTransitionEdit? current = _state.ResolveTransitionAtBoundary(boundary.BoundaryKind, boundary.TargetClipId);
                    if (current is not null) {
                        CommitStudioTransitionEdit(boundary, current with { Duration100Nanoseconds = ticks }, $"Transition duration • {seconds:0.0} s • Ctrl+Z undoes.");
                    }
                };
                duration.DropDownItems.Add(item);
            }
            menu.Items.Add(duration);
            ToolStripMenuItem remove = new("Remove (hard cut)") { Enabled = existing is not null };
            // Committing null removes the transition, leaving a hard cut that undo can restore.
            remove.Click += (_, _) => CommitStudioTransitionEdit(boundary, null,
                "Hard cut • " + FormatStudioTransitionBoundaryRelationship(boundary) + " • Ctrl+Z restores the transition.");
            GaldaVioMenuStyle.SetDestructive(remove, GaldaVioIcon.Delete);
            menu.Items.Add(remove);
            menu.Items.Add(new ToolStripSeparator());
            // Enabled only when at least one cut resolves for bulk editing. With no transition on
            // this cut the label names Clean dissolve; otherwise the existing one is applied.
            ToolStripMenuItem applyAll = new(existing is null ? "Apply Clean dissolve to all cuts" : "Apply to all cuts") {
                Enabled = RecordingTransitionBulkEdits.ResolveCuts(_state).Count > 0
            };
            applyAll.Click += (_, _) => ApplyStudioTransitionToAllCuts(existing);
            menu.Items.Add(applyAll);
            ToolStripMenuItem deleteAll = new("Delete all transitions") { Enabled = _state.Transitions.Count > 0 };
            deleteAll.Click += (_, _) => RemoveAllStudioTransitions();
            GaldaVioMenuStyle.SetDestructive(deleteAll, GaldaVioIcon.Delete);
            menu.Items.Add(deleteAll);
        }

        GaldaVioMenuStyle.Apply(menu, _theme, _studioMenuChoiceFont);
        menu.Show(eventArgs.ScreenPoint);
    }

    /// <summary>
    /// The item is checked only when the existing transition matches this recipe by ordinal Id. A
    /// null match leaves it unchecked.
    /// </summary>
    private ToolStripMenuItem CreateStudioTransitionRecipeMenuItem(
        RecordingTransitionRecipe recipe,
        RecordingResolvedTransitionBoundary boundary,
        RecordingTransitionEdit? existing) {
        ToolStripMenuItem item = new(recipe.Name) {
            Image = GetStudioTransitionMenuPoster(recipe),
            ImageScaling = ToolStripItemImageScaling.None,
            Checked = existing is not null
                && string.Equals(RecordingTransitionRecipes.Match(existing)?.Id, recipe.Id, StringComparison.Ordinal)
        };
        item.Click += (_, _) => ApplyStudioTransitionRecipeAtBoundary(recipe, boundary);
        return item;
    }

    /// <summary>
    /// Posters are cached by recipe Id for the current DeviceDpi, and a DPI change disposes and
    /// drops every cached bitmap first. Sizes are 32×18 DIP: at 144 DPI the scale is 1.5, giving
    /// 48×27 px with a 4.5 corner argument. The cache owns the bitmaps, so callers must not dispose
    /// them.
    /// </summary>
    private Bitmap GetStudioTransitionMenuPoster(RecordingTransitionRecipe recipe) {
        if (_transitionMenuPosterDpi != DeviceDpi) {
            foreach (Bitmap bitmap in _transitionMenuPosters.Values) {
                bitmap.Dispose();
            }
            _transitionMenuPosters.Clear();
            _transitionMenuPosterDpi = DeviceDpi;
        }
        if (!_transitionMenuPosters.TryGetValue(recipe.Id, out Bitmap? poster)) {
            float scale = DeviceDpi / 96f;
            poster = RecordingTransitionThumbnailCache.CreateMenuPoster(
                recipe,
                (int)MathF.Round(32 * scale),
                (int)MathF.Round(18 * scale),
                3 * scale);
            _transitionMenuPosters[recipe.Id] = poster;
        }
        return poster;
    }

    /// <summary>
    /// Created once and reused. Its image size matches the poster size, so posters shown with
    /// ImageScaling None fit the margin at the DPI in effect when the menu was made.
    /// </summary>
    private ContextMenuStrip EnsureStudioTransitionCutMenu() {
        if (_transitionCutMenu is not null) {
            return _transitionCutMenu;
        }
        float scale = DeviceDpi / 96f;
        _transitionCutMenu = new ContextMenuStrip {
            ShowCheckMargin = false,
            ShowImageMargin = true,
            ImageScalingSize = new Size((int)MathF.Round(32 * scale), (int)MathF.Round(18 * scale))
        };
        // Registered only on the first creation, so the menu and any cached posters are disposed
        // once, with the form.
        Disposed += (_, _) => {
            _transitionCutMenu?.Dispose();
            foreach (Bitmap bitmap in _transitionMenuPosters.Values) {
                bitmap.Dispose();
            }
            _transitionMenuPosters.Clear();
        };
        return _transitionCutMenu;
    }

    private void OpenStudioTransitionInspectorFromMenu() {
        SetStudioToolMode(RecordingEditorToolMode.Transition);
        ShowStudioInspectorCard(_transitionInspectorCard);
        // The recipe grid may not exist, so focus moves only when it does.
        _transitionRecipeGrid?.Focus();
    }

    private void SetStudioTransitionGalleryEnabled(bool enabled) {
        if (_transitionRecipeGrid is not null) _transitionRecipeGrid.Enabled = enabled;
    }

    /// <summary>
    /// Lays out the Start and End editors in one paired row with an explanatory note. Any change to
    /// the note's text relays out the inspector cards, because the note's height can change.
    /// </summary>
    private Panel BuildTrimInspectorCard() {
        Panel card = CreateInspectorCard("Trim", 124);
        var row = new InspectorRowLayout(card);
        _trimRowLayout = row;
        ModernTextLabel startLabel = AddInspectorCaption(card, "Start");
        ModernTextLabel endLabel = AddInspectorCaption(card, "End");
        ConfigureInspectorNumberBox(_trimStart, 0, 0, 120);
        ConfigureInspectorNumberBox(_trimEnd, 0, 0, 126);
        card.Controls.Add(_trimStart);
        card.Controls.Add(_trimEnd);
        ModernTextLabel help = new ModernTextLabel { Height = 18, Text = "End is exclusive: the frame at End is not included.", ForeColor = _theme.MutedText, BackColor = _theme.Card, Font = CreateRecordingSecondaryFont() };
        RecordingThemeRoles.SetThemeRole(help, RecordingThemeRole.Card, RecordingThemeRole.MutedText);
        card.Controls.Add(help);
        row.AddPairRow(startLabel, _trimStart, endLabel, _trimEnd,
            gapBeforeDip: 8, captionMinimumHeightDip: FilterCaptionHeightDip);
        row.AddNote(help, 6, 18);
        help.TextChanged += (_, _) => RelayoutStudioInspectorCards();
        row.Apply(card.Width);
        return card;
    }

    /// <summary>
    /// Both editors use the source length in seconds as their maximum, at least 0.001 so a
    /// zero-length source still gets a positive range. Start opens at 0 and End at the full
    /// duration.
    /// </summary>
    private (ModernNumberBox start, ModernNumberBox end) CreateTrimInspectorEditors(EditorThemePalette theme) {
        RecordingEditSourceInfo source = _source;
        decimal duration = Math.Max(0.001m, source.Duration100Nanoseconds / 10_000_000m);
        ModernNumberBox start = CreateTimeEditor(theme, 190, duration, 0, "Trim start in seconds");
        ModernNumberBox end = CreateTimeEditor(theme, 314, duration, duration, "Trim end in seconds");
        return (start, end);
    }

    private void SynchronizeInitialTrimEditors() {
        RecordingEditSourceInfo source = _source;
        // The stored trim is normalized against the source length before being shown, so
        // out-of-range state is never written to the editors.
        RecordingTrimRange trim = _state.Trim.Normalize(source.Duration100Nanoseconds);
        SynchronizeTrimEditors(trim.Start100Nanoseconds, trim.End100NanosecondsExclusive, source.Duration100Nanoseconds);
    }

    /// <summary>
    /// Both handlers skip changes made while _updatingTrimEditors is set, so SynchronizeTrimEditors
    /// writing values does not loop back into another trim update.
    /// </summary>
    private void WireTrimInspectorEditors() {
        _trimStart.ValueChanged += (_, _) => {
            if (!_updatingTrimEditors) {
                UpdateTrimFromEditors(changedStart: true);
            }
        };
        _trimEnd.ValueChanged += (_, _) => {
            if (!_updatingTrimEditors) {
                UpdateTrimFromEditors(changedStart: false);
            }
        };
    }

    /// <summary>
    /// Ignored during history restore. The minimum kept length is 10_000 ticks (1 ms), or the whole
    /// source if it is shorter.
    /// </summary>
    private void UpdateTrimFromEditors(bool changedStart) {
        if (_restoringRecordingHistory) return;
        long duration = _source.Duration100Nanoseconds;
        long start = TrimEditorValueToTimestamp(_trimStart, duration);
        long end = TrimEditorValueToTimestamp(_trimEnd, duration);
        long minimumDuration = Math.Min(10_000L, Math.Max(1, duration));
        // For a 5 s source (50_000_000), moving Start to 49_995_000 leaves a 5_000 gap. Start is
        // past 49_990_000, so End becomes 50_000_000 and Start becomes 49_990_000. If End is moved
        // below 10_000 instead, the range becomes 0 to 10_000.
        if (end - start < minimumDuration) {
            if (changedStart) {
                if (start <= duration - minimumDuration) {
                    end = start + minimumDuration;
                } else {
                    end = duration;
                    start = Math.Max(0, duration - minimumDuration);
                }
            } else if (end >= minimumDuration) {
                start = end - minimumDuration;
            } else {
                start = 0;
                end = Math.Min(duration, minimumDuration);
            }

            // After writing back, both values are read again so the state uses the rounded,
            // clamped values the editors actually show.
            SynchronizeTrimEditors(start, end, duration);
            start = TrimEditorValueToTimestamp(_trimStart, duration);
            end = TrimEditorValueToTimestamp(_trimEnd, duration);
        }

        // The playhead context is captured before the state changes: whether it sat in the welcome
        // pre-roll, at the project end, or on a source frame.
        long previousProjectTimestamp = _currentProjectTimestamp100Nanoseconds;
        long wasProjectDuration = ProjectDuration100Nanoseconds();
        long preRollDuration = _state.ProjectTimeline.PreRollDuration;
        bool wasInWelcomePreRoll = preRollDuration > 0 && previousProjectTimestamp < preRollDuration;
        bool hadOriginalPosition = TryProjectToSourceTimestamp(previousProjectTimestamp, out long previousOriginalTimestamp);
        bool wasAtEnd = previousProjectTimestamp >= wasProjectDuration;
        // The undo entry is recorded before the mutation so it captures the previous trim.
        RecordRecordingEditMutation();
        _state = _state.WithTrim(start, end);
        RecordingTrimRange normalizedTrim = _state.Trim.Normalize(duration);
        UpdateStudioTimelineFromState();
        long position;
        // Pre-roll positions stay put, capped to the new pre-roll. An end position follows the new
        // end. Otherwise the old source time is clamped into the kept range. End is exclusive, so
        // the last kept tick is End − 1, and Math.Max keeps the upper bound from falling below
        // Start.
        if (wasInWelcomePreRoll) {
            position = Math.Min(previousProjectTimestamp, _state.ProjectTimeline.PreRollDuration);
        } else if (wasAtEnd) {
            position = ProjectDuration100Nanoseconds();
        } else if (hadOriginalPosition) {
            long clamped = Math.Clamp(
                previousOriginalTimestamp,
                normalizedTrim.Start100Nanoseconds,
                Math.Max(normalizedTrim.Start100Nanoseconds, normalizedTrim.End100NanosecondsExclusive - 1));
            position = SourceToProjectTimestamp(clamped);
        } else {
            position = SourceToProjectTimestamp(normalizedTrim.Start100Nanoseconds);
        }
        SetStudioPosition(position);
        // A running playback is re-anchored to the new position so it continues from there.
        if (_playbackActive) {
            SynchronizePlaybackAnchor(position);
        }
        QueueStudioPreview();
        // When the trim is the identity, the status only reminds that export creates a new copy.
        _status.Text = _state.Trim.IsIdentity(duration)
            ? "The original MP4 stays unchanged. Export creates a new MP4 copy."
            : $"Non-destructive trim: {FormatTime(_state.Trim.Start100Nanoseconds)} → {FormatTime(_state.Trim.End100NanosecondsExclusive)}. The source MP4 is unchanged.";
    }

    /// <summary>
    /// Start is floored and End ceiled to whole milliseconds, so the shown range is never narrower
    /// than the stored one. The try/finally clears the guard even if an assignment throws.
    /// </summary>
    private void SynchronizeTrimEditors(long start, long end, long duration) {
        _updatingTrimEditors = true;
        try {
            _trimStart.Value = TimestampToTrimEditorValue(_trimStart, start, duration, roundUp: false);
            _trimEnd.Value = TimestampToTrimEditorValue(_trimEnd, end, duration, roundUp: true);
        } finally {
            _updatingTrimEditors = false;
        }
    }

    /// <summary>
    /// An editor at its Maximum maps to the exact duration, because the maximum is rounded to three
    /// decimals and would otherwise miss the last ticks.
    /// </summary>
    private static long TrimEditorValueToTimestamp(ModernNumberBox editor, long duration) {
        if (editor.Value == editor.Maximum) {
            return duration;
        }
        return Math.Min(duration, SecondsToTimestamp(editor.Value));
    }

    /// <summary>
    /// A timestamp of 12_345_678 ticks (1234.5678 ms) becomes 1.234 when floored and 1.235 when
    /// ceiled. Timestamps at or past the duration map straight to Maximum.
    /// </summary>
    private static decimal TimestampToTrimEditorValue(ModernNumberBox editor, long timestamp100Nanoseconds, long duration, bool roundUp) {
        if (timestamp100Nanoseconds >= duration) {
            return editor.Maximum;
        }
        decimal milliseconds = TimestampToSeconds(Math.Max(0, timestamp100Nanoseconds)) * 1000m;
        decimal rounded = (roundUp ? decimal.Ceiling(milliseconds) : decimal.Floor(milliseconds)) / 1000m;
        return Math.Clamp(rounded, editor.Minimum, editor.Maximum);
    }

    private void SetStudioTrimEditorsEnabled(bool enabled) {
        _trimStart.Enabled = enabled;
        _trimEnd.Enabled = enabled;
    }

    private IEnumerable<ModernNumberBox> GetTrimHistoryNumberBoxes() => [_trimStart, _trimEnd];

    /// <summary>
    /// The maximum is rounded to three places away from zero, so 12.3456 s becomes 12.346. A value
    /// at or above the unrounded maximum starts exactly at Maximum, which reads back as the full
    /// duration.
    /// </summary>
    private static ModernNumberBox CreateTimeEditor(EditorThemePalette theme, int left, decimal maximum, decimal value, string accessibleName) {
        decimal safeMaximum = Math.Max(0.001m, decimal.Round(maximum, 3, MidpointRounding.AwayFromZero));
        return new ModernNumberBox {
            Left = left,
            Top = 598,
            Width = 116,
            Height = 36,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
            Minimum = 0,
            Maximum = safeMaximum,
            DecimalPlaces = 3,
            Increment = 0.100m,
            Value = value >= maximum ? safeMaximum : Math.Clamp(value, 0m, safeMaximum),
            BackColor = theme.Input,
            ForeColor = theme.Text,
            BorderColor = theme.InputOutline,
            FocusBorderColor = theme.FocusRing,
            Font = CreateRecordingBodyFont(),
            AccessibleName = accessibleName,
            TextFormatter = FormatStudioTimecode,
            TextParser = ParseStudioTimecode
        };
    }

    /// <summary>
    /// Returns null when RecordingWebcamFrameSource.Exists is false for the source path, so callers
    /// must handle a missing webcam card.
    /// </summary>
    private Panel? BuildWebcamInspectorCard() {
        if (!RecordingWebcamFrameSource.Exists(_source.FilePath)) {
            return null;
        }
        Panel card = CreateInspectorCard("Webcam", 900);
        var row = new InspectorRowLayout(card, firstRowTopDip: 14, bottomPaddingDip: 14);
        _webcamRowLayout = row;

        _webcamVisible = AddWebcamToggle(card, "Show webcam", "Show the webcam recorded with this video",
            gapBeforeDip: 0, (layer, on) => layer with { Visible = on });
        AddWebcamNote(card, "Drag it on the video to put it anywhere. Auto corner keeps it out of the action's way.", 4, 34);

        // Math.Max(0, …) turns a cleared selection (-1) into the first enum value before the cast.
        _webcamShape = AddWebcamChoice(card, "Shape", gapBeforeDip: 12,
            ["Circle", "Rounded square", "Wide 16:9"],
            () => SetStudioWebcam(_state.Webcam with { Shape = (RecordingWebcamShape)Math.Max(0, _webcamShape.SelectedIndex) }));
        _webcamPosition = AddWebcamChoice(card, "Position", gapBeforeDip: 8,
            ["Bottom right", "Bottom left", "Top right", "Top left", "Custom"],
            SelectStudioWebcamCorner);
        _webcamAutoCorner = AddWebcamToggle(card, "Auto corner",
            "Move the webcam to another corner when the action needs its spot",
            gapBeforeDip: 6, (layer, on) => WithStudioWebcamAutoCorner(layer, on));

        // Size and Zoom are stored as fractions and edited as percents: a Size of 0.25 shows as
        // 25, and Zoom 100–300 maps to 1.0–3.0.
        AddWebcamNumber(card, "Size %", 8, 8, 100, layer => (int)Math.Round(layer.Size * 100),
            (layer, value) => layer with { Size = value / 100.0 });
        _webcamRoundnessRow = AddWebcamNumber(card, "Corner roundness %", 6, 0, 100,
            layer => layer.Roundness, (layer, value) => layer with { Roundness = value });
        AddWebcamNumber(card, "Zoom %", 6, 100, 300, layer => (int)Math.Round(layer.Zoom * 100),
            (layer, value) => layer with { Zoom = value / 100.0 });
        _webcamMirror = AddWebcamToggle(card, "Mirror", "Show the webcam as in a mirror",
            gapBeforeDip: StudioCaptionResizeHandleSize, (layer, on) => layer with { Mirror = on });

        AddWebcamNumber(card, "Border · px at 1080", 14, 0, 24, layer => layer.BorderWidth,
            (layer, value) => layer with { BorderWidth = value });
        ModernActionButton borderColorButton = AddFilterButton(card, "Border color…", ChooseStudioWebcamBorderColor);
        borderColorButton.AccessibleName = "Choose the webcam border color";
        row.AddRow(null, borderColorButton, 0, null, 6, 18, 28, -1, false);
        AddWebcamNumber(card, "Shadow %", 8, 0, 100, layer => layer.Shadow,
            (layer, value) => layer with { Shadow = value });
        AddWebcamNumber(card, "Skin smoothing %", 14, 0, 100, layer => layer.Smoothing,
            (layer, value) => layer with { Smoothing = value });

        _webcamLook = AddWebcamChoice(card, "Filters and LUT", 14,
            ["Same look as the video", "Skip the video's look", "Its own LUT"],
            () => SetStudioWebcam(_state.Webcam with { Look = (RecordingWebcamLook)Math.Max(0, _webcamLook.SelectedIndex) }));
        AddWebcamOwnLutRows(card);

        ModernActionButton resetButton = AddFilterButton(card, "Reset webcam", ResetStudioWebcam);
        row.AddRow(null, resetButton, 0, null, 16, 18, 28, -1, false);

        _webcamInspectorCard = card;
        // Editors are filled from the current webcam state before the final layout pass.
        SynchronizeStudioWebcamEditors();
        row.Apply(card.Width);
        return card;
    }
}
