/*
 * Builds and refreshes the annotation editor's inspector panel: section headers, labels, number
 * boxes and buttons for arranging objects, the 3D tilt settings and per-object 3D height and
 * shadow. Number boxes go through WireInspectorContinuousEdit, so a focus session takes one
 * snapshot on Enter and records at most one undo step on Leave. SyncInspector refills the sections
 * from the current selection. While it runs, layout and redraw are suspended and _syncingInspector
 * is set, so change handlers can ignore programmatic updates. QueueInspectorSyncAfterPaint folds
 * repeated requests into one sync on Application.Idle. Arrange and color changes snapshot, replace
 * objects, record undo and queue a preview render.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm : Form
{
    /// <summary>
    /// Object initializers assign in written order, so Minimum and Maximum are in place before
    /// Value is set. The 236 width matches every other inspector control built here.
    /// </summary>
    private static ModernNumberBox CreateInspectorNumber(decimal minimum, decimal maximum, decimal value, decimal increment, int decimalPlaces)
        => new()
        {
            Minimum = minimum,
            Maximum = maximum,
            Value = value,
            Increment = increment,
            DecimalPlaces = decimalPlaces,
            Width = 236,
        };

    /// <summary>
    /// Pairing Enter with Leave makes a whole focus session on the control (typing, spinning,
    /// dragging its slider) a single undo entry instead of one per value change.
    /// </summary>
    private void WireInspectorContinuousEdit(Control control)
    {
        control.Enter += (_, _) => BeginInspectorContinuousEdit();
        control.Leave += (_, _) => CommitInspectorContinuousEdit();
    }

    private void BeginInspectorContinuousEdit()
    {
        // Focus or value changes made while SyncInspector is refilling controls must not open an
        // edit session.
        if (_syncingInspector)
        {
            return;
        }

        // ??= keeps the earliest snapshot if Enter fires again before Leave, so the eventual undo
        // entry reaches back to the state before the first change.
        _inspectorEditBefore ??= Snapshot();
    }

    private void CommitInspectorContinuousEdit()
    {
        // A Leave with no open session does nothing, for example when Begin was skipped during a
        // sync.
        if (_inspectorEditBefore is not { } before)
        {
            return;
        }

        // Cleared before comparing, so the next Enter starts a fresh session whatever happens
        // below.
        _inspectorEditBefore = null;
        // Focusing a field and leaving it without changing anything adds no undo entry.
        if (!SnapshotsEqual(before, Snapshot()))
        {
            RecordUndo(before, false);
        }

        // Refreshes the controls so they show the document state as committed.
        SyncInspector();
    }

    private void BuildInspectorArrangeSection(FlowLayoutPanel flow)
    {
        // Header and button row both start hidden; something other than this method has to make
        // them visible.
        _inspectorArrangeSection = AddInspectorSectionHeader(flow, "Arrange");
        _inspectorArrangeRow = new FlowLayoutPanel
        {
            Width = 236,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = new Padding(3, 0, 3, 0),
            Padding = Padding.Empty,
            Visible = false,
        };
        // One button per ArrangeButtonSpecs entry, stored at the same index as its spec.
        _inspectorArrangeButtons = new Button[ArrangeButtonSpecs.Length];
        for (var index = 0; index < ArrangeButtonSpecs.Length; index++)
        {
            // These locals are declared inside the loop body, so each Click lambda captures its
            // own action rather than the last one.
            var (action, text, accessibleName) = ArrangeButtonSpecs[index];
            var button = CreateInspectorActionButton(text);
            // With the right margin of 4, each button takes 78 px, so three fit in the 236 px row
            // (234 px) and the fourth wraps to a new line.
            button.Width = 74;
            button.Margin = new Padding(0, 0, 4, 4);
            button.AccessibleName = accessibleName;
            button.Tag = accessibleName;
            button.Click += (_, _) => ApplyArrange(action);
            _inspectorArrangeButtons[index] = button;
            _inspectorArrangeRow.Controls.Add(button);
        }

        _inspectorArrangeSection.Visible = false;
        flow.Controls.Add(_inspectorArrangeRow);
    }

    private void ApplyArrange(ArrangeAction action)
    {
        // AnnotationEditorArrange.Compute returns a (dx, dy) pair keyed by object Id. Ids it
        // leaves out are not moved.
        var selected = GetSelectedObjects();
        var deltas = AnnotationEditorArrange.Compute(selected, action);
        var replacements = new Dictionary<Guid, AnnotationObject>();
        foreach (var item in selected)
        {
            // Moves under 0.01 on both axes are dropped. A delta of (0.004, 0) leaves the object
            // as it is, while (0, -3.5) replaces it with a moved copy. Objects already aligned
            // therefore don't count as changes.
            if (deltas.TryGetValue(item.Id, out var delta)
                && (Math.Abs(delta.Item1) >= 0.01 || Math.Abs(delta.Item2) >= 0.01))
            {
                replacements[item.Id] = MoveAnnotation(item, delta.Item1, delta.Item2);
            }
        }

        // If nothing actually moves, there is no snapshot, no undo entry and no re-render.
        if (replacements.Count == 0)
        {
            return;
        }

        // The snapshot is taken before ReplaceObjects so undo restores the positions from before
        // the arrange. All moved objects are replaced in one call, so a single undo entry covers
        // them.
        var before = Snapshot();
        ReplaceObjects(replacements);
        RecordUndo(before, false);
        SyncInspector();
        QueuePreviewRender(true);
        _canvas.Invalidate();
    }

    /// <summary>
    /// Shared styling for inspector buttons. Callers override Width when they need a narrower
    /// button, as the arrange row does.
    /// </summary>
    private static EditorVectorButton CreateInspectorActionButton(string text)
    {
        return new EditorVectorButton
        {
            Text = text,
            Width = 236,
            Height = 32,
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand,
            Font = AppTypography.Create(8.5f, UiFontWeight.Medium, GraphicsUnit.Point, UiFontRole.Body),
            Radius = 8,
            BorderThickness = 1.35f,
            FlatAppearance = { BorderSize = 1 },
        };
    }

    /// <summary>
    /// Labels are fixed at 236 × 20 and cut long text with an ellipsis instead of wrapping.
    /// </summary>
    private static ModernTextLabel AddInspectorLabel(Control parent, string text)
    {
        var label = new ModernTextLabel
        {
            Text = text,
            ForeColor = Color.Gainsboro,
            Font = AppTypography.Create(8.5f, UiFontWeight.Regular, GraphicsUnit.Point, UiFontRole.Body),
            Width = 236,
            Height = 20,
            Margin = new Padding(3, 8, 3, 0),
            AutoEllipsis = true,
        };
        parent.Controls.Add(label);
        return label;
    }

    /// <summary>
    /// Headers carry InspectorSectionHeaderTag in Tag, which sets them apart from plain labels
    /// built by AddInspectorLabel.
    /// </summary>
    private static ModernTextLabel AddInspectorSectionHeader(Control parent, string text)
    {
        var header = new ModernTextLabel
        {
            Text = text,
            Tag = InspectorSectionHeaderTag,
            ForeColor = Color.Silver,
            Width = 236,
            Height = 24,
            Margin = new Padding(3, EditorCornerRadius, 3, 2),
            Font = AppTypography.Create(9f, UiFontWeight.SemiBold, GraphicsUnit.Point, UiFontRole.Body),
            TextAlign = ContentAlignment.BottomLeft,
            AutoEllipsis = true,
        };
        parent.Controls.Add(header);
        return header;
    }

    private void ChooseVisualColor()
    {
        // The base image has no annotation color, so the picker never opens while it is selected.
        if (_editorState.BaseImageSelected)
        {
            return;
        }

        using var dialog = new EditorColorPickerDialog(ToDrawingColor(GetVisualColor()), _editorTheme, "Choose annotation color");
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // The same converted value becomes the default for new annotations, is written into
        // settings through SettingsGate with a queued save, and is applied to the selected object
        // if there is one. Cancelling the dialog changes none of these.
        var color = ToOpaqueBgra(dialog.SelectedColor);
        _editorState.DefaultColorBgra = color;
        SettingsGate.Mutate(_settings, settings => settings.EditorAnnotationColorBgra = color);
        QueueEditorSettingsSave();
        var selected = GetSelected();
        if (selected != null)
        {
            ReplaceObject(SetPrimaryColor(selected, color), true);
            QueuePreviewRender(true);
        }
    }

    /// <summary>
    /// A document without its own canvas style falls back to CanvasVisualStyle.Default. Either way
    /// the result is normalized before use.
    /// </summary>
    private CanvasVisualStyle GetCanvasStyle() => (_document.CanvasStyle ?? CanvasVisualStyle.Default).Normalize();

    /// <summary>
    /// Suspends layout for an inspector container and its nested children, so swapping the rows
    /// bound to the current selection reflows the panel once instead of once per child.
    /// </summary>
    private void SuspendInspectorSubtree(Control root)
    {
        foreach (Control child in root.Controls)
        {
            if (child.HasChildren)
            {
                SuspendInspectorSubtree(child);
            }
        }

        root.SuspendLayout();
        // Children are added before their parent, so ResumeInspectorSubtree resumes the innermost
        // controls first and each parent lays out after its children are settled.
        _inspectorLayoutSuspended.Add(root);
    }

    private void ResumeInspectorSubtree()
    {
        foreach (var control in _inspectorLayoutSuspended)
        {
            // Controls disposed between suspend and resume are skipped.
            if (!control.IsDisposed)
            {
                control.ResumeLayout(performLayout: true);
            }
        }

        // Emptying the list means the next sync records only what it suspends itself.
        _inspectorLayoutSuspended.Clear();
    }

    /// <summary>
    /// Schedules an <see cref="SyncInspector"/> on the application's next idle so it runs after
    /// the current message has been handled.
    /// </summary>
    private void QueueInspectorSyncAfterPaint()
    {
        // The flag makes several requests before the next idle produce one Idle subscription and
        // one sync.
        if (_inspectorSyncQueued)
        {
            return;
        }

        _inspectorSyncQueued = true;
        Application.Idle += SyncInspectorOnIdle;
    }

    private void SyncInspectorOnIdle(object? sender, EventArgs eventArgs)
    {
        // Application.Idle fires repeatedly, so the handler unsubscribes first to run once per
        // queued request.
        Application.Idle -= SyncInspectorOnIdle;
        // A direct SyncInspector call in between clears the flag, which turns this callback into a
        // no-op. It also does nothing once the form is closing or disposed.
        if (_inspectorSyncQueued && !_closing && !IsDisposed)
        {
            SyncInspector();
        }

        _inspectorSyncQueued = false;
    }

    private void SyncInspector()
    {
        // A direct sync fulfils any pending idle request.
        _inspectorSyncQueued = false;
        // Before the panel exists there is nothing to fill.
        if (_inspectorPanel == null)
        {
            return;
        }

        // Read by BeginInspectorContinuousEdit and the edit-flat toggle so that values set here
        // are not treated as user edits.
        _syncingInspector = true;
        _inspectorPanel.SuspendLayout();
        SuspendInspectorSubtree(_inspectorFlow);
        // Reading Handle would create the window handle, so WM_SETREDRAW is only sent to a panel
        // that already has one and is visible.
        var inspectorVisible = _inspectorPanel.IsHandleCreated && _inspectorPanel.Visible;
        if (inspectorVisible)
        {
            // WM_SETREDRAW with wParam 0 stops the panel from repainting while many child values
            // change.
            NativeMethods.SendMessage(_inspectorPanel.Handle, WmSetRedraw, IntPtr.Zero, IntPtr.Zero);
        }

        try
        {
            // Title precedence: a multi-selection of 3 shows "3 objects selected". The base image,
            // or the Select tool with nothing selected, shows "Canvas". Another tool with nothing
            // selected shows its defaults. Otherwise the selected object is named.
            var multi = IsMultiSelection;
            var selected = multi ? null : GetSelected();
            var style = GetCanvasStyle();
            _inspectorTitle.Text = multi
                ? $"{_editorState.SelectionCount} objects selected"
                : _editorState.BaseImageSelected
                    ? "Canvas"
                    : selected == null && _editorState.Tool == EditorTool.Select
                        ? "Canvas"
                        : selected == null
                            ? $"New {LowerFirst(GetToolDisplayName(_editorState.Tool))} defaults"
                            : $"Selected {LowerFirst(GetInspectorTitle(selected))}";
            SyncInspectorCommon(selected, style);
            SyncInspectorTypeSpecific(selected);
            SyncInspectorCropDefaults();
            SyncInspectorCanvas(style);
            SyncModernInspectorVisibility(selected);
            // The title is final by this point, so canvas accessibility gets the same text the
            // user sees.
            SyncCanvasAccessibility(_inspectorTitle.Text);
            RefreshQuickStyleBar();
        }
        finally
        {
            // Running in finally keeps a throwing sync step from leaving the panel frozen,
            // unpainted or stuck with _syncingInspector set. Nested controls resume before the
            // panel itself.
            ResumeInspectorSubtree();
            _inspectorPanel.ResumeLayout(performLayout: true);
            if (inspectorVisible)
            {
                // wParam 1 turns repainting back on. A full invalidate including children is
                // needed because changes made while redraw was off were never painted.
                NativeMethods.SendMessage(_inspectorPanel.Handle, WmSetRedraw, new IntPtr(1), IntPtr.Zero);
                _inspectorPanel.Invalidate(invalidateChildren: true);
            }

            _syncingInspector = false;
        }
    }

    /// <summary>Lower-cases the leading capital letter so sentence-embedded names read naturally ("Selected rectangle").</summary>
    private static string LowerFirst(string value)
        => value.Length > 1 && char.IsUpper(value[0]) && !char.IsUpper(value[1])
            ? char.ToLowerInvariant(value[0]) + value[1..]
            : value;

    /// <summary>
    /// The header comes first, then the device section and preset chips, then number rows built
    /// from the _tilt3DRows table.
    /// </summary>
    private void BuildTilt3DInspectorSection(FlowLayoutPanel flow)
    {
        _inspectorTilt3DSection = AddInspectorSectionHeader(flow, "3D");
        BuildDeviceInspectorSection(flow);
        _tilt3DPresetChips = Tilt3DPresetSwatchGrid.Create(Tilt3DChipPresets, "3D preset");
        _tilt3DPresetChips.Width = 236;
        _tilt3DPresetChips.SelectedIndexChanged += (_, _) => OnTilt3DPresetChipChanged();
        flow.Controls.Add(_tilt3DPresetChips);
        // Each row gives a label, an accessible name, the range, default, step and decimals, a
        // getter, a with-setter, and an optional formatter and parser. Percent rows scale by 100:
        // a FitMargin of 0.08 shows as 8, and typing 8 stores 0.08. Perspective 0 displays as
        // "Iso", and typing "iso" in any case parses back to 0. Zoom goes through
        // Tilt3DMath.ZoomFramingAbout rather than a plain with, so 150 passes 1.5.
        _tilt3DRows =
        [
            new Tilt3DRow(
                "Rotate X (°)", "3D rotate X", -60, 60, 0, 1, 0,
                s => s.RotateXDegrees, (s, v) => s with { RotateXDegrees = v }, DegreeText, ParseDegrees),
            new Tilt3DRow(
                "Rotate Y (°)", "3D rotate Y", -60, 60, 0, 1, 0,
                s => s.RotateYDegrees, (s, v) => s with { RotateYDegrees = v }, DegreeText, ParseDegrees),
            new Tilt3DRow(
                "Rotate Z (°)", "3D rotate Z", -90, 90, 0, 1, 0,
                s => s.RotateZDegrees, (s, v) => s with { RotateZDegrees = v }, DegreeText, ParseDegrees),
            new Tilt3DRow(
                "Perspective (0 = Iso)", "3D perspective", 0, 90, 35, 1, 0,
                s => s.PerspectiveFovDegrees, (s, v) => s with { PerspectiveFovDegrees = v },
                value => value <= 0 ? "Iso" : DegreeText(value),
                text => text.Trim().Equals("Iso", StringComparison.OrdinalIgnoreCase)
                    ? 0
                    : ParseDegrees(text)),
            new Tilt3DRow(
                "Margin (%)", "3D margin", 0, RedactionRevealMaxStaggerMs, 8, 1, 0,
                s => s.FitMargin * 100, (s, v) => s with { FitMargin = v / 100 }, null, null)
            {
                FitRow = true,
            },
            new Tilt3DRow(
                "Zoom (%)", "3D zoom", 25, EditorInspectorMaxWidth, 100, 5, 0,
                s => s.Zoom * 100,
                (s, v) => Tilt3DMath.ZoomFramingAbout(s, v / 100.0, 0.5, 0.5), null, null)
            {
                FreeRow = true,
            },
            new Tilt3DRow(
                "Layer depth (×)", "3D layer depth scale", 0, 3, 1, 0.05m, 2,
                s => s.LayerDepthScale, (s, v) => s with { LayerDepthScale = v }, null, null),
            new Tilt3DRow(
                "Shadow opacity (%)", "3D shadow opacity", 0, 100, 35, 1, 0,
                s => s.ShadowOpacity * 100, (s, v) => s with { ShadowOpacity = v / 100 }, null, null)
            {
                ShadowRow = true,
            },
            new Tilt3DRow(
                "Shadow softness (%)", "3D shadow softness", 0, 100, 50, 1, 0,
                s => s.ShadowSoftness * 100, (s, v) => s with { ShadowSoftness = v / 100 }, null, null)
            {
                ShadowRow = true,
            },
            new Tilt3DRow(
                "Shadow distance (%)", "3D shadow distance", 0, 100, 50, 1, 0,
                s => s.ShadowDistance * 100, (s, v) => s with { ShadowDistance = v / 100 }, null, null)
            {
                ShadowRow = true,
            },
            new Tilt3DRow(
                "Light angle (°)", "3D light angle", 0, 359, 90, 1, 0,
                s => s.LightAngleDegrees, (s, v) => s with { LightAngleDegrees = v }, DegreeText, ParseDegrees)
            {
                ShadowRow = true,
            },
        ];
        for (var i = 0; i < _tilt3DRows.Length; i++)
        {
            var tilt3DRow = _tilt3DRows[i];
            // The framing choice is inserted just before the row flagged FitRow.
            if (tilt3DRow.FitRow)
            {
                BuildTilt3DFramingChoice(flow);
            }

            // The shadow toggle is created once, ahead of the first ShadowRow that follows a
            // non-shadow row. In this table that is Shadow opacity, right after Layer depth.
            if (tilt3DRow.ShadowRow && i > 0 && !_tilt3DRows[i - 1].ShadowRow)
            {
                _tilt3DShadowToggle = new ModernToggle
                {
                    Text = "3D shadow",
                    Width = 236,
                    Height = InspectorFieldHeightDip,
                };
                _tilt3DShadowToggle.CheckedChanged += (_, _) => OnTilt3DShadowToggled();
                flow.Controls.Add(_tilt3DShadowToggle);
            }

            tilt3DRow.Label = AddInspectorLabel(flow, tilt3DRow.LabelText);
            tilt3DRow.Number = CreateInspectorNumber(
                tilt3DRow.Minimum, tilt3DRow.Maximum, tilt3DRow.Value, tilt3DRow.Increment, tilt3DRow.Decimals);
            tilt3DRow.Number.AccessibleName = tilt3DRow.AccessibleName;
            tilt3DRow.Number.TextFormatter = tilt3DRow.Format;
            tilt3DRow.Number.TextParser = tilt3DRow.Parse;
            var captured = tilt3DRow;
            // A row with no slider counts as not dragging.
            tilt3DRow.Number.ValueChanged += (_, _) =>
                OnTilt3DRowChanged(captured, captured.Slider?.IsDragging ?? false);
            WireInspectorContinuousEdit(tilt3DRow.Number);
            flow.Controls.Add(tilt3DRow.Number);
            // The on-canvas framing button sits directly under the number box of the row flagged
            // FreeRow.
            if (tilt3DRow.FreeRow)
            {
                _tilt3DFramingButton = CreateInspectorActionButton("Adjust framing on canvas");
                _tilt3DFramingButton.Click += (_, _) => ToggleTilt3DFraming();
                flow.Controls.Add(_tilt3DFramingButton);
            }
        }

        _tilt3DScopeLabel = AddInspectorLabel(flow, "Tilts");
        _tilt3DScope = new ModernChoice
        {
            Width = 236,
            AccessibleName = "3D scope",
        };
        _tilt3DScope.Items.AddRange(["Card only", "Whole canvas"]);
        // Index 0, "Card only", is the initial scope.
        _tilt3DScope.SelectedIndex = 0;
        _tilt3DScope.SelectedIndexChanged += (_, _) => OnTilt3DScopeChanged();
        flow.Controls.Add(_tilt3DScope);
        _tilt3DTabletop = new ModernToggle
        {
            Text = "Tabletop",
            Width = 236,
            Height = InspectorFieldHeightDip,
        };
        _tilt3DTabletop.CheckedChanged += (_, _) => OnTilt3DTabletopToggled();
        flow.Controls.Add(_tilt3DTabletop);
        _tilt3DEditFlat = new ModernToggle
        {
            Text = "Edit flat",
            Width = 236,
            Height = InspectorFieldHeightDip,
        };
        // Unlike the other toggles here, this handler checks _syncingInspector itself before
        // acting.
        _tilt3DEditFlat.CheckedChanged += (_, _) =>
        {
            if (!_syncingInspector)
            {
                SetTilt3DEditFlat(_tilt3DEditFlat.Checked);
            }
        };
        flow.Controls.Add(_tilt3DEditFlat);
        _tilt3DNote = new ModernTextLabel
        {
            Text = "3D preview needs GPU; export is unaffected.",
            ForeColor = Color.Silver,
            Font = AppTypography.Create(8f, UiFontWeight.Regular, GraphicsUnit.Point, UiFontRole.Body),
            Width = 236,
            Height = 36,
        };
        flow.Controls.Add(_tilt3DNote);
    }

    private void BuildTilt3DObjectDepthRow(FlowLayoutPanel flow)
    {
        _inspectorDepthLabel = AddInspectorLabel(flow, "Height above image (px)");
        // Height above the image ranges from 0 to 512 whole pixels.
        _inspectorDepth = CreateInspectorNumber(0, 512, 0, 1, 0);
        _inspectorDepth.AccessibleName = "3D object height";
        _inspectorDepth.ValueChanged += (_, _) => OnTilt3DDepthChanged(_inspectorDepthSlider?.IsDragging ?? false);
        WireInspectorContinuousEdit(_inspectorDepth);
        flow.Controls.Add(_inspectorDepth);

        _inspectorShadowMode = new ModernChipRow { Width = 236, AccessibleName = "Object 3D shadow" };
        // Chip indices: 0 is auto, 1 is on and 2 is off.
        _inspectorShadowMode.SetItems(new[] { "Shadow auto", "On", "Off" });
        _inspectorShadowMode.SelectedIndexChanged += (_, _) => OnObjectShadowModeChanged();
        flow.Controls.Add(_inspectorShadowMode);

        // Each getter shows the object's own override when it has one. Otherwise it falls back to
        // the global 3D style value, or to 1 (shown as 100) for distance. The setters always write
        // the override, so editing a field turns an inherited value into an explicit per-object
        // one.
        _inspectorShadowRows =
        [
            new ObjectShadowRow(
                "Object shadow opacity (%)", "Object shadow opacity", 100, 1,
                (item, global) => (item.Shadow3DOpacity ?? global.ShadowOpacity) * 100,
                (item, value) => item with
                {
                    Shadow3DOpacity = value / 100,
                }),
            new ObjectShadowRow(
                "Object shadow softness (%)", "Object shadow softness", 100, 1,
                (item, global) => (item.Shadow3DSoftness ?? global.ShadowSoftness) * 100,
                (item, value) => item with
                {
                    Shadow3DSoftness = value / 100,
                }),
            new ObjectShadowRow(
                "Object shadow distance (%)", "Object shadow distance", RedactionRevealCoverMs, 5,
                (item, _) => (item.Shadow3DDistance ?? 1) * 100,
                (item, value) => item with
                {
                    Shadow3DDistance = value / 100,
                }),
        ];
        foreach (var row in _inspectorShadowRows)
        {
            row.Label = AddInspectorLabel(flow, row.LabelText);
            // Boxes start at 0 with whole-number steps; their real values come from the next sync.
            row.Number = CreateInspectorNumber(0, row.Maximum, 0, row.Increment, 0);
            row.Number.AccessibleName = row.AccessibleName;
            var captured = row;
            row.Number.ValueChanged += (_, _) =>
                OnObjectShadowRowChanged(captured, captured.Slider?.IsDragging ?? false);
            WireInspectorContinuousEdit(row.Number);
            flow.Controls.Add(row.Number);
        }

        _inspectorShadowNote = new ModernTextLabel
        {
            Text = "Raise the height above 0 to cast a shadow on the image.",
            ForeColor = Color.Silver,
            Font = AppTypography.Create(8f, UiFontWeight.Regular, GraphicsUnit.Point, UiFontRole.Body),
            Width = 236,
            Height = InspectorFieldHeightDip,
        };
        flow.Controls.Add(_inspectorShadowNote);
        // The reset button goes last, below the note explaining that a height of 0 casts no
        // shadow.
        _inspectorShadowReset = CreateInspectorActionButton("Reset height and shadow");
        _inspectorShadowReset.Click += (_, _) => OnObjectShadowReset();
        flow.Controls.Add(_inspectorShadowReset);
    }
}
