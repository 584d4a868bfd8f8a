/*
 * Runs two jobs for the recording editor: exporting the edited project to a new file, and playing
 * the edited timeline with live preview and source audio. Export goes from the dialog selection
 * through a state update into a background export whose progress comes back to the UI thread. The
 * `_activeExportCancellation` field lets `CancelActiveExport` stop that export and allows only one
 * export at a time. Playback prepares an audio session first, then pins a stopwatch to an anchor
 * timestamp, with `_playbackStartGeneration` dropping starts that a later toggle or stop has
 * replaced. Preview frames are requested through `QueuePreview`, which hands the latest timestamp
 * under a lock to one long-running worker.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GaldaVio.Core;
using GaldaVio.Imaging;
using SD = System.Drawing;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm : ModernChromeForm
{
    /// <summary>
    /// Walks from the active control up through every parent, so focus on any control nested inside
    /// a text box, text field or number box also counts as typing.
    /// </summary>
    private bool IsStudioTypingFocused()
    {
        for (Control? control = ActiveControl; control is not null; control = control.Parent)
        {
            if (control is TextBoxBase or ModernTextField or ModernNumberBox)
            {
                return true;
            }
        }

        return false;
    }

    internal RecordingEditState State => _state;

    /// <summary>
    /// Builds a line of dimensions, optional source frame rate, duration, file size and optional
    /// key-press count, joined by bullets. A frame rate of zero or less leaves out its part, and so
    /// does a key-press count of zero, so the shortest result is size, time and bytes.
    /// </summary>
    private static string BuildMetadataText(RecordingEditSourceInfo source, RecordingEditTimelineAnalysis timelineAnalysis)
    {
        string metadata = $"{source.Width} × {source.Height}";
        if (source.SourceFrameRate > 0)
        {
            metadata += " • " + RecordingFrameRatePresentation.Format(source.SourceFrameRate) + " source";
        }
        metadata += $" • {FormatTime(source.Duration100Nanoseconds)} • {FormatBytes(source.FileSizeBytes)}";
        if (timelineAnalysis.CommandKeyEventCount > 0)
        {
            metadata += " • " + CountText(timelineAnalysis.CommandKeyEventCount, "key press", "key presses");
        }

        return metadata;
    }

    /// <summary>
    /// The order of checks sets the size: a GPU scene size always wins, then non-realtime preview
    /// gets 1280×720, then realtime preview is sized by source pixel count. Each dimension counts
    /// as at least 1, and the product is taken in checked long arithmetic. A 1920×1080 source gives
    /// 2,073,600 pixels, which is below 8,294,400, so it decodes at 720×405. Sources at or above
    /// that count get 640×360.
    /// </summary>
    private static Size ResolvePreviewDecodeMaximumSize(
        RecordingEditSourceInfo source,
        bool realtimePreview,
        Size? gpuSceneSize = null)
    {
        if (gpuSceneSize.HasValue)
        {
            return gpuSceneSize.Value;
        }

        if (!realtimePreview)
        {
            return new Size(1280, 720);
        }

        long sourcePixels = checked((long)Math.Max(1, source.Width) * Math.Max(1, source.Height));
        return sourcePixels < 8_294_400L
            ? new Size(720, 405)
            : new Size(640, 360);
    }

    /// <summary>
    /// Only a count of exactly 1 uses the singular form: 1 gives "1 key press", while 0 and 3 give
    /// "0 key presses" and "3 key presses".
    /// </summary>
    private static string CountText(int count, string one, string many)
        => count == 1 ? "1 " + one : $"{count} {many}";

    /// <summary>
    /// A warning from timeline analysis replaces the default status only when it has non-whitespace
    /// text.
    /// </summary>
    private static string BuildInitialStatus(RecordingEditTimelineAnalysis timelineAnalysis)
    {
        return string.IsNullOrWhiteSpace(timelineAnalysis.Warning)
            ? "Original recording preserved • motion blur off."
            : timelineAnalysis.Warning;
    }

    /// <summary>
    /// All choice boxes made here share a fixed height of 36 and are anchored to the left and
    /// bottom edges, so they move with the bottom of the form when it is resized.
    /// </summary>
    private static ModernChoice CreateChoice(EditorThemePalette theme, int left, int top, int width, string accessibleName)
        => new()
        {
            Left = left,
            Top = top,
            Width = width,
            Height = 36,
            Anchor = AnchorStyles.Left | AnchorStyles.Bottom,
            BackColor = theme.Input,
            ForeColor = theme.Text,
            SelectionColor = theme.AccentSubtle,
            BorderColor = theme.InputOutline,
            FocusBorderColor = theme.FocusRing,
            PopupBackColor = theme.PanelBottom,
            PopupForeColor = theme.Text,
            Font = AppTypography.CreateChoice(9.75f, GraphicsUnit.Point),
            AccessibleName = accessibleName
        };

    /// <summary>
    /// Toggles use the same fixed height of 36 as the choice and number boxes, so the controls line
    /// up on one row.
    /// </summary>
    private static ModernToggle CreateToggle(EditorThemePalette theme, string text, int left, int top, int width)
        => new()
        {
            Left = left,
            Top = top,
            Width = width,
            Height = 36,
            Text = text,
            BackColor = theme.PanelBottom,
            ForeColor = theme.Text,
            Font = CreateRecordingBodyFont(),
            TrackOffColor = theme.Button,
            TrackOnColor = theme.AccentFill,
            FocusBorderColor = theme.FocusRing,
            ThumbColor = theme.AccentText
        };

    private static ModernNumberBox CreateNumberBox(EditorThemePalette theme, int left, int top, int width)
        => new()
        {
            Left = left,
            Top = top,
            Width = width,
            Height = 36,
            BackColor = theme.Input,
            ForeColor = theme.Text,
            BorderColor = theme.InputOutline,
            FocusBorderColor = theme.FocusRing,
            Font = CreateRecordingBodyFont()
        };

    /// <summary>
    /// Returns an empty string when nothing is selected (index -1) or the index is past the item
    /// list. The selected item is converted with the current culture, and a null conversion also
    /// gives an empty string.
    /// </summary>
    private static string GetChoiceText(ModernChoice choice)
        => choice.SelectedIndex >= 0 && choice.SelectedIndex < choice.Items.Count
            ? Convert.ToString(choice.Items[choice.SelectedIndex], System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty
            : string.Empty;

    /// <summary>
    /// Pending caption recomposition is flushed and playback stopped before the dialog opens, so
    /// the preview image and state it gets match the current edits. A null selection means the
    /// dialog was dismissed and nothing changes. Otherwise the output editors are synchronized to
    /// the chosen settings, and the audio flag and save intent are written into `_state` before the
    /// export runs.
    /// </summary>
    private async Task<bool> ExportEditedCopyAsync()
    {
        if (_activeExportCancellation is not null || _closing || IsDisposed)
        {
            return false;
        }

        FlushPendingStudioCaptionRecomposition();
        StopPlayback(updateButton: true);
        using Bitmap? exportPreview = _previewBitmap?.Clone() as Bitmap ?? _preview.CreateFrameSnapshot();
        VideoExportSelection? selection = GaldaVioExportDialog.ShowVideo(this, _studioBaseTheme, exportPreview, _source, _state);
        if (selection is null)
        {
            return false;
        }

        SynchronizeStudioOutputEditors(selection);
        _state = _state.WithAudioIncluded(selection.IncludeAudio)
            .WithSaveIntent(RecordingEditSaveIntent.ExportEditedCopy);
        return await RunStudioExportAsync(selection).ConfigureAwait(true);
    }

    /// <summary>
    /// Returns false at once if another export already holds `_activeExportCancellation` or the
    /// form is closing. This keeps exports one at a time even when this method is reached without
    /// the dialog.
    /// </summary>
    private async Task<bool> RunStudioExportAsync(VideoExportSelection selection)
    {
        if (_activeExportCancellation is not null || _closing || IsDisposed)
        {
            return false;
        }

        StopPlayback(updateButton: true);
        using CancellationTokenSource exportCancellation = new();
        // The field points at a source disposed when this method returns, which is why the finally
        // block clears it only if it still refers to this same instance.
        _activeExportCancellation = exportCancellation;
        SetStudioExportRunning(running: true);
        BeginStudioExportCard(selection);
        try
        {
            // `Progress<T>` posts its callbacks to the UI context, so reports can arrive after the
            // export await has returned. The flag drops those late reports so they cannot
            // overwrite the done, cancelled or failed card.
            bool finished = false;
            IProgress<RecordingEditExportProgress> progress = new Progress<RecordingEditExportProgress>(value =>
            {
                if (!finished && !_closing && !IsDisposed && !exportCancellation.IsCancellationRequested)
                {
                    ReportStudioExportProgress(value);
                }
            });
            // The background is removed only from the copy sent to export when a transparent
            // output is chosen and the project has no alpha of its own. `_state` keeps its stage
            // background.
            RecordingEditState exportState = selection.TransparentBackground && !RecordingExportContainers.ProjectHasAlpha(_state)
                ? _state.WithoutStageBackground()
                : _state;
            // `ConfigureAwait(true)` resumes on the UI thread, which the card and control updates
            // below need.
            RecordingEditExportResult result = await MediaFoundationRecordingExportSession.ExportWithProgressAsync(
                    exportState,
                    selection.OutputPath,
                    progress,
                    selection.Container,
                    selection.Gif,
                    exportCancellation.Token)
                .ConfigureAwait(true);
            finished = true;
            // A form that closed during the export returns false without touching any controls.
            if (_closing || IsDisposed)
            {
                return false;
            }

            // Success needs both the flag and a non-blank file path. A success result with an
            // empty path falls through to the failure card.
            if (result.Succeeded && !string.IsNullOrWhiteSpace(result.FilePath))
            {
                ShowStudioExportDone(result.FilePath, result.SidecarPath);
                MarkRecordingEditsPersisted();
                return true;
            }

            // Cancellation can come back as a result detail code as well as an exception, and both
            // end in the same cancelled card.
            if (string.Equals(result.DetailCode, "recording-edit-export-cancelled", StringComparison.Ordinal))
            {
                ShowStudioExportCancelled();
                return false;
            }

            ShowStudioExportFailed(result.Message);
            return false;
        }
        catch (OperationCanceledException)
        {
            if (!_closing && !IsDisposed)
            {
                ShowStudioExportCancelled();
            }

            return false;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or InvalidOperationException
                or NotSupportedException or COMException or SharpGen.Runtime.SharpGenException)
        {
            // Only the listed exception types become a failure card. Any other type propagates to
            // the caller after the finally block runs.
            if (!_closing && !IsDisposed)
            {
                ShowStudioExportFailed(exception.Message);
            }

            return false;
        }
        finally
        {
            // The field is cleared only if it still refers to this export's source, so a later
            // export's source is never nulled by an earlier one finishing.
            if (ReferenceEquals(_activeExportCancellation, exportCancellation))
            {
                _activeExportCancellation = null;
            }

            if (!_closing && !IsDisposed)
            {
                SetStudioExportRunning(running: false);
            }
        }
    }

    /// <summary>
    /// When starting, editing as a whole is disabled first; when finishing, it is re-enabled last,
    /// so the per-editor toggles always happen inside that outer state. Smart zoom stays disabled
    /// after an export if the camera track has no keyframes.
    /// </summary>
    private void SetStudioExportRunning(bool running)
    {
        if (running)
        {
            SetStudioEditingEnabled(enabled: false);
        }

        _export.Enabled = !running;
        _save.Text = running ? "Exporting…" : "Export";
        _save.AccessibleName = running ? "Exporting the edited video" : "Export edited video to a new MP4 file";
        _save.Enabled = !running;
        SetStudioTrimEditorsEnabled(!running);
        SetStudioMotionEditorsEnabled(!running);
        _smartZoom.Enabled = !running && _state.CameraTrack.Keyframes.Count > 0;
        SetStudioAudioEditorsEnabled(!running);
        SetStudioOutputEditorsEnabled(!running);
        _playPause.Enabled = !running;
        if (!running)
        {
            SetStudioEditingEnabled(enabled: true);
        }
    }

    /// <summary>
    /// Reads the field once into a local so the check and the cancel act on the same source.
    /// Calling again after cancellation was requested does nothing, so the cancelling card shows
    /// only once.
    /// </summary>
    private void CancelActiveExport()
    {
        CancellationTokenSource? cancellation = _activeExportCancellation;
        if (cancellation is null || cancellation.IsCancellationRequested)
        {
            return;
        }

        if (!_closing && !IsDisposed)
        {
            ShowStudioExportCancelling();
        }
        cancellation.Cancel();
    }

    /// <summary>
    /// A call while playing or preparing pauses. Incrementing the generation makes any pending
    /// start, still awaiting audio, see a mismatch and return. A start claims a new generation,
    /// waits for the audio session, and then checks that no stop or second toggle happened
    /// meanwhile. It then picks the start position, chooses between the media clock and the
    /// stopwatch, and starts the frame clock.
    /// </summary>
    private async void TogglePlayback()
    {
        if (_closing || IsDisposed)
        {
            return;
        }
        CancellationToken cancellation = _editorLifetime.Token;

        if (_playbackActive || _preparingPlayback)
        {
            _playbackStartGeneration++;
            _preparingPlayback = false;
            SetStudioBusy("playback", false);
            PausePlayback();
            return;
        }
        EndStudioZoomFocusEdit();

        int generation = ++_playbackStartGeneration;
        _preparingPlayback = true;
        SetStudioBusy("playback", true);
        _status.Text = "Preparing playback…";
        try
        {
            // An unfinished preparation task is reused, so rapid toggles await one session open
            // instead of starting several in parallel.
            if (_audioPreparationTask is null || _audioPreparationTask.IsCompleted)
            {
                _audioPreparationTask = EnsureMediaPlaybackAsync();
            }
            RecordingEditorPlaybackSession? playback = await _audioPreparationTask;
            if (playback is not null)
            {
                // Waits at most 750 ms for the session to open. Closing the editor cancels the
                // wait through the lifetime token.
                await playback.WaitUntilOpenedAsync(TimeSpan.FromMilliseconds(750), cancellation);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns without starting playback. The finally block still clears the
            // busy flag.
            return;
        }
        catch (Exception exception)
        {
            // Other failures are only logged, and playback still starts. It runs on the stopwatch
            // if no usable media session exists.
            UiWorkJournal.Report("recording-audio-preview", exception);
        }
        finally
        {
            SetStudioBusy("playback", false);
            // Only the start that still owns the current generation clears the preparing flag. A
            // newer toggle has already set its own state.
            if (generation == _playbackStartGeneration)
            {
                _preparingPlayback = false;
            }
        }

        if (_closing || IsDisposed || generation != _playbackStartGeneration)
        {
            return;
        }

        RecordingTrimRange trim = _state.Trim.Normalize(_source.Duration100Nanoseconds);
        long preRoll = StudioPlaybackState.ProjectTimeline.PreRollDuration;
        long firstContentTimestamp = preRoll;
        long projectEnd = Math.Max(preRoll, ProjectDuration100Nanoseconds());
        long projectTimestamp = _currentProjectTimestamp100Nanoseconds;
        bool inIntroOrOutro = InAuthoredScene(projectTimestamp, preRoll, projectEnd);
        // The current playhead counts as playable content only when it maps to a source time
        // inside the half-open trim range [Start, End). Otherwise, outside the intro and outro,
        // playback restarts from the project start.
        bool insideTrimmedSource = TryProjectToSourceTimestamp(projectTimestamp, out long currentSourceTimestamp)
            && currentSourceTimestamp >= trim.Start100Nanoseconds
            && currentSourceTimestamp < trim.End100NanosecondsExclusive;
        if (!inIntroOrOutro && !insideTrimmedSource)
        {
            projectTimestamp = preRoll > 0
                ? 0
                : firstContentTimestamp;
            SetStudioPosition(projectTimestamp);
        }
        // Playback position is computed as this anchor plus stopwatch elapsed time, so the anchor
        // must be set before the stopwatch restarts.
        _playbackAnchorTimestamp = projectTimestamp;
        _playbackActive = true;
        SetStudioMotionPlayback(true);
        UpdatePlaybackButton();

        _usingMediaPlaybackClock = false;
        // Source audio, and with it the media clock, starts only when the anchor maps inside the
        // trim range. During the intro the stopwatch drives playback, and
        // `PresentPlaybackPosition` starts audio when the intro ends.
        if (TryProjectToSourceTimestamp(_playbackAnchorTimestamp, out long initialSourceTimestamp)
            && initialSourceTimestamp >= trim.Start100Nanoseconds
            && initialSourceTimestamp < trim.End100NanosecondsExclusive)
        {
            _usingMediaPlaybackClock = TryPlaySourceAudio(initialSourceTimestamp);
        }
        else
        {
            _mediaPlayback?.Pause();
        }
        _playbackClock.Restart();
        // `cancelInFlight` forces the preview worker to drop any running decode and seek to the
        // new anchor.
        QueuePreview(_playbackAnchorTimestamp, cancelInFlight: true);
        StartPlaybackFrameClock();
        _status.Text = _usingMediaPlaybackClock
            ? "Playing the edited timeline with synchronized source audio and live editor presentation."
            : preRoll > 0 && _playbackAnchorTimestamp < preRoll
                ? "Playing the intro and transition. Source audio starts with the retained video."
                : "Playing the edited timeline with live editor presentation. Source audio playback is unavailable on this system.";
    }

    /// <summary>
    /// Returns the current session untouched when closing. A null path disposes the session,
    /// because no audio source exists for the current settings. The same path, compared
    /// case-insensitively, reuses the open session. A new path replaces it and copies the current
    /// gap-mute state. The listed exception types are logged and leave no session. Other types
    /// reach `TogglePlayback`'s catch.
    /// </summary>
    private async Task<RecordingEditorPlaybackSession?> EnsureMediaPlaybackAsync()
    {
        if (_closing || IsDisposed)
        {
            return _mediaPlayback;
        }

        try
        {
            string? path = await ResolveAudioPlaybackSourcePathAsync();
            if (_closing || IsDisposed)
            {
                return null;
            }

            if (path is null)
            {
                _mediaPlayback?.Dispose();
                _mediaPlayback = null;
                _mediaPlaybackSourcePath = null;
                return null;
            }

            if (_mediaPlayback is not null
                && string.Equals(_mediaPlaybackSourcePath, path, StringComparison.OrdinalIgnoreCase))
            {
                return _mediaPlayback;
            }

            _mediaPlayback?.Dispose();
            _mediaPlayback = new RecordingEditorPlaybackSession(path);
            _mediaPlaybackSourcePath = path;
            _mediaPlayback.SetTimelineGapMuted(_studioPreviewGapActive);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or InvalidOperationException
                or NotSupportedException or COMException)
        {
            UiWorkJournal.Report("recording-audio-open", exception);
            _mediaPlayback?.Dispose();
            _mediaPlayback = null;
        }

        return _mediaPlayback;
    }

    /// <summary>
    /// Settings that need no rendered file play straight from the source recording, and any earlier
    /// preview file is removed. Otherwise a WAV is built in the temp folder on a background thread.
    /// The WAV is reused while its settings signature is unchanged.
    /// </summary>
    private async Task<string?> ResolveAudioPlaybackSourcePathAsync()
    {
        RecordingAudioEditSettings audio = _state.Audio.Normalize();
        if (!RecordingEditorAudioPreviewFile.NeedsFile(audio))
        {
            DeleteEditedAudioPreviewFile();
            _editedAudioPreviewSignature = null;
            return _source.FilePath;
        }

        string signature = BuildEditedAudioPreviewSignature(audio);
        if (string.Equals(signature, _editedAudioPreviewSignature, StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(_editedAudioPreviewPath))
        {
            return _editedAudioPreviewPath;
        }

        DeleteEditedAudioPreviewFile();

        string previewDirectory = Path.Combine(Path.GetTempPath(), "GaldaVio.Pro", "audio-preview");
        // The process id and a new GUID in the name keep concurrent builds and editor instances
        // from writing to the same file.
        string previewPath = Path.Combine(
            previewDirectory,
            $"edited-audio-{Environment.ProcessId}-{Guid.NewGuid():N}.wav");
        // The state and token are captured before `Task.Run`, so the background build reads one
        // fixed snapshot even if `_state` is replaced meanwhile.
        RecordingEditState stateForPreview = _state;
        CancellationToken cancellation = _editorLifetime.Token;
        if (audio.VoiceCleanup != RecordingVoiceCleanupLevel.Off)
        {
            _status.Text = "Cleaning up voice for the preview…";
        }
        string? generatedPath;
        try
        {
            generatedPath = await Task.Run(() =>
            {
                Directory.CreateDirectory(previewDirectory);
                return RecordingEditorAudioPreviewFile.Build(stateForPreview, previewPath, cancellation);
            }, cancellation);
        }
        catch
        {
            // Any failure, including cancellation, queues removal of the partial file before the
            // exception is rethrown.
            QueueDeleteEditedAudioPreviewFile(previewPath);
            throw;
        }

        // The signature is rebuilt from the current `_state`. If the audio was edited during the
        // build, the new file is stale, so it is discarded and null is returned.
        if (_closing || IsDisposed
            || !string.Equals(signature, BuildEditedAudioPreviewSignature(_state.Audio.Normalize()), StringComparison.Ordinal))
        {
            QueueDeleteEditedAudioPreviewFile(previewPath);
            return null;
        }

        // A blank result clears the signature, so the next call builds again rather than matching
        // a cache entry with no file.
        if (string.IsNullOrWhiteSpace(generatedPath))
        {
            QueueDeleteEditedAudioPreviewFile(previewPath);
            _editedAudioPreviewSignature = null;
            return null;
        }

        _editedAudioPreviewPath = generatedPath;
        _editedAudioPreviewSignature = signature;
        return generatedPath;
    }

    /// <summary>
    /// Produces a '|'-joined key of the audio settings, per-part ranges and gains, the normalized
    /// trim, the include-audio flag and the clip ranges. For example, two parts give
    /// "s1:e1:g1;s2:e2:g2" inside the key. Clips are sorted by start, then end, so reordering the
    /// same clips in the list does not force a rebuild.
    /// </summary>
    private string BuildEditedAudioPreviewSignature(RecordingAudioEditSettings audio)
    {
        RecordingTrimRange trim = _state.Trim.Normalize(_source.Duration100Nanoseconds);
        return string.Join('|',
            audio.EdgeFadeMilliseconds,
            audio.VoiceCleanup,
            audio.VoiceGain,
            audio.SystemGain,
            string.Join(';', (audio.Parts ?? Array.Empty<RecordingAudioPart>())
                .Select(part => $"{part.Start100Nanoseconds}:{part.End100Nanoseconds}:{part.GainPercent}")),
            trim.Start100Nanoseconds,
            trim.End100NanosecondsExclusive,
            _state.IncludeAudio,
            string.Join(';', _state.VideoClips
                .OrderBy(clip => clip.Start100Nanoseconds)
                .ThenBy(clip => clip.End100NanosecondsExclusive)
                .Select(clip => $"{clip.Start100Nanoseconds}:{clip.End100NanosecondsExclusive}")));
    }

    /// <summary>
    /// Clears only the path; callers decide whether the signature is also reset.
    /// </summary>
    private void DeleteEditedAudioPreviewFile()
    {
        if (!string.IsNullOrWhiteSpace(_editedAudioPreviewPath))
        {
            QueueDeleteEditedAudioPreviewFile(_editedAudioPreviewPath);
            _editedAudioPreviewPath = null;
        }
    }

    /// <summary>
    /// Deletion runs on the thread pool so file I/O never blocks the UI thread.
    /// </summary>
    private static void QueueDeleteEditedAudioPreviewFile(string path)
    {
        ThreadPool.QueueUserWorkItem(_ => TryDeleteEditedAudioPreviewFile(path));
    }

    /// <summary>
    /// I/O and access errors are swallowed, so a file still locked by a player just stays in the
    /// temp folder.
    /// </summary>
    private static void TryDeleteEditedAudioPreviewFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Audio is muted when the source time lies in no video clip. The return value from `TryPlay`
    /// decides whether the media position or the stopwatch drives playback.
    /// </summary>
    private bool TryPlaySourceAudio(long sourceTimestamp100Nanoseconds)
    {
        RecordingEditorPlaybackSession? playback = _mediaPlayback;
        if (playback is null)
        {
            return false;
        }

        bool inAuthoredGap = !_state.VideoClips.Any(clip => clip.Contains(sourceTimestamp100Nanoseconds));
        playback.SetTimelineGapMuted(inAuthoredGap);
        return playback.TryPlay(sourceTimestamp100Nanoseconds, _state.Audio);
    }

    /// <summary>
    /// The position is presented once before stopping, so the playhead and preview freeze at the
    /// moment of the pause rather than at the last frame tick.
    /// </summary>
    private void PausePlayback()
    {
        if (!_playbackActive)
        {
            return;
        }

        PresentPlaybackPosition(queuePreview: true);
        StopPlayback(updateButton: true);
    }

    private void StartPlaybackFrameClock()
    {
        // The frame clock is created once, bound to the current synchronization context or a new
        // WinForms one, so `AdvancePlayback` runs on the UI thread. An active count of 1 starts
        // ticks, and `StopPlayback` sets it back to 0.
        _playbackFrameClock ??= new MotionFrameClock(SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext(), _ => AdvancePlayback());
        _playbackFrameClock.SetActiveCount(1);
    }

    /// <summary>
    /// Computes the playhead from the stopwatch, then corrects it: it crosses from intro into
    /// content, hands over to the stopwatch at the outro, and jumps past cuts or segment exits
    /// reported by the audio. It prefers the media position when that stays close to the stopwatch.
    /// The result is clamped to [minimum, stop], displayed, and optionally previewed. Returns false
    /// once the stop point is reached.
    /// </summary>
    private bool PresentPlaybackPosition(bool queuePreview)
    {
        RecordingTrimRange trim = _state.Trim.Normalize(_source.Duration100Nanoseconds);
        RecordingProjectTimeline timeline = StudioPlaybackState.ProjectTimeline;
        long preRoll = timeline.PreRollDuration;
        long firstContentTimestamp = preRoll;
        long projectEnd = Math.Max(preRoll, ProjectDuration100Nanoseconds());
        // `Stopwatch.Elapsed.Ticks` is in 100-ns units, matching the timestamps. With an anchor of
        // 0 and 2 s elapsed, this gives 20,000,000.
        long projectTimestamp = _playbackAnchorTimestamp + _playbackClock.Elapsed.Ticks;

        // The first tick past the end of the intro re-anchors at content start and starts audio at
        // the trim start. From then on the media clock can take over.
        if (!_usingMediaPlaybackClock && preRoll > 0 && _playbackAnchorTimestamp < preRoll && projectTimestamp >= preRoll)
        {
            _playbackAnchorTimestamp = firstContentTimestamp;
            _playbackClock.Restart();
            projectTimestamp = firstContentTimestamp;
            _usingMediaPlaybackClock = TryPlaySourceAudio(trim.Start100Nanoseconds);
        }

        EnterOutroPlayback(projectTimestamp);

        // When audio plays inside a cut and the timeline has no explicit segments, the anchor
        // jumps to the cut's end. Mapped to project time, that is where content resumes.
        if (_usingMediaPlaybackClock
            && _mediaPlayback is not null
            && _mediaPlayback.TryGetPosition(out long sourceTimestamp)
            && StudioPlaybackState.ProjectTimeline.Segments is null
            && StudioPlaybackState.ProjectTimeline.CutAt(sourceTimestamp) is { } cut)
        {
            SynchronizePlaybackAnchor(SourceToProjectTimestamp(cut.End100NanosecondsExclusive));
            projectTimestamp = _playbackAnchorTimestamp;
        }
        else if (SourceAudioLeftPlayingSegment(projectTimestamp))
        {
            SynchronizePlaybackAnchor(projectTimestamp);
            projectTimestamp = _playbackAnchorTimestamp;
        }

        long actualProjectTimestamp;
        if (_usingMediaPlaybackClock
            && _mediaPlayback is not null
            && _mediaPlayback.TryGetPosition(out long mediaTimestamp))
        {
            long mediaProjectTimestamp = SourceToProjectTimestamp(mediaTimestamp);
            long drift = Math.Abs(mediaProjectTimestamp - projectTimestamp);
            // For example, a stopwatch time of 20,000,000 and a media time mapping to 20,400,000
            // give a drift of 400,000. The media time is used only if it lies within the trim
            // bounds and the drift is at most `MediaPlaybackClockMaximumDrift100Nanoseconds`.
            actualProjectTimestamp = mediaTimestamp >= trim.Start100Nanoseconds
                && mediaTimestamp <= trim.End100NanosecondsExclusive
                && drift <= MediaPlaybackClockMaximumDrift100Nanoseconds
                    ? mediaProjectTimestamp
                    : projectTimestamp;
        }
        else
        {
            actualProjectTimestamp = projectTimestamp;
        }

        long minimumProjectTimestamp = preRoll > 0 ? 0 : firstContentTimestamp;
        // The stop point defaults to the project end when no explicit stop is set, and is kept
        // within [minimum, projectEnd].
        long stopProjectTimestamp = Math.Clamp(_playbackStopProjectTimestamp100Nanoseconds ?? projectEnd,
            minimumProjectTimestamp,
            projectEnd);
        actualProjectTimestamp = Math.Clamp(actualProjectTimestamp, minimumProjectTimestamp, stopProjectTimestamp);

        SetStudioPosition(actualProjectTimestamp);
        if (queuePreview)
        {
            // Previews at most one tick before the stop point, so the worker never asks for a
            // frame at the exclusive end.
            QueuePreview(
                Math.Min(actualProjectTimestamp, Math.Max(minimumProjectTimestamp, stopProjectTimestamp - 1)),
                cancelInFlight: false);
        }

        return actualProjectTimestamp < stopProjectTimestamp;
    }

    /// <summary>
    /// True inside a non-empty intro (before `preRoll`) or inside the half-open outro range
    /// [`outroStart`, `projectEnd`).
    /// </summary>
    private bool InAuthoredScene(long projectTimestamp, long preRoll, long projectEnd)
        => (preRoll > 0 && projectTimestamp < preRoll)
            || (_state.OutroStart100Nanoseconds is { } outroStart
                && projectTimestamp >= outroStart
                && projectTimestamp < projectEnd);

    /// <summary>
    /// When the outro is reached while audio drives the clock, audio pauses and the stopwatch
    /// continues from the same anchor, so the outro plays on without source audio.
    /// </summary>
    private void EnterOutroPlayback(long projectTimestamp)
    {
        if (!_usingMediaPlaybackClock
            || _state.OutroStart100Nanoseconds is not { } outroStart
            || projectTimestamp < outroStart)
        {
            return;
        }

        _usingMediaPlaybackClock = false;
        _mediaPlayback?.Pause();
    }
    /// <summary>
    /// Finds the segment containing the stopwatch-derived source time and reports whether the audio
    /// position has left that same segment. It returns false if any precondition fails or no
    /// segment contains that time.
    /// </summary>
    private bool SourceAudioLeftPlayingSegment(long projectTimestamp)
    {
        if (!_usingMediaPlaybackClock
            || _mediaPlayback is not { } playback
            || StudioPlaybackState.ProjectTimeline.Segments is not { } segments
            || !playback.TryGetPosition(out long sourceTimestamp)
            || !TryProjectToSourceTimestamp(projectTimestamp, out long projectSourceTimestamp))
        {
            return false;
        }

        foreach (RecordingProjectSegment segment in segments)
        {
            if (projectSourceTimestamp >= segment.Start100Nanoseconds
                && projectSourceTimestamp < segment.End100NanosecondsExclusive)
            {
                return sourceTimestamp < segment.Start100Nanoseconds
                    || sourceTimestamp >= segment.End100NanosecondsExclusive;
            }
        }

        return false;
    }

    /// <summary>
    /// Re-anchors playback at a project time. At or past the project end, playback stops instead. A
    /// content time that does not map to the source, or maps before the trim start, snaps to the
    /// first content timestamp. Audio then restarts at the mapped source time or pauses, and the
    /// stopwatch restarts from the new anchor.
    /// </summary>
    private void SynchronizePlaybackAnchor(long timestamp100Nanoseconds)
    {
        RecordingTrimRange trim = _state.Trim.Normalize(_source.Duration100Nanoseconds);
        long preRoll = StudioPlaybackState.ProjectTimeline.PreRollDuration;
        long firstContentTimestamp = preRoll;
        long projectEnd = Math.Max(preRoll, ProjectDuration100Nanoseconds());
        if (timestamp100Nanoseconds >= projectEnd)
        {
            StopPlayback(updateButton: true);
            return;
        }

        long editTimestamp = timestamp100Nanoseconds;
        if (editTimestamp >= preRoll
            && editTimestamp < (_state.OutroStart100Nanoseconds ?? long.MaxValue)
            && (!TryProjectToSourceTimestamp(editTimestamp, out long sourceTimestamp)
                || sourceTimestamp < trim.Start100Nanoseconds))
        {
            editTimestamp = firstContentTimestamp;
        }

        // The anchor is kept at least one tick before the end. With no intro and a project end of
        // 50,000,000, it lands in [0, 49,999,999]. The `Math.Max` keeps the upper bound from
        // falling below the lower.
        _playbackAnchorTimestamp = Math.Clamp(editTimestamp, preRoll > 0 ? 0 : firstContentTimestamp, Math.Max(firstContentTimestamp, projectEnd - 1));
        if (TryProjectToSourceTimestamp(_playbackAnchorTimestamp, out long playbackSourceTimestamp)
            && playbackSourceTimestamp >= trim.Start100Nanoseconds
            && playbackSourceTimestamp < trim.End100NanosecondsExclusive)
        {
            _usingMediaPlaybackClock = TryPlaySourceAudio(playbackSourceTimestamp);
        }
        else
        {
            _usingMediaPlaybackClock = false;
            _mediaPlayback?.Pause();
        }
        _playbackClock.Restart();
    }

    /// <summary>
    /// A negative project duration is treated as 0, so the position is always within [0, duration]
    /// before it is stored and displayed.
    /// </summary>
    private void SetStudioPosition(long timestamp100Nanoseconds)
    {
        long duration = Math.Max(0, ProjectDuration100Nanoseconds());
        long clamped = Math.Clamp(timestamp100Nanoseconds, 0, duration);
        _currentProjectTimestamp100Nanoseconds = clamped;
        _position.Text = FormatTime(clamped);
        UpdateStudioTimelinePosition(clamped);
    }

    /// <summary>
    /// Incrementing the generation abandons any start still awaiting audio preparation. The stop
    /// timestamp is reset, so the next playback runs to the project end unless it is set again. The
    /// button is not touched on a closing form.
    /// </summary>
    private void StopPlayback(bool updateButton)
    {
        _playbackStartGeneration++;
        _preparingPlayback = false;
        SetStudioBusy("playback", false);
        bool wasPlaying = _playbackActive || _usingMediaPlaybackClock;
        _playbackFrameClock?.SetActiveCount(0);
        _playbackClock.Stop();
        if (wasPlaying)
        {
            _mediaPlayback?.Pause();
        }
        _playbackActive = false;
        SetStudioMotionPlayback(false);
        _usingMediaPlaybackClock = false;
        _playbackStopProjectTimestamp100Nanoseconds = null;
        if (updateButton && !_closing && !IsDisposed)
        {
            UpdatePlaybackButton();
        }
    }
    private void UpdatePlaybackButton()
    {
        _playPause.SetPlaybackState(_playbackActive);
        RefreshStudioZoomToolHintForPlayhead();
    }

    /// <summary>
    /// Later requests overwrite the pending timestamp, so the worker only sees the newest one. The
    /// seek flag is OR-ed, so a seek request is kept even if a non-seek request follows before the
    /// worker reads it. Showing every frame applies only to live requests that do not cancel. A
    /// cancelling request records its generation as the minimum to apply and cancels the running
    /// decode.
    /// </summary>
    private void QueuePreview(long timestamp100Nanoseconds, bool cancelInFlight, bool live = false)
    {
        if (_closing || IsDisposed)
        {
            return;
        }

        bool startWorker = false;
        lock (_previewSync)
        {
            // Clamped to one tick before the project end. A zero-length project gives 0.
            _pendingPreviewTimestamp = Math.Clamp(timestamp100Nanoseconds, 0, Math.Max(0, ProjectDuration100Nanoseconds() - 1));
            _previewGeneration++;
            _pendingPreviewRequiresSeek |= cancelInFlight;
            _previewShowsEveryFrame = live && !cancelInFlight;
            if (cancelInFlight)
            {
                _previewMinimumApplyGeneration = _previewGeneration;
                _previewDecodeCancellation?.Cancel();
            }

            // The worker is started once, on first request. The flag is set inside the lock so two
            // callers cannot both start it, and the task is created outside the lock.
            // `LongRunning` gives it a dedicated thread.
            if (!_previewWorkerStarted)
            {
                _previewWorkerStarted = true;
                startWorker = true;
            }
        }

        if (startWorker)
        {
            _previewWorkerTask = Task.Factory.StartNew(
                PreviewWorker,
                CancellationToken.None,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default);
            UiWorkJournal.ObserveAsync(_previewWorkerTask, "recording-preview-worker");
        }

        // The signal is set on every call, so a waiting worker wakes for each new request.
        _previewWorkSignal.Set();
    }

    /// <summary>
    /// The decoder is reopened when none exists or its maximum size differs. For example, a decoder
    /// opened at 720×405 with 640×360 requested returns true.
    /// </summary>
    private static bool PreviewDecoderNeedsReopen(
        MediaFoundationRecordingReader.PreviewDecoder? decoder,
        int decoderMaximumWidth,
        int decoderMaximumHeight,
        int requestedMaximumWidth,
        int requestedMaximumHeight)
        => decoder is null
           || decoderMaximumWidth != requestedMaximumWidth
           || decoderMaximumHeight != requestedMaximumHeight;

    /// <summary>
    /// A seek happens when the request forces one or the decoder reports that it needs one.
    /// </summary>
    private static bool PreviewReadRequiresSeek(bool forceSeek, bool decoderNeedsSeek)
        => forceSeek || decoderNeedsSeek;
}
