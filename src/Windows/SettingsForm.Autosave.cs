/*
 * Settings-form logic that turns control edits into debounced background saves, sets accessible
 * names and a position-based tab order, converts key presses into canonical shortcut text, and
 * re-themes the form. Most control change events call QueueAutosave, which shows "Saving…" and
 * restarts _autoSaveTimer; AutoSaveSettings stops the timer, snapshots the settings and hands them
 * to SaveSettingsAsync. That method serialises writes through _saveGate and uses _saveGeneration
 * so that only the newest snapshot's result updates the footer. FlushForExitAsync forces any
 * pending save, waits on _saveTask and closes the form only if _saveFailure stays null.
 */
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class SettingsForm : ModernChromeForm, IMessageFilter
{
    /// <summary>
    /// Handlers on one control run in the order they are added here, so where a control also drives
    /// dependent state or the filename preview, its autosave is queued first.
    /// </summary>
    private void WireAutosaveEvents()
    {
        _editorThemeChoice.SelectedIndexChanged += (_, _) =>
        {
            // The save is queued outside the Swap callback, so it does not depend on when the
            // cross-fade runs that callback.
            MotionTransitions.Swap(this, ApplySelectedThemeImmediately, SwapMotion.CrossFade, 320, 1);
            QueueAutosave();
        };
        _colorThemeChoice.SelectedIndexChanged += (_, _) =>
        {
            MotionTransitions.Swap(this, () =>
            {
                // The colour theme is activated with the current font, weight and italic choices,
                // so the label, italic and Aero refreshes that follow read the newly active theme.
                GaldaVioThemeCatalog.Activate(SelectedColorThemeId(), SelectedUiFont(), SelectedUiFontWeightShift(), _uiFontItalic.Checked);
                RefreshThemeDefaultFontLabel();
                UpdateItalicAvailability();
                UpdateAeroControlState();
                ApplySelectedThemeImmediately();
            }, SwapMotion.CrossFade, 320, 1);
            QueueAutosave();
        };
        _uiFontChoice.SelectedIndexChanged += (_, _) => ApplyInterfaceFont();
        _aeroTintChoice.SelectedIndexChanged += (_, _) =>
        {
            ApplyAeroTint();
        };
        _aeroStrength.ValueChanged += (_, _) =>
        {
            ApplyAeroTint();
        };
        _uiFontWeightChoice.SelectedIndexChanged += (_, _) => ApplyInterfaceFont();
        _uiFontItalic.CheckedChanged += (_, _) => ApplyInterfaceFont();
        _animationsChoice.SelectedIndexChanged += (_, _) =>
        {
            MotionPolicy.SetPreference(SelectedAnimations());
            RefreshMotionStatus();
            QueueAutosave();
        };
        // MotionPolicy.Changed is static, so the handler is removed on Disposed; otherwise the
        // event would keep this form reachable and keep calling into it after disposal.
        MotionPolicy.Changed += MotionPolicyChanged;
        Disposed += (_, _) => MotionPolicy.Changed -= MotionPolicyChanged;
        // Every listed choice saves on any selection change; several of them get further handlers
        // below.
        foreach (ModernChoice choice in new[]
        {
            _defaultRedactionFill, _defaultAction, _brandLook, _areaAspectPreset, _areaCaptureTiming,
            _selectorVisualStyle, _areaCaptureStyle, _exportFormat, _exportScale, _rasterUpscaleBackend,
            _captureScaleSuffix,
            _quickAccessLayout, _corner, _quickAccessOrbColor, _recordingQuality,
            _recordingFrameRate, _recordingResolution, _recordingMicrophoneDevice, _recordingSystemAudioDevice,
            _ocrProvider, _ocrLanguage
        })
        {
            choice.SelectedIndexChanged += (_, _) => QueueAutosave();
        }

        // Number boxes queue a save on each value change; QueueAutosave's timer restart merges
        // rapid steps into one write.
        foreach (ModernNumberBox box in new[]
        {
            _timerSeconds, _scrollingMemoryBudget, _scrollingMaximumDimension, _imageQuality,
            _autoCloseSeconds, _historyRetentionDays,
            _historyMaximumItems,
            _recordingBitrateMegabits
        })
        {
            box.ValueChanged += (_, _) => QueueAutosave();
        }

        foreach (ModernToggle toggle in new[]
        {
            _startWithWindows, _brandLookOnQuickCaptures, _autoRedactAfterCapture,
            _warnSensitiveBeforeCopy, _hideDesktopIconsDuringCapture, _hideGaldaVioFromCaptures, _areaSnapToEdges, _textFringeCleanup, _quickAccessEnabled, _historyEnabled,
            _recordingIncludeCursor, _recordingHideDesktopIcons, _recordingIncludeMicrophone, _recordingIncludeSystemAudio,
            _recordingShowMouseClicks, _recordingRetainMouseInteractionTimeline, _recordingShowCommandKeys, _ocrPreviewBeforeClipboard
        })
        {
            toggle.CheckedChanged += (_, _) => QueueAutosave();
        }

        _quickAccessEnabled.CheckedChanged += (_, _) => UpdateDependentControlState();
        _brandLook.SelectedIndexChanged += (_, _) => UpdateDependentControlState();
        _historyEnabled.CheckedChanged += (_, _) => UpdateDependentControlState();
        _recordingIncludeMicrophone.CheckedChanged += (_, _) => UpdateDependentControlState();
        _recordingIncludeSystemAudio.CheckedChanged += (_, _) => UpdateDependentControlState();
        // This toggle is absent from the toggle list above, so it queues its own save before
        // refreshing dependent controls.
        _recordingHideCursorWhenIdle.CheckedChanged += (_, _) =>
        {
            QueueAutosave();
            UpdateDependentControlState();
        };
        _recordingCursorIdleSeconds.ValueChanged += (_, _) => QueueAutosave();
        _recordingIncludeCursor.CheckedChanged += (_, _) => UpdateDependentControlState();
        _recordingRetainMouseInteractionTimeline.CheckedChanged += (_, _) => UpdateDependentControlState();
        // Both handlers fire on each keystroke: the save is queued first, then the preview is
        // rebuilt from the new template.
        _fileNameTemplate.TextChanged += (_, _) => QueueAutosave();
        _fileNameTemplate.TextChanged += (_, _) => UpdateFileNamePreview();
        foreach (ModernChoice choice in new[] { _exportFormat, _exportScale, _captureScaleSuffix })
        {
            choice.SelectedIndexChanged += (_, _) => UpdateFileNamePreview();
        }

        // The help text follows the selected index and is updated only when the selection changes.
        _areaCaptureTiming.SelectedIndexChanged += (_, _) =>
            _areaCaptureTimingHelp.Text = AreaCaptureTimingHelp(_areaCaptureTiming.SelectedIndex);

        // Every edit to a shortcut box queues a save, including invalid text; AutoSaveSettings
        // decides whether those shortcuts are kept.
        foreach (ModernTextField box in _hotkeyBoxes.Values)
        {
            box.TextChanged += (_, _) => QueueAutosave();
        }

    }

    private void ApplyAccessibilityAndKeyboardOrder()
    {
        _editorThemeChoice.AccessibleName = "Appearance: light, dark or follow Windows";
        _colorThemeChoice.AccessibleName = "Colour theme";
        _colorThemeChoice.AccessibleDescription = "Colours and the theme's default interface font.";
        _uiFontChoice.AccessibleName = "Interface font";
        _uiFontChoice.AccessibleDescription = "Overrides the theme's font.";
        _uiFontWeightChoice.AccessibleName = "Interface font weight";
        _uiFontItalic.AccessibleName = "Italic interface text";
        _animationsChoice.AccessibleName = "Animations";
        _animationsChoice.AccessibleDescription = "Automatic follows Windows animation effects, battery saver, Remote Desktop and the graphics card.";
        _defaultAction.AccessibleName = "Default post-capture action";
        _timerSeconds.AccessibleName = "Countdown and self-timer seconds";
        _hideDesktopIconsDuringCapture.AccessibleName = "Hide desktop icons while capturing";
        _hideGaldaVioFromCaptures.AccessibleName = "Hide GaldaVio app windows from screenshots and recordings";
        _areaSnapToEdges.AccessibleName = "Snap area selection to window and display edges";
        _areaAspectPreset.AccessibleName = "Area selection aspect ratio";
        _areaCaptureTiming.AccessibleName = "Area capture timing";
        _scrollingMemoryBudget.AccessibleName = "Scrolling capture memory budget in megabytes";
        _scrollingMaximumDimension.AccessibleName = "Scrolling capture maximum output dimension in physical pixels";
        _selectorVisualStyle.AccessibleName = "Capture selector visual style";
        _areaCaptureStyle.AccessibleName = "Area capture style";
        _exportFormat.AccessibleName = "Default export format";
        _exportScale.AccessibleName = "Default export scale";
        _rasterUpscaleBackend.AccessibleName = "Raster upscale backend";
        _textFringeCleanup.AccessibleName = "Text fringe cleanup";
        _imageQuality.AccessibleName = "JPEG export quality";
        _fileNameTemplate.AccessibleName = "Filename template";
        _captureScaleSuffix.AccessibleName = "Capture Scale suffix policy";
        _quickAccessEnabled.AccessibleName = "Show Quick Access after capture";
        _quickAccessLayout.AccessibleName = "Quick Access layout";
        _autoCloseSeconds.AccessibleName = "Quick Access auto-close seconds";
        _corner.AccessibleName = "Quick Access corner";
        _quickAccessOrbColor.AccessibleName = "Compact Quick Access orb color";
        _historyEnabled.AccessibleName = "Keep local capture history";
        _historyRetentionDays.AccessibleName = "History retention days";
        _historyMaximumItems.AccessibleName = "History maximum items";
        _recordingFrameRate.AccessibleName = "Recording frame rate in frames per second";
        _recordingBitrateMegabits.AccessibleName = "Recording video bitrate in megabits per second";
        _recordingQuality.AccessibleName = "Recording encoding quality";
        _recordingResolution.AccessibleName = "Recording resolution downscale policy";
        _recordingIncludeCursor.AccessibleName = "Show editable mouse cursor in edited recordings";
        _recordingHideDesktopIcons.AccessibleName = "Hide desktop icons while recording with recovery";
        _recordingIncludeMicrophone.AccessibleName = "Record microphone audio";
        _recordingMicrophoneDevice.AccessibleName = "Recording microphone device";
        _recordingIncludeSystemAudio.AccessibleName = "Record system audio";
        _recordingSystemAudioDevice.AccessibleName = "Recording system audio device";
        _recordingShowMouseClicks.AccessibleName = "Show editable mouse click effects in edited recordings";
        _recordingRetainMouseInteractionTimeline.AccessibleName = "Retain local cursor and click timeline for editing and smart zoom";
        _recordingShowCommandKeys.AccessibleName = "Show privacy-limited command key badges while recording";
        _ocrProvider.AccessibleName = "OCR recognition provider";
        _ocrLanguage.AccessibleName = "OCR recognition language";
        _ocrPreviewBeforeClipboard.AccessibleName = "Preview OCR text before replacing clipboard";
        // Tab order follows visual position: top to bottom, then left to right, measured relative
        // to the form. Controls that can take focus and every ThemePickerGrid are included, labels
        // never. For example, two controls at Y 40 with X 200 and X 20 get indices n+1 and n.
        // WinForms compares TabIndex only among siblings, so one rising counter across all
        // containers still keeps each container's order.
        int tabIndex = 0;
        foreach (Control control in EnumerateControls(this)
            .Where(control => (control.TabStop || control is ThemePickerGrid) && control is not Label)
            .OrderBy(control => ControlLocationWithin(this, control).Y)
            .ThenBy(control => ControlLocationWithin(this, control).X))
        {
            control.TabIndex = tabIndex++;
        }
    }

    /// <summary>
    /// Adds each ancestor's Left and Top up to, but not including, root. For example, a control at
    /// Left 12 inside a panel at Left 100 on the form gives X 112.
    /// </summary>
    private static Point ControlLocationWithin(Control root, Control control)
    {
        int x = control.Left, y = control.Top;
        for (Control? parent = control.Parent; parent is not null && parent != root; parent = parent.Parent)
        {
            x += parent.Left;
            y += parent.Top;
        }
        return new Point(x, y);
    }

    /// <summary>
    /// Depth-first pre-order walk: each control is yielded before its children, with one recursion
    /// level per nesting depth.
    /// </summary>
    private static IEnumerable<Control> EnumerateControls(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            yield return child;
            foreach (Control descendant in EnumerateControls(child)) yield return descendant;
        }
    }

    /// <summary>
    /// Turns a key press into a shortcut string. Letters and function keys use their enum names
    /// ("A", "F5"), and digit keys are offset from D0, so D7 becomes "7". KeyEventArgs carries no
    /// Windows-key flag, so both Win keys are read through GetKeyState, whose high bit 0x8000 means
    /// held down.
    /// </summary>
    private static void CaptureShortcutKeyDown(object? sender, KeyEventArgs eventArgs)
    {
        if (sender is not ModernTextField box) return;
        string? key = eventArgs.KeyCode switch
        {
            >= Keys.A and <= Keys.Z => eventArgs.KeyCode.ToString(),
            >= Keys.D0 and <= Keys.D9 => ((int)eventArgs.KeyCode - (int)Keys.D0).ToString(CultureInfo.InvariantCulture),
            >= Keys.F1 and <= Keys.F24 => eventArgs.KeyCode.ToString(),
            Keys.PrintScreen => "PrintScreen",
            _ => null
        };
        bool win = (NativeMethods.GetKeyState((int)Keys.LWin) & 0x8000) != 0 ||
                   (NativeMethods.GetKeyState((int)Keys.RWin) & 0x8000) != 0;
        // A key with no modifier returns without marking the event handled, so plain typing,
        // Backspace and Tab behave normally in the box.
        if (key is null || (!eventArgs.Control && !eventArgs.Shift && !eventArgs.Alt && !win)) return;

        // Parts are joined in the fixed order Ctrl, Shift, Alt, Win, key. For example, Ctrl and
        // Shift held with S gives "Ctrl+Shift+S".
        List<string> parts = new(4);
        if (eventArgs.Control) parts.Add("Ctrl");
        if (eventArgs.Shift) parts.Add("Shift");
        if (eventArgs.Alt) parts.Add("Alt");
        if (win) parts.Add("Win");
        parts.Add(key);
        // Only a binding that parses replaces the text, and the text set is its canonical form.
        // That change raises TextChanged, which queues an autosave.
        if (HotkeyBinding.TryParse(string.Join('+', parts), out HotkeyBinding binding, out _))
        {
            box.Text = binding.Canonical;
            box.SelectionStart = box.TextLength;
        }
        // The key press is suppressed even when parsing fails, so a modifier chord never inserts
        // its character into the box.
        eventArgs.Handled = true;
        eventArgs.SuppressKeyPress = true;
    }

    /// <summary>
    /// Returns a task that completes once pending settings are written and the form is closed, or
    /// faults with the save error. The completion is tracked in _exitFlushes only while the flush
    /// is in progress. RunContinuationsAsynchronously keeps callers' continuations from running
    /// inline inside the UI-thread callback.
    /// </summary>
    public Task FlushForExitAsync()
    {
        TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _exitFlushes.TryAdd(completion, 0);

        // With no handle there is nothing to marshal onto, so the flush counts as done at once.
        if (IsDisposed || !IsHandleCreated)
        {
            _exitFlushes.TryRemove(completion, out _);
            return Task.CompletedTask;
        }

        try
        {
            // Runs on the form's UI thread. A running timer means an edit is still waiting, so it
            // is saved now instead of when the timer elapses. The form is disabled so no further
            // edit can start a save during the wait.
            BeginInvoke(new Action(async () =>
            {
                try
                {
                    if (_autoSaveTimer.Enabled) AutoSaveSettings();
                    Enabled = false;
                    await _saveTask;
                    // _saveFailure is set by SaveSettingsAsync for the latest generation. A failed
                    // write therefore leaves the form open and re-enabled, and it faults the
                    // returned task.
                    if (_saveFailure is not null) throw new IOException(_saveFailure);
                    if (!IsDisposed) Close();
                    completion.TrySetResult();
                }
                catch (Exception exception)
                {
                    if (!IsDisposed) Enabled = true;
                    completion.TrySetException(exception);
                }
                finally
                {
                    _exitFlushes.TryRemove(completion, out _);
                }
            }));
        }
        catch (InvalidOperationException)
        {
            _exitFlushes.TryRemove(completion, out _);
            completion.TrySetResult();
        }

        return completion.Task;
    }

    /// <summary>
    /// Stopping the timer first also marks that no save is pending, which FlushForExitAsync reads
    /// through Enabled. Shortcuts are read without showing validation. When they are invalid, the
    /// snapshot reuses the last valid set, so other settings still save and the status later reads
    /// "Fix shortcut to save".
    /// </summary>
    private void AutoSaveSettings()
    {
        _autoSaveTimer.Stop();
        bool hotkeysValid = TryReadHotkeys(showValidation: false, out Dictionary<HotkeyAction, string> hotkeys);
        if (hotkeysValid) _lastValidHotkeys = hotkeys;
        _saveStatus.Text = "Saving…"; _saveStatus.ForeColor = _theme.MutedText;
        PositionSaveStatus();
        SetSaveBusy(true);
        _retrySave.Visible = false;
        // The generation is incremented before the save starts, so any earlier save still in
        // flight discards its result.
        _saveTask = SaveSettingsAsync(BuildSettings(_lastValidHotkeys), hotkeysValid, ++_saveGeneration);
    }

    /// <summary>
    /// _saveGate lets one write run at a time. A save that gets the gate after a newer one was
    /// queued returns without writing. For example, while generation 3 writes, 4 and 5 wait; 4 then
    /// sees _saveGeneration 5 and skips, and 5 writes.
    /// </summary>
    private async Task SaveSettingsAsync(AppSettings snapshot, bool hotkeysValid, int generation)
    {
        SettingsSaveResult saveResult;
        await _saveGate.WaitAsync();
        try
        {
            if (generation != _saveGeneration) return;
            saveResult = await _saved(snapshot, false);
        }
        catch (Exception exception)
        {
            UiWorkJournal.Report("settings-save", exception);
            saveResult = SettingsSaveResult.Failure(exception.Message);
        }
        finally
        {
            _saveGate.Release();
        }

        // Re-checked after the gate is released, because a newer save may have started, or the
        // form may have closed, while this write was awaited.
        if (IsDisposed || generation != _saveGeneration) return;
        _saveFailure = saveResult.Succeeded ? null : saveResult.ErrorMessage;
        bool failed = !saveResult.Succeeded;
        // The callback re-checks disposal and generation because it can run after the spinner
        // finishes, by which time a later save may own the status.
        _saveSpinner.Finish(!failed, () =>
        {
            if (IsDisposed || generation != _saveGeneration) return;
            if (failed)
            {
                _saveStatus.Text = "Couldn't save this setting";
                _saveStatus.ForeColor = _theme.StatusDanger;
                _saveStatus.AccessibleDescription = saveResult.ErrorMessage;
                _retrySave.Visible = true;
                PositionSaveStatus();
            }
            else
            {
                _saveStatus.AccessibleDescription = null;
                _saveStatus.ForeColor = _theme.MutedText;
                _saveStatus.Text = hotkeysValid ? "Saved" : "Fix shortcut to save";
                PositionSaveStatus();
            }
        });
    }

    /// <summary>
    /// Ignored while the form is closing or options are being discovered. Stop then Start restarts
    /// the countdown, so a burst of edits produces one save after the last edit.
    /// </summary>
    private void QueueAutosave()
    {
        if (_closingSettings || _discoveringOptions) return;
        _saveStatus.Text = "Saving…"; _saveStatus.ForeColor = _theme.MutedText;
        PositionSaveStatus();
        SetSaveBusy(true);
        _retrySave.Visible = false;
        _autoSaveTimer.Stop();
        _autoSaveTimer.Start();
    }

    /// <summary>
    /// Lays out the footer from right to left, starting at the close button: status text, then
    /// spinner, then the retry button when visible. It does nothing until all four parts exist. If
    /// there is no close button, it uses the footer width minus 100 and a vertical centre of 31.
    /// </summary>
    private void PositionSaveStatus()
    {
        if (_saveStatus is null || _saveSpinner is null || _retrySave is null || _settingsFooter is null) return;
        int right = _footerClose?.Left ?? _settingsFooter.ClientSize.Width - 100;
        int centre = _footerClose is { } close ? close.Top + close.Height / 2 : 31;
        // Gaps scale with DPI over 96. At 144 DPI the scale is 1.5, giving a gap of 15, a spinner
        // gap of 6 and a retry gap of 12.
        float scale = _settingsFooter.DeviceDpi / 96f;
        int gap = (int)Math.Round(10f * scale);
        int spinnerGap = (int)Math.Round(4f * scale);
        int retryGap = (int)Math.Round(8f * scale);
        // The text width is the measured width scaled, plus 14 units of padding. It is capped by
        // the free space and never drops below 40 units. For example, at scale 1 with right 600, a
        // 16 px spinner and retry hidden, available is 554; a 50 px text gives 64, so Left is 526
        // and the spinner sits at 506.
        int naturalWidth = (int)Math.Ceiling(MeasureTextWidth(_saveStatus.Text, _saveStatus.Font) * scale) + (int)Math.Round(14f * scale);
        int retryWidth = _retrySave.Visible ? _retrySave.Width + retryGap : 0;
        int available = right - gap * 3 - _saveSpinner.Width - retryWidth;
        int width = Math.Max((int)Math.Round(40f * scale), Math.Min(naturalWidth, available));
        _saveStatus.Width = width;
        _saveStatus.Left = right - gap - width;
        _saveStatus.Top = centre - _saveStatus.Height / 2;
        _saveSpinner.Left = _saveStatus.Left - spinnerGap - _saveSpinner.Width;
        _saveSpinner.Top = centre - _saveSpinner.Height / 2;
        _retrySave.Left = _saveSpinner.Left - retryGap - _retrySave.Width;
        _retrySave.Top = centre - _retrySave.Height / 2;
    }

    /// <summary>
    /// Only the busy state acts here; the spinner is ended by Finish in SaveSettingsAsync.
    /// </summary>
    private void SetSaveBusy(bool busy)
    {
        if (busy)
            _saveSpinner.Begin();
    }

    /// <summary>
    /// Index 1 maps to Dark and 2 to System; any other value, including -1 for no selection, maps
    /// to Light. If the resolved palette is the same instance as the current one, the repaint and
    /// the appearance notification are skipped.
    /// </summary>
    private void ApplySelectedThemeImmediately()
    {
        EditorThemePreference appearance = _editorThemeChoice.SelectedIndex switch
        {
            1 => EditorThemePreference.Dark,
            2 => EditorThemePreference.System,
            _ => EditorThemePreference.Light
        };
        EditorThemePalette nextTheme = EditorThemePalette.Resolve(appearance);
        if (ReferenceEquals(nextTheme, _theme)) return;
        ApplySettingsTheme(nextTheme);
        EditorThemePalette.NotifyAppearanceChanged(appearance);
    }

    /// <summary>
    /// Calls to this method are dropped at compile time unless GALDAVIO_DEVTOOLS is defined.
    /// </summary>
    [Conditional("GALDAVIO_DEVTOOLS")]
    private static void BenchMark(string name)
    {
    }

    /// <summary>
    /// _theme is assigned first because every later step and helper reads it. The shell parts are
    /// null-checked so this can run before they are built.
    /// </summary>
    private void ApplySettingsTheme(EditorThemePalette nextTheme)
    {
        _theme = nextTheme;
        BackColor = _theme.PanelBottom;
        ForeColor = _theme.Text;
        UpdateModernChromeTheme(_theme);
        if (_settingsShell is not null) _settingsShell.BackColor = _theme.ShellTop;
        if (_settingsNavigation is not null) _settingsNavigation.BackColor = _theme.ShellTop;
        if (_settingsViewportFrame is not null) _settingsViewportFrame.BackColor = _theme.ShellTop;
        if (_settingsFooter is not null) _settingsFooter.BackColor = _theme.ShellTop;
        foreach (SettingsSectionCard card in _sectionCards.Values) card.ApplyTheme(_theme);
        foreach (SettingsNavigationButton button in _navigationButtons.Values) button.ApplyTheme(_theme);
        foreach (ModernScrollHost host in _sectionScrollHosts.Values)
        {
            host.ApplyTheme(_theme);
            host.BackColor = _theme.Card;
            foreach (SettingsSectionPage page in host.Controls.OfType<SettingsSectionPage>()) page.BackColor = _theme.Card;
        }
        foreach (SettingsAdvancedGroup group in _advancedGroups)
        {
            group.Content.BackColor = _theme.Card;
            group.Toggle.ApplyTheme(_theme);
        }
        _saveStatus.BackColor = _theme.ShellTop;
        _saveSpinner.ApplyTheme(_theme); PositionSaveStatus();
        // The colour is derived from the status text: a "Couldn't" prefix marks the failure
        // message set in SaveSettingsAsync, which keeps the danger colour.
        _saveStatus.ForeColor = _saveStatus.Text.StartsWith("Couldn't", StringComparison.Ordinal) ? _theme.StatusDanger : _theme.MutedText;
        _retrySave.ApplyTheme(_theme);
        foreach (Control surface in _glassSurfaces) surface.BackColor = _theme.ShellTop;
        ApplyThemeRecursive(this);
        ApplyGlassLabels();
        UpdateAeroControlState();
        // Invalidate(true) repaints child controls as well, after all back colours are set.
        Invalidate(true);
        RetargetOpenQuickAccess(nextTheme);
    }

    /// <summary>
    /// Applies the theme to open Quick Access cards and to every open QuickAccessForm. The open
    /// forms are copied with ToArray first; if the collection changes during that copy, it throws
    /// and the retarget is skipped.
    /// </summary>
    private static void RetargetOpenQuickAccess(EditorThemePalette nextTheme)
    {
        QuickAccessCardForm.ApplyThemeToOpenCards(nextTheme);
        ModernChromeForm[] quickAccessForms;
        try { quickAccessForms = Application.OpenForms.OfType<ModernChromeForm>().Where(form => form is QuickAccessForm).ToArray(); }
        catch (InvalidOperationException) { return; }

        foreach (ModernChromeForm form in quickAccessForms)
        {
            if (form.IsDisposed || !form.IsHandleCreated) continue;
            // Each retarget is marshalled to that form's thread. Forms without a handle are
            // skipped, and a handle lost between the check and the call is ignored.
            try { form.BeginInvoke(() => form.RetargetTheme(nextTheme)); }
            catch (InvalidOperationException) { }
        }
    }

    private void AddSectionResetButton(string sectionKey, string sectionLabel, SettingsSectionCard card)
    {
        // Only these section keys get a reset button; any other section is returned from
        // unchanged.
        if (sectionKey is not ("general" or "capture" or "history" or "recording" or "shortcuts" or "export" or "quick-access" or "ocr"))
            return;
        ModernActionButton button = new(_theme) { Name = "SettingsReset:" + sectionKey, Text = "Reset to defaults", Width = _resetButtonWidth, Height = 28, Left = RowRight - _resetButtonWidth, Top = 11, Anchor = AnchorStyles.Top | AnchorStyles.Right, Font = AppTypography.CreateCommand(9F), Tag = "settings-compact-action", AccessibleName = $"Reset {sectionLabel} settings to defaults", AccessibleDescription = "Reviews the settings that will change before resetting this section." };
        button.Click += (_, _) => ReviewAndResetSection(sectionKey, sectionLabel);
        card.Controls.Add(button);
        button.BringToFront();
    }

    private void ReviewAndResetSection(string sectionKey, string sectionLabel)
    {
        // Defaults come from a freshly normalised AppSettings and are compared with the current
        // values of this section only.
        AppSettings defaults = new AppSettings().Normalize();
        List<string> changes = GetSectionResetChanges(sectionKey, defaults);
        if (changes.Count == 0)
        {
            _ = AppDialog.Show(this, _theme, $"{sectionLabel} defaults", $"{sectionLabel} already matches the default settings.");
            return;
        }

        // The summary names up to six changes and counts the rest. For example, nine changes list
        // six names followed by ", +3 more".
        string[] visibleChanges = changes.Take(6).ToArray();
        string summary = string.Join(", ", visibleChanges);
        if (changes.Count > visibleChanges.Length) summary += $", +{changes.Count - visibleChanges.Length} more";
        // Defaults are applied only when the user confirms with OK.
        if (AppDialog.Show(this, _theme, $"Reset {sectionLabel} to defaults?", $"These settings will reset: {summary}.", MessageBoxButtons.OKCancel, AppDialogKind.Warning) != DialogResult.OK) return;
        ApplySectionDefaults(sectionKey, defaults);
    }
}
