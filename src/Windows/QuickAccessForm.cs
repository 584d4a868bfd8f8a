/*
 * Runs the popup that appears after a capture. It shows a fitted preview of the capture and builds
 * an ExportRecipe from the format, scale, upscaler, enhancement and HDR controls, which Copy,
 * Export, Inspect, Pin and drag-out then render. Control changes queue preview renders. One
 * background worker handles them, always taking the newest pending recipe, while a generation
 * counter guarded by _previewSync discards stale results that come back through BeginInvoke. A
 * recent rendered frame is cached when it is small enough and reused while the recipe still
 * matches. Copy, Export and Inspect share one in-flight guard, and an auto-close timer and an
 * animated dismiss control when the window goes away.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using SystemFonts = System.Drawing.SystemFonts;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

/// <summary>
/// A borderless, topmost popup that stays out of the taskbar. The constructor builds every control
/// at once, while the first preview, the extra export formats and the capture completion (through
/// Complete) arrive later.
/// </summary>
internal sealed class QuickAccessForm : ModernChromeForm, IQuickAccessPopup
{
    /// <summary>
    /// Makes the Dispose work below run only once, even if Dispose is called again.
    /// </summary>
    private bool _resourcesDisposed;
    /// <summary>
    /// Largest pixel buffer kept in _previewFrame for reuse. A 2× render of 1920×1080 is
    /// 3840×2160×4 = 33,177,600 bytes, which fits under 33,554,432. A 2× render of 2560×1440 needs
    /// 58,982,400 bytes and is not cached.
    /// </summary>
    private const int MaximumCachedPreviewBytes = checked(32 * 1024 * 1024);
    /// <summary>
    /// Together with PreviewRenderHeight, this is the box the preview bitmap is fitted into.
    /// Sources smaller than the box are never enlarged.
    /// </summary>
    private const int PreviewRenderWidth = 610;
    private const int PreviewRenderHeight = 388;
    /// <summary>Expanded width hosts the Enhance sidebar.</summary>
    private const int FullQuickAccessWidth = 918;
    /// <summary>
    /// Client width when the Enhance panel is hidden. The expanded width is this 640 plus the
    /// 262-pixel panel plus a 16-pixel margin, which gives 918.
    /// </summary>
    private const int CollapsedQuickAccessWidth = 640;
    private const int FullQuickAccessHeight = 500;
    private readonly CapturePreview _capture;
    private readonly AppSettings _settings;
    /// <summary>
    /// Starts as the preview's graph. Complete swaps it when the finished capture brings its own
    /// graph, and later renders use whichever graph is current at that moment.
    /// </summary>
    private EnhancedRenderGraph _renderGraph;
    private EditorThemePalette _theme;
    /// <summary>
    /// Remembers whether the status line holds an error, so a theme retarget can pick the danger or
    /// the accent colour again.
    /// </summary>
    private bool _operationStatusIsError;
    /// <summary>
    /// Created only when the auto-close setting is positive, so it can stay null. Every use goes
    /// through ?. or a null check.
    /// </summary>
    private readonly System.Windows.Forms.Timer _autoCloseTimer;
    private readonly ToolTip _actionToolTip;
    /// <summary>
    /// Rebuilt on every More click. The previous strip is disposed first, and the last one is
    /// disposed in Dispose.
    /// </summary>
    private ContextMenuStrip? _moreMenu;
    private const int Margin16 = 16;
    private const int QualityPanelWidth = 262;
    private const int QualityPanelPad = 16;
    /// <summary>
    /// 262 − 2×16 = 230, the width of the labels and controls inside the quality panel.
    /// </summary>
    private const int QualityPanelInner = QualityPanelWidth - (2 * QualityPanelPad);
    private readonly ModernChoice _format;
    private readonly ModernChoice _scale;
    private readonly ModernChoice _upscaler;
    private readonly ModernToggle _textFringeCleanup;
    private readonly ModernToggle _enhancedRender;
    private readonly ModernToggle _preserveHdr;
    private readonly ModernNumberBox _quality;
    private readonly QuickAccessPreviewBox _preview;
    private readonly Label _previewModeLabel;
    private readonly Label _details;
    private readonly Label _operationStatus;
    private readonly CompositionBusyIndicator _operationBusy;
    private readonly Label _warning;
    private readonly ModernActionButton _copyButton;
    private readonly ModernActionButton _exportButton;
    /// <summary>
    /// Press point on the preview. A drag starts only once the pointer leaves the system drag
    /// rectangle centred on this point.
    /// </summary>
    private Point _dragStart;
    private bool _dragCandidate;
    /// <summary>
    /// Guards _previewWorkerRunning and _pendingPreviewRecipe, and the worker's read of
    /// _previewGeneration, between the UI thread and the preview worker.
    /// </summary>
    private readonly object _previewSync = new();
    /// <summary>
    /// Cancelled in Dispose, which stops drag-out, OCR, folder reveal and inspection work that is
    /// still pending.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Goes up on every preview request and in Dispose. A rendered result is applied only if the
    /// generation it was started under is still current.
    /// </summary>
    private int _previewGeneration;
    private bool _previewWorkerRunning;
    /// <summary>
    /// The newest recipe waiting to be rendered. New requests overwrite it, so the worker skips
    /// straight to the latest settings instead of rendering each one.
    /// </summary>
    private ExportRecipe? _pendingPreviewRecipe;
    private bool _closing;
    /// <summary>
    /// Visual key of the bitmap shown now, or null if none. An equal key lets QueuePreviewRefresh
    /// skip a render.
    /// </summary>
    private PreviewVisualKey? _previewVisualKey;
    /// <summary>
    /// Full-resolution frame behind the preview, kept only under MaximumCachedPreviewBytes.
    /// _previewRecipe holds the recipe it was rendered with, and both are null together.
    /// </summary>
    private RenderedFrame? _previewFrame;
    private ExportRecipe? _previewRecipe;
    /// <summary>
    /// Null until Complete runs. OpenFolder and CreateInMemoryResult read its artifact only when
    /// the kind is Captured.
    /// </summary>
    private CaptureResult? _completion;
    /// <summary>
    /// Holds a finalization failure message. It is shown first in the warning text and turns the
    /// warning the danger colour.
    /// </summary>
    private string? _terminalStatus;
    private bool _hdrPreserveAvailable;
    private bool _motionOpened;
    /// <summary>
    /// Tick count when the open animation should be over, used so a close does not cut the pop-in
    /// short.
    /// </summary>
    private long _openMotionEndsAt;
    /// <summary>
    /// _dismissStarted marks a close animation in progress, and _dismissFinished lets the final
    /// Close call through OnFormClosing.
    /// </summary>
    private bool _dismissStarted;
    private bool _dismissFinished;
    private bool _copyInFlight;
    private bool _exportInFlight;
    private bool _inspectInFlight;
    /// <summary>
    /// Set once the user goes past the sensitive-data prompt, so later copies in this popup skip
    /// the scan.
    /// </summary>
    private bool _sensitiveCopyAcknowledged;
    /// <summary>
    /// One guard shared by Copy, Export and Inspect. While any of them runs, the others return at
    /// once and the More menu disables Inspect and Copy-and-keep-open.
    /// </summary>
    private bool HasPrimaryOperationInFlight => _copyInFlight || _exportInFlight || _inspectInFlight;
    // Muted labels re-themed on live theme retarget.
    private readonly List<(Label Label, bool OnQualityPanel)> _mutedLabels = [];
    /// <summary>
    /// Shared by every More menu that is built, and disposed only when the form is disposed.
    /// </summary>
    private readonly Font _moreMenuFont = AppTypography.CreateChoice(9.75f);

    /// <summary>
    /// Recipe fields that change the preview's pixels. Format, encoding quality, file name template
    /// and suffix policy are not part of it, so changing them refreshes only the details text and
    /// does not re-render.
    /// </summary>
    private readonly record struct PreviewVisualKey(
        ExportScale Scale,
        ExportColorMode ColorMode,
        bool TextFringeCleanup,
        RenderVariant RenderVariant,
        RasterUpscaleBackend RasterUpscaleBackend)
    {
        public static PreviewVisualKey FromRecipe(ExportRecipe recipe)
        {
            return new PreviewVisualKey(
                recipe.Scale,
                recipe.ColorMode,
                recipe.TextFringeCleanup,
                recipe.RenderVariant,
                recipe.RasterUpscaleBackend);
        }
    }

    /// <summary>
    /// Builds every control inside SuspendLayout at fixed pixel positions, then wires events, then
    /// applies DPI scaling, chrome, glass and placement. No preview is rendered here; the first one
    /// is queued once the handle exists.
    /// </summary>
    public QuickAccessForm(CapturePreview preview, AppSettings settings)
    {
        SuspendLayout();
        _capture = preview;
        _settings = settings;
        _theme = EditorThemePalette.Resolve(settings.EditorTheme);
        _renderGraph = preview.RenderGraph;
        // The palette is passed as a lambda, so the tool tip reads the current _theme even after a
        // retarget replaces it.
        _actionToolTip = GaldaVioToolTip.Create(() => _theme, 400, 8000);
        Text = "GaldaVio Pro — Quick Access";
        ShowInTaskbar = false;
        TopMost = true;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        // Opens collapsed. The Enhance button widens the client area to show the quality panel.
        ClientSize = new Size(CollapsedQuickAccessWidth, FullQuickAccessHeight);
        KeyPreview = true;
        DoubleBuffered = true;
        Font = AppTypography.Create(9f, UiFontWeight.Regular, GraphicsUnit.Point, UiFontRole.Body);
        BackColor = _theme.PanelBottom;
        ForeColor = _theme.Text;
        ModernActionButton? initialFocusButton = null;
        _preview = new QuickAccessPreviewBox(_theme)
        {
            Left = 16,
            Top = 16,
            Width = 608,
            Height = 388,
            SizeMode = PictureBoxSizeMode.Zoom,
            BorderStyle = BorderStyle.None,
            Cursor = Cursors.Hand,
            BackColor = _theme.CanvasTop,
            AccessibleName = "Capture preview",
            Visible = true
        };
        _preview.MouseDown += PreviewMouseDown;
        _preview.MouseMove += PreviewMouseMove;
        Controls.Add(_preview);

        // These inline labels are hidden at the end of construction. The controls next to them are
        // then moved into the quality panel, which has its own labels, so these positions are only
        // placeholders.
        var formatLabel = AddInlineLabel("Format", 16, 260, 54);
        _format = CreateChoice();
        _format.SetBounds(74, 256, 118, 30);
        _format.AccessibleName = "Quick Access export format";
        _format.Items.AddRange([ExportImageFormat.Png, ExportImageFormat.Jpeg, ExportImageFormat.WebP]);
        // The saved format may not be among the three built-in items, for example a format that is
        // added only later by LoadDeferredExportCapabilities, so a -1 result falls back to PNG.
        _format.SelectedIndex = FindChoiceIndex(_format, settings.ExportFormat);
        if (_format.SelectedIndex < 0)
        {
            _format.SelectedIndex = FindChoiceIndex(_format, ExportImageFormat.Png);
        }
        Controls.Add(_format);

        var scaleLabel = AddInlineLabel("Scale", 208, 260, 44);
        _scale = CreateChoice();
        _scale.SetBounds(256, 256, 118, 30);
        _scale.AccessibleName = "Quick Access export scale";
        _scale.Items.AddRange(["1× source", "2× upscale"]);
        // Any saved scale other than TwoX maps to index 0 (1×).
        _scale.SelectedIndex = settings.ExportScale == ExportScale.TwoX ? 1 : 0;
        Controls.Add(_scale);

        _upscaler = CreateChoice();
        _upscaler.AccessibleName = "Quick Access quality upscaler";
        _upscaler.Items.AddRange(["AMD FSR 1", "Anime4K Line-Art", "RealESRGAN (model required)"]);
        // These indices must match the item order above and the mapping in
        // SelectedUpscalerBackend. Unknown backends show as index 0 (FSR 1).
        _upscaler.SelectedIndex = settings.RasterUpscaleBackend switch
        {
            RasterUpscaleBackend.Anime4KLineArt => 1,
            RasterUpscaleBackend.RealEsrgan => 2,
            _ => 0
        };
        Controls.Add(_upscaler);

        _textFringeCleanup = CreateToggle();
        _textFringeCleanup.SetBounds(390, 258, 190, 24);
        _textFringeCleanup.Text = "Fringe cleanup";
        _textFringeCleanup.Checked = settings.TextFringeCleanup;
        _textFringeCleanup.AccessibleName = "Text fringe cleanup";
        Controls.Add(_textFringeCleanup);

        var qualityLabel = AddInlineLabel("QUALITY", 16, 296, 90);
        _quality = CreateNumberBox();
        _quality.SetBounds(110, 292, 88, 30);
        // Quality is limited to 85–100. UpdateWarning enables the box only for JPEG, WebP and
        // HEIC.
        _quality.Minimum = 85;
        _quality.Maximum = 100;
        _quality.Value = settings.JpegQuality;
        _quality.AccessibleName = "Export quality";
        Controls.Add(_quality);

        // The mode label and _details share the status row at top 410 with _operationStatus.
        // ShowFullQuickAccessStatus hides these two while a status is shown, and
        // HideQuickAccessStatus brings them back.
        _previewModeLabel = new ModernTextLabel
        {
            Left = 16,
            Top = 410,
            Width = 112,
            Height = 24,
            Text = "Fitted preview",
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = _theme.MutedText,
            BackColor = _theme.PanelBottom,
            AccessibleName = "Fitted preview",
            AccessibleDescription =
                "The Quick Access thumbnail is fitted to the popup and is not a 100 percent pixel view.",
            Visible = true
        };
        Controls.Add(_previewModeLabel);

        _details = new ModernTextLabel
        {
            Left = 128,
            Top = 410,
            Width = 394,
            Height = 24,
            TextAlign = ContentAlignment.MiddleRight,
            ForeColor = _theme.MutedText,
            BackColor = _theme.PanelBottom,
            AutoEllipsis = true,
            Visible = true
        };
        Controls.Add(_details);

        // Starts hidden. Its width is changed later by SetOperationBusy so the text sits beside
        // the spinner.
        _operationStatus = new ModernTextLabel
        {
            Left = 16,
            Top = 410,
            Width = 506,
            Height = 24,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = _theme.Accent,
            BackColor = _theme.PanelBottom,
            AutoEllipsis = true,
            AccessibleName = "Quick Access status",
            Visible = false
        };
        Controls.Add(_operationStatus);
        // The spinner sits at the left of the same status row and is shown only while an operation
        // runs.
        _operationBusy = CreateOperationBusy();

        _enhancedRender = CreateToggle();
        _enhancedRender.SetBounds(16, 326, 178, 30);
        _enhancedRender.Text = "Enhanced render";
        _enhancedRender.Checked = false;
        // Enhanced render has an effect only when the render graph accepted nodes, so the toggle
        // starts disabled when there are none.
        _enhancedRender.Enabled = _renderGraph.HasAcceptedNodes;
        _enhancedRender.AccessibleName = "Enhanced render preview";
        Controls.Add(_enhancedRender);

        // Stays hidden and disabled until UpdateHdrControls sees both HDR support for this frame
        // and JPEG XR selected.
        _preserveHdr = CreateToggle();
        _preserveHdr.SetBounds(16, 358, 178, 24);
        _preserveHdr.Text = "Preserve HDR (.jxr)";
        _preserveHdr.Checked = false;
        _preserveHdr.Enabled = false;
        _preserveHdr.AccessibleName = "Preserve HDR as JPEG XR";
        _preserveHdr.Visible = false;
        Controls.Add(_preserveHdr);

        _warning = new ModernTextLabel
        {
            Left = 206,
            Top = 323,
            Width = 420,
            Height = 38,
            ForeColor = _theme.Accent,
            BackColor = _theme.PanelBottom,
            AutoEllipsis = true,
            Visible = true
        };
        Controls.Add(_warning);

        // See the note at the first inline label: these labels give way to the quality panel's own
        // labels.
        formatLabel.Visible = false;
        scaleLabel.Visible = false;
        qualityLabel.Visible = false;

        var qualityPanel = CreateQualityPanel();
        qualityPanel.Visible = false;
        Controls.Add(qualityPanel);
        // Must run after the panel exists. It re-parents the option controls and resets their
        // bounds for the 230-pixel panel column.
        MoveQualityControlsIntoPanel(qualityPanel);

        var qualityButton = new ModernActionButton(_theme)
        {
            Text = "Enhance ›",
            Left = 530,
            Top = 406,
            Width = 94,
            Height = 32,
            Font = AppTypography.CreateCommand(9f),
            Cursor = Cursors.Hand,
            AccessibleName = "Toggle enhancement and output controls"
        };
        // Expanding widens the client area to 918 so the panel at x=640 becomes visible.
        // PositionWindow then runs again because the new width changes where the chosen corner
        // puts the window.
        qualityButton.Click += (_, _) =>
        {
            qualityPanel.Visible = !qualityPanel.Visible;
            ClientSize = new Size(DpiLayout.Px(this, qualityPanel.Visible
                ? FullQuickAccessWidth
                : CollapsedQuickAccessWidth), ClientSize.Height);
            qualityButton.Text = qualityPanel.Visible ? "Enhance ‹" : "Enhance ›";
            PositionWindow();
            ResetAutoClose();
        };
        Controls.Add(qualityButton);
        qualityButton.BringToFront();
        _actionToolTip.SetToolTip(qualityButton, "Show or hide format, scale, and enhancement controls");

        // Alt is read at click time, so holding Alt while activating Copy keeps the popup open.
        _copyButton = AddButton("Copy", 16, 96, () => CopyToClipboard(ModifierKeys.HasFlag(Keys.Alt)));
        initialFocusButton = _copyButton;
        var editButton = AddButton("Edit", 120, 104, Annotate);
        _actionToolTip.SetToolTip(editButton, "Open the capture in the annotation editor");
        _exportButton = AddButton("Export", 232, 112, SaveAs);
        // Declared first so the lambda can capture the variable. It is assigned before any click
        // can happen.
        ModernActionButton? moreButton = null;
        moreButton = AddButton("More", 352, 104, () => ShowMoreMenu(moreButton!));
        _actionToolTip.SetToolTip(moreButton, "More actions · inspect at 100%, open folder, pin");
        _copyButton.AccessibleDescription = "Copy and close Quick Access. Hold Alt while activating Copy to keep Quick Access open.";
        _actionToolTip.SetToolTip(_copyButton, "Copy and close · Hold Alt to copy and keep Quick Access open");
        _exportButton.AccessibleDescription = "Export the current output to a file.";
        _actionToolTip.SetToolTip(_exportButton, "Export the current output to a file");
        _preview.AccessibleDescription = "Fitted preview. Use More, Inspect at 100%, to inspect one output pixel per screen pixel.";

        // Handlers are attached only after every control holds its starting value, so the
        // assignments above queue no renders. Format changes update HDR availability before the
        // refresh so the recipe reflects it.
        _format.SelectedIndexChanged += (_, _) =>
        {
            ResetAutoClose();
            UpdateHdrControls();
            QueuePreviewRefresh();
        };
        _scale.SelectedIndexChanged += (_, _) =>
        {
            ResetAutoClose();
            UpdateUpscalerControls();
            QueuePreviewRefresh();
        };
        // This handler can switch the scale to 2×, and in that case the scale handler queues the
        // refresh instead.
        _upscaler.SelectedIndexChanged += UpscalerSelectedIndexChanged;
        _textFringeCleanup.CheckedChanged += (_, _) =>
        {
            ResetAutoClose();
            QueuePreviewRefresh();
        };
        _enhancedRender.CheckedChanged += (_, _) =>
        {
            ResetAutoClose();
            QueuePreviewRefresh();
        };
        _preserveHdr.CheckedChanged += (_, _) => HandlePreserveHdrChanged();
        // Quality does not change the preview, so only the warning and the quality box's enabled
        // state are updated.
        _quality.ValueChanged += (_, _) =>
        {
            ResetAutoClose();
            UpdateWarning(CurrentRecipe());
        };
        // KeyPreview is set above, so these shortcuts work whichever child control has focus.
        KeyDown += (_, eventArgs) =>
        {
            if (eventArgs.KeyCode == Keys.Escape)
            {
                Close();
            }
            else if (eventArgs.Control && eventArgs.KeyCode == Keys.C)
            {
                CopyToClipboard(eventArgs.Alt);
            }
            else if (eventArgs.Control && eventArgs.KeyCode == Keys.S)
            {
                SaveAs();
            }
        };
        // Runs after construction, so _autoCloseTimer has already been assigned (or left null) by
        // then. Format probing starts only after the window is visible.
        Shown += (_, _) =>
        {
            initialFocusButton?.Focus();
            _autoCloseTimer?.Start();
            LoadDeferredExportCapabilities();
        };

        // Seconds are turned into milliseconds with overflow checking, for example 8 → 8000. A
        // value of zero or less leaves the timer null, and the popup then never closes by itself.
        if (settings.QuickAccessAutoCloseSeconds > 0)
        {
            _autoCloseTimer = new System.Windows.Forms.Timer
            {
                Interval = checked(settings.QuickAccessAutoCloseSeconds * 1000)
            };
            _autoCloseTimer.Tick += (_, _) => HandleAutoCloseTick();
        }
        // Moving or pressing on the preview counts as activity and restarts the auto-close
        // countdown.
        _preview.MouseMove += (_, _) => ResetAutoClose();
        _preview.MouseDown += (_, _) => ResetAutoClose();

        // Disables the upscaler choice if Preserve HDR is on. At construction Preserve HDR is off,
        // so the choice stays enabled.
        UpdateUpscalerControls();
        DpiLayout.ApplyToBuiltForm(this);
        ApplyModernChrome(_theme, Text, resizable: false);
        DpiLayout.ClampToWorkingArea(this);
        EnableGlassBackdrop();
        // Labels that sit on the glass backdrop become transparent. SetOpaqueBack later leaves
        // them alone during theme retargets.
        foreach (var label in ModernContentPanel.Controls.OfType<Label>())
        {
            if (AeroGlass.IsOnGlass(label))
            {
                label.BackColor = Color.Transparent;
            }
        }

        HostGlass.Register(this);
        // Placed after DPI scaling and chrome, so the final size is used to clamp the window to
        // its corner.
        PositionWindow();
        ResumeLayout(performLayout: true);
    }

    /// <summary>
    /// Applies the rounded frame and queues the first preview render. The render needs the handle,
    /// because PostPreviewResult drops results when IsHandleCreated is false.
    /// </summary>
    protected override void OnHandleCreated(EventArgs eventArgs)
    {
        base.OnHandleCreated(eventArgs);
        PopupMotion.ApplyRoundedFrame(Handle, _theme.IsDark);
        PopupMotion.Claim(this);
        // The open-motion setup runs only before the window has first been shown, not when the
        // handle is created again later.
        if (!_motionOpened)
        {
            MotionTransitions.PrepareOpen(this);
        }
        QueuePreviewRefresh();
    }

    protected override void OnShown(EventArgs eventArgs)
    {
        base.OnShown(eventArgs);
        PositionWindow();
        _motionOpened = true;
        // Records when the pop-in ends: the scaled 160 ms duration plus 30 ms of slack.
        // OnFormClosing reads this value.
        _openMotionEndsAt = Environment.TickCount64 + UiMotion.Duration(160) + 30L;
        PopupMotion.PopIn(this);
    }

    /// <summary>
    /// Turns a user close into an animated dismiss: it cancels this close, plays PopOut, then
    /// FinishDismissAsync closes for real. Closes for other reasons, closes already cancelled
    /// elsewhere, and the final pass after the animation go straight through.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs eventArgs)
    {
        base.OnFormClosing(eventArgs);
        if (eventArgs.Cancel || _dismissFinished || eventArgs.CloseReason != CloseReason.UserClosing)
        {
            return;
        }
        // A second close request during the animation is cancelled, so the popup closes only once.
        if (_dismissStarted)
        {
            eventArgs.Cancel = true;
            return;
        }
        // A hidden form, as after Hide in Annotate and Inspect, has nothing to animate and closes
        // at once.
        if (!Visible)
        {
            return;
        }
        // Setting _closing here makes pending async work and preview results stop touching the UI
        // from now on.
        _closing = true;
        _autoCloseTimer?.Stop();

        // PopOut returns the animation length. Zero or less means no animation, and the close goes
        // ahead without waiting.
        var totalMs = PopupMotion.PopOut(this);
        if (totalMs <= 0)
        {
            return;
        }

        eventArgs.Cancel = true;
        _dismissStarted = true;
        // Waits for the longer of the pop-out and the rest of the pop-in plus 50 ms. For example,
        // a close 100 ms before the open ends with a 120 ms pop-out waits 150 ms.
        var remainingOpenMs = Math.Max(0L, _openMotionEndsAt - Environment.TickCount64 + 50);
        _ = FinishDismissAsync((int)Math.Max(totalMs, remainingOpenMs));
    }

    /// <summary>
    /// The finally block still closes the form even if the delay throws. _dismissFinished lets this
    /// Close pass the checks in OnFormClosing.
    /// </summary>
    private async Task FinishDismissAsync(int delayMs)
    {
        try
        {
            await Task.Delay(delayMs).ConfigureAwait(true);
        }
        finally
        {
            if (!IsDisposed)
            {
                _dismissFinished = true;
                Close();
            }
        }
    }

    /// <summary>
    /// Receives the finished capture. A new render graph updates whether Enhanced render can be
    /// used, and a failed kind stores a message for the warning. The preview already shown is kept,
    /// and only the warning text is rebuilt.
    /// </summary>
    public void Complete(CaptureResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        _completion = result;
        if (result.RenderGraph is not null)
        {
            _renderGraph = result.RenderGraph;
            // Enhanced render stays disabled while Preserve HDR is checked, even when the new
            // graph has accepted nodes.
            _enhancedRender.Enabled = _renderGraph.HasAcceptedNodes && !_preserveHdr.Checked;
            UpdateHdrControls();
        }
        _terminalStatus = result.Kind == CaptureResultKind.Captured
            ? null
            : $"Capture finalization failed: {result.Message} The in-memory capture remains available.";
        UpdateWarning(CurrentRecipe());
    }

    /// <summary>
    /// Registers the label as a bottom-surface label so ApplyRetargetedTheme gives it the
    /// PanelBottom background.
    /// </summary>
    private ModernTextLabel AddInlineLabel(string text, int left, int top, int width)
    {
        var label = new ModernTextLabel
        {
            Text = text,
            Left = left,
            Top = top,
            Width = width,
            Height = 24,
            ForeColor = _theme.MutedText,
            BackColor = _theme.PanelBottom,
            Font = AppTypography.CreateLabel(9f),
            TextAlign = ContentAlignment.MiddleLeft,
            Visible = true
        };
        Controls.Add(label);
        _mutedLabels.Add((label, false));
        return label;
    }

    /// <summary>
    /// The panel's left edge is the collapsed width, so it lies just outside the client area until
    /// the Enhance button widens the form.
    /// </summary>
    private ModernBufferedPanel CreateQualityPanel()
    {
        var panel = new ModernBufferedPanel
        {
            Left = CollapsedQuickAccessWidth,
            Top = 16,
            Width = QualityPanelWidth,
            Height = 468,
            BackColor = _theme.PanelTop,
            AccessibleName = "Quality and live upscaler preview"
        };
        panel.Paint += (_, eventArgs) => PaintQualityPanel(panel, eventArgs.Graphics);
        // The glass shape is computed each time from the panel's current DPI. At 144 DPI the
        // corner radius is 24 and the inset border is 1.125 pixels.
        AeroGlass.RegisterPane(panel, () =>
        {
            var dpi = panel.DeviceDpi;
            var radiusKernel = 16f * dpi / 96f;
            var border = 0.75f * dpi / 96f;
            return new GlassPaneSpec(
                new RectangleF(
                    border,
                    border,
                    Math.Max(1f, panel.Width - border * 2f),
                    Math.Max(1f, panel.Height - border * 2f)),
                radiusKernel,
                GlassPaneKind.Pane,
                AeroGlass.PanelFrost(panel.BackColor));
        });

        // Panel heading and hint. The hint gets a height of 32 and wraps instead of being cut off
        // with an ellipsis.
        AddQualityPanelLabel(panel, "QUALITY • LIVE PREVIEW", Margin16, 12, QualityPanelInner, AppTypography.CreateHeading(10.5f));
        var qualityHint = AddQualityPanelLabel(panel, "Changes below rerender this capture preview.", Margin16, 36,
            QualityPanelInner, AppTypography.Create(8.25f, UiFontWeight.Medium, GraphicsUnit.Point, UiFontRole.Body));
        qualityHint.Height = 32;
        qualityHint.AutoEllipsis = false;
        qualityHint.WrapText = true;
        AddQualityPanelLabel(panel, "Scale", Margin16, 68, QualityPanelInner, AppTypography.CreateLabel(9f));
        AddQualityPanelLabel(panel, "Upscaler", Margin16, 126, QualityPanelInner, AppTypography.CreateLabel(9f));
        AddQualityPanelLabel(panel, "Format", Margin16, 252, QualityPanelInner, AppTypography.CreateLabel(9f));
        AddQualityPanelLabel(panel, "Encoding quality (export)", Margin16, 310, QualityPanelInner, AppTypography.CreateLabel(9f));
        return panel;
    }

    /// <summary>
    /// Paints the panel surface. With glass behind it and already rendered, nothing more is drawn.
    /// Otherwise a rounded surface is filled, and the outline is drawn only when no glass was
    /// composited.
    /// </summary>
    private void PaintQualityPanel(Panel panel, Graphics graphics)
    {
        var aeroComposited = AeroGlass.PaintBehind(panel, graphics);
        if (!aeroComposited)
        {
            // Without composition the corners outside the rounded path would keep stale pixels, so
            // the whole area is first cleared to the parent's colour.
            graphics.Clear(panel.Parent?.BackColor ?? _theme.PanelBottom);
        }
        if (aeroComposited && AeroGlass.IsRendered(panel)) { return; }
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        var dpi = panel.DeviceDpi;
        var radiusKernel = 16f * dpi / 96f;
        var border = 0.75f * dpi / 96f;
        // Inset the rounded outline so the antialiased border stays inside the control.
        using var path = GaldaVioSurfacePanel.CreateRoundedPath(new RectangleF(
            border,
            border,
            Math.Max(1f, panel.Width - border * 2f),
            Math.Max(1f, panel.Height - border * 2f)), radiusKernel);
        using var surface = new SolidBrush(panel.BackColor);
        graphics.FillPath(surface, path);
        if (!aeroComposited) { using var outline = new Pen(_theme.Border, Math.Max(1f, border)); graphics.DrawPath(outline, path); }
    }

    /// <summary>
    /// Registers the label as a top-surface label, because the quality panel uses PanelTop for its
    /// background.
    /// </summary>
    private ModernTextLabel AddQualityPanelLabel(Control parent, string text, int left, int top, int width, Font font)
    {
        var label = new ModernTextLabel
        {
            Text = text,
            Left = left,
            Top = top,
            Width = width,
            Height = 22,
            ForeColor = _theme.MutedText,
            BackColor = _theme.PanelTop,
            Font = font,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true
        };
        parent.Controls.Add(label);
        _mutedLabels.Add((label, true));
        return label;
    }

    /// <summary>
    /// Moves the option controls from their construction positions into a single 230-wide column in
    /// the panel. After this, _scale.Parent is the panel, and ApplyRetargetedTheme relies on that
    /// to find the panel.
    /// </summary>
    private void MoveQualityControlsIntoPanel(Panel panel)
    {
        _scale.SetBounds(16, 90, 230, 30);
        _upscaler.SetBounds(16, 148, 230, 30);
        _enhancedRender.SetBounds(16, 188, 230, 26);
        _textFringeCleanup.SetBounds(16, 218, 230, 26);
        _format.SetBounds(16, 274, 230, 30);
        _quality.SetBounds(16, 332, 100, 30);
        _preserveHdr.SetBounds(16, 368, 230, 24);
        _warning.SetBounds(16, 398, 230, 56);
        // Controls in the panel use the panel's PanelTop background and no longer the form's
        // PanelBottom.
        _enhancedRender.BackColor = _theme.PanelTop;
        _textFringeCleanup.BackColor = _theme.PanelTop;
        _preserveHdr.BackColor = _theme.PanelTop;
        _warning.BackColor = _theme.PanelTop;
        _warning.Visible = true;
        panel.Controls.Add(_scale);
        panel.Controls.Add(_upscaler);
        panel.Controls.Add(_enhancedRender);
        panel.Controls.Add(_textFringeCleanup);
        panel.Controls.Add(_format);
        panel.Controls.Add(_quality);
        panel.Controls.Add(_preserveHdr);
        panel.Controls.Add(_warning);
    }

    /// <summary>
    /// The control factories read the current _theme. ApplyRetargetedTheme later repaints the same
    /// properties by hand.
    /// </summary>
    private ModernChoice CreateChoice() => new()
    {
        BackColor = _theme.Input,
        ForeColor = _theme.Text,
        Font = AppTypography.CreateChoice(9.75f),
        SelectionColor = _theme.AccentSubtle,
        BorderColor = _theme.InputOutline,
        FocusBorderColor = _theme.FocusRing,
        PopupBackColor = _theme.PanelTop,
        PopupForeColor = _theme.Text
    };

    private ModernToggle CreateToggle() => new()
    {
        BackColor = _theme.PanelBottom,
        ForeColor = _theme.Text,
        Font = AppTypography.Create(8.5f, UiFontWeight.Medium, GraphicsUnit.Point, UiFontRole.Body),
        TrackOffColor = _theme.Button,
        TrackOnColor = _theme.AccentFill,
        FocusBorderColor = _theme.FocusRing,
        ThumbColor = _theme.AccentText
    };

    private ModernNumberBox CreateNumberBox() => new()
    {
        BackColor = _theme.Input,
        ForeColor = _theme.Text,
        Font = AppTypography.Create(8.5f, UiFontWeight.Medium, GraphicsUnit.Point, UiFontRole.Body),
        BorderColor = _theme.InputOutline,
        FocusBorderColor = _theme.FocusRing,
        Increment = 1
    };

    /// <summary>
    /// Compares items with Equals, so boxed enum items match equal enum values, and string items
    /// never match an enum. Returns -1 when the value is absent.
    /// </summary>
    private static int FindChoiceIndex(ModernChoice choice, object value)
    {
        for (var index = 0; index < choice.Items.Count; index++)
        {
            if (Equals(choice.Items[index], value))
            {
                return index;
            }
        }
        return -1;
    }

    /// <summary>
    /// Reverse of the index mapping in the constructor. Index -1 or 0 yields FSR 1.
    /// </summary>
    private RasterUpscaleBackend SelectedUpscalerBackend() => _upscaler.SelectedIndex switch
    {
        1 => RasterUpscaleBackend.Anime4KLineArt,
        2 => RasterUpscaleBackend.RealEsrgan,
        _ => RasterUpscaleBackend.Fsr1
    };

    private void UpdateUpscalerControls()
    {
        _upscaler.Enabled = !_preserveHdr.Checked;
    }

    /// <summary>
    /// An upscaler matters only at 2×. Picking one while at 1× switches the scale to 2× and
    /// returns, and the scale handler then queues the single refresh. For example, picking Anime4K
    /// at 1× sets the scale index to 1, and one render follows with Anime4K at 2×.
    /// </summary>
    private void UpscalerSelectedIndexChanged(object? sender, EventArgs eventArgs)
    {
        ResetAutoClose();
        if (!_preserveHdr.Checked && _scale.SelectedIndex != 1)
        {
            _scale.SelectedIndex = 1;
            return;
        }
        QueuePreviewRefresh();
    }

    /// <summary>
    /// Probes the available formats and HDR support off the UI thread, then adds any missing
    /// formats and JPEG XR to the format list. Only NotSupportedException and
    /// InvalidOperationException are caught, and in that case the three starting formats remain.
    /// </summary>
    private async void LoadDeferredExportCapabilities()
    {
        try
        {
            var capabilities = await Task.Run(() => (
                ExportCapabilities.AvailableFormats.ToArray(),
                ExportCapabilities.CanPreserveHdr(_capture.Frame)));
            // The await resumes on the UI thread. The popup may have closed in the meantime, so
            // its controls are left alone.
            if (_closing || IsDisposed)
            {
                return;
            }
            foreach (var format in capabilities.Item1)
            {
                if (FindChoiceIndex(_format, format) < 0)
                {
                    _format.Items.Add(format);
                }
            }
            _hdrPreserveAvailable = capabilities.Item2;
            if (_hdrPreserveAvailable && FindChoiceIndex(_format, ExportImageFormat.Jxr) < 0)
            {
                _format.Items.Add(ExportImageFormat.Jxr);
            }
            UpdateHdrControls();
            // The saved HEIC setting is selected only now, because HEIC exists only after the
            // probe adds it.
            if (_settings.ExportFormat == ExportImageFormat.Heic &&
                capabilities.Item1.Contains(ExportImageFormat.Heic))
            {
                _format.SelectedIndex = FindChoiceIndex(_format, ExportImageFormat.Heic);
            }
        }
        catch (Exception exception) when (exception is NotSupportedException or InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Every action button sits on the bottom row at top 448. The accessible name is the text with
    /// any ellipsis removed.
    /// </summary>
    private ModernActionButton AddButton(string text, int left, int width, Action click)
    {
        var button = new ModernActionButton(_theme, text == "Copy")
        {
            Text = text,
            Icon = QuickAccessActionIcon(text),
            Left = left,
            Top = 448,
            Width = width,
            Height = 36,
            Font = AppTypography.CreateCommand(9f),
            Cursor = Cursors.Hand,
            AccessibleName = text.Replace("…", string.Empty, StringComparison.Ordinal)
        };
        button.Click += (_, _) => click();
        Controls.Add(button);
        return button;
    }

    /// <summary>
    /// Text that does not match any case gets no icon.
    /// </summary>
    private static GaldaVioIcon? QuickAccessActionIcon(string text) => text switch
    {
        "Copy" => GaldaVioIcon.Copy,
        "Edit" => GaldaVioIcon.Draw,
        "Export" => GaldaVioIcon.Export,
        "More" => GaldaVioIcon.More,
        _ => null
    };

    /// <summary>
    /// The secondary actions (inspect at 100%, copy and keep open, open folder,
    /// pin) live behind a themed More menu.
    /// </summary>
    private void ShowMoreMenu(Control anchor)
    {
        // Disposes the previous strip before building the next, so each open leaves only one menu
        // alive.
        _moreMenu?.Dispose();
        var menu = new ContextMenuStrip
        {
            BackColor = _theme.PanelBottom,
            ForeColor = _theme.Text,
            Font = _moreMenuFont
        };
        _moreMenu = menu;
        // Inspect and Copy-and-keep-open share the primary-operation guard, so they are disabled
        // while Copy, Export or Inspect runs. Open folder and Pin stay enabled.
        var actionsEnabled = !HasPrimaryOperationInFlight;
        var inspect = new ToolStripMenuItem("Inspect at 100%") { Enabled = actionsEnabled };
        GaldaVioMenuStyle.SetIcon(inspect, GaldaVioIcon.Zoom);
        inspect.Click += (_, _) => InspectAtActualSize();
        menu.Items.Add(inspect);
        var copyKept = new ToolStripMenuItem("Copy and keep open")
        {
            ShortcutKeyDisplayString = "Alt + Copy",
            Enabled = actionsEnabled
        };
        GaldaVioMenuStyle.SetIcon(copyKept, GaldaVioIcon.Copy);
        copyKept.Click += (_, _) => CopyToClipboard(true);
        menu.Items.Add(copyKept);
        menu.Items.Add(new ToolStripSeparator());
        var openFolder = new ToolStripMenuItem("Open folder");
        GaldaVioMenuStyle.SetIcon(openFolder, GaldaVioIcon.Folder);
        openFolder.Click += (_, _) => OpenFolder();
        menu.Items.Add(openFolder);
        var pin = new ToolStripMenuItem("Pin");
        GaldaVioMenuStyle.SetIcon(pin, GaldaVioIcon.Pin);
        pin.Click += (_, _) => PinCapture();
        menu.Items.Add(pin);
        GaldaVioMenuStyle.Apply(menu, _theme, _moreMenuFont);
        // Opens 4 pixels below the anchor button's bottom edge.
        menu.Show(anchor, new Point(0, anchor.Height + 4));
        ResetAutoClose();
    }

    /// <summary>
    /// Puts the window in the configured corner of the working area on the screen under the cursor.
    /// For example, a 1920-wide working area at x 0, a 640-wide window and a 12-pixel margin allow
    /// left values from 12 to 1268, so TopRight uses 1268.
    /// </summary>
    private void PositionWindow()
    {
        var screen = Screen.FromPoint(Cursor.Position);
        var margin = DpiLayout.Px(this, 12);
        var minimumLeft = screen.WorkingArea.Left + margin;
        // Taking the Max keeps the upper bound at least the lower one. A window wider than the
        // working area therefore pins to the left margin instead of giving Clamp an empty range.
        var maximumLeft = Math.Max(minimumLeft, screen.WorkingArea.Right - Width - margin);
        var minimumTop = screen.WorkingArea.Top + margin;
        var maximumTop = Math.Max(minimumTop, screen.WorkingArea.Bottom - Height - margin);
        var desiredLeft = _settings.QuickAccessCorner is QuickAccessCorner.TopRight or QuickAccessCorner.BottomRight
            ? maximumLeft
            : minimumLeft;
        var desiredTop = _settings.QuickAccessCorner is QuickAccessCorner.BottomLeft or QuickAccessCorner.BottomRight
            ? maximumTop
            : minimumTop;
        var clampedLeft = Math.Clamp(desiredLeft, minimumLeft, maximumLeft);
        var clampedTop = Math.Clamp(desiredTop, minimumTop, maximumTop);
        Location = new Point(clampedLeft, clampedTop);
    }

    private void PreviewMouseDown(object? sender, MouseEventArgs eventArgs)
    {
        if (eventArgs.Button == MouseButtons.Left)
        {
            _dragStart = eventArgs.Location;
            _dragCandidate = true;
        }
    }

    /// <summary>
    /// Starts a drag-out once the pointer leaves the drag rectangle with the left button held. It
    /// renders the output to a temporary leased file on the thread pool and drags that file as a
    /// file drop.
    /// </summary>
    private async void PreviewMouseMove(object? sender, MouseEventArgs eventArgs)
    {
        if (!_dragCandidate || eventArgs.Button != MouseButtons.Left)
        {
            return;
        }
        var dragSize = SystemInformation.DragSize;
        var threshold = new Rectangle(_dragStart.X - dragSize.Width / 2,
            _dragStart.Y - dragSize.Height / 2,
            dragSize.Width,
            dragSize.Height);
        // Movement inside the system drag rectangle is ignored, so small jitters during a click do
        // not start a drag.
        if (threshold.Contains(eventArgs.Location))
        {
            return;
        }
        // Cleared before the first await, so further mouse moves do not start a second render.
        _dragCandidate = false;

        try
        {
            var recipe = CurrentRecipe();
            // The cached full frame is reused only when its recipe equals the current one.
            // Otherwise RenderQuick receives null.
            var cached = _previewFrame is not null && Equals(_previewRecipe, recipe)
                ? _previewFrame
                : null;
            // Graph, settings and token are copied to locals so the background lambda does not
            // read form fields.
            var graph = _renderGraph;
            var settings = _settings;
            var cancellation = _lifetime.Token;
            var lease = await Task.Run(() =>
            {
                cancellation.ThrowIfCancellationRequested();
                var rendered = QuickCaptureBrand.RenderQuick(graph, recipe, settings, cached);
                cancellation.ThrowIfCancellationRequested();
                return DragOutLease.Create(rendered);
            }, cancellation);
            try
            {
                // Rendering can take a while. If the popup closed or the button was released
                // meanwhile, no drag is started.
                if (_closing || IsDisposed
                    || (System.Windows.Forms.Control.MouseButtons & MouseButtons.Left) == 0)
                {
                    return;
                }
                var dataObject = new DataObject(DataFormats.FileDrop, new[] { lease.Path });
                _ = _preview.DoDragDrop(dataObject, DragDropEffects.Copy);
            }
            finally
            {
                // Runs whether or not the drag happened, so the temporary file is always scheduled
                // for removal.
                lease.ScheduleCleanup();
            }
        }
        catch (Exception exception)
        {
            // Cancellation from disposal is not reported, but an error is still shown if the popup
            // remains open.
            if (exception is not OperationCanceledException)
            {
                UiWorkJournal.Report("quick-access-drag", exception);
            }
            if (!_closing && !IsDisposed)
            {
                ShowInlineError("Drag-out unavailable", exception.Message);
            }
        }
    }

    /// <summary>
    /// Renders the current recipe and puts it on the clipboard as the rendered frame plus PNG
    /// bytes. On success it closes the popup, or keeps it open when keepOpen is true. The first
    /// copy can be held up by an opt-in scan for sensitive text.
    /// </summary>
    private async void CopyToClipboard(bool keepOpen = false)
    {
        if (HasPrimaryOperationInFlight)
        {
            return;
        }
        _copyInFlight = true;
        SetPrimaryOperationButtonsEnabled(false);
        SetOperationButtonState(_copyButton, busy: true, busyText: "Copying…", idleText: "Copy");
        ShowQuickAccessStatus("Copying…");
        SetOperationBusy(true);
        try
        {
            // Copy honors the active preview recipe. Preserve HDR downgrades to
            // lossless PNG for the clipboard publisher.
            var recipe = CurrentRecipe();
            if (recipe.ColorMode == ExportColorMode.PreserveHdr)
            {
                // The clipboard always receives SDR PNG, so an HDR recipe is turned into PNG with
                // SdrSrgb colour.
                recipe = recipe with { Format = ExportImageFormat.Png, ColorMode = ExportColorMode.SdrSrgb };
            }
            // Sensitive-data check: opt-in via settings, acknowledged once per session.
            if (!_sensitiveCopyAcknowledged && _settings.WarnBeforeCopyingSensitiveData)
            {
                ShowQuickAccessStatus("Checking for sensitive data…");
                var sensitiveFrame = _capture.Frame;
                var reused = _renderGraph.TextAnalysis;
                // Reuses text analysis the render graph already completed. Otherwise OCR runs on
                // the thread pool with the configured provider and language, and all of it can be
                // cancelled by the popup's lifetime token.
                var scan = await SensitiveCopyGuard.ScanAsync(
                    reused is { Status: CapturedTextAnalysisStatus.Succeeded, Analysis: not null }
                        ? Task.FromResult(reused)
                        : Task.Run(() => ScreenshotQuickAccessCard.RecognizeFrameAsync(
                            sensitiveFrame, _settings.OcrProvider, _settings.OcrLanguage, _lifetime.Token), _lifetime.Token),
                    sensitiveFrame,
                    _lifetime.Token);
                if (_closing || IsDisposed)
                {
                    return;
                }
                // A null scan skips the prompt and lets the copy go ahead.
                if (scan is not null)
                {
                    var choice = SensitiveCopyGuard.Prompt(this, _theme, scan.Verdict);
                    if (choice == SensitiveChoice.Redact)
                    {
                        // Redact hands the frame and analysis to the editor and opens it through
                        // Annotate, which closes this popup. Nothing is copied.
                        SensitiveRedactHandoff.Request(sensitiveFrame, scan.Analysis);
                        Annotate();
                        return;
                    }
                    if (choice == SensitiveChoice.Cancel)
                    {
                        ShowQuickAccessStatus("Copy cancelled");
                        ResetAutoClose();
                        return;
                    }
                }
                // Reached only when the user did not cancel or redact, so later copies skip the
                // scan.
                _sensitiveCopyAcknowledged = true;
                ShowQuickAccessStatus("Copying…");
            }
            var graph = _renderGraph;
            var rendered = await Task.Run(() => QuickCaptureBrand.RenderQuick(graph, recipe, _settings));
            var pngBytes = await Task.Run(() => PngEncoder.Encode(rendered));
            // Publishing is not tied to the lifetime token, so a publish that has started is not
            // cancelled by closing the popup.
            var published = await ClipboardPublisher.PublishAsync(rendered, pngBytes, CancellationToken.None);
            if (published.Published)
            {
                _copyButton.PlaySuccess();
                if (keepOpen)
                {
                    ShowQuickAccessStatus("Copied");
                    ResetAutoClose();
                }
                else
                {
                    Close();
                }
            }
            else
            {
                ShowInlineError("Clipboard unavailable", published.Message);
                ResetAutoClose();
            }
        }
        catch (Exception exception)
        {
            ShowInlineError("Copy unavailable", exception.Message);
        }
        finally
        {
            // The flag and spinner are always reset. The buttons are restored only if the popup is
            // still open, because Close can run inside the try.
            _copyInFlight = false;
            SetOperationBusy(false);
            if (!_closing && !IsDisposed)
            {
                SetOperationButtonState(_copyButton, busy: false, busyText: "Copying…", idleText: "Copy");
                SetPrimaryOperationButtonsEnabled(true);
            }
        }
    }

    /// <summary>
    /// Chooses a destination and writes the encoded output through AtomicFileWriter. JPEG XR or HDR
    /// recipes use the standard save dialog. Other recipes use the app export dialog, which can
    /// also change the recipe.
    /// </summary>
    private async void SaveAs()
    {
        if (HasPrimaryOperationInFlight)
        {
            return;
        }
        var recipe = CurrentRecipe();
        string outputPath;
        if (recipe.Format == ExportImageFormat.Jxr || recipe.ColorMode == ExportColorMode.PreserveHdr)
        {
            using var dialog = new SaveFileDialog
            {
                AutoUpgradeEnabled = true,
                AddExtension = true,
                DefaultExt = ExportEncoder.GetExtension(recipe.Format).TrimStart('.'),
                Filter = ExportEncoder.GetDialogFilter(recipe.Format),
                FileName = FileNameTemplateFormatter.CreateSuggestedFileName(
                    _capture.Frame, recipe, DateTime.Now),
                OverwritePrompt = true,
                RestoreDirectory = true,
                Title = "Save capture as"
            };
            // Cancelling either dialog only restarts the auto-close timer. Nothing is marked busy
            // before this point.
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                ResetAutoClose();
                return;
            }
            outputPath = dialog.FileName;
        }
        else
        {
            var paths = new AppPaths();
            var selection = GaldaVioExportDialog.ShowImage(
                this, _theme, _preview.Image,
                _capture.Frame.Width, _capture.Frame.Height, recipe,
                FileNameTemplateFormatter.CreateSuggestedFileName(
                    _capture.Frame, recipe, DateTime.Now, paths.OutputDirectory),
                paths.OutputDirectory);
            if (selection is null)
            {
                ResetAutoClose();
                return;
            }
            // The export dialog returns its own recipe, and that recipe, not the popup's controls,
            // drives this export.
            recipe = selection.Recipe;
            outputPath = selection.OutputPath;
        }
        _exportInFlight = true;
        SetPrimaryOperationButtonsEnabled(false);
        SetOperationButtonState(_exportButton, busy: true, busyText: "Exporting…", idleText: "Export");
        ShowQuickAccessStatus("Exporting…");
        SetOperationBusy(true);
        try
        {
            var graph = _renderGraph;
            // Rendering, encoding and writing each run on the thread pool. An encoder warning is
            // added to the saved-path status.
            var rendered = await Task.Run(() => QuickCaptureBrand.RenderQuick(graph, recipe, _settings));
            var encoded = await Task.Run(() => ExportEncoder.Encode(rendered));
            await Task.Run(() => AtomicFileWriter.WriteAsync(outputPath, encoded.Bytes));
            var message = $"Saved to {outputPath}";
            if (!string.IsNullOrWhiteSpace(encoded.Warning))
            {
                ShowQuickAccessStatus($"{message}. {encoded.Warning}");
            }
            else
            {
                ShowQuickAccessStatus(message);
            }
            ResetAutoClose();
        }
        catch (Exception exception)
        {
            ShowInlineError("Export unavailable", exception.Message);
        }
        finally
        {
            _exportInFlight = false;
            SetOperationBusy(false);
            if (!_closing && !IsDisposed)
            {
                SetOperationButtonState(_exportButton, busy: false, busyText: "Exporting…", idleText: "Export");
                SetPrimaryOperationButtonsEnabled(true);
            }
        }
    }

    /// <summary>
    /// Disabling leaves the cursors as SetOperationButtonState set them. Enabling restores the hand
    /// cursor on both buttons.
    /// </summary>
    private void SetPrimaryOperationButtonsEnabled(bool enabled)
    {
        _copyButton.Enabled = enabled;
        _exportButton.Enabled = enabled;
        if (enabled)
        {
            _copyButton.Cursor = Cursors.Hand;
            _exportButton.Cursor = Cursors.Hand;
        }
    }

    private static void SetOperationButtonState(ModernActionButton button, bool busy, string busyText, string idleText)
    {
        button.Enabled = !busy;
        button.Text = busy ? busyText : idleText;
        button.Cursor = busy ? Cursors.WaitCursor : Cursors.Hand;
    }

    /// <summary>
    /// Builds the recipe from the controls. A missing or non-format selection counts as PNG, the
    /// scale index maps 1 to 2× and anything else to 1×, and the upscaler comes from
    /// SelectedUpscalerBackend.
    /// </summary>
    private ExportRecipe CurrentRecipe()
    {
        var formatIndex = _format.SelectedIndex >= 0 && _format.Items[_format.SelectedIndex] is ExportImageFormat
            ? (ExportImageFormat)_format.Items[_format.SelectedIndex]
            : ExportImageFormat.Png;
        return new ExportRecipe(
            formatIndex,
            _scale.SelectedIndex == 1 ? ExportScale.TwoX : ExportScale.OneX,
            _preserveHdr.Checked ? ExportColorMode.PreserveHdr : ExportColorMode.SdrSrgb,
            _textFringeCleanup.Checked,
            decimal.ToInt32(_quality.Value),
            _settings.FileNameTemplate,
            _settings.CaptureScaleSuffixPolicy,
            _enhancedRender.Checked ? RenderVariant.Enhanced : RenderVariant.Original,
            SelectedUpscalerBackend()).Normalize();
    }

    /// <summary>
    /// Called whenever the output settings change. It bumps the generation, refreshes the warning,
    /// and then either updates only the details text or hands the recipe to the single background
    /// worker.
    /// </summary>
    private void QueuePreviewRefresh()
    {
        if (IsDisposed || _closing)
        {
            return;
        }
        // Bumping first makes any result still in flight stale, even when that result is then
        // reused through the fast path below.
        Interlocked.Increment(ref _previewGeneration);
        var recipe = CurrentRecipe();
        UpdateWarning(recipe);
        var visualKey = PreviewVisualKey.FromRecipe(recipe);
        lock (_previewSync)
        {
            // A recipe whose visual key is unchanged only refreshes the details text.
            if (!_previewWorkerRunning && _previewVisualKey == visualKey && _preview.Image is not null)
            {
                UpdatePreviewDetails(recipe, _previewFrame);
                return;
            }
        }
        _details.Text = "Rendering preview…";
        lock (_previewSync)
        {
            // A running worker picks up this newer recipe on its next pass. Otherwise a new worker
            // is started here.
            _pendingPreviewRecipe = recipe;
            if (_previewWorkerRunning)
            {
                return;
            }
            _previewWorkerRunning = true;
        }
        _ = Task.Run(ProcessPreviewQueue);
    }

    /// <summary>
    /// Worker loop: it renders the pending recipe under the generation it read, hands the bitmap to
    /// the UI thread, and keeps going only while newer requests have arrived. _previewWorkerRunning
    /// is cleared on every exit path so the next request can start a worker.
    /// </summary>
    private void ProcessPreviewQueue()
    {
        while (true)
        {
            ExportRecipe recipe;
            int generation;
            lock (_previewSync)
            {
                if (_closing || _pendingPreviewRecipe is null)
                {
                    _previewWorkerRunning = false;
                    break;
                }
                recipe = _pendingPreviewRecipe;
                generation = _previewGeneration;
            }
            RenderedFrame? rendered = null;
            Bitmap? bitmap = null;
            Exception? failure = null;
            var handedOff = false;
            try
            {
                // The result is shown immediately but retained only while it is
                // small enough for an explicit export to reuse.
                if (CanUseOriginalFramePreview(recipe))
                {
                    bitmap = CreatePreviewBitmap(_capture.Frame, PreviewRenderWidth, PreviewRenderHeight);
                    rendered = TryCreateZeroCopyOriginalFrame(recipe);
                }
                else
                {
                    rendered = ImageTransformPipeline.Render(_renderGraph, recipe);
                    bitmap = CreatePreviewBitmap(rendered, PreviewRenderWidth, PreviewRenderHeight);
                }
            }
            catch (Exception exception)
            {
                // Failures are not rethrown here. They travel with the result so the UI thread
                // shows them.
                failure = exception;
            }
            try
            {
                // Once the result is handed to BeginInvoke, the UI thread owns the bitmap.
                // Clearing the local keeps the finally block from disposing an image that is about
                // to be shown.
                handedOff = PostPreviewResult(generation, recipe, rendered, bitmap, failure);
                if (handedOff)
                {
                    bitmap = null;
                }
            }
            finally
            {
                bitmap?.Dispose();
            }
            if (!handedOff)
            {
                lock (_previewSync)
                {
                    _previewWorkerRunning = false;
                }
                break;
            }
            lock (_previewSync)
            {
                if (_closing)
                {
                    _previewWorkerRunning = false;
                    break;
                }
                // If no request arrived during this pass, the result just posted is current and
                // the worker stops. Otherwise it loops and renders the newest pending recipe.
                if (generation == _previewGeneration)
                {
                    _previewWorkerRunning = false;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Returns true only when ApplyPreviewResult was queued on the UI thread. On false the caller
    /// still owns the bitmap and disposes it.
    /// </summary>
    private bool PostPreviewResult(
        int generation,
        ExportRecipe recipe,
        RenderedFrame? rendered,
        Bitmap? bitmap,
        Exception? failure)
    {
        if (_closing || IsDisposed || !IsHandleCreated)
        {
            return false;
        }
        try
        {
            BeginInvoke(() => ApplyPreviewResult(generation, recipe, rendered, bitmap, failure));
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Runs on the UI thread. Stale, closing or failed results dispose their bitmap. A current
    /// result replaces the preview image and updates the cache and the details text.
    /// </summary>
    private void ApplyPreviewResult(
        int generation,
        ExportRecipe recipe,
        RenderedFrame? rendered,
        Bitmap? bitmap,
        Exception? failure)
    {
        if (_closing || IsDisposed || generation != _previewGeneration)
        {
            bitmap?.Dispose();
            return;
        }
        // A missing bitmap without an exception is also treated as a failure, and the cache is
        // cleared so nothing reuses an older frame.
        if (failure is not null || bitmap is null)
        {
            bitmap?.Dispose();
            _details.Text = "Preview unavailable";
            ShowInlineError("Preview unavailable", failure?.Message ?? "Preview rendering did not produce an image.");
            _previewFrame = null;
            _previewRecipe = null;
            return;
        }
        var previous = _preview.Image;
        _preview.Image = bitmap;
        // The old image is disposed only after the new one is assigned, so the control never
        // paints a disposed bitmap.
        previous?.Dispose();
        _previewVisualKey = PreviewVisualKey.FromRecipe(recipe);
        // Only frames small enough are cached for reuse by Copy/Export.
        _previewFrame = rendered is not null &&
                        rendered.BgraPixels.Length <= MaximumCachedPreviewBytes
            ? rendered
            : null;
        _previewRecipe = _previewFrame is null ? null : recipe;
        UpdatePreviewDetails(recipe, rendered);
    }

    /// <summary>
    /// True only when the preview would look the same as the raw capture: not high precision, sRGB,
    /// 1× scale, Original render and no fringe cleanup.
    /// </summary>
    private bool CanUseOriginalFramePreview(ExportRecipe recipe)
    {
        return !_capture.Frame.HasHighPrecisionPixels
            && string.Equals(_capture.Frame.ColorSpace, "sRGB", StringComparison.OrdinalIgnoreCase)
            && recipe.Scale == ExportScale.OneX
            && recipe.RenderVariant == RenderVariant.Original
            && !recipe.TextFringeCleanup;
    }

    /// <summary>
    /// Wraps the capture's pixel array as a RenderedFrame without copying. This works only when the
    /// memory is a whole managed array starting at offset 0, and otherwise returns null, so nothing
    /// is cached for reuse.
    /// </summary>
    private RenderedFrame? TryCreateZeroCopyOriginalFrame(ExportRecipe recipe)
    {
        var frame = _capture.Frame;
        if (!MemoryMarshal.TryGetArray(frame.BgraPixels, out var backingSegment) ||
            backingSegment.Array is null ||
            backingSegment.Offset != 0 ||
            backingSegment.Count != frame.BgraPixels.Length)
        {
            return null;
        }
        return new RenderedFrame(
            backingSegment.Array,
            frame.Width,
            frame.Height,
            _renderGraph,
            recipe,
            "sRGB",
            "sRGB");
    }

    /// <summary>
    /// Writes the output size and options into the details row. For example, a 1920×1080 capture at
    /// 2× reads 3840 × 2160. The multiplication is overflow-checked.
    /// </summary>
    private void UpdatePreviewDetails(ExportRecipe recipe, RenderedFrame? rendered = null)
    {
        // A completed preview must not erase an in-flight Copy, Export or
        // Inspect status.
        if (!_copyInFlight && !_exportInFlight && !_inspectInFlight)
        {
            HideQuickAccessStatus();
        }
        var width = checked(_capture.Frame.Width * recipe.ScaleFactor);
        var height = checked(_capture.Frame.Height * recipe.ScaleFactor);
        var scaleText = recipe.Scale == ExportScale.TwoX ? "2× upscale" : "1× source";
        var renderText = recipe.RenderVariant == RenderVariant.Enhanced ? "Enhanced" : "Original";
        var hdrText = recipe.ColorMode == ExportColorMode.PreserveHdr ? " • Preserve HDR" : string.Empty;
        var upscalerText = string.Empty;
        if (recipe.Scale == ExportScale.TwoX)
        {
            var backendName = UpscalerDisplayName(recipe.RasterUpscaleBackend);
            // The Lanczos note appears only when a rendered frame was passed and its transform
            // label contains fallback=. The fast path passes no frame, so it shows just the
            // backend name.
            upscalerText = rendered?.TransformLabel.Contains("fallback=", StringComparison.OrdinalIgnoreCase) == true
                ? $" • {backendName} → Lanczos fallback"
                : $" • {backendName}";
        }
        _details.Text = $"Output: {width} × {height} • {scaleText} • {renderText}{upscalerText}{hdrText}";
    }

    private static string UpscalerDisplayName(RasterUpscaleBackend backend) => backend switch
    {
        RasterUpscaleBackend.Fsr1 => "AMD FSR 1",
        RasterUpscaleBackend.Anime4KLineArt => "Anime4K Line-Art",
        RasterUpscaleBackend.RealEsrgan => "RealESRGAN",
        _ => "Local upscaler"
    };

    /// <summary>
    /// Shows Preserve HDR only when HDR can be preserved and JPEG XR is the selected format, and
    /// unchecks it otherwise. While it is checked, format, scale, upscaler, fringe cleanup and
    /// enhanced render are all disabled.
    /// </summary>
    private void UpdateHdrControls()
    {
        var selectedFormat = _format.SelectedIndex >= 0
            && _format.Items[_format.SelectedIndex] is ExportImageFormat format
            ? format
            : ExportImageFormat.Png;
        var jxrEligible = selectedFormat == ExportImageFormat.Jxr;
        var visible = _hdrPreserveAvailable && jxrEligible;
        _preserveHdr.Visible = visible;
        _preserveHdr.Enabled = visible;
        if (!visible && _preserveHdr.Checked)
        {
            _preserveHdr.Checked = false;
        }
        var preserveChecked = visible && _preserveHdr.Checked;
        _format.Enabled = !preserveChecked;
        _scale.Enabled = !preserveChecked;
        _upscaler.Enabled = !preserveChecked;
        _textFringeCleanup.Enabled = !preserveChecked;
        // Enhanced render also needs accepted nodes in the current graph, the same rule Complete
        // uses.
        _enhancedRender.Enabled = !preserveChecked && _renderGraph.HasAcceptedNodes;
    }

    /// <summary>
    /// Turning Preserve HDR on forces JPEG XR, 1× scale, no fringe cleanup and Original render, and
    /// those controls' own change handlers also run. If support or the JPEG XR item is missing, it
    /// turns itself back off.
    /// </summary>
    private void HandlePreserveHdrChanged()
    {
        if (_preserveHdr.Checked)
        {
            var jxrIndex = FindChoiceIndex(_format, ExportImageFormat.Jxr);
            if (!_hdrPreserveAvailable || jxrIndex < 0)
            {
                _preserveHdr.Checked = false;
                return;
            }
            if (_format.SelectedIndex != jxrIndex)
            {
                _format.SelectedIndex = jxrIndex;
            }
            _scale.SelectedIndex = 0;
            _textFringeCleanup.Checked = false;
            _enhancedRender.Checked = false;
        }
        UpdateHdrControls();
        ResetAutoClose();
        QueuePreviewRefresh();
    }

    /// <summary>
    /// Failure status uses the danger colour, or the system highlight colour in high-contrast mode.
    /// Any other state uses the accent colour.
    /// </summary>
    private Color WarningForeColor()
    {
        if (!string.IsNullOrWhiteSpace(_terminalStatus))
        {
            return SystemInformation.HighContrast ? SystemColors.Highlight : _theme.StatusDanger;
        }

        return _theme.Accent;
    }

    /// <summary>
    /// Recolours every control for the new palette in place. Backgrounds that glass made
    /// transparent are left as they are, and status colours are chosen again from the remembered
    /// error and failure state.
    /// </summary>
    protected override void ApplyRetargetedTheme(EditorThemePalette next)
    {
        _theme = next;
        _preview.BackColor = next.CanvasTop;
        _preview.ApplyTheme(next);
        SetOpaqueBack(_previewModeLabel, next.PanelBottom);
        _previewModeLabel.ForeColor = next.MutedText;
        SetOpaqueBack(_details, next.PanelBottom);
        _details.ForeColor = next.MutedText;
        SetOpaqueBack(_operationStatus, next.PanelBottom);
        _operationStatus.ForeColor = _operationStatusIsError ? next.StatusDanger : next.Accent;
        SetOpaqueBack(_warning, next.PanelTop);
        _warning.ForeColor = WarningForeColor();
        // Quality-panel labels are surface-top; plain labels are bottom.
        foreach (var (label, onQualityPanel) in _mutedLabels)
        {
            SetOpaqueBack(label, onQualityPanel ? next.PanelTop : next.PanelBottom);
            label.ForeColor = next.MutedText;
        }
        // Finds the quality panel through _scale's parent, because MoveQualityControlsIntoPanel
        // put _scale there.
        if (_scale.Parent is Panel panel)
        {
            panel.BackColor = next.PanelTop;
        }
        foreach (var combo in new[] { _format, _scale, _upscaler })
        {
            combo.BackColor = next.Input;
            combo.ForeColor = next.Text;
            combo.SelectionColor = next.AccentSubtle;
            combo.BorderColor = next.InputOutline;
            combo.FocusBorderColor = next.FocusRing;
            combo.PopupBackColor = next.PanelTop;
            combo.PopupForeColor = next.Text;
        }
        foreach (var toggle in new[] { _enhancedRender, _textFringeCleanup, _preserveHdr })
        {
            SetOpaqueBack(toggle, next.PanelTop);
            toggle.ForeColor = next.Text;
            toggle.TrackOffColor = next.Button;
            toggle.TrackOnColor = next.AccentFill;
            toggle.FocusBorderColor = next.FocusRing;
            toggle.ThumbColor = next.AccentText;
        }
        _quality.BackColor = next.Input;
        _quality.ForeColor = next.Text;
        _quality.BorderColor = next.InputOutline;
        _quality.FocusBorderColor = next.FocusRing;
        _actionToolTip.BackColor = next.PanelBottom;
        _actionToolTip.ForeColor = next.Text;
    }

    /// <summary>
    /// Only fully opaque backgrounds are replaced, so labels made transparent for the glass
    /// backdrop stay transparent.
    /// </summary>
    private static void SetOpaqueBack(Control control, Color color)
    {
        if (control.BackColor.A == byte.MaxValue)
        {
            control.BackColor = color;
        }
    }

    /// <summary>
    /// Rebuilds the warning text from the recipe, one sentence per active condition, with any
    /// failure message placed first. It also enables the quality box only for the lossy formats
    /// JPEG, WebP and HEIC.
    /// </summary>
    private void UpdateWarning(ExportRecipe recipe)
    {
        _quality.Enabled = recipe.Format is ExportImageFormat.Jpeg or ExportImageFormat.WebP or ExportImageFormat.Heic;
        _warning.ForeColor = WarningForeColor();
        var messages = new List<string>(capacity: 4);
        if (recipe.Format == ExportImageFormat.Jpeg)
        {
            messages.Add("JPEG is lossy; quality is limited to 85–100 for text-heavy captures.");
        }
        if (recipe.ColorMode == ExportColorMode.PreserveHdr)
        {
            messages.Add("Preserve HDR saves the retained scRGB FP16 Original losslessly as JPEG XR; the Quick Access preview remains tone-mapped SDR.");
        }
        else if (recipe.Format == ExportImageFormat.Jxr)
        {
            messages.Add("JPEG XR is currently available for this high-precision capture; enable Preserve HDR to retain scRGB FP16 output.");
        }
        if (recipe.Scale == ExportScale.TwoX)
        {
            var backendName = UpscalerDisplayName(recipe.RasterUpscaleBackend);
            messages.Add(recipe.RenderVariant == RenderVariant.Enhanced
                ? $"2× live preview: {backendName} handles raster regions; validated text/UI primitives rerender at target resolution."
                : $"2× live preview uses {backendName}, with bounded Lanczos compatibility fallback if unavailable.");
        }
        if (recipe.RenderVariant == RenderVariant.Enhanced)
        {
            // Counts the accepted text and UI-primitive nodes in the current graph. When both are
            // zero the message says Enhanced matches Original.
            var textRegions = _renderGraph.AcceptedNodes.OfType<CapturedTextRenderNode>().Count();
            var flatUiPrimitives = _renderGraph.AcceptedNodes.OfType<CapturedUiPrimitiveRenderNode>().Count();
            messages.Add(textRegions > 0 || flatUiPrimitives > 0
                ? $"Enhanced: {textRegions} text regions, {flatUiPrimitives} flat UI primitives; untick for Original."
                : "No validated enhanced regions; Enhanced matches Original.");
        }
        if (recipe.TextFringeCleanup)
        {
            messages.Add("Fringe Cleanup changes only detected colored text-edge pixels; untick to compare the original.");
        }
        if (!string.IsNullOrWhiteSpace(_terminalStatus))
        {
            messages.Insert(0, _terminalStatus!);
        }
        _warning.Text = string.Join(" ", messages);
    }

    /// <summary>
    /// Packages the in-memory capture for the editor. The saved artifact is attached only when
    /// Complete reported a successful capture.
    /// </summary>
    private CaptureResult CreateInMemoryResult(PostCaptureAction action)
    {
        var artifact = _completion?.Kind == CaptureResultKind.Captured ? _completion.Artifact : null;
        return new CaptureResult(
            CaptureResultKind.Captured,
            "The in-memory capture is ready.",
            _capture.Frame,
            artifact,
            DeliveryAction: action,
            RenderGraph: _renderGraph);
    }

    /// <summary>
    /// These two overloads pass the width, height and BGRA span to the shared sampler below.
    /// </summary>
    private static Bitmap CreatePreviewBitmap(RenderedFrame frame, int maximumWidth, int maximumHeight)
        => CreatePreviewBitmap(frame.Width, frame.Height, frame.BgraPixels.Span, maximumWidth, maximumHeight);

    private static Bitmap CreatePreviewBitmap(AcquiredFrame frame, int maximumWidth, int maximumHeight)
        => CreatePreviewBitmap(frame.Width, frame.Height, frame.BgraPixels.Span, maximumWidth, maximumHeight);

    /// <summary>
    /// Creates a fitted 32-bit preview bitmap by nearest-neighbour sampling,
    /// copying only the sampled pixels from the source.
    /// </summary>
    private static Bitmap CreatePreviewBitmap(
        int sourceWidth,
        int sourceHeight,
        ReadOnlySpan<byte> source,
        int maximumWidth,
        int maximumHeight)
    {
        // Picks the smaller ratio so the whole image fits, never above 1, so the preview is never
        // enlarged. For 3840×2160 into 610×388 the ratios are 0.1589 and 0.1796, which gives
        // 610×343.
        var scale = Math.Min(maximumWidth / (double)sourceWidth, maximumHeight / (double)sourceHeight);
        scale = Math.Min(1d, Math.Max(scale, 1d / Math.Max(sourceWidth, sourceHeight)));
        // Rounding can produce 0 for a very thin source, so each side is kept at least 1 pixel.
        var width = Math.Max(1, (int)Math.Round(sourceWidth * scale, MidpointRounding.AwayFromZero));
        var height = Math.Max(1, (int)Math.Round(sourceHeight * scale, MidpointRounding.AwayFromZero));
        var fitted = new byte[checked(width * height * 4)];
        for (var y = 0; y < height; y++)
        {
            // Nearest-neighbour mapping in long arithmetic. Each output row or column takes the
            // source index floor(i × source / output), capped at the last source pixel.
            var sourceY = Math.Min(sourceHeight - 1, (int)((long)y * sourceHeight / height));
            for (var x = 0; x < width; x++)
            {
                var sourceX = Math.Min(sourceWidth - 1, (int)((long)x * sourceWidth / width));
                var sourceOffset = checked((sourceY * sourceWidth + sourceX) * 4);
                var destinationOffset = checked((y * width + x) * 4);
                source.Slice(sourceOffset, 4).CopyTo(fitted.AsSpan(destinationOffset, 4));
            }
        }
        // BGRA bytes match the in-memory layout of Format32bppArgb, so pixels are copied
        // unchanged.
        var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        var data = bitmap.LockBits(
            new Rectangle(0, 0, width, height),
            ImageLockMode.WriteOnly,
            bitmap.PixelFormat);
        try
        {
            // Copied row by row because the bitmap stride can be larger than width × 4.
            var rowBytes = checked(width * 4);
            for (var y = 0; y < height; y++)
            {
                checked
                {
                    Marshal.Copy(fitted, y * rowBytes, IntPtr.Add(data.Scan0, y * data.Stride), rowBytes);
                }
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
        return bitmap;
    }

    /// <summary>
    /// Opens the saved capture in Explorer. When the file is missing or the capture has not
    /// completed, it reports where things stand instead.
    /// </summary>
    private async void OpenFolder()
    {
        var artifact = _completion?.Kind == CaptureResultKind.Captured ? _completion.Artifact : null;
        if (artifact is null)
        {
            // With no completion yet, the capture is still finishing. After a failed completion,
            // the stored failure text is shown if there is one.
            ShowQuickAccessStatus(_completion is null
                ? "Capture is still finishing; the destination file is not available yet."
                : _terminalStatus ?? "The in-memory capture is still available, but no destination file was created.");
            ResetAutoClose();
            return;
        }
        try
        {
            // Explorer is launched off the UI thread.
            var artifactPath = artifact.FullPath;
            // The Explorer launch runs on the thread pool. Cancelling the lifetime token ends
            // quietly through the OperationCanceledException handler.
            var revealed = await Task.Run(() => RevealInExplorer(artifactPath), _lifetime.Token);
            if (_closing || IsDisposed)
            {
                return;
            }
            if (!revealed.Started)
            {
                ShowQuickAccessStatus("Capture is still finishing; its folder is not available yet.");
            }
            else if (!revealed.FileExisted)
            {
                ShowQuickAccessStatus("Capture is still finishing; opened its destination folder.");
            }
            ResetAutoClose();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            UiWorkJournal.Report("quick-access-folder", exception);
            if (!_closing && !IsDisposed)
            {
                ShowInlineError("Folder unavailable", exception.Message);
            }
        }
    }

    /// <summary>
    /// Selects the file when it exists, and otherwise opens its folder when that folder exists. It
    /// returns Started false when neither exists. The process handle is disposed right after
    /// launch.
    /// </summary>
    private static (bool Started, bool FileExisted) RevealInExplorer(string artifactPath)
    {
        var fileExists = File.Exists(artifactPath);
        var directory = Path.GetDirectoryName(artifactPath);
        var arguments = fileExists
            ? $"/select,\"{artifactPath}\""
            : string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)
                ? null
                : $"\"{directory}\"";
        if (arguments is null)
        {
            return (false, false);
        }
        var startInfo = new ProcessStartInfo
        {
            FileName = "explorer.exe",
            Arguments = arguments,
            UseShellExecute = true
        };
        using (Process.Start(startInfo))
        {
            return (true, fileExists);
        }
    }

    /// <summary>
    /// Hiding first makes OnFormClosing skip the pop-out animation. The editor is opened before
    /// this popup closes.
    /// </summary>
    private void Annotate()
    {
        Hide();
        AnnotationEditorHost.Show(CreateInMemoryResult(PostCaptureAction.Annotate), _settings);
        Close();
    }

    /// <summary>
    /// Opens the current output in the annotation editor at a 1:1 zoom.
    /// </summary>
    private async void InspectAtActualSize()
    {
        // Inspect shares the primary-operation guard with Copy and Export.
        if (HasPrimaryOperationInFlight)
        {
            return;
        }
        _inspectInFlight = true;
        SetPrimaryOperationButtonsEnabled(false);
        ShowQuickAccessStatus("Preparing 100% view…");
        SetOperationBusy(true);
        ResetAutoClose();
        try
        {
            // Reuses the cached frame when its recipe matches. Otherwise it renders the
            // full-resolution output with ImageTransformPipeline on the thread pool.
            var recipe = CurrentRecipe();
            RenderedFrame rendered;
            if (_previewFrame is not null && Equals(_previewRecipe, recipe))
            {
                rendered = _previewFrame;
            }
            else
            {
                var graph = _renderGraph;
                rendered = await Task.Run(
                    () => ImageTransformPipeline.Render(graph, recipe));
            }
            if (_closing || IsDisposed)
            {
                return;
            }
            // Builds the editor document on the thread pool, because it copies and scans every
            // pixel.
            var document = await Task.Run(() => CreateInspectionDocument(rendered), _lifetime.Token);
            if (_closing || IsDisposed)
            {
                return;
            }
            // Hides before opening the editor, the same as Annotate, so the close afterwards is
            // not animated.
            Hide();
            AnnotationEditorHost.Show(
                document,
                _settings,
                ExportScale.OneX,
                null,
                true);
            Close();
        }
        catch (Exception exception)
        {
            ShowInlineError("100% inspection unavailable", exception.Message);
        }
        finally
        {
            _inspectInFlight = false;
            SetOperationBusy(false);
            if (!_closing && !IsDisposed)
            {
                SetPrimaryOperationButtonsEnabled(true);
            }
        }
    }

    /// <summary>
    /// Wraps a rendered frame as an editable single-display document: one desktop rectangle of the
    /// frame's size, a 96-DPI display descriptor and a copy of the pixels.
    /// </summary>
    internal static EditableProjectDocument CreateInspectionDocument(RenderedFrame rendered)
    {
        var bounds = new DesktopPhysicalRect(0, 0, rendered.Width, rendered.Height);
        var display = new DisplayDescriptor(
            IntPtr.Zero,
            "Quick Access 100% inspection",
            bounds,
            96,
            96,
            1,
            true,
            null,
            DisplayRotation.Unknown);
        var pixels = rendered.BgraPixels.ToArray();
        var hasTransparency = false;
        // Reads every fourth byte starting at index 3, which is the alpha of each BGRA pixel. One
        // byte below 255 marks the frame as straight alpha. For example, a single pixel with alpha
        // 128 is enough.
        for (var offset = 3; offset < pixels.Length; offset += 4)
        {
            if (pixels[offset] != 255)
            {
                hasTransparency = true;
                break;
            }
        }
        var frame = new AcquiredFrame(
            pixels,
            rendered.Width,
            rendered.Height,
            display,
            "B8G8R8A8_UNORM",
            rendered.ColorSpace,
            hasTransparency ? "straight" : "opaque",
            false,
            0,
            "1",
            CaptureSourceKind.Display,
            null,
            bounds,
            null,
            "quick-access-inspection",
            null,
            null);
        return EditableProjectDocument.Create(frame);
    }

    /// <summary>
    /// Renders the current recipe, reusing the cached frame when the recipe matches, and opens it
    /// as a pinned window. It does not use the primary-operation guard, so it can run next to Copy
    /// or Export.
    /// </summary>
    private async void PinCapture()
    {
        try
        {
            ResetAutoClose();
            var recipe = CurrentRecipe();
            var cached = _previewFrame is not null && Equals(_previewRecipe, recipe)
                ? _previewFrame
                : null;
            var graph = _renderGraph;
            var rendered = await Task.Run(() => QuickCaptureBrand.RenderQuick(graph, recipe, _settings, cached));
            await Task.Run(() => PinnedCaptureHost.Show(rendered), _lifetime.Token);
            if (_closing || IsDisposed)
            {
                return;
            }
            ShowQuickAccessStatus("Pinned capture opened. Right-click it for opacity, corners, shadow, and Lock Mode.");
            ResetAutoClose();
        }
        catch (Exception exception)
        {
            ShowInlineError("Pin unavailable", exception.Message);
        }
    }

    /// <summary>
    /// Shows the error in the status row and restarts auto-close, so the user has time to read it.
    /// </summary>
    private void ShowInlineError(string title, string message)
    {
        ShowFullQuickAccessStatus($"{title}: {message}", isError: true);
        ResetAutoClose();
    }

    private void ShowQuickAccessStatus(string message)
    {
        ShowFullQuickAccessStatus(message, isError: false);
    }

    /// <summary>
    /// Replaces the mode and details labels with the message. The rise-in animation plays only when
    /// the status row was hidden before.
    /// </summary>
    private void ShowFullQuickAccessStatus(string message, bool isError)
    {
        var needsReveal = !_operationStatus.Visible;
        _operationStatusIsError = isError;
        _operationStatus.ForeColor = isError ? _theme.StatusDanger : _theme.Accent;
        _operationStatus.Text = message;
        _operationStatus.Visible = true;
        _previewModeLabel.Visible = false;
        _details.Visible = false;
        _operationStatus.BringToFront();
        if (needsReveal)
        {
            var host = _operationStatus.Parent;
            if (host is not null)
            {
                UiReveal.RiseIn(host, [_operationStatus], 4, 220, 45);
            }
        }
    }

    /// <summary>
    /// An 18×18 spinner at the left edge of the status row, hidden until SetOperationBusy shows it.
    /// </summary>
    private CompositionBusyIndicator CreateOperationBusy()
    {
        var busy = new CompositionBusyIndicator(_theme, CompositionBusyVariant.Spinner)
        {
            Left = 14,
            Top = 413,
            Size = new Size(18, 18),
            Visible = false,
            AccessibleName = "Quick Access working"
        };
        Controls.Add(busy);
        return busy;
    }

    /// <summary>Shows or hides the busy indicator and shifts the status label
    /// beside it, restoring the original layout when idle.</summary>
    private void SetOperationBusy(bool busy)
    {
        // Does nothing when the state is unchanged. Busy moves the status text to 14 + 18 + 6 = 38
        // with width 470; idle puts it back at 14 with width 494.
        if (_operationBusy is null || IsDisposed || _operationBusy.Visible == busy) { return; }
        var left = busy ? _operationBusy.Right + 6 : 14;
        _operationStatus.SetBounds(left, _operationStatus.Top, 508 - left, _operationStatus.Height);
        _operationBusy.Visible = busy;
        if (busy) { _operationBusy.BringToFront(); }
    }

    /// <summary>
    /// Clears the spinner and status and brings back the mode and details labels.
    /// UpdatePreviewDetails calls it only when no operation is running.
    /// </summary>
    private void HideQuickAccessStatus()
    {
        SetOperationBusy(false);
        _operationStatus.Visible = false;
        _previewModeLabel.Visible = true;
        _details.Visible = true;
    }

    /// <summary>
    /// Stopping and starting restarts the full interval. Without a timer, auto-close is off and
    /// this does nothing.
    /// </summary>
    private void ResetAutoClose()
    {
        if (_autoCloseTimer is null)
        {
            return;
        }
        _autoCloseTimer.Stop();
        _autoCloseTimer.Start();
    }

    /// <summary>
    /// Closing is put off while the popup has focus, the cursor is over it, a preview render is
    /// running or a primary operation is in flight. Each of those restarts the countdown.
    /// </summary>
    private void HandleAutoCloseTick()
    {
        var previewActive = false;
        lock (_previewSync)
        {
            previewActive = _previewWorkerRunning;
        }
        if (ContainsFocus || Bounds.Contains(Cursor.Position) || previewActive
            || HasPrimaryOperationInFlight)
        {
            ResetAutoClose();
            return;
        }
        Close();
    }

    /// <summary>
    /// The order matters: closing and cancellation come first, then the generation bump makes
    /// queued BeginInvoke results stale, and clearing the pending recipe lets the worker exit. Only
    /// then are the timer, menus, font and preview image released.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && !_resourcesDisposed)
        {
            _resourcesDisposed = true;
            _closing = true;
            _lifetime.Cancel();
            Interlocked.Increment(ref _previewGeneration);
            lock (_previewSync)
            {
                _pendingPreviewRecipe = null;
            }
            _autoCloseTimer?.Dispose();
            _actionToolTip.Dispose();
            _moreMenu?.Dispose();
            _moreMenu = null;
            _moreMenuFont.Dispose();
            _preview.Image?.Dispose();
            _preview.Image = null;
            _previewVisualKey = null;
            _previewFrame = null;
            _previewRecipe = null;
        }
        base.Dispose(disposing);
    }
}
