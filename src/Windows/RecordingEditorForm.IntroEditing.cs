/*
 * Plans automatic zoom suggestions from the recording's interaction data, and manages the optional
 * intro scene: adding and removing it, copying inspector control values into it, importing its
 * logo, picking its colours and refreshing the intro inspector. Project state lives in the
 * immutable `_state`, which each edit replaces through `WithIntro` right after
 * `RecordRecordingEditMutation` records the prior state for undo. After an edit the inspector is
 * refreshed and the timeline or preview is updated. `_updatingStudioEditors` is raised while the
 * inspector fills its controls, so the resulting change events do not feed back into
 * `UpdateStudioIntroFromEditors`. Helpers at the end build the presentation font list and the
 * keyword and logo status texts.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Data;
using System.IO.Compression;
using System.Numerics;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using System.Collections.Concurrent;
using GaldaVio.App;
using GaldaVio.Windows;
using GaldaVio.Core;
using GaldaVio.Imaging;
using GaldaVio.Windows;
using Vortice;
using Vortice.DCommon;
using Vortice.Direct2D1;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DirectComposition;
using Vortice.DXGI;
using Vortice.Mathematics;
using WinRT.Interop;
using WinRT;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm
{
    /// <summary>
    /// Clamps each video clip to the trim range, drops clips left empty, and sorts them by start.
    /// Only clicks, cursor samples, typing and scrolls inside some clip's half-open [start, end)
    /// interval are kept, and all of it goes to the planner. For example, a clip at 2 s–8 s
    /// (20_000_000–80_000_000) with trim 3 s–10 s becomes 30_000_000–80_000_000, and a click at
    /// 80_000_000 is dropped.
    /// </summary>
    private IReadOnlyList<RecordingTimelineZoomKeyframe> PlanAutomaticStudioZoomSuggestions()
    {
        // Without valid source bounds or any clip there is nothing to zoom into, so no suggestions
        // are returned.
        if (_timelineAnalysis.SourceBounds is not { IsValid: true } sourceBounds ||
            _state.VideoClips.Count == 0)
        {
            return Array.Empty<RecordingTimelineZoomKeyframe>();
        }

        // The floor of 1 keeps the duration positive, so trim normalization and the (0, duration)
        // boundary filter stay well defined for a zero-length source.
        long duration = Math.Max(1L, _source.Duration100Nanoseconds);
        RecordingTrimRange trim = _state.Trim.Normalize(duration);
        RecordingVideoClip[] clips = _state.VideoClips
            .Select(clip => new RecordingVideoClip(
                clip.Id,
                Math.Max(clip.Start100Nanoseconds, trim.Start100Nanoseconds),
                Math.Min(clip.End100NanosecondsExclusive, trim.End100NanosecondsExclusive)))
            .Where(clip => clip.End100NanosecondsExclusive > clip.Start100Nanoseconds)
            .OrderBy(static clip => clip.Start100Nanoseconds)
            .ThenBy(static clip => clip.End100NanosecondsExclusive)
            .ToArray();
        // The trim can exclude every clip, for instance when it lies entirely in a gap between
        // clips.
        if (clips.Length == 0)
        {
            return Array.Empty<RecordingTimelineZoomKeyframe>();
        }

        RecordingTimelineMouseButtonEvent[] clicks = _timelineAnalysis.MouseClickEvents
            .Where(click => clips.Any(clip =>
                click.ActiveTime100Nanoseconds >= clip.Start100Nanoseconds &&
                click.ActiveTime100Nanoseconds < clip.End100NanosecondsExclusive))
            .ToArray();
        RecordingTimelineCursorSample[] cursor = _timelineAnalysis.CursorSamples
            .Where(sample => clips.Any(clip =>
                sample.ActiveTime100Nanoseconds >= clip.Start100Nanoseconds &&
                sample.ActiveTime100Nanoseconds < clip.End100NanosecondsExclusive))
            .ToArray();
        // Cut boundaries combine recorded discontinuities, every clip edge and both trim edges.
        // They keep only times strictly inside (0, duration), because the media start and end are
        // not cuts, and are then de-duplicated and sorted ascending.
        long[] boundaries = _timelineAnalysis.DiscontinuityMediaTimes100Nanoseconds
            .Concat(clips.SelectMany(clip => new[] { clip.Start100Nanoseconds, clip.End100NanosecondsExclusive }))
            .Where(timestamp => timestamp > 0 && timestamp < duration)
            .Append(trim.Start100Nanoseconds)
            .Append(trim.End100NanosecondsExclusive)
            .Where(timestamp => timestamp > 0 && timestamp < duration)
            .Distinct()
            .Order()
            .ToArray();
        long[] typing = _timelineAnalysis.TypingActivityTimes
            .Where(time => clips.Any(clip =>
                time >= clip.Start100Nanoseconds &&
                time < clip.End100NanosecondsExclusive))
            .ToArray();
        RecordingTimelineScrollEvent[] scrolls = _timelineAnalysis.ScrollEvents
            .Where(scroll => clips.Any(clip =>
                scroll.ActiveTime100Nanoseconds >= clip.Start100Nanoseconds &&
                scroll.ActiveTime100Nanoseconds < clip.End100NanosecondsExclusive))
            .ToArray();
        // Collects the foreground-window events each clip needs: those strictly inside the clip
        // plus the window already active when the clip starts.
        var foregroundWindows = new List<RecordingTimelineForegroundWindowEvent>();
        foreach (RecordingVideoClip clip in clips)
        {
            RecordingTimelineForegroundWindowEvent? activeAtClipStart = null;
            // The `break` below assumes `ForegroundWindows` is ordered by time; later events are
            // never examined once one reaches the clip end.
            foreach (RecordingTimelineForegroundWindowEvent foreground in _timelineAnalysis.ForegroundWindows)
            {
                // With `<=`, an event exactly at the clip start becomes the carried-over window
                // rather than an in-clip entry, so it is added once, not twice.
                if (foreground.ActiveTime100Nanoseconds <= clip.Start100Nanoseconds)
                {
                    activeAtClipStart = foreground;
                    continue;
                }

                if (foreground.ActiveTime100Nanoseconds >= clip.End100NanosecondsExclusive)
                {
                    break;
                }

                foregroundWindows.Add(foreground);
            }

            if (activeAtClipStart is not null)
            {
                // The carried-over window is re-stamped to the clip start so the planner sees it
                // active from the first frame of the clip. It is appended after the clip's in-clip
                // events, so entries within one clip are not in time order.
                foregroundWindows.Add(activeAtClipStart with
                {
                    ActiveTime100Nanoseconds = clip.Start100Nanoseconds
                });
            }
        }

        return RecordingAutoZoomPlanner.GenerateInteractionSuggestions(
            new RecordingTimelineDescriptor(sourceBounds),
            clicks,
            cursor,
            duration,
            boundaries,
            typing,
            _autoZoomSensitivity,
            scrolls,
            foregroundWindows);
    }

    /// <summary>
    /// Builds a 30-pixel-high themed text field anchored top-left, using the recording body font
    /// and the given accessible name and placeholder.
    /// </summary>
    private ModernTextField CreateStudioTextField(
        int left,
        int top,
        int width,
        string accessibleName,
        string placeholder) =>
        new()
        {
            Left = left,
            Top = top,
            Width = width,
            Height = 30,
            Anchor = AnchorStyles.Top | AnchorStyles.Left,
            BackColor = _theme.Input,
            ForeColor = _theme.Text,
            BorderColor = _theme.InputOutline,
            FocusBorderColor = _theme.FocusRing,
            Font = CreateRecordingBodyFont(),
            AccessibleName = accessibleName,
            PlaceholderText = placeholder
        };

    private ModernNumberBox CreatePercentEditor(
        int left,
        int top,
        int width,
        string accessibleName)
    {
        // The percent range, one decimal place and step of 1 are set after the shared inspector
        // configuration, so these values are the ones the editor ends up with.
        ModernNumberBox editor = CreateNumberBox(_theme, left, top, width);
        ConfigureInspectorNumberBox(editor, left, top, width);
        editor.Minimum = 0m;
        editor.Maximum = 100m;
        editor.DecimalPlaces = 1;
        editor.Increment = 1m;
        editor.AccessibleName = accessibleName;
        return editor;
    }

    /// <summary>
    /// Sets up a caption time editor limited to 0 through the project duration in seconds, with
    /// three decimals for millisecond precision. It shows and parses values through the studio
    /// timecode formatter and parser pair.
    /// </summary>
    private static void ConfigureCaptionTimeEditor(
        ModernNumberBox editor,
        decimal durationSeconds,
        string accessibleName)
    {
        editor.Minimum = 0m;
        editor.Maximum = durationSeconds;
        editor.DecimalPlaces = 3;
        // Converts the millisecond step to seconds; a 250 ms step, for example, becomes 0.25.
        editor.Increment = IntroLengthStepMilliseconds / 1000m;
        editor.TextFormatter = FormatStudioTimecode;
        editor.TextParser = ParseStudioTimecode;
        editor.AccessibleName = accessibleName;
    }

    /// <summary>
    /// Removes the intro if one exists, otherwise adds a default kinetic-text intro at project
    /// start, then refreshes the inspector and timeline. Because the intro is pre-roll in front of
    /// the recording, the playhead is moved afterwards: onto the new intro, or back to the same
    /// source moment when the intro is removed.
    /// </summary>
    private void ToggleStudioIntro()
    {
        _introTimingClampFeedback = null;
        // Captured before the state changes so that, after removal, the playhead can return to the
        // same source frame even though the project timeline has shifted.
        long? originalCurrentSourceTimestamp = TryCurrentStudioSourceTimestamp(out long currentSourceTimestamp)
            ? currentSourceTimestamp
            : null;
        // Recorded before `_state` is replaced so undo restores the previous intro or its absence.
        RecordRecordingEditMutation();
        if (_state.Intro is not null)
        {
            _state = _state.WithIntro(null);
            _selectedIntroId = null;
            _status.Text = "Intro deleted. The source recording remains unchanged.";
            OfferStatusUndo();
        }
        else
        {
            // A new intro lasts 25_000_000 ticks (2.5 s) and starts from the canvas background
            // colour.
            var intro = new RecordingIntroScene(
                Guid.NewGuid(),
                25_000_000L,
                "Make it clear.",
                string.Empty,
                "logo-dive",
                RecordingPresentationAnimation.KineticWords,
                null,
                _state.Canvas.BackgroundColorBgra);
            RecordingVideoStyleSnapshot? derivedStyle = _state.VideoStyle;
            if (derivedStyle is not null)
            {
                // If the project has a video style, the intro first takes that style's appearance.
                intro = RecordingVideoStyleApplier.ApplyIntroAppearance(
                    intro,
                    derivedStyle);
            }
            // The background is then bound to the style and the resolved style is applied. The
            // argument `intro.ResolveStyle()` is evaluated on the pre-`with` value of `intro`.
            intro = WithIntroStyle(intro with { BackgroundSource = "style" }, intro.ResolveStyle());
            _state = _state.WithIntro(intro);
            _selectedIntroId = intro.Id;
            // All other selections are cleared so the selection inspector shows only the new
            // intro.
            _selectedTransitionId = null;
            _selectedZoomKeyframeId = null;
            _selectedRegionEffectId = null;
            _selectedVideoClipId = null;
            _selectedShortcutBadgeId = null;
            _selectedCaptionId = null;
            _status.Text = "Kinetic text intro added at project start.";
        }

        RefreshStudioIntroInspector();
        UpdateStudioTimelineFromState();
        if (_state.Intro is not null)
        {
            ShowStudioSelectionInspector();
            // Seeks to 0.7 s into the intro, or to its last tick if it is shorter. A 2.5 s intro
            // lands at 7_000_000, and a 0.5 s intro lands at 4_999_999.
            SeekStudioTimeline(Math.Min(
                Math.Max(0L, _state.Intro.Duration100Nanoseconds - 1L),
                7_000_000L));
        }
        else
        {
            RestoreStudioProjectPositionAfterPreRollChange(originalCurrentSourceTimestamp);
        }
    }

    /// <summary>
    /// Returns the twelve intro editor controls as one bundle, or null if any of them has not been
    /// created yet; callers treat null as the inspector not being built.
    /// </summary>
    private StudioIntroEditors? ResolveStudioIntroEditors()
    {
        if (_introHeadline is null || _introSubtitle is null || _introKicker is null ||
            _introKeywordSelection is null || _introKeywordOccurrence is null ||
            _introFontFamily is null || _introTextSize is null ||
            _introDuration is null || _introEntranceDuration is null ||
            _introHoldDuration is null || _introExitDuration is null ||
            _introAnimation is null)
        {
            return null;
        }

        return new StudioIntroEditors(
            _introHeadline,
            _introSubtitle,
            _introKicker,
            _introKeywordSelection,
            _introKeywordOccurrence,
            _introFontFamily,
            _introTextSize,
            _introDuration,
            _introEntranceDuration,
            _introHoldDuration,
            _introExitDuration,
            _introAnimation);
    }

    /// <summary>
    /// Reads every intro editor, builds a normalized intro from the values and commits it only if
    /// it differs from the current one. The `change` kind decides whether Hold is recomputed and
    /// whether clamping is reported. Edits that change the length rebuild the timeline; other edits
    /// only swap the timeline's intro scene and queue a preview.
    /// </summary>
    private void UpdateStudioIntroFromEditors(StudioIntroEditorChange change = StudioIntroEditorChange.Content)
    {
        StudioIntroEditors? editors = ResolveStudioIntroEditors();
        // Skipped while the inspector is filling controls itself or history is being restored,
        // since those value changes are not user edits.
        if (_updatingStudioEditors || _restoringRecordingHistory ||
            _state.Intro is not { } current || editors is null)
        {
            return;
        }

        long durationTimestamp = StudioSecondsToDurationTimestamp(editors.Duration.Value);
        long entranceDurationTimestamp = StudioSecondsToDurationTimestamp(editors.EntranceDuration.Value);
        long holdDurationTimestamp = StudioSecondsToDurationTimestamp(editors.HoldDuration.Value);
        long exitDurationTimestamp = StudioSecondsToDurationTimestamp(editors.ExitDuration.Value);
        if (change == StudioIntroEditorChange.Duration)
        {
            // When the total length changes, Hold absorbs the difference so In and Out keep their lengths.
            holdDurationTimestamp = Math.Clamp(
                durationTimestamp - entranceDurationTimestamp - exitDurationTimestamp,
                MediaPlaybackClockMaximumDrift100Nanoseconds,
                100_000_000L);
        }
        RecordingIntroScene updated = (current with
        {
            Duration100Nanoseconds = durationTimestamp,
            Headline = editors.Headline.Text,
            Subtitle = editors.Subtitle.Text,
            Kicker = editors.Kicker.Text,
            KeywordSelection = editors.KeywordSelection.Text,
            KeywordOccurrenceIndex = Math.Max(0, (int)editors.KeywordOccurrence.Value - 1),
            FontFamily = RecordingIntroScene.NormalizeFontFamilyName(GetChoiceText(editors.FontFamily)),
            TextSizePercent = (int)editors.TextSize.Value,
            Animation = IntroAnimationFromChoiceIndex(editors.Animation.SelectedIndex),
            EntranceDuration100Nanoseconds = entranceDurationTimestamp,
            HoldDuration100Nanoseconds = holdDurationTimestamp,
            ExitDuration100Nanoseconds = exitDurationTimestamp
        }).Normalize();

        // Normalize keeps the source usable; remember whether a value needed a visible
        // clamp so the inspector explains the adjustment instead of silently changing it.
        if (change != StudioIntroEditorChange.Content)
        {
            // Clamping is detected by comparing each requested timing with the normalized result;
            // the total length counts only when the total was the value the user edited.
            bool clampedTiming =
                updated.EntranceDuration100Nanoseconds != entranceDurationTimestamp ||
                updated.HoldDuration100Nanoseconds != holdDurationTimestamp ||
                updated.ExitDuration100Nanoseconds != exitDurationTimestamp ||
                (change == StudioIntroEditorChange.Duration &&
                 updated.Duration100Nanoseconds != durationTimestamp);
            _introTimingClampFeedback = clampedTiming
                ? $"Timing clamped to {TimestampToStudioSeconds(updated.Duration100Nanoseconds):0.##} s so In/Hold/Out remain readable."
                : null;
        }

        // Record equality means nothing changed after normalization. The refresh writes any
        // normalized values back into the controls, and no history entry is made.
        if (updated == current)
        {
            RefreshStudioIntroInspector();
            _introTimingClampFeedback = null;
            return;
        }

        // Captured before the edit so a length change can keep the same source frame under the
        // playhead when the intro is not the focus.
        long? originalCurrentSourceTimestamp = TryCurrentStudioSourceTimestamp(out long currentSourceTimestamp)
            ? currentSourceTimestamp
            : null;
        bool durationChanged = updated.Duration100Nanoseconds != current.Duration100Nanoseconds;
        RecordRecordingEditMutation();
        _state = _state.WithIntro(updated);
        RefreshStudioIntroInspector();
        if (durationChanged)
        {
            UpdateStudioTimelineFromState();
            // While the intro is selected or its inspector is visible, the playhead stays where it
            // is but is pulled back inside a shortened intro.
            if (_selectedIntroId == updated.Id || _introInspectorCard?.Visible == true)
            {
                SeekStudioTimeline(Math.Min(
                    CurrentStudioTimestamp(),
                    Math.Max(0L, updated.Duration100Nanoseconds - 1L)));
            }
            else
            {
                RestoreStudioProjectPositionAfterPreRollChange(originalCurrentSourceTimestamp);
            }
        }
        else
        {
            if (_studioTimeline is not null)
            {
                // The length is unchanged, so the timeline only needs the new scene object and is
                // not rebuilt.
                _studioTimeline.IntroScene = _state.Intro;
            }

            if (_selectedIntroId == updated.Id || _introInspectorCard?.Visible == true)
            {
                // A playhead past the intro's end is moved back to the 0.7 s preview point so the
                // edit stays visible.
                if (CurrentStudioTimestamp() >= updated.Duration100Nanoseconds)
                {
                    SeekStudioTimeline(Math.Min(
                        Math.Max(0L, updated.Duration100Nanoseconds - 1L),
                        7_000_000L));
                }
                else
                {
                    QueueStudioPreview();
                }
            }
            else
            {
                QueueStudioPreview();
            }
        }
        _status.Text = $"Intro updated • {updated.ResolveStyle().Name} • {updated.FontFamily} • " +
            $"{TimestampToStudioSeconds(updated.EntranceDuration100Nanoseconds):0.##} s in • " +
            $"{TimestampToStudioSeconds(updated.HoldDuration100Nanoseconds):0.##} s hold • " +
            $"{TimestampToStudioSeconds(updated.ExitDuration100Nanoseconds):0.##} s out" +
            (_introTimingClampFeedback is null ? "." : " • timing clamped.");
        // Cleared after the refresh and status line have been produced, so a later edit starts
        // without a stale clamp message.
        _introTimingClampFeedback = null;
    }

    /// <summary>
    /// Lets the user pick a PNG, decodes it on the thread pool within the intro logo byte,
    /// dimension and pixel limits, and stores the resulting PNG bytes on the intro.
    /// </summary>
    private async void ImportStudioIntroLogo()
    {
        RecordingIntroScene? intro = _state.Intro;
        if (intro is null)
        {
            return;
        }

        using var dialog = new OpenFileDialog
        {
            Title = "Choose intro logo",
            Filter = "PNG image (*.png)|*.png",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            // The load is tied to the editor lifetime token, so closing the editor can cancel it.
            ImportedImageLayer logo = await Task.Run(
                () => ImportedImageLoader.LoadLayer(
                    dialog.FileName,
                    MaximumIntroLogoEncodedBytes,
                    MaximumIntroLogoDimension,
                    MaximumIntroLogoPixelBytes),
                _editorLifetime.Token);
            // After the await, the form may be closing or the intro may have been removed or
            // replaced. The id check stops the logo from attaching to a different intro.
            if (_closing || IsDisposed ||
                _state.Intro is not { } currentIntro || currentIntro.Id != intro.Id)
            {
                return;
            }

            RecordRecordingEditMutation();
            // Applied to `currentIntro` rather than the intro captured before the dialog, so edits
            // made during the load are kept.
            _state = _state.WithIntro(currentIntro with { LogoPng = logo.PngBytes });
            RefreshStudioIntroInspector();
            QueueStudioPreview();
            _status.Text = "Intro logo loaded • " + Path.GetFileName(dialog.FileName) + ".";
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            // Other failures, such as exceeding a limit, are logged, and shown in the status bar
            // only while the form is still alive.
            UiWorkJournal.Report("recording-intro-logo", error);
            if (!_closing && !IsDisposed)
            {
                _status.Text = "The intro logo could not be loaded: " + error.Message;
            }
        }
    }

    /// <summary>
    /// Changes only the intro background's colour channels through the picker; the existing alpha
    /// is kept.
    /// </summary>
    private void ChooseStudioIntroBackgroundColor()
    {
        RecordingIntroScene? intro = _state.Intro;
        if (intro is null)
        {
            return;
        }

        using var dialog = new EditorColorPickerDialog(
            DrawingColorFromBgra(intro.BackgroundColorBgra),
            _theme,
            "Choose intro background color");
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // In the packed BGRA value the alpha is bits 24–31, so 0x80112233 keeps alpha 0x80.
        byte alpha = (byte)((intro.BackgroundColorBgra >> 24) & 0xff);
        uint selected = BgraFromDrawingColor(dialog.SelectedColor, alpha);
        // An unchanged colour returns early, so no history entry or preview is made.
        if (selected == intro.BackgroundColorBgra)
        {
            return;
        }

        RecordRecordingEditMutation();
        _state = _state.WithIntro(intro with { BackgroundColorBgra = selected });
        RefreshStudioIntroInspector();
        QueueStudioPreview();
        _status.Text = "Intro background updated • " + FormatStudioColorValue(selected) + ".";
    }

    /// <summary>
    /// Lets the user pick the intro accent colour. A stored accent of 0 is treated as unset, and
    /// the picker then opens on a fallback colour.
    /// </summary>
    private void ChooseStudioIntroAccentColor()
    {
        RecordingIntroScene? intro = _state.Intro;
        if (intro is null)
        {
            return;
        }

        using var dialog = new EditorColorPickerDialog(
            DrawingColorFromBgra(
                intro.AccentColorBgra == 0 ? 0xff5b8cff : intro.AccentColorBgra),
            _theme,
            "Choose Intro accent color");
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // The accent is always stored fully opaque.
        uint selected = BgraFromDrawingColor(dialog.SelectedColor, byte.MaxValue);
        if (selected == intro.AccentColorBgra)
        {
            return;
        }

        RecordRecordingEditMutation();
        _state = _state.WithIntro(intro with { AccentColorBgra = selected });
        RefreshStudioIntroInspector();
        QueueStudioPreview();
        _status.Text = "Intro accent updated • " +
                       FormatStudioColorValue(selected) + ".";
    }

    /// <summary>
    /// Syncs the intro inspector controls with `_state.Intro`, or resets them when there is no
    /// intro. It does nothing until every control exists.
    /// </summary>
    private void RefreshStudioIntroInspector()
    {
        StudioIntroEditors? editors = ResolveStudioIntroEditors();
        if (_introAddRemove is null || editors is null ||
            _introLogoRequirement is null || _introLogoImport is null ||
            _introBackgroundColor is null ||
            _introAccentColor is null || _introLogoStatus is null ||
            _introTimingStatus is null || _introKeywordStatus is null)
        {
            return;
        }

        RecordingIntroScene? intro = _state.Intro;
        // The previous flag value is restored in `finally` rather than set to false, so a refresh
        // nested inside another programmatic update keeps that outer guard up.
        bool wasUpdating = _updatingStudioEditors;
        _updatingStudioEditors = true;
        try
        {
            _introAddRemove.Enabled = _recordingEditingEnabled;
            _introAddRemove.Text = intro is null ? "Add intro" : "Remove intro";
            bool editorEnabled = _recordingEditingEnabled && intro is not null;
            ConfigureStudioIntroEditorAvailability(editors, intro, editorEnabled);
            RefreshStudioIntroLogoRequirement(intro, editorEnabled);

            if (intro is null)
            {
                ResetStudioIntroEditors(editors);
                return;
            }

            // Controls show the normalized intro, so they display the values that will be
            // rendered.
            PopulateStudioIntroEditors(editors, intro.Normalize());
        }
        finally
        {
            // In `finally`, the extras refresh also runs on the early return taken when there is
            // no intro.
            RefreshStudioIntroInspectorExtras();
            _updatingStudioEditors = wasUpdating;
        }
    }

    /// <summary>
    /// Enables logo import and updates the screen-reader text of the requirement marker, which is
    /// shown only when the intro's resolved style uses a logo.
    /// </summary>
    private void RefreshStudioIntroLogoRequirement(
        RecordingIntroScene? intro,
        bool enabled)
    {
        if (_introLogoRequirement is null || _introLogoImport is null)
        {
            return;
        }

        bool required = intro is not null && intro.ResolveStyle().UsesLogo;
        // A preset that does not use a logo must not steer creators toward an unused asset.
        _introLogoImport.Enabled = enabled && required;
        _introLogoRequirement.Visible = required;
        if (!required)
        {
            _introLogoRequirement.AccessibleName = "Intro preset does not require a logo";
            _introLogoRequirement.AccessibleDescription = "Choose a logo preset to use a logo asset.";
            return;
        }

        // Reaching this point requires `required`, which implies `intro` is not null.
        bool selected = intro!.LogoPng is { Length: > 0 };
        _introLogoRequirement.AccessibleName = selected
            ? "Intro preset requires a logo. Logo ready."
            : "Intro preset requires a logo. No logo selected.";
        _introLogoRequirement.AccessibleDescription = selected
            ? "This preset uses the selected logo. Choose logo to replace it."
            : "Choose logo to complete this intro preset.";
    }

    internal static void PreparePresentationFonts()
    {
        // Reads the shared font list once so it is already built before the intro inspector first
        // needs it.
        _ = StudioPresentationFontFamilies.Value;
    }

    private static object[] BuildStudioIntroFontFamilies()
    {
        // Converts the names to `object[]` for use as choice items.
        return StudioPresentationFontFamilies.Value.Cast<object>().ToArray();
    }

    /// <summary>
    /// Puts Inter first, then adds installed family names, drops blank names and removes duplicates
    /// case-insensitively, keeping the first spelling. For example, installed "arial", "Inter" and
    /// "Zed" give "Inter", "arial", "Zed": Inter sorts first and the rest sort alphabetically
    /// ignoring case.
    /// </summary>
    private static string[] LoadStudioPresentationFontFamilies()
    {
        var families = new List<string>
        {
            "Inter",
            "Inter",
            "Inter"
        };
        using var installed = new InstalledFontCollection();
        families.AddRange(installed.Families.Select(family => family.Name));
        return families
            .Where(static name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => string.Equals(
                name,
                "Inter",
                StringComparison.OrdinalIgnoreCase)
                ? 0
                : 1)
            .ThenBy(name => name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Returns a warning when the normalized requested font is not in the presentation list, or
    /// null when it is available.
    /// </summary>
    private static string? BuildStudioFontFallbackWarning(string? requestedFontFamily)
    {
        string normalized = RecordingIntroScene.NormalizeFontFamilyName(requestedFontFamily);
        bool available = StudioPresentationFontFamilies.Value.Any(candidate =>
            string.Equals(candidate, normalized, StringComparison.OrdinalIgnoreCase));
        return available
            ? null
            : $"Font '{normalized}' is unavailable; rendering uses Inter.";
    }

    /// <summary>
    /// Returns the list's own spelling of the requested font, or Inter if it is not in the list.
    /// </summary>
    private static string ResolveStudioStyleFontFamily(string? requestedFontFamily)
    {
        string normalized = RecordingIntroScene.NormalizeFontFamilyName(requestedFontFamily);
        return StudioPresentationFontFamilies.Value.FirstOrDefault(candidate =>
            string.Equals(candidate, normalized, StringComparison.OrdinalIgnoreCase))
            ?? "Inter";
    }

    /// <summary>
    /// Explains the keyword highlight state: the style has no keyword slot, no keyword is chosen,
    /// the keyword is missing from the headline, the chosen occurrence is out of range, or what is
    /// highlighted.
    /// </summary>
    private static string FormatStudioIntroKeywordStatus(RecordingIntroScene intro)
    {
        if (!intro.ResolveStyle().UsesSlot("keyword"))
        {
            return "This style doesn't highlight a keyword.";
        }

        string keyword = RecordingIntroScene.NormalizeKeywordTokenForMatch(intro.KeywordSelection);
        if (keyword.Length == 0)
        {
            return "Keyword: choose a word from the headline.";
        }

        // Splitting with an empty separator array splits on whitespace. Each headline token is
        // normalized the same way as the keyword before a case-insensitive comparison.
        int occurrences = intro.Headline
            .Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries)
            .Count(word => string.Equals(
                RecordingIntroScene.NormalizeKeywordTokenForMatch(word),
                keyword,
                StringComparison.OrdinalIgnoreCase));
        if (occurrences == 0)
        {
            return "Keyword '" + keyword + "' is unavailable in the current headline; emphasis is disabled.";
        }

        // Messages count occurrences from 1. With three matching tokens and a stored index of 3,
        // the message reports that occurrence 4 is unavailable.
        if (intro.KeywordOccurrenceIndex >= occurrences)
        {
            return "Keyword '" + keyword + "' has " + occurrences +
                " occurrence(s); occurrence " + (intro.KeywordOccurrenceIndex + 1) +
                " is unavailable.";
        }

        return occurrences == 1
            ? "Keyword: '" + keyword + "' is highlighted."
            : "Keyword: '" + keyword + "' occurrence " +
              (intro.KeywordOccurrenceIndex + 1) + " of " +
              occurrences + " is highlighted.";
    }

    /// <summary>
    /// Shows "Logo ready" when logo bytes exist, otherwise "No logo" if the style needs one, else
    /// "Text style".
    /// </summary>
    private static string FormatStudioIntroLogoStatus(RecordingIntroScene intro) =>
        intro.LogoPng is { Length: > 0 }
            ? "Logo ready"
            : intro.ResolveStyle().UsesLogo ? "No logo" : "Text style";

    /// <summary>
    /// Selects the first item whose text matches, ignoring case. If none matches, the text is
    /// appended and selected, so a stored value missing from the list still appears.
    /// </summary>
    private static void SelectStudioChoiceText(ModernChoice choice, string text)
    {
        for (int index = 0; index < choice.Items.Count; index++)
        {
            if (string.Equals(choice.Items[index]?.ToString(), text, StringComparison.OrdinalIgnoreCase))
            {
                choice.SelectedIndex = index;
                return;
            }
        }

        choice.Items.Add(text);
        choice.SelectedIndex = choice.Items.Count - 1;
    }
}
