/*
 * Shows a modal export dialog for either a still image or an edited recording, and returns the
 * user's choices as an ImageExportSelection or a VideoExportSelection. One of two private
 * constructors builds the shared layout and moves the settings controls into a scrolling host. It
 * then fills the pickers for its kind and only afterwards wires the change handlers. Picker
 * changes funnel into UpdateImageOutputUi or UpdateVideoOutputUi, which refresh the dimension
 * line, format hint, preview backdrop and file-name extension. For video, the size, quality and
 * frame-rate pickers are reused for GIF by swapping saved item lists in and out, with
 * _swappingChoices muting the handlers meanwhile. CommitExport validates the path, checks for an
 * existing file off the UI thread, and closes with OK only after it has stored a selection.
 */
using System.Globalization;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

/// <summary>
/// Built only through ShowImage or ShowVideo. _kind decides which half of each shared Build,
/// Configure and Update method runs.
/// </summary>
internal sealed class GaldaVioExportDialog : Form
{
    /// <summary>
    /// Set once by the constructor. Layout, picker contents, event wiring and the output extension
    /// all branch on it.
    /// </summary>
    private readonly ExportKind _kind;
    private readonly EditorThemePalette _theme;
    /// <summary>
    /// Holds ChoiceItem&lt;ExportImageFormat&gt; entries for images and
    /// ChoiceItem&lt;RecordingExportContainer&gt; entries for video; SelectedChoice tells them
    /// apart by item type.
    /// </summary>
    private readonly ModernChoice _format = new();
    /// <summary>
    /// For images it lists the 1× and 2× scales. For video it lists resolution presets, or GIF
    /// longest-edge sizes while GIF is the selected format.
    /// </summary>
    private readonly ModernChoice _scaleOrResolution = new();
    /// <summary>
    /// Video only: frame rates in FPS, replaced by the GIF frame-rate list while GIF is selected.
    /// </summary>
    private readonly ModernChoice _frameRate = new();
    /// <summary>
    /// Video only: quality presets, replaced by the GIF quality presets while GIF is selected.
    /// </summary>
    private readonly ModernChoice _quality = new();
    /// <summary>
    /// Image only, bounded to 85–100 in BuildOutputSection and made visible only for JPEG.
    /// </summary>
    private readonly ModernNumberBox _imageQuality = new();
    private readonly TextBox _name = new();
    private readonly TextBox _destination = new();
    private readonly ModernTextLabel _dimensions = new();
    private readonly ModernTextLabel _formatHint = new();
    private readonly ModernTextLabel _validation = new();
    private readonly ModernTextLabel _qualityLabel = new();
    /// <summary>
    /// Shows a thumbnail bitmap that the dialog creates itself; the FormClosed handler detaches and
    /// disposes it.
    /// </summary>
    private readonly PictureBox _preview;
    private readonly GlassPanel _advancedPanel = new();
    /// <summary>
    /// Every control whose Top is 42 or more when BuildSettingsScrollHost runs is moved in here.
    /// The footer is built afterwards, so it stays fixed on the form.
    /// </summary>
    private readonly Panel _settingsScrollHost = new();
    private readonly LinkLabel _upscalerEdit = new();
    private readonly ModernToggle _textFringeCleanup = new();
    private readonly ModernToggle _includeAudio = new();
    private readonly ModernToggle _transparent = new();
    private readonly ModernToggle _subtitleSidecar = new();
    private readonly ModernChoice _upscaler = new();
    private readonly ModernActionButton _advancedButton;
    private readonly ModernActionButton _cancelButton;
    private readonly ModernActionButton _exportButton;
    /// <summary>
    /// Cancelled in the FormClosed handler. CommitExport passes its token to the background
    /// destination check and treats OperationCanceledException as a quiet exit.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Normalized copy of the caller's recipe. CurrentImageRecipe starts from it with a
    /// with-expression, so fields this dialog does not edit pass through unchanged.
    /// </summary>
    private readonly ExportRecipe _initialImageRecipe;
    private readonly RecordingEditSourceInfo? _videoSource;
    private readonly RecordingEditState? _videoState;
    /// <summary>
    /// Clamped to at least 1 in the image constructor, so the dimension line is computed from
    /// positive sizes.
    /// </summary>
    private readonly int _baseImageWidth;
    private readonly int _baseImageHeight;
    private readonly ModernChoice _gifMatte = new();
    /// <summary>
    /// Created only for image exports, or for video projects whose background already carries
    /// alpha; otherwise it stays null. The video update methods test for null before using it as a
    /// backdrop.
    /// </summary>
    private Bitmap? _previewCheckerTile;
    private bool _advancedExpanded;
    /// <summary>
    /// Re-entry guard for CommitExport. It stays set across the awaited destination check, so a
    /// second click or Enter cannot start a parallel commit.
    /// </summary>
    private bool _committing;
    /// <summary>
    /// Client width and starting height. The hard-coded rectangles below assume this 760-pixel
    /// width, with content between 28 and 732.
    /// </summary>
    private const int DialogWidth = 760;
    private const int CollapsedHeight = 608;
    /// <summary>
    /// Height kept below the scroll host for the validation message and the Cancel and Export
    /// buttons.
    /// </summary>
    private const int FooterReservedHeight = 62;
    /// <summary>
    /// Gap kept from each edge of the screen's working area, converted through DpiLayout.Px in
    /// ConstrainToWorkingArea.
    /// </summary>
    private const int WorkAreaMargin = 8;
    private UiAnimation? _openAnimation;
    private UiAnimation? _validationAnimation;
    /// <summary>
    /// Filled from the encoder backend's first implemented H.264 capability.
    /// UpdateAdvancedCodecText reuses it for MP4 H.264 and for any container that its switch does
    /// not name.
    /// </summary>
    private string _h264Summary = string.Empty;
    /// <summary>
    /// Shared by the GIF preset list, the AV1 hint and the quality-picker width measurement, so the
    /// picker is wide enough to show this label.
    /// </summary>
    private const string GifSmallerFileLabel = "Smaller file";
    private const string AacGuidance = "AAC preserves the source track and current mute, gain, and mono edits.";
    private ModernTextLabel? _advancedCodecSummary;
    private ModernTextLabel? _advancedAudioLabel;
    private ModernTextLabel? _advancedAudioGuidance;
    /// <summary>
    /// True while picker item lists are being replaced. UpdateVideoOutputUi returns at once while
    /// it is set, so selection events raised mid-swap do not run an update against half-filled
    /// lists.
    /// </summary>
    private bool _swappingChoices;
    /// <summary>
    /// Records which list set the three shared pickers currently hold, so SwapGifChoices swaps only
    /// on a real change between video and GIF.
    /// </summary>
    private bool _gifChoicesActive;
    /// <summary>
    /// Saved items and selection for whichever set is off screen. All six are default instances
    /// with null Items until CaptureVideoChoices runs, and SwapGifChoices treats that state as not
    /// ready.
    /// </summary>
    private ChoiceSnapshot _videoResolutionChoices;
    private ChoiceSnapshot _videoQualityChoices;
    private ChoiceSnapshot _videoFrameRateChoices;
    private ChoiceSnapshot _gifSizeChoices;
    private ChoiceSnapshot _gifPresetChoices;
    private ChoiceSnapshot _gifFrameRateChoices;

    private enum ExportKind { Image, Video }

    /// <summary>
    /// Image constructor. It builds the sections in visual order, nests them in the scroll host and
    /// adds the footer outside it. It then fills the pickers before wiring events, so their initial
    /// selections do not run the change handlers.
    /// </summary>
    private GaldaVioExportDialog(
        IWin32Window? owner,
        EditorThemePalette theme,
        Image preview,
        int baseWidth,
        int baseHeight,
        ExportRecipe initialRecipe,
        string suggestedName,
        string initialDirectory)
    {
        _kind = ExportKind.Image;
        _theme = theme;
        Name = nameof(GaldaVioExportDialog);
        // Normalized once here; ConfigureImageControls reads the format, scale, quality, fringe
        // cleanup and upscaler from this copy.
        _initialImageRecipe = initialRecipe.Normalize();
        _baseImageWidth = Math.Max(1, baseWidth);
        _baseImageHeight = Math.Max(1, baseHeight);
        ClientSize = new Size(DialogWidth, CollapsedHeight);
        EditorDialogChrome.Apply(this, theme, "Export image");
        KeyPreview = true;

        // _kind must already be set, because CreatePreview uses it to decide whether to prepare a
        // checkerboard.
        _preview = CreatePreview(preview);
        _advancedButton = CreateDisclosureButton();
        _cancelButton = CreateActionButton("Cancel", false);
        _exportButton = CreateActionButton("Export image", true);

        // The summary always states the 1× base size; the selected scale shows up in the dimension
        // line instead.
        BuildSummary("Image export", $"{_baseImageWidth} × {_baseImageHeight} at 1×", "Preview uses the current rendered composition.");
        BuildOutputSection();
        BuildDestinationSection(suggestedName, initialDirectory);
        // All sections must exist before BuildSettingsScrollHost collects controls by position.
        // BuildFooter runs after it so the buttons stay outside the scrolling area.
        BuildAdvancedSection();
        BuildSettingsScrollHost();
        BuildFooter();
        // The pickers get their starting values here, before WireCommonEvents.
        // ConfigureImageControls then calls UpdateImageOutputUi itself instead of relying on a
        // change event.
        ConfigureImageControls();
        WireCommonEvents();
        // Runs only once every control exists, so the DPI adjustment and the working-area clamp
        // see the finished form.
        DpiLayout.ApplyToBuiltForm(this);
        DpiLayout.ClampToWorkingArea(this);
    }

    /// <summary>
    /// Video constructor. It follows the same build order as the image constructor, but takes the
    /// summary, default folder and default name from the recording and its edit state.
    /// </summary>
    private GaldaVioExportDialog(
        IWin32Window? owner,
        EditorThemePalette theme,
        Image preview,
        RecordingEditSourceInfo source,
        RecordingEditState state)
    {
        // Set, together with _videoState, before CreatePreview, which checks the project's alpha
        // to decide on the checkerboard.
        _kind = ExportKind.Video;
        _theme = theme;
        Name = nameof(GaldaVioExportDialog);
        _videoSource = source;
        _videoState = state;
        ClientSize = new Size(DialogWidth, CollapsedHeight);
        EditorDialogChrome.Apply(this, theme, "Export video");
        KeyPreview = true;

        _preview = CreatePreview(preview);
        _advancedButton = CreateDisclosureButton();
        _cancelButton = CreateActionButton("Cancel", false);
        _exportButton = CreateActionButton("Export video", true);

        // The trim is normalized against the source length first. The duration shown is that
        // source range mapped through the project timeline into output time.
        var trim = state.Trim.Normalize(source.Duration100Nanoseconds);
        long outputDurationTicks = state.ProjectTimeline.ProjectDurationForSourceRange(
            trim.Start100Nanoseconds,
            trim.End100NanosecondsExclusive);
        // A capture rate of zero or less leaves the frame-rate part out of the summary line.
        string frameRateInfo = source.SourceFrameRate > 0
            ? " · " + RecordingFrameRatePresentation.Format(source.SourceFrameRate) + " captured"
            : string.Empty;
        BuildSummary("Video export", $"{source.Width} × {source.Height} source{frameRateInfo} · {FormatDuration(outputDurationTicks)}", "Exports a new MP4, WebM, MOV or GIF file; the original recording stays untouched.");
        BuildOutputSection();
        // Exports default to the recording's own folder. The app's output folder is used when the
        // path yields no directory.
        string directory = System.IO.Path.GetDirectoryName(source.FilePath) ?? new AppPaths().OutputDirectory;
        // Starts as an .mp4 name; UpdateVideoOutputUi then rewrites the extension to match the
        // selected container.
        string suggestedName = System.IO.Path.GetFileNameWithoutExtension(source.FilePath) + " edited.mp4";
        BuildDestinationSection(suggestedName, directory);
        BuildAdvancedSection();
        BuildSettingsScrollHost();
        BuildFooter();
        ConfigureVideoControls();
        WireCommonEvents();
        DpiLayout.ApplyToBuiltForm(this);
        DpiLayout.ClampToWorkingArea(this);
    }

    /// <summary>
    /// Set by CommitExport just before it closes with OK; it stays null on every other exit.
    /// </summary>
    public ImageExportSelection? ImageSelection { get; private set; }

    public VideoExportSelection? VideoSelection { get; private set; }

    /// <summary>
    /// Runs the image dialog modally and returns the selection only on OK. The using disposes the
    /// form, and its FormClosed handler frees the preview bitmaps.
    /// </summary>
    public static ImageExportSelection? ShowImage(
        IWin32Window? owner,
        EditorThemePalette theme,
        Image preview,
        int baseWidth,
        int baseHeight,
        ExportRecipe initialRecipe,
        string suggestedName,
        string initialDirectory)
    {
        using var dialog = new GaldaVioExportDialog(owner, theme, preview, baseWidth, baseHeight, initialRecipe, suggestedName, initialDirectory);
        return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.ImageSelection : null;
    }

    /// <summary>
    /// Video counterpart of ShowImage. It returns null on Cancel, on Escape with the advanced panel
    /// closed, or when the window is closed.
    /// </summary>
    public static VideoExportSelection? ShowVideo(
        IWin32Window? owner,
        EditorThemePalette theme,
        Image preview,
        RecordingEditSourceInfo source,
        RecordingEditState state)
    {
        using var dialog = new GaldaVioExportDialog(owner, theme, preview, source, state);
        return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.VideoSelection : null;
    }

    /// <summary>
    /// Places the preview in a fixed 226 × 126 slot, zooms a private thumbnail into it and adds it
    /// straight to the form. That makes it one of the controls later moved into the scroll host.
    /// </summary>
    private PictureBox CreatePreview(Image image)
    {
        var preview = new PictureBox
        {
            Left = 28,
            Top = 66,
            Width = 226,
            Height = 126,
            BackColor = _theme.CanvasTop,
            SizeMode = PictureBoxSizeMode.Zoom,
            BorderStyle = BorderStyle.None,
            AccessibleName = "Export preview"
        };
        // A checker backdrop is prepared for every image export, and for video only when the
        // project already carries alpha.
        if (_kind == ExportKind.Image || (_videoState is not null && RecordingExportContainers.ProjectHasAlpha(_videoState)))
        {
            // Transparency is a pattern, never a color: a palette-flipped UI
            // would otherwise make the two checker tints the same color.
            _previewCheckerTile = CreateCheckerTile(_theme.CheckerLight, _theme.CheckerDark);
            preview.BackgroundImage = _previewCheckerTile;
            preview.BackgroundImageLayout = ImageLayout.Tile;
            preview.AccessibleDescription = "Transparent pixels are shown over a checkerboard.";
        }
        // A null source image leaves the box showing only its background.
        if (image is not null)
        {
            // The PictureBox holds the dialog's own scaled copy, not the caller's image, and
            // FormClosed disposes that copy.
            preview.Image = CreateThumbnail(image, preview.Width, preview.Height);
        }

        Controls.Add(preview);
        return preview;
    }

    /// <summary>
    /// Three stacked labels to the right of the preview: the title, a one-line primary fact that
    /// ellipsizes, and a wrapping secondary note.
    /// </summary>
    private void BuildSummary(string title, string primary, string secondary)
    {
        Controls.Add(CreateHeadingLabel(title, 278, 68, 440, 24, 10f, _theme.Text));
        Controls.Add(CreateLabel(primary, 278, 100, 440, 24, 9.25f, UiFontWeight.Medium, _theme.Text));
        var secondaryLabel = CreateLabel(secondary, 278, 130, 440, 46, 9f, UiFontWeight.Regular, _theme.MutedText);
        secondaryLabel.WrapText = true;
        secondaryLabel.AutoEllipsis = false;
        Controls.Add(secondaryLabel);
    }

    /// <summary>
    /// Lays out the format, size and quality row plus the line beneath it, with columns at 28, 258
    /// and 488. For video, the quality number box is replaced by quality and FPS pickers.
    /// </summary>
    private void BuildOutputSection()
    {
        Controls.Add(CreateHeadingLabel("Output", 28, 212, 180, 24, 10.5f, _theme.Text));
        Controls.Add(CreateFieldLabel("Format", 28, 242, 170, 18, 9f, _theme.MutedText));
        ConfigureChoice(_format, new Rectangle(28, 264, 214, 36), "Export format");
        Controls.Add(_format);

        Controls.Add(CreateFieldLabel(_kind == ExportKind.Image ? "Dimensions" : "Resolution", 258, 242, 170, 18, 9f, _theme.MutedText));
        ConfigureChoice(_scaleOrResolution, new Rectangle(258, 264, 214, 36), _kind == ExportKind.Image ? "Export dimensions" : "Export resolution");
        Controls.Add(_scaleOrResolution);

        _qualityLabel.Text = "Quality";
        _qualityLabel.SetBounds(488, 242, 120, 18);
        _qualityLabel.ForeColor = _theme.MutedText;
        _qualityLabel.BackColor = _theme.PanelBottom;
        _qualityLabel.Font = AppTypography.CreateLabel(9f);
        Controls.Add(_qualityLabel);
        if (_kind == ExportKind.Image)
        {
            ConfigureNumber(_imageQuality, new Rectangle(488, 264, 104, 36), "Image export quality");
            _imageQuality.Minimum = 85;
            _imageQuality.Maximum = 100;
            _imageQuality.Increment = 1;
            Controls.Add(_imageQuality);
        }
        else
        {
            using var frameRateFont = AppTypography.CreateChoice(9.75f);
            // The quality picker is as wide as the longer of "Balanced" and the GIF "Smaller file"
            // label plus 56 pixels, never under 104. The FPS picker takes what is left up to 732.
            // Example: a quality width of 104 puts FPS at 604 with width 128.
            int qualityWidth = Math.Max(104, Math.Max(
                ModernFitTip.TextWidth("Balanced", frameRateFont),
                ModernFitTip.TextWidth(GifSmallerFileLabel, frameRateFont)) + 56);
            int frameRateLeft = 488 + qualityWidth + 12;
            ConfigureChoice(_quality, new Rectangle(488, 264, qualityWidth, 36), "Video export quality");
            Controls.Add(_quality);
            ConfigureChoice(_frameRate, new Rectangle(frameRateLeft, 264, 732 - frameRateLeft, 36), "Video export frame rate");
            Controls.Add(_frameRate);
            Controls.Add(CreateFieldLabel("FPS", frameRateLeft, 242, 80, 18, 9f, _theme.MutedText));
        }

        // Video uses a shorter dimension line because its format hint starts to the right at x
        // 318.
        _dimensions.SetBounds(28, 306, _kind == ExportKind.Image ? 414 : 280, 20);
        _dimensions.ForeColor = _theme.Text;
        _dimensions.BackColor = _theme.PanelBottom;
        _dimensions.Font = AppTypography.Create(9f);
        Controls.Add(_dimensions);

        if (_kind == ExportKind.Image)
        {
            // Image only: a link beside the dimension line that opens the advanced panel at the
            // enhancement picker. UpdateImageOutputUi shows it only at 2× scale.
            _upscalerEdit.Text = "Edit";
            _upscalerEdit.Font = AppTypography.CreateCommand();
            _upscalerEdit.SetBounds(448, 301, Math.Max(44, ModernFitTip.TextWidth(
                _upscalerEdit.Text, _upscalerEdit.Font) + 12), 28);
            _upscalerEdit.BackColor = _theme.PanelBottom;
            _upscalerEdit.LinkColor = _theme.Accent;
            _upscalerEdit.ActiveLinkColor = _theme.AccentHover;
            _upscalerEdit.VisitedLinkColor = _theme.Accent;
            _upscalerEdit.LinkBehavior = LinkBehavior.HoverUnderline;
            _upscalerEdit.AccessibleName = "Edit 2× enhancement method";
            _upscalerEdit.Visible = false;
            _upscalerEdit.LinkClicked += (_, _) => EditImageEnhancementMethod();
            Controls.Add(_upscalerEdit);
        }

        // The video hint is right-aligned between the dimension line and the audio toggle.
        // UpdateAdvancedCodecText widens it to 414 while GIF hides the audio toggle.
        _formatHint.SetBounds(
            _kind == ExportKind.Video ? 318 : 500,
            _kind == ExportKind.Video ? 298 : 304,
            _kind == ExportKind.Video ? 194 : 232,
            36);
        _formatHint.ForeColor = _theme.MutedText;
        _formatHint.BackColor = _theme.PanelBottom;
        _formatHint.Font = AppTypography.Create(9f);
        _formatHint.TextAlign = _kind == ExportKind.Video ? ContentAlignment.MiddleRight : ContentAlignment.MiddleLeft;
        _formatHint.WrapText = true;
        _formatHint.AutoEllipsis = false;
        Controls.Add(_formatHint);

        if (_kind == ExportKind.Video)
        {
            // Sits on the dimension row at the right edge; UpdateAdvancedCodecText hides it for
            // GIF.
            _includeAudio.SetBounds(524, 302, 208, 28);
            _includeAudio.Text = "Include audio";
            ConfigureToggle(_includeAudio, "Include audio track in exported video");
            _includeAudio.BackColor = _theme.PanelBottom;
            Controls.Add(_includeAudio);

            // A background that already leaves out the desktop has nothing to leave out, so the option stays on and locked.
            _transparent.SetBounds(524, 208, 208, 28);
            _transparent.Text = "Transparent background";
            ConfigureToggle(_transparent, "Export with a transparent background");
            _transparent.BackColor = _theme.PanelBottom;
            Controls.Add(_transparent);

            // The sidecar toggle is added only when the edit has subtitle cues.
            AddSubtitleSidecarToggle();
        }
    }

    /// <summary>
    /// Moves the settings into a scrolling panel that fills the client area between the top
    /// 42-pixel band and the footer reserve. At design size that is 608 − 42 − 62 = 504 pixels
    /// high. Each moved control is shifted up 42 pixels so that its position becomes relative to
    /// the host.
    /// </summary>
    private void BuildSettingsScrollHost()
    {
        // ToArray copies the list first, because moving a control into the host removes it from
        // Controls while the loop runs.
        Control[] editableControls = Controls.Cast<Control>()
            .Where(control => control.Top >= 42)
            .ToArray();
        _settingsScrollHost.SetBounds(
            0,
            42,
            ClientSize.Width,
            Math.Max(1, ClientSize.Height - 42 - FooterReservedHeight));
        _settingsScrollHost.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        _settingsScrollHost.AutoScroll = true;
        // The native scroll bars take a dark or light system theme from the panel colour's
        // brightness, split at 0.35. This runs on HandleCreated because SetWindowTheme needs the
        // window handle.
        _settingsScrollHost.HandleCreated += (_, _) =>
            NativeMethods.SetWindowTheme(
                _settingsScrollHost.Handle,
                _theme.PanelBottom.GetBrightness() < 0.35f ? "DarkMode_Explorer" : "Explorer",
                null);
        _settingsScrollHost.BackColor = _theme.PanelBottom;
        _settingsScrollHost.AccessibleName = "Export settings";
        Controls.Add(_settingsScrollHost);

        foreach (Control control in editableControls)
        {
            control.Top -= 42;
            _settingsScrollHost.Controls.Add(control);
        }

        UpdateSettingsScrollExtent();
    }

    /// <summary>
    /// Sets the scrollable height to the lowest visible content. After the 42-pixel shift, the
    /// Advanced button ends at 488 (494 − 42 + 36) and the panel at 504 (488 − 42 + 58). Expanding
    /// therefore adds 16 pixels of scroll range at design size.
    /// </summary>
    private void UpdateSettingsScrollExtent()
    {
        int contentBottom = _advancedExpanded
            ? Math.Max(_advancedPanel.Bottom, _advancedButton.Bottom)
            : _advancedButton.Bottom;
        _settingsScrollHost.AutoScrollMinSize = new Size(0, Math.Max(0, contentBottom));
    }

    /// <summary>
    /// Name and folder are separate text boxes wrapped in themed fields. TryBuildOutputPath later
    /// joins them and writes the cleaned values back.
    /// </summary>
    private void BuildDestinationSection(string suggestedName, string initialDirectory)
    {
        Controls.Add(CreateHeadingLabel("Name and destination", 28, 334, 260, 24, 10.5f, _theme.Text));
        Controls.Add(CreateFieldLabel("Name", 28, 366, 100, 18, 9f, _theme.MutedText));

        _name.Text = suggestedName;
        _name.Name = "ExportFileName";
        _name.Font = AppTypography.Create(9f);
        _name.ForeColor = _theme.Text;
        _name.BackColor = _theme.Input;
        _name.AccessibleName = "Export file name";
        var nameField = EditorDialogChrome.CreateTextField(_name, new Rectangle(28, 388, 704, 36), _theme);
        Controls.Add(nameField);

        Controls.Add(CreateFieldLabel("Destination", 28, 430, 120, 18, 9f, _theme.MutedText));
        _destination.Text = initialDirectory;
        _destination.Name = "ExportDestination";
        _destination.Font = AppTypography.Create(9f);
        _destination.ForeColor = _theme.Text;
        _destination.BackColor = _theme.Input;
        _destination.AccessibleName = "Export destination folder";
        var destinationField = EditorDialogChrome.CreateTextField(_destination, new Rectangle(28, 452, 584, 36), _theme);
        Controls.Add(destinationField);

        // Right-aligned to the content edge at 732, whatever width ButtonWidth returns for its
        // text.
        var browse = CreateActionButton("Browse…", false);
        int browseWidth = ModernFitTip.ButtonWidth(browse.Text, 108, 32);
        browse.SetBounds(732 - browseWidth, 452, browseWidth, 36);
        browse.AccessibleName = "Choose export destination folder";
        browse.Click += (_, _) => BrowseDestination();
        Controls.Add(browse);
    }

    /// <summary>
    /// Creates the hidden advanced panel beside the Advanced button. Images get fringe cleanup and
    /// the enhancement picker; video gets codec and audio text plus the hidden GIF matte picker.
    /// </summary>
    private void BuildAdvancedSection()
    {
        _advancedButton.SetBounds(28, 494, 126, 36);
        _advancedButton.AccessibleName = "Show advanced export options";
        Controls.Add(_advancedButton);

        _advancedPanel.SetBounds(164, 488, 568, 58);
        _advancedPanel.Radius = 14;
        _advancedPanel.SurfaceTop = _theme.Card;
        _advancedPanel.SurfaceBottom = _theme.Card;
        _advancedPanel.TextureColor = _theme.Card;
        _advancedPanel.BorderColor = _theme.Border;
        _advancedPanel.Visible = false;
        _advancedPanel.AccessibleName = "Advanced export options";
        _advancedPanel.AccessibleRole = AccessibleRole.Grouping;
        Controls.Add(_advancedPanel);

        if (_kind == ExportKind.Image)
        {
            using var checkboxFont = AppTypography.Create(9f);
            using var methodFont = AppTypography.CreateChoice(9.75f);
            // Widths grow with measured text. The enhancement picker is clamped between 230 and
            // the room left before x 556. Example: a toggle of 190 and a label of 116 put the
            // picker at 326, which leaves exactly 230.
            int toggleWidth = Math.Max(190, ModernFitTip.TextWidth("Text fringe cleanup", checkboxFont) + 64);
            int labelWidth = Math.Max(116, ModernFitTip.TextWidth("Enhancement", checkboxFont) + 6);
            int maximumMethodWidth = ModernFitTip.TextWidth("RealESRGAN (local model required)", methodFont);
            int toggleLeft = 12;
            int labelLeft = toggleLeft + toggleWidth + 6;
            int upscalerLeft = labelLeft + labelWidth + 2;
            int upscalerWidth = Math.Clamp(
                maximumMethodWidth + 56,
                230,
                Math.Max(150, 556 - upscalerLeft));
            _textFringeCleanup.SetBounds(toggleLeft, 14, toggleWidth, 30);
            _textFringeCleanup.Text = "Text fringe cleanup";
            ConfigureToggle(_textFringeCleanup, "Apply text fringe cleanup during export");
            _advancedPanel.Controls.Add(_textFringeCleanup);
            _advancedPanel.Controls.Add(CreatePanelLabel("Enhancement", labelLeft, 19, labelWidth, 20));
            ConfigureChoice(
                _upscaler,
                new Rectangle(upscalerLeft, 11, upscalerWidth, 36),
                "Raster enhancement method");
            _advancedPanel.Controls.Add(_upscaler);
        }
        else
        {
            // Ask the backend rather than restating the H.264 summary here.
            RecordingEncoderCapability h264 = RecordingEncoderBackend.Current.Capabilities.First(
                capability => capability.Codec == RecordingVideoCodec.H264 && capability.IsImplemented);
            // Kept so UpdateAdvancedCodecText can restore the H.264 text after another container
            // has changed the label.
            _h264Summary = h264.FormatSummary;
            _advancedPanel.Controls.Add(CreatePanelLabel("Codec", 12, 10, 50, 20));
            _advancedCodecSummary = CreatePanelLabel(h264.FormatSummary, 66, 10, 170, 20, true);
            _advancedPanel.Controls.Add(_advancedCodecSummary);
            _advancedAudioLabel = CreatePanelLabel("Audio", 248, 10, 46, 20);
            _advancedPanel.Controls.Add(_advancedAudioLabel);
            _advancedAudioGuidance = CreatePanelLabel(AacGuidance, 298, 8, 258, 42);
            _advancedAudioGuidance.WrapText = true;
            _advancedAudioGuidance.AutoEllipsis = false;
            _advancedPanel.Controls.Add(_advancedAudioGuidance);
            AddGifMatteChoice();
        }
    }

    /// <summary>
    /// Places the footer along the client bottom, anchored so it follows resizes. The buttons are
    /// right-aligned to 732 and the validation text fills the rest. Example: widths of 108 and 92
    /// give buttonsLeft 520 and a 480-pixel message area.
    /// </summary>
    private void BuildFooter()
    {
        int exportWidth = ModernFitTip.ButtonWidth(_kind == ExportKind.Image ? "Export image" : "Export video", 108, 32);
        int cancelWidth = ModernFitTip.ButtonWidth("Cancel", 92, 32);
        int buttonsLeft = 732 - exportWidth - 12 - cancelWidth;
        _validation.SetBounds(28, ClientSize.Height - 54, buttonsLeft - 12 - 28, 36);
        _validation.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
        _validation.ForeColor = _theme.StatusDanger;
        _validation.BackColor = _theme.PanelBottom;
        _validation.Font = AppTypography.Create(9f);
        _validation.WrapText = true;
        _validation.AutoEllipsis = false;
        _validation.AccessibleName = "Export validation message";
        Controls.Add(_validation);

        _cancelButton.SetBounds(buttonsLeft, ClientSize.Height - 54, cancelWidth, 36);
        _cancelButton.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
        _cancelButton.DialogResult = DialogResult.Cancel;
        _cancelButton.AccessibleName = "Cancel export";
        Controls.Add(_cancelButton);

        _exportButton.SetBounds(732 - exportWidth, ClientSize.Height - 54, exportWidth, 36);
        _exportButton.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
        _exportButton.AccessibleName = _kind == ExportKind.Image ? "Export image" : "Export video";
        _exportButton.Name = "ExportPrimaryButton";
        Controls.Add(_exportButton);
        // Enter commits through the Export button. Escape maps to Cancel unless ProcessDialogKey
        // has already used it to collapse the advanced panel.
        AcceptButton = _exportButton;
        CancelButton = _cancelButton;
    }

    /// <summary>
    /// Fills the image pickers from the initial recipe, then refreshes the output UI once with
    /// renaming off. The suggested name therefore keeps the extension it came with.
    /// </summary>
    private void ConfigureImageControls()
    {
        var formats = ExportCapabilities.AvailableFormats.ToList();
        foreach (ExportImageFormat format in formats)
        {
            _format.Items.Add(new ChoiceItem<ExportImageFormat>(FormatLabel(format), format));
        }

        // A recipe format missing from the available formats falls back to PNG.
        var selectedFormat = formats.Contains(_initialImageRecipe.Format)
            ? _initialImageRecipe.Format
            : ExportImageFormat.Png;
        _format.SelectedIndex = formats.IndexOf(selectedFormat);

        _scaleOrResolution.Items.AddRange(new object[]
        {
            new ChoiceItem<ExportScale>("1× source", ExportScale.OneX),
            new ChoiceItem<ExportScale>("2× upscale", ExportScale.TwoX)
        });
        // Any scale other than TwoX selects the 1× item.
        _scaleOrResolution.SelectedIndex = _initialImageRecipe.Scale == ExportScale.TwoX ? 1 : 0;

        _imageQuality.Value = _initialImageRecipe.JpegQuality;
        _textFringeCleanup.Checked = _initialImageRecipe.TextFringeCleanup;
        _upscaler.Items.AddRange(new object[]
        {
            new ChoiceItem<RasterUpscaleBackend>("AMD FSR 1", RasterUpscaleBackend.Fsr1),
            new ChoiceItem<RasterUpscaleBackend>("Anime4K Line-Art", RasterUpscaleBackend.Anime4KLineArt),
            new ChoiceItem<RasterUpscaleBackend>("RealESRGAN (local model required)", RasterUpscaleBackend.RealEsrgan)
        });
        // Indices follow the item order just added; backends not named here select AMD FSR 1.
        _upscaler.SelectedIndex = _initialImageRecipe.RasterUpscaleBackend switch
        {
            RasterUpscaleBackend.Anime4KLineArt => 1,
            RasterUpscaleBackend.RealEsrgan => 2,
            _ => 0
        };
        // Sets the dimension line, quality visibility, preview surface and hint for the initial
        // choices.
        UpdateImageOutputUi(false);
    }

    /// <summary>
    /// Fills the video pickers from the edit state and snapshots them as the video set for later
    /// GIF swaps. It then runs one full update.
    /// </summary>
    private void ConfigureVideoControls()
    {
        // Must come before FillVideoFormats, which reads this toggle to decide whether to list the
        // alpha formats.
        bool alpha = RecordingExportContainers.ProjectHasAlpha(_videoState!);
        _transparent.Checked = alpha;
        _transparent.Enabled = !alpha;
        _transparent.AccessibleDescription = alpha
            ? "This video's background is already transparent."
            : "Leaves the background out of this export, so the video can be laid over anything. The edit keeps its background.";
        FillVideoFormats();
        foreach (var resolution in RecordingEditFrameResizer.ResolutionChoices)
        {
            _scaleOrResolution.Items.Add(new ChoiceItem<RecordingResolutionPreset>(
                RecordingEditFrameResizer.ResolutionName(resolution, _videoState!.ExportsAtSceneSize),
                resolution));
        }

        // Maps each stored preset to a fixed index in the list just filled from ResolutionChoices;
        // presets not named here select index 0.
        _scaleOrResolution.SelectedIndex = _videoState!.OutputResolution switch
        {
            RecordingResolutionPreset.Max2160p => 1,
            RecordingResolutionPreset.Max1440p => 2,
            RecordingResolutionPreset.Max1080p => 3,
            RecordingResolutionPreset.Max720p => 4,
            _ => 0
        };

        _quality.Items.AddRange(new object[]
        {
            new ChoiceItem<RecordingQualityPreset>("Balanced", RecordingQualityPreset.Balanced),
            new ChoiceItem<RecordingQualityPreset>("High", RecordingQualityPreset.High),
            new ChoiceItem<RecordingQualityPreset>("Ultra", RecordingQualityPreset.Ultra)
        });
        // Stored qualities other than Balanced and Ultra select High.
        _quality.SelectedIndex = _videoState.OutputQuality switch
        {
            RecordingQualityPreset.Balanced => 0,
            RecordingQualityPreset.Ultra => 2,
            _ => 1
        };

        _frameRate.Items.AddRange(new object[]
        {
            new ChoiceItem<int>("24 FPS (film)", 24),
            new ChoiceItem<int>("30 FPS", 30),
            new ChoiceItem<int>("60 FPS", 60),
            new ChoiceItem<int>("120 FPS", 120)
        });
        // Uses the editor form's helper, so the dialog and the editor share one mapping from a
        // stored rate to the four listed rates.
        _frameRate.SelectedIndex = RecordingEditorForm.OutputFrameRateIndex(_videoState.OutputFrameRate);
        _includeAudio.Checked = _videoState.IncludeAudio;

        // Must follow all list filling. This snapshot becomes the video set that SwapGifChoices
        // restores when leaving GIF, and until it runs SwapGifChoices does nothing.
        CaptureVideoChoices();
        UpdateVideoOutputUi();
    }

    /// <summary>
    /// Attached only after the pickers are filled. Each video change leads to UpdateVideoOutputUi;
    /// a transparency change first rebuilds the format list, because it decides which containers
    /// are offered.
    /// </summary>
    private void WireCommonEvents()
    {
        // The format picker is disabled when it holds one item, and focus then starts on the size
        // picker.
        Shown += (_, _) => (_format.Enabled ? _format : _scaleOrResolution).Focus();
        // ResizeEnd also fires after a move, so a window dragged partly off screen snaps back
        // inside the working area.
        ResizeEnd += (_, _) => ConstrainToWorkingArea();
        // Deferred with BeginInvoke so the clamp runs after the DPI change is handled. It is
        // skipped once the form is disposed or has no handle.
        DpiChanged += (_, _) =>
        {
            if (!IsDisposed && IsHandleCreated)
            {
                BeginInvoke(ConstrainToWorkingArea);
            }
        };
        _advancedButton.Click += (_, _) => ToggleAdvanced();
        _exportButton.Click += (_, _) => CommitExport();
        _name.TextChanged += (_, _) => ClearValidation();
        _destination.TextChanged += (_, _) => ClearValidation();
        if (_kind == ExportKind.Image)
        {
            _format.SelectedIndexChanged += (_, _) => UpdateImageOutputUi(true);
            _scaleOrResolution.SelectedIndexChanged += (_, _) => UpdateImageOutputUi(false);
            _imageQuality.ValueChanged += (_, _) => ClearValidation();
            _upscaler.SelectedIndexChanged += (_, _) => UpdateImageOutputUi(false);
        }
        else
        {
            _format.SelectedIndexChanged += (_, _) => UpdateVideoOutputUi();
            _scaleOrResolution.SelectedIndexChanged += (_, _) => UpdateVideoOutputUi();
            _quality.SelectedIndexChanged += (_, _) => UpdateVideoOutputUi();
            _frameRate.SelectedIndexChanged += (_, _) => UpdateVideoOutputUi();
            _includeAudio.CheckedChanged += (_, _) => UpdateVideoOutputUi();
            _transparent.CheckedChanged += (_, _) =>
            {
                FillVideoFormats();
                UpdateVideoOutputUi();
            };
        }
        // Images are detached before being disposed, so the PictureBox is not left referencing a
        // disposed bitmap.
        FormClosed += (_, _) =>
        {
            _lifetime.Cancel();
            var image = _preview.Image;
            _preview.Image = null;
            image?.Dispose();
            _preview.BackgroundImage = null;
            _previewCheckerTile?.Dispose();
            _previewCheckerTile = null;
        };
    }

    /// <summary>
    /// Re-clamps and recomputes the scroll extent after the base load. When motion is on, the form
    /// starts fully transparent so that OnShown can fade it in.
    /// </summary>
    protected override void OnLoad(EventArgs eventArgs)
    {
        base.OnLoad(eventArgs);
        ConstrainToWorkingArea();
        UpdateSettingsScrollExtent();
        HostGlass.Register(this);

        if (UiMotion.Enabled)
        {
            Opacity = 0;
        }
    }

    /// <summary>
    /// Fades opacity from 0 to 1 over 270 ms. When movement is allowed, it also slides the window
    /// up from a DPI-scaled offset: 8 pixels at 96 DPI, 12 at 144 DPI. The completion callback pins
    /// the final opacity and top.
    /// </summary>
    protected override void OnShown(EventArgs eventArgs)
    {
        base.OnShown(eventArgs);
        if (!UiMotion.Enabled)
        {
            return;
        }

        // Captured once so that every animation frame offsets from the same resting position.
        int restTop = Top;
        int rise = UiMotion.MovementEnabled
            ? (int)Math.Round(8f * DeviceDpi / 96.0)
            : 0;
        _openAnimation = UiAnimation.Run(this, 270, MotionEasing.Calm, amount =>
        {
            Opacity = amount;
            if (rise > 0)
            {
                Top = restTop + (int)Math.Round((1f - amount) * rise);
            }
        }, () =>
        {
            Opacity = 1;
            if (rise > 0)
            {
                Top = restTop;
            }
        });
    }

    /// <summary>
    /// Escape first collapses an open advanced panel and returns focus to its button. Only an
    /// Escape with the panel closed reaches the dialog's cancel handling.
    /// </summary>
    protected override bool ProcessDialogKey(Keys keyData)
    {
        if (keyData == Keys.Escape && _advancedExpanded)
        {
            ToggleAdvanced();
            _advancedButton.Focus();
            return true;
        }

        return base.ProcessDialogKey(keyData);
    }

    /// <summary>
    /// Flips the panel's visibility, the disclosure state and the accessible name together. It
    /// updates the scroll range before scrolling the panel into view, so the host can reach the
    /// newly shown panel.
    /// </summary>
    private void ToggleAdvanced()
    {
        _advancedExpanded = !_advancedExpanded;
        _advancedPanel.Visible = _advancedExpanded;
        _advancedButton.Expanded = _advancedExpanded;
        _advancedButton.AccessibleName = _advancedExpanded
            ? "Hide advanced export options"
            : "Show advanced export options";
        if (_advancedExpanded)
        {
            // Raised in z-order so that the panel and button draw above neighbouring controls in
            // the scroll host.
            _advancedPanel.BringToFront();
            _advancedButton.BringToFront();
        }
        UpdateSettingsScrollExtent();
        if (_advancedExpanded)
        {
            _settingsScrollHost.ScrollControlIntoView(_advancedPanel);
            // A snapshot of the panel's controls is handed to the reveal.
            var advancedControls = new List<Control>(_advancedPanel.Controls.Count);
            foreach (Control control in _advancedPanel.Controls)
            {
                advancedControls.Add(control);
            }
            // Animates the panel's children into view; collapsing instead cancels any reveal still
            // running.
            UiReveal.RiseIn(_advancedPanel, advancedControls, 4, 220, 45);
        }
        else
        {
            UiReveal.Cancel(_advancedPanel);
        }
    }

    /// <summary>
    /// Target of the "Edit" link: opens the advanced panel if needed, scrolls to it and focuses the
    /// enhancement picker.
    /// </summary>
    private void EditImageEnhancementMethod()
    {
        if (_kind != ExportKind.Image)
        {
            return;
        }

        if (!_advancedExpanded)
        {
            ToggleAdvanced();
        }

        // Repeated here for the case where the panel was already open but scrolled out of view.
        _settingsScrollHost.ScrollControlIntoView(_advancedPanel);
        _upscaler.Focus();
    }

    /// <summary>
    /// Shrinks the window to fit the current screen's working area minus a margin on each side,
    /// then clamps its position. Math.Max on the upper bounds keeps every clamp range valid.
    /// Example: a 1040-pixel-high area with an 8-pixel margin allows at most 1024 pixels of height.
    /// </summary>
    private void ConstrainToWorkingArea()
    {
        Rectangle workingArea = Screen.FromRectangle(Bounds).WorkingArea;
        int margin = DpiLayout.Px(this, WorkAreaMargin);
        int maximumWidth = Math.Max(1, workingArea.Width - margin * 2);
        int maximumHeight = Math.Max(1, workingArea.Height - margin * 2);
        int width = Math.Min(Width, maximumWidth);
        int height = Math.Min(Height, maximumHeight);
        if (width != Width || height != Height)
        {
            Size = new Size(width, height);
        }

        int minimumLeft = workingArea.Left + margin;
        int minimumTop = workingArea.Top + margin;
        int maximumLeft = Math.Max(minimumLeft, workingArea.Right - margin - Width);
        int maximumTop = Math.Max(minimumTop, workingArea.Bottom - margin - Height);
        Location = new Point(
            Math.Clamp(Left, minimumLeft, maximumLeft),
            Math.Clamp(Top, minimumTop, maximumTop));
    }

    /// <summary>
    /// Opens the folder picker at the current destination text and writes the result back only on
    /// OK. The TextChanged that follows clears any validation message.
    /// </summary>
    private void BrowseDestination()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Choose where GaldaVio Pro should export this file",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true,
            SelectedPath = _destination.Text
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _destination.Text = dialog.SelectedPath;
        }
    }

    /// <summary>
    /// Validates the output and awaits a background step that creates the destination folder and
    /// checks for an existing file. It asks before replacing a file, then stores the selection and
    /// closes with OK. Each early return leaves the dialog open with its controls re-enabled.
    /// </summary>
    private async void CommitExport()
    {
        // This is an async void handler, so the flag is what stops a second click or Enter from
        // starting another commit during the await.
        if (_committing)
        {
            return;
        }

        // Clears any earlier message so that a stale error does not linger while the new checks
        // run.
        ClearValidation();
        if (!TryBuildOutputPath(out string outputPath, out string error))
        {
            ShowValidation(error);
            return;
        }

        // outputPath is already fully qualified, so both sides compare as full paths, ignoring
        // case.
        if (_kind == ExportKind.Video && string.Equals(
            outputPath,
            Path.GetFullPath(_videoSource!.FilePath),
            StringComparison.OrdinalIgnoreCase))
        {
            ShowValidation("Choose a different name or destination so the original recording remains unchanged.");
            return;
        }

        if (_kind == ExportKind.Video && SelectedContainer() is RecordingExportContainer.WebmAlpha or RecordingExportContainer.Webm)
        {
            // Say why WebM cannot be written rather than failing silently.
            string? unavailable = RecordingWebmSupport.TryGetUnavailableReason();
            if (unavailable is not null)
            {
                ShowValidation(unavailable);
                return;
            }
        }

        _committing = true;
        _exportButton.Enabled = false;
        _settingsScrollHost.Enabled = false;
        try
        {
            // Folder creation and the existence check run off the UI thread. The folder is created
            // even if the user then declines to replace the file.
            bool exists = await Task.Run(() =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
                return File.Exists(outputPath);
            }, _lifetime.Token);
            // The form may have been closed during the await; in that case nothing else is
            // touched.
            if (IsDisposed)
            {
                return;
            }

            if (exists && EditorNoticeDialog.Show(
                    this,
                    $"{Path.GetFileName(outputPath)} already exists in this destination. Replace it?",
                    "Replace existing file?",
                    MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Warning,
                    _theme) != DialogResult.OK)
            {
                return;
            }

            if (_kind == ExportKind.Image)
            {
                // Built only after every check passes, from the pickers as they stand now.
                ImageSelection = new ImageExportSelection(outputPath, CurrentImageRecipe());
            }
            else
            {
                // For GIF, the selection carries the edit state's stored resolution, quality,
                // frame rate and audio flag, while the GIF picks travel in the Gif options,
                // because the shared pickers hold GIF lists at this point. For other containers,
                // audio is requested only when the toggle is on and the container is not silent.
                VideoSelection = SelectedContainer() == RecordingExportContainer.Gif
                    ? new VideoExportSelection(
                        outputPath,
                        _videoState!.OutputResolution,
                        _videoState.OutputQuality,
                        _videoState.OutputFrameRate,
                        _videoState.IncludeAudio,
                        RecordingExportContainer.Gif)
                    {
                        WriteSubtitleSidecar = _subtitleSidecar.Checked,
                        Gif = SelectedGifOptions(),
                        TransparentBackground = _transparent.Checked
                    }
                    : new VideoExportSelection(
                        outputPath,
                        SelectedResolution(),
                        SelectedVideoQuality(),
                        SelectedFrameRate(),
                        _includeAudio.Checked && !RecordingExportContainers.IsSilent(SelectedContainer()),
                        SelectedContainer())
                    {
                        WriteSubtitleSidecar = _subtitleSidecar.Checked,
                        TransparentBackground = _transparent.Checked
                    };
            }

            // Setting DialogResult before Close is what makes ShowImage or ShowVideo return the
            // stored selection.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Surfaced where the validation hint already lives, and
            // journalled beside every other recovered background fault.
            UiWorkJournal.Report("export-destination", exception);
            // The message is shown only if the form still exists.
            if (!IsDisposed)
            {
                ShowValidation("That destination cannot be used: " + exception.Message);
            }
        }
        finally
        {
            // Runs on every path, including after Close, so the guard always resets. Controls are
            // re-enabled only while the form is still alive.
            _committing = false;
            if (!IsDisposed)
            {
                _exportButton.Enabled = true;
                _settingsScrollHost.Enabled = true;
            }
        }
    }

    /// <summary>
    /// Cleans the typed name, forces the extension of the selected format, and joins the name with
    /// an absolute destination folder. Example with a .png extension: " shot..jpg " trims to
    /// "shot..jpg", and its stem "shot." loses the trailing dot, giving "shot.png". A name of
    /// ".jpg" has an empty stem and is rejected.
    /// </summary>
    private bool TryBuildOutputPath(out string outputPath, out string error)
    {
        outputPath = string.Empty;
        error = string.Empty;
        string name = _name.Text.Trim();
        if (name.Length == 0)
        {
            error = "Enter a file name.";
            return false;
        }
        // Separator characters are checked as well, so a typed subfolder is refused rather than
        // joined into the path.
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains(Path.DirectorySeparatorChar) || name.Contains(Path.AltDirectorySeparatorChar))
        {
            error = "The file name contains characters that Windows cannot use.";
            return false;
        }

        string extension = _kind == ExportKind.Image
            ? ExportEncoder.GetExtension(SelectedImageFormat())
            : RecordingExportContainers.Extension(SelectedContainer());
        string stem = Path.GetFileNameWithoutExtension(name).Trim().TrimEnd('.');
        if (stem.Length == 0)
        {
            error = "Enter a valid file name before the extension.";
            return false;
        }
        name = stem + extension;

        try
        {
            string directory = _destination.Text.Trim();
            if (directory.Length == 0)
            {
                error = "Choose an export destination.";
                return false;
            }
            // Relative and drive-relative paths are refused, so the result does not depend on the
            // process's current directory.
            if (!Path.IsPathFullyQualified(directory))
            {
                error = "Choose an absolute destination folder.";
                return false;
            }

            // The cleaned folder and name are written back, so the fields show exactly what will
            // be written. This also raises TextChanged, which clears validation.
            directory = Path.GetFullPath(directory);
            outputPath = Path.GetFullPath(Path.Combine(directory, name));
            _destination.Text = directory;
            _name.Text = name;
            return true;
        }
        catch (Exception exception) when (
            exception is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // GetFullPath and Combine report malformed paths through the filtered exception types.
            // Those become this message instead of escaping the method.
            error = "That destination cannot be used: " + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Refreshes everything that depends on format and scale. The flag is true only for format
    /// changes, so changing the scale or upscaler leaves the name alone. Only JPEG shows the
    /// quality box, and the upscaler picker is enabled only at 2×.
    /// </summary>
    private void UpdateImageOutputUi(bool normalizeName)
    {
        ExportImageFormat format = SelectedImageFormat();
        ExportScale scale = SelectedImageScale();
        // Multiplies by the scale enum's integer value in long arithmetic, so large sources cannot
        // overflow int before formatting.
        long width = (long)_baseImageWidth * (int)scale;
        long height = (long)_baseImageHeight * (int)scale;
        if (scale == ExportScale.TwoX)
        {
            RasterUpscaleBackend preferredBackend = SelectedUpscaler();
            string preferredLabel = FormatUpscalerLabel(preferredBackend);
            // When the preferred upscaler is not configured, the line leads with Lanczos, as in
            // "Lanczos · RealESRGAN unavailable"; otherwise Lanczos is named only as the fallback.
            string methodLabel = RasterUpscaleRouter.IsProviderConfigured(preferredBackend)
                ? preferredLabel + " · fallback Lanczos"
                : "Lanczos · " + preferredLabel + " unavailable";
            _dimensions.Text = $"{width:N0} × {height:N0} · {methodLabel}";
            _upscalerEdit.Visible = true;
            _upscalerEdit.Enabled = true;
            _upscalerEdit.AccessibleName = "Edit 2× enhancement method, preferred " + preferredLabel;
            _upscalerEdit.AccessibleDescription = RasterUpscaleRouter.IsProviderConfigured(preferredBackend)
                ? "Opens Advanced export options and focuses the preferred raster enhancement method. Lanczos is used if the preferred method cannot run."
                : "Opens Advanced export options. " + preferredLabel +
                  " is unavailable, so Lanczos will be used.";
        }
        else
        {
            _dimensions.Text = $"{width:N0} × {height:N0} · Original scale";
            _upscalerEdit.Visible = false;
            _upscalerEdit.Enabled = false;
            _upscalerEdit.AccessibleName = "Edit 2× enhancement method";
            _upscalerEdit.AccessibleDescription = "Choose 2× upscale to select an enhancement method.";
        }

        bool jpeg = format == ExportImageFormat.Jpeg;
        _imageQuality.Visible = jpeg;
        _qualityLabel.Visible = jpeg;
        _upscaler.Enabled = scale == ExportScale.TwoX;
        UpdateImagePreviewSurface(format);
        _formatHint.Text = format switch
        {
            ExportImageFormat.Png => "Lossless PNG · transparency is preserved where present.",
            ExportImageFormat.Jpeg => "JPEG is lossy · transparent pixels are flattened over white.",
            ExportImageFormat.WebP => "Lossless WebP · transparency is preserved where present.",
            ExportImageFormat.Heic => "HEIC is codec-gated and uses the current fixed quality setting.",
            _ => string.Empty
        };

        if (normalizeName)
        {
            NormalizeNameExtension(ExportEncoder.GetExtension(format));
        }
        ClearValidation();
    }

    /// <summary>
    /// JPEG previews over plain white to match the flattening. PNG and WebP show the checkerboard.
    /// Other formats, HEIC among them, get the theme canvas colour with no pattern.
    /// </summary>
    private void UpdateImagePreviewSurface(ExportImageFormat format)
    {
        if (format == ExportImageFormat.Jpeg)
        {
            _preview.BackgroundImage = null;
            _preview.BackColor = Color.White;
            _preview.AccessibleDescription = "JPEG preview. Transparent pixels are flattened over white.";
            return;
        }

        _preview.BackColor = _theme.CanvasTop;
        if (format is ExportImageFormat.Png or ExportImageFormat.WebP)
        {
            _preview.BackgroundImage = _previewCheckerTile;
            _preview.BackgroundImageLayout = ImageLayout.Tile;
            _preview.AccessibleDescription = "Transparent pixels are shown over a checkerboard.";
        }
        else
        {
            _preview.BackgroundImage = null;
            _preview.AccessibleDescription = "Preview uses the current rendered composition.";
        }
    }

    /// <summary>
    /// Central refresh for video. It swaps the GIF picker lists in or out and updates the advanced
    /// codec text. GIF then hands off to UpdateGifOutputUi; other containers go on to compute the
    /// encode size, frame rate, hint, preview backdrop and extension.
    /// </summary>
    private void UpdateVideoOutputUi()
    {
        if (_swappingChoices)
        {
            return;
        }

        var container = SelectedContainer();
        // Runs before the shared pickers are read, so the rest of this method sees the list set
        // that matches the container.
        SwapGifChoices(container == RecordingExportContainer.Gif);
        // Quality is not offered for MOV alpha, whose picture the guidance text describes as
        // lossless.
        _quality.Enabled = container != RecordingExportContainer.MovAlpha;
        UpdateAdvancedCodecText(container);
        if (container == RecordingExportContainer.Gif)
        {
            UpdateGifOutputUi();
            return;
        }

        // The container may override the picked resolution, so the plan is built from the
        // effective preset rather than the picker value.
        RecordingResolutionPreset resolution = RecordingExportContainers.EffectiveResolution(
            container,
            SelectedResolution(),
            _videoSource!.Width,
            _videoSource.Height,
            _videoState!.ExportsAtSceneSize);
        var plan = RecordingEditFrameResizer.CreatePlan(
            _videoSource.Width,
            _videoSource.Height,
            resolution,
            _videoState.ExportsAtSceneSize);
        int frameRate = RecordingExportContainers.EffectiveFrameRate(container, SelectedFrameRate());
        bool stackedMatte = container == RecordingExportContainer.StackedAlphaMp4;
        // Stacked alpha places the matte below the colour picture, so the reported height doubles:
        // a 1,920 × 1,080 plan shows as 1,920 × 2,160. MOV alpha adds a size estimate to the line.
        _dimensions.Text = stackedMatte
            ? $"{plan.EncodeWidth:N0} × {plan.EncodeHeight * 2:N0} (colour above matte) · {frameRate} FPS"
            : container == RecordingExportContainer.MovAlpha
                ? $"{plan.EncodeWidth:N0} × {plan.EncodeHeight:N0} · {frameRate} FPS"
                  + $" · ≈ {FormatBytes(EstimateMovBytes(plan, frameRate))} est."
                : $"{plan.EncodeWidth:N0} × {plan.EncodeHeight:N0} · {frameRate} FPS";
        // True only when the user asked to leave out a background the project still has. Projects
        // that are already transparent get the plain hints.
        bool exportTransparent = _transparent.Checked && !RecordingExportContainers.ProjectHasAlpha(_videoState!);
        // Arms are tried in order. Guarded cases must stay above their unguarded twins, and the
        // alpha fallback must stay above the frame-rate description.
        _formatHint.Text = container switch
        {
            RecordingExportContainer.WebmAlpha when exportTransparent
                => "Background left out" + Environment.NewLine + "Chrome, Edge, Firefox",
            RecordingExportContainer.WebmAlpha => "Chrome, Edge, Firefox",
            RecordingExportContainer.Webm when ExportHasAlpha()
                => "No alpha · clear areas become black",
            RecordingExportContainer.Webm => "Chrome, Edge, Firefox",
            RecordingExportContainer.StackedAlphaMp4
                => "Needs a player shader · 1440p, 60 FPS max",
            RecordingExportContainer.MovAlpha when exportTransparent
                => "Background left out" + Environment.NewLine + "Lossless · very large file",
            RecordingExportContainer.MovAlpha
                => "Premiere, Resolve, Final Cut" + Environment.NewLine + "Lossless · very large file",
            RecordingExportContainer.Mp4Av1 when !ExportHasAlpha()
                => GifSmallerFileLabel + Environment.NewLine + "Some players cannot open AV1",
            _ when ExportHasAlpha()
                => "No alpha · clear areas become black",
            _ => RecordingFrameRatePresentation.DescribeCompact(_videoSource.SourceFrameRate, frameRate)
        };
        // The tile exists only for alpha projects. For them, only the three alpha containers show
        // it behind the thumbnail.
        if (_previewCheckerTile is not null)
        {
            _preview.BackgroundImage = container is RecordingExportContainer.WebmAlpha
                or RecordingExportContainer.StackedAlphaMp4
                or RecordingExportContainer.MovAlpha
                ? _previewCheckerTile
                : null;
            _preview.BackgroundImageLayout = ImageLayout.Tile;
        }

        NormalizeNameExtension(RecordingExportContainers.Extension(container));
        ClearValidation();
    }

    /// <summary>
    /// Copies the initial recipe and overwrites only what this dialog edits. The colour mode is set
    /// to SDR sRGB whatever the initial recipe held.
    /// </summary>
    private ExportRecipe CurrentImageRecipe()
    {
        var format = SelectedImageFormat();
        return _initialImageRecipe with
        {
            Format = format,
            Scale = SelectedImageScale(),
            ColorMode = ExportColorMode.SdrSrgb,
            TextFringeCleanup = _textFringeCleanup.Checked,
            JpegQuality = (int)_imageQuality.Value,
            RasterUpscaleBackend = SelectedUpscaler()
        };
    }

    private ExportImageFormat SelectedImageFormat() =>
        SelectedChoice(_format, ExportImageFormat.Png);

    private ExportScale SelectedImageScale() =>
        SelectedChoice(_scaleOrResolution, ExportScale.OneX);

    private RasterUpscaleBackend SelectedUpscaler() =>
        SelectedChoice(_upscaler, RasterUpscaleBackend.Fsr1);

    /// <summary>
    /// Image dialogs return Mp4 here without reading the format picker.
    /// </summary>
    private RecordingExportContainer SelectedContainer() =>
        _kind == ExportKind.Video
            ? SelectedChoice(_format, RecordingExportContainer.Mp4)
            : RecordingExportContainer.Mp4;

    /// <summary>
    /// Whether the exported frames actually carry alpha. A transparent
    /// background edit does, no matter what the setting checkbox says.
    /// </summary>
    private bool ExportHasAlpha() =>
        _videoState is not null && (_transparent.Checked || RecordingExportContainers.ProjectHasAlpha(_videoState));

    /// <summary>
    /// While the transparent setting is on, only alpha formats and GIF are
    /// offered, unless the project's background is already transparent.
    /// </summary>
    private void FillVideoFormats()
    {
        // Rebuilds the container list to match the transparency toggle, keeping GIF selected if it
        // was.
        bool wantAlpha = _transparent.Checked;
        bool hasAlpha = RecordingExportContainers.ProjectHasAlpha(_videoState!);
        // An empty list means this is the first fill, with no current choice to keep.
        bool restoreGif = _format.Items.Count > 0 && SelectedContainer() == RecordingExportContainer.Gif;
        _swappingChoices = true;
        try
        {
            _format.Items.Clear();
            // Opaque formats are listed unless transparency is wanted for a project without alpha
            // of its own. AV1 is listed only when the NVENC encoder reports support.
            if (!wantAlpha || hasAlpha)
            {
                _format.Items.Add(new ChoiceItem<RecordingExportContainer>("MP4 · H.264", RecordingExportContainer.Mp4));
                if (NvencH264Encoder.SupportsAv1)
                {
                    _format.Items.Add(new ChoiceItem<RecordingExportContainer>("MP4 · AV1", RecordingExportContainer.Mp4Av1));
                }
                _format.Items.Add(new ChoiceItem<RecordingExportContainer>("WebM · VP9", RecordingExportContainer.Webm));
            }

            // This is the count before any alpha items, which is the index of "WebM · VP9
            // transparent" when alpha is wanted. With the toggle on and no project alpha, that
            // index is 0 and the list holds four items.
            int gif = _format.Items.Count;
            if (wantAlpha)
            {
                // Three different ways to keep the matte: a file with real
                // alpha, the same matte carried inside an ordinary MP4 for the
                // web, and the full alpha channel for editing software.
                _format.Items.Add(new ChoiceItem<RecordingExportContainer>("WebM · VP9 transparent", RecordingExportContainer.WebmAlpha));
                _format.Items.Add(new ChoiceItem<RecordingExportContainer>("MP4 · stacked alpha (Safari/web)", RecordingExportContainer.StackedAlphaMp4));
                _format.Items.Add(new ChoiceItem<RecordingExportContainer>("MOV · video editors", RecordingExportContainer.MovAlpha));
            }
            // GIF is always offered as its own target.
            _format.Items.Add(new ChoiceItem<RecordingExportContainer>("GIF · animated", RecordingExportContainer.Gif));

            // Keeps GIF if it was selected. Otherwise it selects the first transparent format when
            // alpha is wanted, or else MP4 H.264.
            _format.SelectedIndex = restoreGif ? _format.Items.Count - 1 : wantAlpha ? gif : 0;
            _format.Enabled = _format.Items.Count > 1;
        }
        finally
        {
            // Cleared in finally so that an exception while filling cannot leave video updates
            // muted.
            _swappingChoices = false;
        }
    }

    private RecordingResolutionPreset SelectedResolution() =>
        SelectedChoice(_scaleOrResolution, RecordingResolutionPreset.Source);

    private RecordingQualityPreset SelectedVideoQuality() =>
        SelectedChoice(_quality, RecordingQualityPreset.High);

    private int SelectedFrameRate() => SelectedChoice(_frameRate, 60);

    /// <summary>
    /// Returns the picked value only when the selected item is a ChoiceItem of the requested type;
    /// otherwise it returns the fallback. This matters because the shared pickers can hold GIF
    /// items: while GIF sizes are shown, SelectedResolution reads RecordingResolutionPreset.Source.
    /// </summary>
    private static T SelectedChoice<T>(ModernChoice choice, T fallback) =>
        choice.SelectedIndex >= 0 && choice.SelectedIndex < choice.Items.Count && choice.Items[choice.SelectedIndex] is ChoiceItem<T> item
            ? item.Value
            : fallback;

    /// <summary>
    /// Replaces whatever follows the last dot with the given extension. An empty name, or a name
    /// that is only an extension, is left for TryBuildOutputPath to reject. Example: "demo.mp4"
    /// becomes "demo" plus the GIF extension when GIF is chosen.
    /// </summary>
    private void NormalizeNameExtension(string extension)
    {
        string name = _name.Text.Trim();
        if (name.Length == 0)
        {
            return;
        }

        string stem = Path.GetFileNameWithoutExtension(name);
        if (stem.Length == 0)
        {
            return;
        }

        _name.Text = stem + extension;
    }

    /// <summary>
    /// Cancels any running fade, then fades the text from the panel colour up to the danger colour
    /// over 200 ms.
    /// </summary>
    private void ShowValidation(string message)
    {
        _validationAnimation?.Cancel();
        _validation.Text = message;
        _validation.Visible = true;
        Color from = _theme.PanelBottom;
        Color to = _theme.StatusDanger;
        _validationAnimation = UiAnimation.Run(
            _validation,
            200,
            MotionEasing.Standard,
            amount => _validation.ForeColor = UiMotion.Blend(from, to, amount));
    }

    /// <summary>
    /// Returns early when no message is visible. Otherwise it fades the current colour to the panel
    /// colour over 120 ms, then empties and hides the label and restores the danger colour for the
    /// next message.
    /// </summary>
    private void ClearValidation()
    {
        _validationAnimation?.Cancel();
        if (!_validation.Visible)
        {
            return;
        }

        Color from = _validation.ForeColor;
        Color back = _theme.PanelBottom;
        _validationAnimation = UiAnimation.Run(
            _validation,
            120,
            MotionEasing.Standard,
            amount => _validation.ForeColor = UiMotion.Blend(from, back, amount),
            () =>
            {
                _validation.Text = string.Empty;
                _validation.Visible = false;
                _validation.ForeColor = _theme.StatusDanger;
            });
    }

    /// <summary>
    /// A non-accent button marked as a disclosure; ToggleAdvanced drives its Expanded state.
    /// </summary>
    private ModernActionButton CreateDisclosureButton()
    {
        var button = new ModernActionButton(_theme, false)
        {
            Text = "Advanced",
            Disclosure = true,
            Height = 36
        };
        button.Font = AppTypography.CreateCommand();
        return button;
    }

    /// <summary>
    /// Used for the footer and Browse buttons; accent is true only for the Export button.
    /// </summary>
    private ModernActionButton CreateActionButton(string text, bool accent)
    {
        var button = new ModernActionButton(_theme, accent)
        {
            Text = text,
            Height = 36
        };
        button.Font = AppTypography.CreateCommand();
        return button;
    }

    /// <summary>
    /// Applies the bounds, theme colours and font shared by every picker; items and selection are
    /// set elsewhere.
    /// </summary>
    private void ConfigureChoice(ModernChoice choice, Rectangle bounds, string accessibleName)
    {
        choice.SetBounds(bounds.X, bounds.Y, bounds.Width, bounds.Height);
        choice.BackColor = _theme.Input;
        choice.ForeColor = _theme.Text;
        choice.SelectionColor = _theme.AccentSubtle;
        choice.BorderColor = _theme.InputOutline;
        choice.FocusBorderColor = _theme.FocusRing;
        choice.PopupBackColor = _theme.PanelBottom;
        choice.PopupForeColor = _theme.Text;
        choice.Font = AppTypography.CreateChoice(9.75f);
        choice.AccessibleName = accessibleName;
    }

    /// <summary>
    /// Same styling role as ConfigureChoice, for the number box; the range is set by the caller.
    /// </summary>
    private void ConfigureNumber(ModernNumberBox number, Rectangle bounds, string accessibleName)
    {
        number.SetBounds(bounds.X, bounds.Y, bounds.Width, bounds.Height);
        number.BackColor = _theme.Input;
        number.ForeColor = _theme.Text;
        number.BorderColor = _theme.InputOutline;
        number.FocusBorderColor = _theme.FocusRing;
        number.Font = AppTypography.Create(9f);
        number.AccessibleName = accessibleName;
    }

    /// <summary>
    /// Sets colours and font only. Callers set bounds and text, and toggles placed on the form
    /// replace the card background with the panel colour.
    /// </summary>
    private void ConfigureToggle(ModernToggle toggle, string accessibleName)
    {
        toggle.BackColor = _theme.Card;
        toggle.ForeColor = _theme.Text;
        toggle.TrackOffColor = _theme.Button;
        toggle.TrackOnColor = _theme.AccentFill;
        toggle.FocusBorderColor = _theme.FocusRing;
        toggle.ThumbColor = _theme.AccentText;
        toggle.Font = AppTypography.Create(9f);
        toggle.AccessibleName = accessibleName;
    }

    /// <summary>
    /// Labels inside the advanced panel use the card colour as their background. Primary switches
    /// to medium weight and the main text colour.
    /// </summary>
    private ModernTextLabel CreatePanelLabel(
        string text,
        int left,
        int top,
        int width,
        int height,
        bool primary = false)
    {
        var label = CreateLabel(
            text,
            left,
            top,
            width,
            height,
            9f,
            primary ? UiFontWeight.Medium : UiFontWeight.Regular,
            primary ? _theme.Text : _theme.MutedText);
        label.BackColor = _theme.Card;
        return label;
    }

    /// <summary>
    /// The three label factories differ only in typography: body text with a chosen weight, field
    /// labels, and headings. Each ellipsizes by default; callers that want wrapping turn
    /// AutoEllipsis off.
    /// </summary>
    private static ModernTextLabel CreateLabel(string text, int left, int top, int width, int height, float size, UiFontWeight weight, Color color)
    {
        var label = new ModernTextLabel
        {
            Text = text,
            Left = left,
            Top = top,
            Width = width,
            Height = height,
            ForeColor = color,
            BackColor = Color.Transparent,
            Font = AppTypography.Create(size, weight)
        };
        label.AutoEllipsis = true;
        return label;
    }

    private static ModernTextLabel CreateFieldLabel(string text, int left, int top, int width, int height, float size, Color color)
    {
        var label = new ModernTextLabel
        {
            Text = text,
            Left = left,
            Top = top,
            Width = width,
            Height = height,
            ForeColor = color,
            BackColor = Color.Transparent,
            Font = AppTypography.CreateLabel(size)
        };
        label.AutoEllipsis = true;
        return label;
    }

    private static ModernTextLabel CreateHeadingLabel(string text, int left, int top, int width, int height, float size, Color color)
    {
        var label = new ModernTextLabel
        {
            Text = text,
            Left = left,
            Top = top,
            Width = width,
            Height = height,
            ForeColor = color,
            BackColor = Color.Transparent,
            Font = AppTypography.CreateHeading(size)
        };
        label.AutoEllipsis = true;
        return label;
    }

    /// <summary>
    /// Fits the source inside the box while keeping its aspect ratio. Example: 1920 × 1080 into 226
    /// × 126 uses scale min(0.118, 0.117), giving 224 × 126. Math.Max(1, …) guards against
    /// zero-size sources and results.
    /// </summary>
    private static Bitmap CreateThumbnail(Image source, int width, int height)
    {
        double scale = Math.Min(
            width / (double)Math.Max(1, source.Width),
            height / (double)Math.Max(1, source.Height));
        int thumbWidth = Math.Max(1, (int)Math.Round(source.Width * scale));
        int thumbHeight = Math.Max(1, (int)Math.Round(source.Height * scale));
        var bitmap = new Bitmap(thumbWidth, thumbHeight, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.Clear(Color.Transparent);
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        graphics.DrawImage(source, 0, 0, thumbWidth, thumbHeight);
        return bitmap;
    }

    /// <summary>
    /// Fills a 16-pixel square with the light colour, then darkens its top-right and bottom-left
    /// quarters, so the tiled result is an 8-pixel checkerboard.
    /// </summary>
    private static Bitmap CreateCheckerTile(Color light, Color dark)
    {
        const int size = 16;
        var bitmap = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using var graphics = Graphics.FromImage(bitmap);
        using Brush lightBrush = new SolidBrush(light);
        using Brush darkBrush = new SolidBrush(dark);
        graphics.FillRectangle(lightBrush, 0, 0, size, size);
        graphics.FillRectangle(darkBrush, 8, 0, 8, 8);
        graphics.FillRectangle(darkBrush, 0, 8, 8, 8);
        return bitmap;
    }

    /// <summary>
    /// Short names for the dimension line. Backends not named here read as AMD FSR 1, matching the
    /// picker's fallback.
    /// </summary>
    private static string FormatUpscalerLabel(RasterUpscaleBackend backend) =>
        backend switch
        {
            RasterUpscaleBackend.Anime4KLineArt => "Anime4K Line-Art",
            RasterUpscaleBackend.RealEsrgan => "RealESRGAN",
            _ => "AMD FSR 1"
        };

    private static string FormatLabel(ExportImageFormat format) =>
        ExportEncoder.GetDisplayName(format);

    /// <summary>
    /// Negative durations show as zero, and hours appear only from one hour up. Examples: 95.5 s
    /// gives "1:35.500" and 3725 s gives "1:02:05.000".
    /// </summary>
    private static string FormatDuration(long duration100Nanoseconds)
    {
        TimeSpan duration = TimeSpan.FromTicks(Math.Max(0, duration100Nanoseconds));
        return duration.TotalHours >= 1
            ? duration.ToString(@"h\:mm\:ss\.fff", CultureInfo.InvariantCulture)
            : duration.ToString(@"m\:ss\.fff", CultureInfo.InvariantCulture);
    }

    // GIF transparency is per pixel, with no partial blending, so soft edges
    // are blended toward the chosen matte before the cut.
    private void AddGifMatteChoice()
    {
        // Shares its spot in the panel with the audio guidance text; UpdateAdvancedCodecText shows
        // the matte picker only for GIF with alpha.
        ConfigureChoice(_gifMatte, new Rectangle(298, 11, 258, 36), "GIF transparent edge matte");
        _gifMatte.Items.AddRange(new object[]
        {
            new ChoiceItem<GifEdgeMatte>("Hard edges (no matte)", GifEdgeMatte.None),
            new ChoiceItem<GifEdgeMatte>("Matte for light pages", GifEdgeMatte.Light),
            new ChoiceItem<GifEdgeMatte>("Matte for dark pages", GifEdgeMatte.Dark)
        });
        // Starts on hard edges; SelectedGifOptions ignores the matte unless the export carries
        // alpha.
        _gifMatte.SelectedIndex = 0;
        _gifMatte.AccessibleDescription =
            "GIF transparency is on or off per pixel. Soft edges and shadows are blended toward this colour before the cut.";
        _gifMatte.Visible = false;
        _advancedPanel.Controls.Add(_gifMatte);
    }

    /// <summary>
    /// Records the filled video lists as the video set and builds the initial GIF set from
    /// GifExportOptions. The size and frame-rate lists come from its tables with the defaults
    /// preselected, falling back to index 0 if a default is absent. The preset starts on High
    /// quality.
    /// </summary>
    private void CaptureVideoChoices()
    {
        _videoResolutionChoices = Snapshot(_scaleOrResolution);
        _videoQualityChoices = Snapshot(_quality);
        _videoFrameRateChoices = Snapshot(_frameRate);
        GifExportOptions defaults = GifExportOptions.Default;
        _gifSizeChoices = new ChoiceSnapshot(GifExportOptions.Dimensions.Select(
                size => (object)new ChoiceItem<int>($"{size} px max", size)).ToArray(),
            IndexOf(GifExportOptions.Dimensions, defaults.MaximumDimension));
        _gifPresetChoices = new ChoiceSnapshot(new object[]
        {
            new ChoiceItem<GifExportPreset>("High quality", GifExportPreset.HighQuality),
            new ChoiceItem<GifExportPreset>(GifSmallerFileLabel, GifExportPreset.SmallerFile)
        }, 0);
        _gifFrameRateChoices = new ChoiceSnapshot(GifExportOptions.FrameRates.Select(
                rate => (object)new ChoiceItem<int>($"{rate} FPS", rate)).ToArray(),
            IndexOf(GifExportOptions.FrameRates, defaults.FrameRate));
    }

    /// <summary>
    /// The three pickers serve two jobs, and a GIF wants entirely different
    /// values. Stored choices travel with their own export, so changing kind
    /// cannot destroy a setting the user already made.
    /// </summary>
    private void SwapGifChoices(bool gif)
    {
        // No-op when the requested set is already on screen, or before CaptureVideoChoices has
        // run.
        if (gif == _gifChoicesActive || _videoResolutionChoices.Items is null)
        {
            return;
        }

        _swappingChoices = true;
        try
        {
            // Saves the set on screen before restoring the other, so each side keeps the user's
            // last picks across format switches.
            if (gif)
            {
                _videoResolutionChoices = Snapshot(_scaleOrResolution);
                _videoQualityChoices = Snapshot(_quality);
                _videoFrameRateChoices = Snapshot(_frameRate);
                Restore(_scaleOrResolution, _gifSizeChoices);
                Restore(_quality, _gifPresetChoices);
                Restore(_frameRate, _gifFrameRateChoices);
            }
            else
            {
                _gifSizeChoices = Snapshot(_scaleOrResolution);
                _gifPresetChoices = Snapshot(_quality);
                _gifFrameRateChoices = Snapshot(_frameRate);
                Restore(_scaleOrResolution, _videoResolutionChoices);
                Restore(_quality, _videoQualityChoices);
                Restore(_frameRate, _videoFrameRateChoices);
            }

            _gifChoicesActive = gif;
            _scaleOrResolution.AccessibleName = gif ? "GIF size (longest edge)" : "Export resolution";
            _quality.AccessibleName = gif ? "GIF quality preset" : "Video export quality";
            _frameRate.AccessibleName = gif ? "GIF frame rate" : "Video export frame rate";
        }
        finally
        {
            _swappingChoices = false;
        }
    }

    /// <summary>
    /// Picker entry that pairs display text with a typed value; ToString returns the label for the
    /// list to display.
    /// </summary>
    private sealed record ChoiceItem<T>(string Label, T Value)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// A copy of a picker's items and selection; default instances have null Items.
    /// </summary>
    private readonly record struct ChoiceSnapshot(object[] Items, int SelectedIndex);

    /// <summary>
    /// GIF branch of the video refresh. Sizes come from the GIF options' own plan. The size
    /// estimate uses the same trimmed output duration as the summary, plus whether camera keyframes
    /// or 3D tilt are active.
    /// </summary>
    private void UpdateGifOutputUi()
    {
        GifExportOptions options = SelectedGifOptions();
        var plan = options.CreatePlan(_videoSource!.Width, _videoSource.Height);
        var trim = _videoState!.Trim.Normalize(_videoSource.Duration100Nanoseconds);
        long outputDuration = _videoState.ProjectTimeline.ProjectDurationForSourceRange(
            trim.Start100Nanoseconds,
            trim.End100NanosecondsExclusive);
        bool framePolicyActive = _videoState.CameraTrack.Enabled && _videoState.CameraTrack.Keyframes.Count > 0
            || _videoState.Tilt3D.Enabled;
        long estimatedBytes = options.EstimateBytes(
            plan.ContentWidth,
            plan.ContentHeight,
            outputDuration,
            framePolicyActive);
        // Normalize may lower the frame rate. When the result is below the picker's value, the
        // line notes that the Smaller file preset capped it.
        string fpsCapNote = options.FrameRate < SelectedChoice(_frameRate, options.FrameRate)
            ? " (Smaller file cap)"
            : string.Empty;
        _dimensions.Text =
            $"{plan.ContentWidth:N0} × {plan.ContentHeight:N0} · {options.FrameRate} FPS{fpsCapNote} · ≈ {FormatBytes(estimatedBytes)} est.";
        bool alpha = ExportHasAlpha();
        // 25 MB here is 26,214,400 bytes. Above it, the hint suggests ways to shrink the file
        // instead of describing the format.
        _formatHint.Text = estimatedBytes > 25L * 1024 * 1024
            ? "Likely over 25 MB · try Smaller file, 480 px or fewer FPS"
            : alpha
                ? "No audio · loops · 1-bit transparency (edges in Advanced)"
                : "No audio · loops forever · up to 256 colours";
        if (_previewCheckerTile is not null)
        {
            _preview.BackgroundImage = alpha ? _previewCheckerTile : null;
            _preview.BackgroundImageLayout = ImageLayout.Tile;
        }

        NormalizeNameExtension(RecordingExportContainers.Extension(RecordingExportContainer.Gif));
        ClearValidation();
    }

    /// <summary>
    /// Returns early for image dialogs, where these labels are never created. For GIF with alpha,
    /// the "Audio" slot becomes "Edges" and the guidance text gives way to the matte picker.
    /// </summary>
    private void UpdateAdvancedCodecText(RecordingExportContainer container)
    {
        if (_advancedCodecSummary is null || _advancedAudioLabel is null || _advancedAudioGuidance is null)
        {
            return;
        }

        bool gif = container == RecordingExportContainer.Gif;
        _includeAudio.Visible = !gif;
        // GIF hides the audio toggle, so the hint takes over the freed width.
        _formatHint.Width = gif ? 414 : 194;
        bool gifAlpha = gif && ExportHasAlpha();
        _advancedCodecSummary.Text = container switch
        {
            RecordingExportContainer.Gif => "GIF89a · palette + dither",
            RecordingExportContainer.WebmAlpha => "VP9 + alpha · WebM",
            RecordingExportContainer.Webm => "VP9 · WebM",
            RecordingExportContainer.MovAlpha => "Animation + alpha · MOV",
            RecordingExportContainer.Mp4Av1 => MediaFoundationRecordingEncoderBackend.Av1CapabilityForFrames.FormatSummary,
            _ => _h264Summary
        };
        _advancedAudioLabel.Text = gifAlpha ? "Edges" : "Audio";
        _advancedAudioGuidance.Visible = !gifAlpha;
        _advancedAudioGuidance.Text = container switch
        {
            RecordingExportContainer.Gif => "GIF has no audio track. Plays in a loop; only changed areas are stored per frame.",
            RecordingExportContainer.WebmAlpha or RecordingExportContainer.Webm
                => "Opus audio, 64 kbps per channel. Browsers autoplay WebM muted.",
            RecordingExportContainer.MovAlpha
                => "Uncompressed audio, 16-bit. The picture is lossless, so the file is very large.",
            _ => AacGuidance
        };
        _gifMatte.Visible = gifAlpha;
    }

    /// <summary>
    /// Builds GIF settings from the shared pickers, which hold GIF lists whenever GIF is selected.
    /// The matte applies only when the export has alpha, and Normalize is applied to the result.
    /// </summary>
    private GifExportOptions SelectedGifOptions() =>
        new GifExportOptions(
            SelectedChoice(_frameRate, GifExportOptions.Default.FrameRate),
            SelectedChoice(_scaleOrResolution, GifExportOptions.Default.MaximumDimension),
            SelectedChoice(_quality, GifExportPreset.HighQuality),
            ExportHasAlpha()
                ? SelectedChoice(_gifMatte, GifEdgeMatte.None)
                : GifEdgeMatte.None)
            .Normalize();

    /// <summary>
    /// Copies the item references into a new array, so a later Clear on the picker does not empty
    /// the snapshot.
    /// </summary>
    private static ChoiceSnapshot Snapshot(ModernChoice choice) =>
        new(Enumerable.Range(0, choice.Items.Count).Select(index => choice.Items[index]).ToArray(), choice.SelectedIndex);

    /// <summary>
    /// Callers hold _swappingChoices, so the selection change made here does not trigger a video
    /// update.
    /// </summary>
    private static void Restore(ModernChoice choice, ChoiceSnapshot snapshot)
    {
        choice.Items.Clear();
        choice.Items.AddRange(snapshot.Items);
        choice.SelectedIndex = snapshot.SelectedIndex;
    }

    /// <summary>
    /// Linear search that returns 0 when the value is absent, so a default missing from the table
    /// selects the first entry.
    /// </summary>
    private static int IndexOf(IReadOnlyList<int> values, int value)
    {
        for (int index = 0; index < values.Count; index++)
        {
            if (values[index] == value)
            {
                return index;
            }
        }
        return 0;
    }

    /// <summary>
    /// Uses binary units: 1,572,864 bytes gives "1.5 MB". Anything under 1 KB reports "1 KB" rather
    /// than 0.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes >= 1024L * 1024 * 1024)
        {
            return $"{bytes / (1024d * 1024 * 1024):0.0} GB";
        }
        if (bytes >= 1024 * 1024)
        {
            return $"{bytes / (1024d * 1024):0.0} MB";
        }

        return $"{Math.Max(1, bytes / 1024)} KB";
    }

    /// <summary>
    /// An estimate of the MOV file size, with a 48 kHz stereo track when
    /// audio is included.
    /// </summary>
    private long EstimateMovBytes(RecordingEditVideoOutputPlan plan, int frameRate)
    {
        var trim = _videoState!.Trim.Normalize(_videoSource!.Duration100Nanoseconds);
        long outputDuration = _videoState.ProjectTimeline.ProjectDurationForSourceRange(
            trim.Start100Nanoseconds,
            trim.End100NanosecondsExclusive);
        // Uses the same duration and frame-policy inputs as the GIF estimate, so both size figures
        // describe the same exported range.
        bool framePolicyActive = _videoState.CameraTrack.Enabled && _videoState.CameraTrack.Keyframes.Count > 0
            || _videoState.Tilt3D.Enabled;
        // A null audio format tells the estimator there is no audio track.
        return QuickTimeAnimationWriter.EstimateBytes(
            plan.EncodeWidth,
            plan.EncodeHeight,
            outputDuration,
            frameRate,
            framePolicyActive,
            _videoState.Device.Enabled,
            _includeAudio.Checked ? new RecordingAudioOutputFormat(48000, 2) : null);
    }

    /// <summary>
    /// Without cues, the toggle is not added and stays unchecked, so CommitExport passes false for
    /// the sidecar.
    /// </summary>
    private void AddSubtitleSidecarToggle()
    {
        var track = _videoState?.Subtitles;
        if (track is null || track.Cues is not { Count: > 0 })
        {
            _subtitleSidecar.Checked = false;
            return;
        }

        _subtitleSidecar.SetBounds(278, 178, 440, 28);
        // The wording depends on whether subtitles are burned into the picture; the initial state
        // follows the track's WriteSidecar setting.
        _subtitleSidecar.Text = track.BurnIn
            ? "Also save subtitles next to the video (.srt)"
            : "Save subtitles next to the video (.srt) · not burned in";
        ConfigureToggle(_subtitleSidecar, "Also save the subtitles as an .srt file next to the exported video");
        _subtitleSidecar.BackColor = _theme.PanelBottom;
        _subtitleSidecar.Checked = track.WriteSidecar;
        Controls.Add(_subtitleSidecar);
    }
}
