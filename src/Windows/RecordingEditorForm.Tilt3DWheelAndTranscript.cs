/*
 * Handles wheel sizing of the 3D preview and the transcript panel that turns subtitle words into
 * cuttable tokens. A burst of wheel notches becomes one undo gesture, held open by a timer that
 * restarts on every notch. The transcript view's cut and restore requests, and the filler and
 * pause sweep, all end in ApplyStudioRippleCuts, which replaces the state only when the cut list
 * really changes. SynchronizeTilt3DVideoEditors writes state back into the editors with
 * _updatingStudioEditors raised, so handlers such as the zoom-target one ignore the selection
 * events it causes.
 */
using GaldaVio.Core;
namespace GaldaVio.Windows;
internal sealed partial class RecordingEditorForm:ModernChromeForm
{
    private void OnTilt3DZoomTargetChanged()
    {
        // Returns while the editors are being filled from state, so a selection made by code
        // records no history and sets nothing back.
        if(_updatingStudioEditors||_tilt3DZoomChips is null||_tilt3DZoomChips.SelectedIndex<0)
            return;
        _tilt3DZoomTargetChosen=true;
        // Index 1 means Canvas and any other selected index means Device, the same mapping
        // SynchronizeTilt3DVideoEditors uses when it writes the chips.
        var target=_tilt3DZoomChips.SelectedIndex==1?Tilt3DZoomTarget.Canvas:Tilt3DZoomTarget.Device;
        CommitRecordingEditHistoryGesture();
        SetStudioTilt3D(video=>video with{ZoomTarget=target});
        // The explanatory status appears only while 3D is enabled.
        if(_state.Tilt3D.Enabled)
            _status.Text=target==Tilt3DZoomTarget.Canvas
                ?"Zoom segments now push the camera into the 3D canvas."
                :"Zoom segments now zoom only the video inside the 3D plate.";
    }
    private void PreviewTilt3DWheel(object? sender,MouseEventArgs eventArgs)
    {
        // The wheel is ignored unless the 3D stage is in use and editing is enabled, and a zero
        // delta does nothing.
        if(!_state.Uses3DStage||!_recordingEditingEnabled||eventArgs.Delta==0) return;
        // Marking the event handled keeps the wheel from also getting default processing such as
        // scrolling.
        if(eventArgs is HandledMouseEventArgs handled) handled.Handled=true;
        // Device zoom gets the first chance, then device zoom at the preview when the device is
        // enabled; only otherwise does the wheel change the plate size.
        if(TryWheelStudioDeviceZoom(eventArgs)) return;
        if(_state.Device.Enabled)
        {
            ZoomStudioDeviceAtPreview(eventArgs);
            return;
        }
        BeginPreviewWheelGesture();
        const double step=0.05;
        // Each notch adds or subtracts 0.05, clamps to 0.5 to 2.0, then rounds to two decimals, so
        // repeated steps don't drift; for example 1.98 + 0.05 = 2.03 clamps to 2.0.
        SetStudioTilt3D(video=>video with{Size=Math.Round(Math.Clamp(video.Size+(eventArgs.Delta>0?step:-step),0.5,2.0)*100.0)/100.0});
        _status.Text=$"3D size {Math.Round(_state.Tilt3D.Size*100.0)}% (wheel over the preview).";
    }
    private void BeginPreviewWheelGesture()
    {
        // Only the first notch of a burst opens a history gesture; later notches just restart the
        // timer, so the whole burst undoes as one step.
        if(!_tilt3DWheelGesture)
        {
            _tilt3DWheelGesture=true;
            BeginRecordingEditHistoryGesture();
            // Removing the handler before adding it keeps exactly one subscription however many
            // gestures are opened.
            _tilt3DWheelCommit.Tick-=OnTilt3DWheelCommit;
            _tilt3DWheelCommit.Tick+=OnTilt3DWheelCommit;
        }
        // Stop then Start restarts the countdown, so the commit waits until the wheel has been
        // idle for the timer's interval.
        _tilt3DWheelCommit.Stop();
        _tilt3DWheelCommit.Start();
    }
    private void OnTilt3DWheelCommit(object? sender,EventArgs eventArgs)
    {
        // Stopping the timer keeps it from firing again, and clearing the flag lets the next notch
        // open a fresh gesture.
        _tilt3DWheelCommit.Stop();
        _tilt3DWheelGesture=false;
        CommitRecordingEditHistoryGesture();
    }
    private void PreviewTilt3DMouseEnter(object? sender,EventArgs eventArgs)
    {
        // Focus the preview so the wheel reaches the 3D zoom, but never while a
        // text box owns focus - that would steal typing.
        if(_state.Uses3DStage&&ActiveControl is not TextBoxBase and not ModernNumberBox)
            _preview.Focus();
    }
    private void SynchronizeTilt3DVideoEditors()
    {
        if(_tilt3DChips is null)
            return;
        // The previous flag value is saved and restored in finally, so a nested call doesn't clear
        // suppression early and an exception can't leave it stuck on.
        bool wasUpdating=_updatingStudioEditors;
        _updatingStudioEditors=true;
        try
        {
            var video=_state.Tilt3D;
            // Chip 0 stands for disabled; otherwise the chip is the preset's position, and
            // FindIndex gives -1 when the base preset isn't in Tilt3DVideoPresets.
            _tilt3DChips.SelectedIndex=!video.Enabled
                ?0
                :Array.FindIndex(Tilt3DVideoPresets,preset=>preset.Item1==video.Base.Preset);
            foreach(var row in _tilt3DVideoRows)
                if(row.Number is not null&&row.Slider is not null)
                {
                    // The value is clamped to the row's range, and the slider holds the number of
                    // increments above Minimum, e.g. Minimum 0.5, Increment 0.05, value 1.0 gives
                    // 10.
                    decimal value=Math.Clamp((decimal)row.Read(video),row.Minimum,row.Maximum);
                    row.Number.Value=value;
                    row.Slider.Value=(int)Math.Round((value-row.Minimum)/row.Increment);
                }
            if(_tilt3DZoomChips is not null)
                _tilt3DZoomChips.SelectedIndex=video.ZoomTarget==Tilt3DZoomTarget.Canvas?1:0;
            _tilt3DMotionToggle!.Checked=video.Motion.Enabled;
            // The toggle shows on when either zoom-follow or zoom-flatten is above zero.
            _tilt3DAllMotions!.Checked=video.Motion.ZoomFollow>0||video.Motion.ZoomFlatten>0;
            if(_tilt3DBlurLink is not null)
                _tilt3DBlurLink.Text=GetTilt3DBlurLinkText();
            if(_tilt3DBackgroundLink is not null)
                _tilt3DBackgroundLink.Text=GetTilt3DBackgroundLinkText();
            SynchronizeVideoDeviceEditors();
        }
        finally
        {
            _updatingStudioEditors=wasUpdating;
        }
        // This runs after the flag is restored, outside the suppression.
        SyncTilt3DLightRows();
    }
    private void SetStudioTilt3DEnabled(bool enabled)
    {
        if(_tilt3DInspectorCard is not null)
            _tilt3DInspectorCard.Enabled=enabled;
    }
    private IEnumerable<RecordingEditorForm.CaptionCardRow> BuildStudioTranscriptRows(Panel card)
    {
        var caption=AddInspectorCaption(card,"Transcript · select words, Delete cuts them",0,0);
        _transcriptView=new RecordingTranscriptView{Height=220};
        _transcriptView.ApplyTheme(_theme);
        // The view reports source times, which are converted to project time before seeking.
        _transcriptView.SeekRequested+=(_,source)=>SeekStudioTimeline(SourceToProjectTimestamp(source));
        _transcriptView.CutRequested+=(_,range)=>ApplyStudioTranscriptRange(range);
        card.Controls.Add(_transcriptView);
        _transcriptClean=CreateSubtitleButton(card,"Remove fillers & pauses","Cut filler words (um, uh) and silences longer than a second in one pass",()=>
        {
            RemoveStudioFillersAndPauses();
            return Task.CompletedTask;
        });
        _transcriptRestore=CreateSubtitleButton(card,"Restore all","Bring back everything cut from the transcript",()=>
        {
            // Passing an empty list clears every ripple cut; this status has no "Undo" in it, so
            // no undo offer is shown.
            ApplyStudioRippleCuts(Array.Empty<RecordingRippleCut>(),"Every transcript cut is restored.");
            return Task.CompletedTask;
        });
        return
        [
            new CaptionCardRow(new Control[]{caption,_transcriptView},
                context=>context.HasCues,
                rows=>rows.AddRow(caption,_transcriptView,0,null,12,StudioPopoverBeakWidthDip,28,-1,false)),
            new CaptionCardRow(new Control[]{_transcriptClean,_transcriptRestore},
                context=>context.HasCues,
                rows=>rows.AddPairRow(null,_transcriptClean,null,_transcriptRestore,6,StudioPopoverBeakWidthDip,0,0,8)),
        ];
    }
    private void RefreshStudioTranscript(RecordingSubtitleTrack? track)
    {
        if(_transcriptView is null)
            return;
        // Rebuild the tokens only when the track itself changed.
        if(!ReferenceEquals(track,_transcriptTrack))
        {
            _transcriptTrack=track;
            _transcriptView.SetTranscript(BuildTranscriptTokens(track),_state.ProjectTimeline);
        }
        else
            _transcriptView.SetTranscript(_transcriptView.Tokens,_state.ProjectTimeline);
        // Keep the viewport height in device pixels as the dpi changes.
        var viewport=(int)Math.Round(220*_transcriptView.DeviceDpi/96f);
        if(_transcriptView.Height!=viewport)
        {
            _transcriptView.Height=viewport;
            _captionRowSignature=string.Empty;
        }
        _transcriptView.Enabled=_recordingEditingEnabled;
        if(_transcriptClean is not null)
            _transcriptClean.Enabled=_recordingEditingEnabled;
        if(_transcriptRestore is not null)
            _transcriptRestore.Enabled=_recordingEditingEnabled&&_state.RippleCuts.Count>0;
    }
    /// <summary>
    /// Uses word timings when a cue has them; otherwise the cue text is split on whitespace and its
    /// duration is shared evenly among the pieces.
    /// </summary>
    private static RecordingTranscriptToken[] BuildTranscriptTokens(RecordingSubtitleTrack? track)
    {
        if(track is null)
            return Array.Empty<RecordingTranscriptToken>();
        var tokens=new List<RecordingTranscriptToken>();
        foreach(var cue in track.Cues)
            if(cue.Words is {Count:>0} words)
                tokens.AddRange(words
                    .Where(word=>!string.IsNullOrWhiteSpace(word.Text))
                    .Select(word=>new RecordingTranscriptToken(word.Start100Nanoseconds,word.End100NanosecondsExclusive,word.Text.Trim(),false)));
            else
            {
                var pieces=cue.Text.Split((char[]?)null,StringSplitOptions.RemoveEmptyEntries);
                // Max(1, …) avoids dividing by zero when the text has no pieces, and then the loop
                // adds nothing.
                long step=cue.Duration100Nanoseconds/Math.Max(1,pieces.Length);
                for(int index=0;index<pieces.Length;index++)
                {
                    long start=cue.Start100Nanoseconds+index*step;
                    // The last piece ends at the cue's end, so the remainder is absorbed: a
                    // 1,000,000-tick cue with three words gets steps of 333,333, and the third
                    // piece ends at 1,000,000, not 999,999.
                    tokens.Add(new RecordingTranscriptToken(start,index==pieces.Length-1?cue.End100NanosecondsExclusive:start+step,pieces[index],false));
                }
            }
        // List.Sort is unstable, so tokens with equal starts may come out in any order.
        tokens.Sort((left,right)=>left.Start100Nanoseconds.CompareTo(right.Start100Nanoseconds));
        // Long gaps between words become pause tokens so they can be selected and cut too.
        var withPauses=new List<RecordingTranscriptToken>(tokens.Count+16);
        for(int index=0;index<tokens.Count;index++)
        {
            // A pause token is added only when the gap reaches the threshold; overlapping words
            // give a negative gap and no pause.
            if(index>0&&tokens[index].Start100Nanoseconds-tokens[index-1].End100NanosecondsExclusive>=TranscriptPauseThreshold100Nanoseconds)
                withPauses.Add(new RecordingTranscriptToken(tokens[index-1].End100NanosecondsExclusive,tokens[index].Start100Nanoseconds,string.Empty,true));
            withPauses.Add(tokens[index]);
        }
        return withPauses.ToArray();
    }
    private void ApplyStudioTranscriptRange(RecordingTranscriptRangeEventArgs range)
    {
        // Ticks are 100 ns, so dividing by 1e7 gives seconds.
        double seconds=(range.End100NanosecondsExclusive-range.Start100Nanoseconds)/1e7;
        if(range.Restore)
            ApplyStudioRippleCuts(SubtractRange(_state.RippleCuts,range.Start100Nanoseconds,range.End100NanosecondsExclusive),$"Restored {seconds:0.0} s to the video.");
        else
            ApplyStudioRippleCuts(_state.RippleCuts.Append(new RecordingRippleCut(range.Start100Nanoseconds,range.End100NanosecondsExclusive)),$"Cut {seconds:0.0} s from the video. Undo brings it back.");
    }
    private void RemoveStudioFillersAndPauses()
    {
        // Prefers the tokens already shown in the view and builds them from the subtitles only
        // when there is no view.
        var tokens=_transcriptView?.Tokens??BuildTranscriptTokens(_state.Subtitles);
        var timeline=_state.ProjectTimeline;
        var ranges=new List<RecordingRippleCut>();
        int fillerCount=0,pauseCount=0;
        foreach(var token in tokens)
            if(token.IsPause)
            {
                // Keep a short breath on each side of a long pause so cutting it
                // never makes two spoken words run together.
                var pause=new RecordingRippleCut(token.Start100Nanoseconds+TranscriptPauseKeep100Nanoseconds,token.End100NanosecondsExclusive-TranscriptPauseKeep100Nanoseconds);
                // A pause is skipped when trimming leaves nothing, or when the timeline reports at
                // least its whole duration as already removed.
                if(pause.Duration100Nanoseconds>0&&timeline.Removed(pause.Start100Nanoseconds,pause.End100NanosecondsExclusive)<pause.Duration100Nanoseconds)
                {
                    ranges.Add(pause);
                    pauseCount++;
                }
            }
            else if(TranscriptFillerWords.Contains(token.Text.Trim(['.', ',', '!', '?', '…', '-', ' '])) &&
                timeline.CutAt((token.Start100Nanoseconds+token.End100NanosecondsExclusive)/2) is null)
            {
                ranges.Add(new(token.Start100Nanoseconds,token.End100NanosecondsExclusive));
                fillerCount++;
            }
        if(ranges.Count==0)
        {
            _status.Text="No filler words or long pauses left to remove.";
            return;
        }
        double totalSeconds=ranges.Sum(cut=>cut.Duration100Nanoseconds)/1e7;
        // New ranges are added to the existing cuts, not replacing them.
        var cuts=_state.RippleCuts.Concat(ranges);
        ApplyStudioRippleCuts(cuts,$"Removed {fillerCount} filler word{(fillerCount==1?string.Empty:"s")} and {pauseCount} long pause{(pauseCount==1?string.Empty:"s")} ({totalSeconds:0.0} s). Undo brings them back.");
    }
    private void ApplyStudioRippleCuts(IEnumerable<RecordingRippleCut> cuts,string status)
    {
        if(!_recordingEditingEnabled)
            return;
        // When the resulting cut list equals the current one, nothing is recorded, so a click that
        // changes nothing adds no undo entry.
        var candidate=_state.WithRippleCuts(cuts);
        if(candidate.RippleCuts.SequenceEqual(_state.RippleCuts))
            return;
        // The mutation is recorded before the state is replaced.
        RecordRecordingEditMutation();
        _state=candidate;
        UpdateStudioTimelineFromState();
        RefreshStudioSubtitlesInspector();
        RefreshExportRecap();
        QueueStudioPreview();
        _preview.Invalidate();
        _status.Text=status;
        // The undo offer appears only when the status text mentions "Undo".
        if(status.Contains("Undo",StringComparison.Ordinal))
            OfferStatusUndo();
    }
    /// <summary>
    /// Removes [start, end) from each cut, splitting where needed: a cut of 10–50 minus 20–30
    /// yields 10–20 and 30–50, and 40–60 minus 20–50 yields 50–60.
    /// </summary>
    private static IEnumerable<RecordingRippleCut> SubtractRange(IEnumerable<RecordingRippleCut> cuts,long start,long end)
    {
        foreach(var cut in cuts)
        {
            if(cut.End100NanosecondsExclusive<=start||cut.Start100Nanoseconds>=end)
            {
                yield return cut;
                continue;
            }
            if(cut.Start100Nanoseconds<start)
                yield return cut with{End100NanosecondsExclusive=start};
            if(cut.End100NanosecondsExclusive>end)
                yield return cut with{Start100Nanoseconds=end};
        }
    }
}
