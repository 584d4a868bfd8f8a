/*
 * Serves the recording editor's preview overlay, its audio controls and its autosave start-up.
 * DrawStudioAspectGuide gets its reframe window from a track that is cached on identity keys.
 * Audio edits come from two sources, the inspector knobs and the timeline's audio-track context
 * menu. Both replace _state through WithAudio and then push the result to playback, the timeline
 * and the status line. The menu path writes the new values back into the knobs while
 * _updatingStudioEditors is set, so the knobs' change handlers return without recording a second
 * edit. Voice cleanup and waveform decoding run on pool threads bound to _editorLifetime's token,
 * and the waveform is posted back to the UI thread.
 */
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using GaldaVio.Core;
using SkiaSharp;
using WinFormsControl = System.Windows.Forms.Control;
using WinFormsTimer = System.Windows.Forms.Timer;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm : ModernChromeForm
{
    // Paints the reframe window over the preview and dims everything
    // outside it; with Vertical 9:16 and the safe-area toggle on, the
    // safe area is outlined inside the window. No-op for the source aspect.
    private void DrawStudioAspectGuide(Graphics graphics)
    {
        // Nothing is drawn unless a non-source aspect is chosen, the preview frame has bounds and
        // a current source timestamp is known.
        if (_state.OutputAspect == RecordingOutputAspect.Source ||
            !TryGetStudioPreviewFrameBounds(out var frame) ||
            !TryCurrentStudioSourceTimestamp(out var timestampUs))
            return;
        var track = ResolveStudioAspectGuideTrack();
        if (track == null) return;
        // CenterAt and the window size are fractions of the frame. For example, in a 1000 px wide
        // frame a width of 0.316 gives 316 px. An anchor of 0.9 then gives 900 − 158 = 742, which
        // the clamp pulls back to 1000 − 316 = 684 so the window stays inside the frame.
        var (anchorX, anchorY) = track.CenterAt(timestampUs);
        float width = (float)(track.WindowWidth * frame.Width);
        float height = (float)(track.WindowHeight * frame.Height);
        float x = frame.Left + Math.Clamp((float)(anchorX * frame.Width) - width / 2f, 0, frame.Width - width);
        float y = frame.Top + Math.Clamp((float)(anchorY * frame.Height) - height / 2f, 0, frame.Height - height);
        var window = new RectangleF(x, y, width, height);
        using var dim = new SolidBrush(Color.FromArgb(150, 8, 8, 12));
        // Top and bottom strips span the full frame width, while the side strips cover only the
        // window's height. This keeps the corners from being filled twice, which would stack the
        // translucent dim.
        graphics.FillRectangle(dim, frame.Left, frame.Top, frame.Width, window.Top - frame.Top);
        graphics.FillRectangle(dim, frame.Left, window.Bottom, frame.Width, frame.Bottom - window.Bottom);
        graphics.FillRectangle(dim, frame.Left, window.Top, window.Left - frame.Left, window.Height);
        graphics.FillRectangle(dim, window.Right, window.Top, frame.Right - window.Right, window.Height);
        // The smoothing mode is changed only after the axis-aligned fills and before the outline
        // is stroked.
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var border = new Pen(Color.FromArgb(200, 255, 255, 255), 1.5f);
        graphics.DrawRectangle(border, window.X, window.Y, window.Width, window.Height);
        if (_state.OutputAspect == RecordingOutputAspect.Vertical9x16 && _outputSafeArea?.Checked == true)
        {
            // The safe area is inset by 6% on the left, 9% on top, 16% on the right and 22% at the
            // bottom. For a 316×562 window these come to about 19, 51, 51 and 124 px.
            var safeArea = RectangleF.FromLTRB(
                window.Left + window.Width * 0.06f,
                window.Top + window.Height * 0.09f,
                window.Right - window.Width * 0.16f,
                window.Bottom - window.Height * 0.22f);
            using var safePen = new Pen(Color.FromArgb(190, _theme.Accent), 1f) { DashStyle = DashStyle.Dash };
            graphics.DrawRectangle(safePen, safeArea.X, safeArea.Y, safeArea.Width, safeArea.Height);
        }
    }

    // The guide track is cached until cursor samples, camera track,
    // canvas, aspect or trim change.
    private RecordingAspectReframeTrack? ResolveStudioAspectGuideTrack()
    {
        (object? Cursor, object? Camera, RecordingCanvasEditSettings? Canvas,
            RecordingOutputAspect Aspect, RecordingTrimRange Trim) key =
            (_state.CursorSamples, _state.CameraTrack, _state.Canvas, _state.OutputAspect, _state.Trim);
        // Cursor samples and camera track are compared by reference, so a new instance with
        // identical contents still rebuilds the track. Canvas uses value equality through Equals.
        if (_aspectGuideTrack != null && key.Cursor == _aspectGuideKey.Cursor &&
            key.Camera == _aspectGuideKey.Camera && Equals(key.Canvas, _aspectGuideKey.Canvas) &&
            key.Aspect == _aspectGuideKey.Aspect && key.Trim == _aspectGuideKey.Trim)
            return _aspectGuideTrack;
        // The source size is floored at 2×2 so the camera evaluator never gets a zero or one-pixel
        // dimension.
        _aspectGuideTrack = RecordingAspectReframeTrack.Create(
            _state, ResolveStudioCameraEvaluator(_state,
                Math.Max(2, _source.Width), Math.Max(2, _source.Height)));
        _aspectGuideKey = key;
        return _aspectGuideTrack;
    }

    // The inspector's Audio section card; knob handlers are wired
    // separately, and every change lands in state.Audio through one path.
    private Panel BuildAudioInspectorCard()
    {
        var card = CreateInspectorCard("Audio", StudioExportCardMinWidthDip);
        // The layout is kept in _audioRowLayout so code outside this method can reach the same row
        // layout later.
        var rows = new InspectorRowLayout(card, 40, 14, 16, 14);
        _audioRowLayout = rows;
        // Every control is configured at 0,0; the actual positions come from the rows added below,
        // once Apply runs with the card's width.
        ConfigureInspectorToggle(_audioMute, 0, 0, 110);
        card.Controls.Add(_audioMute);
        ConfigureInspectorToggle(_audioMono, 0, 0, 140);
        card.Controls.Add(_audioMono);
        var gainLabel = AddInspectorCaption(card, "Volume", 0, 0);
        ConfigureInspectorNumberBox(_audioVolume, 0, 0, 112);
        card.Controls.Add(_audioVolume);
        var percentLabel = AddInspectorCaption(card, "%", 0, 0, 42);
        var voiceCleanupLabel = AddInspectorCaption(card, "Clean up voice", 0, 0);
        ConfigureInspectorChoice(_audioVoiceCleanup, 0, 0, StudioPopoverOpenMs);
        card.Controls.Add(_audioVoiceCleanup);
        var edgeFadeLabel = AddInspectorCaption(card, "Edge de-click", 0, 0);
        ConfigureInspectorChoice(_audioEdgeFade, 0, 0, StudioPopoverOpenMs);
        card.Controls.Add(_audioEdgeFade);
        // The accessible name spells out "percent" where the visible text uses "%".
        var audioNote = new ModernTextLabel
        {
            Height = 30,
            Text = "Voice cleanup and edge de-click play in the preview as they export. Mono and boosts above 100% are export-only.",
            ForeColor = _theme.MutedText,
            BackColor = _theme.Card,
            Font = CreateRecordingSecondaryFont(),
            AccessibleName = "Voice cleanup and edge de-click play in the preview as they export. Mono and boosts above 100 percent are export-only."
        };
        // Tagging the note with theme roles lets a later theme change recolor it along with the
        // card.
        RecordingThemeRoles.SetThemeRole(audioNote,
            RecordingThemeRole.Card, RecordingThemeRole.MutedText);
        card.Controls.Add(audioNote);
        rows.AddRow(null, _audioMute, 0, null, -1, StudioPopoverBeakWidthDip, 28, -1, false);
        rows.AddRow(null, _audioMono, 0, null, 2, StudioPopoverBeakWidthDip, 28, -1, false);
        rows.AddRow(gainLabel, _audioVolume, 112, percentLabel, 10, StudioPopoverBeakWidthDip, 42, 4, false);
        rows.AddRow(voiceCleanupLabel, _audioVoiceCleanup, 120, null, 12, 16, 28, -1, false);
        rows.AddRow(edgeFadeLabel, _audioEdgeFade, 120, null, 12, 16, 28, -1, false);
        rows.AddNote(audioNote, 6, 30);
        // Any change to the note's text re-runs the layout of all inspector cards.
        audioNote.TextChanged += (_, _) => RelayoutStudioInspectorCards();
        rows.Apply(card.Width);
        return card;
    }

    private (ModernToggle Mute, ModernNumberBox Gain, ModernToggle Mono, ModernChoice EdgeFade)
        CreateAudioInspectorEditors(EditorThemePalette theme)
    {
        // Editors are created at fixed coordinates with bottom-left anchoring and seeded from the
        // current _state.Audio.
        var mute = CreateToggle(theme, "Mute", 70, 659, 80);
        mute.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        mute.Checked = _state.Audio.Muted;
        mute.AccessibleName = "Mute recording audio during export";
        var volume = CreateNumberBox(theme, 158, 658, 78);
        volume.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        // The bounds and step are set before Value, so the seeded gain is assigned against the
        // 0–400 range.
        volume.Minimum = 0;
        volume.Maximum = 400;
        volume.Increment = 10;
        volume.Value = _state.Audio.GainPercent;
        volume.AccessibleName = "Recording audio volume percent";
        var mono = CreateToggle(theme, "Stereo → mono", 310, 659, 150);
        mono.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        mono.Checked = _state.Audio.DownmixStereoToMono;
        mono.AccessibleName = "Downmix stereo recording audio to mono during export";
        var edgeFade = CreateChoice(theme, 470, 658, 88, "Audio edit edge de-click fade");
        edgeFade.Items.AddRange(["Off", "3 ms", "5 ms", "10 ms"]);
        // Stored fade lengths round down to the nearest offered step. For example, 7 ms selects
        // index 2 ("5 ms"), and 2 ms selects "Off".
        edgeFade.SelectedIndex = _state.Audio.EdgeFadeMilliseconds switch
        {
            >= 10 => 3,
            >= 5 => 2,
            >= 3 => 1,
            _ => 0
        };
        return (mute, volume, mono, edgeFade);
    }

    // Voice-cleanup choice, preset from the normalized audio settings.
    private ModernChoice CreateVoiceCleanupChoice(EditorThemePalette theme)
    {
        var choice = CreateChoice(theme, 470, 658, 88,
            "Clean up voice: remove background noise from the microphone");
        choice.Items.AddRange(["Off", "Gentle", "Strong"]);
        // The cast uses the cleanup level's numeric value as the item index. The inverse switch in
        // UpdateAudioFromEditors maps 0, 1 and 2 back to Off, Gentle and Strong.
        choice.SelectedIndex = (int)_state.Audio.Normalize().VoiceCleanup;
        return choice;
    }

    // Every inspector knob change goes through UpdateAudioFromEditors.
    private void WireAudioInspectorEditors()
    {
        // None of the handlers looks at which control fired; each one rebuilds the whole audio
        // state from all five knobs.
        _audioVoiceCleanup.SelectedIndexChanged += (_, _) => UpdateAudioFromEditors();
        _audioMute.CheckedChanged += (_, _) => UpdateAudioFromEditors();
        _audioVolume.ValueChanged += (_, _) => UpdateAudioFromEditors();
        _audioMono.CheckedChanged += (_, _) => UpdateAudioFromEditors();
        _audioEdgeFade.SelectedIndexChanged += (_, _) => UpdateAudioFromEditors();
    }

    private void UpdateAudioFromEditors()
    {
        // Programmatic knob updates (editor sync or history restore) also raise these events;
        // returning here stops them from recording a new edit.
        if (_updatingStudioEditors || _restoringRecordingHistory) return;
        // The mutation is recorded before _state is replaced.
        RecordRecordingEditMutation();
        // This mapping inverts the index mapping used when the choice was seeded: 1, 2 and 3
        // become 3, 5 and 10 ms, and any other index becomes 0.
        int edgeFadeMilliseconds = _audioEdgeFade.SelectedIndex switch
        {
            1 => 3,
            2 => 5,
            3 => 10,
            _ => 0
        };
        var voiceCleanupLevel = _audioVoiceCleanup.SelectedIndex switch
        {
            1 => RecordingVoiceCleanupLevel.Gentle,
            2 => RecordingVoiceCleanupLevel.Strong,
            _ => RecordingVoiceCleanupLevel.Off
        };
        // The with-expression copies the existing audio settings and overwrites only these five
        // fields, so part gains and per-track gains set elsewhere carry over.
        _state = _state.WithAudio(_state.Audio with
        {
            Muted = _audioMute.Checked,
            GainPercent = (int)_audioVolume.Value,
            DownmixStereoToMono = _audioMono.Checked,
            EdgeFadeMilliseconds = edgeFadeMilliseconds,
            VoiceCleanup = voiceCleanupLevel
        });
        // Choosing a cleanup level starts cleaning the source in the background, so the result can
        // be ready before preview or export asks for it.
        WarmVoiceCleanup(voiceCleanupLevel);
        // When the normalized settings no longer need a preview file, the old file is deleted and
        // its signature cleared. A later need then builds a fresh one rather than matching the
        // stale signature.
        if (!RecordingEditorAudioPreviewFile.NeedsFile(_state.Audio.Normalize()))
        {
            DeleteEditedAudioPreviewFile();
            _editedAudioPreviewSignature = null;
        }
        _mediaPlayback?.ApplyAudio(_state.Audio);
        UpdateStudioTimelineFromState();
        // Example: 150% gain, mono on, Gentle cleanup and a 5 ms fade give "Edited export audio:
        // 150% volume • stereo downmixed to mono • voice cleanup gentle • 5 ms edge de-click."
        _status.Text = _state.Audio.Muted
            ? "Edited export will mute the recording audio."
            : $"Edited export audio: {_state.Audio.GainPercent}% volume" +
                (_state.Audio.DownmixStereoToMono
                    ? " • stereo downmixed to mono"
                    : string.Empty) +
                (_state.Audio.VoiceCleanup == RecordingVoiceCleanupLevel.Off
                    ? string.Empty
                    : " • voice cleanup " + _state.Audio.VoiceCleanup.ToString().ToLowerInvariant()) +
                (_state.Audio.EdgeFadeMilliseconds <= 0
                    ? "."
                    : $" • {_state.Audio.EdgeFadeMilliseconds} ms edge de-click.");
    }

    // One background cleanup at a time; never on the UI thread.
    private void WarmVoiceCleanup(RecordingVoiceCleanupLevel level)
    {
        if (level == RecordingVoiceCleanupLevel.Off) return;
        // While an earlier run is still going, a newly chosen level starts nothing here; only a
        // later call after that run completes will start a run.
        if (_voiceCleanupWarmup is { IsCompleted: false }) return;
        // Availability returns null when the noise decoder can be used; otherwise it returns a
        // message, which is shown as the status.
        var unavailable = RNNoiseInterop.Availability();
        if (unavailable != null)
        {
            _status.Text = unavailable;
            return;
        }
        // The path and token are captured locally so the pool thread never reads form fields.
        var sourcePath = _source.FilePath;
        var cancellation = _editorLifetime.Token;
        _voiceCleanupWarmup = Task.Run(() =>
        {
            // Only the listed exception types are caught and reported to the work journal; any
            // other exception is left on the task.
            try { RecordingVoiceCleanup.EnsureCleaned(sourcePath, level, cancellation); }
            catch (Exception error) when (error is OperationCanceledException or IOException
                or UnauthorizedAccessException or InvalidOperationException or NotSupportedException
                or InvalidDataException)
            { UiWorkJournal.Report("recording-voice-cleanup", error); }
        }, cancellation);
    }

    // Pushes _state.Audio back into the inspector knobs.
    private void SynchronizeStudioAudioEditorsFromState()
    {
        // Setting these properties raises the knobs' change events, so callers set
        // _updatingStudioEditors first, as ApplyStudioAudioFromLane does.
        _audioVoiceCleanup.SelectedIndex = (int)_state.Audio.Normalize().VoiceCleanup;
        _audioMute.Checked = _state.Audio.Muted;
        _audioVolume.Value = _state.Audio.GainPercent;
        _audioMono.Checked = _state.Audio.DownmixStereoToMono;
        // This uses the same round-down fade mapping as the editor creation, so a stored 7 ms
        // shows as "5 ms".
        _audioEdgeFade.SelectedIndex = _state.Audio.EdgeFadeMilliseconds switch
        {
            >= 10 => 3,
            >= 5 => 2,
            >= 3 => 1,
            _ => 0
        };
    }

    private void SetStudioAudioEditorsEnabled(bool enabled)
    {
        _audioMute.Enabled = enabled;
        _audioVolume.Enabled = enabled;
        _audioMono.Enabled = enabled;
        _audioEdgeFade.Enabled = enabled;
        _audioVoiceCleanup.Enabled = enabled;
    }

    // The audio number boxes that take part in edit history.
    private IEnumerable<ModernNumberBox> GetAudioHistoryNumberBoxes()
    {
        // Volume is the only audio number box listed for edit history.
        return [_audioVolume];
    }

    private RecordingTimelineAudioLane? StudioAudioLane()
    {
        // Decoding is started on first use; after that the call returns at once because the task
        // field is already set.
        StartStudioAudioWaveform();
        // Null is returned only once decoding has finished and left no waveform. Before that, the
        // lane carries whatever _studioAudioWaveform currently holds.
        if (_studioAudioWaveformRead && _studioAudioWaveform == null)
            return null;
        return new RecordingTimelineAudioLane(
            _studioAudioWaveform, _state.Audio.Normalize());
    }

    // Stat'd once per session; only the audio menu needs the answer.
    private bool StudioHasVoiceStems
    {
        // The ??= caches the first answer, including false, so stems created later in the session
        // are not seen.
        get => _studioHasVoiceStems ??= File.Exists(RecordingVoiceStems.PathFor(_source.FilePath));
    }

    // Decoded once per session in the background, then handed to the
    // timeline's audio lane.
    private void StartStudioAudioWaveform()
    {
        if (_studioAudioWaveformTask != null) return;
        var path = _source.FilePath;
        var cancellation = _editorLifetime.Token;
        // The context is captured here, on the calling thread, because code on the pool thread
        // would not see the UI context.
        var ui = SynchronizationContext.Current;
        _studioAudioWaveformTask = Task.Run(() =>
        {
            // Unread is what gets posted when the file is missing or loading throws one of the
            // caught errors.
            var waveform = RecordingAudioWaveform.Unread;
            try
            {
                if (File.Exists(path)) waveform = RecordingAudioWaveform.Load(path, cancellation);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException
                or InvalidOperationException or InvalidDataException or NotSupportedException
                or System.Runtime.InteropServices.COMException or SharpGen.Runtime.SharpGenException)
            { UiWorkJournal.Report("recording-audio-waveform", error); }
            finally
            {
                // The post runs from finally, so it happens after a caught failure too, but not
                // once the editor's lifetime token is cancelled.
                if (!cancellation.IsCancellationRequested) PostStudioAudioWaveform(ui, waveform);
            }
        }, cancellation);
    }

    private void PostStudioAudioWaveform(SynchronizationContext? ui, RecordingAudioWaveform waveform)
    {
        // With a captured context, the waveform is stored and the lane rebuilt on the UI thread.
        // Calling StudioAudioLane there does not restart decoding because the task field is
        // already set.
        if (ui != null) ui.Post(_ => { _studioAudioWaveform = waveform; _studioAudioWaveformRead = true;
            _studioTimeline?.SetAudioLane(StudioAudioLane()); }, null);
        else try { if (IsHandleCreated) BeginInvoke(() => { _studioAudioWaveform = waveform;
            _studioAudioWaveformRead = true; _studioTimeline?.SetAudioLane(StudioAudioLane()); }); }
            catch (InvalidOperationException) { }
    }

    private void ShowStudioAudioTrackMenu(RecordingTimelineLaneMenuRequestedEventArgs request)
    {
        if (!_recordingEditingEnabled) return;
        var menu = _studioAudioTrackMenu;
        // One menu instance is reused, so it is emptied before each showing.
        ClearStudioMenu(menu);
        // Check marks are read from the normalized settings, while each item's change is built
        // from the raw _state.Audio and normalized later in ApplyStudioAudioFromLane.
        var audio = _state.Audio.Normalize();
        var targets = request.TargetRanges;
        if (targets.Count > 0)
        {
            // Per-part items first, labeled for the selection or the clip.
            AddStudioAudioPartItems(menu, audio, targets,
                request.ForSelection ? "this part" : "this clip");
            menu.Items.Add(new ToolStripSeparator());
        }
        var noise = AddStudioLaneMenuItem(menu.Items, "Noise removal", null);
        // Without the decoder, the reason shows instead of the levels.
        string? unavailable = RNNoiseInterop.Availability();
        if (unavailable != null)
        {
            AddStudioLaneMenuItem(noise.DropDownItems, unavailable, null).Enabled = false;
        }
        else
        {
            if (!StudioHasVoiceStems)
            {
                AddStudioLaneMenuItem(noise.DropDownItems,
                    "No separate mic track: cleans all of the sound", null).Enabled = false;
            }
            // One item is added per cleanup level, and the current normalized level is checked.
            foreach (var level in Enum.GetValues<RecordingVoiceCleanupLevel>())
            {
                AddStudioLaneMenuItem(noise.DropDownItems, level.ToString(), null,
                        () => ApplyStudioAudioFromLane(
                            _state.Audio with { VoiceCleanup = level },
                            "Noise removal: " + level))
                    .Checked = audio.VoiceCleanup == level;
            }
        }
        AddStudioAudioVolumeMenu(menu.Items, "Volume",
            StudioAudioVolumeSteps, audio.GainPercent,
            step => _state.Audio with { GainPercent = step },
            "Volume");
        // Separate voice and system volume menus appear only when a stems file exists beside the
        // source.
        if (StudioHasVoiceStems)
        {
            AddStudioAudioVolumeMenu(menu.Items, "Voice volume",
                StudioAudioTrackVolumeSteps, audio.VoiceGain,
                step => _state.Audio with { VoiceGainPercent = step },
                "Voice volume");
            AddStudioAudioVolumeMenu(menu.Items, "System sound volume",
                StudioAudioTrackVolumeSteps, audio.SystemGain,
                step => _state.Audio with { SystemGainPercent = step },
                "System sound volume");
        }
        // The toggle reads _state.Audio when clicked, not the snapshot taken when the menu opened.
        AddStudioLaneMenuItem(menu.Items,
                "Mute", GaldaVioIcon.MutedAudio,
                () => ApplyStudioAudioFromLane(_state.Audio with { Muted = !_state.Audio.Muted },
                    "Audio muted."))
            .Checked = audio.Muted;
        AddStudioLaneMenuItem(menu.Items,
            "Stereo → mono", null,
                () => ApplyStudioAudioFromLane(_state.Audio with { DownmixStereoToMono = !_state.Audio.DownmixStereoToMono },
                    "Mono downmix changed."))
            .Checked = audio.DownmixStereoToMono;
        var edgeFade = AddStudioLaneMenuItem(menu.Items, "Edge de-click", null);
        // Only an exact millisecond match is checked here, so a stored 7 ms leaves no item
        // checked, unlike the inspector's round-down.
        foreach (var (name, milliseconds) in (ReadOnlySpan<(string Name, int Milliseconds)>)[
                     ("Off", 0), ("3 ms", 3), ("5 ms", 5), ("10 ms", 10)])
        {
            AddStudioLaneMenuItem(edgeFade.DropDownItems, name, null,
                    () => ApplyStudioAudioFromLane(_state.Audio with { EdgeFadeMilliseconds = milliseconds },
                        milliseconds == 0 ? "Edge de-click: Off" : $"Edge de-click: {milliseconds} ms"))
                .Checked = audio.EdgeFadeMilliseconds == milliseconds;
        }
        menu.Items.Add(new ToolStripSeparator());
        AddStudioLaneMenuItem(menu.Items,
            "Audio settings…", GaldaVioIcon.Settings,
            ShowStyledStudioAudioMenu);
        // Styling is applied after all items exist so every item, including the sub-menus, gets
        // the theme.
        GaldaVioMenuStyle.Apply(menu, _theme, _studioMenuChoiceFont);
        menu.Show(request.ScreenPoint);
    }

    // Mute/unmute and volume steps for the targeted parts of the audio track.
    private void AddStudioAudioPartItems(ContextMenuStrip menu, RecordingAudioEditSettings audio,
        IReadOnlyList<(long StartUs, long EndUs)> targets, string place)
    {
        // When PartGainOver reports 0, the first item restores 100%. Any other result, including
        // null, offers Mute, and a null result leaves no volume step checked.
        int? current = audio.PartGainOver(targets);
        if (current == 0)
        {
            AddStudioLaneMenuItem(menu.Items, "Unmute " + place, GaldaVioIcon.Audio,
                () => ApplyStudioAudioFromLane(_state.Audio.WithPartGain(targets, 100),
                    "Sound back on in " + place + "."));
        }
        else
        {
            AddStudioLaneMenuItem(menu.Items, "Mute " + place, GaldaVioIcon.MutedAudio,
                () => ApplyStudioAudioFromLane(_state.Audio.WithPartGain(targets, 0),
                    "Sound muted in " + place + "."));
        }
        var volume = AddStudioLaneMenuItem(menu.Items, "Volume for " + place, null);
        foreach (int step in StudioAudioVolumeSteps)
        {
            AddStudioLaneMenuItem(volume.DropDownItems, $"{step} %",
                    null,
                    () => ApplyStudioAudioFromLane(_state.Audio.WithPartGain(targets, step),
                        $"Volume in {place}: {step} %."))
                .Checked = current == step;
        }
    }

    /// <summary>
    /// Shared builder for the whole-track volume menus: each step becomes a sub-item, 0 is labelled
    /// "Off", and the current step is checked.
    /// </summary>
    private void AddStudioAudioVolumeMenu(ToolStripItemCollection items, string text, int[] steps,
        int current, Func<int, RecordingAudioEditSettings> change, string status)
    {
        var volume = AddStudioLaneMenuItem(items, text, null);
        foreach (int step in steps)
        {
            AddStudioLaneMenuItem(volume.DropDownItems, step == 0 ? "Off" : $"{step} %",
                    null,
                    () => ApplyStudioAudioFromLane(change(step),
                        $"{status}: {step} %."))
                .Checked = current == step;
        }
    }

    // Applies an audio change picked from the track menu as one history
    // step; an unchanged pick does nothing.
    private void ApplyStudioAudioFromLane(RecordingAudioEditSettings audio, string status)
    {
        if (_restoringRecordingHistory || !_recordingEditingEnabled) return;
        audio = audio.Normalize();
        // Comparing normalized values stops a pick that changes nothing from adding a history
        // step.
        if (audio == _state.Audio.Normalize()) return;
        // Committing any open gesture first keeps this change as its own undo step.
        CommitRecordingEditHistoryGesture();
        RecordRecordingEditMutation();
        _state = _state.WithAudio(audio);
        // The previous flag is saved and restored, so a caller that was already syncing keeps its
        // guard.
        bool syncing = _updatingStudioEditors;
        _updatingStudioEditors = true;
        try { SynchronizeStudioAudioEditorsFromState(); } finally { _updatingStudioEditors = syncing; }
        if (!RecordingEditorAudioPreviewFile.NeedsFile(_state.Audio.Normalize()))
        {
            DeleteEditedAudioPreviewFile();
            _editedAudioPreviewSignature = null;
        }
        _mediaPlayback?.ApplyAudio(_state.Audio);
        UpdateStudioTimelineFromState();
        // The lane selection is cleared after the change, so the next menu opens without the part
        // that was just edited.
        _studioTimeline?.ClearLaneSelection();
        _status.Text = status;
    }

    /// <summary>
    /// A second call does nothing. A restored entry is adopted as the recovery session, and the
    /// edit revision is advanced.
    /// </summary>
    internal void EnableRecordingAutosave(EditorRecoveryEntry? restored = null)
    {
        if (_recordingRecovery != null) return;
        _recordingRecovery = restored == null
            ? EditorRecoverySession.Create(EditorRecoveryKind.Recording)
            : EditorRecoverySession.Adopt(restored);
        if (restored != null)
        {
            AdvanceRecordingEditRevision();
        }
        _recordingAutosaveObservedRevision = _recordingEditRevision;
        // For a restored session, the current revision counts as already written because the
        // recovery entry holds it. A new session counts from the last persisted revision instead.
        _recordingAutosaveWrittenRevision = restored == null
            ? _recordingLastPersistedRevision
            : _recordingEditRevision;
        _recordingAutosaveChangedAt = Environment.TickCount64;
        // A one-second UI timer polls for unsaved revisions, and closing the form ends autosave.
        _recordingAutosaveTimer = new WinFormsTimer { Interval = 1000 };
        _recordingAutosaveTimer.Tick += (_, _) => RecordingAutosaveTick();
        _recordingAutosaveTimer.Start();
        FormClosed += (_, _) => EndRecordingAutosave();
    }
}
