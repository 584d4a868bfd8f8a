/*
 * Builds copies of the audio settings and reacts to several editor changes: audio gain, mute and
 * downmix, film grain, theme, and subtitle retiming. Each handler reads the current value from
 * _state and makes a changed copy with a `with` expression. The gain helpers only return that
 * copy; the toggles pass it to ApplyStudioAudioFromLane together with a status message. The grain
 * handler goes through SetStudioFilters, and the subtitle handler goes through
 * UpdateStudioSubtitles. A theme change is queued onto the UI thread before it touches any
 * controls.
 */
using System.IO.Pipes;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using Concentus;
using Vortice.Direct3D11;
using Vortice.DXGI;
using GaldaVio.Core;
using Velopack;
using Vortice.MediaFoundation;
using ZXing;
using ZXing.Common;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm : ModernChromeForm
{
    /// <summary>
    /// Returns a changed copy and stores nothing, so the caller must apply it. For example,
    /// GainPercent 100 with value 150 gives a copy whose GainPercent is 150 and whose other fields
    /// are unchanged.
    /// </summary>
    private GaldaVio.Core.RecordingAudioEditSettings WithStudioAudioGain(int value)
    {
        RecordingAudioEditSettings audio = _state.Audio;
        audio = audio with { GainPercent = value };
        return audio;
    }
    private GaldaVio.Core.RecordingAudioEditSettings WithStudioVoiceGain(int value)
    {
        RecordingAudioEditSettings audio = _state.Audio;
        audio = audio with { VoiceGainPercent = value };
        return audio;
    }
    private GaldaVio.Core.RecordingAudioEditSettings WithStudioSystemGain(int value)
    {
        RecordingAudioEditSettings audio = _state.Audio;
        audio = audio with { SystemGainPercent = value };
        return audio;
    }
    private void ToggleStudioAudioMute()
    {
        RecordingAudioEditSettings audio = _state.Audio;
        audio = audio with { Muted = !_state.Audio.Muted };
        // The message is chosen from the value before the flip: if the audio was muted, the new
        // state is unmuted, so it reports "Sound on."
        ApplyStudioAudioFromLane(
            audio,
            _state.Audio.Muted ? "Sound on." : "Sound muted.");
    }
    private void ToggleStudioStereoDownmix()
    {
        RecordingAudioEditSettings audio = _state.Audio;
        audio = audio with { DownmixStereoToMono = !_state.Audio.DownmixStereoToMono };
        // As with mute, the message reflects the new state, so it is picked from the old flag.
        ApplyStudioAudioFromLane(
            audio,
            _state.Audio.DownmixStereoToMono ? "Stereo kept." : "Stereo mixed down to mono in the export.");
    }
    private void OpenStudioAudioPopover() => OpenStudioTrackPopover(RecordingTimelineTrackAction.Audio);

    private void OnFilterGrainProfileChanged(object? sender, EventArgs e)
    {
        // Index 0 is the fine 16mm density grain; every other index keeps the legacy look.
        var post = _state.PostProcessing with
        {
            GrainProfile = _filterGrainProfile.SelectedIndex == 0
                ? RecordingGrainProfile.Fine16mmDensity
                : RecordingGrainProfile.LegacyGaussianAr,
        };
        SetStudioFilters(post);
    }

    // Applies a theme preference change on the UI thread; a change that lands after the editor
    // closed is dropped.
    private void ApplyThemePreferenceChange(EditorThemePreference preference)
    {
        if (!IsHandleCreated || IsDisposed)
        {
            return;
        }
        // BeginInvoke posts the update to the UI thread, so this method can be called from another
        // thread. IsDisposed is checked again inside because the form can close between posting
        // and running.
        BeginInvoke(new Action(() =>
        {
            if (IsDisposed)
            {
                return;
            }
            _themePreference = preference;
            // Fonts are refreshed before the theme is applied again, so the theme pass sees the
            // new fonts.
            AppTypography.RefreshControlFonts(this);
            ApplyRecordingEditorTheme();
        }));
    }

    private void OnStudioSubtitleCueRetimed(object? sender, RecordingTimelineSubtitleCueEventArgs eventArgs)
    {
        // The handler acts only when the event carries a cue id and the subtitle track contains a
        // cue with that id. Otherwise the retime is ignored and no status is shown.
        if (eventArgs.CueId is Guid id &&
            _state.Subtitles?.Cues.FirstOrDefault(cue => cue.Id == id) is { } cue)
        {
            // Builds the replacement cue from the new start and the exclusive end, both in source
            // time.
            var retimed = RetimeStudioSubtitleWords(cue, eventArgs.Start100Nanoseconds, eventArgs.End100NanosecondsExclusive);
            // The status text converts the source timestamps to project time before formatting
            // them.
            UpdateStudioSubtitles(track => track.ReplaceCue(retimed), $"Subtitle retimed • {FormatTime(SourceToProjectTimestamp(retimed.Start100Nanoseconds))} → {FormatTime(SourceToProjectTimestamp(retimed.End100NanosecondsExclusive))}.");
        }
    }
}
