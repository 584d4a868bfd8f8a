/*
 * Holds the state of the annotation editor window in one place: the document being edited, the
 * header, tool rail, inspector and layer-list controls, cached preview and display bitmaps,
 * in-progress gesture data, and the device-frame, 3D-tilt, redaction and autosave features. Fields
 * that refer to controls, bitmaps, timers or background tasks are nullable, and the named
 * constants hold sizes, timings and raw Win32 message numbers used with them. The one method here
 * sends short spoken status messages to screen readers through the canvas's UI Automation peer. It
 * checks first that the form is not closing and that the canvas has a native window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.Automation;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm : Form
{
    private string? _announcedInspectorTitle;
    /// <summary>
    /// Ten seconds, written in milliseconds. It is a long so it compares directly with the long
    /// change timestamp held in _autosaveChangedAt below.
    /// </summary>
    private const long AutosaveIdleMilliseconds = 10000L;
    /// <summary>
    /// Begins with a NUL character, which Windows file names cannot contain, so a name typed by the
    /// user can never equal this value.
    /// </summary>
    private const string RecoveredBaselineName = "\0recovered";
    private System.Windows.Forms.Timer? _autosaveTimer;
    private EditorRecoverySession? _recovery;
    private EditableProjectDocument? _autosaveObservedDocument;
    private string? _autosaveObservedName;
    private long _autosaveChangedAt;
    private EditableProjectDocument? _autosaveWrittenDocument;
    private string? _autosaveWrittenName;
    private AcquiredFrame? _autosaveEncodedFrame;
    private byte[]? _autosaveEncodedOriginal;
    private int _beautifyPresses;
    private ModernTextLabel? _brandKitSection;
    private ModernChoice? _brandKitChoice;
    private Button? _brandKitSave;
    private FlowLayoutPanel? _brandKitRow;
    private Button? _brandKitImport;
    private Button? _brandKitExport;
    private Button? _brandKitDelete;
    private bool _refreshingBrandKits;
    private int _brandKitRequest;
    private ModernTextLabel? _inspectorCanvasBuiltInPicturesLabel;
    private ModernSwatchGrid? _inspectorCanvasBuiltInPictures;
    private EditorSuccessCheck? _successCheck;
    private CompositionBusyIndicator? _workspaceBusy;
    private int _workspaceBusyCount;
    private bool _editorThemeApplied;
    private GraphicsPath? _canvasStagePath;
    private Size _canvasStageSize;
    private float _canvasStageScale;
    private const int EditorCornerRadius = 18;
    private const int EditorResizeGrip = 8;
    private const int EditorToolRailWidth = 80;
    /// <summary>
    /// The default width of 320 lies inside the 280 to 400 range set by the next two constants.
    /// That leaves 40 units of room to narrow the inspector and 80 to widen it from its starting
    /// width.
    /// </summary>
    private const int EditorInspectorWidth = 320;
    private const int EditorInspectorMinWidth = 280;
    private const int EditorInspectorMaxWidth = 400;
    /// <summary>
    /// The hit zone for the inspector splitter is 8 wide, the same as EditorResizeGrip above.
    /// </summary>
    private const int EditorInspectorSplitterHitWidth = 8;
    private const int EditorCompactHeaderThreshold = 1200;
    /// <summary>
    /// 161 is the Win32 WM_NCLBUTTONDOWN message (0xA1). Sending it with the caption hit-test value
    /// below makes the system treat a press as a press on the title bar, which starts a window
    /// drag.
    /// </summary>
    private const int EditorWmNcLeftButtonDown = 161;
    /// <summary>
    /// 2 is the Win32 HTCAPTION hit-test code, which names the window caption area.
    /// </summary>
    private const int EditorHtCaption = 2;
    /// <summary>
    /// 262144 is WS_THICKFRAME (0x40000), the window style bit that gives a window a resizable
    /// sizing border.
    /// </summary>
    private const int EditorWsThickFrame = 262144;
    private SystemThemeRefreshSubscription? _systemThemeRefreshSubscription;
    private TableLayoutPanel? _modernRoot;
    private TableLayoutPanel? _centerWorkspace;
    private GlassPanel? _modernInspectorFrame;
    private GaldaVioSurfacePanel? _inspectorSurface;
    private TableLayoutPanel? _inspectorTabsPanel;
    private Panel? _modernPropertiesHost;
    private Panel? _modernLayersHost;
    private FlowLayoutPanel? _modernLayersToolbar;
    private FlowLayoutPanel? _modernLayersList;
    private HoverGlide? _layerRowHover;
    private Panel? _mostUsedPanel;
    private EditorVectorButton? _editMostUsedButton;
    private Label? _fileNameLabel;
    private TextBox? _fileNameEditor;
    private RoundedTextBadge? _documentStateBadge;
    private Button? _undoHeaderButton;
    private Button? _redoHeaderButton;
    private EditorVectorButton? _beautifyHeaderButton;
    private Button? _headerOverflowButton;
    private Button? _copyCompositeButton;
    private EditorVectorButton? _exportCompositeButton;
    private EditorVectorButton? _toggleInspectorButton;
    private Button? _settingsMenuButton;
    private Button? _newCaptureButton;
    private Button? _propertiesTabButton;
    private Button? _layersTabButton;
    private Button? _minimizeWindowButton;
    private Button? _maximizeWindowButton;
    private Button? _closeWindowButton;
    private Panel? _headerPanel;
    private Panel? _leftRail;
    private Panel? _canvasHost;
    private Button? _visualsButton;
    private Label? _workspaceHint;
    private Panel? _workspaceFooter;
    private Button? _fitCanvasButton;
    private Button? _actualSizeCanvasButton;
    private Button? _canvasInspectorContextButton;
    private TableLayoutPanel? _inspectorContextLayout;
    private Panel? _standardInspectorSplitter;
    private EditorScrollViewport? _visualsViewport;
    private EditorScrollViewport? _toolsViewport;
    private EditorScrollViewport? _layersViewport;
    private ToolTip? _editorToolTip;
    private EditorSnapshot _lastSavedEditorSnapshot;
    private bool _allowEditorClose;
    private bool _sessionUsagePersisted;
    private bool _presentationMode;
    private EditorInspectorSlide _inspectorSlide;
    private UiAnimation? _inspectorPush;
    private Action? _inspectorSlideSettled;
    private bool _inspectorSlideChanging;
    private bool _inspectorInMotion;
    private bool _inspectorPushLayoutSuspended;
    private bool _inspectorSplitterDragging;
    private int _inspectorSplitterDragStartScreenX;
    private int _inspectorSplitterDragStartWidth;
    private bool _inspectorContextInitialized;
    private Guid? _inspectorContextSelectedId;
    private bool _inspectorContextBaseSelected;
    private bool _syncingInspectorContextChrome;
    private PointF _canvasPanOffset;
    private bool _pendingActualSizeView;
    private bool _actualSizeViewActive;
    private bool _canvasPanning;
    private bool _ctrlClickCandidate;
    private int _styledLayerSelectionVersion;
    private bool _styledLayerSelectionMulti;
    private int _inspectorContextSelectionVersion;
    private bool _liveSizeMoveActive;
    private bool _liveWindowResize;
    private bool _liveResizeRootLayoutSuspended;
    private Size _liveSizeMoveStartClientSize;
    private Point _canvasPanStart;
    private PointF _canvasPanOrigin;
    private bool _suppressGroupedClick;
    private Point _layerDragStart;
    private Guid? _layerDragId;
    private bool _layerDragInProgress;
    private Point _headerDragStartScreen;
    private bool _fileNameHeaderDragPending;
    private (Guid, string)[]? _renderedLayerSignature;
    private bool _realizingLayers;
    private bool _layersRefreshQueued;
    private AcquiredFrame? _realizedLayerOriginal;
    private Guid? _styledLayerSelectionId;
    private bool _styledBaseLayerSelected;
    private Font? _layerRowFont;
    private Font? _layerRowSelectedFont;
    private Font? _railButtonFont;
    private Font? _headerActionFont;
    private Font? _layerToolbarFont;
    private Font? _inspectorTabFont;
    private Font? _inspectorTitleFont;
    private Font? _inspectorSectionHeadingFont;
    private Font? _inspectorLabelFont;
    private Font? _inspectorActionFont;
    private Font? _inspectorChoiceFont;
    private Font? _editorChoiceFont;
    private FlowLayoutPanel? _inspectorSizePresetRow;
    private ModernSlider? _inspectorSizeSlider;
    private Button? _enhancementToggleButton;
    private FlowLayoutPanel? _enhancementDetailsHost;
    private Button? _enhancementCompareButton;
    private FlowLayoutPanel? _enhancementPreviewHost;
    private bool _enhancementExpanded;
    private CompositionSprite? _inspectorSectionTransition;
    private Bitmap? _inspectorSectionSnapshot;
    private bool _enhancementCompareRequested;
    private EditableProjectDocument? _pendingUpscalerPreviewDocument;
    private RasterUpscaleBackend _editorUpscaleBackend;
    private int _upscalerPreviewGeneration;
    /// <summary>
    /// Sizes marked Dip are device-independent pixels, where one DIP equals one pixel at 96 DPI. At
    /// 144 DPI (150% scaling), a 38 DIP rail tile is 57 pixels and the 30 DIP field height is 45
    /// pixels.
    /// </summary>
    private const int RailTileDip = 38;
    private const int RailTrackPadDip = 3;
    private const int InspectorFieldHeightDip = 30;
    private AcquiredFrame? _sensitiveCopyAcknowledgedFor;
    private const double DefaultCursorSize = 128.0;
    private TextureBrush? _checkerboardBrush;
    private Color _checkerboardLight;
    private Color _checkerboardDark;
    /// <summary>
    /// 96 DPI is the 100% scaling baseline, where DIP and pixel values are equal, so scaling from
    /// it multiplies by the current DPI divided by 96.
    /// </summary>
    private const int _legacyInspectorBuiltDpi = 96;
    private DpiLayout.DpiChangeLayoutBatch? _dpiLayoutBatch;
    /// <summary>
    /// The four variant keys share the "variant:" prefix and differ only in their category segment.
    /// Each ends with a colon, so text appended to one key stays apart from text appended to
    /// another.
    /// </summary>
    private const string ShapeVariantKey = "variant:shape:";
    private const string DrawVariantKey = "variant:draw:";
    private const string PrivacyVariantKey = "variant:privacy:";
    private const string ToolVariantKey = "variant:tool:";
    private ModernChipRow? _deviceFrameChips;
    private Label? _deviceChoiceLabel;
    private ModernChoice? _deviceChoice;
    private Label? _deviceAngleLabel;
    private ModernSwatchGrid? _deviceAngles;
    private Label? _deviceColourLabel;
    private ModernSwatchGrid? _deviceColours;
    private Label? _deviceAddressLabel;
    private TextBox? _deviceAddress;
    private Label? _deviceTabLabel;
    private TextBox? _deviceTab;
    private Label? _deviceButtonsLabel;
    private ModernChipRow? _deviceButtons;
    private Label? _deviceBackdropLabel;
    private ModernSwatchGrid? _deviceBackdrops;
    private Label? _deviceGlareLabel;
    private ModernNumberBox? _deviceGlare;
    private ModernSlider? _deviceGlareSlider;
    private Label? _deviceCornersLabel;
    private ModernNumberBox? _deviceCorners;
    private ModernSlider? _deviceCornersSlider;
    private Label? _deviceMarginLabel;
    private ModernNumberBox? _deviceMargin;
    private ModernSlider? _deviceMarginSlider;
    private ModernToggle? _deviceFill;
    private ModernToggle? _deviceNotch;
    private Label? _deviceFramingLabel;
    private ModernChipRow? _deviceFraming;
    private Label? _deviceZoomLabel;
    private ModernNumberBox? _deviceZoom;
    private ModernSlider? _deviceZoomSlider;
    private EditorVectorButton? _deviceFramingButton;
    private DeviceModel? _deviceInUi;
    private bool? _devicePlaneOverride;
    private bool _devFraming;
    private bool _devFramingDrag;
    private bool _devFramingDirty;
    private Point _devFramingDragStart;
    private ZoomFollower? _devZoomFollower;
    private System.Windows.Forms.Timer? _devFramingCommitTimer;
    private Bitmap? _deviceBitmap;
    private DevicePreviewKey? _deviceShownKey;
    private DevicePreviewKey? _deviceRequestedKey;
    /// <summary>
    /// The document, recipe and preview key are stored together as one nullable tuple, so all three
    /// are set or cleared in a single assignment.
    /// </summary>
    private (EditableProjectDocument, ExportRecipe, DevicePreviewKey)? _devicePending;
    private bool _deviceWorkerRunning;
    private bool _deviceViewWasActive;
    private Size _deviceFrameSize;
    private bool _deviceGesturePreview;
    private EditorGpuCanvasHost? _gpuCanvas;
    private bool _paintingGpuCompatibility;
    private Rectangle _gpuDirtyBounds;
    private bool _gpuInvalidationQueued;
    private bool _gpuInvalidateNow;
    private bool _timingFirstGpuPaint;
    private bool _gpuLayeredMoveShown;
    /// <summary>
    /// An interval of 12 milliseconds allows at most about 83 updates per second (1000 / 12 ≈
    /// 83.3).
    /// </summary>
    private const int LiveManipulationFrameIntervalMs = 12;
    /// <summary>
    /// Readonly fields are set once, during construction. They keep the same settings, session
    /// state and canvas object for the whole life of the form.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly AnnotationEditorSessionState _editorState;
    private readonly EditorCanvas _canvas;
    private EditableProjectDocument? _document;
    private IReadOnlyList<AnnotationObject>? _clipboardAnnotations;
    private AnnotationPoint? _gestureStart;
    private AnnotationPoint? _gestureCurrent;
    private List<AnnotationPoint>? _freehandPoints;
    private Guid? _freehandGestureId;
    private FreehandAnnotation? _freehandPreviewAnnotation;
    private ArrowAnnotation? _arrowPreviewAnnotation;
    private Rectangle _lastSelectionLabelBounds;
    private EditorSnapshot? _gestureBefore;
    private EditorSnapshot? _inspectorEditBefore;
    private GestureKind _gestureKind;
    private ArrowHandle _arrowHandle;
    private int _renderGeneration;
    private EditableProjectDocument? _pendingPreviewDocument;
    private int _pendingPreviewGeneration;
    private bool _previewRenderRunning;
    private Bitmap? _previewBitmap;
    private EditableProjectDocument? _pendingLivePreviewDocument;
    private AnnotationObject? _pendingLivePreviewOriginal;
    private Guid? _pendingLivePreviewSelectedId;
    private bool _pendingLivePreviewFullPresentation;
    private int _pendingLivePreviewToken;
    private bool _livePreviewRenderRunning;
    private int _livePreviewToken;
    private bool _livePreviewGestureActive;
    private bool _holdLivePreviewUntilFullRender;
    private int _livePreviewReleaseRenderGeneration;
    private Bitmap? _livePreviewBitmap;
    private Bitmap? _fastMoveCleanBitmap;
    private Bitmap? _fastMoveOverlayBitmap;
    private Bitmap? _fastMoveDisplayBaseBitmap;
    private Size _fastMoveDisplaySize;
    private Bitmap? _displayPreviewBitmap;
    private Size _displayPreviewSize;
    private Bitmap? _liveDisplayBitmap;
    private Size _liveDisplaySize;
    private Bitmap? _spriteBaseBitmap;
    private Size _spriteDisplaySize;
    private Guid _spriteObjectId;
    private Bitmap? _spriteOverlayBitmap;
    private ImagePixelRect _spriteOverlayCrop;
    private bool _pendingLivePreviewOverlayOnly;
    private ImagePixelRect _fastMoveOriginalCrop;
    private AnnotationRect _fastMoveOriginalBounds;
    private bool _canvasInsetLivePreviewActive;
    private bool _canvasInsetLivePreviewChanged;
    private long _lastLiveManipulationTicks;
    /// <summary>
    /// Marked volatile, so a read on any thread sees the latest write instead of a cached value.
    /// This is the one field here with that marking.
    /// </summary>
    private volatile bool _closing;
    private bool _syncingInspector;
    private bool _privacyExportWarningAcknowledged;
    private bool _initialPreviewQueued;
    private Panel? _inspectorPanel;
    private FlowLayoutPanel? _inspectorFlow;
    private Label? _inspectorTitle;
    private Label? _inspectorOpacityLabel;
    private Label? _inspectorSizeLabel;
    private Label? _inspectorFeatherLabel;
    private Label? _inspectorCornerRadiusLabel;
    private Label? _inspectorLoupeZoomLabel;
    private Label? _inspectorArrowStyleLabel;
    private Label? _inspectorLineStyleLabel;
    private Label? _inspectorPrivacyModeLabel;
    private Label? _inspectorPrivacyStrengthLabel;
    private Label? _inspectorTextSection;
    private Label? _inspectorArrangeSection;
    private FlowLayoutPanel? _inspectorArrangeRow;
    private Label? _inspectorTextContentLabel;
    private Label? _inspectorTextWeightLabel;
    private Label? _inspectorTextAlignmentLabel;
    private Label? _inspectorTextPresentationLabel;
    private Label? _inspectorCropSection;
    private Label? _inspectorCropAspectLabel;
    private Label? _inspectorCanvasLayoutSection;
    private Label? _inspectorCanvasOrientationSection;
    private Label? _inspectorCanvasBackgroundSection;
    private Label? _inspectorCanvasBackgroundPresetLabel;
    private Label? _inspectorCanvasBackgroundImageScaleLabel;
    private Label? _inspectorCanvasBackgroundImageAlignmentLabel;
    private Label? _inspectorCanvasSavedPresetLabel;
    private Label? _inspectorCanvasShadowSection;
    private Label? _inspectorCanvasInsetLabel;
    private Label? _inspectorCanvasExpansionLabel;
    private Label? _inspectorCanvasCornerRadiusLabel;
    private Label? _inspectorCanvasFeatherLabel;
    private Label? _inspectorCanvasAspectLabel;
    private Label? _inspectorCanvasShadowOpacityLabel;
    private Label? _inspectorCanvasShadowBlurLabel;
    private Label? _inspectorCanvasShadowOffsetXLabel;
    private Label? _inspectorCanvasShadowOffsetYLabel;
    private Label? _inspectorHelp;
    private Button? _inspectorColor;
    private Panel? _inspectorColorRow;
    private Control? _inspectorColorSwatch;
    private ModernSlider? _inspectorOpacity;
    private ModernNumberBox? _inspectorThickness;
    private ModernNumberBox? _inspectorFeather;
    private ModernNumberBox? _inspectorCornerRadius;
    private ModernNumberBox? _inspectorLoupeZoom;
    private ModernChoice? _inspectorArrowStyle;
    private Label? _inspectorCursorShapeLabel;
    private ModernChoice? _inspectorCursorShape;
    private ModernChoice? _inspectorLineStyle;
    private ModernChoice? _inspectorPrivacyMode;
    private ModernNumberBox? _inspectorPrivacyStrength;
    private TextBox? _inspectorTextContent;
    private Button? _inspectorTextFont;
    private ModernChoice? _inspectorTextWeight;
    private ModernToggle? _inspectorTextItalic;
    private ModernChoice? _inspectorTextAlignment;
    private ModernChoice? _inspectorTextPresentation;
    private ModernToggle? _inspectorTextBackgroundEnabled;
    private Button? _inspectorTextBackgroundColor;
    private ModernChoice? _inspectorCropAspect;
    private ModernToggle? _inspectorCropSnap;
    private ModernNumberBox? _inspectorCanvasInset;
    private ModernNumberBox? _inspectorCanvasCornerRadius;
    private ModernNumberBox? _inspectorCanvasFeather;
    private ModernNumberBox? _inspectorCanvasExpansion;
    private Button? _inspectorCanvasRotate;
    private ModernToggle? _inspectorCanvasFlipHorizontal;
    private ModernToggle? _inspectorCanvasFlipVertical;
    private Button? _inspectorCanvasBackground;
    private Button? _inspectorCanvasBackgroundImage;
    private Button? _inspectorCanvasBackgroundImageRemove;
    private Button? _inspectorCanvasBackgroundFromLogo;
    private Button? _inspectorCanvasAutoBalance;
    private Button? _inspectorCanvasSavePreset;
    private Button? _inspectorCanvasDeletePreset;
    private ModernToggle? _inspectorCanvasTransparentBackground;
    private ModernChoice? _inspectorCanvasBackgroundPreset;
    private ModernChoice? _inspectorCanvasBackgroundImageScale;
    private ModernChoice? _inspectorCanvasBackgroundImageAlignment;
    private ModernChoice? _inspectorCanvasSavedPreset;
    private ModernChoice? _inspectorCanvasAspect;
    private ModernToggle? _inspectorImageBorder;
    private ModernToggle? _inspectorImageShadow;
    private ModernToggle? _inspectorCanvasShadow;
    private ModernNumberBox? _inspectorCanvasShadowOpacity;
    private ModernNumberBox? _inspectorCanvasShadowBlur;
    private ModernNumberBox? _inspectorCanvasShadowOffsetX;
    private ModernNumberBox? _inspectorCanvasShadowOffsetY;
    private Font? _selectionOverlayFont;
    private EditorSnapshot? _textContentEditBefore;
    private string? _canvasBackgroundImageSourcePath;
    /// <summary>
    /// 11 is the Win32 WM_SETREDRAW message (0x0B). Sending it with false stops a window from
    /// repainting, and sending it with true lets painting resume.
    /// </summary>
    private const uint WmSetRedraw = 11u;
    private bool _inspectorSyncQueued;
    private bool _inspectorSyncAfterGesture;
    private bool _timingFirstPaint;
    private long _lastNudgeTicks;
    private ContextMenuStrip? _canvasObjectMenu;
    private LightGizmoPart _lightGizmoDrag;
    private LightGizmoPart _lightGizmoHover;
    private Point _lightGizmoStart;
    private SizeF _lightGizmoGrab;
    private bool _lightSliderDrag;
    private ModernSwatchGrid? _lightPresets;
    private ModernToggle? _lightCustomize;
    private Label? _lightTintLabel;
    private ModernChipRow? _lightTint;
    private EditorVectorButton? _lightTintColor;
    private ModernTextLabel? _inspectorLoupeShapeLabel;
    private ModernSwatchGrid? _inspectorLoupeShape;
    private Label? _inspectorLoupeChromaticLabel;
    private ModernNumberBox? _inspectorLoupeChromatic;
    private SizeF _loupeShapeTileSize;
    private QuickStyleBar? _quickStyleBar;
    private QuickColorPopup? _quickColorPopup;
    private EditorSnapshot? _quickColorEditBefore;
    private QuickPopup? _quickTextPopup;
    private bool _quickStyleHoldsTextEdit;
    private long _quickPopupClosedAt;
    /// <summary>
    /// Six entries per page. Thirteen entries, for example, fill three pages holding 6, 6 and 1.
    /// </summary>
    private const int RedactionReviewPageSize = 6;
    /// <summary>
    /// Readonly, so the OCR provider set at construction is the one this form uses for as long as
    /// it exists.
    /// </summary>
    private readonly IUserOcrProvider _redactionOcrProvider;
    /// <summary>
    /// Two separate task slots exist, so two OCR analyses can be held at once, each producing a
    /// CapturedTextAnalysisResult.
    /// </summary>
    private Task<CapturedTextAnalysisResult>? _redactionOcr;
    private Task<CapturedTextAnalysisResult>? _redactionOtherOcr;
    private AcquiredFrame? _redactionSource;
    private string? _redactionStatusMessage;
    private EditorVectorButton? _smartRedactButton;
    private ModernNumberBox? _redactionPadding;
    private Label? _redactionPaddingLabel;
    private EditorVectorButton? _redactionStartColor;
    private EditorVectorButton? _redactionEndColor;
    private ModernToggle? _redactionGradientVertical;
    private EditorVectorButton? _redactionApplyKind;
    private FlowLayoutPanel? _redactionReviewPanel;
    private bool _redactionBusy;
    private bool _syncingRedactionReview;
    private int _redactionReviewPage;
    private bool _redactionDefaultVertical;
    /// <summary>
    /// Times for the redaction reveal: each cover takes 300 ms. The gap between starts is at most
    /// 40 ms, and the whole spread of start times is at most 420 ms. A full 40 ms gap fits ten
    /// times into 420 ms.
    /// </summary>
    private const int RedactionRevealCoverMs = 300;
    private const int RedactionRevealMaxStaggerMs = 40;
    private const int RedactionRevealMaxSpreadMs = 420;
    private UiAnimation? _redactionReveal;
    private float _redactionRevealElapsedMs;
    private float _redactionRevealStaggerMs;
    private Rectangle _redactionRevealDirty;
    /// <summary>
    /// The rotate handle offset is 26 device-independent pixels, which at 96 DPI is 26 pixels and
    /// at 192 DPI is 52.
    /// </summary>
    private const double RotateHandleOffsetDips = 26.0;
    /// <summary>
    /// Steps of 15 degrees divide a full turn into 24 positions (360 / 15), including the multiples
    /// of 45 and 90.
    /// </summary>
    private const double RotationSnapDegrees = 15.0;
    private Label? _inspectorRotationLabel;
    private ModernNumberBox? _inspectorRotation;
    private TextBox? _textEditBox;
    private Guid? _textEditId;
    private TextAnnotation? _textEditOriginal;
    private EditorSnapshot? _textEditBefore;
    private bool _textEditIsNew;
    private bool _textEditHugs;
    private bool _textEditSyncing;
    private bool _textEditRenderPending;
    private int? _textEditDragAnchor;
    private System.Windows.Forms.Timer? _textCaretTimer;
    /// <summary>
    /// A fixed id for the "none" text-effect tile, so that tile is matched by this constant instead
    /// of by its position in the grid.
    /// </summary>
    private const string TextEffectNoneTileId = "none";
    private ModernTextLabel? _inspectorTextEffectsLabel;
    private ModernSwatchGrid? _inspectorTextEffects;
    private EditorVectorButton? _textEffectFillColor;
    private EditorVectorButton? _textEffectAccentColor;
    private ModernTextLabel? _textEffectStrengthLabel;
    private ModernSlider? _textEffectStrength;
    private ModernTextLabel? _textEffectDirectionLabel;
    private ModernSlider? _textEffectDirection;
    private ModernTextLabel? _textEffectWarpLabel;
    private ModernChoice? _textEffectWarp;
    private ModernTextLabel? _textEffectWarpAmountLabel;
    private ModernSlider? _textEffectWarpAmount;
    private ModernTextLabel? _textEffectPictureLabel;
    private ModernChoice? _textEffectPicture;
    private EditorVectorButton? _textEffectReset;
    private Label? _inspectorTilt3DSection;
    private ModernSwatchGrid? _tilt3DPresetChips;
    private ModernToggle? _tilt3DShadowToggle;
    private Label? _tilt3DFramingLabel;
    private ModernChipRow? _tilt3DFraming;
    private EditorVectorButton? _tilt3DFramingButton;
    private Label? _tilt3DScopeLabel;
    private ModernChoice? _tilt3DScope;
    private ModernToggle? _tilt3DEditFlat;
    private ModernToggle? _tilt3DTabletop;
    private ModernTextLabel? _tilt3DNote;
    private Label? _inspectorDepthLabel;
    private ModernNumberBox? _inspectorDepth;
    private ModernSlider? _inspectorDepthSlider;
    private bool _tilt3DEnabledInUi;
    private ModernChipRow? _inspectorShadowMode;
    private EditorVectorButton? _inspectorShadowReset;
    private ModernTextLabel? _inspectorShadowNote;
    private Tilt3DLayeredFrame? _t3Frame;
    private Tilt3DProjection? _t3Proj;
    private double _t3ContentLeft;
    private double _t3ContentTop;
    private Rectangle _t3Image;
    private double? _tilt3DPlaneOverride;
    private Point _tilt3DPointerClient;
    private bool _tilt3DPressOnObject;
    private Rectangle _t3ChromeBounds;
    private bool _t3Measuring;
    private Rectangle _t3Measured;
    private bool _t3MeasuredAny;
    private bool _tilt3DGestureRenderDirty;
    private bool _pendingPreviewFrameOnly;
    /// <summary>
    /// A constant false, so this value cannot be changed while the program runs. Changing it means
    /// editing this line.
    /// </summary>
    private const bool DebugSnappingOff = false;
    /// <summary>
    /// Each wheel notch changes zoom by a factor of 1.15. Going from 1.0 up to the 32.0 limit takes
    /// about 25 such factors (1.15 raised to the 25th power is about 32.9).
    /// </summary>
    private const double WheelNotchZoom = 1.15;
    /// <summary>
    /// The zoom range runs from 0.2 (20%) to 32.0 (3200%), a span of 160 to 1 between the smallest
    /// and largest scale.
    /// </summary>
    private const double ViewZoomMin = 0.2;
    private const double ViewZoomMax = 32.0;
    /// <summary>
    /// Raw Win32 message numbers: WM_SETCURSOR (0x20), WM_MOUSEMOVE (0x200), WM_LBUTTONDOWN
    /// (0x201), WM_LBUTTONUP (0x202), WM_LBUTTONDBLCLK (0x203), WM_MOUSEWHEEL (0x20A) and
    /// WM_CAPTURECHANGED (0x215).
    /// </summary>
    private const int WmSetCursor = 32;
    private const int WmMouseMove = 512;
    private const int WmLButtonDown = 513;
    private const int WmLButtonUp = 514;
    private const int WmLButtonDblClk = 515;
    private const int WmMouseWheel = 522;
    private const int WmCaptureChanged = 533;
    private bool _t3Framing;
    private bool _t3FramingDrag;
    private bool _t3FramingDirty;
    private Point _t3FramingDragStart;
    private Point _viewZoomAnchor;
    private ZoomFollower? _t3ZoomFollower;
    private ZoomFollower? _viewZoomFollower;
    private System.Windows.Forms.Timer? _t3FramingCommitTimer;
    private T3GestureScene? _t3g;
    private bool _t3gCommit;
    private T3Prewarm? _t3Prewarm;
    private bool _t3PrewarmRunning;
    private Guid? _t3PrewarmNextId;
    private long _t3HoverPickTicks;
    private bool _tilt3DForceFlat;
    private bool _tilt3DPointerFlat;
    private bool _tilt3DDepthDirty;
    private Tilt3DLayeredFrame? _tilt3DFrame;
    private Tilt3DCacheKey? _tilt3DCacheKey;
    private Tilt3DSettings? _tilt3DTargetPose;
    private UiAnimation? _tilt3DAnimation;
    private bool _tilt3DAnimating;
    private Bitmap? _tilt3DFallbackBitmap;
    private Tilt3DInputWindow? _tilt3DInput;
    private bool _tilt3DLiveEdit;
    private long _tilt3DLiveEditTicks;
    private System.Windows.Forms.Timer? _tilt3DSettleTimer;
    private bool _tilt3DObjectPeek;
    private bool _tilt3DFrameStale;
    private RenderedFrame? _previewFrame;
    private Size _previewDisplayRequest;
    private bool _previewGpuUploadRequest;
    private bool _displayCacheRunning;
    private bool _editorClosePending;
    private bool _editorCloseReady;
    private int _documentRequest;
    private int _backgroundImageRequest;
    private bool _firstPreviewRefinementPending;
    private Task<(EditableProjectDocument, ExportRecipe, RenderedFrame)>? _earlyFirstPreview;
    private CommandPalette? _commandPalette;

    /// <summary>
    /// Speaks a finished-action message through the canvas's UI Automation peer. Calls are silently
    /// dropped when any guard below fails, so callers get no signal that nothing was announced.
    /// </summary>
    private void AnnounceToScreenReader(string message)
    {
        // The message is dropped when the form is closing, when it is null, empty or whitespace,
        // or when its last character is the single ellipsis character '…'. That drops a progress
        // message such as "Saving…", while "Saved" is spoken. "Saving..." written with three
        // periods is not caught by this check. The last test skips canvases whose native window
        // has not been created yet.
        if (_closing || string.IsNullOrWhiteSpace(message) || message.EndsWith('…') || !_canvas.IsHandleCreated)
        {
            return;
        }

        // ActionCompleted marks the message as the result of a finished action.
        // ImportantMostRecent asks assistive technology to present it promptly and to drop older
        // pending notifications of the same kind, so quick successive calls leave only the newest
        // one spoken.
        _canvas.AccessibilityObject.RaiseAutomationNotification(
            AutomationNotificationKind.ActionCompleted,
            AutomationNotificationProcessing.ImportantMostRecent,
            message);
    }
}
