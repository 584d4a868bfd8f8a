/*
 * Builds the settings form's section headings, applies theme colours and fonts to its controls,
 * creates pre-themed input controls, and fills the audio-device and OCR-language choices.
 * AddSection writes each heading's canonical key into the label's Name, and GetSettingsSectionKey
 * and SettingsNavigationOrder read that key back to order and find sections. ApplyThemeRecursive
 * walks the control tree: it sets each control's font first, then tries the custom theme and falls
 * back to the standard theme. DiscoverOptionsAsync runs slow enumerations on the thread pool, then
 * rebuilds the choices on the UI thread and keeps the previous selections. Hidden pages get their
 * window handles created a few at a time by a timer.
 */
using System.Diagnostics;
using System.Windows.Forms;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class SettingsForm : ModernChromeForm, IMessageFilter
{
    /// <summary>
    /// Lays out one heading and its description at y, then moves y past them by reference, so
    /// consecutive calls stack sections down the page.
    /// </summary>
    private void AddSection(string text, ref int y)
    {
        // Only a heading below the very top gets the extra SectionGap, so the first section starts
        // without an empty band above it.
        if (y > 18) y += SectionGap;
        // Sidebar entries may use shortened labels; their Name keeps the
        // canonical section key so navigation/ordering stay stable.
        var sectionKey = text.ToLowerInvariant() switch
        {
            "quick access" => "quick-access",
            "quick capture" => "quick-access", // legacy name safety
            "global shortcuts" => "shortcuts",
            "text recognition" => "ocr",
            "about & diagnostics" => "about-diagnostics",
            _ => text.ToLowerInvariant()
        };

        // The title is narrower than the row by _resetButtonWidth plus 16. The Tag lets
        // ApplySettingsControlFont restore the page-title font when the theme is re-applied.
        var section = new ModernTextLabel
        {
            Text = text,
            Left = RowLeft,
            Top = y,
            Width = RowWidth - _resetButtonWidth - 16,
            Height = 30,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = AppTypography.CreatePageTitle(),
            AutoEllipsis = true,
            Tag = "settings-section",
            Name = "settings-section:" + sectionKey
        };
        Controls.Add(section);

        // The same font is rebuilt by ApplySettingsControlFont for the "settings-description" tag,
        // so both places must stay in step.
        var descriptionFont = AppTypography.Create(HelperSize, UiFontWeight.Regular, GraphicsUnit.Point, UiFontRole.Body);
        // An unknown key gets an empty description, yet the Math.Max below still reserves at least
        // SectionGap of height for it.
        var description = SectionDescription(sectionKey);
        // Measured height is clamped from below to SectionGap, so a short or empty description
        // never collapses the spacing.
        var descriptionHeight = System.Math.Max(SectionGap, MeasureWrappedHeight(description, descriptionFont, RowWidth, 1, 96));
        var descriptionLabel = new ModernTextLabel
        {
            Text = description,
            Left = RowLeft,
            Top = y + CompactRowHeight,
            Width = RowWidth,
            Height = descriptionHeight,
            Font = descriptionFont,
            Tag = "settings-description"
        };
        Controls.Add(descriptionLabel);
        // Net advance is 68 plus the description height minus SectionGap. When the description is
        // exactly SectionGap tall, y moves by 68; each extra measured pixel pushes the next
        // section down by one more.
        y += 68 + descriptionHeight - SectionGap;
    }

    /// <summary>
    /// Maps canonical section keys, not display text, to helper copy. Keys absent here produce an
    /// empty string.
    /// </summary>
    private static string SectionDescription(string sectionKey) => sectionKey switch
    {
        "general" => "Appearance and application-wide preferences.",
        "capture" => "Capture behavior, selector feedback, and scrolling limits.",
        "recording" => "Recording capture, audio, cursor, and rendered-copy defaults.",
        "export" => "Default image format, scale, quality, and naming.",
        "quick-access" => "Choose how the post-capture action panel behaves and where it appears.",
        "history" => "Control local capture retention and storage limits.",
        "ocr" => "Provider, local model storage, language, and clipboard behavior for text recognition.",
        "auto-captions" => "Speech model and language for automatic captions in the video editor.",
        "automation" => "Let AI apps like Claude and Codex take screenshots and record demos with GaldaVio Pro.",
        "shortcuts" => "Global keyboard shortcuts for capture and OCR actions.",
        "about-diagnostics" => "Version information, local logs, and privacy-safe diagnostic export.",
        _ => string.Empty
    };

    /// <summary>
    /// Reads the key AddSection stored, e.g. Name "settings-section:ocr" gives "ocr"; a label
    /// without that prefix falls back to its lowercased Text.
    /// </summary>
    private static string GetSettingsSectionKey(Label section)
        => section.Name.StartsWith("settings-section:", StringComparison.Ordinal)
            ? section.Name[("settings-section:".Length)..]
            : section.Text.ToLowerInvariant();

    /// <summary>
    /// Sidebar sort rank for a section key. Any key not listed ranks 100, placing it after all
    /// eleven known sections.
    /// </summary>
    private static int SettingsNavigationOrder(string sectionKey) => sectionKey switch
    {
        "general" => 0,
        "capture" => 1,
        "recording" => 2,
        "export" => 3,
        "quick-access" => 4,
        "history" => 5,
        "ocr" => 6,
        "auto-captions" => 7,
        "automation" => 8,
        "shortcuts" => 9,
        "about-diagnostics" => 10,
        _ => 100
    };
    /// <summary>
    /// async void, so any exception must be caught here; nothing awaits this call.
    /// </summary>
    private async void OpenDiagnosticsFolder()
    {
        try
        {
            // Directory creation and the shell launch run off the UI thread. The lifetime token
            // only prevents the work from starting once the form is shutting down.
            await Task.Run(() =>
            {
                var path = new AppPaths().DiagnosticsDirectory;
                // Creating the directory first means Explorer opens an existing folder even on
                // first use.
                Directory.CreateDirectory(path);
                // The path is wrapped in quotes so a folder path with spaces reaches Explorer as
                // one argument.
                using var process = Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
            }, _lifetime.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            // The failure is recorded even when the form is already gone, but the dialog is only
            // shown on a live form.
            UiWorkJournal.Report("diagnostics-folder", error);
            if (IsDisposed) return;
            AppDialog.Show(this, _theme, "Diagnostics folder unavailable", error.Message, kind: AppDialogKind.Warning);
        }
    }

    /// <summary>
    /// Creates window handles for every control on hidden pages in small timed batches, so
    /// switching to a page later finds its handles ready without one long stall now.
    /// </summary>
    private void StartHiddenSectionHandlePrewarm()
    {
        var pending = new Queue<Control>();
        foreach (var page in _sectionScrollHosts.Values)
        {
            // Only hidden pages are queued; the visible page already has handles from being shown.
            if (page.Visible) continue;
            EnqueueControlTree(page, pending);
        }
        if (pending.Count == 0) return;
        // Every 25 ms tick handles at most 12 controls, spreading the cost across many short
        // message-loop turns.
        _handlePrewarmTimer = new System.Windows.Forms.Timer { Interval = 25 };
        _handlePrewarmTimer.Tick += (_, _) =>
        {
            for (var count = 0; count < 12 && pending.Count > 0; count++)
            {
                var control = pending.Dequeue();
                // A control may have been disposed, or had its handle created by other activity,
                // since it was queued, so both cases are skipped.
                if (control.IsDisposed || control.IsHandleCreated) continue;
                // Reading Handle is what forces WinForms to create the native window; the value
                // itself is discarded.
                _ = control.Handle;
            }
            // The timer stops itself once the queue drains, so ticks end after the last batch.
            if (pending.Count == 0) _handlePrewarmTimer.Stop();
        };
        _handlePrewarmTimer.Start();
    }

    /// <summary>
    /// Pre-order walk: each parent is queued before its children, so parent handles exist when
    /// child handles are made.
    /// </summary>
    private static void EnqueueControlTree(Control root, Queue<Control> queue)
    {
        queue.Enqueue(root);
        foreach (Control child in root.Controls) EnqueueControlTree(child, queue);
    }

    /// <summary>
    /// Falls back to "general" both when no initial section was requested and when the requested
    /// key has no page.
    /// </summary>
    private void ScrollToInitialSection()
    {
        var key = string.IsNullOrWhiteSpace(_initialSection) ? "general" : _initialSection;
        if (!_sectionScrollHosts.ContainsKey(key)) key = "general";
        SelectSettingsSection(key);
    }

    /// <summary>
    /// Themes every descendant of root but not root itself. Each control's font is set before its
    /// colours, and the standard theme is used only when the custom theme did not handle the
    /// control.
    /// </summary>
    private void ApplyThemeRecursive(Control root, Button? primaryButton = null)
    {
        foreach (Control control in root.Controls)
        {
            ApplySettingsControlFont(control);
            if (!ApplyCustomSettingsTheme(control))
                ApplyStandardSettingsTheme(control, primaryButton);
            // Composite number and text fields are not descended into; their inner children are
            // left to the composite's own painting.
            if (control.HasChildren && control is not ModernNumberBox and not ModernTextField)
                ApplyThemeRecursive(control, primaryButton);
        }
    }

    /// <summary>
    /// Cases are tested from top to bottom and only the first matching case runs, so a control
    /// matching several cases only gets the earlier one.
    /// </summary>
    private void ApplyStandardSettingsTheme(Control control, Button? primaryButton)
    {
        switch (control)
        {
            case Label label:
                // Labels take their parent's background so they blend into cards and panels; a
                // label with no parent uses PanelBottom.
                label.BackColor = label.Parent?.BackColor ?? _theme.PanelBottom;
                label.ForeColor = SettingsLabelColor(label);
                break;
            case TextBox textBox:
                textBox.BackColor = _theme.Input;
                textBox.ForeColor = _theme.Text;
                textBox.BorderStyle = BorderStyle.FixedSingle;
                break;
            case ComboBox comboBox:
                comboBox.BackColor = _theme.Input;
                comboBox.ForeColor = _theme.Text;
                comboBox.FlatStyle = FlatStyle.Flat;
                break;
            case NumericUpDown numberBox:
                numberBox.BackColor = _theme.Input;
                numberBox.ForeColor = _theme.Text;
                break;
            case CheckBox checkBox:
                checkBox.BackColor = _theme.PanelBottom;
                checkBox.ForeColor = _theme.Text;
                break;
            case Button button:
                button.FlatStyle = FlatStyle.Flat;
                button.UseVisualStyleBackColor = false;
                // Only the button passed in as primaryButton gets the accent fill, text, border
                // and hover colours; every other button uses the neutral button palette.
                button.BackColor = ReferenceEquals(button, primaryButton) ? _theme.AccentFill : _theme.Button;
                button.ForeColor = ReferenceEquals(button, primaryButton) ? _theme.AccentText : _theme.Text;
                button.FlatAppearance.BorderColor = ReferenceEquals(button, primaryButton) ? _theme.AccentFill : _theme.BorderControl;
                button.FlatAppearance.MouseOverBackColor = ReferenceEquals(button, primaryButton) ? _theme.AccentHover : _theme.ButtonHover;
                break;
            case ModernChoice choice:
                choice.BackColor = _theme.Input;
                choice.ForeColor = _theme.Text;
                choice.BorderColor = _theme.InputOutline;
                choice.FocusBorderColor = _theme.FocusRing;
                choice.SelectionColor = _theme.AccentSubtle;
                choice.PopupBackColor = _theme.PanelBottom;
                choice.PopupForeColor = _theme.Text;
                break;
            case ModernNumberBox numberBox:
                numberBox.BackColor = _theme.Input;
                numberBox.ForeColor = _theme.Text;
                numberBox.BorderColor = _theme.InputOutline;
                numberBox.FocusBorderColor = _theme.FocusRing;
                break;
            case ModernToggle toggle:
                // Toggles, like labels, inherit the parent background, which keeps them flush with
                // the card they sit on.
                toggle.BackColor = toggle.Parent?.BackColor ?? _theme.PanelBottom;
                toggle.ForeColor = _theme.Text;
                toggle.TrackOffColor = _theme.BorderControl;
                toggle.TrackOnColor = _theme.AccentFill;
                toggle.FocusBorderColor = _theme.FocusRing;
                break;
            case ModernTextField field:
                field.BackColor = _theme.Input;
                field.ForeColor = _theme.Text;
                // The field held in _invalidShortcutField gets the danger border, so re-applying
                // the theme keeps showing which shortcut is invalid.
                field.BorderColor = ReferenceEquals(field, _invalidShortcutField) ? _theme.StatusDanger : _theme.BorderControl;
                field.FocusBorderColor = _theme.FocusRing;
                break;
        }
    }

    /// <summary>
    /// Returns true when the control was fully themed here, which tells ApplyThemeRecursive to skip
    /// the standard theme. Most of these types theme themselves through their own ApplyTheme.
    /// </summary>
    private bool ApplyCustomSettingsTheme(Control control)
    {
        switch (control)
        {
            case ModernSlider slider:
                // Sliders paint on the card colour rather than inheriting their parent's
                // background.
                slider.BackColor = _theme.Card;
                slider.TrackColor = _theme.BorderControl;
                slider.FillColor = _theme.AccentFill;
                slider.ThumbColor = _theme.Text;
                slider.FocusRingColor = _theme.FocusRing;
                return true;
            case ThemePickerGrid grid:
                grid.ApplyTheme(_theme);
                return true;
            case SettingsSectionCard card:
                card.ApplyTheme(_theme);
                return true;
            case SettingsSectionFrame frame:
                frame.ApplyTheme(_theme);
                return true;
            case SettingsNavigationButton navButton:
                navButton.ApplyTheme(_theme);
                return true;
            case SettingsDivider divider:
                divider.ApplyTheme(_theme);
                return true;
            case ModernActionButton action:
                action.ApplyTheme(_theme);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Picks a font from the control's Tag first and its type second, stopping at the first rule
    /// that matches. A control matching no rule keeps its current font.
    /// </summary>
    private static void ApplySettingsControlFont(Control control)
    {
        if (control.Tag as string == "settings-section")
        {
            control.Font = AppTypography.CreatePageTitle();
            return;
        }
        if (control.Tag as string == "settings-description")
        {
            control.Font = AppTypography.Create(HelperSize, UiFontWeight.Regular, GraphicsUnit.Point, UiFontRole.Body);
            return;
        }
        if (control.Tag as string == "settings-group")
        {
            control.Font = AppTypography.CreateHeading(10.5f, GraphicsUnit.Point);
            return;
        }
        if (control.Tag as string == "settings-shell-title")
        {
            control.Font = AppTypography.CreatePageTitle();
            return;
        }
        if (control is SettingsNavigationButton)
        {
            control.Font = AppTypography.CreateCommand(9f, GraphicsUnit.Point);
            return;
        }
        if (control.Tag as string == "settings-compact-action")
        {
            control.Font = AppTypography.CreateCommand(9f, GraphicsUnit.Point);
            return;
        }
        if (control is ModernActionButton)
        {
            control.Font = AppTypography.CreateCommand(9f, GraphicsUnit.Point);
            return;
        }
        if (control is ThemePickerGrid)
        {
            control.Font = AppTypography.CreateChoice(9.75f, GraphicsUnit.Point);
            return;
        }
        if (control is ModernChoice)
        {
            control.Font = AppTypography.CreateChoice(9.75f, GraphicsUnit.Point);
            return;
        }
        if (control is ModernToggle)
        {
            control.Font = AppTypography.CreateLabel(9f, GraphicsUnit.Point);
        }
    }

    /// <summary>
    /// Builds a choice control already coloured like ApplyStandardSettingsTheme's ModernChoice
    /// case, so it looks right before a full theme pass runs.
    /// </summary>
    private ModernChoice CreateChoice(int left, int top, int width) => new()
    {
        Left = left, Top = top, Width = width, Height = RowHeight,
        BackColor = _theme.Input,
        ForeColor = _theme.Text,
        BorderColor = _theme.InputOutline,
        FocusBorderColor = _theme.FocusRing,
        SelectionColor = _theme.AccentSubtle,
        PopupBackColor = _theme.PanelBottom,
        PopupForeColor = _theme.Text,
        Font = AppTypography.CreateChoice(9.75f, GraphicsUnit.Point)
    };

    /// <summary>
    /// Increment defaults to 1. The inner children lose their tab stops, so keyboard Tab lands on
    /// the number box as a single stop.
    /// </summary>
    private ModernNumberBox CreateNumber(int left, int top, int width, decimal minimum, decimal maximum, decimal value, decimal increment = 1)
    {
        var number = new ModernNumberBox
        {
            Left = left, Top = top, Width = width, Height = RowHeight,
            Minimum = minimum, Maximum = maximum, Increment = increment, Value = value,
            BackColor = _theme.Input,
            ForeColor = _theme.Text,
            BorderColor = _theme.InputOutline,
            FocusBorderColor = _theme.FocusRing,
            Font = AppTypography.Create(9f, UiFontWeight.Regular, GraphicsUnit.Point, UiFontRole.Body)
        };
        RemoveCompositeChildTabStops(number);
        return number;
    }

    /// <summary>
    /// Height is fixed at 28 rather than RowHeight. The white thumb colour is set only here,
    /// because the standard theme pass does not touch ThumbColor.
    /// </summary>
    private ModernToggle CreateToggle(string text, int left, int top, int width, bool value) => new()
    {
        Left = left, Top = top, Width = width, Height = 28,
        Text = text, Checked = value,
        BackColor = _theme.PanelBottom,
        ForeColor = _theme.Text,
        TrackOffColor = _theme.BorderControl,
        TrackOnColor = _theme.AccentFill,
        FocusBorderColor = _theme.FocusRing,
        ThumbColor = Color.White,
        Font = AppTypography.CreateLabel(9f, GraphicsUnit.Point)
    };

    /// <summary>
    /// Colours match the standard theme's ModernTextField case for a valid field; the danger border
    /// is applied only during a theme pass.
    /// </summary>
    private ModernTextField CreateTextField(int left, int top, int width, string text)
    {
        var field = new ModernTextField { Left = left, Top = top, Width = width, Height = RowHeight, Text = text };
        field.BackColor = _theme.Input;
        field.ForeColor = _theme.Text;
        field.BorderColor = _theme.InputOutline;
        field.FocusBorderColor = _theme.FocusRing;
        field.Font = AppTypography.Create(9f, UiFontWeight.Regular, GraphicsUnit.Point, UiFontRole.Body);
        RemoveCompositeChildTabStops(field);
        return field;
    }

    /// <summary>
    /// Only direct children are changed; deeper descendants keep their TabStop values.
    /// </summary>
    private static void RemoveCompositeChildTabStops(Control composite)
    {
        foreach (Control child in composite.Controls)
            child.TabStop = false;
    }

    /// <summary>
    /// Runs three discoveries in parallel on the thread pool, then rebuilds the dependent choices
    /// on the UI thread. A cancelled or failed run leaves the existing items in place, except that
    /// a failure changes the model status text.
    /// </summary>
    private async Task DiscoverOptionsAsync()
    {
        var token = _lifetime.Token;
        try
        {
            var endpointsTask = Task.Run(WasapiAudioDeviceCatalog.EnumerateActive, token);
            var languagesTask = Task.Run(WindowsCapturedTextAnalyzer.GetAvailableLanguageOptions, token);
            var modelsTask = Task.Run(BuildRapidOcrModelStatusText, token);
            // Waiting on all three before touching any control keeps the UI update to a single
            // pass after the slowest task finishes.
            await Task.WhenAll(endpointsTask, languagesTask, modelsTask);
            // The form may have been closed while the tasks ran, so no controls are touched after
            // that.
            if (IsDisposed || _closingSettings) return;

            // Current selections are captured before the items are cleared, so they can be
            // selected again in the rebuilt lists.
            var previousLanguage = (SelectedChoiceItem(_ocrLanguage) as OcrLanguageOption)?.LanguageTag ?? "auto";
            var previousMicrophone = SelectedRecordingAudioDeviceId(_recordingMicrophoneDevice);
            var previousSystemAudio = SelectedRecordingAudioDeviceId(_recordingSystemAudioDevice);
            // Marks the span in which selections change programmatically; the finally clears it
            // even if a step throws.
            _discoveringOptions = true;
            try
            {
                // endpointsTask has already completed, so awaiting it here and again below returns
                // the same list without waiting.
                PopulateRecordingAudioChoice(
                    _recordingMicrophoneDevice,
                    await endpointsTask,
                    WasapiAudioSourceKind.Microphone,
                    previousMicrophone,
                    "Default microphone");
                PopulateRecordingAudioChoice(
                    _recordingSystemAudioDevice,
                    await endpointsTask,
                    WasapiAudioSourceKind.SystemLoopback,
                    previousSystemAudio,
                    "Default system output");
                _ocrLanguage.Items.Clear();
                // "auto" always sits at index 0, ahead of the discovered languages.
                _ocrLanguage.Items.Add(new OcrLanguageOption("auto", "Automatic (Windows profile)"));
                var options = await languagesTask;
                foreach (var option in options) _ocrLanguage.Items.Add(option);
                var selected = FindOcrLanguageIndex(previousLanguage);
                // A result of 0 for a tag other than auto is taken as not found. For example, a
                // saved "de-DE" that is no longer installed is appended as "de-DE (not currently
                // installed)" and selected, rather than silently switching to automatic.
                if (selected == 0 && !previousLanguage.Equals("auto", StringComparison.OrdinalIgnoreCase))
                {
                    _ocrLanguage.Items.Add(new OcrLanguageOption(previousLanguage, $"{previousLanguage} (not currently installed)"));
                    selected = _ocrLanguage.Items.Count - 1;
                }
                _ocrLanguage.SelectedIndex = selected;
                _rapidOcrModelStatus.Text = await modelsTask;
            }
            finally { _discoveringOptions = false; }
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            // Any failure is reported, and the status label then shows a fixed message instead of
            // model details.
            UiWorkJournal.Report("settings-discovery", error);
            if (!IsDisposed)
                _rapidOcrModelStatus.Text = "Optional model discovery unavailable.";
        }
    }

    /// <summary>
    /// Prefixes the model store's inspection message. Both callers run it on the thread pool.
    /// </summary>
    private string BuildRapidOcrModelStatusText()
    {
        var status = _rapidOcrModelStore.Inspect();
        return "Optional RapidOCR models: " + status.Message;
    }

    /// <summary>
    /// async void like OpenDiagnosticsFolder, so every exception is handled inside the method.
    /// </summary>
    private async void OpenRapidOcrModelFolder()
    {
        try
        {
            var message = await Task.Run(() =>
            {
                var path = _rapidOcrModelStore.EnsureStorageDirectory();
                using var process = Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
                // The status is recomputed after the storage directory is ensured, so the label
                // reflects the folder as it now exists.
                return BuildRapidOcrModelStatusText();
            }, _lifetime.Token);
            // The text is assigned after the await, back on the UI thread, and only if the form
            // still exists.
            if (!IsDisposed) _rapidOcrModelStatus.Text = message;
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            UiWorkJournal.Report("ocr-model-folder", error);
            if (IsDisposed) return;
            AppDialog.Show(this, _theme, "OCR model storage unavailable", error.Message, kind: AppDialogKind.Warning);
        }
    }

    /// <summary>
    /// Returns the first index whose item equals value by object Equals, or -1 when none does. The
    /// static Equals also accepts null items or values.
    /// </summary>
    private static int FindChoiceIndex(ModernChoice choice, object value)
    {
        for (var index = 0; index < choice.Items.Count; index++)
            if (Equals(choice.Items[index], value))
                return index;
        return -1;
    }

    /// <summary>
    /// Fills both audio choices with only the default entry plus the saved device id.
    /// DiscoverOptionsAsync rebuilds the same choices with enumerated endpoints.
    /// </summary>
    private void PopulateRecordingAudioChoices(AppSettings settings)
    {
        var endpoints = Array.Empty<WasapiAudioEndpoint>();
        PopulateRecordingAudioChoice(_recordingMicrophoneDevice, endpoints, WasapiAudioSourceKind.Microphone,
            settings.RecordingMicrophoneDeviceId, "Default microphone");
        PopulateRecordingAudioChoice(_recordingSystemAudioDevice, endpoints, WasapiAudioSourceKind.SystemLoopback,
            settings.RecordingSystemAudioDeviceId, "Default system output");
    }

    /// <summary>
    /// Index 0 is always the default entry with a null id. Only endpoints of the requested kind are
    /// listed after it, and the system default is marked in its label.
    /// </summary>
    private static void PopulateRecordingAudioChoice(
        ModernChoice choice,
        IReadOnlyList<WasapiAudioEndpoint> endpoints,
        WasapiAudioSourceKind sourceKind,
        string? selectedDeviceId,
        string defaultLabel)
    {
        choice.Items.Clear();
        choice.Items.Add(new RecordingAudioDeviceOption(null, defaultLabel));
        foreach (var endpoint in endpoints.Where(endpoint => endpoint.SourceKind == sourceKind))
        {
            var currentDefault = endpoint.IsDefault ? " (current default)" : string.Empty;
            choice.Items.Add(new RecordingAudioDeviceOption(endpoint.Id, endpoint.FriendlyName + currentDefault));
        }

        var selectedIndex = 0;
        // A null or whitespace saved id selects the default entry. An id not among the endpoints
        // is appended as an unavailable entry, so the setting is kept rather than lost: with two
        // listed devices and a missing saved id, the new entry lands at index 3 and is selected.
        if (!string.IsNullOrWhiteSpace(selectedDeviceId))
        {
            selectedIndex = FindRecordingAudioDeviceIndex(choice, selectedDeviceId);
            if (selectedIndex < 0)
            {
                choice.Items.Add(new RecordingAudioDeviceOption(selectedDeviceId, "Previously selected device (currently unavailable)"));
                selectedIndex = choice.Items.Count - 1;
            }
        }
        choice.SelectedIndex = selectedIndex;
    }

    /// <summary>
    /// Device ids are compared ignoring case. Items that are not audio device options are skipped.
    /// </summary>
    private static int FindRecordingAudioDeviceIndex(ModernChoice choice, string deviceId)
    {
        for (var index = 0; index < choice.Items.Count; index++)
        {
            if (choice.Items[index] is RecordingAudioDeviceOption option
                && string.Equals(option.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
                return index;
        }
        return -1;
    }

    /// <summary>
    /// Both the default entry and the absence of any selection yield null.
    /// </summary>
    private static string? SelectedRecordingAudioDeviceId(ModernChoice choice)
        => SelectedChoiceItem(choice) is RecordingAudioDeviceOption option ? option.DeviceId : null;

    /// <summary>
    /// Guards against SelectedIndex -1 or an index past the end, returning null in either case.
    /// </summary>
    private static object? SelectedChoiceItem(ModernChoice choice)
        => choice.SelectedIndex >= 0 && choice.SelectedIndex < choice.Items.Count
            ? choice.Items[choice.SelectedIndex]
            : null;


    /// <summary>
    /// Display label for a shortcut action. Actions not listed show their enum name unchanged.
    /// </summary>
    private static string FormatAction(HotkeyAction action) => action switch
    {
        HotkeyAction.Fullscreen => "Full screen",
        HotkeyAction.AllDisplays => "All displays",
        HotkeyAction.PreviousArea => "Previous area",
        HotkeyAction.AllInOne => "All-in-one",
        HotkeyAction.SelfTimer => "Self-timer",
        HotkeyAction.Scrolling => "Scrolling capture",
        HotkeyAction.History => "Capture history",
        HotkeyAction.OcrPreserveLines => "OCR — preserve lines",
        HotkeyAction.OcrNormalized => "OCR — normalized text",
        HotkeyAction.RecentCaptures => "Recent captures picker",
        HotkeyAction.PinLastCapture => "Pin last capture",
        HotkeyAction.PinClipboard => "Pin clipboard (image or text)",
        HotkeyAction.Record => "Record video",
        _ => action.ToString()
    };


    /// <summary>
    /// Speech language tags with display labels, with "auto" first as the detect-automatically
    /// entry.
    /// </summary>
    private static readonly (string Tag, string Label)[] SpeechLanguages =
    [
        ("auto", "Auto-detect"), ("en", "English"), ("es", "Spanish"), ("fr", "French"),
        ("de", "German"), ("it", "Italian"), ("pt", "Portuguese"), ("nl", "Dutch"),
        ("pl", "Polish"), ("tr", "Turkish"), ("ru", "Russian"), ("uk", "Ukrainian"),
        ("ar", "Arabic"), ("hi", "Hindi"), ("ja", "Japanese"), ("ko", "Korean"),
        ("zh", "Chinese")
    ];

    /// <summary>
    /// Agent client kinds paired with their display labels.
    /// </summary>
    private static readonly (global::GaldaVio.Automation.AgentClientKind Kind, string Label)[] AgentApps =
    [
        (global::GaldaVio.Automation.AgentClientKind.ClaudeDesktop, "Claude Desktop"),
        (global::GaldaVio.Automation.AgentClientKind.ClaudeCode, "Claude Code"),
        (global::GaldaVio.Automation.AgentClientKind.Codex, "Codex")
    ];
}
