/*
 * Styles the inspector tab buttons and keeps a virtualized Layers list in the editor's inspector
 * in step with the document and the selection. Refresh requests are merged through BeginInvoke
 * into RefreshLayersPanel, which updates the tab caption and, while Layers is showing, creates
 * rows only for the scroll window and uses spacer panels for the rest. A signature of the visible
 * rows lets a scroll pass that changes nothing skip the rebuild and only repaint selection.
 * RefreshLayerSelectionStyles compares the selection with the cached _styled* fields to restyle
 * only the rows that changed. Object rows carry their annotation Guid in Tag, the device row
 * carries DeviceLayerRowTag, and the base image row has a null Tag.
 */
namespace GaldaVio.Windows;

using System.Drawing.Drawing2D;
using System.Drawing.Text;
using GaldaVio.Core;

internal sealed partial class AnnotationEditorForm
{
    /// <summary>
    /// A null button is ignored. For the others, the order matters: the general styling comes
    /// first, and the context-button block at the end then overrides parts of it.
    /// </summary>
    private void StyleInspectorTab(Button? button, bool selected)
    {
        if (button is null)
        {
            return;
        }

        // The tab font is created once and shared by every tab styled after that.
        _inspectorTabFont ??= AppTypography.CreateCommand(8.5f);

        // A tab that sits under a selection pill stays quiet: the shared
        // selection pill carries "selected" instead of an accent tint.
        var pillOverSegment = button is EditorVectorButton tabPill && tabPill.SelectionPill is { };
        // A selected tab with no pill gets AccentSubtle. A tab under a pill gets Button when
        // PaintsSegmentTracks is true. Every other tab gets PanelBottom.
        button.BackColor = selected && !pillOverSegment
            ? _editorTheme.AccentSubtle
            : pillOverSegment && PaintsSegmentTracks ? _editorTheme.Button : _editorTheme.PanelBottom;
        button.FlatAppearance.BorderSize = 0;
        // The hover colour keeps the accent tint on a selected, pill-less tab, so hovering it does
        // not look like a change of selection.
        button.FlatAppearance.MouseOverBackColor = selected && !pillOverSegment
            ? _editorTheme.AccentSubtle
            : _editorTheme.ButtonHover;
        button.FlatAppearance.MouseDownBackColor = _editorTheme.ButtonActive;
        // In high contrast, a selected tab uses SelectedText instead of Accent for its text.
        button.ForeColor = selected
            ? (SystemInformation.HighContrast ? _editorTheme.SelectedText : _editorTheme.Accent)
            : _editorTheme.IconText;
        button.Font = _inspectorTabFont;
        if (button is EditorVectorButton vectorTab)
        {
            vectorTab.FocusRingColor = _editorTheme.Accent;
            vectorTab.PillTheme = _editorTheme;
            vectorTab.Selected = selected;
        }

        // The canvas context button always ends up with a bordered Button chip and Text colour,
        // whether or not it is selected, because these lines run after the general styling.
        if (button == _canvasInspectorContextButton)
        {
            button.BackColor = _editorTheme.Button;
            button.ForeColor = _editorTheme.Text;
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.BorderColor = _editorTheme.Border;
            button.FlatAppearance.MouseOverBackColor = _editorTheme.ButtonHover;
            if (button is EditorVectorButton contextChip)
            {
                contextChip.BorderThickness = 1.35f;
                contextChip.Radius = 10;
            }
        }
    }

    /// <summary>
    /// Many scroll or change events in one message-loop turn cause only one refresh, because the
    /// flag is set before BeginInvoke. BeginInvoke needs a window handle, and a refresh is
    /// pointless while Properties hides the list, so both cases return early.
    /// </summary>
    private void QueueLayersViewportRefresh()
    {
        if (_layersRefreshQueued || _closing || _inspectorShowingProperties || !IsHandleCreated)
        {
            return;
        }

        _layersRefreshQueued = true;
        BeginInvoke(() =>
        {
            // The flag is cleared before the refresh, so any change made during the pass can queue
            // another refresh.
            _layersRefreshQueued = false;
            // The form may have started closing between queueing and running.
            if (!_closing && !IsDisposed)
            {
                RefreshLayersPanel(refreshContext: true);
            }
        });
    }

    private void RefreshLayersPanel(bool refreshContext = true)
    {
        // Realizing rows can re-enter this method; the guard keeps a nested pass
        // from running while the outer pass is still writing its state.
        if (_realizingLayers || _closing)
        {
            return;
        }

        if (refreshContext)
        {
            // The context chrome is refreshed even when the list does not exist yet.
            RefreshInspectorContextChrome(autoOpenSelection: true);
        }

        if (_modernLayersList is null)
        {
            return;
        }

        // The caption counts the objects plus one. For example, 3 objects show "Layers · 4".
        var count = _document.Objects.Count + 1;
        _layersTabButton!.Text = $"Layers · {count}";
        _layersTabButton.AccessibleName = $"Layers, {count} items";

        if (_inspectorShowingProperties)
        {
            // The Layers grid is hidden anyway; don't rebuild tiles offscreen.
            _renderedLayerSignature = null;
            return;
        }

        // The flag is reset in finally, so an exception cannot leave later refreshes blocked by
        // the guard.
        _realizingLayers = true;
        try
        {
            RealizeVisibleLayerRows();
        }
        finally
        {
            _realizingLayers = false;
        }
    }

    private void RealizeVisibleLayerRows()
    {
        // The row height is 50 px at 96 DPI, scaled with the DPI: 144 DPI gives 75. Math.Max keeps
        // it at least 1, because it is used as a divisor below.
        var stride = Math.Max(1, (int)Math.Round(50d * DeviceDpi / 96d));
        // Top-first: topmost real layer, ..., oldest, then the pinned device and
        // base rows — materialized once per pass so the windowed signature and
        // realized rows agree.
        var display = LayerDisplayEntries();
        var count = display.Count;
        // An empty document reserves extra height for the guidance hint added above the rows.
        var header = _document.Objects.Count == 0 ? EditorToolRailWidth : 0;
        // The virtual height covers every display entry plus the base row, plus 10 px. For
        // example, 4 entries with a 50 px stride give 5 × 50 + 10 = 260.
        _layersViewport!.SetVirtualContentHeight((count + 1) * stride + 10 + header);

        // The window starts one row above the first visible one. For example, offset 230 with
        // stride 50 gives 4 − 1 = 3, clamped to 0..count.
        var start = Math.Clamp(_layersViewport!.ScrollOffset / stride - 1, 0, count);
        // The window covers the rows that fit, plus 4 as a buffer. Index count is the base row, so
        // the end is capped at count + 1. For example, height 300, stride 50 and start 3 give 3 +
        // 6 + 4 = 13.
        var end = Math.Min(count + 1, start + Math.Max(1, _layersViewport.Height / stride) + 4);

        // Only display entries are sliced here; the base row at index count is handled separately.
        // Math.Max(0, …) keeps the length valid when the window begins at the base row.
        var visibleDisplay = display.GetRange(start, Math.Max(0, Math.Min(end, count) - start)).ToArray();

        // The signature pairs each id with its title, its detail and a tab for nesting. A rename,
        // a detail change or a re-nesting therefore forces a rebuild.
        var signature = visibleDisplay.Select(entry =>
        {
            if (entry.Layer is { } layer)
            {
                return (layer.Id, GetInspectorTitle(layer) + GetLayerRowDetail(layer) + (entry.Nested ? "\t" : ""));
            }

            // A null layer stands for the device row, keyed by DeviceLayerId and the device name.
            return (DeviceLayerId, LayerDevice?.Name ?? "");
        }).ToArray();

        // Reusing rows also needs the same window start and the same Original image, since the
        // base row shows its size. The number of row buttons must also match end − start; spacers
        // are Panels and are not counted.
        if (_realizedLayerStart == start &&
            _realizedLayerOriginal == _document.Original &&
            _renderedLayerSignature is not null &&
            _renderedLayerSignature.SequenceEqual(signature) &&
            _modernLayersList!.Controls.OfType<EditorVectorButton>().Count() == end - start)
        {
            // The visible structure is unchanged (true for most scroll passes): keep
            // the realized rows and refresh only the selection paint.
            // _renderedLayerSignature is null'ed when the inspector swaps the panel away.
            RefreshLayerSelectionStyles();
            return;
        }

        // After a rebuild every realized row has just been styled, so the cached selection state
        // is recorded to let RefreshLayerSelectionStyles skip redundant work.
        UpdateRealizedLayerRows(visibleDisplay, start, end, count, stride);
        _renderedLayerSignature = signature;
        _realizedLayerStart = start;
        _realizedLayerOriginal = _document.Original;
        _styledLayerSelectionId = _editorState.SelectedId;
        _styledLayerSelectionVersion = _editorState.SelectionVersion;
        _styledBaseLayerSelected = _editorState.BaseImageSelected;
        _styledLayerSelectionMulti = IsMultiSelection;
    }

    /// <summary>
    /// Rebuilds the list's children in display order. Existing object rows are reused by Guid and
    /// missing ones are created, and those created rows are returned. Controls no longer wanted are
    /// disposed.
    /// </summary>
    private List<Control> UpdateRealizedLayerRows(
        (AnnotationObject? Layer, bool Nested)[] display,
        int first,
        int end,
        int count,
        int stride)
    {
        // Existing object rows are indexed by their Guid tag, so a row that stays in the window
        // survives the rebuild.
        var objectRows = _modernLayersList!.Controls
            .OfType<EditorVectorButton>()
            .Where(row => row.Tag is Guid)
            .ToDictionary(row => (Guid)row.Tag!);
        var newRows = new List<Control>();
        var rows = new List<Control>();
        // The top spacer stands in for the rows above the window, so scroll positions stay
        // correct. For example, first 3 with stride 50 gives a 150 px spacer.
        if (first > 0)
        {
            rows.Add(CreateLayerSpacer(first * stride));
        }

        if (_document.Objects.Count == 0)
        {
            // Empty guidance sits above the device and base rows.
            rows.Add(CreateEmptyLayersHint());
        }

        foreach (var entry in display)
        {
            var annotation = entry.Layer;
            var nested = entry.Nested;
            // A null layer means the device row. It is added only while LayerDevice is non-null,
            // and the existing row is reused when present.
            if (annotation is null)
            {
                var device = LayerDevice;
                if (device is not null)
                {
                    var deviceRow = _modernLayersList!.Controls.OfType<EditorVectorButton>()
                        .FirstOrDefault(item => item.Tag == DeviceLayerRowTag);
                    if (deviceRow is null)
                    {
                        deviceRow = CreateDeviceLayerRow();
                        newRows.Add(deviceRow);
                    }

                    SyncDeviceLayerRow(deviceRow, device);
                    rows.Add(deviceRow);
                }

                continue;
            }

            if (!objectRows.TryGetValue(annotation.Id, out var row))
            {
                row = CreateLayerRow(annotation);
                newRows.Add(row);
            }

            // Reused rows are updated again here, because their title, detail, selection or
            // nesting may have changed since they were created.
            row.Text = GetInspectorTitle(annotation);
            row.RowDetail = GetLayerRowDetail(annotation);
            row.AccessibleDescription = row.RowDetail;
            StyleLayerRowSelection(row, _editorState.IsSelected(annotation.Id));
            IndentLayerRow(row, nested);
            rows.Add(row);
        }

        // end > count means the base row's index falls inside the window.
        if (end > count)
        {
            var baseRow = _modernLayersList.Controls.OfType<EditorVectorButton>().FirstOrDefault(row => row.Tag is null)
                ?? CreateBaseLayerRow();
            baseRow.RowDetail = $"{_document.Original.Width} × {_document.Original.Height} px · pixels stay untouched";
            StyleLayerRowSelection(baseRow, _editorState.BaseImageSelected);
            rows.Add(baseRow);
        }

        // The bottom spacer covers the rows past the window, plus 6 px. For example, count 20 and
        // end 13 give 8 × 50 + 6 = 406.
        if (end < count + 1)
        {
            rows.Add(CreateLayerSpacer((count + 1 - end) * stride + 6));
        }

        _modernLayersList.SuspendLayout();
        try
        {
            // Any child not in the new list is disposed together with its context menu. ToArray
            // takes a copy first, because disposing a child removes it from the Controls
            // collection being enumerated.
            foreach (var stale in _modernLayersList.Controls.Cast<Control>()
                .Except(rows).ToArray())
            {
                stale.ContextMenuStrip?.Dispose();
                stale.Dispose();
            }

            // Children are added when missing and reordered to match the rows list, so the layout
            // stacks them top-first.
            for (var i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                if (!ReferenceEquals(row.Parent, _modernLayersList))
                {
                    _modernLayersList.Controls.Add(row);
                }

                _modernLayersList.Controls.SetChildIndex(row, i);
            }
        }
        finally
        {
            // Layout is resumed in finally, so an exception while swapping rows cannot leave the
            // list suspended.
            _modernLayersList.ResumeLayout(performLayout: true);
        }

        return newRows;
    }

    /// <summary>
    /// The spacer is a 1 px wide, unfocusable panel whose height alone reserves scroll space.
    /// </summary>
    private static Panel CreateLayerSpacer(int height) => new()
    {
        Height = height,
        Width = 1,
        Margin = Padding.Empty,
        TabStop = false
    };

    /// <summary>
    /// The hint's height comes from FitWrappedHeight for its text and font, and is then scaled by
    /// ScaleEditorMetric.
    /// </summary>
    private ModernTextLabel CreateEmptyLayersHint()
    {
        _layerRowFont ??= AppTypography.CreateBody(9.75f);
        const string text = "Nothing added yet. Draw with a tool on the left, or paste an image with Ctrl+V. New layers stack above the original.";
        return new ModernTextLabel
        {
            Text = text,
            Width = ScaleEditorMetric(294),
            Height = ScaleEditorMetric(FitWrappedHeight(text, _layerRowFont, 290, 64)),
            Margin = EditorPad(4, 4, 0, 12),
            Font = _layerRowFont,
            ForeColor = _editorTheme.MutedText,
            AccessibleName = "No layers yet"
        };
    }

    private void RefreshLayerSelectionStyles()
    {
        RefreshInspectorContextChrome(autoOpenSelection: true);
        if (_modernLayersList is null)
        {
            return;
        }

        // Nothing has changed since the last styling, so no rows are touched.
        if (_styledLayerSelectionId == _editorState.SelectedId &&
            _styledLayerSelectionVersion == _editorState.SelectionVersion &&
            _styledBaseLayerSelected == _editorState.BaseImageSelected)
        {
            return;
        }

        _layerRowFont ??= AppTypography.CreateBody(9.75f);
        _layerRowSelectedFont ??= AppTypography.Create(9.75f, UiFontWeight.SemiBold, role: UiFontRole.Body);

        // When either the old or the new selection has several layers, a single old/new swap
        // cannot cover every row, so all rows are restyled.
        if (IsMultiSelection || _styledLayerSelectionMulti)
        {
            RestyleAllLayerRows();
            return;
        }

        // The previous selection is unstyled, whether it was an object row or the base row. It may
        // be scrolled out and not realized; in that case nothing is found.
        if (_styledLayerSelectionId is { } oldId)
        {
            var oldRow = _modernLayersList.Controls.OfType<EditorVectorButton>()
                .FirstOrDefault(row => row.Tag is Guid rowId && rowId == oldId);
            if (oldRow is not null)
            {
                StyleLayerRowSelection(oldRow, false);
            }
        }
        else if (_styledBaseLayerSelected)
        {
            var oldRow = _modernLayersList.Controls.OfType<EditorVectorButton>()
                .FirstOrDefault(row => row.Tag is null);
            if (oldRow is not null)
            {
                StyleLayerRowSelection(oldRow, false);
            }
        }

        // The new selection is styled if its row is realized. Rows realized later are styled when
        // they are created or updated.
        if (_editorState.SelectedId is { } newId)
        {
            var newRow = _modernLayersList.Controls.OfType<EditorVectorButton>()
                .FirstOrDefault(row => row.Tag is Guid rowId && rowId == newId);
            if (newRow is not null)
            {
                StyleLayerRowSelection(newRow, true);
            }
        }
        else if (_editorState.BaseImageSelected)
        {
            var newRow = _modernLayersList.Controls.OfType<EditorVectorButton>()
                .FirstOrDefault(row => row.Tag is null);
            if (newRow is not null)
            {
                StyleLayerRowSelection(newRow, true);
            }
        }

        _styledLayerSelectionId = _editorState.SelectedId;
        _styledLayerSelectionVersion = _editorState.SelectionVersion;
        _styledBaseLayerSelected = _editorState.BaseImageSelected;
        // Multi is recorded as false because this path runs only when neither the old nor the new
        // selection had several layers.
        _styledLayerSelectionMulti = false;
    }

    /// <summary>
    /// Rows with a Guid tag follow IsSelected. A null-tag row follows BaseImageSelected. The device
    /// row's tag is neither, so it is always styled as unselected.
    /// </summary>
    private void RestyleAllLayerRows()
    {
        foreach (var row in _modernLayersList!.Controls.OfType<EditorVectorButton>())
        {
            var id = row.Tag as Guid?;
            var selected = id is { } layerId
                ? _editorState.IsSelected(layerId)
                : row.Tag is null && _editorState.BaseImageSelected;
            StyleLayerRowSelection(row, selected);
        }

        _styledLayerSelectionId = _editorState.SelectedId;
        _styledLayerSelectionVersion = _editorState.SelectionVersion;
        _styledBaseLayerSelected = _editorState.BaseImageSelected;
        _styledLayerSelectionMulti = IsMultiSelection;
    }

    private void StyleLayerRowSelection(EditorVectorButton row, bool selected)
    {
        // Any row without a Guid tag (base or device) uses the quieter PanelBottom and MutedText
        // colours and never gets the accent border.
        var baseRow = row.Tag is not Guid;
        row.BackColor = selected
            ? _editorTheme.ButtonActive
            : baseRow ? _editorTheme.PanelBottom : _editorTheme.Card;
        row.ForeColor = selected
            ? _editorTheme.SelectedText
            : baseRow ? _editorTheme.MutedText : _editorTheme.Text;
        row.FlatAppearance.BorderColor = selected && !baseRow
            ? _editorTheme.Accent
            : _editorTheme.Border;
        row.Font = _layerRowFont;
        row.TileTheme = _editorTheme;
        row.Selected = selected;
        row.Invalidate();
    }

    private EditorVectorButton CreateLayerRow(AnnotationObject annotation)
    {
        _layerRowFont ??= AppTypography.CreateBody(9.75f);
        _layerRowSelectedFont ??= AppTypography.Create(9.75f, UiFontWeight.SemiBold, role: UiFontRole.Body);
        // The selection state is read once, so the row is created already styled to match the
        // current selection.
        var selected = _editorState.IsSelected(annotation.Id);

        var row = new EditorVectorButton
        {
            Text = GetInspectorTitle(annotation),
            ToolIcon = LayerRowTool(annotation),
            TileTheme = _editorTheme,
            ListRow = true,
            RowHover = _layerRowHover,
            RowDetail = GetLayerRowDetail(annotation),
            FocusRingColor = _editorTheme.Accent,
            Width = ScaleEditorMetric(294),
            Height = ScaleEditorMetric(48),
            Margin = EditorPad(0, 0, 0, 2),
            FlatStyle = FlatStyle.Flat,
            TextAlign = ContentAlignment.MiddleLeft,
            Cursor = Cursors.Hand,
            Tag = annotation.Id,
            Selected = selected,
            BackColor = selected ? _editorTheme.ButtonActive : _editorTheme.Card,
            ForeColor = selected ? _editorTheme.SelectedText : _editorTheme.Text,
            Font = _layerRowFont,
            Radius = 8,
            BorderThickness = 1.25f
        };
        row.FlatAppearance.BorderColor = selected ? _editorTheme.Accent : _editorTheme.Border;
        row.FlatAppearance.BorderSize = 1;
        row.FlatAppearance.MouseOverBackColor = _editorTheme.ButtonHover;
        row.FlatAppearance.MouseDownBackColor = _editorTheme.ButtonActive;
        row.AccessibleName = $"Layer: {GetInspectorTitle(annotation)}";
        row.AccessibleDescription = row.RowDetail;
        // Tag is read when the click happens rather than captured from annotation, and a row whose
        // Tag is not a Guid ignores clicks.
        row.Click += (_, _) =>
        {
            if (row.Tag is Guid id)
            {
                SelectLayerFromRow(id);
            }
        };
        // A double-click switches the inspector to Properties.
        row.DoubleClick += (_, _) => ShowInspectorTab(properties: true);

        // Button.MouseDown fires before Click, so the drag can be armed here and
        // the click from a press-release still selects normally.
        row.MouseDown += (_, eventArgs) =>
        {
            // Only a left press on an object row arms a drag. The press point is stored, and the
            // drag only counts as started once the mouse moves far enough.
            if (eventArgs.Button != MouseButtons.Left || row.Tag is not Guid id)
            {
                return;
            }

            _layerDragStart = eventArgs.Location;
            _layerDragId = id;
            _layerDragInProgress = false;
        };
        row.MouseMove += (_, eventArgs) =>
        {
            if (eventArgs.Button != MouseButtons.Left || _layerDragId is not { } id || _layerDragInProgress)
            {
                return;
            }

            // The threshold is a system drag-size rectangle centred on the press point; moves
            // inside it are treated as part of a click.
            var dragSize = SystemInformation.DragSize;
            var dragThreshold = new Rectangle(
                _layerDragStart.X - dragSize.Width / 2,
                _layerDragStart.Y - dragSize.Height / 2,
                dragSize.Width,
                dragSize.Height);

            if (dragThreshold.Contains(eventArgs.Location))
            {
                return;
            }

            // The in-progress flag is set before DoDragDrop, which blocks until the drop ends. The
            // finally block then clears both the flag and the armed id. The drag data is the layer
            // Guid in "D" string form.
            _layerDragInProgress = true;
            // Dragging from a multi-selection first narrows the selection to the dragged layer.
            CollapseSelectionForLayerDrag(id);
            try
            {
                _ = row.DoDragDrop(id.ToString("D"), DragDropEffects.Move);
            }
            finally
            {
                _layerDragInProgress = false;
                _layerDragId = null;
            }
        };
        // A press that never turned into a drag is disarmed on release.
        row.MouseUp += (_, _) =>
        {
            if (!_layerDragInProgress)
            {
                _layerDragId = null;
            }
        };

        // Rows accept layer drops as well as the list itself.
        row.AllowDrop = true;
        // Rows share the list's enter and over handlers, and a drop on a row passes that row's
        // layer id to DropLayer as the target.
        row.DragEnter += LayersListDragEnter;
        row.DragOver += LayersListDragOver;
        row.DragDrop += (_, eventArgs) =>
        {
            if (row.Tag is Guid id)
            {
                DropLayer(eventArgs, id);
            }
        };

        row.KeyDown += (_, eventArgs) =>
        {
            // Layer shortcuts follow standard design-tool muscle memory: delete,
            // copy (Ctrl+C), duplicate (Ctrl+D), paste (Ctrl+V), and Alt+Up/Down
            // to step the layer up/down the stack.
            if (eventArgs.Control && eventArgs.KeyCode == Keys.C)
            {
                CopyObject();
                eventArgs.SuppressKeyPress = true;
            }
            else if (eventArgs.Control && eventArgs.KeyCode == Keys.V)
            {
                PasteCopiedLayer();
                eventArgs.SuppressKeyPress = true;
            }
            else if (eventArgs.Control && eventArgs.KeyCode == Keys.D)
            {
                DuplicateSelectedObject();
                eventArgs.SuppressKeyPress = true;
            }
            else if (eventArgs.KeyCode == Keys.Delete)
            {
                DeleteSelected();
                eventArgs.SuppressKeyPress = true;
            }
            else if (eventArgs.Alt && eventArgs.KeyCode == Keys.Up)
            {
                MoveSelectedLayerStep(towardFront: true);
                eventArgs.SuppressKeyPress = true;
            }
            else if (eventArgs.Alt && eventArgs.KeyCode == Keys.Down)
            {
                MoveSelectedLayerStep(towardFront: false);
                eventArgs.SuppressKeyPress = true;
            }
        };

        // Each row gets its own context menu bound to its layer id. The menu is disposed along
        // with the row when the row is removed.
        row.ContextMenuStrip = CreateLayerContextMenu(annotation.Id);
        return row;
    }

    /// <summary>
    /// Ctrl or Shift toggles the layer in the selection; a plain click replaces the selection with
    /// this layer. Either way the base image is deselected, and then the mode, the inspector and
    /// the row styles are updated in that order.
    /// </summary>
    private void SelectLayerFromRow(Guid id)
    {
        if ((ModifierKeys & (Keys.Control | Keys.Shift)) != 0)
        {
            _editorState.ToggleSelected(id);
        }
        else
        {
            _editorState.SelectedId = id;
        }

        _editorState.BaseImageSelected = false;
        EnterSelectionMode();
        SyncInspector();
        RefreshLayerSelectionStyles();
    }

    /// <summary>
    /// Does nothing for a single selection. Otherwise it reduces the selection to the dragged layer
    /// and updates the inspector and row styles to match.
    /// </summary>
    private void CollapseSelectionForLayerDrag(Guid id)
    {
        if (!IsMultiSelection)
        {
            return;
        }

        _editorState.SelectedId = id;
        SyncInspector();
        RefreshLayerSelectionStyles();
    }
}
