/*
 * Builds the recording editor window and defines how it opens, closes and handles keys. The field
 * initializers create shared state: thread-safe buffer and bitmap pools, lock objects, a work
 * signal, a lifetime cancellation source, undo/redo stacks, timers and context menus. The
 * constructor first derives `_state` from the timeline analysis, an optional saved project and an
 * optional brand kit. It then builds the header, the preview and the inspector editors from that
 * state, and wires each editor's handlers only after its initial values are set. Once the window
 * is shown and its handle exists, the first preview is queued. Closing is deferred while a project
 * save or an export is running, and unsaved edits prompt the user before playback, export,
 * decoding and the menus are torn down. The key handler tries shortcuts in a fixed priority so
 * that focused text fields keep ordinary keystrokes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

#pragma warning disable CA1416
internal sealed partial class RecordingEditorForm : ModernChromeForm
{
    private readonly ContextMenuStrip _studioAudioTrackMenu = new ContextMenuStrip();
    private readonly Random _beautifyRandom = new Random();
    private BeautifyOptions _beautifyOptions = BeautifyOptions.All;
    private AppSettings _brandKitSettings = new AppSettings();
    private readonly List<CaptionCardRow> _captionRows = new List<CaptionCardRow>();
    private string _captionRowSignature = string.Empty;
    private DeviceFrameSettings _deviceDragFrom = DeviceFrameSettings.Off;
    private readonly List<Control> _videoBrowserControls = new List<Control>();
    private readonly List<Control> _videoPlateControls = new List<Control>();
    private readonly List<Control> _videoFreeControls = new List<Control>();
    private VideoDeviceRow[] _videoDeviceRows = Array.Empty<VideoDeviceRow>();
    private readonly List<Control> _videoDeviceControls = new List<Control>();
    private readonly List<Control> _tilt3DCardControls = new List<Control>();
    private Bitmap[] _videoDeviceAngleThumbnails = Array.Empty<Bitmap>();
    private SolidBrush[] _videoDeviceColourBrushes = Array.Empty<SolidBrush>();
    private string _studioExportTitle = string.Empty;
    /// <summary>
    /// Each entry pairs a post-processing number editor with a function that reads its integer from
    /// a RecordingPostProcessingSettings value, so every editor can be refreshed from one settings
    /// object.
    /// </summary>
    private readonly List<(ModernNumberBox Editor, Func<RecordingPostProcessingSettings, int> Read)> _filterNumbers
        = new List<(ModernNumberBox, Func<RecordingPostProcessingSettings, int>)>();
    private readonly List<(ModernSlider Slider, Func<RecordingPostProcessingSettings, int> Read)> _filterSliders
        = new List<(ModernSlider, Func<RecordingPostProcessingSettings, int>)>();
    /// <summary>
    /// ConcurrentBag lets any thread return a buffer here and any thread take one, with no extra
    /// lock.
    /// </summary>
    private readonly ConcurrentBag<byte[]> _previewOverlayPool = new ConcurrentBag<byte[]>();
    private readonly Stopwatch _playbackClock = new Stopwatch();
    private readonly object _previewSync = new object();
    private readonly object _presentationSync = new object();
    private readonly ConcurrentBag<Bitmap> _previewBitmapPool = new ConcurrentBag<Bitmap>();
    private readonly ConcurrentBag<byte[]> _previewPixelPool = new ConcurrentBag<byte[]>();
    /// <summary>
    /// Created unsignaled; each Set releases a single waiting thread, and the event then resets
    /// itself.
    /// </summary>
    private readonly System.Threading.AutoResetEvent _previewWorkSignal
        = new System.Threading.AutoResetEvent(false);
    /// <summary>
    /// Cancelled when the form really closes, so anything holding its token sees the editor's
    /// lifetime end.
    /// </summary>
    private readonly System.Threading.CancellationTokenSource _editorLifetime
        = new System.Threading.CancellationTokenSource();
    private readonly List<Control> _studioCaptionButtons = new List<Control>();
    private readonly ContextMenuStrip _studioAddMenu = new ContextMenuStrip();
    private readonly ContextMenuStrip _studioMoreMenu = new ContextMenuStrip();
    private readonly List<int> _studioTimelineBarDividers = new List<int>();
    private int _studioTransportTimeWidthDip = 64;
    private int _studioModeIndicatorWidthDip = 160;
    private readonly List<IntroInspectorRow> _introRows = new List<IntroInspectorRow>();
    private string _introRowSignature = string.Empty;
    private string[][] _introGalleryIds = Array.Empty<string[]>();
    private int _introStyleLibraryVersion = -1;
    private ModernSwatchGrid[] _introGalleries = Array.Empty<ModernSwatchGrid>();
    private readonly UiPaintCache _introTilePaint = new UiPaintCache();
    private VideoLightRow[] _videoLightRows = Array.Empty<VideoLightRow>();
    private readonly Dictionary<StudioLookChipKind, StudioLookChip> _studioLookChips
        = new Dictionary<StudioLookChipKind, StudioLookChip>();
    private Panel[] _studioPopoverCards = Array.Empty<Panel>();
    private float _studioPopoverOpacity = 1f;
    private SketchStyle _sketchDefaults = SketchStyle.Default;
    private SketchRow[] _sketchRows = Array.Empty<SketchRow>();
    private readonly List<Control> _sketchRowControls = new List<Control>();
    private readonly UiPaintCache _studioPaintCache = new UiPaintCache();
    private readonly Font _studioMenuChoiceFont = AppTypography.CreateChoice(9.75f, GraphicsUnit.Point);
    private readonly HashSet<string> _studioBusyReasons = new HashSet<string>();
    /// <summary>
    /// A Windows Forms timer raises Tick on the UI thread, here at most every 140 ms while it runs.
    /// </summary>
    private readonly System.Windows.Forms.Timer _captionTextRecompositionTimer = new System.Windows.Forms.Timer
    {
        Interval = 140
    };
    private int _zoomFocusIndicatorWidth = 188;
    private int _studioInspectorLayoutWidth = -1;
    private int _studioTimelineScalePercent = 100;
    private readonly object _studioCameraEvaluatorCacheSync = new object();
    private readonly List<StudioCameraEvaluatorCacheEntry> _studioCameraEvaluatorCache
        = new List<StudioCameraEvaluatorCacheEntry>();
    /// <summary>
    /// The most recent snapshot sits on top of each stack, so undo and redo always act on the
    /// latest entry first.
    /// </summary>
    private readonly Stack<RecordingEditHistorySnapshot> _recordingUndo
        = new Stack<RecordingEditHistorySnapshot>();
    private readonly Stack<RecordingEditHistorySnapshot> _recordingRedo
        = new Stack<RecordingEditHistorySnapshot>();
    private bool _recordingEditingEnabled = true;
    private readonly List<Action> _studioMetricAppliers = new List<Action>();
    /// <summary>
    /// Fires 450 ms after being started, on the UI thread.
    /// </summary>
    private readonly System.Windows.Forms.Timer _tilt3DWheelCommit = new System.Windows.Forms.Timer { Interval = 450 };
    private Tilt3DVideoRow[] _tilt3DVideoRows = Array.Empty<Tilt3DVideoRow>();
    private int _transitionRowsKey = -1;
    /// <summary>
    /// Ordinal comparison matches keys by exact characters, so it is case-sensitive and
    /// culture-independent.
    /// </summary>
    private readonly Dictionary<string, Bitmap> _transitionMenuPosters
        = new Dictionary<string, Bitmap>(StringComparer.Ordinal);
    private readonly List<Control> _webcamOwnLutRows = new List<Control>();
    private readonly List<(ModernNumberBox Editor, Func<RecordingWebcamLayer, int> Read)> _webcamNumbers
        = new List<(ModernNumberBox, Func<RecordingWebcamLayer, int>)>();
    private readonly List<(ModernSlider Slider, Func<RecordingWebcamLayer, int> Read)> _webcamSliders
        = new List<(ModernSlider, Func<RecordingWebcamLayer, int>)>();
    private readonly ContextMenuStrip _studioWebcamTrackMenu = new ContextMenuStrip();
    private readonly ContextMenuStrip _studioZoomTrackMenu = new ContextMenuStrip();
    private string _studioZoomSection = "zoom";
    private IReadOnlyList<RecordingTimelineZoomKeyframe> _zoomSuggestionPlan
        = Array.Empty<RecordingTimelineZoomKeyframe>();
    /// <summary>
    /// Matches the sensitivity the constructor uses when it has to analyze the recording itself.
    /// </summary>
    private RecordingAutoZoomSensitivity _autoZoomSensitivity = RecordingAutoZoomSensitivity.Balanced;

    /// <summary>
    /// The order of steps matters here: `_state` has to be complete before any editor is created,
    /// because the editors take their initial values from it. The `theme` parameter is overwritten
    /// with the studio palette, so every later use of `theme` in this body sees that palette.
    /// Handlers are attached only after the initial values are set.
    /// </summary>
    public RecordingEditorForm(
        RecordingEditSourceInfo source,
        EditorThemePalette theme,
        EditorThemePreference themePreference,
        RecordingQualityPreset defaultOutputQuality = RecordingQualityPreset.High,
        RecordingResolutionPreset defaultOutputResolution = RecordingResolutionPreset.Source,
        RecordingEditProjectDocument? initialProject = null,
        string? initialProjectPath = null,
        RecordingEditTimelineAnalysis? timelineAnalysis = null,
        (BrandKit Kit, byte[]? Logo)? startingBrand = null)
    {
        // A null source or theme throws before any event subscription is made, so a failed
        // construction leaves nothing attached to the static appearance event.
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _studioBaseTheme = theme ?? throw new ArgumentNullException(nameof(theme));
        // `_studioBaseTheme` keeps the palette exactly as passed in, for example for the
        // unsaved-edits dialog. `_theme` and the local `theme` hold the derived studio palette.
        _theme = theme = StudioPalette(theme);
        _themePreference = themePreference;
        EditorThemePalette.AppearanceChanged += ApplyThemePreferenceChange;
        // AppearanceChanged is static, so the form is removed from it on close; otherwise the
        // event would keep a reference to a closed form.
        FormClosed += (_, _) => EditorThemePalette.AppearanceChanged -= ApplyThemePreferenceChange;
        // With no analysis supplied, the recording is analyzed here, synchronously and at Balanced
        // sensitivity, before the form appears.
        _timelineAnalysis = timelineAnalysis
            ?? RecordingEditTimelineAnalyzer.Analyze(source, RecordingAutoZoomSensitivity.Balanced);
        // Every analysis result is folded into the fresh state, including discontinuity times in
        // 100-nanosecond units. The default output resolution and quality are applied last.
        RecordingEditState initialState = RecordingEditState.Create(source)
            .WithTimelineAnalysis(
                _timelineAnalysis.SmartZoomSuggestions,
                _timelineAnalysis.CommandKeyEventCount,
                _timelineAnalysis.SourceBounds,
                _timelineAnalysis.CursorSamples,
                _timelineAnalysis.MouseClickEvents,
                _timelineAnalysis.BakedPresentation,
                _timelineAnalysis.PresentationIntent,
                _timelineAnalysis.CommandKeyEvents)
            .WithTemporalHistoryResetTimestamps(
                _timelineAnalysis.DiscontinuityMediaTimes100Nanoseconds)
            .WithVideoOutput(defaultOutputResolution, defaultOutputQuality);
        // A saved project is applied over the fresh state; without a project the fresh state is
        // used unchanged.
        _state = initialProject?.ApplyTo(initialState) ?? initialState;
        // A recording opened cold from a Brand Kit takes the kit as destination
        // defaults. A project reopened with its own choices already stored is left alone.
        if (initialProject == null && startingBrand.HasValue)
        {
            (BrandKit kit, byte[]? logo) = startingBrand.Value;
            _state = BrandKits.ToRecording(kit, _state, logo);
            // The kit's caption colours are kept in a field of their own rather than in `_state`.
            _brandCaptionColors = BrandKits.CaptionColorsOf(kit);
        }
        // A null, empty or whitespace path means there is no project file. Any other path is made
        // absolute, and the status text below depends on whether one is set.
        _recordingProjectPath = string.IsNullOrWhiteSpace(initialProjectPath)
            ? null
            : Path.GetFullPath(initialProjectPath);
        Text = "GaldaVio Pro — Recording editor";
        StartPosition = FormStartPosition.Manual;
        // Captured once, so the window sizes and clamps against the screen under the mouse when
        // the editor opens.
        Screen openScreen = Screen.FromPoint(Cursor.Position);
        StudioMetrics(() =>
        {
            // Once the window handle exists, the working area of the screen the form is actually
            // on is used; before that, the opening screen's working area is used.
            Rectangle work = IsHandleCreated
                ? Screen.FromHandle(Handle).WorkingArea
                : openScreen.WorkingArea;
            // The scaled 1024×640 minimum is capped by the working area. For example, if
            // StudioPx(1_024) returns 1,536 on a 1,366-pixel-wide work area, the minimum width
            // becomes 1,366, so the minimum never exceeds the screen.
            MinimumSize = new Size(
                Math.Min(StudioPx(1_024), work.Width),
                Math.Min(StudioPx(640), work.Height));
        });
        // Starts at a scaled 1400×850 and is then clamped to the opening screen's working area.
        ClientSize = new Size(StudioPx(1_400), StudioPx(850));
        DpiLayout.ClampToWorkingArea(this, openScreen);
        BackColor = theme.ShellBottom;
        ForeColor = theme.Text;
        Font = CreateRecordingBodyFont();
        // With KeyPreview set, the form's KeyDown handler sees keys before the focused control
        // does. That is why the handler has to check for text focus itself.
        KeyPreview = true;

        // Shows only the file name. AutoEllipsis truncates long names instead of wrapping them.
        ModernTextLabel title = new ModernTextLabel
        {
            Left = StudioPopoverBeakWidthDip,
            Top = 16,
            Width = 820,
            Height = 26,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            Text = Path.GetFileName(source.FilePath),
            Font = CreateRecordingWindowHeadingFont(),
            ForeColor = theme.Text,
            BackColor = theme.PanelBottom,
            AutoEllipsis = true
        };
        RecordingThemeRoles.SetThemeRole(title, RecordingThemeRole.PanelBottom, RecordingThemeRole.Text);
        ModernTextLabel metadata = new ModernTextLabel
        {
            Left = StudioPopoverBeakWidthDip,
            Top = 46,
            Width = 820,
            Height = FilterCaptionHeightDip,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            Text = BuildMetadataText(source, _timelineAnalysis),
            Font = CreateRecordingSecondaryFont(),
            ForeColor = theme.MutedText,
            BackColor = theme.PanelBottom,
            AutoEllipsis = true
        };
        RecordingThemeRoles.SetThemeRole(metadata, RecordingThemeRole.PanelBottom, RecordingThemeRole.MutedText);

        // Zoom size mode scales the frame to fit while keeping its aspect ratio.
        _preview = new RecordingEditorPreviewBox
        {
            Left = StudioPopoverBeakWidthDip,
            Top = 82,
            Width = 944,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            BackColor = theme.CanvasTop,
            SizeMode = PictureBoxSizeMode.Zoom,
            AccessibleName = "Recording preview"
        };
        _preview.GpuAvailabilityChanged += OnPreviewGpuAvailabilityChanged;
        // Every change in the preview's client size republishes the display size.
        _preview.ClientSizeChanged += (_, _) => PublishPreviewDisplaySize();
        _position = new RecordingEditorMotionLabel(theme, true)
        {
            Left = StudioPopoverBeakWidthDip,
            Top = 634,
            Width = 110,
            Height = StudioPopoverBeakWidthDip,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
            Text = "00:00.000",
            ForeColor = theme.MutedText,
            BackColor = theme.PanelBottom
        };
        RecordingThemeRoles.SetThemeRole(_position, RecordingThemeRole.PanelBottom, RecordingThemeRole.MutedText);
        (ModernNumberBox start, ModernNumberBox end) = CreateTrimInspectorEditors(theme);
        _trimStart = start;
        _trimEnd = end;
        // Runs before the trim editors are wired below, so the handlers are not yet attached when
        // the initial values are written.
        SynchronizeInitialTrimEditors();
        (ModernChoice blurQuality, ModernChoice blurShutter) =
            CreateMotionInspectorEditors(theme);
        _motionBlurQuality = blurQuality;
        _motionBlurShutter = blurShutter;
        _smartZoom = CreateToggle(theme, "Automatic smart zoom", 792, 600, 170);
        _smartZoom.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        _smartZoom.Checked = _state.SmartZoomEnabled;
        // The toggle is usable only when the camera track has at least one keyframe. Its checked
        // state mirrors `_state`.
        _smartZoom.Enabled = _state.CameraTrack.Keyframes.Count > 0;
        _smartZoom.AccessibleName = "Apply automatic smart zoom suggestions during export";
        WireTrimInspectorEditors();
        WireMotionInspectorEditors();
        _status = new RecordingEditorMotionLabel(theme, false)
        {
            Left = StudioPopoverBeakWidthDip,
            Top = 704,
            Width = 500,
            Height = 30,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            Text = BuildInitialStatus(_timelineAnalysis),
            ForeColor = theme.Text,
            BackColor = theme.PanelBottom,
            AutoEllipsis = true
        };
        RecordingThemeRoles.SetThemeRole(_status, RecordingThemeRole.PanelBottom, RecordingThemeRole.Text);
        _smartZoom.CheckedChanged += (_, _) =>
        {
            // Programmatic changes, made while editors are synced from state or while history is
            // restored, must not record an undo step or change `_state` a second time.
            if (_updatingStudioEditors || _restoringRecordingHistory)
            {
                return;
            }

            // Called before `_state` changes, so whatever it captures reflects the state before
            // the toggle.
            RecordRecordingEditMutation();
            _state = _state.WithCameraTrackEnabled(_smartZoom.Checked);
            UpdateStudioTimelineFromState();
            QueueStudioPreview();
            // CountText chooses the singular or plural label from the keyframe count. The
            // motion-blur remark is appended only when blur is on while smart zoom is on.
            _status.Text = _state.SmartZoomEnabled
                ? "Smart zoom on • " + CountText(
                          _state.CameraTrack.Keyframes.Count,
                          "zoom keyframe",
                          "zoom keyframes") + "." + (_state.MotionBlur.Enabled
                              ? " Motion blur remains enabled; preview uses a reduced camera-blur pass."
                              : string.Empty)
                : "Timeline zooms are off. The original recording remains unchanged.";
        };
        (ModernToggle mute, ModernNumberBox volume, ModernToggle mono, ModernChoice edgeFade) =
            CreateAudioInspectorEditors(theme);
        _audioMute = mute;
        _audioVolume = volume;
        _audioMono = mono;
        _audioEdgeFade = edgeFade;
        _audioVoiceCleanup = CreateVoiceCleanupChoice(theme);
        WireAudioInspectorEditors();
        (ModernChoice quality, ModernChoice resolution, ModernChoice frameRate) =
            CreateOutputInspectorEditors(theme);
        _outputQuality = quality;
        _outputResolution = resolution;
        _outputFrameRate = frameRate;
        WireOutputInspectorEditors();
        _export = new ModernActionButton(theme, false)
        {
            Left = 650,
            Top = 700,
            Width = 146,
            Height = 36,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
            Text = "Original recording",
            AccessibleName = "Keep the original recording unchanged and close the editor"
        };
        // Sets the save intent to KeepOriginal and turns off the unsaved-edits prompt before
        // closing, so this button leaves without asking.
        _export.Click += (_, _) =>
        {
            _state = _state.WithSaveIntent(RecordingEditSaveIntent.KeepOriginal);
            _allowCloseWithUnsavedEdits = true;
            Close();
        };
        _save = new ModernActionButton(theme, true)
        {
            Left = 808,
            Top = 700,
            Width = 154,
            Height = 36,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
            Text = "Export",
            AccessibleName = "Export edited video to a new MP4 file",
            ForeColor = theme.AccentText
        };
        RecordingThemeRoles.SetThemeRole(_save, null, RecordingThemeRole.AccentText);
        _save.Click += async (_, _) =>
        {
            // The same button both starts and cancels an export. While a cancellation source
            // exists, a click cancels the running export instead of starting a second one.
            if (_activeExportCancellation is not null)
            {
                CancelActiveExport();
                return;
            }
            // ConfigureAwait(true) resumes on the UI thread, so code after the await may touch
            // controls.
            await ExportEditedCopyAsync().ConfigureAwait(true);
        };

        // The layout is built only after every editor and button above has been created.
        BuildStudioEditorLayout(title, metadata);
        // The trim is passed as a lambda, so the timeline reads the current trim each time instead
        // of a copy taken now.
        _studioTimeline?.ConfigureSourceRange(
            _source.Duration100Nanoseconds,
            () => _state.Trim);
        UpdateStudioTimelineFromState();

        // Enter triggers Export whenever the focused control does not consume the key itself.
        AcceptButton = _save;
        // Replaces the analysis-based status with a note naming the project file that was opened.
        if (_recordingProjectPath is not null)
        {
            _status.Text = "Opened editable video project • "
                + Path.GetFileName(_recordingProjectPath)
                + ".";
        }
        ApplyModernChrome(
            theme,
            "GaldaVio Pro — Recording editor",
            isDialog: true);
        EnableGlassBackdrop();
        AeroGlass.ApplyGlassTree(this, null, control => control == _preview);
        _systemThemeRefreshSubscription = new SystemThemeRefreshSubscription(
            this,
            ApplyRecordingEditorTheme);
        // The theme subscription is released when the form is disposed, and the field is cleared
        // so it is not disposed twice.
        Disposed += (_, _) =>
        {
            _systemThemeRefreshSubscription?.Dispose();
            _systemThemeRefreshSubscription = null;
        };
        Shown += RecordingEditorShown;
        FormClosing += RecordingEditorFormClosing;
        KeyDown += RecordingEditorKeyDown;
    }
    private void RecordingEditorShown(object? sender, EventArgs eventArgs)
        => QueueInitialPreview();
    /// <summary>
    /// The flag makes this run only once, even if both Shown and HandleCreated call it. It also
    /// waits for a handle to exist, then queues position 0 and cancels any preview work already in
    /// flight.
    /// </summary>
    internal void QueueInitialPreview()
    {
        if (_initialPreviewQueued || !IsHandleCreated)
        {
            return;
        }

        _initialPreviewQueued = true;
        QueuePreview(0, cancelInFlight: true);
    }

    /// <summary>
    /// If the handle already exists, the preview is queued now; otherwise it is queued when the
    /// handle is created.
    /// </summary>
    internal void QueueInitialPreviewOnHandleCreated()
    {
        if (IsHandleCreated)
        {
            QueueInitialPreview();
            return;
        }
        HandleCreated += (_, _) => QueueInitialPreview();
    }

    private void RecordingEditorFormClosing(object? sender, FormClosingEventArgs eventArgs)
    {
        // While a project save is running, the close is refused. The flag records that the form
        // should close once the save finishes.
        if (_savingProject)
        {
            eventArgs.Cancel = true;
            _closeAfterProjectSave = true;
            return;
        }
        // The compare view is ended and any gesture still in progress is committed before the
        // unsaved-edits check, so that gesture counts as an edit.
        EndStudioFilterCompare();
        CommitRecordingEditHistoryGesture();

        // A running export blocks the close and is cancelled. The user then has to close the
        // window again.
        if (_activeExportCancellation is not null)
        {
            eventArgs.Cancel = true;
            CancelActiveExport();
            return;
        }
        if (!_allowCloseWithUnsavedEdits && HasUnsavedRecordingEdits())
        {
            DialogResult choice = RecordingUnsavedEditsDialog.Show(this, _studioBaseTheme);
            if (choice == DialogResult.Cancel)
            {
                eventArgs.Cancel = true;
                return;
            }
            // Yes cancels this close and exports. The form closes afterwards only if the export
            // reports success, so a failed or cancelled export keeps the editor open.
            if (choice == DialogResult.Yes)
            {
                eventArgs.Cancel = true;
                // BeginInvoke runs the export after this handler has returned. The async lambda is
                // fire-and-forget, so any failure stays inside ExportEditedCopyAsync.
                BeginInvoke(new Action(async () =>
                {
                    if (await ExportEditedCopyAsync().ConfigureAwait(true))
                    {
                        _allowCloseWithUnsavedEdits = true;
                        Close();
                    }
                }));
                return;
            }
            // Any other answer discards the edits and lets the close go ahead.
            _allowCloseWithUnsavedEdits = true;
        }
        // Teardown happens only on a close that goes ahead. Setting `_closing` and cancelling the
        // lifetime token come first, so background work sees the shutdown before playback, export
        // and decoding are stopped. The playback button is not updated because the window is going
        // away.
        _closing = true;
        _editorLifetime.Cancel();
        StopPlayback(updateButton: false);
        CancelActiveExport();
        CancelPreviewDecode();
        _studioToolTip?.Dispose();
        _studioMoreMenu.Dispose();
        _studioAddMenu.Dispose();
        _studioZoomTrackMenu.Dispose();
        _studioWebcamTrackMenu.Dispose();
        _studioAudioTrackMenu.Dispose();
    }

    private void RecordingEditorKeyDown(object? sender, KeyEventArgs eventArgs)
    {
        // Escape first ends a held filter comparison, ahead of every other shortcut.
        if (_filterCompareHeld && eventArgs.KeyCode == Keys.Escape)
        {
            EndStudioFilterCompare();
            eventArgs.Handled = true;
            eventArgs.SuppressKeyPress = true;
            return;
        }
        if (TryHandleRecordingEscape(eventArgs))
        {
            return;
        }
        if (TryHandleRecordingProjectShortcut(eventArgs))
        {
            return;
        }
        // A bare Space is always consumed at this point. It toggles playback unless the user is
        // typing, so it never reaches the shortcuts below.
        if (eventArgs.Modifiers == Keys.None && eventArgs.KeyCode == Keys.Space)
        {
            if (!IsStudioTypingFocused())
            {
                TogglePlayback();
                eventArgs.Handled = true;
                eventArgs.SuppressKeyPress = true;
            }
            return;
        }
        // Every shortcut below is skipped while a text, number or choice field has focus. Undo, C,
        // V, T, Delete and Ctrl+B then reach the field instead. Escape and project shortcuts are
        // handled above this check, so they still work while typing.
        if (IsStudioTextEntryFocused())
        {
            return;
        }
        if (TryHandleRecordingHistoryShortcut(eventArgs))
        {
            return;
        }
        if (TryNudgeSelectedStudioCaption(eventArgs))
        {
            eventArgs.Handled = true;
            eventArgs.SuppressKeyPress = true;
            return;
        }
        if (eventArgs.KeyCode == Keys.Delete && HasDeletableStudioTimelineSelection())
        {
            DeleteSelectedStudioTimelineItem();
            // In Windows Forms, setting SuppressKeyPress also sets Handled.
            eventArgs.SuppressKeyPress = true;
            return;
        }
        if (eventArgs.Modifiers == Keys.None && eventArgs.KeyCode == Keys.C)
        {
            // A bare C toggles the cut tool on and off.
            SetStudioCutToolActive(!_studioCutToolActive);
            eventArgs.SuppressKeyPress = true;
            return;
        }
        if (eventArgs.Modifiers == Keys.None && eventArgs.KeyCode == Keys.V)
        {
            SelectStudioPointerTool();
            eventArgs.SuppressKeyPress = true;
            return;
        }
        if (TryHandleTimelineScaleShortcut(eventArgs))
        {
            return;
        }
        if (eventArgs.Modifiers == Keys.None && eventArgs.KeyCode == Keys.T)
        {
            AddStudioCaptionAtCurrentTime();
            eventArgs.SuppressKeyPress = true;
            return;
        }
        if (IsCutAtPlayheadShortcut(eventArgs))
        {
            CutStudioTimelineAtPlayhead();
            eventArgs.SuppressKeyPress = true;
            return;
        }
        // Ctrl+Shift+E clicks Export, so during an export it cancels that export, just as a mouse
        // click would.
        if (eventArgs.Control && eventArgs.Shift && !eventArgs.Alt &&
            eventArgs.KeyCode == Keys.E)
        {
            _save.PerformClick();
            eventArgs.SuppressKeyPress = true;
        }
    }

    /// <summary>
    /// Switches the cut tool off first when it is active, then selects the pointer mode.
    /// </summary>
    private void SelectStudioPointerTool()
    {
        if (_studioCutToolActive)
        {
            SetStudioCutToolActive(false);
        }
        SetStudioToolMode(RecordingEditorToolMode.Select);
    }

    private bool TryHandleRecordingHistoryShortcut(KeyEventArgs eventArgs)
    {
        // Only Ctrl on its own counts. Ctrl+Shift+Z and Ctrl+Alt+Z are not treated as history
        // shortcuts here.
        if (!eventArgs.Control || eventArgs.Shift || eventArgs.Alt)
        {
            return false;
        }
        switch (eventArgs.KeyCode)
        {
            case Keys.Z:
                UndoRecordingEdit();
                break;
            case Keys.Y:
                RedoRecordingEdit();
                break;
            default:
                return false;
        }
        eventArgs.Handled = true;
        eventArgs.SuppressKeyPress = true;
        return true;
    }

    private bool TryHandleTimelineScaleShortcut(KeyEventArgs eventArgs)
    {
        // Accepts no modifier, or Shift alone. Plus and Add step the scale up by one, Minus and
        // Subtract step it down by one, and Oem5 sets the scale directly instead of stepping.
        if (eventArgs.Modifiers is not (Keys.None or Keys.Shift) ||
            eventArgs.KeyCode is not (Keys.Oemplus or Keys.Add or Keys.OemMinus or Keys.Subtract or Keys.Oem5))
        {
            return false;
        }
        if (eventArgs.KeyCode == Keys.Oem5)
        {
            SetStudioTimelineScale(RecordingHistoryLimit);
        }
        else
        {
            StepStudioTimelineScale(eventArgs.KeyCode is Keys.Oemplus or Keys.Add ? 1 : -1);
        }
        eventArgs.SuppressKeyPress = true;
        return true;
    }

    /// <summary>
    /// Matches Ctrl+B exactly; Shift or Alt added to it makes it no match.
    /// </summary>
    private static bool IsCutAtPlayheadShortcut(KeyEventArgs eventArgs)
        => eventArgs.Control && !eventArgs.Shift && !eventArgs.Alt
            && eventArgs.KeyCode == Keys.B;

    /// <summary>
    /// Walks from the active control up through its parents. Focus anywhere inside a number box or
    /// choice, such as an inner edit box, therefore counts as text entry.
    /// </summary>
    private bool IsStudioTextEntryFocused()
    {
        for (Control? focused = ActiveControl; focused is not null; focused = focused.Parent)
        {
            if (focused is TextBoxBase or ModernTextField or ModernNumberBox or ModernChoice)
            {
                return true;
            }
        }
        return false;
    }
}
