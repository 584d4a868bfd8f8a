/*
 * Turns the settings form's current control state into a fresh AppSettings and drives the brand
 * look, Quick Access orb colour and Aero glass tint pickers, along with which controls are
 * enabled. BuildSettings reads the edited values mostly from list indices and checkboxes, and
 * copies state this form doesn't edit from _existingSettings. A tint edit flows from ApplyAeroTint
 * into _aeroRefreshTimer, whose tick calls ApplyPendingAeroTint to configure the theme catalog,
 * repaint and queue an autosave. Custom colours come from EditorColorPickerDialog as #RRGGBB
 * strings, then the choice list is rebuilt so a trailing custom entry exists. TryParseRgbHex is
 * the shared check for those strings.
 */
using System.Diagnostics;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class SettingsForm : ModernChromeForm, IMessageFilter
{
    /// <summary>
    /// Builds a new settings object from the controls; the hotkey map is copied into a new
    /// dictionary, and values this form doesn't show come from _existingSettings. Most list
    /// mappings use a switch or comparison whose default arm covers any other index, including -1
    /// when nothing is selected, so an empty selection falls back to the first-listed default
    /// rather than throwing. ExportColorMode is always written as SdrSrgb here.
    /// </summary>
    private AppSettings BuildSettings(
        IReadOnlyDictionary<HotkeyAction, string> hotkeys)
    {
        // Index comparisons against enum casts rely on the combo items being in enum order. For
        // example, _areaCaptureTiming index 1 turns freezing off, and every other index, including
        // -1, leaves it on. The checked bitrate product throws OverflowException past
        // int.MaxValue: 2147 megabits gives 2,147,000,000, but 2148 overflows.
        var settings = new AppSettings
        {
            DefaultAction = SelectedOptionValue(_defaultAction, PostCaptureAction.Copy),
            BrandKitLibrary = SnapshotBrandKits(),
            DefaultBrandKitId = SelectedBrandLookId(),
            BrandLookOnQuickCaptures = _brandLookOnQuickCaptures.Checked,
            WelcomeShown = _existingSettings.WelcomeShown,
            StartWithWindows = _startWithWindows.Checked,
            SelfTimerSeconds = decimal.ToInt32(_timerSeconds.Value),
            HideDesktopIconsDuringCapture = _hideDesktopIconsDuringCapture.Checked,
            HideGaldaVioFromCaptures = _hideGaldaVioFromCaptures.Checked,
            AutoRedactAfterCapture = _autoRedactAfterCapture.Checked,
            WarnBeforeCopyingSensitiveData = _warnSensitiveBeforeCopy.Checked,
            DefaultRedactionFillMode = RedactionFillChoices.At(
                _defaultRedactionFill.SelectedIndex),
            AreaSelectionSnapToEdges = _areaSnapToEdges.Checked,
            AreaSelectionAspectPreset =
                SelectedChoiceItem(_areaAspectPreset) as string ?? "Free",
            FreezeScreenDuringAreaSelection =
                _areaCaptureTiming.SelectedIndex != 1,
            ScrollingMemoryBudgetMegabytes = decimal.ToInt32(_scrollingMemoryBudget.Value),
            ScrollingMaximumDimension = decimal.ToInt32(_scrollingMaximumDimension.Value),
            SelectorVisualStyle = _selectorVisualStyle.SelectedIndex ==
                (int)SelectorVisualStyle.AnimatedGlow
                ? SelectorVisualStyle.AnimatedGlow
                : SelectorVisualStyle.White,
            AreaCaptureStyle = _areaCaptureStyle.SelectedIndex ==
                (int)AreaCaptureStyle.Dock
                ? AreaCaptureStyle.Dock
                : AreaCaptureStyle.Magnetic,
            ExportFormat = SelectedOptionValue(_exportFormat, ExportImageFormat.Png),
            ExportScale = _exportScale.SelectedIndex == 1
                ? ExportScale.TwoX
                : ExportScale.OneX,
            RasterUpscaleBackend = _rasterUpscaleBackend.SelectedIndex switch
            {
                1 => RasterUpscaleBackend.Anime4KLineArt,
                2 => RasterUpscaleBackend.RealEsrgan,
                _ => RasterUpscaleBackend.Fsr1
            },
            ExportColorMode = ExportColorMode.SdrSrgb,
            TextFringeCleanup = _textFringeCleanup.Checked,
            JpegQuality = decimal.ToInt32(_imageQuality.Value),
            FileNameTemplate = _fileNameTemplate.Text,
            CaptureScaleSuffixPolicy = _captureScaleSuffix.SelectedIndex switch
            {
                0 => CaptureScaleSuffixPolicy.Never,
                2 => CaptureScaleSuffixPolicy.Always,
                _ => CaptureScaleSuffixPolicy.WhenNotOneX
            },
            QuickAccessEnabled = _quickAccessEnabled.Checked,
            QuickAccessLayout = _quickAccessLayout.SelectedIndex ==
                (int)QuickAccessLayout.Compact
                ? QuickAccessLayout.Compact
                : QuickAccessLayout.Full,
            QuickAccessAutoCloseSeconds = decimal.ToInt32(_autoCloseSeconds.Value),
            QuickAccessCorner = SelectedOptionValue(
                _corner,
                QuickAccessCorner.BottomRight),
            QuickAccessOrbColor =
                (SelectedChoiceItem(_quickAccessOrbColor) as QuickAccessOrbColorOption)?.Hex,
            Hotkeys = new Dictionary<HotkeyAction, string>(hotkeys),
            HotkeyDefaultsRevision = _existingSettings.HotkeyDefaultsRevision,
            EditorTheme = _editorThemeChoice.SelectedIndex switch
            {
                1 => EditorThemePreference.Dark,
                2 => EditorThemePreference.System,
                _ => EditorThemePreference.Light
            },
            ThemeId = SelectedColorThemeId(),
            UiFont = SelectedUiFont(),
            UiFontWeightShift = SelectedUiFontWeightShift(),
            UiFontItalic = _uiFontItalic.Checked,
            Animations = SelectedAnimations(),
            AeroTint = SelectedAeroTint(),
            AeroTintStrength = (int)_aeroStrength.Value,
            SuppressUnsavedEditorPrompt = _existingSettings.SuppressUnsavedEditorPrompt,
            EditorInspectorWidth = _existingSettings.EditorInspectorWidth,
            // Deep-copy mutable/shared collections so the caller's snapshot can
            // never alias the settings the user is editing.
            EditorToolSizeDefaults = new Dictionary<string, double>(
                _existingSettings.EditorToolSizeDefaults,
                StringComparer.OrdinalIgnoreCase),
            EditorSharedSizeLevel = _existingSettings.EditorSharedSizeLevel,
            EditorAnnotationColorBgra = _existingSettings.EditorAnnotationColorBgra,
            EditorRecentAnnotationColors = [.. _existingSettings.EditorRecentAnnotationColors],
            EditorToolUsageHistory = [.._existingSettings.EditorToolUsageHistory
                .Select(entry => new Dictionary<string, int>(
                    entry,
                    StringComparer.OrdinalIgnoreCase))],
            EditorPinnedMostUsedTools = [.. _existingSettings.EditorPinnedMostUsedTools],
            EditorCropAspectPreset = _existingSettings.EditorCropAspectPreset,
            EditorCropSnapToEdges = _existingSettings.EditorCropSnapToEdges,
            EditorCanvasPresets = [.._existingSettings.EditorCanvasPresets
                .Select(preset => new CanvasStylePreset(
                    preset.Name,
                    preset.Style,
                    preset.BackgroundImagePath))],
            HistoryEnabled = _historyEnabled.Checked,
            HistoryRetentionDays = decimal.ToInt32(_historyRetentionDays.Value),
            HistoryMaximumItems = decimal.ToInt32(_historyMaximumItems.Value),
            RecordingFrameRate = _recordingFrameRate.SelectedIndex switch
            {
                0 => 30,
                2 => NumberWidth,
                _ => 60
            },
            RecordingVideoBitrate = checked(
                decimal.ToInt32(_recordingBitrateMegabits.Value) * 1_000_000),
            RecordingQuality = _recordingQuality.SelectedIndex switch
            {
                1 => RecordingQualityPreset.High,
                2 => RecordingQualityPreset.Ultra,
                _ => RecordingQualityPreset.Balanced
            },
            RecordingResolution = _recordingResolution.SelectedIndex switch
            {
                1 => RecordingResolutionPreset.Max2160p,
                2 => RecordingResolutionPreset.Max1440p,
                3 => RecordingResolutionPreset.Max1080p,
                4 => RecordingResolutionPreset.Max720p,
                _ => RecordingResolutionPreset.Source
            },
            RecordingMotionBlur = _existingSettings.RecordingMotionBlur,
            RecordingCodec = _recordingCodec is null
                ? _existingSettings.RecordingCodec
                : _recordingCodec.SelectedIndex == 1
                    ? RecordingVideoCodec.Av1
                    : RecordingVideoCodec.H264,
            RecordingIncludeCursor = _recordingIncludeCursor.Checked,
            RecordingHideCursorWhenIdle = _recordingHideCursorWhenIdle.Checked,
            RecordingCursorIdleSeconds = _recordingCursorIdleSeconds.Value,
            RecordingHideDesktopIcons = _recordingHideDesktopIcons.Checked,
            RecordingIncludeMicrophone = _recordingIncludeMicrophone.Checked,
            RecordingMicrophoneDeviceId = SelectedRecordingAudioDeviceId(
                _recordingMicrophoneDevice),
            RecordingIncludeSystemAudio = _recordingIncludeSystemAudio.Checked,
            RecordingSystemAudioDeviceId = SelectedRecordingAudioDeviceId(
                _recordingSystemAudioDevice),
            RecordingSystemAudioAppOnly =
                _existingSettings.RecordingSystemAudioAppOnly,
            RecordingSystemAudioApp = _existingSettings.RecordingSystemAudioApp,
            RecordingCamera = _existingSettings.RecordingCamera,
            RecordingCameraDeviceId = _existingSettings.RecordingCameraDeviceId,
            RecordingCameraWidth = _existingSettings.RecordingCameraWidth,
            RecordingCameraHeight = _existingSettings.RecordingCameraHeight,
            RecordingCameraFrameRate = _existingSettings.RecordingCameraFrameRate,
            RecordingShowMouseClicks = _recordingShowMouseClicks.Checked,
            RecordingRetainMouseInteractionTimeline =
                _recordingRetainMouseInteractionTimeline.Checked,
            RecordingShowCommandKeys = _recordingShowCommandKeys.Checked,
            OcrProvider = _ocrProvider.SelectedIndex == (int)OcrProviderBackend.RapidOcrPpOcr
                ? OcrProviderBackend.RapidOcrPpOcr
                : OcrProviderBackend.WindowsInstalled,
            OcrLanguage = (SelectedChoiceItem(_ocrLanguage)
                as OcrLanguageOption)?.LanguageTag ?? "auto",
            OcrPreviewBeforeClipboard = _ocrPreviewBeforeClipboard.Checked,
            SpeechModelSize = SelectedSpeechModelSize(),
            SpeechLanguage = SelectedSpeechLanguage(),
            AutomationMode = SelectedAutomationMode(),
            AutomationAlwaysAllowed =
                LiveAutomationAllowList(drive: false),
            AutomationAlwaysAllowedDrive =
                LiveAutomationAllowList(drive: true)
        };
        return settings;
    }

    /// <summary>
    /// Copies the kit list and default id together under a lock on the settings object, so the
    /// combo is filled from one consistent pair without holding the lock during UI work.
    /// </summary>
    private void PopulateBrandLook(AppSettings settings)
    {
        string? selected;
        List<BrandKit> kits;
        lock (settings)
        {
            kits = [.. settings.BrandKitLibrary];
            selected = settings.DefaultBrandKitId;
        }
        // Index 0 is always the "None" entry with a null id, so kit positions are shifted by one
        // in the combo.
        _brandLook.Items.Add(new BrandLookOption(null, "None"));
        foreach (var kit in kits)
            _brandLook.Items.Add(new BrandLookOption(kit.Id, kit.Name));
        // FindIndex returns -1 for an unknown or null id, which the +1 turns into 0, selecting
        // "None". A match at kit position 2 selects combo index 3.
        var selectedIndex = kits.FindIndex(
            kit => string.Equals(kit.Id, selected, StringComparison.Ordinal));
        _brandLook.SelectedIndex = selectedIndex + 1;
        _brandLook.AccessibleName = "Brand look for new screenshots and recordings";
    }

    /// <summary>
    /// Null means either the "None" entry or no selection at all. UpdateDependentControlState uses
    /// this to gate the quick-capture option.
    /// </summary>
    private string? SelectedBrandLookId() =>
        (SelectedChoiceItem(_brandLook) as BrandLookOption)?.Id;

    /// <summary>
    /// Copies the library under the same lock object that guards it, so the saved settings hold
    /// their own list rather than the live one.
    /// </summary>
    private List<BrandKit> SnapshotBrandKits()
    {
        lock (_existingSettings)
            return [.. _existingSettings.BrandKitLibrary];
    }

    /// <summary>
    /// When nothing is selected, the format falls back to Png, so the quality box is disabled. The
    /// upscale backend is only meaningful at index 1 (2×), and the help text switches to the
    /// unavailable reason otherwise.
    /// </summary>
    private void UpdateExportControlState()
    {
        var jpeg = SelectedOptionValue(
            _exportFormat,
            ExportImageFormat.Png) == ExportImageFormat.Jpeg;
        _imageQuality.Enabled = jpeg;
        _qualityHint.Text = jpeg
            ? "Lossy; not ideal for text-heavy UI."
            : "Used only for JPEG exports.";
        var upscale = _exportScale.SelectedIndex == 1;
        _rasterUpscaleBackend.Enabled = upscale;
        _rasterUpscaleHelp.Text = upscale
            ? "Used for 2× raster upscale exports."
            : RasterUpscaleUnavailableReason;
    }

    /// <summary>
    /// Order matters: the idle-seconds line reads the Enabled value just set for the hide-cursor
    /// box. So the seconds box needs the cursor included, the timeline retained and hide-when-idle
    /// checked.
    /// </summary>
    private void UpdateDependentControlState()
    {
        _recordingHideCursorWhenIdle.Enabled = _recordingIncludeCursor.Checked
            && _recordingRetainMouseInteractionTimeline.Checked;
        _recordingCursorIdleSeconds.Enabled = _recordingHideCursorWhenIdle.Enabled
            && _recordingHideCursorWhenIdle.Checked;
        _recordingHideCursorHelp.Text = _recordingHideCursorWhenIdle.Enabled
            ? "Fades the cursor out after it rests for the time below."
            : RecordingHideCursorUnavailableReason;
        // The quick-capture brand option only makes sense when a real kit, not "None", is
        // selected.
        _brandLookOnQuickCaptures.Enabled = SelectedBrandLookId() is not null;
        _quickAccessLayout.Enabled = _quickAccessEnabled.Checked;
        _autoCloseSeconds.Enabled = _quickAccessEnabled.Checked;
        _corner.Enabled = _quickAccessEnabled.Checked;
        _quickAccessOrbColor.Enabled = _quickAccessEnabled.Checked;
        _quickAccessCustomOrbColor.Enabled = _quickAccessEnabled.Checked;
        _historyRetentionDays.Enabled = _historyEnabled.Checked;
        _historyMaximumItems.Enabled = _historyEnabled.Checked;
        _recordingMicrophoneDevice.Enabled = _recordingIncludeMicrophone.Checked;
        _recordingSystemAudioDevice.Enabled = _recordingIncludeSystemAudio.Checked;
    }

    /// <summary>
    /// Builds the fixed orb list, with the theme accent first (null hex), then appends one custom
    /// entry when the configured colour is non-blank and not already present, ignoring case.
    /// "#123456" yields eight entries with the custom one last. "#8b5cf6" matches Violet and adds
    /// nothing. The configured text is not checked as hex here.
    /// </summary>
    private static List<QuickAccessOrbColorOption> CreateQuickAccessOrbColorOptions(
        string? configuredColor)
    {
        var options = new List<QuickAccessOrbColorOption>
        {
            new("Theme accent (recommended)", null),
            new("Violet · #8B5CF6", "#8B5CF6"),
            new("Blue · #3B82F6", "#3B82F6"),
            new("Cyan · #06B6D4", "#06B6D4"),
            new("Green · #22C55E", "#22C55E"),
            new("Orange · #F97316", "#F97316"),
            new("Rose · #F43F5E", "#F43F5E")
        };
        if (!string.IsNullOrWhiteSpace(configuredColor) &&
            !options.Any(option => string.Equals(
                option.Hex,
                configuredColor,
                StringComparison.OrdinalIgnoreCase)))
            options.Add(new($"Custom · {configuredColor}", configuredColor));
        return options;
    }

    /// <summary>
    /// Linear scan, ignoring case. A null colour matches the theme-accent entry, and an unmatched
    /// colour also lands on index 0.
    /// </summary>
    private int FindQuickAccessOrbColorIndex(string? configuredColor)
    {
        for (var index = 0; index < _quickAccessOrbColor.Items.Count; index++)
            if (_quickAccessOrbColor.Items[index] is QuickAccessOrbColorOption option &&
                string.Equals(
                    option.Hex,
                    configuredColor,
                    StringComparison.OrdinalIgnoreCase))
                return index;
        return 0;
    }

    /// <summary>Fills the Aero tint choice with the fixed presets, trailing a custom
    /// entry when the selected hex isn't one of them.</summary>
    private void PopulateAeroTints(string? selectedHex)
    {
        // Clears the selection before clearing the items, so the control never points at an index
        // that is being removed while the list is rebuilt.
        _aeroTintChoice.SelectedIndex = -1;
        _aeroTintChoice.Items.Clear();
        foreach (var preset in AeroGlass.Presets)
            _aeroTintChoice.Items.Add(preset);
        // A custom entry is added only for a well-formed #RRGGBB value that isn't a preset.
        // Rebuilding from the presets drops any earlier custom entry, so at most one is ever
        // present.
        if (TryParseRgbHex(selectedHex, out _) &&
            !AeroGlass.Presets.Any(
                preset => string.Equals(preset.Hex, selectedHex, StringComparison.OrdinalIgnoreCase)))
        {
            // The null-forgiving operator holds because TryParseRgbHex already rejected null.
            // Upper-casing keeps the custom label and stored hex uniform.
            var hex = selectedHex!.ToUpperInvariant();
            _aeroTintChoice.Items.Add(new AeroTintPreset($"Custom · {hex}", hex));
        }
        // Falls back to the first preset when the hex is null, malformed or unmatched. The
        // comparison ignores case, so "#abcdef" still finds the upper-cased custom entry
        // "#ABCDEF".
        var index = 0;
        for (var i = 0; i < _aeroTintChoice.Items.Count; i++)
        {
            if (_aeroTintChoice.Items[i] is AeroTintPreset preset &&
                string.Equals(preset.Hex, selectedHex, StringComparison.OrdinalIgnoreCase))
            {
                index = i;
            }
        }
        _aeroTintChoice.SelectedIndex = index;
    }

    /// <summary>
    /// The literal is the fallback when no tint item is selected.
    /// </summary>
    private string SelectedAeroTint() =>
        (SelectedChoiceItem(_aeroTintChoice) as AeroTintPreset)?.Hex
            ?? "#9CD3FF";

    /// <summary>
    /// Seeds the picker with the current tint, or the theme accent if that doesn't parse.
    /// Cancelling leaves the list untouched.
    /// </summary>
    private void ChooseCustomAeroTint()
    {
        using var dialog = new EditorColorPickerDialog(
            TryParseRgbHex(SelectedAeroTint(), out var current)
                ? current
                : _theme.Accent,
            _theme,
            "Glass tint");
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        var color = dialog.SelectedColor;
        // Alpha is dropped, so R=255, G=8, B=0 becomes "#FF0800". Repopulating then adds it as the
        // custom entry unless it equals a preset, and selects it.
        PopulateAeroTints($"#{color.R:X2}{color.G:X2}{color.B:X2}");
    }

    private void UpdateAeroControlState()
    {
        // Tint, custom tint and strength controls only apply to glass themes, and a missing theme
        // selection counts as not glass.
        var enabled = _colorThemeChoice.SelectedItem?.IsGlass ?? false;
        _aeroTintChoice.Enabled = enabled;
        _aeroCustomTint.Enabled = enabled;
        _aeroStrength.Enabled = enabled;
        _aeroIntensitySlider.Enabled = enabled;
        // The transparency-off hint is shown only while Aero is live and
        // Windows transparency is off, independent of the Enabled gating.
        var showHint = AeroGlass.IsActive && !AeroGlass.TransparencyEffectsEnabled;
        _aeroTransparencyHint.Visible = showHint;
        _aeroTransparencyLink.Visible = showHint;
    }

    /// <summary>
    /// Places a wrapping hint label and a quiet button on one row at y, with the label filling the
    /// row minus the button width and an 8-pixel gap. Both start hidden until
    /// UpdateAeroControlState shows them. The caller keeps the returned pair, and y moves down by
    /// 40 for the next row.
    /// </summary>
    private (ModernTextLabel Hint, ModernActionButton Link) AddTransparencyHint(ref int y)
    {
        var buttonWidth = FitButtonWidth("Colours…", AeroDragPreviewMs);
        var hint = new ModernTextLabel
        {
            Text = "Windows transparency effects are off; turn them on for live glass.",
            Left = RowLeft,
            Top = y,
            Width = RowWidth - buttonWidth - 8,
            Height = CompactRowHeight,
            Font = AppTypography.Create(
                HelperSize,
                UiFontWeight.Regular,
                GraphicsUnit.Point,
                UiFontRole.Body),
            ForeColor = _theme.MutedText,
            WrapText = true,
            AutoEllipsis = false,
            TextAlign = ContentAlignment.MiddleLeft,
            Tag = "settings-helper",
            Visible = false
        };
        var link = new ModernActionButton(_theme)
        {
            Text = "Colours…",
            Left = RowRight - buttonWidth,
            Top = y,
            Width = buttonWidth,
            Height = CompactRowHeight,
            Quiet = true,
            AccessibleName = "Open Windows transparency settings",
            Visible = false
        };
        link.Click += (_, _) => OpenWindowsTransparencySettings();
        Controls.Add(hint);
        Controls.Add(link);
        y += 40;
        return (hint, link);
    }

    /// <summary>
    /// Launches the ms-settings colours page through the shell on a worker thread so the UI thread
    /// isn't blocked. Process.Start can return null for shell launches, and the using declaration
    /// tolerates that.
    /// </summary>
    private async void OpenWindowsTransparencySettings()
    {
        try
        {
            // If the form's lifetime token is already cancelled, the resulting
            // OperationCanceledException is swallowed silently below.
            await Task.Run(() =>
            {
                var process = new ProcessStartInfo
                {
                    FileName = "ms-settings:colors",
                    UseShellExecute = true
                };
                using var started = Process.Start(process);
            }, _lifetime.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            // Other failures are logged, and the warning dialog is skipped if the form was
            // disposed while the launch was pending.
            UiWorkJournal.Report("windows-settings-launch", error);
            if (!IsDisposed)
                AppDialog.Show(
                    this,
                    _theme,
                    "Windows settings unavailable",
                    error.Message,
                    MessageBoxButtons.OK,
                    AppDialogKind.Warning);
        }
    }

    /// <summary>
    /// Every tick first stops the timer, so each tick runs once and re-arms itself only when
    /// needed. While the slider is dragged, a preview is applied without saving only if something
    /// changed, and Update() forces the repaint so its cost can be timed.
    /// </summary>
    private void WireAeroPreview()
    {
        _aeroRefreshTimer.Tick += (_, _) =>
        {
            _aeroRefreshTimer.Stop();
            if (_aeroIntensitySlider.IsDragging)
            {
                // Drag-preview spacing tracks the last measured repaint cost,
                // doubled and clamped.
                var elapsed = 0.0;
                if (_aeroDragDirty)
                {
                    _aeroDragDirty = false;
                    var started = Stopwatch.GetTimestamp();
                    ApplyPendingAeroTint(save: false);
                    Update();
                    elapsed = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
                }
                // The next interval is twice the measured cost, clamped: 90 ms gives 180, 300 ms
                // gives the 400 cap, and a tick with nothing dirty (elapsed 0) uses
                // AeroDragPreviewMs. The timer keeps polling until the drag ends.
                _aeroRefreshTimer.Interval =
                    Math.Clamp((int)(elapsed * 2), AeroDragPreviewMs, 400);
                _aeroRefreshTimer.Start();
                return;
            }
            // Outside a drag, the timer is reset to its 16 ms cadence and the tint is applied with
            // an autosave.
            _aeroRefreshTimer.Interval = 16;
            ApplyPendingAeroTint();
        };
        // Finishing a drag cancels any pending preview tick and applies the final value at once,
        // with a save.
        _aeroIntensitySlider.DragCompleted += (_, _) =>
        {
            _aeroRefreshTimer.Stop();
            _aeroDragDirty = false;
            _aeroRefreshTimer.Interval = 16;
            ApplyPendingAeroTint();
        };
    }

    /// <summary>
    /// Returns early while the form is closing or options are being discovered, so those phases
    /// never touch the theme.
    /// </summary>
    private void ApplyAeroTint()
    {
        if (_closingSettings || _discoveringOptions)
            return;
        if (_aeroIntensitySlider.IsDragging)
        {
            // During a drag, changes only set the dirty flag. The timer tick applies the latest
            // value, so many slider moves collapse into one repaint.
            _aeroDragDirty = true;
            // Arm the timer at the drag-preview cadence the first time it's needed.
            if (!_aeroRefreshTimer.Enabled)
            {
                _aeroRefreshTimer.Interval = AeroDragPreviewMs;
                _aeroRefreshTimer.Start();
            }
            return;
        }
        // Outside a drag, the work is deferred to the next tick instead of done inline, so a burst
        // of changes is applied once. A running timer is left as it is.
        if (!_aeroRefreshTimer.Enabled)
            _aeroRefreshTimer.Start();
        QueueAutosave();
    }

    /// <summary>
    /// Returns early when no tint is selected or ConfigureAero reports failure. The theme is only
    /// re-applied when the active theme is glass, and drag previews pass save false so autosave
    /// waits for the final value.
    /// </summary>
    private void ApplyPendingAeroTint(bool save = true)
    {
        if (_aeroTintChoice.SelectedIndex < 0 ||
            !GaldaVioThemeCatalog.ConfigureAero(
                SelectedAeroTint(),
                (int)_aeroStrength.Value))
            return;
        if (GaldaVioThemeCatalog.Active.IsGlass)
        {
            // Uses the same index-to-preference mapping as BuildSettings, so the preview resolves
            // the same palette that would be saved.
            var preference = _editorThemeChoice.SelectedIndex switch
            {
                1 => EditorThemePreference.Dark,
                2 => EditorThemePreference.System,
                _ => EditorThemePreference.Light
            };
            AeroGlass.ChangeAtomically(this, () => ApplySettingsTheme(
                EditorThemePalette.Resolve(preference)));
        }
        if (save) QueueAutosave();
    }

    /// <summary>
    /// Seeds the picker with the selected orb colour, or the theme accent for the theme-accent
    /// entry (null hex) or an unparsable value.
    /// </summary>
    private void ChooseCustomQuickAccessOrbColor()
    {
        using var dialog = new EditorColorPickerDialog(
            TryParseRgbHex(
                (SelectedChoiceItem(_quickAccessOrbColor) as QuickAccessOrbColorOption)?.Hex,
                out var current)
                ? current
                : _theme.Accent,
            _theme,
            "Compact Quick Access orb color");
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        var color = dialog.SelectedColor;
        var hex = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        // An existing entry with the same hex, ignoring case, is reused, so picking a preset
        // colour just selects it.
        var index = -1;
        for (var i = 0; i < _quickAccessOrbColor.Items.Count; i++)
        {
            if (_quickAccessOrbColor.Items[i] is QuickAccessOrbColorOption option &&
                string.Equals(option.Hex, hex, StringComparison.OrdinalIgnoreCase))
            {
                index = i;
                break;
            }
        }
        // Otherwise the list is rebuilt with the new hex as the configured colour. This replaces
        // any earlier custom entry with one for the new colour, which FindQuickAccessOrbColorIndex
        // then locates.
        if (index < 0)
        {
            _quickAccessOrbColor.SelectedIndex = -1;
            _quickAccessOrbColor.Items.Clear();
            foreach (var option in CreateQuickAccessOrbColorOptions(hex))
                _quickAccessOrbColor.Items.Add(option);
            index = FindQuickAccessOrbColorIndex(hex);
        }
        _quickAccessOrbColor.SelectedIndex = index;
    }

    /// <summary>
    /// Accepts only a 7-character "#RRGGBB" string with three two-digit hex pairs. "#3B82F6" gives
    /// (59, 130, 246) at full alpha, while "#FFF" fails on length and "#12345G" fails on parsing.
    /// On failure, color stays default.
    /// </summary>
    private static bool TryParseRgbHex(string? value, out Color color)
    {
        color = default;
        if (string.IsNullOrWhiteSpace(value) ||
            value.Length != 7 || value[0] != '#' ||
            !int.TryParse(value.AsSpan(1, 2),
                System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture,
                out var red) ||
            !int.TryParse(value.AsSpan(3, 2),
                System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture,
                out var green) ||
            !int.TryParse(value.AsSpan(5, 2),
                System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture,
                out var blue))
        {
            return false;
        }
        color = Color.FromArgb(red, green, blue);
        return true;
    }
}
