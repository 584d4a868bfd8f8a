/*
 * Routes each studio inspector card to the popover that hosts it, handles closing that popover on
 * outside taps and re-theming it, and builds and drives the Smart redact card. Track actions open
 * their section above the timeline button, look cards open as chips, and anything else opens under
 * the "+" button. A redaction scan runs on a worker thread. _redactionCancellation is set for the
 * whole scan and doubles as the "scanning" flag that RefreshStudioRedactionInspector reads.
 * Toggle, fill and remove edits all pass through ApplyStudioRedaction, which ignores changes
 * raised while the refresh sets _updatingStudioEditors, so filling the controls from state never
 * records an edit.
 */
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm : ModernChromeForm
{
    /// <summary>
    /// Compares the target by reference against each known card in turn, and the first match wins.
    /// A card that matches no branch, or a shortcut or caption card whose track button is hidden,
    /// ends in the "+" button fallback at the bottom.
    /// </summary>
    private void OpenStudioCardAtHome(Panel target)
    {
        if (ReferenceEquals(target, _tilt3DInspectorCard))
        {
            OpenStudioLookChip(StudioLookChipKind.Tilt3D);
            return;
        }
        if (ReferenceEquals(target, _cursorInspectorCard))
        {
            OpenStudioLookChip(StudioLookChipKind.Cursor);
            return;
        }
        if (ReferenceEquals(target, _filterInspectorCard))
        {
            OpenStudioLookChip(StudioLookChipKind.Filters);
            return;
        }

        // Zoom and motion share one timeline section, so either card opens the zoom popover that
        // holds both.
        if (ReferenceEquals(target, _zoomTrackInspectorCard) || ReferenceEquals(target, _motionInspectorCard))
        {
            OpenStudioTrackPopover(RecordingTimelineTrackAction.ZoomSettings);
            return;
        }

        if (ReferenceEquals(target, _audioInspectorCard) || ReferenceEquals(target, _trimInspectorCard))
        {
            OpenStudioTrackPopover(RecordingTimelineTrackAction.Audio);
            return;
        }

        // The null-conditional check avoids OpenStudioTrackPopover's non-null assumption about
        // _studioTimeline, and requires the track's button to be on screen.
        if (ReferenceEquals(target, _shortcutInspectorCard) &&
            _studioTimeline?.TrackActionScreenBounds(RecordingTimelineTrackAction.Shortcuts) is { IsEmpty: false })
        {
            OpenStudioTrackPopover(RecordingTimelineTrackAction.Shortcuts);
            return;
        }

        if (ReferenceEquals(target, _captionInspectorCard) &&
            _studioTimeline?.TrackActionScreenBounds(RecordingTimelineTrackAction.Captions) is { IsEmpty: false })
        {
            OpenStudioTrackPopover(RecordingTimelineTrackAction.Captions);
            return;
        }

        if (ReferenceEquals(target, _styleInspectorCard) && _beautifyButton is { } styleButton)
        {
            // The style card opens alone, below the beautify button, keyed by the string "style".
            OpenStudioPopover(
                new[] { _styleInspectorCard },
                StudioControlAnchor(styleButton),
                StudioPopoverPlacement.Below,
                "style",
                styleButton);
            return;
        }

        OpenStudioPopoverAtAdd(target);
    }

    /// <summary>
    /// Does nothing without a "+" button. The card itself is passed where track popovers pass their
    /// action.
    /// </summary>
    private void OpenStudioPopoverAtAdd(Panel target)
    {
        if (_studioAddButton is not { } add)
        {
            return;
        }

        OpenStudioPopover(
            new[] { target },
            StudioControlAnchor(add),
            StudioPopoverPlacement.Above,
            target,
            add);
    }

    // A blank track (or a lane's "+") opens that track's section.
    private void OpenStudioTrackPopover(RecordingTimelineTrackAction action)
    {
        // The default arm covers Shortcuts and any other action. The first card of each array is
        // the one used by the "+" fallback below.
        var sectionCards = action switch
        {
            RecordingTimelineTrackAction.Audio => new[] { _audioInspectorCard, _trimInspectorCard },
            RecordingTimelineTrackAction.ZoomSettings => new[] { _zoomTrackInspectorCard, _motionInspectorCard },
            RecordingTimelineTrackAction.Captions => new[] { _captionInspectorCard },
            RecordingTimelineTrackAction.Webcam => new[] { _webcamInspectorCard },
            _ => new[] { _shortcutInspectorCard }
        };
        // Each refresh runs before the popover opens, so the section shows current timeline data.
        if (action == RecordingTimelineTrackAction.ZoomSettings)
        {
            RefreshStudioZoomTrackInspector();
        }
        if (action == RecordingTimelineTrackAction.Shortcuts)
        {
            RefreshStudioShortcutInspector();
        }
        if (action == RecordingTimelineTrackAction.Captions)
        {
            RefreshStudioCaptionInspector();
        }
        // The lambda re-reads the button bounds each time it is called rather than capturing them
        // now. The '!' assumes a timeline exists whenever a track action can be requested.
        var timeline = _studioTimeline;
        if (timeline!.TrackActionScreenBounds(action).IsEmpty)
        {
            // Narrow strips whose buttons hide under the inspector still land
            // the section under the + chip.
            if (sectionCards[0] is { } first)
            {
                OpenStudioPopoverAtAdd(first);
            }
            return;
        }

        OpenStudioPopover(
            sectionCards,
            () => timeline.TrackActionScreenBounds(action),
            StudioPopoverPlacement.Above,
            action);
    }

    // "+"/strip taps toggle: asking for the section that is already open
    // closes it instead of reopening.
    private void OnStudioTrackActionRequested(RecordingTimelineTrackActionRequestedEventArgs eventArgs)
    {
        // A true result means the open popover belonged to this action and was closed, so nothing
        // reopens.
        if (ToggleStudioPopoverOwnedBy(eventArgs.Action))
        {
            return;
        }

        OpenStudioTrackPopover(eventArgs.Action);
    }

    // Taps outside the open popover close it, except on its own controls;
    // taps that pick or move a timeline clip keep it open, since they refresh
    // it onto the newly adopted section.
    private void OnStudioPopoverPointerDown(nint window)
    {
        // Stops unless a popover is open and the tap landed on a control of this editor window.
        // Taps on the beak, on the popover's own form or on another form are ignored.
        if (!StudioPopoverOpen || _studioPopover is not { } popover ||
            Control.FromChildHandle(window) is not { } hit ||
            hit is StudioPopoverBeak ||
            (hit as Form ?? hit.FindForm()) is not { } owner ||
            ReferenceEquals(owner, popover) ||
            !ReferenceEquals(owner, this))
        {
            return;
        }

        // Taps on the control the popover is anchored to, or on its children, are left to that
        // control's own handler.
        if (_studioPopoverAnchorControl is { } anchorControl &&
            (ReferenceEquals(hit, anchorControl) || anchorControl.Contains(hit)))
        {
            return;
        }

        // Timeline taps keep the popover when it was opened for a selection. Track popovers are
        // also kept when the cursor, in screen coordinates, is inside the last anchor rectangle.
        if (_studioTimeline is { } timeline && (ReferenceEquals(hit, timeline) || timeline.Contains(hit)) &&
            (_studioPopoverForSelection ||
             _studioPopoverOwnerKey is RecordingTimelineTrackAction && _studioPopoverLastAnchor.Contains(System.Windows.Forms.Cursor.Position)))
        {
            return;
        }

        // A selection popover also survives taps on the preview, where the selection is edited.
        if (_studioPopoverForSelection && (ReferenceEquals(hit, _preview) || _studioPreviewHost?.Contains(hit) == true))
        {
            return;
        }

        // The false argument is passed through to CloseStudioPopover unchanged.
        CloseStudioPopover(false);
    }

    /// <summary>
    /// A missing or disposed popover has nothing to re-theme.
    /// </summary>
    private void ApplyStudioPopoverTheme(EditorThemePalette previousTheme, EditorThemePalette nextTheme)
    {
        if (_studioPopover is not { IsDisposed: false } popover)
        {
            return;
        }

        ApplyRecordingThemeRecursive(popover, previousTheme, nextTheme);
        popover.ApplyTheme(nextTheme);
        if (_studioPopoverViewport is { } viewport)
        {
            viewport.ApplyTheme(nextTheme);
            viewport.BackColor = nextTheme.Card;
        }
        if (_studioInspectorBody is { } body)
        {
            body.BackColor = nextTheme.Card;
        }
        // Themed re-creation replaces the popover's card chrome; the window's
        // DWM glass behind it must survive. Corners are skipped (the window
        // owns its rounded shape) and the backdrop re-attaches unclipped.
        AeroGlass.ApplyGlassTree(popover, null, null);
    }
    /// <summary>
    /// Shows the checkerboard behind the preview only when the project carries an alpha channel.
    /// </summary>
    private void RefreshPreviewTransparencyChecker()
    {
        _preview.ShowTransparencyChecker = RecordingExportContainers.ProjectHasAlpha(_state);
    }

    /// <summary>
    /// The card is titled "Smart redact". The row layout places intro, run button, toggle, style
    /// choice, summary, cover list and remove button from top to bottom, then Apply lays them out
    /// for the card's width.
    /// </summary>
    private Panel BuildRedactionInspectorCard()
    {
        var inspectorCard = CreateInspectorCard("Smart redact", 330);
        _redactionRowLayout = new InspectorRowLayout(inspectorCard, StudioTimelineBarHeightDip, 14, 24, 14);

        var intro = CreateIntroNote(inspectorCard, StudioTimelineBarHeightDip,
            "Finds emails, API keys, card numbers and other secrets in the video and covers them for as long as they are on screen, following scrolls.");

        _redactionRun = new ModernActionButton(_theme)
        {
            Height = 32,
            Text = "Find and cover sensitive text",
            AccessibleName = "Read the video and cover sensitive text wherever it appears"
        };
        // The same button starts a scan and, while one runs, cancels it.
        _redactionRun.Click += (_, _) => OnStudioRedactionRunClicked();
        inspectorCard.Controls.Add(_redactionRun);

        _redactionEnabled = CreateToggle(_theme, "Cover sensitive text", 0, 0, StudioExportCardMinWidthDip);
        _redactionEnabled.AccessibleName = "Show the smart redact covers in preview and export";
        inspectorCard.Controls.Add(_redactionEnabled);

        var styleLabel = AddInspectorCaption(inspectorCard, "Cover style", 0, 0);
        _redactionFill = CreateChoice(_theme, 0, 0,
            StudioExportCardMinWidthDip, "Smart redact cover style");
        _redactionFill.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        _redactionFill.Items.AddRange(new object[]
        {
            "Match background",
            "Solid black"
        });
        inspectorCard.Controls.Add(_redactionFill);

        // Starts empty. The refresh or the running scan fills it.
        _redactionSummary = CreateIntroNote(inspectorCard, StudioTimelineBarHeightDip, string.Empty);
        // Reads as a box that shrinks back once the report changes between
        // messages.
        _redactionSummary.TextChanged += (_, _) => RelayoutStudioInspectorCards();

        var coversLabel = AddInspectorCaption(inspectorCard, "Covers", 0, 0);
        _redactionCovers = CreateChoice(_theme, 0, 0,
            StudioExportCardMinWidthDip, "Smart redact covers; choosing one moves the playhead to it");
        _redactionCovers.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        inspectorCard.Controls.Add(_redactionCovers);

        _redactionRemove = new ModernActionButton(_theme)
        {
            Height = 32,
            Text = "Remove this cover",
            AccessibleName = "Remove the chosen smart redact cover"
        };
        _redactionRemove.Click += (_, _) => RemoveSelectedStudioRedactionCover();
        inspectorCard.Controls.Add(_redactionRemove);

        _redactionRowLayout.AddNote(intro, 0, StudioTimelineBarHeightDip);
        _redactionRowLayout.AddRow(null, _redactionRun, 0, null, 8, StudioPopoverBeakWidthDip, 28, -1, false);
        _redactionRowLayout.AddRow(null, _redactionEnabled, 0, null, StudioCaptionResizeHandleSize, StudioPopoverBeakWidthDip, 28, -1, false);
        _redactionRowLayout.AddRow(styleLabel, _redactionFill, 0, null, 8, 20, 28, -1, false);
        _redactionRowLayout.AddNote(_redactionSummary, StudioCaptionResizeHandleSize, StudioTimelineBarHeightDip);
        _redactionRowLayout.AddRow(coversLabel, _redactionCovers, 0, null, 6, 20, 28, -1, false);
        _redactionRowLayout.AddRow(null, _redactionRemove, 0, null, 6, StudioPopoverBeakWidthDip, 28, -1, false);
        _redactionRowLayout.Apply(inspectorCard.Width);

        // The status message is picked from the toggle's new state.
        _redactionEnabled.CheckedChanged += (_, _) => ApplyStudioRedaction(
            set => set with { Enabled = _redactionEnabled.Checked },
            _redactionEnabled.Checked
                ? "Smart redact covers shown in preview and export."
                : "Smart redact covers off. Sensitive text will be visible in the export.");
        // Index 1 maps to Blackout; any other index, including -1, maps to the sampled-colour
        // fill.
        _redactionFill.SelectedIndexChanged += (_, _) => ApplyStudioRedaction(
            set => set with
            {
                Fill = _redactionFill.SelectedIndex == 1
                    ? PrivacyMode.Blackout
                    : PrivacyMode.ReplaceWithSampledColor
            },
            _redactionFill.SelectedIndex == 1
                ? "Covers are solid black."
                : "Covers match the background around them.");
        _redactionCovers.SelectedIndexChanged += (_, _) => SeekToSelectedStudioRedactionCover();
        // Disposing the card cancels a running scan so it does not finish into a dead UI.
        inspectorCard.Disposed += (_, _) => _redactionCancellation?.Cancel();

        RefreshStudioRedactionInspector();
        return inspectorCard;
    }

    private void RefreshStudioRedactionInspector()
    {
        // Does nothing until every control of the card exists.
        if (_redactionInspectorCard is null || _redactionEnabled is null || _redactionFill is null ||
            _redactionSummary is null || _redactionCovers is null || _redactionRemove is null ||
            _redactionRun is null)
        {
            return;
        }

        // The previous flag value is saved and restored rather than reset to false, so a refresh
        // nested inside another update leaves the outer guard in place.
        var updating = _updatingStudioEditors;
        _updatingStudioEditors = true;
        try
        {
            // A live cancellation source means a scan is in progress.
            var scanning = _redactionCancellation is not null;
            var set = _state.Redaction;
            // Covers exist only when the set has at least one track. A null set means no scan has
            // run yet.
            var found = set?.Tracks is { Count: > 0 };
            // The run button stays enabled during a scan because it acts as Cancel then.
            _redactionRun.Enabled = _recordingEditingEnabled;
            // While scanning, the button text ("Cancel") and the progress summary belong to the
            // scan and are not overwritten.
            if (!scanning)
            {
                _redactionRun.Text = set is null
                    ? "Find and cover sensitive text"
                    : "Check the video again";
            }
            _redactionEnabled.Checked = set?.Enabled ?? false;
            _redactionEnabled.Enabled = found && !scanning && _recordingEditingEnabled;
            // Checking "Black" means the scan's own Blackout value.
            _redactionFill.SelectedIndex = set?.Fill == PrivacyMode.Blackout ? 1 : 0;
            _redactionFill.Enabled = found && !scanning && _recordingEditingEnabled;
            if (!scanning)
            {
                _redactionSummary.Text = DescribeStudioRedactionSummary(set);
            }
            FillStudioRedactionCoverList(_redactionCovers, set);
            // Picking a cover only seeks, so the list does not depend on editing being enabled.
            _redactionCovers.Enabled = found && !scanning;
            _redactionRemove.Enabled = found && !scanning && _recordingEditingEnabled;
        }
        finally
        {
            _updatingStudioEditors = updating;
        }
    }

    /// <summary>
    /// Three states: never scanned (null set), scanned with nothing found, and scanned with covers.
    /// </summary>
    private static string DescribeStudioRedactionSummary(RecordingRedactionSet? set)
    {
        if (set is null)
        {
            return "Nothing is covered yet. Checking reads every part of the video you kept; it can take a minute.";
        }

        if (set.Tracks is not { Count: > 0 } covers)
        {
            return "No sensitive text was found. It can miss things, so check the video before sharing.";
        }

        return $"Covering {CountText(covers.Count, "item", "items")}: " +
            $"{DescribeStudioRedactionKinds(set)}. It can miss things, so check the video before sharing.";
    }

    /// <summary>
    /// Rebuilds the list in Tracks order and keeps the old selection clamped. With 5 items and
    /// index 4 selected, removing one leaves 4 items and index 3. An empty list gives -1, and a
    /// previous -1 with items present becomes 0.
    /// </summary>
    private static void FillStudioRedactionCoverList(ModernChoice covers, RecordingRedactionSet? set)
    {
        var selected = covers.SelectedIndex;
        covers.Items.Clear();
        foreach (var track in set?.Tracks ?? Array.Empty<Imaging.Redaction.Tracking.RedactionTrack>())
        {
            covers.Items.Add(DescribeStudioRedactionTrack(track));
        }
        covers.SelectedIndex = covers.Items.Count == 0
            ? -1
            : Math.Clamp(selected, 0, covers.Items.Count - 1);
    }

    // The button scans, then cancels.
    private void OnStudioRedactionRunClicked()
    {
        // A second press while scanning cancels instead of starting another scan.
        if (_redactionCancellation is { } running)
        {
            running.Cancel();
            return;
        }

        // The task is discarded. The scan method reports its own results and handled errors in the
        // status bar.
        _ = RunStudioRedactionAsync();
    }

    private async Task RunStudioRedactionAsync()
    {
        if (!_recordingEditingEnabled || _redactionRun is null || _redactionSummary is null)
        {
            return;
        }
        // Without the RapidOcr models, the Windows text analyzer must be available or the scan is
        // refused.
        if (!RapidOcrEngine.ModelsPresent)
        {
            if (new WindowsCapturedTextAnalyzer().GetAvailability() is { IsAvailable: false })
            {
                _status.Text = "Smart redact needs text recognition (OCR), which is not available on this PC.";
                return;
            }
        }

        var language = _brandKitSettings.OcrLanguage;
        // A blank or "auto" setting becomes a null tag.
        var languageTag = string.IsNullOrWhiteSpace(language) || language == "auto" ? null : language;
        // Path and clip ranges are copied on the UI thread before the work moves off it.
        var path = _source.FilePath;
        var ranges = _state.VideoClips.ToArray();
        // The source is disposed when the method ends, after the finally block has cleared
        // _redactionCancellation, so a later Cancel press cannot reach a disposed source.
        using var cancellation = new CancellationTokenSource();
        _redactionCancellation = cancellation;
        // Reading every frame of a long video takes a while; keep it off the
        // UI thread and report progress instead of freezing the window.
        _redactionRun.Text = "Cancel";
        _redactionSummary.Text = "Reading the video… 0%";
        // With the flag now set, the refresh disables the toggle, fill, covers and remove controls
        // but leaves the "Cancel" text and 0% summary alone.
        RefreshStudioRedactionInspector();
        // Progress created on the UI thread posts each report back to it. The value is a fraction,
        // so 0.374 shows as 37%. Reports arriving after the scan ends are dropped because the flag
        // is cleared by then.
        var progress = new Progress<double>(value =>
        {
            if (_redactionSummary is not null && _redactionCancellation is not null)
            {
                _redactionSummary.Text = $"Reading the video… {Math.Round(value * 100):0}%";
            }
        });

        try
        {
            // Analyze takes a synchronous reader, so the async OCR call is blocked on the worker
            // thread. Passing the token to Task.Run also cancels a scan that has not started yet.
            var analysis = await Task.Run(() => RecordingRedactionAnalyzer.Analyze(
                path,
                ranges,
                (frame, token) => RedactionTextReader.ReadAsync(
                    frame, languageTag, token).GetAwaiter().GetResult(),
                progress,
                cancellation.Token), cancellation.Token);

            // A form that is closing or disposed discards the result.
            if (IsDisposed || _closing)
            {
                return;
            }
            // The mutation is recorded before the state is replaced, so undo returns to the
            // previous set.
            RecordRecordingEditMutation();
            // Re-scanning keeps the look the person chose for their covers.
            var fill = _state.Redaction?.Fill ?? PrivacyMode.ReplaceWithSampledColor;
            _state = _state.WithRedaction(analysis.Redaction with { Fill = fill });
            QueueStudioPreview();
            _status.Text = analysis.Redaction.Tracks.Count == 0
                ? "Smart redact found no sensitive text (" +
                    CountText(analysis.ScannedFrames, StudioCanvasSectionFrame, "frames") + " read)."
                : $"Smart redact covered {CountText(analysis.Redaction.Tracks.Count, "item", "items")} " +
                    $"({CountText(analysis.ScannedFrames, StudioCanvasSectionFrame, "frames")} read). Undo removes them.";
        }
        catch (OperationCanceledException)
        {
            if (!IsDisposed)
            {
                _status.Text = "Smart redact cancelled. Nothing was changed.";
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or
            NotSupportedException or IOException or
            UnauthorizedAccessException or COMException or SharpGenException)
        {
            UiWorkJournal.Report("recording-smart-redact", exception);
            if (!IsDisposed)
            {
                _status.Text = "Smart redact stopped: " + exception.Message;
            }
        }
        finally
        {
            // Clearing the source ends the scanning state, and the refresh then restores the
            // button text and summary.
            _redactionCancellation = null;
            if (!IsDisposed)
            {
                RefreshStudioRedactionInspector();
            }
        }
    }

    // One undoable edit of the redaction set; the preview draws it next frame.
    private void ApplyStudioRedaction(
        Func<RecordingRedactionSet, RecordingRedactionSet> update, string status)
    {
        // Ignores events raised while controls are filled, while history is restored, or when no
        // scan has produced a set.
        if (_updatingStudioEditors || _restoringRecordingHistory ||
            _state.Redaction is not { } current)
        {
            return;
        }
        var updated = update(current);
        // An update that leaves the set equal, such as re-selecting the same fill, records no undo
        // step.
        if (Equals(updated, current))
        {
            return;
        }

        RecordRecordingEditMutation();
        _state = _state.WithRedaction(updated);
        RefreshStudioRedactionInspector();
        QueueStudioPreview();
        _status.Text = status;
    }

    private void RemoveSelectedStudioRedactionCover()
    {
        // The list index maps straight onto Tracks because the list is filled in the same order.
        if (_state.Redaction is not { } current ||
            _redactionCovers is not { SelectedIndex: var index } ||
            index < 0 || index >= current.Tracks.Count)
        {
            return;
        }
        // The filter drops every track sharing the removed track's Id.
        var removed = current.Tracks[index];
        ApplyStudioRedaction(
            set => set with
            {
                Tracks = set.Tracks.Where(track => track.Id != removed.Id).ToArray()
            },
            "Removed the " + KindLabel(removed.SensitiveKind) + " cover. Undo restores it.");
    }

    // Picking a cover from the list jumps the playhead to where it starts.
    private void SeekToSelectedStudioRedactionCover()
    {
        if (_updatingStudioEditors || _state.Redaction is not { } set ||
            _redactionCovers is not { SelectedIndex: var index } ||
            index < 0 || index >= set.Tracks.Count)
        {
            return;
        }
        var run = set.Tracks[index];
        // The first keyframe's source timestamp is converted to project time before seeking, since
        // trimmed clips shift the timeline. This assumes each track has at least one keyframe.
        SeekStudioTimeline(SourceToProjectTimestamp(run.Keyframes[0].Timestamp.Ticks));
    }

    private static string DescribeStudioRedactionTrack(Imaging.Redaction.Tracking.RedactionTrack track)
    {
        // The end is EndTime when set, otherwise the last keyframe. A track from 65.3 s to 72.0 s
        // reads "Email, 1:05.3–1:12.0", with only the label's first letter upper-cased.
        var start = track.Keyframes[0].Timestamp;
        var end = track.EndTime ?? track.Keyframes[^1].Timestamp;
        return $"{char.ToUpperInvariant(KindLabel(track.SensitiveKind)[0])}{KindLabel(track.SensitiveKind)[1..]}, " +
            $"{start:m\\:ss\\.f}–{end:m\\:ss\\.f}";
    }

    // "2 emails, 1 card number" so people know what the scan caught at a glance.
    private static string DescribeStudioRedactionKinds(RecordingRedactionSet set) =>
        string.Join(", ", set.Tracks
            .GroupBy(track => KindLabel(track.SensitiveKind))
            .OrderByDescending(group => group.Count())
            .Select(group => CountText(group.Count(), group.Key, group.Key + "s")));

    /// <summary>
    /// Labels are lower case because callers either capitalise the first letter or embed them
    /// mid-sentence. The kinds summary pluralises a label by appending "s", giving for example "2
    /// emails".
    /// </summary>
    private static string KindLabel(string kind) => kind switch
    {
        // Detector kinds the people can recognize; the rest read as "sensitive text".
        "Email" => "email",
        "CredentialUrl" => "credential URL",
        "PaymentCard" => "card number",
        "Iban" => "IBAN",
        "Jwt" => "access token",
        "ApiKey" => "API key",
        "PrivateKey" => "private key",
        "Secret" => "secret",
        "CardSecurity" => "card detail",
        "NationalId" => "national ID",
        "BirthDate" => "date of birth",
        "Address" => "street address",
        _ => "sensitive text"
    };

}
