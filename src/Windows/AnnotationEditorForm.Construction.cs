/*
 * Builds the annotation editor window and the state it keeps for its lifetime. The field
 * initializers create the context menus, the fixed-interval WinForms timers, the reusable point
 * buffers, the lock objects and the worker task slots. The constructor normalizes the document and
 * picks the export scale and upscaler from the arguments, then from settings, then from fixed
 * fallbacks. It creates and wires the canvas, and builds the inspector and the shell inside one
 * suspended layout pass. It then subscribes the Shown handlers, the last of which queues the first
 * preview render unless an early render already produced the preview bitmap.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Forms;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm : Form
{
    private readonly Random _beautifyRandom = new Random();
    private readonly EditorSelectionPill _toolSelectionPill = new EditorSelectionPill();
    private readonly EditorSelectionPill _inspectorSelectionPill = new EditorSelectionPill();
    private readonly UiPaintCache _editorPaint = new UiPaintCache();
    private readonly Dictionary<EditorTool, Button> _modernToolButtons = new Dictionary<EditorTool, Button>();
    private readonly ContextMenuStrip _shapeMenu = new ContextMenuStrip();
    private readonly ContextMenuStrip _drawHighlightMenu = new ContextMenuStrip();
    private readonly ContextMenuStrip _privacyMenu = new ContextMenuStrip();
    private readonly ContextMenuStrip _moreToolsMenu = new ContextMenuStrip();
    private readonly ContextMenuStrip _mostUsedCustomizationMenu = new ContextMenuStrip();
    private readonly ContextMenuStrip _mostUsedSlotMenu = new ContextMenuStrip();
    private readonly ContextMenuStrip _galdaVioMenu = new ContextMenuStrip();
    private readonly ContextMenuStrip _headerPresetMenu = new ContextMenuStrip();
    private readonly ContextMenuStrip _headerOverflowMenu = new ContextMenuStrip();
    /// <summary>
    /// The three hold timers share a 480 ms interval, so each of these grouped buttons waits the
    /// same time before its hold tick fires.
    /// </summary>
    private readonly System.Windows.Forms.Timer _shapeHoldTimer = new System.Windows.Forms.Timer { Interval = 480 };
    private readonly System.Windows.Forms.Timer _drawHighlightHoldTimer = new System.Windows.Forms.Timer { Interval = 480 };
    private readonly System.Windows.Forms.Timer _privacyHoldTimer = new System.Windows.Forms.Timer { Interval = 480 };
    /// <summary>
    /// This array and _mostUsedButtons are both fixed at three entries and never reallocated,
    /// because both fields are readonly.
    /// </summary>
    private readonly EditorTool[] _mostUsedSlotTools = new EditorTool[3];
    private readonly Button[] _mostUsedButtons = new Button[3];
    private readonly System.Windows.Forms.Timer _editorSettingsSaveTimer = new System.Windows.Forms.Timer { Interval = 450 };
    /// <summary>
    /// At 140 ms this is the shortest editor timer apart from _displayPreviewCacheTimer at 80 ms.
    /// </summary>
    private readonly System.Windows.Forms.Timer _canvasPresentationCommitTimer = new System.Windows.Forms.Timer { Interval = 140 };
    private EditorThemePalette _editorTheme = EditorThemePalette.Light;
    private string _editorFileName = string.Empty;
    private string _lastSavedEditorFileName = string.Empty;
    private bool _inspectorShowingProperties = true;
    private bool _inspectorVisible = true;
    private float _inspectorReveal = 1f;
    private float _inspectorSpriteReveal = 1f;
    private int _standardInspectorWidth = 320;
    private double _canvasZoom = 1d;
    private EditorTool _drawGroupTool = EditorTool.Draw;
    private EditorTool _shapeGroupTool = EditorTool.Rectangle;
    private int _realizedLayerStart = -1;
    private Button[] _inspectorSizePresetButtons = Array.Empty<Button>();
    private readonly System.Windows.Forms.Timer _upscalerPreviewRefreshTimer = new System.Windows.Forms.Timer { Interval = 320 };
    private readonly Dictionary<RasterUpscaleBackend, UpscalerPreviewCard> _upscalerPreviewCards = new Dictionary<RasterUpscaleBackend, UpscalerPreviewCard>();
    private readonly List<Action> _editorMetricAppliers = new List<Action>();
    private readonly Dictionary<Control, int> _editorDesignWidths = new Dictionary<Control, int>();
    private int _legacyInspectorDpi = 96;
    private readonly Dictionary<Control, int> _legacyInspectorControlDpi = new Dictionary<Control, int>();
    private Control[] _deviceCardRows = Array.Empty<Control>();
    private Bitmap[] _deviceAngleThumbnails = Array.Empty<Bitmap>();
    private SolidBrush[] _deviceColourBrushes = Array.Empty<SolidBrush>();
    private DeviceFrameSettings _devFramingDragFrom = DeviceFrameSettings.Off;
    private (double, double) _devZoomAnchor = (0.5, 0.5);
    /// <summary>
    /// _deviceSync, _previewRenderSync and _livePreviewSync are separate lock objects, so locking
    /// one does not block code that locks another.
    /// </summary>
    private readonly object _deviceSync = new object();
    private readonly PointF[] _deviceChromeQuad = new PointF[4];
    private readonly PointF[] _deviceBoundsQuad = new PointF[4];
    /// <summary>
    /// The quad and ring buffers are allocated once and refilled in place. Readonly fixes the array
    /// reference, not its contents, so this 48-point ring and the 49-point _t3Ring keep their
    /// lengths.
    /// </summary>
    private readonly PointF[] _deviceChromeRing = new PointF[48];
    private readonly AnnotationRenderingSession _renderSession = new AnnotationRenderingSession();
    private readonly object _previewRenderSync = new object();
    private ExportRecipe _pendingPreviewRecipe = ExportRecipe.Default;
    private readonly object _livePreviewSync = new object();
    private ExportRecipe _pendingLivePreviewRecipe = ExportRecipe.Default;
    /// <summary>
    /// Its Tick handler in the constructor stops the timer before starting the refresh, so each
    /// Start produces at most one refresh per tick.
    /// </summary>
    private readonly System.Windows.Forms.Timer _displayPreviewCacheTimer = new System.Windows.Forms.Timer { Interval = 80 };
    private Button[] _inspectorArrangeButtons = Array.Empty<Button>();
    private Color _inspectorColorSwatchColor = Color.Black;
    private byte _inspectorColorSwatchAlpha = 255;
    private readonly List<Control> _inspectorLayoutSuspended = new List<Control>();
    private InspectorPage[] _inspectorCanvasPages = Array.Empty<InspectorPage>();
    /// <summary>
    /// Both guide lists are created with capacity 2, so holding up to two (bool, double) entries
    /// needs no reallocation.
    /// </summary>
    private readonly List<(bool, double)> _snapGuides = new List<(bool, double)>(2);
    private readonly List<(bool, double)> _previousSnapGuides = new List<(bool, double)>(2);
    private readonly List<double> _snapTargetsX = new List<double>();
    private readonly List<double> _snapTargetsY = new List<double>();
    private int _lastNudgeSelectionVersion = -1;
    private SceneLighting _lightGizmoStartLighting = SceneLighting.Off;
    private Tilt3DSettings _lightGizmoStartPose = Tilt3DSettings.Off;
    private LightRow[] _lightRows = Array.Empty<LightRow>();
    private GraphicsPath[] _loupeShapeTilePaths = new GraphicsPath[LoupeShapes.Length];
    /// <summary>
    /// Uses OrdinalIgnoreCase, so two keys that differ only in letter case count as the same
    /// pending entry.
    /// </summary>
    private readonly HashSet<string> _quickFacesPending = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private int _quickPopupClosedCell = -1;
    private readonly CancellationTokenSource _redactionLifetime = new CancellationTokenSource();
    private readonly List<RedactionReviewEntry> _redactionReview = new List<RedactionReviewEntry>();
    private readonly List<(RedactionReviewEntry, ModernToggle)> _redactionReviewToggles = new List<(RedactionReviewEntry, ModernToggle)>();
    private int _redactionDefaultPadding = 2;
    private uint _redactionDefaultStart = 0xFF000000u;
    private uint _redactionDefaultEnd = 0xFF000000u;
    private AnnotationRect[] _redactionRevealRects = Array.Empty<AnnotationRect>();
    private readonly PointF[] _turnedChromeQuad = new PointF[4];
    private bool _textCaretOn = true;
    private Tilt3DRow[] _tilt3DRows = Array.Empty<Tilt3DRow>();
    private ObjectShadowRow[] _inspectorShadowRows = Array.Empty<ObjectShadowRow>();
    private Tilt3DSettings _t3Pose = Tilt3DSettings.Off;
    private int _t3Scale = 1;
    private float _t3Sx = 1f;
    private float _t3Sy = 1f;
    private readonly PointF[] _t3Quad = new PointF[4];
    private readonly PointF[] _t3Ring = new PointF[49];
    /// <summary>
    /// Unlike _t3Quad and _t3Ring, this 64-point buffer is not readonly and can be replaced with a
    /// different array.
    /// </summary>
    private PointF[] _t3Poly = new PointF[64];
    private Tilt3DSettings _t3FramingDragFrom = Tilt3DSettings.Off;
    private (double U, double V) _t3ZoomAnchor = (0.5, 0.5);
    private Tilt3DSettings _tilt3DDisplayPose = Tilt3DSettings.Off;
    private readonly CancellationTokenSource _editorLifetime = new CancellationTokenSource();
    private readonly HashSet<Task> _editorWorkers = new HashSet<Task>();
    /// <summary>
    /// The task slots start as Task.CompletedTask instead of null, so code that awaits or chains
    /// onto them needs no null check before the first real task is stored.
    /// </summary>
    private Task _imageLayerOrder = Task.CompletedTask;
    private Task _projectSaveOrder = Task.CompletedTask;
    private Task _upscalerWorker = Task.CompletedTask;
    private Task _editorSettingsWrite = Task.CompletedTask;
    private Task _previewWorker = Task.CompletedTask;
    private Task _livePreviewWorker = Task.CompletedTask;

    public AnnotationEditorForm(EditableProjectDocument document,
        AppSettings settings,
        ExportScale? initialOutputScale = null,
        RasterUpscaleBackend? initialUpscaleBackend = null,
        bool inspectAtActualSize = false,
        bool renderFirstPreviewEarly = false)
    {
        // Typography is initialized first because the form Font is created from AppTypography
        // further down.
        AppTypography.Initialize();
        // Later code reads the normalized document from _document, not the argument as passed.
        _document = document.Normalize();
        _settings = settings;
        _redactionOcrProvider = AnnotationEditorHost.GetOcrProvider(settings.OcrProvider);
        // The scale comes from three sources in order. A defined initialOutputScale wins. An
        // undefined one, such as an out-of-range cast, falls through to settings.ExportScale if
        // that is defined, and ExportScale.OneX is the last resort.
        ExportScale scale = initialOutputScale is { } requested &&
            Enum.IsDefined(requested) ? requested : Enum.IsDefined(settings.ExportScale) ? settings.ExportScale : ExportScale.OneX;
        // DefaultColorBgra uses the saved EditorAnnotationColorBgra when it is not null; otherwise
        // it uses the accent of the resolved settings theme, converted to opaque BGRA.
        _editorState = new AnnotationEditorSessionState(scale)
        {
            DefaultRedactionFillMode = settings.DefaultRedactionFillMode,
            DefaultColorBgra = settings.EditorAnnotationColorBgra ??
            ToOpaqueBgra(EditorThemePalette.Resolve(settings.EditorTheme).Accent)
        };
        // The upscaler uses the same order as the scale: a defined argument, then a defined
        // settings value, then Fsr1.
        RasterUpscaleBackend requestedUpscaler = initialUpscaleBackend is { } defaultUpscaler &&
            Enum.IsDefined(defaultUpscaler) ? defaultUpscaler : Enum.IsDefined(settings.RasterUpscaleBackend) ?
            settings.RasterUpscaleBackend : RasterUpscaleBackend.Fsr1;
        _editorUpscaleBackend = requestedUpscaler;
        // Even an explicitly requested backend is replaced with Fsr1 when the router reports it is
        // not configured, so _editorUpscaleBackend is not left pointing at an unconfigured
        // provider.
        if (!RasterUpscaleRouter.IsProviderConfigured(_editorUpscaleBackend))
        {
            _editorUpscaleBackend = RasterUpscaleBackend.Fsr1;
        }

        // Let the offscreen renderer warm up while the editor window and
        // inspector are constructed.
        if (renderFirstPreviewEarly)
        {
            StartEarlyFirstPreviewRender();
        }
        Text = "GaldaVio Pro — Annotate";
        Icon = AppIcon.CreateCopy();
        Font = AppTypography.Create(9f, UiFontWeight.Regular,
            GraphicsUnit.Point, UiFontRole.Body);
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(900, 620);
        ClientSize = new Size(1240, 800);
        KeyPreview = true;
        // Multicast handlers run in subscription order, so on Shown the backdrop handler runs
        // first, then the CPU-budget handler, then OnEditorFormShown, and
        // QueueInitialPreviewRender runs last.
        Shown += OnEditorShownForBackdrop;
        Shown += OnEditorCpuVisibleForFirstPreviewBudget;
        EditorThemePalette.AppearanceChanged += OnAppearanceChanged;
        FormClosed += OnEditorFormClosed;
        // Paired with ResumeLayout(true) at the end of the constructor. Building the canvas,
        // inspector and shell while suspended avoids a layout pass for each control, and the true
        // argument applies the pending layout once.
        SuspendLayout();
        _canvas = new EditorCanvas
        {
            Dock = DockStyle.Fill,
            BackColor = _editorTheme.SurfaceApp,
            TabStop = true,
            AllowDrop = true,
            AccessibleName = "Screenshot canvas",
            AccessibleRole = AccessibleRole.Graphic,
        };
        // The lambda defers the tab decision to CanvasWantsTab each time, passing on the direction
        // flag.
        _canvas.WantsTab = forward => CanvasWantsTab(forward);
        InitializeGpuCanvas();
        _canvas.Paint += CanvasPaint;
        _canvas.MouseDown += CanvasMouseDown;
        _canvas.MouseMove += CanvasMouseMove;
        _canvas.MouseUp += CanvasMouseUp;
        _canvas.DragEnter += CanvasDragEnter;
        _canvas.DragDrop += CanvasDragDrop;

        BuildInspectorPanel();
        BuildModernEditorShell();
        // Preview bitmap is queued after the shell is on screen; see
        // QueueInitialPreviewRender invoked from the Shown handler below.
        _displayPreviewCacheTimer.Tick += (_, _) =>
        {
            // Stopping first makes each timer Start a one-shot request; another refresh needs
            // another Start.
            _displayPreviewCacheTimer.Stop();
            // The display-sized cache is rendered on a worker; the task is not awaited here.
            _ = RefreshDisplayPreviewCacheAsync();
        };

        // Tool status and the inspector are synced before ResumeLayout, so the first layout pass
        // uses their current values.
        UpdateToolStatus(null, true);
        SyncInspector();
        ResumeLayout(true);
        Shown += OnEditorFormShown;
        KeyDown += EditorKeyDown;
        Shown += (_, _) => QueueInitialPreviewRender();
    }

    /// <summary>
    /// Queues the first preview render once, after the editor has been shown.
    /// </summary>
    private void QueueInitialPreviewRender()
    {
        // Returns early once the render has been queued, or once the form is closing, so a
        // repeated Shown or a late call during close does nothing.
        if (_initialPreviewQueued || _closing)
        {
            return;
        }
        // The flag is set before the bitmap check, so the guard above also holds when the early
        // render already produced _previewBitmap and nothing is queued here.
        _initialPreviewQueued = true;
        // Skipped when StartEarlyFirstPreviewRender already produced _previewBitmap.
        if (_previewBitmap is null)
        {
            QueuePreviewRender(false);
        }
    }
}
