/*
 * Provides the subtitle side of the recording editor. It renders style preview tiles, keeps the
 * subtitle track in `_state`, and connects cue-list, timeline and context-menu events to
 * selection, text edits, retiming and cue creation. Track changes made here go through
 * ApplyStudioSubtitles, which normalizes the track, records an undo mutation, swaps state and then
 * refreshes the timeline, inspector and preview. The `_updatingStudioEditors` flag is raised while
 * controls are being synced, so events raised by those controls are not read back as user edits.
 * Generation uses a local transcriber with progress and cancellation, and import and export use
 * SubtitleFormats for SRT and WebVTT.
 */
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Text.Json;
using Vortice.Direct2D1;
using Vortice.DXGI;
using SkiaSharp;
using GaldaVio.Core;
using GaldaVio.Imaging;
namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm : ModernChromeForm
{
    /// <summary>
    /// Builds a preview tile for one style preset. It returns null for an out-of-range index or a
    /// side under 8 pixels. Otherwise it fills a managed BGRA buffer with a backdrop, lets the
    /// shared renderer draw the sample text onto it, and copies the result into a new premultiplied
    /// bitmap.
    /// </summary>
    private SKBitmap? RenderSubtitleStyleTile(int index, int width, int height)
    {
        if (index < 0 || index >= RecordingSubtitleStylePresets.All.Count || width < 8 || height < 8) return null;
        var preset = RecordingSubtitleStylePresets.All[index];
        var stride = width * 4;
        var pixels = new byte[stride * height];
        // Gradient backdrop so each preset reads on its own material.
        for (var y = 0; y < height; y++)
        {
            // The t and s values run from 0 to 1 down and across the tile. In B,G,R,A byte order,
            // blue goes from 96 to 136 and red from 36 to 86 left to right, and green goes from 52
            // to 72 top to bottom. Alpha is opaque, so premultiplied and straight values are the
            // same.
            var t = (float)y / Math.Max(1, height - 1);
            var rowOffset = y * stride;
            for (var x = 0; x < width; x++)
            {
                var s = (float)x / Math.Max(1, width - 1);
                pixels[rowOffset + x * 4] = (byte)(96 + 40 * s);
                pixels[rowOffset + x * 4 + 1] = (byte)(52 + 20 * t);
                pixels[rowOffset + x * 4 + 2] = (byte)(36 + 50 * s);
                pixels[rowOffset + x * 4 + 3] = byte.MaxValue;
            }
        }
        // The size shrinks as the preset's scale grows, and the scale is floored at 0.5. A scale
        // of 1.0 gives Math.Round(562.5) = 562 under the default to-even rounding, 1.5 gives 375,
        // and anything at or below 0.5 gives 1125.
        var tileSize = (int)Math.Round(562.5 / Math.Max(0.5, preset.SizeScale));
        var track = new RecordingSubtitleTrack { StylePresetId = preset.Id, SizePercent = tileSize, SafeMarginPercent = 4, MaxLines = 2 };
        RecordingAuthoredPresentationRenderer.RenderSubtitleStyleSample(pixels, width, height, stride, track, SubtitleSampleText);
        var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        // The buffer stride is width*4, which matches the row layout of a tightly packed Bgra8888
        // bitmap, so one flat copy fills every row.
        Marshal.Copy(pixels, 0, bitmap.GetPixels(), pixels.Length);
        return bitmap;
    }

    /// <summary>
    /// Falls back to an empty track so generate and import have a base for their `with`
    /// expressions. The fallback is not stored in `_state`.
    /// </summary>
    private RecordingSubtitleTrack CurrentStudioSubtitles => _state.Subtitles ?? new RecordingSubtitleTrack();
    private void ApplyStudioSubtitles(RecordingSubtitleTrack? track, string status)
    {
        // A null track or one without cues becomes null, so removing the last cue clears subtitles
        // from state. Any other track is normalized against the source duration.
        var normalized = track is { Cues.Count: > 0 } ? track.Normalize(_source.Duration100Nanoseconds) : null;
        // If the result equals the current track, this returns before anything is recorded or
        // refreshed, so an edit that changes nothing adds no undo step.
        if (Equals(normalized, _state.Subtitles)) return;
        // The mutation is recorded before `_state` is replaced.
        RecordRecordingEditMutation();
        _state = _state.WithSubtitles(normalized);
        // A selection that points at a cue that no longer exists is dropped.
        if (_selectedSubtitleCueId is { } selectedId && (normalized?.IndexOf(selectedId) ?? -1) < 0)
            _selectedSubtitleCueId = null;
        UpdateStudioTimelineFromState();
        RefreshStudioSubtitlesInspector();
        QueueStudioPreview();
        _preview.Invalidate();
        // An empty status string leaves the current status text in place.
        if (status.Length > 0) _status.Text = status;
    }

    private void UpdateStudioSubtitles(Func<RecordingSubtitleTrack, RecordingSubtitleTrack?> update, string status)
    {
        // Returns without calling the updater while controls are being synced, while history is
        // being restored, or when there is no track. The updater may return null to clear the
        // track.
        if (_updatingStudioEditors || _restoringRecordingHistory || _state.Subtitles is not { } subtitles) return;
        ApplyStudioSubtitles(update(subtitles), status);
    }

    private void RefreshStudioSubtitlesInspector()
    {
        // Does nothing until both the cue list and the style grid exist.
        if (_subtitleCueList is null || _subtitleStyleGrid is null) return;
        EnsureStudioSubtitleTimelineWired();
        var subtitles = _state.Subtitles;
        var cues = subtitles?.Cues ?? Array.Empty<RecordingSubtitleCue>();
        if (_selectedSubtitleCueId is { } selectedId && (subtitles?.IndexOf(selectedId) ?? -1) < 0)
            _selectedSubtitleCueId = null;
        // Saves the previous flag value so that a nested refresh restores it instead of clearing
        // it early. While the flag is set, EditTextChanged and UpdateStudioSubtitles ignore
        // changes made to the controls.
        var wasUpdating = _updatingStudioEditors;
        _updatingStudioEditors = true;
        try
        {
            _subtitleCueList.SetCues(cues, FormatStudioSubtitleTime);
            RefreshStudioTranscript(subtitles);
            // Show at least a couple of rows so a fresh project never looks broken.
            const int MinimumCueRows = 2;
            const int MaximumCueRows = 6;
            const int RowPixels = 30;
            // The height is clamped to between 2 and 6 rows and scaled for DPI. For example, 4
            // cues at 144 DPI give 4*30*1.5 + 4 = 184 pixels, and 0 cues at 96 DPI give 64 pixels.
            var rows = Math.Clamp(cues.Count, MinimumCueRows, MaximumCueRows);
            var listHeight = (int)Math.Round(rows * RowPixels * _subtitleCueList.DeviceDpi / 96f) + 4;
            if (_subtitleCueList.Height != listHeight)
            {
                _subtitleCueList.Height = listHeight;
                _captionRowSignature = string.Empty;
            }
            _subtitleCueList.SelectedCueId = _selectedSubtitleCueId;
            _subtitleCueList.Enabled = _recordingEditingEnabled;
            if (_studioTimeline is not null) _studioTimeline.SelectedSubtitleCueId = _selectedSubtitleCueId;
            var availability = Transcribers.Current.CheckAvailability();
            // Generation is enabled only when editing is allowed, the transcriber reports that it
            // is available, and no transcription is already running.
            _subtitleGenerate.Enabled = _recordingEditingEnabled && availability.IsAvailable && _subtitleTranscription is null;
            _subtitleGenerate.Text = cues.Count > 0 ? "Regenerate" : "Generate captions";
            _subtitleEmptyNote.Text = availability.IsAvailable ? "Runs on this computer. Nothing is uploaded." : availability.Message;
            if (subtitles is not null) SyncStudioSubtitleStyleControls(subtitles);
        }
        finally
        {
            _updatingStudioEditors = wasUpdating;
        }
        // These run after the flag has been restored, so any events they raise are handled
        // normally.
        UpdateStudioSubtitleActiveCue();
        ApplyCaptionCardRowVisibility(animate: false);
    }

    /// <summary>
    /// Converts the source time to project time and clamps negative values to zero, since TimeSpan
    /// ticks are also 100 ns. Times of an hour or more show h:mm:ss, and shorter times show tenths.
    /// For example, 3725 s shows as "1:02:05", and 83.45 s shows as "1:23.4", because 450 ms / 100
    /// truncates to 4.
    /// </summary>
    private string FormatStudioSubtitleTime(long sourceTimestamp)
    {
        var projectTimestamp = SourceToProjectTimestamp(sourceTimestamp);
        var value = TimeSpan.FromTicks(Math.Max(0, projectTimestamp));
        return value.TotalHours >= 1
            ? $"{(int)value.TotalHours}:{value.Minutes:00}:{value.Seconds:00}"
            : $"{value.Minutes}:{value.Seconds:00}.{value.Milliseconds / 100}";
    }

    /// <summary>
    /// Wires the timeline events once. If the timeline does not exist yet, it returns without
    /// setting the flag, so a later refresh tries again. The Disposed handler stops the timer,
    /// frees the menu and cancels a running transcription.
    /// </summary>
    private void EnsureStudioSubtitleTimelineWired()
    {
        if (_subtitleTimelineWired || _studioTimeline is null) return;
        _subtitleTimelineWired = true;
        var timeline = _studioTimeline;
        timeline.SubtitleCueSelected += (_, args) => SelectStudioSubtitleCue(args.CueId, seek: false, fromTimeline: true);
        timeline.SubtitleCueEditRequested += (_, args) =>
        {
            if (args.CueId is not { } id) return;
            SelectStudioSubtitleCue(id, seek: false, fromTimeline: true);
            _subtitleCueList?.BeginEdit(id);
        };
        timeline.SubtitleCueRetimed += (_, args) =>
        {
            if (args.CueId is not { } id || _state.Subtitles is not { } subtitles) return;
            var index = subtitles.IndexOf(id);
            if (index < 0) return;
            // A retime replaces only this cue, with its word timings rescaled, and goes through
            // ApplyStudioSubtitles so it can be undone.
            ApplyStudioSubtitles(subtitles.WithCue(index, RetimeStudioSubtitleWords(subtitles.Cues[index], args.Start100Nanoseconds, args.End100NanosecondsExclusive)),
                "Subtitle timing updated. Shift+drag to ripple the rest.");
        };
        timeline.SubtitleCueMenuRequested += (_, args) => ShowStudioSubtitleCueMenu(args);
        // The timer keeps the cue list and transcript following the playhead, reusing the
        // popover-open interval as its period.
        _subtitleActiveCueTimer = new System.Windows.Forms.Timer { Interval = StudioPopoverOpenMs };
        _subtitleActiveCueTimer.Tick += (_, _) => UpdateStudioSubtitleActiveCue();
        _subtitleActiveCueTimer.Start();
        Disposed += (_, _) =>
        {
            _subtitleActiveCueTimer?.Dispose();
            _subtitleCueMenu?.Dispose();
            _subtitleTranscription?.Cancel();
        };
    }

    /// <summary>
    /// Moves a cue onto a new span, rescaling every word timing proportionally
    /// so the words ride along with the cue.
    /// </summary>
    private static RecordingSubtitleCue RetimeStudioSubtitleWords(RecordingSubtitleCue cue, long start, long end)
    {
        var words = cue.Words;
        // A cue without word timings just takes the new span.
        if (words is not { Count: > 0 }) return cue with { Start100Nanoseconds = start, End100NanosecondsExclusive = end };
        var oldStart = cue.Start100Nanoseconds;
        // Each word keeps its relative position in the cue. Math.Max guards a zero-length cue. For
        // example, a 10–14 s cue moved to 20–22 s gets a scale of 0.5, so a word at 12–13 s
        // becomes 21–21.5 s.
        var scale = (end - start) / (double)Math.Max(1, cue.End100NanosecondsExclusive - oldStart);
        return cue with
        {
            Start100Nanoseconds = start,
            End100NanosecondsExclusive = end,
            Words = words
                .Select(word => word with
                {
                    Start100Nanoseconds = start + (long)Math.Round((word.Start100Nanoseconds - oldStart) * scale),
                    End100NanosecondsExclusive = start + (long)Math.Round((word.End100NanosecondsExclusive - oldStart) * scale)
                })
                .ToArray()
        };
    }

    /// <summary>
    /// When the selection comes from the timeline, the timeline's segment selection is left as it
    /// is. From other sources, a cue selection clears the segment selection.
    /// </summary>
    private void SelectStudioSubtitleCue(Guid? cueId, bool seek, bool fromTimeline = false)
    {
        // A caption selection replaces a segment selection.
        if (cueId is not null && !fromTimeline && _studioTimeline?.Selection is not null)
            _studioTimeline.Selection = null;
        // Selecting a cue clears the caption selection. A null cueId only clears the cue
        // selection, and the refresh below still runs.
        if (cueId is not null) _selectedCaptionId = null;
        _selectedSubtitleCueId = cueId;
        if (cueId is { } id && _state.Subtitles?.Cues.FirstOrDefault(cue => cue.Id == id) is { } cue)
        {
            // Selecting a caption reveals its editor card.
            ShowStudioInspectorCard(_captionInspectorCard);
            // Seeks slightly into the cue so that it is the one showing: a quarter of its length,
            // capped at 2,500,000 ticks. A 0.8 s cue seeks 0.2 s in, and a 4 s cue seeks 0.25 s
            // in.
            if (seek) SeekStudioTimeline(SourceToProjectTimestamp(cue.Start100Nanoseconds + Math.Min(cue.Duration100Nanoseconds / 4, 2_500_000)));
        }
        if (_studioTimeline is not null) _studioTimeline.SelectedSubtitleCueId = _selectedSubtitleCueId;
        RefreshStudioSubtitlesInspector();
        _preview.Invalidate();
    }

    /// <summary>
    /// Runs on every timer tick and after each inspector refresh. The transcript gets the playhead,
    /// or null when none is known. The cue list highlights the cue under the playhead only while
    /// the list is visible.
    /// </summary>
    private void UpdateStudioSubtitleActiveCue()
    {
        if (_transcriptView is { Visible: true })
            _transcriptView.SetPlayhead(TryCurrentStudioSourceTimestamp(out var playhead) ? playhead : null);
        if (_subtitleCueList?.Visible != true) return;
        _subtitleCueList.ActiveCueId = TryCurrentStudioSourceTimestamp(out var timestamp)
            ? _state.Subtitles?.FindCueAt(timestamp)?.Id
            : null;
    }

    private RecordingSubtitleCue? FindStudioSubtitleCueAtPlayhead()
    {
        if (!TryCurrentStudioSourceTimestamp(out var timestamp)) return null;
        return _state.Subtitles?.FindCueAt(timestamp);
    }

    /// <summary>
    /// The selected cue, if it still exists, takes priority over whatever cue lies under the
    /// playhead.
    /// </summary>
    private RecordingSubtitleCue? ResolveStudioSubtitleTargetCue()
    {
        if (_selectedSubtitleCueId is { } selectedId
            && _state.Subtitles?.Cues.FirstOrDefault(cue => cue.Id == selectedId) is { } selectedCue) return selectedCue;
        return FindStudioSubtitleCueAtPlayhead();
    }

    /// <summary>
    /// Reuses one menu and disposes and clears its old items before rebuilding it. "Merge with
    /// next" is enabled only when the cue exists and is not the last one.
    /// </summary>
    private void ShowStudioSubtitleCueMenu(RecordingTimelineSubtitleCueEventArgs eventArgs)
    {
        if (!_recordingEditingEnabled || eventArgs.CueId is not { } id) return;
        SelectStudioSubtitleCue(id, seek: false, fromTimeline: true);
        _subtitleCueMenu ??= new ContextMenuStrip { ShowImageMargin = false };
        foreach (var item in _subtitleCueMenu.Items.OfType<ToolStripItem>().ToArray()) item.Dispose();
        _subtitleCueMenu.Items.Clear();
        var index = _state.Subtitles?.IndexOf(id) ?? -1;
        AddStudioSubtitleCueMenuItem("Edit text", () => _subtitleCueList?.BeginEdit(id));
        AddStudioSubtitleCueMenuItem("Split at playhead", SplitSelectedStudioSubtitleCue);
        AddStudioSubtitleCueMenuItem("Merge with next", MergeSelectedStudioSubtitleCue, index >= 0 && index < (_state.Subtitles?.Cues.Count ?? 0) - 1);
        _subtitleCueMenu.Items.Add(new ToolStripSeparator());
        AddStudioSubtitleCueMenuItem("Delete", DeleteSelectedStudioSubtitleCue);
        _subtitleCueMenu.Show(eventArgs.ScreenPoint);
    }

    /// <summary>
    /// Clicking a cue seeks to it, while starting an edit selects it without moving the playhead.
    /// </summary>
    private void WireStudioSubtitleCueList(RecordingSubtitleCueList list)
    {
        list.CueClicked += (_, args) => SelectStudioSubtitleCue(args.CueId, seek: true);
        list.EditStarted += (_, args) => SelectStudioSubtitleCue(args.CueId, seek: false);
        // One undo step per gesture, so the TextBox cannot push dozens of events.
        list.EditTextChanged += (_, args) =>
        {
            if (_updatingStudioEditors) return;
            if (!_subtitleEditGestureOpen)
            {
                BeginRecordingEditHistoryGesture();
                _subtitleEditGestureOpen = true;
            }
            var text = RecordingSubtitleCueList.NormalizeCueText(args.Text);
            var cueId = args.CueId;
            UpdateStudioSubtitles(t => t.IndexOf(cueId) is >= 0 and var index ? t.WithCue(index, WithStudioSubtitleText(t.Cues[index], text)) : t,
                $"Editing caption at {FormatStudioSubtitleTime(args.Start100Nanoseconds)}.");
        };
        list.EditEnded += (_, __) => CloseStudioSubtitleEditGesture();
        // Split and merge act on the selected cue, so the cue named in the event is selected
        // first.
        list.SplitRequested += (_, args) =>
        {
            SelectStudioSubtitleCue(args.CueId, seek: false);
            SplitSelectedStudioSubtitleCue();
        };
        list.MergeWithPreviousRequested += (_, args) =>
        {
            SelectStudioSubtitleCue(args.CueId, seek: false);
            MergeSelectedStudioSubtitleCue();
        };
    }

    /// <summary>
    /// Returns the same cue when the text is unchanged. When the text changes, word timings survive
    /// only if the new text tokenizes into the same number of words.
    /// </summary>
    private static RecordingSubtitleCue WithStudioSubtitleText(RecordingSubtitleCue cue, string text)
    {
        if (string.Equals(cue.Text, text, StringComparison.Ordinal)) return cue;
        var oldWords = cue.Words;
        // Keep per-word reveal timing when the same number of words is typed;
        // otherwise the cue falls back to timing the text uniformly.
        return cue with
        {
            Text = text,
            Words = oldWords is not null && oldWords.Count > 0 && oldWords.Count == RecordingSubtitleWordTiming.Tokenize(text).Count
                ? oldWords
                : null,
        };
    }

    /// <summary>
    /// Calling this with no gesture open does nothing, so it can safely run on every EditEnded.
    /// </summary>
    private void CloseStudioSubtitleEditGesture()
    {
        if (!_subtitleEditGestureOpen) return;
        _subtitleEditGestureOpen = false;
        CommitRecordingEditHistoryGesture();
    }

    /// <summary>
    /// Works as a toggle. A call made while a transcription is running cancels it instead of
    /// starting another. An unavailable transcriber only updates the status and the button state.
    /// </summary>
    private async Task GenerateStudioSubtitlesAsync()
    {
        var transcriber = Transcribers.Current;
        var availability = transcriber.CheckAvailability();
        if (!availability.IsAvailable)
        {
            _status.Text = availability.Message;
            RefreshStudioSubtitlesInspector();
            return;
        }
        if (_subtitleTranscription is not null)
        {
            _subtitleTranscription.Cancel();
            return;
        }
        // Only the trimmed range of the source is sent, and the language defaults to "auto" when
        // the track has none.
        var trim = _state.Trim.Normalize(_source.Duration100Nanoseconds);
        var cancellation = new CancellationTokenSource();
        _subtitleTranscription = cancellation;
        var progress = new Progress<TranscriptionProgress>(value =>
        {
            // Progress reports are shown in the status bar and skipped once the form is disposed.
            if (!IsDisposed) _status.Text = $"Transcribing {FormatTime(value.Processed100Nanoseconds)} / {FormatTime(value.Total100Nanoseconds)} · {value.Stage}";
        });
        RefreshStudioSubtitlesInspector();
        try
        {
            var request = new TranscriptionRequest(_source.FilePath, trim.Start100Nanoseconds, trim.End100NanosecondsExclusive,
                _state.Subtitles?.Language ?? "auto", "fast");
            // ConfigureAwait(true) returns to the UI thread, so the form's controls and state are
            // updated there.
            var cues = await transcriber.TranscribeAsync(request, progress, cancellation.Token).ConfigureAwait(true);
            if (IsDisposed) return;
            // Replaces all cues but keeps the rest of the current track's settings through `with`,
            // and the change goes through the undo-recording path.
            ApplyStudioSubtitles(CurrentStudioSubtitles with { Cues = cues }, $"Generated {cues.Count} subtitle cues on this computer.");
        }
        catch (OperationCanceledException)
        {
            _status.Text = "Transcription cancelled. Your subtitles are unchanged.";
        }
        catch (Exception exception) when (exception is NotSupportedException or InvalidOperationException or IOException)
        {
            _status.Text = "Automatic captions failed: " + exception.Message;
        }
        finally
        {
            // The field is cleared before the refresh so that the generate button can be enabled
            // again. The token source is disposed last.
            _subtitleTranscription = null;
            if (!IsDisposed) RefreshStudioSubtitlesInspector();
            cancellation.Dispose();
        }
    }

    private async Task ImportStudioSubtitlesAsync()
    {
        if (!_recordingEditingEnabled)
        {
            return;
        }
        using var dialog = new OpenFileDialog
        {
            Title = "Import subtitles",
            Filter = "Subtitles (*.srt;*.vtt)|*.srt;*.vtt|All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var path = dialog.FileName;
        try
        {
            // Parsing runs off the UI thread, and the code resumes on it afterwards. A file with
            // no readable cues leaves the track untouched.
            var parsed = await Task.Run(() => SubtitleFormats.ParseFile(path)).ConfigureAwait(true);
            if (IsDisposed) return;
            if (parsed.Cues.Count == 0)
            {
                _status.Text = Path.GetFileName(path) + " has no readable subtitle cues.";
                return;
            }
            var cues = SubtitleFormats.ToSourceCues(parsed.Cues, 0);
            // The number of cues being replaced is taken before the swap, for the status message.
            var replaced = _state.Subtitles?.Cues.Count ?? 0;
            ApplyStudioSubtitles(CurrentStudioSubtitles with { Cues = cues },
                $"Imported {parsed.Cues.Count} cues from {Path.GetFileName(path)} ({parsed.Format})"
                + (parsed.SkippedBlocks > 0 ? $" • {parsed.SkippedBlocks} unreadable blocks skipped" : string.Empty)
                + (replaced > 0 ? $" • replaced {replaced} cues (Undo restores them)." : "."));
            ShowStudioInspectorCard(_captionInspectorCard); // the useful place: fix timing/wording here
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            _status.Text = "Could not import subtitles: " + exception.Message;
        }
    }

    private async Task ExportStudioSubtitlesAsync(bool vtt)
    {
        // Export needs at least one cue. ToOutputCues works from the whole state, so an empty
        // result means no cue falls inside the trim.
        if (_state.Subtitles is not { Cues.Count: > 0 }) return;
        var cues = SubtitleFormats.ToOutputCues(_state);
        if (cues.Count == 0)
        {
            _status.Text = "No subtitle cue falls inside the trimmed video.";
            return;
        }
        using var dialog = new SaveFileDialog
        {
            Title = vtt ? "Save WebVTT subtitles" : "Save SubRip subtitles",
            Filter = vtt ? "WebVTT (*.vtt)|*.vtt" : "SubRip (*.srt)|*.srt",
            FileName = Path.GetFileNameWithoutExtension(_source.FilePath) + (vtt ? ".vtt" : ".srt"),
            InitialDirectory = Path.GetDirectoryName(_source.FilePath) ?? string.Empty,
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var path = dialog.FileName;
        var content = vtt ? SubtitleFormats.WriteVtt(cues) : SubtitleFormats.WriteSrt(cues);
        try
        {
            // Writes UTF-8 with a byte-order mark.
            await File.WriteAllTextAsync(path, content, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true)).ConfigureAwait(true);
            _status.Text = $"Saved {cues.Count} cues to {Path.GetFileName(path)} (times match the exported video).";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _status.Text = "Could not save subtitles: " + exception.Message;
        }
    }

    /// <summary>
    /// Unlike AddStudioSubtitleCueAtPlayhead, this checks that editing is enabled and reveals the
    /// caption card before starting the edit.
    /// </summary>
    private void TypeStudioSubtitles()
    {
        if (!_recordingEditingEnabled)
        {
            return;
        }
        if (CreateStudioSubtitleCueAtPlayhead("New subtitle") is { } id)
        {
            ShowStudioInspectorCard(_captionInspectorCard);
            // Focus on the next layout pass, once the cue list has its new row.
            BeginInvoke(() => _subtitleCueList?.BeginEdit(id, startAtEnd: true));
        }
    }

    private void AddStudioSubtitleCueAtPlayhead()
    {
        if (CreateStudioSubtitleCueAtPlayhead("New subtitle") is { } id)
        {
            BeginInvoke(() => _subtitleCueList?.BeginEdit(id, startAtEnd: true));
        }
    }

    /// <summary>
    /// Places a cue at the playhead, or at the trim start when no playhead time is known. If the
    /// playhead is inside a cue, the new cue starts at that cue's end. The end is the smallest of
    /// the duration, the start of the first later cue in list order, and start plus the default
    /// length. A span shorter than TranscriptPauseKeep100Nanoseconds is refused and null is
    /// returned.
    /// </summary>
    private Guid? CreateStudioSubtitleCueAtPlayhead(string text)
    {
        var duration = Math.Max(1, _source.Duration100Nanoseconds);
        var trim = _state.Trim.Normalize(duration);
        var playhead = TryCurrentStudioSourceTimestamp(out var timestamp) ? timestamp : trim.Start100Nanoseconds;
        var subtitles = CurrentStudioSubtitles;
        var occupant = subtitles.FindCueAt(playhead);
        if (occupant is not null) playhead = occupant.End100NanosecondsExclusive;
        var next = subtitles.Cues.FirstOrDefault(cue => cue.Start100Nanoseconds >= playhead);
        var end = Math.Min(Math.Min(duration, next?.Start100Nanoseconds ?? duration), playhead + DefaultRegionDuration100Nanoseconds);
        if (end - playhead < TranscriptPauseKeep100Nanoseconds)
        {
            _status.Text = "No room for a new subtitle here. Move the playhead to a gap between cues.";
            return null;
        }
        var cue = new RecordingSubtitleCue(Guid.NewGuid(), playhead, end, text);
        // The new cue is appended, and normalization inside ApplyStudioSubtitles handles the
        // track's final form. The new cue is then selected so the editor can target it.
        ApplyStudioSubtitles(subtitles.WithCues(subtitles.Cues.Append(cue)), "Subtitle added at " + FormatTime(SourceToProjectTimestamp(playhead)) + ". Type to replace the text.");
        SelectStudioSubtitleCue(cue.Id, seek: false);
        return cue.Id;
    }
}
