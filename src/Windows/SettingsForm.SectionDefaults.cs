/*
 * Builds the per-section "Reset this page" behaviour of the settings form and the helpers it leans
 * on. GetSectionResetChanges reads one section's controls against a defaults AppSettings and
 * returns the display names of rows that differ. ApplySectionDefaults writes the same defaults
 * back into those controls. The two switches share section keys and the same value-to-index
 * mappings, so a reset section reports no changes afterwards only while both sides stay in step.
 * Alongside sit the interface-font picker with its cached preview fonts, the motion status line
 * marshalled onto the UI thread, and shortcut parsing that stops at the first invalid or duplicate
 * binding.
 */
namespace GaldaVio.Windows;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using GaldaVio.Core;

internal sealed partial class SettingsForm : ModernChromeForm, IMessageFilter
{
    // MARK: - Per-section defaults (settings)

    // A section's rows that differ from the product default: the basis of its Reset affordance.
    // The general section also carries the appearance rows, so it checks both halves.
    private List<string> GetSectionResetChanges(string sectionKey, AppSettings defaults)
    {
        // Names are added in the order the Consider calls run, so the list reads top to bottom
        // like the page. An unrecognised section key matches no case and yields an empty list.
        var changes = new List<string>();
        switch (sectionKey)
        {
            case "general": // appearance and behavior reset as one page
                // Compares combo positions, not enum values: ThemeChoiceIndex turns the default
                // into the row it would occupy, for example Dark into 1, and that is checked
                // against the live selection.
                Consider("Appearance",
                         _editorThemeChoice.SelectedIndex != ThemeChoiceIndex(defaults.EditorTheme));
                // Theme ids compare case-insensitively, so a selection whose id differs from the
                // default only in letter case is not reported.
                Consider("Theme",
                         !string.Equals(SelectedColorThemeId(), defaults.ThemeId, StringComparison.OrdinalIgnoreCase));
                // SelectedUiFont returns the empty string for the theme-default row, so a default
                // UiFont of empty matches while that first row is selected.
                Consider("Interface font",
                         !string.Equals(SelectedUiFont(), defaults.UiFont, StringComparison.OrdinalIgnoreCase));
                Consider("Font weight", SelectedUiFontWeightShift() != defaults.UiFontWeightShift);
                Consider("Italic", _uiFontItalic.Checked != defaults.UiFontItalic);
                Consider("Animations", SelectedAnimations() != defaults.Animations);
                Consider("Glass tint",
                         !string.Equals(SelectedAeroTint(), defaults.AeroTint, StringComparison.OrdinalIgnoreCase));
                // The intensity control's value is cast to int before the comparison with the
                // integer default.
                Consider("Glass intensity", (int)_aeroStrength.Value != defaults.AeroTintStrength);
                break;
            case "capture":
                Consider("Automatic redaction", _autoRedactAfterCapture.Checked != defaults.AutoRedactAfterCapture);
                Consider("Sensitive data warning", _warnSensitiveBeforeCopy.Checked != defaults.WarnBeforeCopyingSensitiveData);
                // RedactionFillChoices.At turns the selected position back into a fill mode, so
                // the comparison is on modes, not indices.
                Consider("Default redaction fill", RedactionFillChoices.At(_defaultRedactionFill.SelectedIndex) != defaults.DefaultRedactionFillMode);
                // Copy is the fallback handed to SelectedOptionValue, so the result is always a
                // PostCaptureAction that can be compared directly.
                Consider("After capture", SelectedOptionValue(_defaultAction, PostCaptureAction.Copy) != defaults.DefaultAction);
                Consider("Brand look", SelectedBrandLookId() != defaults.DefaultBrandKitId);
                Consider("Brand look on quick captures", _brandLookOnQuickCaptures.Checked != defaults.BrandLookOnQuickCaptures);
                Consider("Countdown", _timerSeconds.Value != defaults.SelfTimerSeconds);
                Consider("Hide desktop icons", _hideDesktopIconsDuringCapture.Checked != defaults.HideDesktopIconsDuringCapture);
                Consider("Hide GaldaVio windows", _hideGaldaVioFromCaptures.Checked != defaults.HideGaldaVioFromCaptures);
                Consider("Area edge snapping", _areaSnapToEdges.Checked != defaults.AreaSelectionSnapToEdges);
                // The `as string` cast gives null when the selected item is not a string, and null
                // never equals a non-null preset. The ordinal comparison makes letter case
                // significant here, unlike the theme and font rows.
                Consider("Area aspect ratio",
                         !string.Equals(SelectedChoiceItem(_areaAspectPreset) as string,
                                        defaults.AreaSelectionAspectPreset, StringComparison.Ordinal));
                // Two-row picker: row 0 stands for freezing the screen and row 1 for not freezing.
                // A default of true therefore expects index 0, and any other selection counts as a
                // change.
                Consider("Area capture timing", _areaCaptureTiming.SelectedIndex != (defaults.FreezeScreenDuringAreaSelection ? 0 : 1));
                // Row 1 is AnimatedGlow and row 0 covers every other style, matching what
                // ApplySectionDefaults writes.
                Consider("Selector style", _selectorVisualStyle.SelectedIndex != (defaults.SelectorVisualStyle == SelectorVisualStyle.AnimatedGlow ? 1 : 0));
                // Row 1 is Dock and row 0 covers every other area capture style.
                Consider("Area capture style", _areaCaptureStyle.SelectedIndex != (defaults.AreaCaptureStyle == AreaCaptureStyle.Dock ? 1 : 0));
                Consider("Scrolling memory budget", _scrollingMemoryBudget.Value != defaults.ScrollingMemoryBudgetMegabytes);
                Consider("Scrolling max dimension", _scrollingMaximumDimension.Value != defaults.ScrollingMaximumDimension);
                break;
            case "recording":
                Consider("Render quality", _recordingQuality.SelectedIndex != RecordingQualityChoiceIndex(defaults.RecordingQuality));
                Consider("Frame rate", _recordingFrameRate.SelectedIndex != RecordingFrameRateChoiceIndex(defaults.RecordingFrameRate));
                // The codec picker can be null, and then the row is skipped. When present, its
                // default is row 0 rather than a settings field, which is the row the reset
                // writes.
                if (_recordingCodec is not null)
                {
                    Consider("Recording format", _recordingCodec.SelectedIndex != 0);
                }
                Consider("Render resolution", _recordingResolution.SelectedIndex != RecordingResolutionChoiceIndex(defaults.RecordingResolution));
                Consider("Mouse cursor", _recordingIncludeCursor.Checked != defaults.RecordingIncludeCursor);
                // Two controls fold into one reported row: the idle toggle and the idle seconds. A
                // difference in either one names "Cursor inactivity" once.
                Consider("Cursor inactivity",
                         _recordingHideCursorWhenIdle.Checked != defaults.RecordingHideCursorWhenIdle
                         || _recordingCursorIdleSeconds.Value != defaults.RecordingCursorIdleSeconds);
                Consider("Hide desktop icons", _recordingHideDesktopIcons.Checked != defaults.RecordingHideDesktopIcons);
                Consider("Microphone audio", _recordingIncludeMicrophone.Checked != defaults.RecordingIncludeMicrophone);
                // Device ids compare case-insensitively against the stored default id.
                Consider("Microphone device",
                         !string.Equals(SelectedRecordingAudioDeviceId(_recordingMicrophoneDevice),
                                        defaults.RecordingMicrophoneDeviceId,
                                        StringComparison.OrdinalIgnoreCase));
                Consider("System audio", _recordingIncludeSystemAudio.Checked != defaults.RecordingIncludeSystemAudio);
                Consider("System audio device",
                         !string.Equals(SelectedRecordingAudioDeviceId(_recordingSystemAudioDevice),
                                        defaults.RecordingSystemAudioDeviceId,
                                        StringComparison.OrdinalIgnoreCase));
                Consider("Mouse click rings", _recordingShowMouseClicks.Checked != defaults.RecordingShowMouseClicks);
                Consider("Mouse interaction timeline",
                         _recordingRetainMouseInteractionTimeline.Checked
                         != defaults.RecordingRetainMouseInteractionTimeline);
                Consider("Command-key badges", _recordingShowCommandKeys.Checked != defaults.RecordingShowCommandKeys);
                // Compares against the clamped value that DefaultRecordingBitrateMegabits derives,
                // the same number the reset writes, not against the raw bitrate in bits.
                Consider("Raw master bitrate floor", _recordingBitrateMegabits.Value != DefaultRecordingBitrateMegabits(defaults));
                break;
            case "export":
                Consider("Default format", SelectedOptionValue(_exportFormat, ExportImageFormat.Png) != defaults.ExportFormat);
                // Row 1 is TwoX and row 0 covers every other export scale.
                Consider("Default scale", _exportScale.SelectedIndex != (defaults.ExportScale == ExportScale.TwoX ? 1 : 0));
                Consider("Quality", _imageQuality.Value != defaults.JpegQuality);
                // The filename template must match exactly, including letter case and whitespace.
                Consider("Filename template", !string.Equals(_fileNameTemplate.Text, defaults.FileNameTemplate, StringComparison.Ordinal));
                Consider("Capture scale suffix", _captureScaleSuffix.SelectedIndex != CaptureScaleSuffixChoiceIndex(defaults.CaptureScaleSuffixPolicy));
                Consider("Enhancement method", _rasterUpscaleBackend.SelectedIndex != RasterUpscaleChoiceIndex(defaults.RasterUpscaleBackend));
                Consider("Text fringe cleanup", _textFringeCleanup.Checked != defaults.TextFringeCleanup);
                break;
            case "quick-access":
                Consider("Show Quick Access", _quickAccessEnabled.Checked != defaults.QuickAccessEnabled);
                Consider("Layout", _quickAccessLayout.SelectedIndex != (defaults.QuickAccessLayout == QuickAccessLayout.Compact ? 1 : 0));
                Consider("Auto-close", _autoCloseSeconds.Value != defaults.QuickAccessAutoCloseSeconds);
                Consider("Corner", SelectedOptionValue(_corner, QuickAccessCorner.BottomRight) != defaults.QuickAccessCorner);
                // If the selected item is not a QuickAccessOrbColorOption, the null-conditional
                // yields null and the row is reported unless the default is also null. Hex strings
                // compare case-insensitively.
                Consider("Compact orb color",
                         !string.Equals((SelectedChoiceItem(_quickAccessOrbColor) as QuickAccessOrbColorOption)?.Hex,
                                        defaults.QuickAccessOrbColor, StringComparison.OrdinalIgnoreCase));
                break;
            case "history":
                Consider("Keep local history", _historyEnabled.Checked != defaults.HistoryEnabled);
                Consider("Retention days", _historyRetentionDays.Value != defaults.HistoryRetentionDays);
                Consider("Maximum items", _historyMaximumItems.Value != defaults.HistoryMaximumItems);
                break;
            case "ocr":
                Consider("Recognition language",
                         !string.Equals(SelectedOcrLanguageTag(), defaults.OcrLanguage, StringComparison.OrdinalIgnoreCase));
                Consider("Clipboard preview", _ocrPreviewBeforeClipboard.Checked != defaults.OcrPreviewBeforeClipboard);
                // Row 1 is RapidOcrPpOcr and row 0 covers every other provider.
                Consider("Recognition provider", _ocrProvider.SelectedIndex != (defaults.OcrProvider == OcrProviderBackend.RapidOcrPpOcr ? 1 : 0));
                break;
            case "shortcuts":
                // Walks every HotkeyAction value. An action is compared only when it has both a
                // default binding and a text field, so actions missing from either side are never
                // reported.
                foreach (HotkeyAction action in Enum.GetValues<HotkeyAction>())
                {
                    if (defaults.Hotkeys.TryGetValue(action, out string? value)
                        && _hotkeyBoxes.TryGetValue(action, out ModernTextField? box))
                    {
                        // Compares raw field text ordinally, so a binding typed with different
                        // case or spacing than the stored default counts as changed even if it
                        // would parse to the same keys.
                        Consider(FormatAction(action),
                                 !string.Equals(box.Text, value, StringComparison.Ordinal));
                    }
                }
                break;
        }
        return changes;

        // Local function that appends to the list captured from the enclosing method, so each case
        // above stays a flat run of calls.
        void Consider(string name, bool differs)
        {
            if (differs)
            {
                changes.Add(name);
            }
        }
    }

    // "Reset this page": only this section's controls go back to the product defaults;
    // the caller confirms first.
    private void ApplySectionDefaults(string sectionKey, AppSettings defaults)
    {
        // An unknown section key leaves every control untouched.
        switch (sectionKey)
        {
            case "general": // appearance and behavior reset as one page
                _editorThemeChoice.SelectedIndex = ThemeChoiceIndex(defaults.EditorTheme);
                // ColorThemeChoiceIndex returns 0 when no theme id matches, so the picker never
                // ends up with no selection.
                _colorThemeChoice.SelectedIndex = ColorThemeChoiceIndex(defaults.ThemeId);
                // The default family is always first, so an unmatched stored value recovers rather
                // than blanking the picker.
                _uiFontChoice.SelectedIndex = Math.Max(0, UiFontChoiceIndex(defaults.UiFont));
                // Any negative no-match result from FindOptionIndex is clamped to the first row,
                // the same recovery used for the font family above.
                _uiFontWeightChoice.SelectedIndex = Math.Max(0,
                    FindOptionIndex(_uiFontWeightChoice, defaults.UiFontWeightShift));
                _uiFontItalic.Checked = defaults.UiFontItalic;
                _animationsChoice.SelectedIndex = Math.Max(0,
                    FindOptionIndex(_animationsChoice, defaults.Animations));
                PopulateAeroTints(defaults.AeroTint);
                _aeroStrength.Value = defaults.AeroTintStrength;
                break;
            case "capture":
                _autoRedactAfterCapture.Checked = defaults.AutoRedactAfterCapture;
                _warnSensitiveBeforeCopy.Checked = defaults.WarnBeforeCopyingSensitiveData;
                // Unlike the neighbouring rows, this index is not clamped, so it relies on
                // RedactionFillChoices containing the default mode.
                _defaultRedactionFill.SelectedIndex = RedactionFillChoices.IndexOf(defaults.DefaultRedactionFillMode);
                _defaultAction.SelectedIndex = Math.Max(0, FindOptionIndex(_defaultAction, defaults.DefaultAction));
                // Writes the first row directly instead of reading DefaultBrandKitId from the
                // defaults.
                _brandLook.SelectedIndex = 0; // none
                _brandLookOnQuickCaptures.Checked = defaults.BrandLookOnQuickCaptures;
                _timerSeconds.Value = defaults.SelfTimerSeconds;
                _hideDesktopIconsDuringCapture.Checked = defaults.HideDesktopIconsDuringCapture;
                _hideGaldaVioFromCaptures.Checked = defaults.HideGaldaVioFromCaptures;
                _areaSnapToEdges.Checked = defaults.AreaSelectionSnapToEdges;
                // FindChoiceIndex's result is assigned without clamping.
                _areaAspectPreset.SelectedIndex = FindChoiceIndex(_areaAspectPreset, defaults.AreaSelectionAspectPreset);
                // Same mapping GetSectionResetChanges checks: freeze is row 0, no freeze is row 1.
                _areaCaptureTiming.SelectedIndex = defaults.FreezeScreenDuringAreaSelection ? 0 : 1;
                _selectorVisualStyle.SelectedIndex = defaults.SelectorVisualStyle == SelectorVisualStyle.AnimatedGlow ? 1 : 0;
                _areaCaptureStyle.SelectedIndex = defaults.AreaCaptureStyle == AreaCaptureStyle.Dock ? 1 : 0;
                _scrollingMemoryBudget.Value = defaults.ScrollingMemoryBudgetMegabytes;
                _scrollingMaximumDimension.Value = defaults.ScrollingMaximumDimension;
                break;
            case "recording":
                _recordingQuality.SelectedIndex = RecordingQualityChoiceIndex(defaults.RecordingQuality);
                _recordingFrameRate.SelectedIndex = RecordingFrameRateChoiceIndex(defaults.RecordingFrameRate);
                if (_recordingCodec is not null)
                {
                    _recordingCodec.SelectedIndex = 0; // automatic
                }
                _recordingResolution.SelectedIndex = RecordingResolutionChoiceIndex(defaults.RecordingResolution);
                _recordingIncludeCursor.Checked = defaults.RecordingIncludeCursor;
                _recordingHideCursorWhenIdle.Checked = defaults.RecordingHideCursorWhenIdle;
                _recordingCursorIdleSeconds.Value = defaults.RecordingCursorIdleSeconds;
                _recordingHideDesktopIcons.Checked = defaults.RecordingHideDesktopIcons;
                _recordingIncludeMicrophone.Checked = defaults.RecordingIncludeMicrophone;
                // The device pickers are reset by position rather than by the stored default ids.
                _recordingMicrophoneDevice.SelectedIndex = 0; // system-default device
                _recordingIncludeSystemAudio.Checked = defaults.RecordingIncludeSystemAudio;
                _recordingSystemAudioDevice.SelectedIndex = 0; // system-default output
                _recordingShowMouseClicks.Checked = defaults.RecordingShowMouseClicks;
                _recordingRetainMouseInteractionTimeline.Checked = defaults.RecordingRetainMouseInteractionTimeline;
                _recordingShowCommandKeys.Checked = defaults.RecordingShowCommandKeys;
                // Example: a default of 50,000,000 bits per second is first raised to 80,000,000,
                // giving 80; a default of 200,000,000 gives 200, which the clamp lowers to 150.
                _recordingBitrateMegabits.Value = DefaultRecordingBitrateMegabits(defaults);
                break;
            case "export":
                _exportFormat.SelectedIndex = Math.Max(0, FindOptionIndex(_exportFormat, defaults.ExportFormat));
                _exportScale.SelectedIndex = defaults.ExportScale == ExportScale.TwoX ? 1 : 0;
                _imageQuality.Value = defaults.JpegQuality;
                _fileNameTemplate.Text = defaults.FileNameTemplate;
                _captureScaleSuffix.SelectedIndex = CaptureScaleSuffixChoiceIndex(defaults.CaptureScaleSuffixPolicy);
                _rasterUpscaleBackend.SelectedIndex = RasterUpscaleChoiceIndex(defaults.RasterUpscaleBackend);
                _textFringeCleanup.Checked = defaults.TextFringeCleanup;
                break;
            case "quick-access":
                _quickAccessEnabled.Checked = defaults.QuickAccessEnabled;
                _quickAccessLayout.SelectedIndex = defaults.QuickAccessLayout == QuickAccessLayout.Compact ? 1 : 0;
                _autoCloseSeconds.Value = defaults.QuickAccessAutoCloseSeconds;
                _corner.SelectedIndex = Math.Max(0, FindOptionIndex(_corner, defaults.QuickAccessCorner));
                _quickAccessOrbColor.SelectedIndex = FindQuickAccessOrbColorIndex(defaults.QuickAccessOrbColor);
                break;
            case "history":
                _historyEnabled.Checked = defaults.HistoryEnabled;
                _historyRetentionDays.Value = defaults.HistoryRetentionDays;
                _historyMaximumItems.Value = defaults.HistoryMaximumItems;
                break;
            case "ocr":
                _ocrLanguage.SelectedIndex = FindOcrLanguageIndex(defaults.OcrLanguage);
                _ocrPreviewBeforeClipboard.Checked = defaults.OcrPreviewBeforeClipboard;
                _ocrProvider.SelectedIndex = defaults.OcrProvider == OcrProviderBackend.RapidOcrPpOcr ? 1 : 0;
                break;
            case "shortcuts":
                // Only actions present in defaults.Hotkeys are written. A shortcut field whose
                // action has no default keeps whatever text it had.
                foreach (KeyValuePair<HotkeyAction, string> entry in defaults.Hotkeys)
                {
                    if (_hotkeyBoxes.TryGetValue(entry.Key, out ModernTextField? box))
                    {
                        box.Text = entry.Value;
                        // Moves the caret to the end of the new text so the field does not show it
                        // with a stale caret position.
                        box.SelectionStart = box.TextLength;
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Yields null when the selection is not an OcrLanguageOption; the comparison in
    /// GetSectionResetChanges then counts that as different from a non-null default.
    /// </summary>
    private string? SelectedOcrLanguageTag()
    {
        return SelectedChoiceItem(_ocrLanguage) is OcrLanguageOption option ? option.LanguageTag : null;
    }

    /// <summary>
    /// Linear scan matching language tags case-insensitively. A null tag never matches, because
    /// Equals with null returns false, so it falls through to row 0 like any unknown tag.
    /// </summary>
    private int FindOcrLanguageIndex(string? languageTag)
    {
        for (int index = 0; index < _ocrLanguage.Items.Count; index++)
        {
            if (_ocrLanguage.Items[index] is OcrLanguageOption option
                && option.LanguageTag.Equals(languageTag, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return 0;
    }

    /// <summary>
    /// The `is { }` pattern skips null items. Ids compare case-insensitively, and no match falls
    /// back to row 0.
    /// </summary>
    private int ColorThemeChoiceIndex(string themeId)
    {
        for (int index = 0; index < _colorThemeChoice.Items.Count; index++)
        {
            if (_colorThemeChoice.Items[index] is { } theme
                && string.Equals(theme.Id, themeId, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return 0;
    }

    // The selected color theme id, or the built-in theme's id when nothing is selected.
    private string SelectedColorThemeId() =>
        _colorThemeChoice.SelectedItem?.Id ?? "galdavio";

    // The stable family value of the selected interface-font option (empty
    // string for the theme default).
    private string SelectedUiFont() => SelectedOptionValue<string>(_uiFontChoice, string.Empty);

    // The selected signed weight shift, typed.
    private int SelectedUiFontWeightShift() => SelectedOptionValue(_uiFontWeightChoice, 0);

    // The selected animations mode, typed.
    private AnimationPreference SelectedAnimations() =>
        SelectedOptionValue(_animationsChoice, AnimationPreference.Automatic);

    // The status line: the current motion state and what Automatic reacts to.
    private static string MotionStatusText() =>
        "Now: " + MotionPolicy.Describe()
        + " Automatic turns motion down for Windows animation effects off, battery saver, Remote Desktop or software rendering.";

    // Change notifications arrive on arbitrary threads, so hop to the UI thread to repaint the line.
    private void MotionPolicyChanged(object? sender, EventArgs eventArgs)
    {
        // Notifications can still arrive after the form is disposed, and touching its controls
        // then would throw, so they are dropped.
        if (IsDisposed)
        {
            return;
        }

        // BeginInvoke posts the refresh without blocking the notifying thread. When already on the
        // UI thread, the label updates at once.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(RefreshMotionStatus));
        }
        else
        {
            RefreshMotionStatus();
        }
    }

    private void RefreshMotionStatus() => _motionStatus.Text = MotionStatusText();

    // Apply the interface font, weight and italic through the theme catalog, then autosave.
    private void ApplyInterfaceFont()
    {
        // Italic availability is recomputed from the current family before the font is activated,
        // so the checkbox's enabled state follows the new family.
        UpdateItalicAvailability();
        // Activates the whole typography set in one call: the selected color theme id, the family
        // value (empty for the theme default), the signed weight shift and the italic flag.
        GaldaVioThemeCatalog.Activate(SelectedColorThemeId(),
                                       SelectedUiFont(),
                                       SelectedUiFontWeightShift(),
                                       _uiFontItalic.Checked);
        // Every interface-font change also queues an autosave, so callers do not need to save
        // separately.
        QueueAutosave();
    }

    // Italic is only offered when the effective family supports it.
    private void UpdateItalicAvailability()
    {
        // An empty family means the theme default. The family whose italic support is checked is
        // then the body font of the selected color theme, or of the built-in theme when nothing is
        // selected.
        var family = SelectedUiFont();
        if (family.Length == 0)
        {
            family = (_colorThemeChoice.SelectedItem ?? GaldaVioThemeCatalog.BuiltIn).BodyFont;
        }

        _uiFontItalic.Enabled = AppTypography.SupportsItalic(family);
    }

    // Each choice is drawn in its own family; the previews are disposed with the form.
    private void PopulateUiFontChoice(AppSettings settings)
    {
        // The theme-default row is always added first with an empty value. That is what lets the
        // empty-string and no-match fallbacks elsewhere land on index 0.
        _uiFontChoice.Items.Add(Option(string.Empty, ThemeDefaultFontLabel()));
        foreach (var family in AppTypography.InterfaceFontFamilies)
        {
            _uiFontChoice.Items.Add(Option(family, family));
        }

        // UiFontChoiceIndex returns -1 for an unknown stored family, which the clamp turns into
        // the theme-default row.
        _uiFontChoice.SelectedIndex = Math.Max(0, UiFontChoiceIndex(settings.UiFont));
        // Rows with a non-empty family get a preview font drawn in that family. The theme-default
        // row has an empty value, so the provider returns null for it.
        _uiFontChoice.ItemFontProvider = item =>
            item is SettingsChoiceOption<string> option &&
            option.Value is { Length: > 0 }
                ? UiFontPreview(option.Value)
                : null;
        // The cache owns the preview fonts, so they are disposed and the cache emptied when the
        // form goes away.
        Disposed += (_, _) =>
        {
            foreach (var preview in _uiFontPreviews.Values)
            {
                preview.Dispose();
            }

            _uiFontPreviews.Clear();
        };
    }

    // Matched by stable family value, never by localized label.
    private int UiFontChoiceIndex(string family)
    {
        // A null family is treated as empty, so it matches the theme-default row. Matching ignores
        // letter case; -1 means no row holds the family.
        for (int index = 0; index < _uiFontChoice.Items.Count; index++)
        {
            if (_uiFontChoice.Items[index] is SettingsChoiceOption<string> option &&
                string.Equals(option.Value, family ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return -1;
    }

    // The theme-default first row names the fonts the selected color theme ships:
    // one family when they agree, both explicitly when they don't.
    private string ThemeDefaultFontLabel()
    {
        // Falls back to the built-in theme when no color theme is selected, so the label always
        // names a real font.
        var theme = _colorThemeChoice.SelectedItem ?? GaldaVioThemeCatalog.BuiltIn;
        // Example: body and display fonts both named "Segoe UI" give "Theme default (Segoe UI)";
        // different fonts list both, separated by a plus sign.
        return string.Equals(theme.BodyFont, theme.DisplayFont, StringComparison.OrdinalIgnoreCase)
            ? $"Theme default ({theme.BodyFont})"
            : $"Theme default ({theme.BodyFont} + {theme.DisplayFont})";
    }

    // Keep the theme-default row's label in step with the selected color theme.
    private void RefreshThemeDefaultFontLabel()
    {
        // The picker may still be empty if this runs before PopulateUiFontChoice has added its
        // rows, so the guard skips the replacement.
        if (_uiFontChoice.Items.Count > 0)
        {
            // Replaces the first item rather than editing it so the combo picks up the new label;
            // Invalidate then repaints the visible text.
            _uiFontChoice.Items[0] = Option(string.Empty, ThemeDefaultFontLabel());
            _uiFontChoice.Invalidate();
        }
    }

    // One descriptor per visible family: the option list is stable for the settings lifetime.
    private Font? UiFontPreview(string family)
    {
        // Each family is created once and reused for every draw of its row.
        if (_uiFontPreviews.TryGetValue(family, out Font? preview))
        {
            return preview;
        }

        // The preview matches the picker's own point size so rows line up. A null result is not
        // cached, so creation is retried on the next draw.
        preview = AppTypography.CreatePreview(family, _uiFontChoice.Font.SizeInPoints);
        if (preview is not null)
        {
            _uiFontPreviews[family] = preview;
        }

        return preview;
    }

    /// <summary>
    /// Dark maps to row 1 and System to row 2; any other preference maps to row 0.
    /// </summary>
    private static int ThemeChoiceIndex(EditorThemePreference theme) => theme switch
    {
        EditorThemePreference.Dark => 1,
        EditorThemePreference.System => 2,
        _ => 0
    };

    /// <summary>
    /// High maps to row 1 and Ultra to row 2; any other preset maps to row 0.
    /// </summary>
    private static int RecordingQualityChoiceIndex(RecordingQualityPreset quality) => quality switch
    {
        RecordingQualityPreset.High => 1,
        RecordingQualityPreset.Ultra => 2,
        _ => 0
    };

    /// <summary>
    /// Example: 30 gives row 0 and 120 gives row 2; 60, or any other rate such as 24, gives row 1.
    /// </summary>
    private static int RecordingFrameRateChoiceIndex(int frameRate) => frameRate switch
    {
        30 => 0,
        120 => 2,
        _ => 1
    };

    /// <summary>
    /// Rows run from 2160p at 1 down to 720p at 4; any other preset, presumably the unlimited
    /// choice, maps to row 0.
    /// </summary>
    private static int RecordingResolutionChoiceIndex(RecordingResolutionPreset resolution) => resolution switch
    {
        RecordingResolutionPreset.Max2160p => 1,
        RecordingResolutionPreset.Max1440p => 2,
        RecordingResolutionPreset.Max1080p => 3,
        RecordingResolutionPreset.Max720p => 4,
        _ => 0
    };

    /// <summary>
    /// Converts the default bitrate from bits per second to megabits and keeps the result between
    /// 80 and 150.
    /// </summary>
    private static decimal DefaultRecordingBitrateMegabits(AppSettings defaults)
    {
        return Math.Clamp(Math.Max(defaults.RecordingVideoBitrate, 80_000_000) / 1_000_000m, 80m, 150m);
    }

    /// <summary>
    /// Never maps to row 0 and Always to row 2; every other policy maps to the middle row 1.
    /// </summary>
    private static int CaptureScaleSuffixChoiceIndex(CaptureScaleSuffixPolicy policy) => policy switch
    {
        CaptureScaleSuffixPolicy.Never => 0,
        CaptureScaleSuffixPolicy.Always => 2,
        _ => 1
    };

    /// <summary>
    /// Anime4KLineArt maps to row 1 and RealEsrgan to row 2; every other backend maps to row 0.
    /// </summary>
    private static int RasterUpscaleChoiceIndex(RasterUpscaleBackend backend) => backend switch
    {
        RasterUpscaleBackend.Anime4KLineArt => 1,
        RasterUpscaleBackend.RealEsrgan => 2,
        _ => 0
    };

    // Parse every shortcut field; the first invalid or duplicate binding is marked and,
    // when asked, reported in a dialog.
    private bool TryReadHotkeys(bool showValidation, out Dictionary<HotkeyAction, string> hotkeys)
    {
        // Every field's error marking is cleared before parsing so marks left by an earlier run do
        // not linger on fields that are now valid.
        hotkeys = [];
        foreach (ModernTextField field in _hotkeyBoxes.Values)
        {
            field.AccessibleDescription = null;
            field.BorderColor = _theme.InputOutline;
            field.Invalidate(invalidateChildren: true);
        }
        _invalidShortcutField = null;
        // Keyed by the parsed modifiers and virtual key, not the text, so two spellings of the
        // same combination still collide.
        var seenBindings = new Dictionary<(uint Modifiers, uint VirtualKey), HotkeyAction>();
        foreach ((HotkeyAction action, ModernTextField box) in _hotkeyBoxes)
        {
            // Parsing stops at the first bad field in dictionary order. On a false return, hotkeys
            // holds only the bindings read before that field.
            if (!HotkeyBinding.TryParse(box.Text, out HotkeyBinding binding, out string message))
            {
                SetShortcutValidation(action, message);
                if (showValidation)
                {
                    AppDialog.Show(this, _theme, "Invalid shortcut",
                        $"{FormatAction(action)}: {message}",
                        MessageBoxButtons.OK, AppDialogKind.Warning);
                    box.Focus();
                }
                return false;
            }

            var key = (binding.Modifiers, binding.VirtualKey);
            // The action that claimed the combination first keeps it; the later action is the one
            // marked and reported.
            if (seenBindings.TryGetValue(key, out HotkeyAction conflict))
            {
                string duplicateMessage =
                    $"{binding.Canonical} is assigned to both {FormatAction(conflict)} and {FormatAction(action)}.";
                SetShortcutValidation(action, duplicateMessage);
                if (showValidation)
                {
                    AppDialog.Show(this, _theme, "Shortcut conflict",
                        duplicateMessage,
                        MessageBoxButtons.OK, AppDialogKind.Warning);
                    box.Focus();
                }
                return false;
            }

            seenBindings[key] = action;
            // Stores the canonical spelling from the parsed binding rather than the raw field
            // text.
            hotkeys[action] = binding.Canonical;
        }
        // The guidance line is shown again only when every field parsed and no combination
        // repeated.
        ShowShortcutGuidance();
        return true;
    }

    // Mark the offending field and show the message in the footer.
    private void SetShortcutValidation(HotkeyAction action, string message)
    {
        // Sets the shared error flag and footer text together, then marks the field.
        // _invalidShortcutField records the field marked most recently.
        string fieldName = FormatAction(action);
        string statusMessage = $"{fieldName}: {message}";
        _shortcutValidationIsError = true;
        _shortcutValidation.Text = statusMessage;
        _shortcutValidation.ForeColor = _theme.StatusDanger;
        if (_hotkeyBoxes.TryGetValue(action, out ModernTextField? box))
        {
            // The message also goes into the field's accessible description, so screen readers
            // announce the same text shown in the footer.
            box.AccessibleDescription = message;
            box.BorderColor = _theme.StatusDanger;
            box.Invalidate(invalidateChildren: true);
            _invalidShortcutField = box;
        }
    }
}
