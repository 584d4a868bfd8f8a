/*
 * Builds the settings window and fills it from an AppSettings snapshot. The constructor lays out
 * every section from top to bottom, moving a running y offset through each Add* helper, and sets
 * each control's starting value from the settings. Advanced groups keep their own y, which starts
 * at 0. After the layout, the constructor builds the navigation shell, applies the theme, and
 * wires autosave. The autosave timer, _saveTask and _saveGate tie debounced saves to a two-step
 * close: closing waits for the last save before the form really closes. On dispose, the form
 * cancels _lifetime, releases any pending exit flushes and disposes the save gate once the save
 * task has ended.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GaldaVio.App;
using GaldaVio.Automation;
using GaldaVio.Core;
using GaldaVio.Imaging;
using GaldaVio.Windows.LocalTranscription;

namespace GaldaVio.Windows;

internal sealed partial class SettingsForm : ModernChromeForm, IMessageFilter
{
    /// <summary>
    /// Local speech model manager, built from a fresh AppPaths when the form is created.
    /// </summary>
    private readonly WhisperModelManager _speechModels = new(new AppPaths());
    /// <summary>
    /// One row of controls per agent client kind: a Connect button, a Remove button and a status
    /// label, so each row can be found and updated by kind.
    /// </summary>
    private readonly Dictionary<AgentClientKind, (ModernActionButton Connect, ModernActionButton Remove, ModernTextLabel Status)> _agentRows = new();
    /// <summary>
    /// Widths are measured once from the button captions. The glass tint and orb colour rows then
    /// shrink their choice field by _customButtonWidth plus an 8px gap, so the Custom… button fits
    /// at the right edge of the row.
    /// </summary>
    private readonly int _resetButtonWidth = FitButtonWidth("Reset to defaults", 128);
    private readonly int _customButtonWidth = FitButtonWidth("Custom…", 92);
    private int _navigationWidth = 204;
    /// <summary>
    /// Has a single slot, so only one holder at a time gets past it. On dispose it is handed to
    /// UiWorkJournal together with _saveTask, so it is disposed after the save ends instead of in
    /// the middle of one.
    /// </summary>
    private readonly SemaphoreSlim _saveGate = new(1, 1);
    /// <summary>
    /// Cancelled exactly once, in the Disposed handler.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Starts out completed, so a close with no save in flight awaits nothing and does not stay
    /// cancelled.
    /// </summary>
    private Task _saveTask = Task.CompletedTask;
    /// <summary>
    /// Works as a concurrent set, because the byte value is never read. Every waiter still here at
    /// dispose gets TrySetResult, which releases it even though no further save will run.
    /// </summary>
    private readonly ConcurrentDictionary<TaskCompletionSource, byte> _exitFlushes = new();
    private readonly List<Control> _glassSurfaces = new();
    /// <summary>
    /// Keyed by font name, ignoring case, so "Arial" and "arial" share one cached preview font.
    /// </summary>
    private readonly Dictionary<string, Font> _uiFontPreviews = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<HotkeyAction, ModernTextField> _hotkeyBoxes = new();
    /// <summary>
    /// Section keys for cards, navigation buttons and scroll hosts ignore case, so a requested
    /// initial section matches whatever casing it arrives in.
    /// </summary>
    private readonly Dictionary<string, SettingsSectionCard> _sectionCards = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, SettingsNavigationButton> _navigationButtons = new(StringComparer.OrdinalIgnoreCase);
    private readonly SettingsNavigationPill _navigationPill = new();
    private readonly Dictionary<string, ModernScrollHost> _sectionScrollHosts = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<SettingsAdvancedGroup> _advancedGroups = new();
    /// <summary>
    /// A 16 ms interval gives roughly 60 ticks per second.
    /// </summary>
    private readonly System.Windows.Forms.Timer _aeroRefreshTimer = new() { Interval = 16 };
    /// <summary>
    /// Debounce for autosave. Its Tick calls AutoSaveSettings, and FormClosing stops it and saves
    /// at once if it is still running, so a pending edit is not lost.
    /// </summary>
    private readonly System.Windows.Forms.Timer _autoSaveTimer = new() { Interval = 350 };
    private float _layoutScale = 1f;

    /// <summary>
    /// `saved` is called with the settings that were built, and its Task result is awaited as the
    /// save. `initialSection` is used when the form is shown, to scroll to that section.
    /// </summary>
    public SettingsForm(AppSettings settings, Func<AppSettings, bool, Task<SettingsSaveResult>> saved, string? initialSection = null)
    {
        _saved = saved;
        _existingSettings = settings;
        // A copy of the hotkey map, so changes to the form's map never alter settings.Hotkeys.
        _lastValidHotkeys = new Dictionary<HotkeyAction, string>(settings.Hotkeys);
        _initialSection = initialSection;
        // The palette is resolved before any control is created, because every control below is
        // built with _theme.
        _theme = EditorThemePalette.Resolve(settings.EditorTheme);
        // The lambda reads _theme each time it runs, so the tooltips follow a later theme change.
        _fitTip = GaldaVioToolTip.Create(() => _theme, 400, 8000);
        _rapidOcrModelStore = new RapidOcrModelStore(new AppPaths());
        Text = "GaldaVio Pro — Settings";
        StartPosition = FormStartPosition.CenterScreen;
        AutoScroll = false;

        // Sizes come from the work area of the screen under the cursor and are capped to fit it.
        // For example, if Scale returns its input on an 800×500 work area, margin is 48.
        // MinimumSize width is min(936, 800) = 800. MinimumSize height is min(560,
        // max(ShortcutFieldWidth, 452)), which is 452 when ShortcutFieldWidth ≤ 452. ClientSize is
        // then (800, min(600, max(452, 452))) = (800, 452).
        Rectangle workArea = Screen.FromPoint(Cursor.Position).WorkingArea;
        int margin = GaldaVioDesign.Scale(48, DeviceDpi);
        MinimumSize = new Size(
            Math.Min(GaldaVioDesign.Scale(936, DeviceDpi), workArea.Width),
            Math.Min(GaldaVioDesign.Scale(560, DeviceDpi), Math.Max(ShortcutFieldWidth, workArea.Height - margin)));
        ClientSize = new Size(
            Math.Min(GaldaVioDesign.Scale(956, DeviceDpi), workArea.Width),
            Math.Min(GaldaVioDesign.Scale(600, DeviceDpi), Math.Max(MinimumSize.Height, workArea.Height - margin)));
        BackColor = _theme.PanelBottom;
        ForeColor = _theme.Text;
        Font = AppTypography.Create(9f, UiFontWeight.Regular, GraphicsUnit.Point, UiFontRole.Body);

        // Running vertical offset. Each Add* call places its row at y and moves y past it, so the
        // order of these calls is the order rows appear on screen.
        int y = 18;
        var rows = new SettingsRowHost(this, 0);

        AddSection("General", ref y);
        _editorThemeChoice = AddChoiceRow(rows, "Appearance", ref y, FieldWidth);
        _editorThemeChoice.Items.AddRange(new object[] { "Light", "Dark", "System" });
        // Menu positions: 0 Light, 1 Dark, 2 System. ThemeChoiceIndex must use the same order.
        _editorThemeChoice.SelectedIndex = ThemeChoiceIndex(settings.EditorTheme);
        _colorThemeChoice = AddThemePickerRow(rows, ref y);
        _colorThemeChoice.SelectedIndex = ColorThemeChoiceIndex(settings.ThemeId);
        // Made narrower than FieldWidth to leave room for the Custom… button, which is placed at
        // RowRight - _customButtonWidth.
        _aeroTintChoice = AddChoiceRow(rows, "Glass tint", ref y, FieldWidth - _customButtonWidth - 8);
        PopulateAeroTints(settings.AeroTint);
        _aeroCustomTint = new ModernActionButton(_theme, false)
        {
            Text = "Custom…",
            Left = RowRight - _customButtonWidth,
            Top = _aeroTintChoice.Top,
            Width = _customButtonWidth,
            Height = RowHeight,
            AccessibleName = "Choose a custom glass tint"
        };
        _aeroCustomTint.Click += (_, _) => ChooseCustomAeroTint();
        Controls.Add(_aeroCustomTint);

        // A range of 0–100 in steps of 5. The slider next to it is placed 44px to the right of the
        // field so the "%" unit label (26px wide) fits between them.
        _aeroStrength = AddNumberRow(rows, "Glass intensity", 0m, 100m, settings.AeroTintStrength, null, ref y, 5m);
        AddFieldUnit(rows, _aeroStrength, "%").Width = 26;
        _aeroIntensitySlider = new ModernSlider
        {
            Left = _aeroStrength.Right + 44,
            Top = _aeroStrength.Top,
            Width = 206,
            Height = RowHeight,
            Value = settings.AeroTintStrength,
            AccessibleName = "Glass intensity",
            AccessibleDescription = "0% very clear; 100% heavy frost."
        };
        Controls.Add(_aeroIntensitySlider);
        // These two handlers mirror each other, so dragging the slider and typing a number keep
        // the same value. The decimal-to-int cast drops any fractional part.
        _aeroIntensitySlider.ValueChanged += (_, _) => _aeroStrength.Value = _aeroIntensitySlider.Value;
        _aeroStrength.ValueChanged += (_, _) => _aeroIntensitySlider.Value = (int)_aeroStrength.Value;
        AddHelper(rows, "Very clear → heavy frost. Tint also colours the panels and accent.", ref y, true, 1, null, "settings-helper");

        (_aeroTransparencyHint, _aeroTransparencyLink) = AddTransparencyHint(ref y);
        // Runs only after the transparency hint and link exist. It runs again on every Activated
        // event, below.
        UpdateAeroControlState();

        _uiFontChoice = AddChoiceRow(rows, "Interface font", ref y, FieldWidth);
        PopulateUiFontChoice(settings);
        _uiFontWeightChoice = AddChoiceRow(rows, "Font weight", ref y, FieldWidth);
        AddOptions(_uiFontWeightChoice, settings.UiFontWeightShift, new[]
        {
            Option(-1, "Lighter"),
            Option(0, "Standard"),
            Option(1, "Heavier"),
            Option(2, "Heaviest")
        });
        _uiFontItalic = AddToggleRow(rows, "Italic", settings.UiFontItalic, ref y);
        // Called once both the font choice and the italic toggle exist.
        UpdateItalicAvailability();
        AddHelper(rows, "Theme default uses the theme's own fonts. Italic needs a font with an italic face, such as Junicode or Liberation Sans. Changes apply right away.", ref y, true, 1, null, "settings-helper");

        _animationsChoice = AddChoiceRow(rows, "Animations", ref y, FieldWidth);
        AddOptions(_animationsChoice, settings.Animations, new[]
        {
            Option(AnimationPreference.Automatic, "Automatic"),
            Option(AnimationPreference.Full, "Full"),
            Option(AnimationPreference.Reduced, "Reduced"),
            Option(AnimationPreference.Off, "Off"),
            Option(AnimationPreference.Cinematic, "Cinematic (4× slower)")
        });
        // The reference is kept so the motion status text can be replaced after creation.
        _motionStatus = AddHelper(rows, MotionStatusText(), ref y, true, 1, null, "settings-helper");
        _startWithWindows = AddStartWithWindowsRow(rows, settings, ref y);

        AddSection("Capture", ref y);
        _defaultAction = AddChoiceRow(rows, "After capture", ref y, FieldWidth);
        AddOptions(_defaultAction, settings.DefaultAction, new[]
        {
            Option(PostCaptureAction.Copy, "Copy to clipboard"),
            Option(PostCaptureAction.Save, "Save to Pictures"),
            Option(PostCaptureAction.Annotate, "Open in editor"),
            Option(PostCaptureAction.Pin, "Pin to screen")
        });
        _brandLook = AddChoiceRow(rows, "Brand look", ref y, FieldWidth);
        PopulateBrandLook(settings);
        AddHelper(rows, "New screenshots and recordings start with this look. Save a look as a brand kit in either editor.", ref y, true, 1, null, "settings-helper");
        _brandLookOnQuickCaptures = AddToggleRow(rows, "Apply brand look to quick captures", settings.BrandLookOnQuickCaptures, ref y);
        AddHelper(rows, "The copy right after a capture, and Copy, Save, Pin and drag-out on the capture card, come out in this look.", ref y, false, 1, null, "settings-helper");
        _timerSeconds = AddNumberRow(rows, "Self-timer countdown", 1m, 60m, settings.SelfTimerSeconds, "seconds", ref y, 1m);

        AddGroupHeading(rows, "Area selection", ref y, true);
        _areaCaptureStyle = AddChoiceRow(rows, "Area capture style", ref y, FieldWidth);
        _areaCaptureStyle.Items.AddRange(new object[] { "Magnetic", "Capture dock" });
        // Dock maps to index 1. Any other style maps to 0 (Magnetic), matching the order of the
        // two items above.
        _areaCaptureStyle.SelectedIndex = settings.AreaCaptureStyle == AreaCaptureStyle.Dock ? 1 : 0;
        AddHelper(rows, "Magnetic: click a window or drag an area, and it's captured. Capture dock: choose photo or video, aspect and timer, adjust the area, then press Capture.", ref y, true, 1, null, "settings-helper");
        _areaSnapToEdges = AddToggleRow(rows, "Snap to nearby window and display edges", settings.AreaSelectionSnapToEdges, ref y);
        _areaAspectPreset = AddChoiceRow(rows, "Aspect ratio", ref y, FieldWidth);
        _areaAspectPreset.Items.AddRange(new object[] { "Free", "1:1", "4:3", "3:2", "16:9", "9:16" });
        // An unknown saved preset gives -1, and Math.Max turns that into 0 (Free). For example, a
        // saved "21:9" is not in the list, so the preset shows Free.
        _areaAspectPreset.SelectedIndex = Math.Max(0, FindChoiceIndex(_areaAspectPreset, settings.AreaSelectionAspectPreset));
        _areaCaptureTiming = AddChoiceRow(rows, "Capture timing", ref y, FieldWidth);
        _areaCaptureTiming.Items.AddRange(new object[] { "Freeze screen", "Live on commit" });
        // The mapping is reversed here: freeze = true gives index 0 ("Freeze screen"), and false
        // gives 1 ("Live on commit").
        _areaCaptureTiming.SelectedIndex = !settings.FreezeScreenDuringAreaSelection ? 1 : 0;
        // The helper starts with the text for the current timing. The text for index 1 is also
        // passed as an argument.
        _areaCaptureTimingHelp = AddHelper(rows, AreaCaptureTimingHelp(_areaCaptureTiming.SelectedIndex), ref y, true, 1, AreaCaptureTimingHelp(1), "settings-helper");
        _selectorVisualStyle = AddChoiceRow(rows, "Selector style", ref y, FieldWidth);
        _selectorVisualStyle.Items.AddRange(new object[] { "White (high performance)", "Animated white glow" });
        _selectorVisualStyle.SelectedIndex = settings.SelectorVisualStyle == SelectorVisualStyle.AnimatedGlow ? 1 : 0;

        AddGroupHeading(rows, "Privacy", ref y, true);
        _hideDesktopIconsDuringCapture = AddToggleRow(rows, "Hide desktop icons while capturing", settings.HideDesktopIconsDuringCapture, ref y);
        AddHelper(rows, "Icons are always restored afterwards.", ref y, false, 1, null, "settings-helper");
        _hideGaldaVioFromCaptures = AddToggleRow(rows, "Hide GaldaVio windows from screenshots and recordings", settings.HideGaldaVioFromCaptures, ref y);
        _autoRedactAfterCapture = AddToggleRow(rows, "Redact sensitive data automatically after capture", settings.AutoRedactAfterCapture, ref y);
        AddHelper(rows, "Runs locally when a screenshot opens in the editor. It can miss things, so check before sharing.", ref y, false, 1, null, "settings-helper");
        _warnSensitiveBeforeCopy = AddToggleRow(rows, "Warn before copying sensitive data", settings.WarnBeforeCopyingSensitiveData, ref y);
        AddHelper(rows, "Scans the capture's text on this PC for emails, API keys and card numbers, then offers Redact, Copy anyway or Cancel.", ref y, false, 1, null, "settings-helper");
        _defaultRedactionFill = AddChoiceRow(rows, "Default redaction fill", ref y, FieldWidth);
        _defaultRedactionFill.Items.AddRange(RedactionFillChoices.Labels);
        _defaultRedactionFill.SelectedIndex = RedactionFillChoices.IndexOf(settings.DefaultRedactionFillMode);

        // Rows inside an advanced group use their own offset, starting at 0 within the group.
        // FinishAdvancedGroup receives the final offset as the group's content height.
        SettingsAdvancedGroup captureAdvanced = AddAdvancedGroup("capture", "Scrolling capture limits", ref y);
        int captureY = 0;
        _scrollingMemoryBudget = AddNumberRow(captureAdvanced.Rows, "Scrolling memory budget", 64m, 1024m, settings.ScrollingMemoryBudgetMegabytes, "MB", ref captureY, 64m);
        _scrollingMaximumDimension = AddNumberRow(captureAdvanced.Rows, "Scrolling max dimension", 4096m, 65535m, settings.ScrollingMaximumDimension, "physical px", ref captureY, 1024m);
        FinishAdvancedGroup(captureAdvanced, captureY);

        AddSection("Export", ref y);
        _exportFormat = AddChoiceRow(rows, "Default format", ref y, FieldWidth);
        // Only formats listed by ExportCapabilities.AvailableFormats become options, so a saved
        // format that is no longer available cannot be found.
        foreach (ExportImageFormat format in ExportCapabilities.AvailableFormats)
        {
            _exportFormat.Items.Add(Option(format, ExportEncoder.GetDisplayName(format)));
        }
        _exportFormat.SelectedIndex = FindOptionIndex(_exportFormat, settings.ExportFormat);
        // Fallback order: the saved format, then Png, then the first item. If Png is also missing,
        // FindOptionIndex returns -1 and Math.Max picks index 0.
        if (_exportFormat.SelectedIndex < 0)
        {
            _exportFormat.SelectedIndex = Math.Max(0, FindOptionIndex(_exportFormat, ExportImageFormat.Png));
        }
        _imageQuality = AddNumberRow(rows, "JPEG quality", 85m, 100m, settings.JpegQuality, null, ref y, 1m);
        // An empty unit label next to the JPEG quality field. The reference is kept so its text
        // can be set later.
        _qualityHint = AddFieldUnit(rows, _imageQuality, string.Empty);
        _exportScale = AddChoiceRow(rows, "Default scale", ref y, FieldWidth);
        _exportScale.Items.AddRange(new object[] { "1× source pixels", "2× raster upscale" });
        _exportScale.SelectedIndex = settings.ExportScale == ExportScale.TwoX ? 1 : 0;

        AddGroupHeading(rows, "File names", ref y, true);
        _fileNameTemplate = AddTextRow(rows, "Filename template", settings.FileNameTemplate, ref y, FieldWidth);
        // The preview and its note start empty. UpdateFileNamePreview near the end of the
        // constructor fills them once every control exists.
        _fileNamePreview = AddHelper(rows, string.Empty, ref y, true, 1, null, "settings-preview");
        _fileNamePreview.AutoEllipsis = true;
        _fileNamePreviewNote = AddHelper(rows, string.Empty, ref y, true, 1, FileNamePreviewNote(["{unknownToken}"], 100), "settings-helper");
        _captureScaleSuffix = AddChoiceRow(rows, "Capture scale suffix", ref y, FieldWidth);
        _captureScaleSuffix.Items.AddRange(new object[] { "Never", "When capture scale is not 1×", "Always" });
        _captureScaleSuffix.SelectedIndex = CaptureScaleSuffixChoiceIndex(settings.CaptureScaleSuffixPolicy);

        SettingsAdvancedGroup exportAdvanced = AddAdvancedGroup("export", "2× enhancement and text cleanup", ref y);
        int exportY = 0;
        _rasterUpscaleBackend = AddChoiceRow(exportAdvanced.Rows, "Enhancement method", ref exportY, FieldWidth);
        _rasterUpscaleBackend.Items.AddRange(new object[] { "AMD FSR 1", "Anime4K Line-Art", "RealESRGAN (model required)" });
        _rasterUpscaleBackend.SelectedIndex = RasterUpscaleChoiceIndex(settings.RasterUpscaleBackend);
        _rasterUpscaleHelp = AddHelper(exportAdvanced.Rows, string.Empty, ref exportY, true, 1, RasterUpscaleUnavailableReason, "settings-helper");
        _textFringeCleanup = AddToggleRow(exportAdvanced.Rows, "Text fringe cleanup", settings.TextFringeCleanup, ref exportY);
        AddHelper(exportAdvanced.Rows, "Non-destructive; off by default.", ref exportY, false, 1, null, "settings-helper");
        FinishAdvancedGroup(exportAdvanced, exportY);
        // Both handlers are hooked up before the first direct call, so format and scale changes
        // keep the export controls in step from the start.
        _exportFormat.SelectedIndexChanged += (_, _) => UpdateExportControlState();
        _exportScale.SelectedIndexChanged += (_, _) => UpdateExportControlState();
        UpdateExportControlState();

        AddSection("Quick capture", ref y);
        _quickAccessEnabled = AddToggleRow(rows, "Show Quick Access after capture", settings.QuickAccessEnabled, ref y);
        _quickAccessLayout = AddChoiceRow(rows, "Layout", ref y, FieldWidth);
        _quickAccessLayout.Items.AddRange(new object[] { "Full", "Compact" });
        _quickAccessLayout.SelectedIndex = settings.QuickAccessLayout == QuickAccessLayout.Compact ? 1 : 0;
        _autoCloseSeconds = AddNumberRow(rows, "Auto-close after", 0m, 60m, settings.QuickAccessAutoCloseSeconds, "seconds", ref y, 1m);
        AddHelper(rows, "Screenshots only; video cards stay open. 0 turns it off.", ref y, true, 1, null, "settings-helper");
        _corner = AddChoiceRow(rows, "Corner", ref y, FieldWidth);
        AddOptions(_corner, settings.QuickAccessCorner, new[]
        {
            Option(QuickAccessCorner.TopLeft, "Top left"),
            Option(QuickAccessCorner.TopRight, "Top right"),
            Option(QuickAccessCorner.BottomLeft, "Bottom left"),
            Option(QuickAccessCorner.BottomRight, "Bottom right")
        });
        _quickAccessOrbColor = AddChoiceRow(rows, "Compact orb color", ref y, FieldWidth - _customButtonWidth - 8);
        foreach (QuickAccessOrbColorOption orbColor in CreateQuickAccessOrbColorOptions(settings.QuickAccessOrbColor))
        {
            _quickAccessOrbColor.Items.Add(orbColor);
        }
        _quickAccessOrbColor.SelectedIndex = FindQuickAccessOrbColorIndex(settings.QuickAccessOrbColor);
        _quickAccessCustomOrbColor = new ModernActionButton(_theme, false)
        {
            Text = "Custom…",
            Left = RowRight - _customButtonWidth,
            Top = _quickAccessOrbColor.Top,
            Width = _customButtonWidth,
            Height = RowHeight,
            AccessibleName = "Choose custom Compact Quick Access orb color"
        };
        _quickAccessCustomOrbColor.Click += (_, _) => ChooseCustomQuickAccessOrbColor();
        Controls.Add(_quickAccessCustomOrbColor);

        AddSection("History", ref y);
        _historyEnabled = AddToggleRow(rows, "Keep a local capture history", settings.HistoryEnabled, ref y);
        _historyRetentionDays = AddNumberRow(rows, "Keep captures for", 1m, 3650m, settings.HistoryRetentionDays, "days", ref y, 1m);
        _historyMaximumItems = AddNumberRow(rows, "Maximum items", 10m, 5000m, settings.HistoryMaximumItems, "items", ref y, 10m);

        AddSection("Recording", ref y);
        AddGroupHeading(rows, "Output", ref y, false);
        _recordingQuality = AddChoiceRow(rows, "Render quality", ref y, FieldWidth);
        _recordingQuality.Items.AddRange(new object[] { "Balanced", "High quality", "Ultra quality" });
        _recordingQuality.SelectedIndex = RecordingQualityChoiceIndex(settings.RecordingQuality);
        AddHelper(rows, "For rendered copies from the video editor. The raw recording master is always captured separately at source resolution, Ultra quality and no baked motion blur.", ref y, true, 1, null, "settings-helper");
        _recordingFrameRate = AddChoiceRow(rows, "Frame rate", ref y, FieldWidth);
        _recordingFrameRate.Items.AddRange(new object[] { "30 FPS", "60 FPS", "120 FPS" });
        _recordingFrameRate.SelectedIndex = RecordingFrameRateChoiceIndex(settings.RecordingFrameRate);
        _recordingCodec = AddRecordingCodecRow(rows, settings, ref y);
        _recordingResolution = AddChoiceRow(rows, "Render resolution", ref y, FieldWidth);
        _recordingResolution.Items.AddRange(new object[]
        {
            "Source (physical pixels)",
            "2160p max (downscale only)",
            "1440p max (downscale only)",
            "1080p max (downscale only)",
            "720p max (downscale only)"
        });
        _recordingResolution.SelectedIndex = RecordingResolutionChoiceIndex(settings.RecordingResolution);
        AddHelper(rows, "Rendering only downscales from the untouched source-resolution master. Keeping the raw master never re-encodes it.", ref y, true, 1, null, "settings-helper");

        AddGroupHeading(rows, "Cursor and clicks", ref y, true);
        _recordingIncludeCursor = AddToggleRow(rows, "Show mouse cursor in edited recordings", settings.RecordingIncludeCursor, ref y);
        AddHelper(rows, "The cursor stays an editable layer.", ref y, false, 1, null, "settings-helper");
        _recordingHideCursorWhenIdle = AddToggleRow(rows, "Hide cursor when not moving", settings.RecordingHideCursorWhenIdle, ref y);
        _recordingHideCursorHelp = AddHelper(rows, string.Empty, ref y, false, 1, RecordingHideCursorUnavailableReason, "settings-helper");
        // Steps of 0.5 s need one decimal place, or the field would round 1.5 to a whole number on
        // display.
        _recordingCursorIdleSeconds = AddNumberRow(rows, "Hide after", 0.5m, 60m, settings.RecordingCursorIdleSeconds, "seconds", ref y, 0.5m);
        _recordingCursorIdleSeconds.DecimalPlaces = 1;
        _recordingCursorIdleSeconds.AccessibleName = "Default cursor inactivity seconds";
        _recordingShowMouseClicks = AddToggleRow(rows, "Show mouse click effects in edited recordings", settings.RecordingShowMouseClicks, ref y);
        _recordingRetainMouseInteractionTimeline = AddToggleRow(rows, "Keep cursor and click timing", settings.RecordingRetainMouseInteractionTimeline, ref y);
        AddHelper(rows, "Kept locally for cursor editing and smart zoom.", ref y, false, 1, null, "settings-helper");

        AddGroupHeading(rows, "Keyboard", ref y, true);
        _recordingShowCommandKeys = AddToggleRow(rows, "Record command-key shortcuts as an editable layer", settings.RecordingShowCommandKeys, ref y);
        AddHelper(rows, "Keystroke privacy: only command/modifier keys and shortcuts are retained as metadata for editor/export badges. Ordinary typed text is never collected, and the raw recording pixels stay clean. This is off by default.", ref y, false, 1, null, "settings-helper");

        AddGroupHeading(rows, "Audio", ref y, true);
        _recordingIncludeMicrophone = AddToggleRow(rows, "Record microphone audio", settings.RecordingIncludeMicrophone, ref y);
        _recordingMicrophoneDevice = AddChoiceRow(rows, "Microphone", ref y, FieldWidth);
        _recordingIncludeSystemAudio = AddToggleRow(rows, "Record system audio", settings.RecordingIncludeSystemAudio, ref y);
        _recordingSystemAudioDevice = AddChoiceRow(rows, "System audio device", ref y, FieldWidth);
        // Fills both audio device lists at once, after both toggles and both choice rows exist.
        PopulateRecordingAudioChoices(settings);

        AddGroupHeading(rows, "While recording", ref y, true);
        _recordingHideDesktopIcons = AddToggleRow(rows, "Hide desktop icons while recording", settings.RecordingHideDesktopIcons, ref y);
        AddHelper(rows, "Icons are restored when recording stops, or at the next launch.", ref y, false, 1, null, "settings-helper");
        AddHelper(rows, "Focus Assist / Do not disturb: enable it from Windows Quick Settings before recording if wanted. GaldaVio Pro does not use unsupported system-setting toggles.", ref y, false, 1, null, "settings-helper");

        SettingsAdvancedGroup recordingAdvanced = AddAdvancedGroup("recording", "Raw master bitrate", ref y);
        int recordingY = 0;
        // The value shown is the stored bitrate in bits per second, raised to at least 80,000,000,
        // divided by 1,000,000 using integer division, then clamped to [AeroDragPreviewMs, 150].
        // For example, 50,000,000 gives 80. 95,500,000 gives 95, because the division truncates.
        // 200,000,000 gives 200, which is clamped to 150.
        _recordingBitrateMegabits = AddNumberRow(
            recordingAdvanced.Rows,
            "Raw master bitrate floor",
            AeroDragPreviewMs,
            150m,
            Math.Clamp(Math.Max(settings.RecordingVideoBitrate, 80000000) / 1000000, AeroDragPreviewMs, 150),
            "Mbps",
            ref recordingY,
            1m);
        FinishAdvancedGroup(recordingAdvanced, recordingY);

        AddSection("Text recognition", ref y);
        _ocrLanguage = AddChoiceRow(rows, "Recognition language", ref y, FieldWidth);
        _ocrLanguage.Items.Add(new OcrLanguageOption("auto", "Automatic (Windows profile)"));
        // At this point the list holds only "auto". A saved tag is matched against LanguageTag,
        // ignoring case.
        OcrLanguageOption? selectedLanguage = Enumerable.Range(0, _ocrLanguage.Items.Count)
            .Select(index => _ocrLanguage.Items[index])
            .OfType<OcrLanguageOption>()
            .FirstOrDefault(option => option.LanguageTag.Equals(settings.OcrLanguage, StringComparison.OrdinalIgnoreCase));
        // A saved language that is not in the list is added as a "(not currently installed)"
        // option, so the stored choice is kept and shown instead of quietly turning into
        // Automatic.
        if (selectedLanguage is null && !settings.OcrLanguage.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            selectedLanguage = new OcrLanguageOption(settings.OcrLanguage, settings.OcrLanguage + " (not currently installed)");
            _ocrLanguage.Items.Add(selectedLanguage);
        }
        // If nothing matched and the setting is "auto", the first item is selected.
        _ocrLanguage.SelectedIndex = FindChoiceIndex(_ocrLanguage, selectedLanguage ?? _ocrLanguage.Items[0]);
        AddHelper(rows, "Recognition runs on this PC. Captured pixels and text are not uploaded.", ref y, true, 1, null, "settings-helper");
        _ocrPreviewBeforeClipboard = AddToggleRow(rows, "Preview text before replacing the clipboard", settings.OcrPreviewBeforeClipboard, ref y);

        SettingsAdvancedGroup ocrAdvanced = AddAdvancedGroup("ocr", "Recognition provider and local models", ref y);
        int ocrY = 0;
        _ocrProvider = AddChoiceRow(ocrAdvanced.Rows, "Recognition provider", ref ocrY, FieldWidth);
        _ocrProvider.Items.AddRange(new object[] { "Windows OCR (installed)", "RapidOCR / PP-OCR (optional models)" });
        _ocrProvider.SelectedIndex = settings.OcrProvider == OcrProviderBackend.RapidOcrPpOcr ? 1 : 0;
        _rapidOcrModelStatus = AddHelper(ocrAdvanced.Rows, "Checking optional RapidOCR models…", ref ocrY, true, 2, null, "settings-helper");
        // This button goes into the group's content panel, not the form, so Left is offset by the
        // group's OriginX. Top uses the group's own y, and the 40px added afterwards reserves its
        // row.
        var openModelFolder = new ModernActionButton(_theme, false)
        {
            Text = "Open model folder",
            Left = FieldLeft - ocrAdvanced.Rows.OriginX,
            Top = ocrY,
            Width = FitButtonWidth("Open model folder", 164),
            Height = CompactRowHeight,
            AccessibleName = "Open RapidOCR model storage folder"
        };
        openModelFolder.Click += (_, _) => OpenRapidOcrModelFolder();
        ocrAdvanced.Content.Controls.Add(openModelFolder);
        ocrY += 40;
        FinishAdvancedGroup(ocrAdvanced, ocrY);

        AddAutoCaptionsSection(rows, settings, ref y);
        AddAutomationSection(rows, settings, ref y);

        AddSection("Shortcuts", ref y);
        _shortcutValidation = AddHelper(rows, ShortcutGuidance, ref y, false, 2, null, "settings-status");
        _shortcutValidation.Width = RowWidth;
        _shortcutValidation.AccessibleName = "Shortcut validation message";
        // Builds one text row for each HotkeyAction value. An action with no saved shortcut starts
        // with an empty field. Each box sends key presses to CaptureShortcutKeyDown and is stored
        // by action for later lookup.
        foreach (HotkeyAction action in Enum.GetValues<HotkeyAction>())
        {
            ModernTextField box = AddTextRow(
                rows,
                FormatAction(action),
                settings.Hotkeys.TryGetValue(action, out string? shortcut) ? shortcut : string.Empty,
                ref y,
                ShortcutFieldWidth);
            box.AccessibleName = FormatAction(action) + " shortcut";
            box.EditorKeyDown += CaptureShortcutKeyDown;
            _hotkeyBoxes[action] = box;
        }

        AddSection("About & diagnostics", ref y);
        // The Build line below is added only when the split returns a non-empty build part.
        var (version, build) = SplitProductVersion(Application.ProductVersion);
        var versionLabel = new ModernTextLabel
        {
            Left = RowLeft,
            Top = y,
            Width = RowWidth,
            Height = RowLeft,
            Text = "GaldaVio Pro " + version,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = AppTypography.Create(9.75f, UiFontWeight.SemiBold, GraphicsUnit.Point, UiFontRole.Body),
            Tag = "settings-version",
            AutoEllipsis = true
        };
        Controls.Add(versionLabel);
        y += versionLabel.Height + 8;
        if (build.Length > 0)
        {
            AddHelper(rows, "Build " + build, ref y, false, 1, null, "settings-helper");
        }

        // A null status leaves out the whole Licence group. The key and store buttons appear only
        // for a trial.
        string? licenceStatus = LicenseGate.StatusText(new AppPaths());
        if (licenceStatus != null)
        {
            AddGroupHeading(rows, "Licence", ref y, true);
            AddHelper(rows, licenceStatus, ref y, false, 1, null, "settings-helper");
            if (LicenseGate.IsTrial(new AppPaths()))
            {
                var enterKey = new ModernActionButton(_theme, false)
                {
                    Left = RowLeft,
                    Top = y,
                    Width = FitButtonWidth("Enter key…", NumberWidth),
                    Height = CompactRowHeight,
                    Text = "Enter key…",
                    AccessibleName = "Enter a GaldaVio Pro licence key"
                };
                // EnterKey runs on a thread-pool task that is not awaited, so the click handler
                // returns at once.
                enterKey.Click += (_, _) => Task.Run(() => LicenseGate.EnterKey(new AppPaths(), null));
                Controls.Add(enterKey);

                var buyInStore = new ModernActionButton(_theme, false)
                {
                    Left = enterKey.Right + 8,
                    Top = y,
                    Width = FitButtonWidth("Buy in the Microsoft Store", 88),
                    Height = CompactRowHeight,
                    Text = "Buy in the Microsoft Store",
                    AccessibleName = "Buy a GaldaVio Pro licence"
                };
                // The form's window handle is passed to BuyInStore.
                buyInStore.Click += (_, _) => LicenseGate.BuyInStore(Handle);
                Controls.Add(buyInStore);
                y += 40;
            }
        }

        AddGroupHeading(rows, "Diagnostics", ref y, true);
        AddHelper(rows, "Open local logs for troubleshooting, or export the privacy-safe diagnostics support bundle.", ref y, false, 1, null, "settings-helper");
        var openDiagnostics = new ModernActionButton(_theme, false)
        {
            Left = RowLeft,
            Top = y,
            Width = FitButtonWidth("Open diagnostics", 156),
            Height = CompactRowHeight,
            Text = "Open diagnostics",
            AccessibleName = "Open GaldaVio Pro diagnostics folder"
        };
        openDiagnostics.Click += (_, _) => OpenDiagnosticsFolder();
        Controls.Add(openDiagnostics);
        var exportDiagnostics = new ModernActionButton(_theme, false)
        {
            Left = openDiagnostics.Right + 8,
            Top = y,
            Width = FitButtonWidth("Export diagnostics…", 176),
            Height = CompactRowHeight,
            Text = "Export diagnostics…",
            AccessibleName = "Export GaldaVio Pro diagnostics support bundle"
        };
        // The bundle is built from the current form state, using the last accepted hotkey map
        // rather than whatever is typed in the shortcut boxes at that moment.
        exportDiagnostics.Click += (_, _) => DiagnosticsExportHost.Show(this, new AppPaths(), BuildSettings(_lastValidHotkeys));
        Controls.Add(exportDiagnostics);
        y += 40;

        // Runs only after every section exists, because the dependent state links controls across
        // sections.
        UpdateDependentControlState();
        UpdateFileNamePreview();
        y += 8;

        var closeButton = new ModernActionButton(_theme, false)
        {
            Text = "Close",
            Width = FitButtonWidth("Close", 88),
            Height = 34
        };
        closeButton.Click += (_, _) => Close();
        closeButton.AccessibleName = "Close settings";
        // As the CancelButton, the Close button is pressed by Escape, which goes through the same
        // two-step close as any other close.
        CancelButton = closeButton;
        BuildModernSettingsShell(closeButton);
        ApplyThemeRecursive(this, null);
        AttachFitTips(this);
        Disposed += (_, _) => _fitTip.Dispose();
        ApplyAccessibilityAndKeyboardOrder();
        // Autosave is wired only after every control holds its starting value, so the assignments
        // made during setup happen before any autosave handler is attached.
        WireAutosaveEvents();
        _autoSaveTimer.Tick += (_, _) => AutoSaveSettings();
        WireAeroPreview();

        // A two-step close. The first request cancels the close, sets _closingSettings, saves any
        // pending debounced change at once, waits for _saveTask, and then posts Close again. That
        // second request passes only if the save has finished. Cancel is set before the first
        // await, because the event handler returns to its caller at that await and the caller
        // reads Cancel then.
        FormClosing += async (_, eventArgs) =>
        {
            if (_closingSettings)
            {
                // A repeated close while the save is still running stays cancelled.
                eventArgs.Cancel = !_saveTask.IsCompleted;
                return;
            }

            eventArgs.Cancel = true;
            _closingSettings = true;
            if (_autoSaveTimer.Enabled)
            {
                _autoSaveTimer.Stop();
                AutoSaveSettings();
            }
            await _saveTask;
            if (!IsDisposed)
            {
                // Posted with BeginInvoke so the second Close runs after this handler has
                // returned. It is skipped if the form was disposed while the save was being
                // awaited.
                BeginInvoke(new Action(Close));
            }
        };
        FormClosed += SettingsFormClosed;
        // Option discovery is awaited only after the window is shown, so it does not delay the
        // first paint.
        Shown += async (_, _) =>
        {
            ScrollToInitialSection();
            StartHiddenSectionHandlePrewarm();
            await DiscoverOptionsAsync();
        };
        Disposed += (_, _) =>
        {
            // Interlocked.Exchange makes this cleanup run once, even if Disposed is raised more
            // than once.
            if (Interlocked.Exchange(ref _lifetimeDisposed, 1) != 0)
            {
                return;
            }
            _lifetime.Cancel();
            // Releases every exit-flush waiter before the set is cleared. Without this, a waiter
            // would hang, because no later save will complete it.
            foreach (TaskCompletionSource flush in _exitFlushes.Keys)
            {
                flush.TrySetResult();
            }
            _exitFlushes.Clear();
            UiWorkJournal.DisposeAfterAsync(_saveGate, _saveTask, "settings-save-close");
        };

        ApplyModernChrome(_theme, "GaldaVio Pro — Settings", true, false, false, false, false, false, true);
        EnableGlassBackdrop();
        ApplyGlassLabels();
        PrewarmThemePicker();
        // The glass-tint controls are checked again each time the window is activated.
        Activated += (_, _) => UpdateAeroControlState();
    }
}
