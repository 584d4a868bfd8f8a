/*
 * Builds the borderless editor window and wires the events that keep its layout in step with size,
 * DPI and theme changes. A two-row table holds the header and the center workspace, while the left
 * tool rail, the inspector surface and its splitter are added beside the table as direct children
 * of the form. Resize handling tracks a live drag with three flags: ResizeBegin arms them, Resize
 * marks a real size change, and ResizeEnd does the deferred work once. Values that depend on scale
 * are set inside EditorMetrics callbacks, and BuildLeftToolRail and BuildHeader create the rail
 * and the header row.
 */
using GaldaVio.Core;
using WinForms = System.Windows.Forms;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm
{
    private void BuildModernEditorShell()
    {
        EditorPopupMotion.Attach(_galdaVioMenu);
        _editorTheme = EditorThemePalette.Resolve(_settings.EditorTheme);
        // A stored width outside the allowed range is pulled back to the nearest bound, so a value
        // above EditorInspectorMaxWidth becomes that maximum.
        _standardInspectorWidth = Math.Clamp(
            _settings.EditorInspectorWidth,
            EditorInspectorMinWidth,
            EditorInspectorMaxWidth);
        // The starting file name and a snapshot of the document are recorded as the last saved
        // state, so later comparisons start from this initial document.
        _editorFileName = CreateInitialEditorFileName();
        _lastSavedEditorFileName = _editorFileName;
        _lastSavedEditorSnapshot = Snapshot();
        // With no border there is no system title bar, so the header supplies the minimize,
        // maximize and close buttons and handles window dragging.
        FormBorderStyle = WinForms.FormBorderStyle.None;
        Padding = WinForms.Padding.Empty;
        EditorMetrics(() =>
        {
            // Reading Handle would force the window handle to be created, so before that happens
            // the screen under the cursor is used instead.
            var area = (IsHandleCreated ? WinForms.Screen.FromHandle(Handle) : WinForms.Screen.FromPoint(WinForms.Cursor.Position)).WorkingArea;
            // The 1024 by 640 minimum is scaled but capped by the working area, so on an 800 pixel
            // wide working area the minimum width becomes 800.
            MinimumSize = new Size(
                Math.Min(ScaleEditorMetric(1024), area.Width),
                Math.Min(ScaleEditorMetric(640), area.Height));
        });
        DoubleBuffered = true;
        ApplyInitialEditorSize();
        _modernRoot = new EditorBufferedTableLayoutPanel
        {
            Dock = WinForms.DockStyle.Fill,
            Margin = WinForms.Padding.Empty,
            Padding = WinForms.Padding.Empty,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = Color.Transparent
        };
        _modernRoot.ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.Percent, 100));
        // The header row is a fixed 56 pixels and the workspace row takes all remaining height.
        _modernRoot.RowStyles.Add(new WinForms.RowStyle(WinForms.SizeType.Absolute, 56));
        _modernRoot.RowStyles.Add(new WinForms.RowStyle(WinForms.SizeType.Percent, 100));
        // Inspector layout is held until the end of this method, where it is resumed together with
        // the inspector flow.
        _inspectorPanel.SuspendLayout();
        _leftRail = BuildLeftToolRail();
        // BuildLeftToolRail set Fill docking, but the rail is added to the form itself below,
        // where Fill would cover the whole client area.
        _leftRail.Dock = WinForms.DockStyle.None;
        _headerPanel = BuildHeader();
        _modernRoot.Controls.Add(_headerPanel, 0, 0);
        _centerWorkspace = BuildCenterWorkspace();
        _modernRoot.Controls.Add(_centerWorkspace, 0, 1);
        _modernInspectorFrame = BuildModernInspector();
        _inspectorSurface = new GaldaVioSurfacePanel
        {
            Margin = WinForms.Padding.Empty,
            Padding = new WinForms.Padding(8),
            BackColor = _editorTheme.PanelBottom
        };
        _inspectorSurface.Controls.Add(_modernInspectorFrame);
        Controls.Add(_modernRoot);
        Controls.Add(_leftRail);
        Controls.Add(_inspectorSurface);
        _standardInspectorSplitter = BuildInspectorSplitter();
        Controls.Add(_standardInspectorSplitter);
        // Each BringToFront call moves a control to the top, so this order leaves the splitter
        // frontmost, then the inspector surface, then the rail, with the root table behind them.
        _modernRoot.BringToFront();
        _leftRail.BringToFront();
        _inspectorSurface.BringToFront();
        _standardInspectorSplitter.BringToFront();
        Paint += PaintModernEditorShell;
        DpiChanged += (_, _) =>
        {
            ReapplyEditorMetrics();
            ApplyResponsiveInspectorLayout();
        };
        // The batch action runs after a DPI change. It re-fits the inspector and re-arranges all
        // three scroll viewports, and it refreshes the layers panel only when the inspector is not
        // showing properties.
        _dpiLayoutBatch = new DpiLayout.DpiChangeLayoutBatch(
            () =>
            {
                ApplyResponsiveInspectorLayout();
                if (!_inspectorShowingProperties)
                    RefreshLayersPanel(refreshContext: false);
                _visualsViewport?.ArrangeNow();
                _layersViewport?.ArrangeNow();
                _toolsViewport?.ArrangeNow();
            });
        // The DPI captured here lets Load tell whether the form ended up on a monitor with a
        // different scale between construction and showing.
        var initialDpi = DeviceDpi;
        Load += (_, _) =>
        {
            if (DeviceDpi == initialDpi) return;
            initialDpi = DeviceDpi;
            DpiLayout.RunLayoutBatched(this, () =>
            {
                ReapplyEditorMetrics();
                // The initial size is applied again only in the normal window state, so a
                // maximized or minimized window is not resized.
                if (WindowState == WinForms.FormWindowState.Normal)
                    ApplyInitialEditorSize();
            });
            ApplyResponsiveInspectorLayout();
            RefreshLayersPanel(refreshContext: true);
        };
        Resize += (_, _) =>
        {
            // During a DPI batch inside a live drag, the baseline size is reset so a resize caused
            // by the DPI change does not count as a user resize.
            if (DpiLayout.DpiChangeLayoutBatch.IsInProgress(this) && _liveSizeMoveActive)
            {
                _liveSizeMoveStartClientSize = ClientSize;
            }
            // A drag that only moves the window keeps the client size, so only a real size change
            // sets _liveWindowResize, and only once per drag.
            if (_liveSizeMoveActive && !_liveWindowResize && ClientSize != _liveSizeMoveStartClientSize)
                _liveWindowResize = true;

            // While the user is resizing, button placement and the maximize glyph are skipped;
            // ResizeEnd does both once the drag finishes.
            if (!_liveWindowResize)
            {
                PositionNewCaptureButton();
                UpdateMaximizeButtonGlyph();
            }
            ApplyResponsiveInspectorLayout();
            if (_liveWindowResize)
            {
                LayoutModernRootForLiveResize();
            }
        };
        // A size or move drag is starting. Root layout is suspended and the preview cache timer is
        // stopped so neither runs on every intermediate size.
        ResizeBegin += (_, _) =>
        {
            _liveSizeMoveActive = true;
            _liveSizeMoveStartClientSize = ClientSize;
            _liveWindowResize = false;
            SuspendModernRootLayoutForLiveResize();
            _displayPreviewCacheTimer.Stop();
        };
        ResizeEnd += (_, _) =>
        {
            // The flag is copied before it is cleared, so the preview refresh and repaints below
            // run only when the drag actually changed the size.
            var wasLive = _liveWindowResize;
            _liveSizeMoveActive = false;
            _liveWindowResize = false;
            ResumeModernRootLayoutAfterLiveResize();
            PositionNewCaptureButton();
            UpdateMaximizeButtonGlyph();
            ApplyResponsiveInspectorLayout();
            if (wasLive)
            {
                QueueDisplayPreviewCacheRefresh();
                Invalidate();
                _canvas.Invalidate();
            }
        };
        _editorSettingsSaveTimer.Tick += (_, _) =>
        {
            // Stopping first makes each Start produce one save, so repeated restarts before the
            // tick lead to a single settings write.
            _editorSettingsSaveTimer.Stop();
            QueueSettingsWriteAsync();
        };
        _canvasPresentationCommitTimer.Tick += (_, _) => CommitCanvasPresentationPreview();
        _upscalerPreviewRefreshTimer.Tick += (_, _) =>
        {
            // The timer is also stopped here so the upscaler preview renders once per Start.
            _upscalerPreviewRefreshTimer.Stop();
            StartUpscalerPreviewRender();
        };
        _canvas.MouseWheel += CanvasMouseWheelModern;
        _canvas.Resize += (_, _) =>
        {
            // The display request is captured on every canvas resize, but the cache refresh waits
            // for ResizeEnd while a live resize is active.
            CapturePreviewDisplayRequest();
            if (!_liveWindowResize)
            {
                QueueDisplayPreviewCacheRefresh();
            }
        };
        FormClosing += HandleModernEditorClosing;
        HandleCreated += (_, _) =>
        {
            // The rounded region and native theme are applied again whenever a handle is created,
            // since both are set on the window handle.
            UpdateRoundedEditorRegion();
            ApplyNativeEditorTheme();
        };
        UpdateRoundedEditorRegion();
        AeroGlass.Attach(this, () => _editorTheme);
        AeroGlass.RegisterPane(_canvas, () =>
        {
            // At 144 DPI the scale is 1.5, so the stage is inset by 0.75 pixels on each side and
            // gets a corner radius of 21.
            var scale = _canvas.DeviceDpi / 96f;
            return new GlassPaneSpec(
                RectangleF.Inflate(_canvas.ClientRectangle, -0.5f * scale, -0.5f * scale),
                14f * scale,
                GlassPaneKind.Stage,
                AeroGlass.PanelFrost(_editorTheme.SurfacePanel));
        });
        ApplyEditorTheme();
        // The ??= keeps an existing subscription instead of adding a second one, and the Disposed
        // handler below releases it with the form.
        _systemThemeRefreshSubscription ??= new SystemThemeRefreshSubscription(this, ApplyEditorTheme);
        Disposed += (_, _) =>
        {
            _systemThemeRefreshSubscription?.Dispose();
            _systemThemeRefreshSubscription = null;
        };
        // With every control in place, the inspector is fitted, the tool and layer lists are
        // filled and the capture button is positioned before layout is resumed.
        ApplyResponsiveInspectorLayout();
        RefreshMostUsedTools();
        RefreshLayersPanel(refreshContext: true);
        PositionNewCaptureButton();
        _inspectorFlow.ResumeLayout(true);
        _inspectorPanel.ResumeLayout(true);
    }
    /// <summary>
    /// Builds the rail as a scroll viewport around a top-down, non-wrapping flow of tool buttons,
    /// with a bottom-docked host for the app menu button. Tab order runs from the Visuals button
    /// (0) to the tools viewport (1) to the menu button (2).
    /// </summary>
    private GaldaVioSurfacePanel BuildLeftToolRail()
    {
        var rail = new GaldaVioSurfacePanel
        {
            Dock = WinForms.DockStyle.Fill,
            Padding = new WinForms.Padding(8, 9, 8, 9),
            Margin = WinForms.Padding.Empty
        };
        var flow = new WinForms.FlowLayoutPanel
        {
            Dock = WinForms.DockStyle.Fill,
            FlowDirection = WinForms.FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Margin = WinForms.Padding.Empty,
            Padding = new WinForms.Padding(0, 3, 0, 3)
        };
        _toolsViewport = new EditorScrollViewport(flow, stretchChildren: false, reserveScrollbarGutterWhenHidden: false)
        {
            Dock = WinForms.DockStyle.Fill,
            TabIndex = 1
        };
        _toolsViewport.SetScrollAccessibleName("Scroll annotation tools");
        // These handlers run in the order added: margins are centered first, then the selection
        // pill is moved to match, then the flow is repainted.
        flow.Layout += (_, _) => CenterRailControls(flow);
        flow.Layout += (_, _) => MoveToolSelectionPill();
        flow.Layout += (_, _) => flow.Invalidate();
        EditorMetrics(() =>
        {
            flow.Padding = EditorPad(0, 3, 0, 3);
        });
        rail.Controls.Add(_toolsViewport);
        // Layout of the flow is held while the buttons are added and resumed just before the rail
        // is returned.
        flow.SuspendLayout();
        _editorToolTip = GaldaVioToolTip.Create(() => _editorTheme, 400, 8000);
        var visualsButton = CreateRailButton(null, "Visuals", "Visuals");
        visualsButton.Icon = GaldaVioIcon.Visuals;
        visualsButton.IconOnly = true;
        _visualsButton = visualsButton;
        // The header action font is created lazily and shared through _headerActionFont.
        _visualsButton.Font = _headerActionFont ??= AppTypography.CreateCommand(9f);
        _visualsButton.TabIndex = 0;
        SetRailHelp(_visualsButton, "Visuals", "Edit the selection or new-tool defaults.", null);
        _visualsButton.Click += (_, _) =>
        {
            ShowInspectorTab(true);
            SyncInspector();
            ShowInspector();
            // After the inspector opens, focus moves to its first tab stop, wrapping around if
            // needed.
            _inspectorPanel.SelectNextControl(null, true, true, true, false);
        };
        flow.Controls.Add(_visualsButton);
        AddStandaloneTool(flow, EditorTool.Select, "Select / move");
        AddStandaloneTool(flow, EditorTool.Crop, "Crop");
        flow.Controls.Add(CreateRailSeparator());
        AddStandaloneTool(flow, EditorTool.Text, "Text");
        AddStandaloneTool(flow, EditorTool.Arrow, "Arrow");
        AddShapeGroup(flow);
        AddStandaloneTool(flow, EditorTool.Draw, "Draw");
        AddStandaloneTool(flow, EditorTool.Highlight, "Highlight");
        AddStandaloneTool(flow, EditorTool.Spotlight, "Spotlight");
        flow.Controls.Add(CreateRailSeparator());
        AddPrivacyGroup(flow);
        AddSmartRedactButton(flow);
        AddStandaloneTool(flow, EditorTool.RedactArea, "Redact area");
        AddStandaloneTool(flow, EditorTool.Counter, "Counter");
        AddStandaloneTool(flow, EditorTool.Cursor, "Cursor");
        AddMoreToolsGroup(flow);
        var settingsMenuButton = CreateRailButton(null, "GaldaVio document and app menu", "");
        settingsMenuButton.Icon = GaldaVioIcon.AppMenu;
        settingsMenuButton.IconOnly = true;
        settingsMenuButton.OnTrack = false;
        _settingsMenuButton = settingsMenuButton;
        SetRailHelp(
            _settingsMenuButton,
            "GaldaVio menu",
            "Open document and app commands.",
            null);
        _settingsMenuButton.AccessibleName = "GaldaVio document and app menu";
        _settingsMenuButton.TabIndex = 2;
        _settingsMenuButton.Click += (_, _) => ShowGaldaVioMenu(_settingsMenuButton);
        var menuHost = new WinForms.Panel
        {
            Dock = WinForms.DockStyle.Bottom,
            Height = 46,
            Margin = WinForms.Padding.Empty,
            Padding = WinForms.Padding.Empty
        };
        EditorMetrics(() =>
        {
            menuHost.Height = ScaleEditorMetric(46);
        });
        menuHost.Controls.Add(_settingsMenuButton);
        // The button is centered against the flow's client width so it lines up with the centered
        // tools, and the next line re-runs this layout when the flow's size changes.
        menuHost.Layout += (_, _) => _settingsMenuButton.Left = Math.Max(0, (flow.ClientSize.Width - _settingsMenuButton.Width) / 2);
        flow.SizeChanged += (_, _) => menuHost.PerformLayout();
        rail.Controls.Add(menuHost);
        ConfigureInitialRailTabStop();
        // WinForms docks controls from the back of the z-order forward, so bringing the Fill
        // viewport to the front lets it take only the space left above the bottom-docked menu
        // host.
        _toolsViewport.BringToFront();
        flow.ResumeLayout(true);
        return rail;
    }
    // Center each rail control individually.
    private static void CenterRailControls(WinForms.FlowLayoutPanel flow)
    {
        // The left margin is half of the spare width, with a floor of 0; with a client width of 56
        // and a control 40 wide, the left margin is 8 and the right margin is 0.
        var clientWidth = flow.ClientSize.Width;
        foreach (WinForms.Control control in flow.Controls)
        {
            var left = Math.Max(0, (clientWidth - control.Width) / 2);
            var margin = new WinForms.Padding(left, control.Margin.Top, 0, control.Margin.Bottom);
            // The margin is written only when it differs, because changing a child's margin
            // triggers another flow layout, and this method runs from that Layout event.
            if (control.Margin != margin)
            {
                control.Margin = margin;
            }
        }
    }
    /// <summary>
    /// Builds the header: a file name label and a hidden rename text box in the same spot, an
    /// unsaved badge, undo and redo buttons, document actions, and window buttons.
    /// LayoutHeaderControls positions them on header resize, metric changes and badge text changes.
    /// </summary>
    private WinForms.Panel BuildHeader()
    {
        var header = new WinForms.Panel
        {
            Dock = WinForms.DockStyle.Fill,
            Margin = WinForms.Padding.Empty,
            Padding = new WinForms.Padding(16, 12, 10, 10)
        };
        // The label and the rename box share the same left, top, height and width, so they can
        // take each other's place.
        _fileNameLabel = new ModernTextLabel
        {
            AutoSize = false,
            Left = 16,
            Top = 17,
            Height = InspectorFieldHeightDip,
            Width = 360,
            Text = _editorFileName,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true,
            Cursor = WinForms.Cursors.IBeam,
            Font = AppTypography.CreateDisplay(11f, UiFontWeight.SemiBold)
        };
        // Mouse down, move and up on the label go through the file name drag handlers.
        _fileNameLabel.MouseDown += BeginFileNameHeaderDrag;
        _fileNameLabel.FontChanged += (_, _) => UpdateFileNameControlWidth();
        _fileNameLabel.MouseMove += ContinueFileNameHeaderDrag;
        _fileNameLabel.MouseUp += EndFileNameHeaderDrag;
        header.Controls.Add(_fileNameLabel);
        _fileNameEditor = new WinForms.TextBox
        {
            Visible = false,
            Left = 16,
            Top = 17,
            Height = InspectorFieldHeightDip,
            Width = 360,
            BorderStyle = WinForms.BorderStyle.None,
            Font = AppTypography.CreateDisplay(11f, UiFontWeight.SemiBold)
        };
        _fileNameEditor.KeyDown += FileNameEditorKeyDown;
        _fileNameEditor.TextChanged += (_, _) => UpdateFileNameControlWidth();
        // Losing focus commits the rename.
        _fileNameEditor.LostFocus += (_, _) => CommitEditorFileRename();
        header.Controls.Add(_fileNameEditor);
        // The badge starts hidden. Its text changes trigger a header layout because the text can
        // change how much room it needs.
        _documentStateBadge = new RoundedTextBadge
        {
            Left = 494,
            Top = 19,
            Width = 74,
            Height = 26,
            Text = "Unsaved",
            Visible = false,
            Font = AppTypography.Create(9f, UiFontWeight.Medium, role: UiFontRole.Body),
            Radius = 9f,
            AccessibleName = "Unsaved changes"
        };
        // Because the window is borderless, pressing on the badge or on empty header space starts
        // a window drag.
        _documentStateBadge.MouseDown += BeginEditorWindowDrag;
        _documentStateBadge.TextChanged += (_, _) => LayoutHeaderControls();
        header.Controls.Add(_documentStateBadge);
        _undoHeaderButton = CreateHeaderIconButton(GaldaVioIcon.Undo, "Undo", "Undo last edit");
        _undoHeaderButton.Click += (_, _) => Undo();
        header.Controls.Add(_undoHeaderButton);
        _redoHeaderButton = CreateHeaderIconButton(GaldaVioIcon.Redo, "Redo", "Redo last edit");
        _redoHeaderButton.Click += (_, _) => Redo();
        header.Controls.Add(_redoHeaderButton);
        _beautifyHeaderButton = CreateHeaderActionButton("Beautify", 104);
        _beautifyHeaderButton.Icon = GaldaVioIcon.MagicWand;
        _beautifyHeaderButton.AccessibleName = "Beautify the screenshot";
        _editorToolTip.SetToolTip(_beautifyHeaderButton, "Beautify: one click for a polished background, padding, rounded corners and shadow. Click again to shuffle.");
        _beautifyHeaderButton.Click += (_, _) => ApplyBeautify();
        header.Controls.Add(_beautifyHeaderButton);
        _headerOverflowButton = CreateHeaderIconButton(GaldaVioIcon.More, "More document actions", "More document actions");
        _headerOverflowButton.Click += (_, _) => ShowHeaderOverflowMenu(_headerOverflowButton);
        header.Controls.Add(_headerOverflowButton);
        _copyCompositeButton = CreateHeaderActionButton("Copy & Close", 112);
        _copyCompositeButton.AccessibleName = "Copy image and close editor";
        // The handler awaits the copy-and-close operation.
        _copyCompositeButton.Click += async (_, _) => await CopyCompositeAndCloseAsync();
        header.Controls.Add(_copyCompositeButton);
        _exportCompositeButton = CreateHeaderActionButton("Export", 92);
        _exportCompositeButton.Click += (_, _) => ExportPng();
        header.Controls.Add(_exportCompositeButton);
        _toggleInspectorButton = CreateHeaderIconButton(GaldaVioIcon.Inspector, "Hide inspector", "Show or hide the inspector");
        _toggleInspectorButton.Click += (_, _) => ToggleInspectorVisibility();
        header.Controls.Add(_toggleInspectorButton);
        _minimizeWindowButton = CreateWindowButton(EditorWindowIcon.Minimize);
        _minimizeWindowButton.AccessibleName = "Minimize";
        _minimizeWindowButton.Click += (_, _) => WindowState = WinForms.FormWindowState.Minimized;
        header.Controls.Add(_minimizeWindowButton);
        _maximizeWindowButton = CreateWindowButton(EditorWindowIcon.Maximize);
        _maximizeWindowButton.AccessibleName = "Maximize or restore";
        _maximizeWindowButton.Click += (_, _) => ToggleEditorMaximize();
        header.Controls.Add(_maximizeWindowButton);
        _closeWindowButton = CreateWindowButton(EditorWindowIcon.Close);
        _closeWindowButton.AccessibleName = "Close";
        _closeWindowButton.Click += (_, _) => Close();
        header.Controls.Add(_closeWindowButton);
        header.Resize += (_, _) => LayoutHeaderControls();
        header.MouseDown += BeginEditorWindowDrag;
        // A left double-click on the header toggles maximize, like a system title bar.
        header.MouseDoubleClick += (_, eventArgs) =>
        {
            if (eventArgs.Button == WinForms.MouseButtons.Left)
            {
                ToggleEditorMaximize();
            }
        };
        // On a metric change, the label, the editor and the badge are re-scaled from their base
        // values, and then the header is laid out again.
        EditorMetrics(() =>
        {
            header.Padding = EditorPad(16, 12, 10, 10);
            foreach (var control in new WinForms.Control[] { _fileNameLabel, _fileNameEditor })
            {
                control.Left = ScaleEditorMetric(16);
                control.Top = ScaleEditorMetric(17);
                control.Height = ScaleEditorMetric(InspectorFieldHeightDip);
            }
            _documentStateBadge.Top = ScaleEditorMetric(19);
            _documentStateBadge.Height = ScaleEditorMetric(26);
            LayoutHeaderControls();
        });
        // Undo and redo state and the document badge are refreshed before the first layout so it
        // uses their current visibility and text.
        RefreshHeaderHistoryState();
        RefreshHeaderDocumentState();
        LayoutHeaderControls();
        return header;
    }
}
