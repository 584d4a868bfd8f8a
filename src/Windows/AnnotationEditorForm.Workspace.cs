/*
 * Builds the editor's central workspace and its right-hand inspector as part of the annotation
 * editor form. The workspace is a three-row table: a header strip with zoom and quick-tool
 * buttons, the canvas host, and a footer with the status hint, a busy spinner, a success check and
 * the new-capture button. The inspector stacks a two-tab strip above two fill hosts, one for
 * visuals and one for layers, which ShowInspectorTab switches between. Each size is first set in
 * device-independent units, and a callback passed to EditorMetrics recomputes it through
 * ScaleEditorMetric or EditorPad. SetEditorBusy keeps a shared counter that drives the footer
 * spinner.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using GaldaVio.Windows;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm : Form
{
    private EditorBufferedTableLayoutPanel BuildCenterWorkspace()
    {
        // Rows are header, canvas and footer; only the middle row is percent-sized, so it takes
        // all height left after the two fixed strips.
        var center = new EditorBufferedTableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            ColumnCount = 1,
            RowCount = 3
        };
        center.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
        center.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        center.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));

        _mostUsedPanel = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            Padding = new Padding(4, 4, 4, 8)
        };

        // The Left values given here are provisional; once every header control exists, the
        // buttons are chained left to right from each neighbour's Right edge.
        _fitCanvasButton = CreateHeaderActionButton("Fit", 58);
        _fitCanvasButton.Left = 4;
        _fitCanvasButton.Top = 3;
        _fitCanvasButton.Height = 34;
        _fitCanvasButton.AccessibleName = "Fit image to workspace";
        _editorToolTip.SetToolTip(
            _fitCanvasButton,
            "Fit image (Ctrl+0) · Ctrl + wheel or pinch to zoom · middle-drag to pan");
        _fitCanvasButton.Click += (_, _) => FitCanvasToWorkspace();
        _mostUsedPanel.Controls.Add(_fitCanvasButton);

        _actualSizeCanvasButton = CreateHeaderActionButton("100%", 64);
        _actualSizeCanvasButton.Left = 116;
        _actualSizeCanvasButton.Top = 3;
        _actualSizeCanvasButton.Height = 34;
        _actualSizeCanvasButton.AccessibleName = "Inspect image at 100 percent";
        _actualSizeCanvasButton.AccessibleDescription = "Show one output pixel per screen pixel. Pan to inspect areas outside the workspace.";
        _editorToolTip.SetToolTip(
            _actualSizeCanvasButton,
            "100% actual size (Ctrl+1) · one output pixel per screen pixel");
        _actualSizeCanvasButton.Click += (_, _) => ShowCanvasAtActualSize();
        _mostUsedPanel.Controls.Add(_actualSizeCanvasButton);

        _editMostUsedButton = new EditorVectorButton
        {
            Text = "Quick tools",
            Icon = GaldaVioIcon.More,
            Left = 140,
            Top = 3,
            Width = ModernFitTip.ButtonWidth("Quick tools", 116, padding: 56),
            Height = 34,
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand,
            Font = AppTypography.CreateCommand(8.5F),
            Radius = 7,
            BackColor = _editorTheme.ShellTop,
            ForeColor = _editorTheme.MutedText,
            FocusRingColor = _editorTheme.Accent,
            AccessibleName = "Quick tools",
            AccessibleDescription = "Opens recent and pinned annotation tools without duplicating them in the workspace."
        };
        _editMostUsedButton.FlatAppearance.BorderSize = 0;
        _editMostUsedButton.FlatAppearance.MouseOverBackColor = _editorTheme.ButtonHover;
        _editMostUsedButton.FlatAppearance.MouseDownBackColor = _editorTheme.ButtonActive;
        _editMostUsedButton.Click += (_, _) => ShowMostUsedCustomization(_editMostUsedButton);
        _mostUsedPanel.Controls.Add(_editMostUsedButton);

        BuildQuickStyleBar(_mostUsedPanel);

        // Set after all three buttons have their widths, so each Left can follow the preceding
        // button's Right edge instead of a hard-coded offset.
        _actualSizeCanvasButton.Left = _fitCanvasButton.Right + 6;
        _editMostUsedButton.Left = _actualSizeCanvasButton.Right + LiveManipulationFrameIntervalMs;

        // Captures the unscaled width before any scaling. If the callback scaled the button's
        // current Width, a second run would scale an already-scaled value and the button would
        // keep growing.
        var quickToolsDip = _editMostUsedButton.Width;
        EditorMetrics(() =>
        {
            // In presentation mode the header and footer rows collapse to zero height, leaving the
            // canvas row all the space.
            center.RowStyles[0].Height = _presentationMode ? 0F : ScaleEditorMetric(40);
            center.RowStyles[2].Height = _presentationMode ? 0F : ScaleEditorMetric(28);
            _mostUsedPanel.Padding = EditorPad(4, 4, 4, 8);
            // X is set to 0 only as a placeholder; the final Left is assigned below, after the two
            // zoom buttons have been repositioned.
            _editMostUsedButton.SetBounds(0, ScaleEditorMetric(3), ScaleEditorMetric(quickToolsDip), ScaleEditorMetric(34));
            foreach (var button in new[] { _fitCanvasButton, _actualSizeCanvasButton })
            {
                button.Top = ScaleEditorMetric(3);
                button.Height = ScaleEditorMetric(34);
            }

            // The order matters: the fit button is placed first, the 100% button follows its new
            // Right, and quick tools follow that, so all three stay chained after rescaling. For
            // example, a scale of 2 puts fit at 8, and the 100% button 12 pixels past its right
            // edge.
            _fitCanvasButton.Left = ScaleEditorMetric(4);
            _actualSizeCanvasButton.Left = _fitCanvasButton.Right + ScaleEditorMetric(6);
            _editMostUsedButton.Left = _actualSizeCanvasButton.Right + ScaleEditorMetric(12);
        });

        center.Controls.Add(_mostUsedPanel, 0, 0);

        _canvasHost = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 8, 0, 8),
            Padding = Padding.Empty
        };

        _canvas.Dock = DockStyle.Fill;
        _canvasHost.Controls.Add(_canvas);
        // Presentation mode also drops the canvas host's vertical margins, so the canvas can reach
        // the edges of its row.
        EditorMetrics(() => _canvasHost.Margin = _presentationMode ? Padding.Empty : EditorPad(0, 8, 0, 8));

        _newCaptureButton = new EditorVectorButton
        {
            Text = "New capture",
            Icon = GaldaVioIcon.Plus,
            Width = ModernFitTip.ButtonWidth("New capture", 132, padding: 56),
            Height = 32,
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
            Font = AppTypography.CreateCommand(9F),
            Radius = 7,
            RepaintOnMove = true
        };
        _newCaptureButton.FlatAppearance.BorderSize = 1;
        // The captured width is the unscaled base for the callback, so rescaling never compounds.
        var newCaptureDip = _newCaptureButton.Width;
        EditorMetrics(() =>
        {
            _newCaptureButton.Width = ScaleEditorMetric(newCaptureDip);
            _newCaptureButton.Height = ScaleEditorMetric(32);
        });
        _newCaptureButton.Click += (_, _) => RequestNewCapture();
        center.Controls.Add(_canvasHost, 0, 1);

        _workspaceFooter = BuildWorkspaceFooter();
        center.Controls.Add(_workspaceFooter, 0, 2);

        return center;
    }

    /// <summary>
    /// Keeps a nesting counter so that overlapping operations share one spinner. Two calls with
    /// true followed by one with false leave the count at 1 and the spinner visible. Math.Max
    /// clamps the count at zero, so an extra call with false cannot make it negative and hide the
    /// spinner for a later busy period. The indicator is only touched while it exists and is not
    /// disposed.
    /// </summary>
    private void SetEditorBusy(bool busy)
    {
        _workspaceBusyCount = Math.Max(0, _workspaceBusyCount + (busy ? 1 : -1));
        if (_workspaceBusy is { IsDisposed: false })
        {
            _workspaceBusy.Visible = _workspaceBusyCount > 0;
        }
    }

    private Panel BuildWorkspaceFooter()
    {
        var footer = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty
        };
        // The hint is added to the footer first so that, under WinForms docking, the Fill label
        // takes whatever space the right-docked button and the left-docked indicators leave.
        _workspaceHint = new ModernTextLabel
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true,
            Font = AppTypography.Create(9F, UiFontWeight.Medium, role: UiFontRole.Body),
            Padding = new Padding(4, 0, LiveManipulationFrameIntervalMs, 0)
        };
        footer.Controls.Add(_workspaceHint);
        _newCaptureButton.Dock = DockStyle.Right;
        footer.Controls.Add(_newCaptureButton);
        // Both the spinner and the success check start hidden; SetEditorBusy toggles the spinner
        // from the counter.
        _workspaceBusy = new CompositionBusyIndicator(_editorTheme, CompositionBusyVariant.Spinner)
        {
            Dock = DockStyle.Left,
            Width = 24,
            Visible = false,
            AccessibleName = "Working"
        };
        footer.Controls.Add(_workspaceBusy);
        _successCheck = new EditorSuccessCheck
        {
            Dock = DockStyle.Left,
            Width = 28,
            Visible = false,
            ForeColor = _editorTheme.StatusSuccess
        };
        footer.Controls.Add(_successCheck);
        EditorMetrics(() =>
        {
            _workspaceHint.Padding = EditorPad(4, 0, LiveManipulationFrameIntervalMs, 0);
            _workspaceBusy.Width = ScaleEditorMetric(24);
            _successCheck.Width = ScaleEditorMetric(28);
        });
        // Seeds the hint with the current status text; later changes are applied elsewhere.
        _workspaceHint.Text = _editorState.StatusText;
        return footer;
    }

    /// <summary>
    /// Builds the inspector panel with layout suspended, so the nested hosts, tab strip and toolbar
    /// are not laid out for every child added. Layout is resumed from inner to outer at the end.
    /// </summary>
    private GlassPanel BuildModernInspector()
    {
        var panel = new GlassPanel
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            Padding = new Padding(8),
            Radius = 0,
            TransparentOnGlass = true
        };
        panel.SuspendLayout();

        _inspectorTabsPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = RailTileDip,
            Padding = new Padding(3),
            Margin = Padding.Empty,
            ColumnCount = 2,
            RowCount = 1
        };
        // Two equal percent columns split the strip's width evenly between the Visuals and Layers
        // tabs.
        _inspectorTabsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        _inspectorTabsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        _inspectorTabsPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        _propertiesTabButton = CreateInspectorTabButton("Visuals", selected: true);
        _propertiesTabButton.Dock = DockStyle.Fill;
        _propertiesTabButton.Margin = Padding.Empty;
        _propertiesTabButton.AccessibleName = "Visuals";
        _propertiesTabButton.Click += (_, _) => ShowInspectorTab(true);
        _inspectorTabsPanel.Controls.Add(_propertiesTabButton, 0, 0);

        _layersTabButton = CreateInspectorTabButton("Layers", selected: false);
        _layersTabButton.Dock = DockStyle.Fill;
        _layersTabButton.Margin = Padding.Empty;
        _layersTabButton.AccessibleName = "Layers";
        _layersTabButton.Click += (_, _) => ShowInspectorTab(false);
        _inspectorTabsPanel.Controls.Add(_layersTabButton, 1, 0);
        // OfType keeps only the tab buttons that are EditorVectorButton instances, and only those
        // get the shared selection pill and theme.
        foreach (var control in new Button[] { _propertiesTabButton, _layersTabButton }.OfType<EditorVectorButton>())
        {
            control.SelectionPill = _inspectorSelectionPill;
            control.PillTheme = _editorTheme;
        }

        // Moves the selection pill on each layout pass, so it stays under the selected tab when
        // the strip is resized.
        _inspectorTabsPanel.Layout += (_, _) => MoveInspectorSelectionPill();
        _inspectorTabsPanel.Paint += (_, eventArgs) =>
        {
            // The segment-track background is painted only when PaintsSegmentTracks is on;
            // otherwise the strip keeps its normal background.
            if (PaintsSegmentTracks)
            {
                PaintSegmentTrackHost(eventArgs.Graphics, _inspectorTabsPanel, 12F);
            }
        };
        panel.Controls.Add(_inspectorTabsPanel);

        _modernPropertiesHost = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(0, 8, 0, 0)
        };
        _modernPropertiesHost.SuspendLayout();
        // The context layout puts a fixed 38-unit row for the "Edit canvas" button above a percent
        // row that holds the visual inspector.
        var inspectorContextLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            ColumnCount = 1,
            RowCount = 2
        };
        inspectorContextLayout.SuspendLayout();
        inspectorContextLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        inspectorContextLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        inspectorContextLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        _inspectorContextLayout = inspectorContextLayout;
        var canvasContextButton = CreateInspectorTabButton("Edit canvas", selected: false);
        canvasContextButton.Icon = GaldaVioIcon.Canvas;
        canvasContextButton.IconOnly = false;
        _canvasInspectorContextButton = canvasContextButton;
        _canvasInspectorContextButton.Dock = DockStyle.Fill;
        _canvasInspectorContextButton.Margin = new Padding(0, 0, 0, 6);
        _canvasInspectorContextButton.AccessibleName = "Edit canvas";
        _canvasInspectorContextButton.AccessibleDescription =
            "Switch Visuals to Canvas framing, background and shadow.";
        _canvasInspectorContextButton.Click += (_, _) => SelectCanvasVisualsContext();
        inspectorContextLayout.Controls.Add(_canvasInspectorContextButton, 0, 0);
        _inspectorPanel.Dock = DockStyle.Fill;
        _inspectorPanel.Width = 318;
        // Visual inspector scroll lives in EditorScrollViewport (desktop-style edge).
        var visualsContent = _inspectorPanel.Controls.OfType<FlowLayoutPanel>().Single();
        _visualsViewport = new EditorScrollViewport(visualsContent, stretchChildren: true, reserveScrollbarGutterWhenHidden: true)
        {
            Dock = DockStyle.Fill
        };
        _inspectorPanel.Controls.Add(_visualsViewport);
        inspectorContextLayout.Controls.Add(_inspectorPanel, 0, 1);
        _modernPropertiesHost.Controls.Add(inspectorContextLayout);
        // A visibility change, a resize or a DPI change of the properties host all end any running
        // inspector section transition, so it never keeps animating against stale geometry.
        _modernPropertiesHost.VisibleChanged += (_, _) => EndInspectorSectionTransition();
        _modernPropertiesHost.SizeChanged += (_, _) => EndInspectorSectionTransition();
        _modernPropertiesHost.DpiChangedAfterParent += (_, _) => EndInspectorSectionTransition();
        panel.Controls.Add(_modernPropertiesHost);
        // Bringing the Fill host to the front makes WinForms dock it last, so it fills the area
        // below the top-docked tab strip instead of overlapping it.
        _modernPropertiesHost.BringToFront();

        // The layers host starts hidden; the properties host is the initial tab, matching the
        // Visuals button created with selected: true.
        _modernLayersHost = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(0, 8, 0, 0),
            Visible = false
        };
        _modernLayersToolbar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = RailTileDip,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Padding = Padding.Empty,
            Margin = Padding.Empty
        };
        // The buttons appear left to right in the order they are added, because the toolbar flows
        // left to right without wrapping.
        AddLayerToolbarButton("Copy", GaldaVioIcon.Copy, "Copy selected layer", CopyObject);
        AddLayerToolbarButton("Paste", GaldaVioIcon.Paste, "Paste copied layer (clipboard image when no layer has been copied)", PasteCopiedLayer);
        AddLayerToolbarButton("Bring forward", GaldaVioIcon.BringForward, "Move selected layer one step toward the front", () => MoveSelectedLayerStep(towardFront: true));
        AddLayerToolbarButton("Send backward", GaldaVioIcon.SendBackward, "Move selected layer one step toward the back", () => MoveSelectedLayerStep(towardFront: false));
        AddLayerToolbarButton("Delete", GaldaVioIcon.Delete, "Delete selected layer", DeleteSelected);
        _modernLayersToolbar.Paint += (_, eventArgs) => PaintLayerToolbarTrack(eventArgs.Graphics);
        _modernLayersList = new EditorBufferedFlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(0, 4, 0, 0),
            AllowDrop = true
        };
        // HoverGlide attaches row-hover behaviour to the layer list. The three drag handlers let
        // rows be dropped onto the list, which has AllowDrop enabled.
        _layerRowHover = HoverGlide.ForRows(_modernLayersList);
        _modernLayersList.DragEnter += LayersListDragEnter;
        _modernLayersList.DragOver += LayersListDragOver;
        _modernLayersList.DragDrop += LayersListDragDrop;
        _layersViewport = new EditorScrollViewport(_modernLayersList, stretchChildren: true, reserveScrollbarGutterWhenHidden: true)
        {
            Dock = DockStyle.Fill
        };
        _layersViewport.SetScrollAccessibleName("Scroll layers");
        _layersViewport.ViewportChanged += QueueLayersViewportRefresh;
        _modernLayersHost.Controls.Add(_layersViewport);
        // The toolbar is added after the viewport, so the top-docked toolbar is laid out first and
        // the Fill viewport takes the space below it.
        _modernLayersHost.Controls.Add(_modernLayersToolbar);
        panel.Controls.Add(_modernLayersHost);
        StyleLegacyInspectorForModernShell();
        // A change of the inspector title refreshes the context chrome with automatic selection
        // opening; the first refresh below passes false, so building the panel does not open a
        // selection.
        _inspectorTitle.TextChanged += (_, _) => RefreshInspectorContextChrome(autoOpenSelection: true);
        RefreshInspectorContextChrome(autoOpenSelection: false);
        EditorMetrics(() =>
        {
            _inspectorTabsPanel.Height = ScaleEditorMetric(RailTileDip);
            _inspectorTabsPanel.Padding = EditorPad(3, 3, 3, 3);
            _canvasInspectorContextButton.Margin = EditorPad(0, 0, 0, 6);
            _modernPropertiesHost.Padding = EditorPad(0, 8, 0, 0);
            _modernLayersHost.Padding = EditorPad(0, 8, 0, 0);
            _modernLayersToolbar.Height = ScaleEditorMetric(RailTileDip);
            _modernLayersList.Padding = EditorPad(0, 4, 0, 0);
            ApplyLayerToolbarTrack();
        });
        // Layout resumes from the innermost container out, so each parent lays out children whose
        // sizes are already settled.
        inspectorContextLayout.ResumeLayout(performLayout: true);
        _modernPropertiesHost.ResumeLayout(performLayout: true);
        panel.ResumeLayout(performLayout: true);
        return panel;
    }

    /// <summary>
    /// Switches the layer toolbar between two styles. In track mode the buttons lose borders and
    /// margins and sit on a padded track background. Otherwise each button keeps a 1-unit border
    /// and a right and bottom gap. Padding and margins are assigned only when they differ, which
    /// avoids layout passes when the callback reruns unchanged.
    /// </summary>
    private void ApplyLayerToolbarTrack()
    {
        var tracks = PaintsSegmentTracks;
        _modernLayersToolbar.BackColor = tracks ? _editorTheme.Button : _editorTheme.PanelBottom;
        var padding = tracks ? ScaleEditorMetric(3) : 0;
        var toolbarPadding = new Padding(padding, padding, 0, 0);
        if (_modernLayersToolbar.Padding != toolbarPadding)
        {
            _modernLayersToolbar.Padding = toolbarPadding;
        }

        foreach (var button in _modernLayersToolbar.Controls.OfType<EditorVectorButton>())
        {
            button.BorderThickness = tracks ? 0F : 1.1F;
            button.FlatAppearance.BorderSize = tracks ? 0 : 1;
            var buttonMargin = tracks ? Padding.Empty : EditorPad(0, 0, 4, 4);
            if (button.Margin != buttonMargin)
            {
                button.Margin = buttonMargin;
            }
        }

        // Passing true also invalidates child buttons, whose border thickness may have changed.
        _modernLayersToolbar.Invalidate(true);
    }

    /// <summary>
    /// Draws a single rounded track behind all visible toolbar buttons, sized to the union of their
    /// bounds. The background is cleared before the empty check, so a toolbar with no visible
    /// buttons is still repainted in the panel colour.
    /// </summary>
    private void PaintLayerToolbarTrack(Graphics graphics)
    {
        if (!PaintsSegmentTracks)
        {
            return;
        }

        graphics.Clear(_editorTheme.PanelBottom);
        var bounds = Rectangle.Empty;
        foreach (Control control in _modernLayersToolbar.Controls)
        {
            if (control.Visible)
            {
                bounds = bounds.IsEmpty ? control.Bounds : Rectangle.Union(bounds, control.Bounds);
            }
        }

        if (bounds.IsEmpty)
        {
            return;
        }

        // The inset is 3 units scaled by DPI relative to 96. At 144 DPI the scale is 1.5, so the
        // union rectangle grows by 4.5 pixels on every side.
        var dpiScale = _modernLayersToolbar.DeviceDpi / 96F;
        var inset = 3F * dpiScale;
        PaintSegmentTrack(graphics, RectangleF.Inflate(bounds, inset, inset), dpiScale, 12F);
    }

    /// <summary>
    /// Adds one icon-only toolbar button that runs the given action when clicked. The tooltip text
    /// also serves as the accessible description.
    /// </summary>
    private void AddLayerToolbarButton(string text, GaldaVioIcon icon, string tooltip, Action action)
    {
        // All layer toolbar buttons share one lazily created font instead of creating one each.
        _layerToolbarFont ??= AppTypography.CreateCommand(8F);
        var button = new EditorVectorButton
        {
            Text = text,
            Icon = icon,
            IconOnly = true,
            Width = 36,
            Height = WmSetCursor,
            Margin = new Padding(0, 0, 4, 4),
            Radius = 8,
            BorderThickness = 1.1F,
            BackColor = _editorTheme.Button,
            ForeColor = _editorTheme.Text,
            Cursor = Cursors.Hand,
            Font = _layerToolbarFont,
            AccessibleName = text,
            AccessibleDescription = tooltip
        };
        button.FlatAppearance.BorderColor = _editorTheme.Border;
        button.FlatAppearance.MouseOverBackColor = _editorTheme.ButtonHover;
        button.FlatAppearance.MouseDownBackColor = _editorTheme.ButtonActive;
        button.Click += (_, _) => action();
        // The tooltip joins the label and description, for example "Delete — Delete selected
        // layer".
        _editorToolTip?.SetToolTip(button, $"{text} — {tooltip}");
        _modernLayersToolbar.Controls.Add(button);
        EditorMetrics(() =>
        {
            button.Width = ScaleEditorMetric(36);
            button.Height = ScaleEditorMetric(WmSetCursor);
            // The margin is re-derived from the current track mode every time the callback runs,
            // matching what ApplyLayerToolbarTrack sets.
            button.Margin = PaintsSegmentTracks ? Padding.Empty : EditorPad(0, 0, 4, 4);
        });
    }

    /// <summary>
    /// Creates a rail button for a tool and wires it to SelectTool. The button's Tag holds the
    /// tool.
    /// </summary>
    private void AddStandaloneTool(FlowLayoutPanel flow, EditorTool tool, string label)
    {
        var button = CreateRailButton(tool, label, "");
        SetRailHelp(button, label, GetRailToolHint(tool), GetToolShortcutKey(tool));
        button.Tag = tool;
        button.Click += (_, _) => SelectTool(tool);
        // The indexer overwrites any earlier button registered for the same tool, so only the
        // latest one is tracked in _modernToolButtons. Both buttons still stay in the flow.
        _modernToolButtons[tool] = button;
        flow.Controls.Add(button);
    }
}
