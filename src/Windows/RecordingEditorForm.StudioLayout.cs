using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

/// <summary>
/// The studio shell: the root grid that stacks the title bar, the look bar, the preview, the
/// transport row and the timeline, and the small pieces the other parts of the editor call on it
/// (icon buttons, the Add menu, the tool-mode hint over the preview, row visibility of the long
/// inspector cards, the editing switch and the playback frame tick).
/// </summary>
internal sealed partial class RecordingEditorForm
{
    private const int StudioRootTitleRow = 0;
    private const int StudioRootLookRow = 1;
    private const int StudioRootTransportRow = 3;
    private const int StudioRootTimelineRow = 4;
    private const int StudioInitialTimelineHeightDip = 200;

    private Color AccentStart => _theme.Accent;

    private Color AccentEnd => _theme.AccentHover;

    /// <summary>
    /// Builds the studio: title bar (file name, details, More, keep-original and Export), the look
    /// chips, the preview stage, the transport row and the timeline panel, then the inspector
    /// cards that open in the settings popover.
    /// </summary>
    private void BuildStudioEditorLayout(ModernTextLabel title, ModernTextLabel metadata)
    {
        SuspendLayout();
        TableLayoutPanel root = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            BackColor = _theme.ShellBottom,
            AccessibleName = "Recording editor",
        };
        root.SetThemeRole(RecordingThemeRole.ShellBottom);
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, StudioPx(StudioTitleBarHeightDip)));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, StudioPx(StudioLookBarHeight)));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, StudioPx(StudioTransportRowHeightDip)));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, StudioPx(StudioInitialTimelineHeightDip)));
        _studioRoot = root;

        root.Controls.Add(BuildStudioTitleBar(title, metadata), 0, StudioRootTitleRow);
        root.Controls.Add(BuildStudioLookBar(), 0, StudioRootLookRow);
        root.Controls.Add(BuildStudioPreviewHost(), 0, 2);
        root.Controls.Add(BuildStudioTransport(), 0, StudioRootTransportRow);
        root.Controls.Add(BuildStudioTimelinePanel(), 0, StudioRootTimelineRow);
        Controls.Add(root);
        BuildStudioInspector();

        StudioMetrics(() =>
        {
            root.RowStyles[StudioRootTitleRow].Height = StudioPx(StudioTitleBarHeightDip);
            root.RowStyles[StudioRootLookRow].Height = StudioPx(StudioLookBarHeight);
            root.RowStyles[StudioRootTransportRow].Height = StudioPx(StudioTransportRowHeightDip);
            QueueStudioTimelineCellHeight();
        });
        // The timeline row is capped at half the editor, so a resize of the editor can move it.
        root.SizeChanged += (_, _) => QueueStudioTimelineCellHeight();
        ResumeLayout(true);
        UpdateStudioTimelineCellHeight();
        RefreshRecordingHistoryActions();
        RefreshStudioModeIndicator();
    }

    private Panel BuildStudioTitleBar(ModernTextLabel title, ModernTextLabel metadata)
    {
        Panel bar = new()
        {
            Dock = DockStyle.Fill,
            BackColor = _theme.PanelBottom,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            AccessibleName = "Recording",
        };
        bar.SetThemeRole(RecordingThemeRole.PanelBottom);
        _studioTitleBar = bar;
        _studioTitle = title;
        title.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        metadata.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        ModernActionButton more = _studioMoreButton = CreateStudioIconButton(
            GaldaVioIcon.More, "More", "Project and file actions", "Save, save as, open a project or open the recording folder.");
        more.Click += (_, _) => ShowStudioMoreMenu(more);
        bar.Controls.Add(title);
        bar.Controls.Add(metadata);
        bar.Controls.Add(more);
        bar.Controls.Add(_export);
        bar.Controls.Add(_save);

        void Arrange()
        {
            int gap = StudioPx(8);
            int height = Math.Max(1, bar.ClientSize.Height);
            int buttonHeight = StudioPx(32);
            int top = (height - buttonHeight) / 2;
            int right = bar.ClientSize.Width - StudioPx(StudioGutterDip + 4);
            _save.SetBounds(right - StudioPx(132), top, StudioPx(132), buttonHeight);
            right = _save.Left - gap;
            _export.SetBounds(right - StudioPx(150), top, StudioPx(150), buttonHeight);
            right = _export.Left - gap;
            more.SetBounds(right - buttonHeight, top, buttonHeight, buttonHeight);
            right = more.Left - gap;
            int left = StudioPx(StudioGutterDip + 8);
            int textWidth = Math.Max(1, right - left);
            // The file name and the details share one line: the name takes what it needs, up to
            // half the room, and the details take the rest.
            int titleWidth = Math.Min(textWidth / 2,
                TextRenderer.MeasureText(title.Text, title.Font).Width + StudioPx(8));
            title.SetBounds(left, (height - StudioPx(26)) / 2, Math.Max(1, titleWidth), StudioPx(26));
            metadata.SetBounds(title.Right + gap, (height - StudioPx(FilterCaptionHeightDip)) / 2,
                Math.Max(1, right - title.Right - gap), StudioPx(FilterCaptionHeightDip));
        }

        bar.Resize += (_, _) => Arrange();
        StudioMetrics(Arrange);
        return bar;
    }

    private Control BuildStudioPreviewHost()
    {
        RecordingEditorPreviewHost host = new()
        {
            Dock = DockStyle.Fill,
            BackColor = _theme.CanvasTop,
            Margin = StudioPad(StudioGutterDip, 0, StudioGutterDip, 0),
            Padding = StudioPad(StudioGutterDip),
            AccessibleName = "Video preview",
        };
        host.SetThemeRole(RecordingThemeRole.CanvasTop);
        _studioPreviewHost = host;
        _preview.Anchor = AnchorStyles.None;
        _preview.Dock = DockStyle.None;
        host.Controls.Add(_preview);

        // The hint over the preview names the active tool; a click on it goes back to selecting.
        ModernActionButton mode = _studioModeIndicator = new(_theme)
        {
            Quiet = true,
            Visible = false,
            Margin = Padding.Empty,
            AccessibleName = "Active tool",
            AccessibleDescription = "Click to go back to selecting items.",
        };
        mode.Click += (_, _) => SetStudioToolMode(RecordingEditorToolMode.Select);
        host.Controls.Add(mode);

        host.Resize += (_, _) => LayoutStudioPreviewFrame(host);
        StudioMetrics(() =>
        {
            host.Margin = StudioPad(StudioGutterDip, 0, StudioGutterDip, 0);
            host.Padding = StudioPad(StudioGutterDip);
            LayoutStudioPreviewFrame(host);
        });
        return host;
    }

    private Panel BuildStudioTransport()
    {
        Panel row = new()
        {
            Dock = DockStyle.Fill,
            BackColor = _theme.ShellBottom,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            AccessibleName = "Playback",
            AccessibleRole = AccessibleRole.ToolBar,
        };
        row.SetThemeRole(RecordingThemeRole.ShellBottom);
        _studioTransport = row;

        _studioTotalTime = new ModernTextLabel
        {
            Text = "/ " + FormatTime(ProjectDuration100Nanoseconds()),
            ForeColor = _theme.MutedText,
            BackColor = _theme.ShellBottom,
            Font = CreateRecordingSecondaryFont(),
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true,
            AccessibleName = "Video length",
        };
        RecordingThemeRoles.SetThemeRole(_studioTotalTime, RecordingThemeRole.ShellBottom, RecordingThemeRole.MutedText);
        _position.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        _position.BackColor = _theme.ShellBottom;
        RecordingThemeRoles.SetThemeRole(_position, RecordingThemeRole.ShellBottom, RecordingThemeRole.MutedText);

        _previousEdit = CreateStudioIconButton(GaldaVioIcon.Previous, "Previous edit", "Jump to the previous edit", "Move the playhead to the previous edit point.");
        _previousEdit.Click += (_, _) => SeekStudioAdjacentEditBoundary(forward: false);
        _playPause = new RecordingPlaybackButton(_theme) { AccessibleName = "Play or pause" };
        _playPause.Click += (_, _) => TogglePlayback();
        _nextEdit = CreateStudioIconButton(GaldaVioIcon.Next, "Next edit", "Jump to the next edit", "Move the playhead to the next edit point.");
        _nextEdit.Click += (_, _) => SeekStudioAdjacentEditBoundary(forward: true);
        _studioUndo = CreateStudioIconButton(GaldaVioIcon.Undo, "Undo", "Undo the last edit", "Shortcut Ctrl+Z.");
        _studioUndo.Click += (_, _) => UndoRecordingEdit();
        _studioRedo = CreateStudioIconButton(GaldaVioIcon.Redo, "Redo", "Redo the last undone edit", "Shortcut Ctrl+Y.");
        _studioRedo.Click += (_, _) => RedoRecordingEdit();
        RecordingEditorStatusToast toast = CreateStatusToast();
        // The status label is not shown itself: its text rides the toast, and screen readers
        // still read it through the label's accessibility name.
        _status.Visible = false;

        row.Controls.AddRange([_position, _studioTotalTime, _previousEdit, _playPause, _nextEdit, toast, _studioUndo, _studioRedo, _status]);

        void Arrange()
        {
            int height = Math.Max(1, row.ClientSize.Height);
            int icon = StudioPx(32);
            int play = StudioPx(40);
            int gap = StudioPx(6);
            int left = StudioPx(StudioGutterDip + 8);
            int timeWidth = StudioPx(_studioTransportTimeWidthDip);
            _position.SetBounds(left, (height - StudioPx(20)) / 2, timeWidth, StudioPx(20));
            _studioTotalTime.SetBounds(_position.Right + StudioPx(4), (height - StudioPx(20)) / 2, timeWidth + StudioPx(12), StudioPx(20));

            int center = row.ClientSize.Width / 2;
            _playPause.SetBounds(center - play / 2, (height - play) / 2, play, play);
            _previousEdit.SetBounds(_playPause.Left - gap - icon, (height - icon) / 2, icon, icon);
            _nextEdit.SetBounds(_playPause.Right + gap, (height - icon) / 2, icon, icon);

            int right = row.ClientSize.Width - StudioPx(StudioGutterDip + 8);
            _studioRedo.SetBounds(right - icon, (height - icon) / 2, icon, icon);
            _studioUndo.SetBounds(_studioRedo.Left - gap - icon, (height - icon) / 2, icon, icon);
            int toastLeft = _nextEdit.Right + StudioPx(16);
            int toastRight = _studioUndo.Left - StudioPx(16);
            toast.SetBounds(toastLeft, (height - StudioPx(32)) / 2, Math.Max(1, toastRight - toastLeft), StudioPx(32));
        }

        row.Resize += (_, _) => Arrange();
        StudioMetrics(Arrange);
        return row;
    }

    /// <summary>A square, quiet button showing only an icon, with its name as tooltip.</summary>
    private ModernActionButton CreateStudioIconButton(GaldaVioIcon icon, string toolTip, string accessibleName, string? description = null)
    {
        ModernActionButton button = new(_theme)
        {
            Icon = icon,
            Quiet = true,
            Margin = Padding.Empty,
            Width = StudioPx(32),
            Height = StudioPx(32),
            AccessibleName = accessibleName,
            AccessibleDescription = description ?? accessibleName,
        };
        EnsureStudioToolTip().SetToolTip(button, toolTip);
        return button;
    }

    /// <summary>The Add menu: each entry adds an item at the playhead or opens the tool or card that adds it.</summary>
    private void ShowStudioAddMenu(Control anchor)
    {
        ContextMenuStrip menu = _studioAddMenu;
        ClearStudioMenu(menu);
        bool editable = _recordingEditingEnabled;
        void Add(string text, GaldaVioIcon icon, Action action, bool enabled = true) =>
            AddStudioLaneMenuItem(menu.Items, text, icon, action).Enabled = editable && enabled;

        Add("Zoom", GaldaVioIcon.Zoom, () => AddStudioZoomFromTrack(CurrentStudioTimestamp()));
        Add("Text box", GaldaVioIcon.Text, AddStudioCaptionAtCurrentTime);
        Add("Subtitles", GaldaVioIcon.Captions, () => ShowStudioInspectorCard(_captionInspectorCard));
        menu.Items.Add(new ToolStripSeparator());
        Add("Drawing", GaldaVioIcon.Draw, () => SetStudioToolMode(RecordingEditorToolMode.Draw));
        Add("Highlight", GaldaVioIcon.Highlight, () => SetStudioToolMode(RecordingEditorToolMode.Highlight));
        Add("Blur", GaldaVioIcon.Blur, () => SetStudioToolMode(RecordingEditorToolMode.Blur));
        menu.Items.Add(new ToolStripSeparator());
        Add("Transition", GaldaVioIcon.Transition, () =>
        {
            SetStudioToolMode(RecordingEditorToolMode.Transition);
            ShowStudioInspectorCard(_transitionInspectorCard);
        });
        Add("Intro", GaldaVioIcon.Intro, AddOrSelectStudioIntro);
        Add("Webcam", GaldaVioIcon.Camera, () => ShowStudioInspectorCard(_webcamInspectorCard), _studioHasWebcamTrack != false);
        Add("Shortcut badges", GaldaVioIcon.Keyboard, () => ShowStudioInspectorCard(_shortcutInspectorCard));
        Add("Smart redact", GaldaVioIcon.SmartRedact, () => ShowStudioInspectorCard(_redactionInspectorCard));
        GaldaVioMenuStyle.Apply(menu, _theme, _studioMenuChoiceFont);
        menu.Show(anchor, new Point(0, anchor.Height + StudioPx(4)));
    }

    /// <summary>
    /// Shows the active tool's hint over the preview, or hides it while selecting. The width
    /// follows the hint so LayoutStudioPreviewFrame can centre it.
    /// </summary>
    private void RefreshStudioModeIndicator()
    {
        if (_studioModeIndicator is not { } indicator)
        {
            return;
        }

        string? hint = _editingZoomFocus ? null : _studioToolMode switch
        {
            RecordingEditorToolMode.Zoom => ResolveStudioZoomToolHint(),
            RecordingEditorToolMode.Draw => "Drag on the video to draw",
            RecordingEditorToolMode.Highlight => "Drag on the video to highlight",
            RecordingEditorToolMode.Blur => "Drag on the video to blur",
            RecordingEditorToolMode.Transition => "Drag a style onto a highlighted cut",
            RecordingEditorToolMode.Caption => "Click on the video to add a text box",
            _ => null,
        };
        if (hint is null)
        {
            indicator.Visible = false;
            return;
        }

        indicator.Text = hint + " · Esc";
        indicator.AccessibleName = hint;
        _studioModeIndicatorWidthDip = Math.Max(120,
            TextRenderer.MeasureText(indicator.Text, indicator.Font).Width * 96 / Math.Max(96, DeviceDpi) + 32);
        indicator.Enabled = _recordingEditingEnabled;
        indicator.Visible = true;
        if (_studioPreviewHost is { } host)
        {
            LayoutStudioPreviewFrame(host);
        }
    }

    private bool HasStudioTimelineSelection() =>
        _studioSelection is not null || _selectedSubtitleCueId is not null;

    /// <summary>
    /// Turns every editing control on or off together, for example while an export holds the
    /// project; playback and the view controls stay usable.
    /// </summary>
    private void SetStudioEditingEnabled(bool enabled)
    {
        if (_recordingEditingEnabled == enabled)
        {
            return;
        }

        _recordingEditingEnabled = enabled;
        if (!enabled)
        {
            SetStudioCutToolActive(false);
            SetStudioToolMode(RecordingEditorToolMode.Select);
        }

        SetStudioChromeEnabled(enabled);
        SetStudioSnapEnabled(enabled);
        SetStudioTilt3DEnabled(enabled);
        SetStudioTransitionGalleryEnabled(enabled);
        SetStudioFiltersEnabled(enabled);
        SetStudioCursorEditorsEnabled(enabled);
        SetStudioCanvasEditorsEnabled(enabled);
        SetStudioWebcamEnabled(enabled);
        SetStudioShortcutEditorsEnabled(enabled);
        foreach (Control control in new Control?[] { _cutTimeline, _splitTimeline, _deleteTimeline }.OfType<Control>())
        {
            control.Enabled = enabled;
        }
        RefreshRecordingHistoryActions();
        RefreshStudioSubtitlesInspector();
        RefreshStudioModeIndicator();
    }

    /// <summary>
    /// Fills the In, Hold and Out boxes and the readout from the zoom's resolved phases. Automatic
    /// zooms show their timing but only manual ones can be edited.
    /// </summary>
    private void RefreshStudioZoomPhaseControls(RecordingCameraSegment segment)
    {
        if (_zoomInDuration == null || _zoomHoldDuration == null || _zoomOutDuration == null ||
            _zoomPhaseReadout == null || _replayZoom == null)
        {
            return;
        }

        if (!TryResolveStudioZoomPhases(segment, out StudioZoomPhaseDescriptor phases))
        {
            SetStudioZoomPhaseControlsUnavailable();
            return;
        }

        SetStudioPhaseBox(_zoomInDuration, phases.InDuration100Nanoseconds);
        SetStudioPhaseBox(_zoomHoldDuration, phases.HoldDuration100Nanoseconds);
        SetStudioPhaseBox(_zoomOutDuration, phases.OutDuration100Nanoseconds);
        bool editable = segment.IsManual && _recordingEditingEnabled;
        _zoomInDuration.Enabled = editable;
        _zoomHoldDuration.Enabled = editable;
        _zoomOutDuration.Enabled = editable && phases.ResetKeyframeId is not null;
        _zoomPhaseReadout.Text =
            $"In {FormatTime(phases.InDuration100Nanoseconds)} → Hold {FormatTime(phases.HoldDuration100Nanoseconds)} → Out {FormatTime(phases.OutDuration100Nanoseconds)}";
        _replayZoom.Enabled = true;

        static void SetStudioPhaseBox(ModernNumberBox box, long duration100Nanoseconds)
        {
            decimal seconds = Math.Round(duration100Nanoseconds / 10_000_000m, box.DecimalPlaces, MidpointRounding.AwayFromZero);
            box.Value = Math.Clamp(seconds, box.Minimum, box.Maximum);
        }
    }

    /// <summary>Puts the subtitle style controls on the track's current values.</summary>
    private void SyncStudioSubtitleStyleControls(RecordingSubtitleTrack track)
    {
        _subtitleStyleGrid?.SelectId(RecordingSubtitleStylePresets.Resolve(track.StylePresetId).Id);
        if (_subtitlePositionChips is not null)
        {
            _subtitlePositionChips.SelectedIndex = track.Anchor switch { "middle" => 1, "top" => 2, _ => 0 };
        }
        if (_subtitleSizeSlider is not null && !_subtitleSizeSlider.IsDragging)
        {
            _subtitleSizeSlider.Value = Math.Clamp(track.SizePercent, _subtitleSizeSlider.Minimum, _subtitleSizeSlider.Maximum);
            _subtitleSizeValue.Text = $"{_subtitleSizeSlider.Value}%";
        }
        if (_subtitleHighlightChips is not null)
        {
            _subtitleHighlightChips.SelectedIndex = track.ResolvedHighlightMode switch { "color" => 1, "pill" => 2, "pop" => 3, _ => 0 };
        }
        if (_subtitleFontFamily is not null)
        {
            string family = track.FontFamily ?? "Inter";
            int index = -1;
            for (int item = 0; item < _subtitleFontFamily.Items.Count && index < 0; item++)
            {
                string name = RecordingIntroScene.NormalizeFontFamilyName(_subtitleFontFamily.Items[item]?.ToString());
                if (string.Equals(name, family, StringComparison.OrdinalIgnoreCase)) index = item;
            }
            _subtitleFontFamily.SelectedIndex = index;
        }
        if (_subtitleLinesChips is not null)
        {
            _subtitleLinesChips.SelectedIndex = Math.Clamp(track.MaxLines, 1, 3) - 1;
        }
        if (_subtitleLineLengthChips is not null)
        {
            // The nearest of the offered line lengths is chosen.
            int nearest = 0;
            for (int index = 1; index < SubtitleLineLengths.Length; index++)
            {
                if (Math.Abs(SubtitleLineLengths[index] - track.MaxCharsPerLine) < Math.Abs(SubtitleLineLengths[nearest] - track.MaxCharsPerLine))
                {
                    nearest = index;
                }
            }
            _subtitleLineLengthChips.SelectedIndex = nearest;
        }
        if (_subtitleBurnIn is not null)
        {
            _subtitleBurnIn.Checked = track.BurnIn;
        }
    }

    /// <summary>
    /// Draws the focus accent under an edit field or field-like button: a gradient line along its
    /// bottom edge, stopping short of the rounded corners.
    /// </summary>
    private void PaintEditFieldUnderlineAccent(Graphics graphics, int left, int top, int right, int bottom, bool focused,
        Color start, Color end, Func<float, float> cornerRadius, bool naturalWeight)
    {
        if (!focused || right - left < 2 || bottom <= top)
        {
            return;
        }

        float scale = DeviceDpi / 96f;
        float weight = naturalWeight ? Math.Max(1f, scale) : Math.Max(2f, 2f * scale);
        float inset = Math.Min((right - left) / 2f - 1f, Math.Max(0f, cornerRadius(scale)));
        float y = bottom - weight / 2f;
        SmoothingMode previous = graphics.SmoothingMode;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using LinearGradientBrush brush = new(new PointF(left, y), new PointF(right, y), start, end);
        using Pen pen = new(brush, weight);
        graphics.DrawLine(pen, left + inset, y, right - inset, y);
        graphics.SmoothingMode = previous;
    }

    /// <summary>Adds one look chip to the look bar; clicking it opens its settings.</summary>
    private void AddChip(StudioLookChipKind kind, string label, GaldaVioIcon? icon)
    {
        StudioLookChip chip = new(_theme, kind, label, icon);
        chip.Click += (_, _) => OpenStudioLookChip(kind);
        _studioLookChips[kind] = chip;
        _studioLookBar.Controls.Add(chip);
    }

    /// <summary>
    /// Renders the Background chip's little swatch of the current video background; it is redrawn
    /// only when the background changed or the palette was switched.
    /// </summary>
    private void RefreshStudioLookSwatch()
    {
        if (!_studioLookChips.TryGetValue(StudioLookChipKind.Background, out StudioLookChip? chip))
        {
            return;
        }

        RecordingBackground background = _state.Background;
        if (chip.Swatch is not null && Equals(_studioLookSwatchBackground, background))
        {
            return;
        }

        _studioLookSwatchBackground = background;
        int width = StudioPx(20), height = StudioPx(14);
        Bitmap swatch = new(width, height, PixelFormat.Format32bppPArgb);
        if (background.IsLegacy)
        {
            using Graphics graphics = Graphics.FromImage(swatch);
            graphics.Clear(DescribeStudioLegacyBackgroundColor(_state.Canvas.Background));
        }
        else if (background.Kind == RecordingBackgroundKind.Transparent)
        {
            using Graphics graphics = Graphics.FromImage(swatch);
            int cell = Math.Max(2, height / 3);
            using SolidBrush light = new(_theme.CheckerLight);
            using SolidBrush dark = new(_theme.CheckerDark);
            for (int y = 0; y < height; y += cell)
            {
                for (int x = 0; x < width; x += cell)
                {
                    graphics.FillRectangle(((x + y) / cell) % 2 == 0 ? light : dark, x, y, cell, cell);
                }
            }
        }
        else
        {
            byte[] pixels = RecordingBackgroundRenderer.RenderSwatch(background, width, height);
            BitmapData data = swatch.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, swatch.PixelFormat);
            try
            {
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(pixels, y * width * 4, data.Scan0 + y * data.Stride, width * 4);
                }
            }
            finally
            {
                swatch.UnlockBits(data);
            }
        }
        chip.Swatch = swatch;
    }

    /// <summary>
    /// Shows the caption card's rows that apply now (cues or not, a text box selected or not,
    /// More open or not) and lays them out; nothing is redone while the same rows stay visible.
    /// </summary>
    private void ApplyCaptionCardRowVisibility(bool animate)
    {
        if (_captionCard is not { } card || _captionRows.Count == 0)
        {
            return;
        }

        CaptionCardContext context = ResolveCaptionCardContext();
        bool[] visible = _captionRows.Select(row => row.IsVisible(context)).ToArray();
        string signature = new(visible.Select(shown => shown ? '1' : '0').ToArray());
        if (_captionRowLayout is not null && signature == _captionRowSignature)
        {
            return;
        }

        _captionRowSignature = signature;
        InspectorRowLayout rows = new(card, StudioTimelineBarHeightDip, 14, 20, 14);
        card.SuspendLayout();
        for (int index = 0; index < _captionRows.Count; index++)
        {
            foreach (Control control in _captionRows[index].Controls)
            {
                control.Visible = visible[index];
            }
            if (visible[index])
            {
                _captionRows[index].Add(rows);
            }
        }
        card.ResumeLayout(false);
        _captionRowLayout = rows;
        rows.Apply(card.Width);
        // The popover follows the card's new height; while the card is first built there is no
        // popover to follow yet.
        if (!animate)
        {
            RelayoutStudioInspectorCards();
        }
    }

    /// <summary>The intro card's counterpart of ApplyCaptionCardRowVisibility, keyed on the current intro.</summary>
    private void ApplyStudioIntroRowVisibility(bool initialLayout)
    {
        if (_introCard is not { } card || _introRows.Count == 0)
        {
            return;
        }

        RecordingIntroScene? intro = _state.Intro;
        bool[] visible = _introRows.Select(row => row.IsVisible(intro!)).ToArray();
        string signature = new(visible.Select(shown => shown ? '1' : '0').ToArray());
        if (!initialLayout && _introRowLayout is not null && signature == _introRowSignature)
        {
            return;
        }

        _introRowSignature = signature;
        InspectorRowLayout rows = new(card, StudioTimelineBarHeightDip, 14, 20, 14);
        card.SuspendLayout();
        for (int index = 0; index < _introRows.Count; index++)
        {
            foreach (Control control in _introRows[index].Controls)
            {
                control.Visible = visible[index];
            }
            if (visible[index])
            {
                _introRows[index].Add(rows);
            }
        }
        card.ResumeLayout(false);
        _introRowLayout = rows;
        rows.Apply(card.Width);
        if (!initialLayout)
        {
            RelayoutStudioInspectorCards();
        }
    }

    /// <summary>Shows or hides the controls of one inspector row together.</summary>
    private static void SetRowVisible(bool visible, params Control[] controls)
    {
        foreach (Control control in controls)
        {
            control.Visible = visible;
        }
    }

    /// <summary>
    /// One frame of playback: the playhead follows the clock; at the stop point a transition
    /// audition starts its loop again and anything else stops.
    /// </summary>
    private void AdvancePlayback()
    {
        if (!_playbackActive || _closing || IsDisposed)
        {
            return;
        }

        if (PresentPlaybackPosition(queuePreview: true) || !_playbackActive)
        {
            return;
        }

        if (!TryLoopStudioTransitionAudition())
        {
            StopPlayback(updateButton: true);
        }
    }

    /// <summary>Inspector cards sit 8 DIP into the popover body; their headings 14 DIP further in.</summary>
    private const int StudioInspectorCardXDip = 8;
    private const int StudioInspectorHeadingXDip = 22;

    /// <summary>The side padding of an inspector card's rows, in DIP.</summary>
    private const int CardPadding = 14;

    /// <summary>The zoom card's title keeps at least this much room beside its time range, in DIP.</summary>
    private const int StudioZoomRangeHeaderLeadingMinimum = 72;

    /// <summary>True when Delete has something on the timeline to remove.</summary>
    private bool HasDeletableStudioTimelineSelection() =>
        _selectedCaptionId.HasValue
        || (_selectedIntroId is { } introId && _state.Intro?.Id == introId)
        || _selectedTransitionId.HasValue
        || GetSelectedStudioShortcutBadge() is not null
        || _selectedRegionEffectId.HasValue
        || _selectedZoomKeyframeId.HasValue
        || (_selectedVideoClipId.HasValue && _state.VideoClips.Count > 1);

    /// <summary>Adds one entry to the subtitle cue's context menu.</summary>
    private void AddStudioSubtitleCueMenuItem(string text, Action action, bool enabled = true)
    {
        ToolStripMenuItem item = new(text) { Enabled = enabled };
        item.Click += (_, _) => action();
        _subtitleCueMenu!.Items.Add(item);
    }

    /// <summary>The audio lane menu's "Audio settings…" entry opens the audio card.</summary>
    private void ShowStyledStudioAudioMenu() => ShowStudioInspectorCard(_audioInspectorCard);

    private static string ArgbHex(Color color) => $"#{color.ToArgb():X8}";
}

