/*
 * Builds the editor's layer-list rows and runs its tool rail. The base-image row, the layer
 * context menus and SelectLayerById write the selection into _editorState, then enter selection
 * mode and restyle the rows. Drag-and-drop and the step commands all end in MoveLayer with an Up,
 * Down or Drop move. Tool use counted in _editorState is blended with saved, recency-weighted
 * history to fill three quick-tool slots, and a slot pinned in settings overrides the ranking.
 * Rail buttons take their selected look and variant icon from the current tool, the last shape
 * used and the privacy mode.
 */
using System.Drawing;
using GaldaVio.Core;
using System.Windows.Forms;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm : Form
{
    private EditorVectorButton CreateBaseLayerRow()
    {
        // The fonts are created on the first call only and then shared by every later row, because
        // ??= keeps an instance that already exists.
        _layerRowFont ??= AppTypography.CreateBody(9.75f);
        _layerRowSelectedFont ??= AppTypography.Create(9.75f, UiFontWeight.SemiBold,
            GraphicsUnit.Point, UiFontRole.Body);

        EditorVectorButton row = new()
        {
            Text = "Original image",
            Icon = GaldaVioIcon.Image,
            TileTheme = _editorTheme,
            ListRow = true,
            RowHover = _layerRowHover,
            RowDetail = $"{_document.Original.Width} × {_document.Original.Height} px · pixels stay untouched",
            FocusRingColor = _editorTheme.Accent,
        };
        row.Width = ScaleEditorMetric(294);
        row.Height = ScaleEditorMetric(48);
        row.Margin = EditorPad(0, 6, 0, 2);
        row.FlatStyle = FlatStyle.Flat;
        row.TextAlign = ContentAlignment.MiddleLeft;
        row.Cursor = Cursors.Hand;
        // Selection state and colours are read from BaseImageSelected, so a rebuilt row matches
        // the current selection state.
        row.Selected = _editorState.BaseImageSelected;
        row.BackColor = _editorState.BaseImageSelected ? _editorTheme.ButtonActive : _editorTheme.PanelBottom;
        row.ForeColor = _editorState.BaseImageSelected ? _editorTheme.SelectedText : _editorTheme.MutedText;
        row.Font = _layerRowFont;
        row.Radius = 8;
        row.BorderThickness = 1.1f;
        row.AccessibleName = "Original image layer";
        row.AccessibleDescription = "The captured pixels. Always at the bottom; select it to edit Canvas framing.";
        row.FlatAppearance.BorderColor = _editorTheme.Border;
        row.FlatAppearance.MouseOverBackColor = _editorTheme.ButtonHover;
        row.FlatAppearance.MouseDownBackColor = _editorTheme.ButtonActive;
        row.Click += (_, _) =>
        {
            // SelectedId is cleared before the base image is flagged, so the base image ends up as
            // the only selection. Rows are restyled only after selection mode is entered.
            _editorState.SelectedId = null;
            _editorState.BaseImageSelected = true;
            EnterSelectionMode();
            RefreshLayerSelectionStyles();
        };
        return row;
    }

    /// <summary>
    /// Only text and image layers get a detail line. Any other annotation kind returns null.
    /// </summary>
    private static string GetLayerRowDetail(AnnotationObject annotation)
    {
        return annotation switch
        {
            TextAnnotation text => DescribeTextLayer(text.Text),
            ImageLayerAnnotation image => $"{image.PixelWidth} × {image.PixelHeight} px image",
            _ => null,
        };
    }

    /// <summary>
    /// Each handler captures this row's id. Copy, Duplicate and Delete act on the current
    /// selection, so they first select this layer and then act on it rather than on whatever was
    /// selected before. Paste does not change the selection first.
    /// </summary>
    private ContextMenuStrip CreateLayerContextMenu(Guid id)
    {
        ContextMenuStrip menu = new();
        menu.Items.Add("Select", null, (_, _) => SelectLayerById(id));
        menu.Items.Add("Copy", null, (_, _) =>
        {
            SelectLayerById(id);
            CopyObject();
        });
        menu.Items.Add("Paste copied layer", null, (_, _) => PasteCopiedLayer());
        menu.Items.Add("Duplicate", null, (_, _) =>
        {
            SelectLayerById(id);
            DuplicateSelectedObject();
        });
        menu.Items.Add(new ToolStripSeparator());
        AddLayerOrderItems(menu, id);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Delete", null, (_, _) =>
        {
            SelectLayerById(id);
            DeleteSelected();
        });
        ThemeContextMenu(menu);
        return menu;
    }

    private void SelectLayerById(Guid id)
    {
        // If the layer has been removed since the menu was built, its id no longer matches any
        // object. The call then returns and leaves the selection as it was.
        if (!_document.Objects.Any(annotation => annotation.Id == id))
        {
            return;
        }

        _editorState.SelectedId = id;
        _editorState.BaseImageSelected = false;
        EnterSelectionMode();
        RefreshLayerSelectionStyles();
    }

    private void LayersListDragEnter(object sender, DragEventArgs eventArgs)
    {
        // Move is offered only while the dragged data parses as a layer Guid. Any other drag gets
        // None, so the drop is refused.
        eventArgs.Effect = TryGetDraggedLayerId(eventArgs, out _) ? DragDropEffects.Move : DragDropEffects.None;
    }

    private void LayersListDragOver(object sender, DragEventArgs eventArgs)
    {
        eventArgs.Effect = TryGetDraggedLayerId(eventArgs, out _) ? DragDropEffects.Move : DragDropEffects.None;
    }

    private void LayersListDragDrop(object sender, DragEventArgs eventArgs)
    {
        // A drop handled here carries no target layer, and the null target is passed on to
        // MoveLayer.
        DropLayer(eventArgs, null);
    }

    private void DropLayer(DragEventArgs eventArgs, Guid? targetId)
    {
        if (!TryGetDraggedLayerId(eventArgs, out Guid id))
        {
            return;
        }

        MoveLayerBeforeDisplayTarget(id, targetId);
    }

    private static bool TryGetDraggedLayerId(DragEventArgs eventArgs, out Guid id)
    {
        id = Guid.Empty;
        // The dragged data must be text holding a Guid. Missing data, a non-string payload or
        // unparsable text returns false and leaves id as Guid.Empty.
        return eventArgs.Data?.GetData(DataFormats.Text) is string value && Guid.TryParse(value, out id);
    }

    private void MoveSelectedLayerStep(bool towardFront)
    {
        if (_editorState.SelectedId is not Guid id)
        {
            return;
        }

        // Stepping works only on a single selected layer. With several selected, the user gets a
        // status message and the order stays unchanged.
        if (IsMultiSelection)
        {
            UpdateToolStatus("Layer order applies to one object at a time.", true);
            return;
        }

        // towardFront true maps to LayerMove.Up and false maps to LayerMove.Down.
        MoveLayer(id, towardFront ? LayerMove.Up : LayerMove.Down, null);
    }

    private void MoveLayerBeforeDisplayTarget(Guid draggedId, Guid? targetId)
    {
        MoveLayer(draggedId, LayerMove.Drop, targetId);
    }

    private void RecordEditorToolUsage(EditorTool tool)
    {
        // The Select tool is never counted, so it never competes for a quick-tool slot.
        if (tool == EditorTool.Select)
        {
            return;
        }

        // For a tool not yet used, TryGetValue leaves count at 0, so its first use stores 1.
        _editorState.ToolUsage.TryGetValue(tool, out int count);
        _editorState.ToolUsage[tool] = count + 1;
        RefreshMostUsedTools();
    }

    private void RefreshMostUsedTools()
    {
        // The ranking is built into a list once because each of the three slots reads it.
        List<EditorTool> ranked = RankMostUsedTools().ToList();
        EditorTool[] defaults = { EditorTool.Arrow, EditorTool.Counter, EditorTool.Rectangle };

        for (int slot = 0; slot < 3; slot++)
        {
            // Each slot skips tools already placed in earlier slots, so the three slots hold
            // different tools. A pin wins unless an earlier slot already holds that tool.
            // Otherwise the slot takes the highest-ranked tool not yet placed.
            HashSet<EditorTool> alreadyUsed = _mostUsedSlotTools.Take(slot).ToHashSet();
            EditorTool tool = ResolvePinnedTool(slot) is { } pinned && !alreadyUsed.Contains(pinned)
                ? pinned
                : ranked.FirstOrDefault(candidate => !alreadyUsed.Contains(candidate));
            if (tool == EditorTool.Select)
            {
                // A Select result is replaced by the first default tool (Arrow, Counter,
                // Rectangle) that no earlier slot already holds.
                tool = defaults.First(candidate => !alreadyUsed.Contains(candidate));
            }

            // The slot's tool is stored even when its button does not exist, so the summary
            // tooltip and the customization menu still see it.
            _mostUsedSlotTools[slot] = tool;
            if (_mostUsedButtons[slot] is not { } button)
            {
                continue;
            }

            button.Text = GetToolDisplayName(tool);
            if (button is EditorVectorButton vector)
            {
                vector.ToolIcon = tool;
                vector.IconOnly = false;
                vector.Invalidate();
            }
            _editorToolTip?.SetToolTip(button, $"Most used: {GetToolDisplayName(tool)}. Right-click to pin or change this slot.");
        }

        if (_editMostUsedButton is not null)
        {
            string summary = string.Join(", ", _mostUsedSlotTools.Select(GetToolDisplayName));
            _editorToolTip?.SetToolTip(
                _editMostUsedButton,
                $"Quick tools: {summary}. Opens tool choices and customization.");
        }
    }

    /// <summary>
    /// Selecting the canvas context makes the base image the only selection, then shows the
    /// inspector tab and refreshes the row and inspector styling in that order.
    /// </summary>
    private void SelectCanvasVisualsContext()
    {
        _editorState.SelectedId = null;
        _editorState.BaseImageSelected = true;
        EnterSelectionMode();
        ShowInspectorTab(true);
        RefreshLayerSelectionStyles();
        RefreshInspectorContextChrome(false);
    }

    private void StyleVisualsRailButton(bool selected)
    {
        if (_visualsButton is null)
        {
            return;
        }

        _visualsButton.BackColor = selected ? _editorTheme.ButtonActive : _editorTheme.Button;
        _visualsButton.ForeColor = selected ? _editorTheme.SelectedText : _editorTheme.IconText;
        _visualsButton.FlatAppearance.MouseOverBackColor = _editorTheme.ButtonHover;
        if (_visualsButton is EditorVectorButton vector)
        {
            vector.Selected = selected;
            vector.FocusRingColor = _editorTheme.Accent;
            vector.TileTheme = _editorTheme;
        }
        _visualsButton.Invalidate();
    }

    private IEnumerable<EditorTool> RankMostUsedTools()
    {
        Dictionary<EditorTool, double> rank = new();
        List<Dictionary<string, int>> history = _settings.EditorToolUsageHistory ?? [];
        for (int index = 0; index < history.Count; index++)
        {
            // Older history entries weigh less. With four entries, index 0 gets 0.35 + 0.65 × 1/4
            // = 0.5125 and index 3 gets 1.0. Math.Max prevents division by zero.
            double recencyWeight = 0.35 + 0.65 * (index + 1.0) / Math.Max(1, history.Count);
            foreach (KeyValuePair<string, int> usage in history[index])
            {
                // Names that do not parse as a tool are skipped, and so is Select.
                if (TryParseTool(usage.Key, out EditorTool parsed) && parsed != EditorTool.Select)
                {
                    rank.TryGetValue(parsed, out double subtotal);
                    rank[parsed] = subtotal + usage.Value * recencyWeight;
                }
            }
        }

        foreach (KeyValuePair<EditorTool, int> usage in _editorState.ToolUsage)
        {
            rank.TryGetValue(usage.Key, out double subtotal);
            // Uses from this session weigh 1.25, more than any history entry (at most 1.0). For
            // example, two uses now add 2.5.
            rank[usage.Key] = subtotal + usage.Value * 1.25;
        }

        // Equal scores are ordered by the tool's name with ordinal comparison, so the ranking is
        // deterministic. Tools with no score do not appear at all.
        return rank
            .OrderByDescending(pair => pair.Value)
            .ThenBy(pair => pair.Key.ToString(), StringComparer.Ordinal)
            .Select(pair => pair.Key);
    }

    private EditorTool? ResolvePinnedTool(int slot)
    {
        // A slot outside 0–2, or one past the end of the pin array, counts as automatic. A null,
        // unparsable or Select entry also resolves to null.
        if (slot is < 0 or >= 3 || _settings.EditorPinnedMostUsedTools.Length <= slot)
        {
            return null;
        }

        return TryParseTool(_settings.EditorPinnedMostUsedTools[slot], out EditorTool parsed) &&
            parsed != EditorTool.Select
            ? parsed
            : null;
    }

    private void ShowMostUsedCustomization(Control anchor)
    {
        ContextMenuStrip menu = _mostUsedCustomizationMenu;
        // The same menu instance is reused, so it is cleared first to stop items from piling up
        // across openings.
        ClearContextMenu(menu);
        for (int slotNumber = 0; slotNumber < _mostUsedSlotTools.Length; slotNumber++)
        {
            EditorTool tool = _mostUsedSlotTools[slotNumber];
            // The per-iteration copy gives each Click handler its own tool value.
            EditorTool capturedTool = tool;
            ToolStripMenuItem toolItem = new(GetToolDisplayName(tool));
            GaldaVioMenuStyle.SetIcon(toolItem, ToolIcon(tool));
            toolItem.Click += (_, _) => SelectTool(capturedTool);
            menu.Items.Add(toolItem);
        }
        menu.Items.Add(new ToolStripSeparator());
        ToolStripMenuItem customize = new("Customize quick tools");
        GaldaVioMenuStyle.SetIcon(customize, GaldaVioIcon.Pin);
        // Each of the three slots gets a submenu with Automatic and every eligible tool. The check
        // marks show the slot's current pin.
        for (int slotNumber = 0; slotNumber < 3; slotNumber++)
        {
            EditorTool? pinned = ResolvePinnedTool(slotNumber);
            ToolStripMenuItem slot = new(
                $"Slot {slotNumber + 1} · {(pinned is { } current ? GetToolDisplayName(current) : "Automatic")}");
            int capturedSlot = slotNumber;
            ToolStripMenuItem automatic = new("Automatic") { Checked = ResolvePinnedTool(slotNumber) is null };
            automatic.Click += (_, _) => PinMostUsedSlot(capturedSlot, null);
            slot.DropDownItems.Add(automatic);
            slot.DropDownItems.Add(new ToolStripSeparator());
            foreach (EditorTool tool in GetMostUsedEligibleTools())
            {
                ToolStripMenuItem item = new(GetToolDisplayName(tool)) { Checked = ResolvePinnedTool(slotNumber) == tool };
                GaldaVioMenuStyle.SetIcon(item, ToolIcon(tool));
                EditorTool capturedTool = tool;
                item.Click += (_, _) => PinMostUsedSlot(capturedSlot, capturedTool);
                slot.DropDownItems.Add(item);
            }
            customize.DropDownItems.Add(slot);
        }
        menu.Items.Add(customize);
        ThemeContextMenu(menu);
        // The menu opens just below the anchor control.
        menu.Show(anchor, new Point(0, anchor.Height));
    }

    private void ShowMostUsedSlotMenu(Control anchor, int slot)
    {
        ContextMenuStrip menu = _mostUsedSlotMenu;
        ClearContextMenu(menu);
        // Automatic is checked when the slot has no valid pin.
        ToolStripMenuItem automatic = new("Automatic") { Checked = ResolvePinnedTool(slot) is null };
        automatic.Click += (_, _) => PinMostUsedSlot(slot, null);
        menu.Items.Add(automatic);
        menu.Items.Add(new ToolStripSeparator());
        foreach (EditorTool tool in GetMostUsedEligibleTools())
        {
            ToolStripMenuItem item = new($"Pin {GetToolDisplayName(tool)}")
            {
                Checked = ResolvePinnedTool(slot) == tool,
            };
            GaldaVioMenuStyle.SetIcon(item, ToolIcon(tool));
            EditorTool capturedTool = tool;
            item.Click += (_, _) => PinMostUsedSlot(slot, capturedTool);
            menu.Items.Add(item);
        }
        ThemeContextMenu(menu);
        menu.Show(anchor, new Point(0, anchor.Height));
    }

    private void PinMostUsedSlot(int slot, EditorTool? tool)
    {
        // A pin array shorter than three entries is padded first, so the write below stays in
        // range. ResolvePinnedTool reads the padded entries as automatic.
        SettingsGate.Mutate(_settings, settings =>
        {
            if (settings.EditorPinnedMostUsedTools.Length < 3)
            {
                string[] pins = settings.EditorPinnedMostUsedTools;
                Array.Resize(ref pins, 3);
                settings.EditorPinnedMostUsedTools = pins;
            }

            // A null tool stores null, which ResolvePinnedTool reads back as automatic. Otherwise
            // the tool's enum name is stored.
            settings.EditorPinnedMostUsedTools[slot] = tool?.ToString();
        });
        // The slots refresh right away from the changed settings, and the save is only queued.
        RefreshMostUsedTools();
        QueueEditorSettingsSave();
    }

    private static IEnumerable<EditorTool> GetMostUsedEligibleTools()
    {
        // Every enum value except Select can be pinned.
        return Enum.GetValues<EditorTool>().Where(tool => tool != EditorTool.Select);
    }

    private static bool TryParseTool(string value, out EditorTool tool)
    {
        // The match ignores case, and Enum.TryParse also accepts numeric strings.
        return Enum.TryParse(value, ignoreCase: true, out tool);
    }

    private void SyncModernToolSelection()
    {
        // The last shape variant used is remembered, so the shape rail button keeps showing it
        // while other tools are active.
        if (_editorState.Tool is EditorTool.Rectangle or EditorTool.FilledRectangle or EditorTool.Ellipse)
        {
            _shapeGroupTool = _editorState.Tool;
        }

        foreach (KeyValuePair<EditorTool, Button> button in _modernToolButtons)
        {
            // A button is selected when its tool is active or when it shares a group with the
            // active tool. Any button keyed to Rectangle, FilledRectangle or Ellipse lights up
            // while any of those three is active. The Line, HighlightText, Spotlight and Highlight
            // buttons light up together in the same way.
            bool selected = button.Key == _editorState.Tool ||
                (button.Key is EditorTool.Rectangle or EditorTool.FilledRectangle or EditorTool.Ellipse &&
                    _editorState.Tool is EditorTool.Rectangle or EditorTool.FilledRectangle or EditorTool.Ellipse) ||
                (button.Key is EditorTool.Line or EditorTool.HighlightText or EditorTool.Spotlight or EditorTool.Highlight &&
                    _editorState.Tool is EditorTool.Line or EditorTool.HighlightText or EditorTool.Spotlight or EditorTool.Highlight);
            button.Value.BackColor = selected ? _editorTheme.ButtonActive : _editorTheme.Button;
            button.Value.ForeColor = selected ? _editorTheme.SelectedText : _editorTheme.IconText;
            if (button.Value is EditorVectorButton vector)
            {
                vector.Selected = selected;
            }
        }

        // The pill and the variant icons are updated after the button colours are set.
        MoveToolSelectionPill();
        RefreshRailVariantPresentation();
    }

    private void RefreshRailVariantPresentation()
    {
        if (_modernToolButtons.TryGetValue(EditorTool.Rectangle, out Button drawButton) &&
            drawButton is EditorVectorButton draw)
        {
            // The label follows _shapeGroupTool rather than the active tool. For example, after an
            // Ellipse is drawn the button still reads "Shape — Ellipse" while Arrow is active.
            string label = _shapeGroupTool switch
            {
                EditorTool.FilledRectangle => "Filled rectangle",
                EditorTool.Ellipse => "Ellipse",
                _ => "Rectangle",
            };
            draw.ToolIcon = _shapeGroupTool;
            draw.Icon = null;
            draw.IconOnly = true;
            SetRailHelp(draw, $"Shape — {label}",
                "Choose a shape, then drag to draw it.", "R or O · Alt+Down for shapes");
            draw.Invalidate();
        }

        if (_modernToolButtons.TryGetValue(EditorTool.Privacy, out Button privacyButton) &&
            privacyButton is EditorVectorButton privacy)
        {
            // A selected privacy annotation's own mode takes priority over the default mode. Modes
            // not listed fall back to the blur icon and label.
            PrivacyMode mode = GetSelected() is PrivacyAnnotation selected ? selected.Mode : _editorState.DefaultPrivacyMode;
            (GaldaVioIcon icon, string label) = mode switch
            {
                PrivacyMode.Pixelate => (GaldaVioIcon.Pixelate, "Pixelate"),
                PrivacyMode.SecureRedaction => (GaldaVioIcon.SecureRedaction, "Secure redaction"),
                PrivacyMode.AutoSolidRedaction => (GaldaVioIcon.SecureRedaction, "Auto solid"),
                PrivacyMode.AutoGradientRedaction => (GaldaVioIcon.SecureRedaction, "Auto gradient"),
                PrivacyMode.CustomSolidRedaction => (GaldaVioIcon.SecureRedaction, "Custom solid"),
                PrivacyMode.CustomGradientRedaction => (GaldaVioIcon.SecureRedaction, "Custom gradient"),
                _ => (GaldaVioIcon.Blur, "Pretty blur"),
            };
            // The privacy button uses a plain icon, so ToolIcon is cleared and Icon is set, the
            // opposite of the shape button above.
            privacy.ToolIcon = null;
            privacy.Icon = icon;
            privacy.IconOnly = true;
            SetRailHelp(privacy, $"Blur / Censor — {label}",
                "Drag over content to apply, or choose another mode.", "B · Alt+Down for modes");
            privacy.Invalidate();
        }
    }
}
