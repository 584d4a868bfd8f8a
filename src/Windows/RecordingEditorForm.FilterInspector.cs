/*
 * Builds the post-processing inspector card and handles its edits, the hold-to-compare preview and
 * LUT import, and also shows export failures and opens exported videos. Every filter editor writes
 * through SetStudioFilters, which swaps in a new PostProcessing record, records a history
 * mutation, calls SynchronizeStudioFilterEditors and queues a preview. The compare flag
 * _filterCompareHeld is flipped under _previewSync and only read back in
 * ResolveStudioFilterPreviewState, so comparing changes the preview but not _state. The
 * _updatingStudioEditors and _restoringRecordingHistory flags make handlers ignore changes raised
 * while editors are set from code, which stops change events feeding back into SetStudioFilters.
 */
using GaldaVio.Core;
namespace GaldaVio.Windows;
internal sealed partial class RecordingEditorForm:ModernChromeForm
{
    /// <summary>
    /// A null or blank reason gets a fallback message. The card shows only the first line, and the
    /// full text plus a reassurance is passed as the longer detail. For example, "Encoder
    /// error\nexit code 1" shows "Encoder error" on the card.
    /// </summary>
    private void ShowStudioExportFailed(string? reason)
    {
        string details=string.IsNullOrWhiteSpace(reason)?"The video could not be written.":reason.Trim();
        // Split with a count of 2 yields at most two parts, so [0] is the first line, or the whole
        // text if there is no newline. Trim also drops a trailing '\r' left by CRLF text.
        string compactReason=details.Split('\n',2)[0].Trim();
        ShowStudioExportCard(StudioExportCardState.Failed,"Export failed",compactReason,null,
            details+Environment.NewLine+Environment.NewLine+"Your edit and export settings are unchanged.");
    }
    private async void OpenStudioExportedVideo(bool reveal)
    {
        // The path is copied into a local before the card is hidden and before any await, so the
        // lambda works on this value.
        string? path=_studioExportedPath;
        if(path is null)return;
        HideStudioExportCard();
        try
        {
            // The shell launch runs on the thread pool to keep the UI responsive.
            // ConfigureAwait(true) resumes on the UI thread, so the catch block can set _status.
            // If the editor lifetime token is canceled, the await ends with
            // OperationCanceledException, which is swallowed.
            await Task.Run(()=>
            {
                // Reveal starts Explorer with /select so the file is highlighted in its folder.
                // Otherwise the path itself is opened by its associated application. The quotes
                // keep paths that contain spaces intact.
                var startInfo=reveal
                    ? new System.Diagnostics.ProcessStartInfo("explorer.exe","/select,\""+path+"\"")
                    : new System.Diagnostics.ProcessStartInfo(path);
                // Shell execution is needed to open a document path through its file association
                // instead of running it as a program.
                startInfo.UseShellExecute=true;
                // The returned Process only gets disposed here. A shell launch may return null,
                // and a using over null is allowed.
                using var process=System.Diagnostics.Process.Start(startInfo);
            },_editorLifetime.Token).ConfigureAwait(true);
        }
        catch(OperationCanceledException){}
        catch(Exception exception)
        {
            UiWorkJournal.Report("recording-export-open",exception);
            // The status is only written while the form is alive, because closing can race with
            // the failed launch.
            if(!_closing&&!IsDisposed)_status.Text=reveal
                ? "The export folder could not be opened: "+exception.Message
                : "The exported video could not be opened: "+exception.Message;
        }
    }
    // Button that holds-to-compare an unfiltered preview. Capture release also fires on focus loss and
    // visibility changes, so the compare state can never outlive the surface it was raised on.
    private void AddFilterCompareButton(Panel card)
    {
        var button=new ModernActionButton(_theme)
        {
            Left=14,
            Top=128,
            Width=StudioExportCardMinWidthDip,
            Height=32,
            Text="Hold to compare · filters off",
            AccessibleName="Hold to compare with filters off",
            AccessibleDescription="Hold the mouse button or Enter to preview with filters off. Other edits and saved settings stay unchanged."
        };
        // The button is kept in a field so SetStudioFilterCompare can relabel it and release its
        // capture.
        _filterCompareButton=button;
        button.MouseDown+=(_,e)=>
        {
            if(e.Button==MouseButtons.Left)
            {
                // Capturing the mouse keeps MouseUp going to this button even if the pointer
                // leaves it while held.
                button.Capture=true;
                SetStudioFilterCompare(true);
            }
        };
        button.MouseUp+=(_,e)=>
        {
            if(e.Button==MouseButtons.Left)EndStudioFilterCompare();
        };
        // Releasing capture in SetStudioFilterCompare also raises this event. The nested End call
        // then returns early, because the held flag is already false.
        button.MouseCaptureChanged+=(_,_)=>
        {
            if(!button.Capture)EndStudioFilterCompare();
        };
        BindFilterCompareKeyboard(button);
        button.LostFocus+=(_,_)=>EndStudioFilterCompare();
        button.EnabledChanged+=(_,_)=>
        {
            if(!button.Enabled)EndStudioFilterCompare();
        };
        card.VisibleChanged+=(_,_)=>
        {
            if(!card.Visible)EndStudioFilterCompare();
        };
        // These are form-level handlers, so switching to another window or hiding the editor ends
        // the compare even if the button never sees a release.
        Deactivate+=(_,_)=>EndStudioFilterCompare();
        VisibleChanged+=(_,_)=>
        {
            if(!Visible)EndStudioFilterCompare();
        };
        card.Controls.Add(button);
    }
    // Enter is the keyboard analogue of press-and-hold. Preview first so keyboard activation matches
    // the pointer path, and reserve Escape for canceling the comparison.
    private void BindFilterCompareKeyboard(ModernActionButton button)
    {
        // Marking Enter as an input key makes it reach KeyDown on the button instead of being
        // consumed as a dialog key.
        button.PreviewKeyDown+=(_,e)=>
        {
            if(e.KeyCode==Keys.Enter)e.IsInputKey=true;
        };
        button.KeyDown+=(_,e)=>
        {
            switch(e.KeyCode)
            {
                case Keys.Enter:
                    // Auto-repeat raises KeyDown repeatedly while Enter is held. After the first
                    // call, SetStudioFilterCompare finds the flag unchanged and returns.
                    SetStudioFilterCompare(true);
                    e.Handled=e.SuppressKeyPress=true;
                    break;
                case Keys.Escape:
                    EndStudioFilterCompare();
                    e.Handled=true;
                    break;
            }
        };
        button.KeyUp+=(_,e)=>
        {
            if(e.KeyCode==Keys.Enter)
            {
                EndStudioFilterCompare();
                e.Handled=true;
            }
        };
    }
    /// <summary>
    /// Turning the compare on is refused while editing is disabled or the form is closing. Turning
    /// it off passes those checks, so a held compare can still be released. The flag is tested and
    /// set under _previewSync, so a duplicate request returns before any relabeling, capture change
    /// or preview. Passing queuePreview false leaves the preview and status untouched.
    /// </summary>
    private void SetStudioFilterCompare(bool held,bool queuePreview=true)
    {
        if(held&&(!_recordingEditingEnabled||_closing||IsDisposed))
            return;
        lock(_previewSync)
        {
            if(_filterCompareHeld==held)return;
            _filterCompareHeld=held;
        }
        if(_filterCompareButton is not null)
        {
            _filterCompareButton.Text=held?"Comparing · filters off":"Hold to compare · filters off";
            // Capture is released only when ending. This raises MouseCaptureChanged, which calls
            // End again and returns at the flag check.
            if(!held)_filterCompareButton.Capture=false;
        }
        if(queuePreview&&!_closing&&!IsDisposed)
        {
            QueueStudioPreview();
            // On release, the status reflects the saved Bypass value, because the compare never
            // changed it.
            _status.Text=held
                ? "Comparing with filters off · release to restore your look."
                : _state.PostProcessing.Bypass
                    ? "Filters remain bypassed in your saved recipe."
                    : "Saved filter look restored.";
        }
    }
    private void EndStudioFilterCompare(bool queuePreview=true)
    {
        SetStudioFilterCompare(false,queuePreview);
    }
    /// <summary>
    /// For example, if a state with Bypass false is passed while held, the result is a new record
    /// with Bypass true. When not held, the same instance is returned.
    /// </summary>
    private RecordingEditState ResolveStudioFilterPreviewState(RecordingEditState state)
    {
        // Compare bypasses only the post-processing chain; every other edit remains part of the preview.
        return !_filterCompareHeld?state:state with{PostProcessing=state.PostProcessing with{Bypass=true}};
    }
    private Panel BuildFilterInspectorCard()
    {
        // The order of the AddRow, AddEvenRow and AddNote calls below sets the top-to-bottom order
        // of the card.
        var card=CreateInspectorCard("Post-processing",1182);
        var rows=new InspectorRowLayout(card,42,14,FilterCaptionHeightDip,14);
        // Stored in a field so the AddFilter helpers register their rows on this same layout.
        _filterRowLayout=rows;
        _filterBypass=new ModernToggle
        {
            Height=30,Text="Bypass filters",Checked=_state.PostProcessing.Bypass,
            BackColor=_theme.Card,ForeColor=_theme.Text,Font=AppTypography.CreateCommand(9f,GraphicsUnit.Point),
            TrackOffColor=_theme.Button,TrackOnColor=_theme.AccentFill,FocusBorderColor=_theme.FocusRing,
            ThumbColor=_theme.AccentText,AccessibleName="Bypass all post-processing filters"
        };
        // When editors are being refreshed from state, setting Checked re-enters here, but
        // SetStudioFilters returns on _updatingStudioEditors.
        _filterBypass.CheckedChanged+=(_,_)=>SetStudioFilters(_state.PostProcessing with{Bypass=_filterBypass.Checked});
        card.Controls.Add(_filterBypass);
        rows.AddRow(null,_filterBypass);
        AddFilterNote(card,"Applies to the whole finished video, including titles and canvas. Original stays untouched.",gapBeforeDip:6,height:42);
        AddFilterCompareButton(card);
        // AddFilterCompareButton only adds the button to the card's controls, so its row is
        // registered here.
        rows.AddRow(null,_filterCompareButton,gapBeforeDip:8);
        AddFilterGrainChoice(card,14);
        AddFilterGrainPresetChoice(card,2);
        // Each numeric editor gets a read lambda to show a field and a write lambda that returns a
        // new settings record via with. The minimum and maximum bound both the number box and the
        // slider, for example 0–100 for grain amount.
        AddFilterNumber(card,"16mm-inspired grain · amount %",8,0,100,s=>s.GrainAmount,(s,v)=>s with{GrainAmount=v});
        AddFilterNumber(card,"Grain particle size %",6,50,250,s=>s.GrainSize,(s,v)=>s with{GrainSize=v});
        AddFilterNote(card,"50% finer · 100% standard · 250% coarser. Particles grow with export resolution to keep a similar look at 1080p and 4K. Captured pixels stay unchanged.",6,72);
        // AddFilterButton only creates the control, so its caller places it in a row.
        rows.AddRow(null,AddFilterButton(card,"Reset grain only",ResetStudioGrain),gapBeforeDip:8);
        AddFilterNumber(card,"Halation · amount %",16,0,100,s=>s.HalationAmount,(s,v)=>s with{HalationAmount=v});
        AddFilterNumber(card,"Halation radius · px at 1080",6,2,40,s=>s.HalationRadius,(s,v)=>s with{HalationRadius=v});
        AddFilterNumber(card,"Bloom · amount %",6,0,100,s=>s.BloomAmount,(s,v)=>s with{BloomAmount=v});
        AddFilterNumber(card,"Bloom radius · px at 1080",6,4,80,s=>s.BloomRadius,(s,v)=>s with{BloomRadius=v});
        AddFilterNumber(card,"Highlight threshold · linear %",6,10,95,s=>s.HighlightThreshold,(s,v)=>s with{HighlightThreshold=v});
        AddFilterLutChoice(card,10);
        var importButton=AddFilterButton(card,"Import LUT…",ImportStudioFilterLut);
        var removeButton=AddFilterButton(card,"Remove LUT",()=>SetStudioFilters(_state.PostProcessing with{LutCube=null,LutName=string.Empty}));
        // Import and Remove share one evenly split row.
        rows.AddEvenRow([importButton,removeButton],2,8,null,18);
        // Long LUT names can wrap, so the rows are laid out again whenever the readout text changes.
        _filterLutName=AddFilterNote(card,FilterLutLabel(),gapBeforeDip:6,height:38);
        _filterLutName.TextChanged+=(_,_)=>rows.Apply(card.Width);
        AddFilterNumber(card,"LUT strength %",6,0,100,s=>s.LutAmount,(s,v)=>s with{LutAmount=v});
        var lutNote=AddFilterNote(card,"SDR 3D .cube only · size 2–33. Use LUTs made for sRGB display input; log/HDR LUTs need conversion first.",gapBeforeDip:8,height:56);
        var resetButton=AddFilterButton(card,"Reset filters",()=>SetStudioFilters(RecordingPostProcessingSettings.Default));
        rows.AddRow(null,resetButton,gapBeforeDip:16);
        rows.Apply(card.Width);
        return card;
    }
    private void AddFilterGrainChoice(Panel card,int gapBeforeDip)
    {
        var caption=AddInspectorCaption(card,"Grain texture");
        _filterGrainProfile=CreateChoice(_theme,0,0,StudioExportCardMinWidthDip,"Grain texture");
        _filterGrainProfile.Anchor=AnchorStyles.Top|AnchorStyles.Left;
        _filterGrainProfile.Items.AddRange(["Fine 16mm · density","Legacy · saved look"]);
        // Index 0 shows Fine16mmDensity. Any other saved profile is shown as the legacy entry at
        // index 1.
        _filterGrainProfile.SelectedIndex=_state.PostProcessing.GrainProfile==RecordingGrainProfile.Fine16mmDensity?0:1;
        _filterGrainProfile.SelectedIndexChanged+=(_,_)=>
        {
            // This is the reverse mapping: index 0 gives Fine16mmDensity, and any other index
            // gives LegacyGaussianAr.
            var profile=_filterGrainProfile.SelectedIndex==0
                ?RecordingGrainProfile.Fine16mmDensity
                :RecordingGrainProfile.LegacyGaussianAr;
            SetStudioFilters(_state.PostProcessing with{GrainProfile=profile});
        };
        card.Controls.Add(_filterGrainProfile);
        _filterRowLayout.AddRow(caption,_filterGrainProfile,gapBeforeDip:gapBeforeDip,captionMinimumHeightDip:FilterCaptionHeightDip);
    }
    private void AddFilterGrainPresetChoice(Panel card,int gapBeforeDip)
    {
        var caption=AddInspectorCaption(card,"Grain preset");
        _filterGrainPreset=CreateChoice(_theme,0,0,StudioExportCardMinWidthDip,"Grain preset");
        _filterGrainPreset.Anchor=AnchorStyles.Top|AnchorStyles.Left;
        _filterGrainPreset.Items.Add("Custom / Off");
        // "Custom / Off" sits at index 0, so preset i in RecordingGrainPresets.All appears at
        // index i+1. The Match result is shifted by one to match.
        _filterGrainPreset.Items.AddRange(RecordingGrainPresets.All.Select(preset=>preset.Name).ToArray());
        _filterGrainPreset.SelectedIndex=RecordingGrainPresets.Match(_state.PostProcessing)+1;
        _filterGrainPreset.SelectedIndexChanged+=(_,_)=>SelectStudioGrainPreset();
        card.Controls.Add(_filterGrainPreset);
        _filterRowLayout.AddRow(caption,_filterGrainPreset,gapBeforeDip:gapBeforeDip,captionMinimumHeightDip:FilterCaptionHeightDip);
    }
    private void SelectStudioGrainPreset()
    {
        if(_updatingStudioEditors||_restoringRecordingHistory||!_recordingEditingEnabled)return;
        // Shifting back by one gives the preset index. For example, item 2 applies All[1].
        // Choosing Custom gives -1, and a null combo also gives -1; both fall to
        // SynchronizeStudioFilterEditors, which reshows the editors from the current state.
        int index=(_filterGrainPreset?.SelectedIndex??0)-1;
        if(index>=0&&index<RecordingGrainPresets.All.Count)
        {
            // Any open history gesture is committed before the preset overwrites several grain
            // fields at once.
            CommitRecordingEditHistoryGesture();
            SetStudioFilters(RecordingGrainPresets.Apply(_state.PostProcessing,RecordingGrainPresets.All[index]));
        }
        else SynchronizeStudioFilterEditors();
    }
    private void ResetStudioGrain()
    {
        CommitRecordingEditHistoryGesture();
        SetStudioFilters(RecordingGrainPresets.Reset(_state.PostProcessing));
    }
    private void AddFilterLutChoice(Panel card,int gapBeforeDip)
    {
        var caption=AddInspectorCaption(card,"LUT preset");
        _filterLutPreset=CreateChoice(_theme,0,0,StudioExportCardMinWidthDip,"LUT preset");
        _filterLutPreset.Anchor=AnchorStyles.Top|AnchorStyles.Left;
        _filterLutPreset.Items.AddRange(["None","Imported / embedded LUT"]);
        _filterLutPreset.Items.AddRange(RecordingLutPresets.All.Select(preset=>preset.Name).ToArray());
        _filterLutPreset.SelectedIndex=FilterLutPresetIndex();
        _filterLutPreset.SelectedIndexChanged+=(_,_)=>SelectStudioFilterLutPreset();
        card.Controls.Add(_filterLutPreset);
        _filterRowLayout.AddRow(caption,_filterLutPreset,gapBeforeDip:gapBeforeDip,captionMinimumHeightDip:FilterCaptionHeightDip);
    }
    /// <summary>
    /// Returns 0 (None) when no cube is set. It returns i+2 when both the name and the cube text
    /// equal built-in preset i. Otherwise it returns 1 (Imported). For example, preset 0's cube
    /// saved under a different name yields 1.
    /// </summary>
    private int FilterLutPresetIndex()
    {
        if(_state.PostProcessing.LutCube is null)return 0;
        for(int i=0;i<RecordingLutPresets.All.Count;i++)
        {
            var preset=RecordingLutPresets.All[i];
            if(_state.PostProcessing.LutName==preset.Name&&_state.PostProcessing.LutCube==preset.Cube)return i+2;
        }
        return 1;
    }
    private void SelectStudioFilterLutPreset()
    {
        if(_updatingStudioEditors||_restoringRecordingHistory||!_recordingEditingEnabled)return;
        // This mirrors FilterLutPresetIndex. Index 1 (Imported) has no cube to apply, so it falls
        // to the resync branch along with any out-of-range index.
        int index=_filterLutPreset?.SelectedIndex??-1;
        if(index==0)SetStudioFilters(_state.PostProcessing with{LutCube=null,LutName=string.Empty});
        else if(index>=2&&index-2<RecordingLutPresets.All.Count)
        {
            var preset=RecordingLutPresets.All[index-2];
            SetStudioFilters(_state.PostProcessing with{LutCube=preset.Cube,LutName=preset.Name});
        }
        else SynchronizeStudioFilterEditors();
    }
    /// <summary>
    /// The number box and the slider share one read/write pair and both write through
    /// SetStudioFilters. The _filterNumbers and _filterSliders lists keep each control with its
    /// read delegate, so the controls can be refreshed from state.
    /// </summary>
    private void AddFilterNumber(Panel card,string label,int gapBeforeDip,int minimum,int maximum,Func<RecordingPostProcessingSettings,int> read,Func<RecordingPostProcessingSettings,int,RecordingPostProcessingSettings> write)
    {
        var caption=AddInspectorCaption(card,label);
        var editor=new Panel{Width=StudioExportCardMinWidthDip,Height=32,BackColor=_theme.Card};
        editor.SetThemeRole(RecordingThemeRole.Card);
        var number=CreateNumberBox(_theme,186,0,74);
        number.Dock=DockStyle.Right;
        // Minimum and Maximum are set before Value, so the initial value is checked against this
        // editor's range.
        number.Minimum=minimum;
        number.Maximum=maximum;
        number.Value=read(_state.PostProcessing);
        number.AccessibleName=label;
        // Focus enter and leave bracket typed changes into one history gesture.
        number.Enter+=(_,_)=>BeginRecordingEditHistoryGesture();
        number.Leave+=(_,_)=>CommitRecordingEditHistoryGesture();
        number.ValueChanged+=(_,_)=>SetStudioFilters(write(_state.PostProcessing,(int)number.Value));
        var slider=CreateFilterSlider(label,minimum,maximum,read,write);
        editor.Controls.Add(slider);
        // The slider is added before the number box. WinForms docks later-added controls first, so
        // the right-docked box takes its width and the Fill slider takes what is left.
        editor.Controls.Add(number);
        card.Controls.Add(editor);
        _filterRowLayout.AddRow(caption,editor,gapBeforeDip:gapBeforeDip,captionMinimumHeightDip:FilterCaptionHeightDip);
        _filterNumbers.Add((number,read));
        _filterSliders.Add((slider,read));
    }
    private ModernSlider CreateFilterSlider(string label,int minimum,int maximum,Func<RecordingPostProcessingSettings,int> read,Func<RecordingPostProcessingSettings,int,RecordingPostProcessingSettings> write)
    {
        var slider=new ModernSlider
        {
            Dock=DockStyle.Fill,
            Minimum=minimum,
            Maximum=maximum,
            Value=read(_state.PostProcessing),
            BackColor=_theme.Card,
            TrackColor=_theme.BorderControl,
            FillColor=_theme.AccentIndicator,
            ThumbColor=_theme.Text,
            FocusRingColor=_theme.FocusRing,
            AccessibleName=label+" slider"
        };
        // A drag opens a gesture on its first captured value change and commits when capture ends.
        // Changes made from code (_updatingStudioEditors) do not open a gesture, and keyboard
        // changes go straight to SetStudioFilters.
        slider.MouseCaptureChanged+=(_,_)=>
        {
            if(!slider.Capture)CommitRecordingEditHistoryGesture();
        };
        slider.ValueChanged+=(_,_)=>
        {
            if(slider.Capture&&!_updatingStudioEditors)BeginRecordingEditHistoryGesture();
            SetStudioFilters(write(_state.PostProcessing,slider.Value));
        };
        return slider;
    }
    private ModernTextLabel AddFilterNote(Panel card,string text,int gapBeforeDip,int height)
    {
        var note=new ModernTextLabel{Height=height,Text=text,ForeColor=_theme.MutedText,BackColor=_theme.Card,Font=CreateRecordingSecondaryFont(),AccessibleName=text};
        note.SetThemeRole(RecordingThemeRole.Card,RecordingThemeRole.MutedText);
        card.Controls.Add(note);
        // The note is registered in the layout with its fixed height and returned, so callers can
        // change its text later.
        _filterRowLayout.AddNote(note,gapBeforeDip,height);
        return note;
    }
    private ModernActionButton AddFilterButton(Panel card,string text,Action action)
    {
        var button=new ModernActionButton(_theme){Height=32,Text=text,AccessibleName=text};
        button.Click+=(_,_)=>action();
        card.Controls.Add(button);
        return button;
    }
    private async void ImportStudioFilterLut()
    {
        // The { } pattern matches only a non-null tuple, so a canceled or failed pick leaves the
        // LUT unchanged.
        if(await PickStudioLutAsync() is { } lut)SetStudioFilters(_state.PostProcessing with{LutCube=lut.Cube,LutName=lut.Name});
    }
    /// <summary>
    /// The modal dialog runs on the UI thread; reading and checking the file run on the thread
    /// pool. The size is checked before reading. The strict UTF-8 decoder throws on invalid bytes.
    /// Parse is only used to reject bad LUTs, and the raw text is what gets stored.
    /// </summary>
    private async Task<(string Cube,string Name)?> PickStudioLutAsync()
    {
        using var dialog=new OpenFileDialog{Filter="SDR 3D LUT (*.cube)|*.cube",Title="Import SDR color LUT",CheckFileExists=true};
        if(dialog.ShowDialog(this)!=DialogResult.OK)return null;
        try
        {
            string cube=await Task.Run(()=>
            {
                using var stream=new FileStream(dialog.FileName,FileMode.Open,FileAccess.Read,FileShare.Read);
                if(stream.Length>IntroImportMaximumBytes)throw new InvalidDataException("LUT files must be no larger than 2 MiB.");
                using var reader=new StreamReader(stream,new System.Text.UTF8Encoding(false,true),false);
                string text=reader.ReadToEnd();
                RecordingCubeLut.Parse(text);
                return text;
            },_editorLifetime.Token);
            // If the editor closed during the read, null is returned so no state is written.
            if(_closing||IsDisposed)return null;
            string name=Path.GetFileName(dialog.FileName);
            // The display name is cut to 160 characters. For example, a 200-character file name
            // keeps its first 160.
            return (cube,name[..Math.Min(name.Length,160)]);
        }
        catch(OperationCanceledException){}
        catch(Exception exception)
        {
            UiWorkJournal.Report("recording-lut-import",exception);
            if(!_closing&&!IsDisposed)MessageBox.Show(this,exception.Message,"Cannot import LUT",MessageBoxButtons.OK,MessageBoxIcon.Warning);
        }
        return null;
    }
    private string FilterLutLabel()
    {
        return _state.PostProcessing.LutCube is null?"No LUT selected":"Embedded: "+_state.PostProcessing.LutName;
    }
    private void SetStudioFiltersEnabled(bool enabled)
    {
        // The compare is ended before the card is disabled, so no held state remains while it
        // cannot be released through the button.
        if(!enabled)EndStudioFilterCompare();
        if(_filterInspectorCard is not null)_filterInspectorCard.Enabled=enabled;
    }
    private void SetStudioFilters(RecordingPostProcessingSettings settings)
    {
        // Returns if the settings equal the current ones, so unchanged values add no history entry
        // and queue no preview. The history mutation is recorded before _state is replaced.
        // Synchronizing editors afterwards lets linked controls, such as the slider and number
        // box, show the new value.
        if(_updatingStudioEditors||_restoringRecordingHistory||!_recordingEditingEnabled||settings==_state.PostProcessing)return;
        RecordRecordingEditMutation();
        _state=_state with{PostProcessing=settings};
        SynchronizeStudioFilterEditors();
        QueueStudioPreview();
        _status.Text=settings.Bypass ? "Filters bypassed · original look." : "Post-processing updated · original recording unchanged.";
    }
}
