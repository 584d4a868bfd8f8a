/*
 * Holds the state and layout constants that the recording editor window's methods share. The
 * static constructor sets the type-wide GpuScenesDisabled flag. The fields are instance state,
 * grouped by feature: audio, playback and preview, the studio layout and timeline, the export
 * card, popovers, filters, subtitles and transcript, device frames, canvas, cursor, output,
 * redaction, shortcuts, sketches, trim, zoom, intro, tilt, transitions and webcam. Each open
 * editor window therefore keeps its own copy. Timestamps and durations whose names end in
 * 100Nanoseconds count 100-nanosecond ticks, and most layout sizes carry a Dip suffix for
 * device-independent pixels.
 */
using System.Text.Json;
using GaldaVio.Core;
using GaldaVio.Imaging;
using SkiaSharp;
using WinFormsKeys = System.Windows.Forms.Keys;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm : ModernChromeForm
{
    /// <summary>
    /// Runs once, before the first instance is created or any static member is used, so every
    /// editor window starts with GpuScenesDisabled already true. A static constructor can only
    /// assign static members, so the flag is shared by all instances rather than set per window.
    /// </summary>
    static RecordingEditorForm()
    {
        GpuScenesDisabled = true;
    }

    private RecordingAspectReframeTrack _aspectGuideTrack;
    /// <summary>
    /// A value tuple compares element by element with Equals, so two keys are equal only when all
    /// five parts are. Cursor and Camera are typed object, so their equality is whatever their
    /// runtime types define, and Canvas may be null on either side.
    /// </summary>
    private (object Cursor, object Camera, RecordingCanvasEditSettings? Canvas, RecordingOutputAspect Aspect, RecordingTrimRange Trim) _aspectGuideKey;

    /// <summary>
    /// These readonly control fields are assigned once during construction and keep the same
    /// instance for the life of the form, while their values can still change.
    /// </summary>
    private readonly ModernToggle _audioMute;
    private readonly ModernNumberBox _audioVolume;
    private readonly ModernToggle _audioMono;
    private readonly ModernChoice _audioEdgeFade;
    private readonly ModernChoice _audioVoiceCleanup;
    /// <summary>
    /// Nullable, so "no warm-up started" is a distinct state from any Task, whether running or
    /// completed.
    /// </summary>
    private Task? _voiceCleanupWarmup;
    private Panel _audioInspectorCard;
    private InspectorRowLayout _audioRowLayout;
    /// <summary>
    /// The nullable waveform field alone cannot tell "not read yet" from "read and came back null".
    /// The separate bool and the pending task can hold those states apart.
    /// </summary>
    private RecordingAudioWaveform? _studioAudioWaveform;
    private bool _studioAudioWaveformRead;
    private Task? _studioAudioWaveformTask;
    /// <summary>
    /// A nullable bool has three states, so "not yet known" stays distinct from both true and
    /// false.
    /// </summary>
    private bool? _studioHasVoiceStems;

    private readonly RecordingEditSourceInfo _source;
    private EditorThemePalette _theme;
    private EditorThemePreference _themePreference;
    private SystemThemeRefreshSubscription? _systemThemeRefreshSubscription;
    /// <summary>
    /// Readonly fixes which analysis object the window uses from construction onward. It does not
    /// stop that object's own contents from changing.
    /// </summary>
    private readonly RecordingEditTimelineAnalysis _timelineAnalysis;
    private readonly RecordingEditorPreviewBox _preview;
    private readonly ModernToggle _smartZoom;
    private readonly RecordingEditorMotionLabel _position;
    private readonly RecordingEditorMotionLabel _status;
    private RecordingPlaybackButton _playPause;
    private readonly ModernActionButton _save;
    private readonly ModernActionButton _export;
    private MotionFrameClock? _playbackFrameClock;
    private PreviewPresentation? _pendingPresentation;
    private bool _presentationPosted;
    /// <summary>
    /// Volatile makes a write on one thread visible to reads on another without a lock. It does not
    /// make a read-then-write sequence atomic.
    /// </summary>
    private volatile bool _previewGpuFrames;
    /// <summary>
    /// CancellationTokenSource implements IDisposable. Each of these nullable fields holds at most
    /// one live source at a time.
    /// </summary>
    private CancellationTokenSource? _activeExportCancellation;
    private RecordingEditorPlaybackSession? _mediaPlayback;
    private Task? _previewWorkerTask;
    private RecordingEditState _state;
    private Bitmap? _previewBitmap;
    private CancellationTokenSource? _previewDecodeCancellation;
    private long _pendingPreviewTimestamp;
    private long _playbackAnchorTimestamp;
    /// <summary>
    /// Nullable, so "no stop timestamp" differs from a stop at timestamp zero.
    /// </summary>
    private long? _playbackStopProjectTimestamp100Nanoseconds;
    /// <summary>
    /// A long of 100-nanosecond ticks covers about 29,227 years: 9,223,372,036,854,775,807 ticks
    /// divided by 10,000,000 per second. Project timestamps cannot overflow in practice.
    /// </summary>
    private long _currentProjectTimestamp100Nanoseconds;
    /// <summary>
    /// Plain int counters. Incrementing past 2,147,483,647 in an unchecked context wraps to a
    /// negative value.
    /// </summary>
    private int _previewGeneration;
    private int _previewMinimumApplyGeneration;
    private bool _previewShowsEveryFrame;
    private bool _previewWorkerStarted;
    private bool _pendingPreviewRequiresSeek;
    private bool _playbackActive;
    private bool _usingMediaPlaybackClock;
    private bool _allowCloseWithUnsavedEdits;
    private bool _savingProject;
    private bool _closeAfterProjectSave;
    /// <summary>
    /// Volatile for the same cross-thread visibility as the GPU-frames flag. A write made on the UI
    /// thread is seen by reads on any other thread.
    /// </summary>
    private volatile bool _closing;
    private bool _editorResourcesDisposed;
    private bool _preparingPlayback;
    private int _playbackStartGeneration;
    private Task<RecordingEditorPlaybackSession>? _audioPreparationTask;
    private string? _recordingProjectPath;
    private string? _editedAudioPreviewPath;
    private string _editedAudioPreviewSignature = string.Empty;
    private string? _mediaPlaybackSourcePath;
    private bool _initialPreviewQueued;

    // —————————————————————————— Studio editor (1.5) ——————————————————————————

    private const int StudioTitleBarHeightDip = 48;
    /// <summary>
    /// Device-independent pixels scale by DPI/96. At 144 DPI (150%), the 48-DIP transport row is 72
    /// pixels and the 40-DIP timeline bar is 60 pixels.
    /// </summary>
    private const int StudioTransportRowHeightDip = 48;
    private const int StudioTimelineBarHeightDip = 40;
    private const int StudioGutterDip = 8;
    private const int StudioPanelRadiusDip = 12;
    private const int StudioTimelinePanelInsetDip = 4;
    /// <summary>
    /// At 125% scaling, the 6-DIP bottom inset becomes 7.5 pixels, so converting these insets to
    /// whole pixels involves rounding.
    /// </summary>
    private const int StudioTimelineBottomInsetDip = 6;

    private EditorThemePalette _studioBaseTheme;

    private TableLayoutPanel _studioRoot;
    private Panel _studioTitleBar;
    private Control _studioTitle;
    private ModernActionButton _studioMoreButton;
    private RecordingEditorTimelineControl _studioTimeline;
    private Panel _studioTransport;
    private ModernActionButton _previousEdit;
    private ModernActionButton _nextEdit;
    private ModernActionButton _cutTimeline;
    private ModernActionButton _splitTimeline;
    private ModernActionButton _snapTimeline;
    private ModernActionButton _deleteTimeline;
    private ModernActionButton _studioUndo;
    private ModernActionButton _studioRedo;
    private Panel _studioTimelineBar;
    private ModernActionButton _studioAddButton;
    private ModernActionButton _studioTimelineZoomOut;
    private ModernActionButton _studioTimelineZoomIn;
    private ModernActionButton _studioTimelineFit;
    private ModernActionButton _studioModeIndicator;
    private Panel _studioPreviewHost;
    private Panel _studioTimelineViewport;
    private ModernSlider _studioTimelineScale;
    private ToolTip? _studioToolTip;
    private Rectangle _studioTimelineScaleIconBounds;
    private string? _studioTimelineHoverDetails;
    private bool _studioTimelineHeightQueued;

    // ——— Export card ———
    private const int StudioExportCardMaxWidthDip = 460;
    /// <summary>
    /// The export card's width is bounded between these two values. At 200% scaling, that is 520 to
    /// 920 pixels.
    /// </summary>
    private const int StudioExportCardMinWidthDip = 260;
    private const int StudioExportCardTopDip = 12;
    /// <summary>
    /// In seconds, a finished export's card lasts 10, a cancelled one 4, and the hover grace adds
    /// 1.5.
    /// </summary>
    private const int StudioExportDoneLifetimeMs = 10_000;
    private const int StudioExportCancelledLifetimeMs = 4_000;
    private const int StudioExportHoverGraceMs = 1_500;
    private StudioExportCardWindow _studioExportCard;
    private System.Windows.Forms.Timer _studioExportCardLifetime;
    private UiAnimation _studioExportCardMotion;
    private bool _studioExportCardWanted;
    private bool _studioExportCardPlacementQueued;
    private int _studioExportCardRise;
    private StudioExportTimeLeft _studioExportTimeLeft;
    private string? _studioExportedPath;
    private VideoExportSelection? _studioExportRetrySelection;

    private ModernActionButton _filterCompareButton;
    private bool _filterCompareHeld;
    private Panel _filterInspectorCard;
    /// <summary>
    /// At 125% scaling, 22 DIP is 27.5 pixels, so this caption height also lands between whole
    /// pixels.
    /// </summary>
    private const int FilterCaptionHeightDip = 22;
    private InspectorRowLayout _filterRowLayout;
    private ModernToggle _filterBypass;
    private ModernTextLabel _filterLutName;
    private ModernChoice _filterLutPreset;
    private ModernChoice _filterGrainProfile;
    private ModernChoice _filterGrainPreset;
    /// <summary>
    /// A nullable pair of key and layer. Null means no layer is held, and when set, the key travels
    /// with the layer it describes.
    /// </summary>
    private (UnderLayerKey Key, RecordingGpuLayer Layer)? _previewUnderLayer;
    private (CardLightLayerKey Key, RecordingGpuLayer Layer)? _previewCardLightLayer;
    private long _previewDisplaySize;

    /// <summary>
    /// 5,000,000 ticks of 100 nanoseconds is half a second.
    /// </summary>
    private const long MediaPlaybackClockMaximumDrift100Nanoseconds = 5_000_000L;


    private bool _studioCutToolActive;
    private Point? _interactionStart;
    private Point _interactionCurrent;
    private bool _updatingStudioEditors;
    private bool _studioPreviewGapActive;
    private bool _synchronizingStudioTimelineSelection;
    private RecordingEditHistorySnapshot? _recordingHistoryGestureStart;
    private bool _recordingHistoryGestureDirty;
    private bool _restoringRecordingHistory;
    /// <summary>
    /// These revision counters are long. Even one revision per millisecond would take about 292
    /// million years to overflow.
    /// </summary>
    private long _recordingEditRevision;
    private long _recordingNextEditRevision;
    private long _recordingLastPersistedRevision;
    /// <summary>
    /// Expressed as a percentage: 100 is 1×, so 1,600 is a 16× timeline scale.
    /// </summary>
    private const int StudioTimelineMaximumScalePercent = 1_600;
    private StudioPreviewTilt3D? _previewTilt3D;

    /// <summary>
    /// At 150% scaling, a 324-DIP popover is 486 pixels wide.
    /// </summary>
    private const int StudioPopoverWidthDip = 324;
    /// <summary>
    /// The beak is twice as wide as it is tall, 18 by 9 DIP. At 150% scaling it is 27 by 13.5
    /// pixels.
    /// </summary>
    private const int StudioPopoverBeakWidthDip = 18;
    private const int StudioPopoverBeakHeightDip = 9;
    private const int StudioPopoverGapDip = 2;
    private const int StudioPopoverMarginDip = 8;
    private const int StudioPopoverRiseDip = 4;
    /// <summary>
    /// The open motion lasts 120 ms, with the popover rising 4 DIP over that span.
    /// </summary>
    private const int StudioPopoverOpenMs = 120;
    private StudioPopoverWindow _studioPopover;
    private EditorScrollViewport _studioPopoverViewport;
    private Func<Rectangle>? _studioPopoverAnchor;
    private Control? _studioPopoverAnchorControl;
    private object? _studioPopoverOwnerKey;
    private bool _studioPopoverForSelection;
    private StudioPopoverPlacement _studioPopoverPlacement;
    private StudioPopoverPlacement _studioPopoverResolvedPlacement;
    private UiAnimation _studioPopoverMotion;
    private float _studioPopoverRise;
    private bool _studioPopoverRepositionQueued;
    private bool _studioPopoverResizeQueued;
    private Rectangle _studioPopoverLastAnchor;
    private StudioPopoverDismissFilter? _studioPopoverDismissFilter;
    /// <summary>
    /// Nullable string. Null means no section name is held, as opposed to any of the five canvas
    /// section constants.
    /// </summary>
    private string? _studioCanvasSection;

    private ModernChoice _videoStyleChoice;
    private ModernToggle _videoStyleApplyIntro;
    private ModernToggle _videoStyleApplyCaptions;
    private ModernToggle _videoStyleApplyTransitions;
    private ModernActionButton _videoStyleApply;
    private ModernTextLabel _videoStyleStatus;
    private InspectorRowLayout _styleRowLayout;
    private Panel _styleInspectorCard;
    private const string SubtitleSampleText = "Make it pop";
    private ModernTextLabel _subtitleSectionLabel;
    private ModernActionButton _subtitleGenerate;
    private ModernActionButton _subtitleImport;
    private ModernActionButton _subtitleType;
    private ModernTextLabel _subtitleEmptyNote;
    private ModernSwatchGrid _subtitleStyleGrid;
    private SwatchBitmapTiles _subtitleStyleTiles;
    private RecordingSubtitleCueList _subtitleCueList;
    private ModernActionButton _subtitleAddCue;
    private ModernActionButton _subtitleSplitCue;
    private ModernActionButton _subtitleMergeCue;
    private ModernActionButton _subtitleDeleteCue;
    private ModernChipRow _subtitlePositionChips;
    private ModernSlider _subtitleSizeSlider;
    private ModernTextLabel _subtitleSizeValue;
    private ModernChipRow _subtitleHighlightChips;
    private ModernActionButton _subtitleMoreButton;
    private ModernChoice _subtitleFontFamily;
    private ModernActionButton _subtitleTextColor;
    private ModernActionButton _subtitleBoxColor;
    private ModernActionButton _subtitleHighlightColor;
    private ModernActionButton _subtitleResetColors;
    /// <summary>
    /// At 100-nanosecond ticks, the pause threshold is 1 second and the kept portion is 0.2
    /// seconds, one fifth of the threshold.
    /// </summary>
    private const long TranscriptPauseThreshold100Nanoseconds = 10_000_000L;
    private const long TranscriptPauseKeep100Nanoseconds = 2_000_000L;
    private RecordingTranscriptView? _transcriptView;
    private ModernTextLabel _studioTotalTime;
    private ModernActionButton _transcriptClean;
    private ModernActionButton _transcriptRestore;
    private RecordingSubtitleTrack _transcriptTrack;
    private Guid? _selectedSubtitleCueId;
    private bool _subtitleTimelineWired;
    private bool _subtitleSizeGestureOpen;
    private bool _subtitleEditGestureOpen;
    private CancellationTokenSource? _subtitleTranscription;
    private System.Windows.Forms.Timer? _subtitleActiveCueTimer;
    private ContextMenuStrip? _subtitleCueMenu;
    private const double SubtitleSnapDistance = 0.012;
    private bool _subtitlePreviewDragging;
    private double _subtitleDragStartOffset;
    private double _subtitleDragStartPointerY;
    /// <summary>
    /// Nullable, so "no snap guide" stays distinct from a guide at offset zero.
    /// </summary>
    private double? _subtitleSnapGuide;
    private ModernChipRow _subtitleLinesChips;
    private ModernChipRow _subtitleLineLengthChips;
    private ModernToggle _subtitleBurnIn;
    private ModernActionButton _subtitleExportSrt;
    private ModernActionButton _subtitleExportVtt;
    private ModernActionButton _subtitleReimport;
    private ModernActionButton _subtitleRemoveAll;
    private ModernTextLabel _subtitleStatus;
    private bool _subtitleMoreOpen;

    private bool _deviceDragArmed;
    private bool _deviceDragging;
    private Point _deviceDragStart;
    private ModernChipRow _videoFrameChips;
    private ModernChipRow _videoDeviceChoice;
    private ModernSwatchGrid _videoDeviceAngles;
    private ModernSwatchGrid _videoDeviceColours;
    private ModernTextLabel _videoDeviceColourCaption;
    private ModernTextField _videoDeviceAddress;
    private ModernTextField _videoDeviceTab;
    private ModernChipRow _videoDeviceButtons;
    private ModernChipRow _videoDeviceZooms;
    private ModernSwatchGrid _videoDeviceBackdrops;
    private ModernToggle _videoDeviceFill;
    private ModernToggle _videoDeviceNotch;
    private ModernToggle _videoDeviceStart;
    private ModernToggle _videoDeviceEnd;
    private ModernChipRow _videoDeviceFraming;
    private GaldaVio.Core.DeviceModel _videoDeviceInUi;


    private ModernSwatchGrid _videoLightPresets;
    private ModernToggle _videoLightCustomize;
    private ModernChipRow _videoLightTint;

    private const int StudioLookBarHeight = 44;
    private const int StudioLookChipGapDip = 6;
    private Panel _studioLookBar;
    private Control _studioLookBeautifyHost;
    private RecordingBackground _studioLookSwatchBackground;
    private bool _studioLookRefreshQueued;
    /// <summary>
    /// The five canvas section names are all distinct. Any one of them identifies a single section
    /// when compared as an ordinal string.
    /// </summary>
    private const string StudioCanvasSectionBrand = "brand";
    private const string StudioCanvasSectionShape = "shape";
    private const string StudioCanvasSectionFrame = "frame";
    private const string StudioCanvasSectionBackground = "background";
    private const string StudioCanvasSectionLight = "light";

    private ModernSwatchGrid _backgroundSwatches;
    private ModernActionButton _backgroundImageButton;
    private ModernActionButton _backgroundLogoButton;
    private ModernChoice _backgroundImageScale;
    private ModernChoice _backgroundImageAlign;
    private bool _backgroundImagePicking;
    /// <summary>
    /// The default picture-background padding and corner radius are both 25, counted in pixels
    /// rather than DIP.
    /// </summary>
    private const int DefaultPictureBackgroundPaddingPixels = 25;
    private const int DefaultPictureBackgroundCornerPixels = 25;
    private ModernActionButton _beautifyButton;
    private BeautifyPopover _beautifyPopover;

    private bool _brandKitsPersist;
    private ModernChoice _videoBrandKitChoice;
    private ModernActionButton _videoBrandKitSave;
    private ModernActionButton _videoBrandKitImport;
    private ModernActionButton _videoBrandKitExport;
    private ModernActionButton _videoBrandKitDelete;
    private bool _refreshingVideoBrandKits;
    private BrandCaptionColors? _brandCaptionColors;
    private int _videoBrandKitRequest;

    private ModernNumberBox _canvasPadding;
    private ModernNumberBox _canvasCornerRadius;
    private ModernChoice _canvasBackground;
    private Panel _canvasInspectorCard;
    private InspectorRowLayout _canvasRowLayout;

    private InspectorRowLayout _captionRowLayout;
    private Panel _captionCard;
    private ModernChipRow _captionMotionChips;

    private Panel _cursorInspectorCard;
    private ModernChoice _cursorStyle;
    private ModernToggle _cursorHideWhenIdle;
    private ModernNumberBox _cursorIdleSeconds;
    private ModernToggle _cursorLoopToStart;
    private ModernNumberBox _cursorSize;
    private ModernChoice _cursorClickEffect;
    private ModernChoice _cursorSpeed;
    private ModernTextLabel _cursorAvailability;
    private InspectorRowLayout _cursorRowLayout;

    private readonly ModernChoice _motionBlurQuality;
    private readonly ModernChoice _motionBlurShutter;
    private Panel _motionInspectorCard;
    private InspectorRowLayout _motionRowLayout;

    private readonly ModernChoice _outputQuality;
    private readonly ModernChoice _outputResolution;
    private readonly ModernChoice _outputFrameRate;
    private ModernChoice _outputAspect;
    private ModernToggle _outputSafeArea;
    private Panel _outputShapeCard;
    private InspectorRowLayout _outputShapeRowLayout;
    private Panel _outputInspectorCard;
    private InspectorRowLayout _outputRowLayout;

    private Panel _redactionInspectorCard;
    private InspectorRowLayout _redactionRowLayout;
    private ModernActionButton _redactionRun;
    private ModernToggle _redactionEnabled;
    private ModernChoice _redactionFill;
    private ModernTextLabel _redactionSummary;
    private ModernChoice _redactionCovers;
    private ModernActionButton _redactionRemove;
    private CancellationTokenSource? _redactionCancellation;

    private InspectorRowLayout _regionRowLayout;
    private ModernTextLabel _regionCardHeading;

    /// <summary>
    /// 20 steps per second is 50 ms per step, the same step as IntroLengthStepMilliseconds.
    /// </summary>
    private const int ShortcutHoldSliderStepsPerSecond = 20;
    private Panel _shortcutInspectorCard;
    private ModernToggle _shortcutEnabled;
    private ModernSwatchGrid _shortcutStyleGrid;
    private SwatchBitmapTiles _shortcutStyleTiles;
    private ModernChipRow _shortcutAnimationChips;
    private ModernChoice _shortcutPosition;
    private ModernSlider _shortcutSizeSlider;
    private ModernTextLabel _shortcutSizeValue;
    private ModernSlider _shortcutHoldSlider;
    private ModernTextLabel _shortcutHoldValue;
    private ModernToggle _shortcutSingleKeys;
    private ModernToggle _shortcutModifierOnly;
    private ModernActionButton _shortcutRebuild;
    private ModernTextLabel _shortcutPrivacy;
    private ModernTextLabel _shortcutAvailability;
    private ModernTextLabel _shortcutSelection;
    private ModernToggle _shortcutBadgeEnabled;
    private ModernNumberBox _shortcutStart;
    private ModernNumberBox _shortcutEnd;
    private InspectorRowLayout _shortcutRowLayout;
    private bool _shortcutSliderGestureOpen;

    /// <summary>
    /// A half-size of 5 gives a sketch handle 10 units across. The 8-unit hit slack is wider than
    /// that half-size.
    /// </summary>
    private const float SketchHandleHalf = 5f;
    private const float SketchHitSlack = 8f;
    private ModernChipRow _sketchShape;
    private ModernChipRow _sketchPen;
    private ModernChipRow _sketchExit;
    private ModernActionButton _sketchColor;
    private ModernActionButton _sketchRedraw;
    private ModernToggle _sketchBoil;
    private ModernToggle _sketchWavy;
    private ModernToggle _sketchDouble;
    private List<(double, double, long)>? _freehandPoints;
    private List<Point>? _freehandPreviewPoints;
    private Guid? _draggingSketchId;
    private StudioSketchHandle _sketchDragHandle;
    private RecordingRegionEffect? _sketchDragOrigin;
    private PointF _sketchDragStartNormalized;

    private const int ExportRecapWidthDip = 212;
    /// <summary>
    /// The status undo lasts 10,000 ms, which is 10 seconds.
    /// </summary>
    private const int StatusUndoLifetimeMs = 10_000;
    private ModernTextLabel _exportRecap;
    private RecordingEditorStatusToast _studioToast;
    /// <summary>
    /// In seconds: a default region lasts 2, a default zoom hold lasts 1.4, and the cinematic
    /// minimum hold is 0.3. The default hold therefore clears the minimum.
    /// </summary>
    private const long DefaultRegionDuration100Nanoseconds = 20_000_000L;
    private const long DefaultZoomHold100Nanoseconds = 14_000_000L;
    private const long MinimumCinematicZoomHold100Nanoseconds = 3_000_000L;
    /// <summary>
    /// The caption text recomposition delay is 140 ms, about 8.4 frames at 60 frames per second.
    /// </summary>
    private const int StudioCaptionTextRecompositionDelayMilliseconds = 140;
    private const double StudioCaptionMinimumWidth = 0.03;
    private const double StudioCaptionMinimumHeight = 0.03;
    /// <summary>
    /// Up to 100 edit history snapshots.
    /// </summary>
    private const int RecordingHistoryLimit = 100;
    /// <summary>
    /// 33,554,432 bytes is 32 MiB of encoded logo data. That is twice the 16 MiB pixel-byte limit
    /// below.
    /// </summary>
    private const int MaximumIntroLogoEncodedBytes = 33_554_432;
    private const int MaximumIntroLogoDimension = 2_048;
    /// <summary>
    /// 16,777,216 equals 2,048 × 2,048 × 4. A square logo at the maximum dimension with four bytes
    /// per pixel exactly reaches this limit.
    /// </summary>
    private const long MaximumIntroLogoPixelBytes = 16_777_216L;

    private readonly ModernNumberBox _trimStart;
    private readonly ModernNumberBox _trimEnd;
    private bool _updatingTrimEditors;
    private Panel _trimInspectorCard;
    private InspectorRowLayout _trimRowLayout;

    private Panel _zoomTrackInspectorCard;
    private ModernActionButton _generateZooms;
    private ModernTextLabel _zoomTrackHelp;
    private InspectorRowLayout _zoomTrackRowLayout;
    private ModernChoice _autoZoomSensitivityChoice;
    /// <summary>
    /// Starts as a default-constructed AppSettings rather than null, so the field holds an object
    /// before any settings are loaded into it.
    /// </summary>
    private AppSettings _autoZoomSettings = new();

    private Panel _zoomInspectorCard;
    private Panel _regionInspectorCard;
    private Panel _introInspectorCard;
    private Panel _captionInspectorCard;
    private Panel _transitionInspectorCard;
    private ModernActionButton _introAddRemove;
    private ModernTextField _introHeadline;
    private ModernTextField _introSubtitle;
    private ModernTextField _introKicker;
    private ModernTextField _introKeywordSelection;
    private ModernNumberBox _introKeywordOccurrence;
    private ModernChoice _introFontFamily;
    private ModernNumberBox _introTextSize;
    private ModernNumberBox _introDuration;
    private ModernNumberBox _introEntranceDuration;
    private ModernNumberBox _introHoldDuration;
    private ModernNumberBox _introExitDuration;
    private ModernChoice _introAnimation;
    private ModernTextLabel _introLogoRequirement;
    private ModernActionButton _introLogoImport;
    private ModernActionButton _introBackgroundColor;
    private ModernActionButton _introAccentColor;
    private ModernTextLabel _introLogoStatus;
    private ModernTextLabel _introTimingStatus;
    private ModernTextLabel _introKeywordStatus;
    private string _introTimingClampFeedback;
    private ModernActionButton _captionAdd;
    private ModernActionButton _captionRemove;
    private ModernTextLabel _captionSelection;
    private ModernTextField _captionText;
    private ModernNumberBox _captionStart;
    private ModernNumberBox _captionEnd;
    private ModernNumberBox _captionX;
    private ModernNumberBox _captionY;
    private ModernNumberBox _captionWidth;
    private ModernNumberBox _captionHeight;
    private ModernNumberBox _captionFontSize;
    private ModernChoice _captionFontFamily;
    private ModernChoice _captionAlignment;
    private ModernActionButton _captionTextColor;
    private ModernActionButton _captionBackgroundColor;
    private ModernNumberBox _captionBackgroundOpacity;
    private ModernChoice _captionAnimation;
    private ModernChoice _captionEasing;
    private ModernChoice _captionTreatment;
    private ModernActionButton _captionAccentColor;
    private ModernNumberBox _captionEnterDuration;
    private ModernNumberBox _captionExitDuration;
    private Guid? _pendingCaptionTextRecompositionId;
    private ModernTextLabel _zoomSelection;
    private ModernNumberBox _zoomStart;
    private ModernNumberBox _zoomEnd;
    private ModernNumberBox _zoomAmount;
    private ModernChoice _zoomMode;
    private ModernChoice _zoomEasing;
    private ModernChoice _zoomSpeed;
    private ModernNumberBox _zoomInDuration;
    private ModernNumberBox _zoomHoldDuration;
    private ModernNumberBox _zoomOutDuration;
    private ModernTextLabel _zoomPhaseReadout;
    private ModernActionButton _replayZoom;
    private ModernActionButton _editZoomFocus;
    private ModernActionButton _previewZoomFocus;
    private ModernActionButton _zoomFocusStageIndicator;
    private ModernActionButton _deleteZoom;
    private ModernTextLabel _regionSummary;
    private ModernNumberBox _timedSelectionStart;
    private ModernNumberBox _timedSelectionEnd;
    private ModernActionButton _deleteRegion;
    private FlowLayoutPanel _studioInspectorBody;
    private RecordingEditorToolMode _studioToolMode;
    private RecordingEditorSelection? _studioSelection;
    private Guid? _draggingCaptionId;
    private PointF _captionDragOffsetNormalized;
    private StudioCaptionInteractionMode _captionInteractionMode;
    private const int StudioCaptionResizeHandleSize = 10;
    private bool _editingZoomFocus;
    private bool _previewZoomDuringFocusEdit;

    private InspectorRowLayout _introRowLayout;
    private Panel _introCard;
    /// <summary>
    /// With 50-ms steps, the slider range of 20 to 300 spans 1,000 to 15,000 ms. That is 1 to 15
    /// seconds.
    /// </summary>
    private const int IntroLengthStepMilliseconds = 50;
    private const int IntroLengthSliderMinimum = 20;
    private const int IntroLengthSliderMaximum = 300;
    /// <summary>
    /// An imported intro image uses a long side of 1,920. Its byte limit is 2,097,152, which is 2
    /// MiB and one eighth of the logo pixel-byte limit.
    /// </summary>
    private const int IntroImportLongSide = 1_920;
    private const long IntroImportMaximumBytes = 2_097_152L;
    private const string IntroSavedGroupName = "Saved";
    private ModernToggle _introEnabledToggle;
    private RecordingIntroThumbnailCache _introThumbnails;
    private ModernSlider _introLengthSlider;
    private ModernTextLabel _introLengthValue;
    private ModernChipRow _introPaceChips;
    private ModernActionButton _introTimingDetailsButton;
    private bool _introTimingDetailsOpen;
    private bool _introMoreStylesOpen;
    private ModernActionButton _introMoreStylesButton;
    private ModernActionButton _introScreensButton;
    private ModernChipRow _introPlacementChips;
    private ModernChoice _introBackgroundSource;
    private ModernSwatchGrid _introBackgroundSwatches;
    private ModernActionButton _introBackgroundImageButton;
    private ModernActionButton _introTextColor;
    private ModernActionButton _introTextColorAuto;
    private bool _introBackgroundImagePicking;
    private bool _introLibraryWatched;

    private Panel _tilt3DInspectorCard;
    private InspectorRowLayout _tilt3DRowLayout;
    private ModernSwatchGrid _tilt3DChips;
    private ModernChipRow _tilt3DZoomChips;
    private bool _tilt3DZoomTargetChosen;
    private bool _tilt3DWheelGesture;
    private ModernToggle _tilt3DMotionToggle;
    private ModernToggle _tilt3DAllMotions;
    private ModernActionButton _tilt3DBlurLink;
    private ModernActionButton _tilt3DBackgroundLink;
    private ModernToggle _tilt3DTabletopToggle;

    private InspectorRowLayout _transitionRowLayout;
    private Panel _transitionCardPanel;
    private ModernTextLabel _transitionTarget;
    private ModernChipRow _transitionCategoryChips;
    private RecordingTransitionRecipeGrid _transitionRecipeGrid;
    private ModernTextLabel _transitionDurationCaption;
    private ModernNumberBox _transitionDuration;
    private ModernActionButton _transitionPreview;
    private ModernToggle _transitionCustomize;
    private ModernTextLabel _transitionDirectionCaption;
    private ModernChipRow _transitionDirection;
    private ModernTextLabel _transitionEasingCaption;
    private ModernChipRow _transitionEasing;
    private ModernTextLabel _transitionIntensityCaption;
    private ModernNumberBox _transitionIntensity;
    private ModernTextLabel _transitionFeatherCaption;
    private ModernNumberBox _transitionFeather;
    private ModernActionButton _transitionColor;
    private ModernTextLabel _transitionFocalXCaption;
    private ModernNumberBox _transitionFocalX;
    private ModernTextLabel _transitionFocalYCaption;
    private ModernNumberBox _transitionFocalY;
    private ModernActionButton _transitionRemove;
    private ModernActionButton _transitionApplyAll;
    private ModernActionButton _transitionRemoveAll;
    private ModernTextLabel _transitionHelp;
    private RecordingTransitionCategory _transitionCategory;
    private string? _transitionLastFocusKey;
    private RecordingResolvedTransitionBoundary? _transitionTargetBoundary;
    private bool _transitionAuditionActive;
    private long _transitionAuditionStartProjectTimestamp100Nanoseconds;
    private long _transitionAuditionEndProjectTimestamp100Nanoseconds;
    private ContextMenuStrip? _transitionCutMenu;
    private int _transitionMenuPosterDpi;

    private Panel _webcamInspectorCard;
    private InspectorRowLayout _webcamRowLayout;
    private ModernToggle _webcamVisible;
    private ModernToggle _webcamMirror;
    private ModernChoice _webcamShape;
    private ModernChoice _webcamPosition;
    private ModernToggle _webcamAutoCorner;
    private ModernChoice _webcamLook;
    private ModernChoice _webcamLutPreset;
    private ModernTextLabel _webcamLutName;
    private Control _webcamRoundnessRow;
    /// <summary>
    /// A nullable pair of bools, so "not yet recorded" is a fourth state beside the four true and
    /// false combinations.
    /// </summary>
    private (bool, bool)? _webcamRowsShown;
    private bool _draggingWebcam;
    private PointF _webcamDragOffset;
    private bool? _studioHasWebcamTrack;

    /// <summary>
    /// Both presets fall inside the area range of 1.05× to 4×: the zoom preset at 1.8× and the
    /// device preset at 1.5×.
    /// </summary>
    private const double StudioZoomPresetScale = 1.8;
    private const double StudioZoomAreaMinimumScale = 1.05;
    private const double StudioZoomAreaMaximumScale = 4d;
    private const double StudioDeviceZoomPresetScale = 1.5;
    /// <summary>
    /// The 11-DIP grab distance is more than twice the 5-DIP handle size, so the grab zone reaches
    /// beyond the drawn handle.
    /// </summary>
    private const float StudioZoomAreaGrabDip = 11f;
    private const float StudioZoomAreaHandleDip = 5f;
    private StudioZoomAreaPart _zoomAreaDrag;
    private Guid _zoomAreaDragKeyframeId;
    private bool _zoomAreaDragChanged;
    private (double X, double Y) _zoomAreaDragOffset;
    private (double X, double Y) _zoomAreaDragAnchor;
    private Point _zoomAreaPanStart;
    private bool? _studioZoomHintAtZoom;
    private InspectorRowLayout _zoomRowLayout;
    private Panel _zoomCard;
    private ModernSwatchGrid _zoomTilt3DLook;
    private ModernChoice _zoomCutTransition;
    private ModernChoice _zoomDeviceTarget;
    private ModernChipRow _zoomStyle;
    private ModernChipRow _zoomBubbleFollow;
    private ModernSlider _zoomBubbleSize;
    private ModernTextLabel _zoomBubbleSizeValue;
    private bool _zoomBubbleSizeGestureOpen;
    private ModernActionButton _zoomBubbleSizeReset;
    private ModernTextLabel _zoomHelp;
    /// <summary>
    /// Two distinct section keys for the zoom inspector, the main section and the additional
    /// section.
    /// </summary>
    private const string StudioZoomSectionMain = "zoom";
    private const string StudioZoomSectionMore = "more";
    private Guid? _studioZoomMoreFor;
    private ModernTextLabel _zoomHeading;
    private ModernTextLabel _zoomRange;
    private ModernSlider _zoomAmountSlider;
    private ModernTextLabel _zoomAmountValue;
    private bool _zoomAmountGestureOpen;
    private ModernChipRow _zoomModeChips;
    private ModernChipRow _zoomSpeedChips;
    private ModernActionButton _zoomDeleteIcon;
    private bool _zoomPreviewShown;
    private const string ZoomHelpText = "In / Hold / Out edit the selected move. Zoom magnifies source pixels; it does not recover missing detail.";
    private const string AeroBubbleHelpText = "A glass bubble magnifies a spot by the zoom amount; the rest of the video stays as it is. Drag it on the video to move it, its edge to resize it.";
    /// <summary>
    /// Unlike the DIP constants, the bubble edge grab width is counted in pixels, so it does not
    /// scale with DPI.
    /// </summary>
    private const float AeroBubbleEdgeGrabPixels = 9f;
    private StudioAeroBubbleDrag _aeroBubbleDrag;
    private Guid _aeroBubbleDragKeyframeId;
    private SKPoint _aeroBubbleDragOffset;
    private AeroBubbleOnFrame _aeroBubbleDragStart;
    private float _aeroBubbleDragStartReach;
    /// <summary>
    /// The key is nullable, so "no suggestion computed" differs from any key. The Clips element
    /// compares by its runtime type's Equals, which for List&lt;T&gt; and arrays is reference
    /// identity, not equal contents.
    /// </summary>
    private (IReadOnlyList<RecordingVideoClip> Clips, RecordingTrimRange Trim, RecordingAutoZoomSensitivity Sensitivity)? _zoomSuggestionKey;
    private RecordingCameraTrack? _zoomSuggestionTrack;
}
