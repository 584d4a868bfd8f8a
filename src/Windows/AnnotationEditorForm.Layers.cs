using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm : Form
{
    // StrokeWidth has several historical meanings (border width, ring thickness, …); change them all.
    private static AnnotationObject SetStrokeWidth(AnnotationObject annotation, Double width) => annotation switch
    {
        RectangleAnnotation a => a with { StrokeWidth = width },
        EllipseAnnotation a => a with { StrokeWidth = width },
        LineAnnotation a => a with { StrokeWidth = width },
        ArrowAnnotation a => a with { StrokeWidth = width },
        FreehandAnnotation a => a with { StrokeWidth = width },
        CounterAnnotation a => a with { StrokeWidth = width },
        LoupeAnnotation a => a with { BorderWidth = width },
        RulerAnnotation a => a with { StrokeWidth = width },
        ImageLayerAnnotation a when a.BorderWidth > 0 => a with { BorderWidth = width },
        _ => annotation
    };

    /// <summary>
    /// Black on a light swatch, white on a dark one. Rec. 709 luma - Rec. 601's weights
    /// (0.299/0.587/0.114) understate green and would misclassify mid-tone P3 colours.
    /// </summary>
    private static UInt32 GetContrastTextBgra(UInt32 bgra)
    {
        // The colour is packed as 0xAARRGGBB, so red sits in bits 16–23. Alpha is ignored for the
        // contrast decision.
        Int32 red = (Int32)((bgra >> 16) & 0xFF);
        Int32 green = (Int32)((bgra >> 8) & 0xFF);
        Int32 blue = (Int32)(bgra & 0xFF);
        // Perceived luminance (Rec. 709)
        Double luma = red * 0.2126 + green * 0.7152 + blue * 0.0722;
        // Example: pure green gives a luma of 255 * 0.7152 ≈ 182, which is at least 150, so the
        // text is near-black. Pure red gives about 54, so the text is white.
        return luma >= 150 ? 0xFF101010 : 0xFFFFFFFF;
    }


    /// <summary>
    /// Alpha is forced to 255, so a translucent stored colour still shows as an opaque swatch.
    /// </summary>
    private static Color ToDrawingColor(UInt32 bgra) => Color.FromArgb(255, (Int32)((bgra >> 16) & 0xFF), (Int32)((bgra >> 8) & 0xFF), (Int32)(bgra & 0xFF));

    /// <summary>
    /// The inverse of ToDrawingColor: the alpha of the input Color is discarded and the result is
    /// always opaque.
    /// </summary>
    private static uint ToOpaqueBgra(Color color) => 0xFF000000u | ((uint)color.R << 16) | ((uint)color.G << 8) | color.B;

    private static Boolean SnapshotsEqual(EditorSnapshot first, EditorSnapshot second) =>
        first.CropBounds == second.CropBounds
        && (ReferenceEquals(first.Objects, second.Objects) || first.Objects.SequenceEqual(second.Objects))
        && first.CanvasStyle == second.CanvasStyle;

    private static AnnotationObject WithNewId(AnnotationObject annotation)
    {
        // One id serves the whole copy. For an image layer, the asset entry name is derived from
        // that new id, so the copy does not point at the source's asset entry.
        Guid id = Guid.NewGuid();
        return annotation switch
        {
            RectangleAnnotation a => a with { Id = id },
            EllipseAnnotation a => a with { Id = id },
            LineAnnotation a => a with { Id = id },
            ArrowAnnotation a => a with { Id = id },
            TextAnnotation a => a with { Id = id },
            FreehandAnnotation a => a with { Id = id },
            HighlightAnnotation a => a with { Id = id },
            CounterAnnotation a => a with { Id = id },
            CursorAnnotation a => a with { Id = id },
            PrivacyAnnotation a => a with { Id = id },
            SpotlightAnnotation a => a with { Id = id },
            LoupeAnnotation a => a with { Id = id },
            RulerAnnotation a => a with { Id = id },
            ImageLayerAnnotation a => a with { Id = id, AssetEntryName = EditableProjectStore.GetImageEntryName(id) },
            _ => annotation
        };
    }

    /// <summary>
    /// A RenderedFrame as a Bitmap. Frames carry straight alpha on the CPU.
    /// </summary>
    private static Bitmap ToBitmap(RenderedFrame frame) => ToBitmap(frame.BgraPixels, frame.Width, frame.Height);

    /// <summary>
    /// Straight-alpha BGRA bytes as a Format32bppArgb bitmap.
    /// </summary>
    private static Bitmap ToBitmap(ReadOnlyMemory<byte> bgraPixels, Int32 width, Int32 height) =>
        ToBitmap(bgraPixels, width, height, premultipliedAlpha: false);

    /// <summary>
    /// BGRA bytes as a bitmap under the requested format. The format MUST match the pixel contract:
    /// GDI+ treats Format32bppArgb bytes as straight and Format32bppPArgb bytes as premultiplied,
    /// so rasterising one bitmap's contents into another with the wrong format flags darkens (the
    /// straight-vs-premultiplied class of bug) - e.g. the two-layer cut-out draw of a semi-translucent
    /// subject would land dimmer than the standalone-PNG export.
    /// </summary>
    private static Bitmap ToBitmap(ReadOnlyMemory<byte> bgraPixels, Int32 width, Int32 height, Boolean premultipliedAlpha)
    {
        // The same format is used for the allocation and for LockBits, so the bytes are written
        // without conversion.
        PixelFormat pixelFormat = premultipliedAlpha ? PixelFormat.Format32bppPArgb : PixelFormat.Format32bppArgb;
        Bitmap bitmap = new(width, height, pixelFormat);
        BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, pixelFormat);

        try
        {
            // The checked arithmetic turns an oversized width or height into an OverflowException
            // instead of a wrapped, undersized copy length.
            Int32 rowWidth = checked(width * 4);
            Byte[] inputBytes;
            Int32 sourceOffset = 0;
            // Borrowing the backing array avoids copying the whole buffer. The segment's offset
            // has to travel with it, because the memory may start partway into that array.
            if (MemoryMarshal.TryGetArray(bgraPixels, out ArraySegment<Byte> segment) && segment.Array is not null)
            {
                inputBytes = segment.Array;
                sourceOffset = segment.Offset;
            }
            else
            {
                // Memory that is not array-backed is copied once, so that Marshal.Copy has an
                // array to read from.
                inputBytes = bgraPixels.ToArray();
            }

            if (data.Stride == rowWidth)
            {
                // When the bitmap's rows are packed exactly width * 4 bytes apart, the whole image
                // goes over in one copy. The source must then hold at least rowWidth * height
                // bytes after sourceOffset.
                Marshal.Copy(inputBytes, sourceOffset, data.Scan0, checked(rowWidth * height));
            }
            else
            {
                // GDI+ may pad each bitmap row past width * 4. The rows are then copied one at a
                // time: the source stays tightly packed while the destination advances by Stride.
                for (Int32 rowIndex = 0; rowIndex < height; rowIndex++)
                {
                    checked
                    {
                        Marshal.Copy(inputBytes, sourceOffset + (rowIndex * rowWidth), IntPtr.Add(data.Scan0, rowIndex * data.Stride), rowWidth);
                    }
                }
            }
        }
        finally
        {
            // Unlocking in finally keeps the bitmap usable even if a copy throws. The exception
            // still propagates, and the caller never receives the bitmap.
            bitmap.UnlockBits(data);
        }

        return bitmap;
    }

    protected override void Dispose(Boolean disposing)
    {
        if (disposing)
        {
            // Take command first: menus reach this through the WndProc and commands run after it
            // returns, so the flag must be up before the render backend below is released.
            _closing = true;
            Application.Idle -= this.SyncInspectorOnIdle;
            _commandPalette?.Dispose();
            _redactionLifetime.Cancel();
            // The generation is bumped so that renders started under the old value no longer match
            // the current generation.
            Interlocked.Increment(ref _renderGeneration);
            this.CancelLivePreviewGesture();
            _displayPreviewCacheTimer.Dispose();
            this.DisposeDisplayPreviewCache();
            _gpuCanvas?.Dispose();

            _checkerboardBrush?.Dispose();
            this.DisposeModernEditorChrome();
            _previewBitmap?.Dispose();
            _previewBitmap = null;
            // The workers are released last, after everything that could still queue work onto
            // them has been torn down.
            this.ReleaseEditorWorkers();
        }

        base.Dispose(disposing);
    }

    private DeviceModel LayerDevice
    {
        get
        {
            DeviceFrameSettings settings = GetCanvasStyle().Device;
            return settings is not null && settings.Enabled ? DeviceCatalog.Resolve(settings.DeviceId) : null;
        }
    }

    private enum LayerGroup
    {
        Front,
        Screen,
        Back
    }

    private static LayerGroup GroupOf(AnnotationObject item) =>
        !AnnotationCompositor.IsDeviceSceneObject(item) ? LayerGroup.Screen : item.BehindDevice ? LayerGroup.Back : LayerGroup.Front;

    /// <summary>The device's short noun for layer messages: "Behind the laptop."</summary>
    private static String DeviceNoun(DeviceModel device) => device.Name.Split(' ')[0].ToLowerInvariant();

    // The synthetic device row takes the place in the list where the background image sits,
    // with a null entry that that row renders as.

    /// <summary>
    /// The layers list, topmost first, one list for screen and device layers alike: the device
    /// frame keeps its three render passes (front, screen, back) but the user's ordering is one
    /// lane, with the device sitting between the two groups at the spot of the old background.
    /// Without a device the device row is absent and every layer renders above the image.
    /// </summary>
    private List<(AnnotationObject? Layer, Boolean Nested)> LayerDisplayEntries()
    {
        IReadOnlyList<AnnotationObject> objects = _document.Objects;
        List<(AnnotationObject, Boolean)> entries = new(objects.Count + 1);

        if (LayerDevice is null)
        {
            // Without a device the list is simply the objects reversed, topmost first, and there
            // is no null row.
            for (Int32 index = objects.Count - 1; index >= 0; index--)
            {
                entries.Add((objects[index], false));
            }

            return entries;
        }

        foreach (LayerGroup group in new[] { LayerGroup.Front, LayerGroup.Screen, LayerGroup.Back })
        {
            if (group == LayerGroup.Screen)
            {
                // The null entry stands for the device row. It is added once, after every front
                // layer and before the first screen layer.
                entries.Add((null, false));
            }

            for (Int32 index = objects.Count - 1; index >= 0; index--)
            {
                if (GroupOf(objects[index]) == group)
                {
                    // Only screen-group entries are flagged as IsBackground; front and back layers
                    // are flagged false.
                    entries.Add((objects[index], group == LayerGroup.Screen));
                }
            }
        }

        return entries;
    }

    /// <summary>
    /// Reorders a layer within its lane, or - in device mode - across the device (behind/before
    /// it, always onto its screen side). One lane order drives both render passes, so normal
    /// moves, keyboard nudges and rows dragged over the device row all land through here.
    /// </summary>
    private Boolean MoveLayer(Guid id, LayerMove move, Guid? dropTarget = null)
    {
        AnnotationObject item = _document.Objects.FirstOrDefault(annotation => annotation.Id == id);

        if (item is null)
        {
            return false;
        }

        Boolean device = LayerDevice is not null;
        Dictionary<Guid, AnnotationObject> byId = _document.Objects.ToDictionary(annotation => annotation.Id);
        // Without a device, every layer is treated as one screen lane, so AcrossDevice has no
        // marker to cross.
        LayerGroup group = device ? GroupOf(item) : LayerGroup.Screen;

        // The lane: top to bottom, the device row between the front and back groups.
        List<Guid> lane = device
            ? group != LayerGroup.Screen
                ? [.. ColumnIds(LayerGroup.Front), DeviceLayerId, .. ColumnIds(LayerGroup.Back)]
                : ColumnIds(LayerGroup.Screen)
            : [.. _document.Objects.Reverse().Select(o => o.Id)];

        // This copy of the lane is compared after the insert. A move that changes nothing, such as
        // Up on the top row, returns false without recording an undo step or re-rendering.
        Guid[] before = lane.ToArray();
        Int32 index = lane.IndexOf(id);
        lane.RemoveAt(index);
        // The marker is looked up after the moved id is removed, so it indexes the shortened lane
        // that the insert works on.
        Int32 marker = lane.IndexOf(DeviceLayerId);

        Int32 newIndex = move switch
        {
            LayerMove.Up => Math.Max(0, index - 1),
            LayerMove.Down => Math.Min(lane.Count, index + 1),
            LayerMove.ToFront => 0,
            LayerMove.ToBack => lane.Count,
            // Right across the device: in front of it if this is a behind layer, otherwise behind it.
            LayerMove.AcrossDevice => marker >= 0
                ? (group == LayerGroup.Front ? marker + 1 : marker)
                : index,
            _ => DropIndex() // LayerMove.AtDrop
        };

        lane.Insert(newIndex, id);

        if (lane.SequenceEqual(before))
        {
            return false;
        }

        // Write the lane back into the layers, re-deriving groups: crossing the device flips the
        // item's side and the device row's position flips everyone else's.
        List<AnnotationObject> reordered;

        if (!device)
        {
            reordered = [.. lane.Select(key => byId[key])];
        }
        else
        {
            // Split the lane at the device row: above it is in front, below it is behind.
            List<Guid> front = [.. group == LayerGroup.Screen ? ColumnIds(LayerGroup.Front) : lane.TakeWhile(key => key != DeviceLayerId)];
            List<Guid> back = [.. group == LayerGroup.Screen ? ColumnIds(LayerGroup.Back) : lane.SkipWhile(key => key != DeviceLayerId).Skip(1)];
            List<Guid> screen = group == LayerGroup.Screen ? lane : ColumnIds(LayerGroup.Screen);

            // Screen layers are always written with BehindDevice false, and only the slice below
            // the device row is marked as behind. This is how a crossing flips the side of the
            // moved item.
            List<AnnotationObject> regrouped = [.. front.Select(key => Behind(byId[key], false)), .. screen.Select(key => Behind(byId[key], false)), .. back.Select(key => Behind(byId[key], true))];
            reordered = regrouped;
        }

        // The lists above are built topmost first, but the document stores objects bottom first,
        // so the order is flipped before it is written back.
        reordered.Reverse();

        EditorSnapshot snapshot = Snapshot();
        _document = _document with { Objects = [.. reordered] };
        _editorState.SelectedId = id;
        _editorState.BaseImageSelected = false;
        RecordUndo(snapshot, false);
        QueuePreviewRender(false);
        SyncInspector();
        RefreshLayersPanel(true);

        // The status message names the device only when a front or back layer actually changed
        // sides.
        AnnotationObject moved = reordered.First(annotation => annotation.Id == id);
        UpdateToolStatus(
            device && group != LayerGroup.Screen && moved.BehindDevice != item.BehindDevice
                ? (moved.BehindDevice ? "Behind the " + DeviceNoun(LayerDevice) + "." : "In front of the " + DeviceNoun(LayerDevice) + ".")
                : "Layer order updated."
            , true);
        return true;

        Int32 DropIndex()
        {
            // A drop counts only on a target in the same group as the dragged item. Anything else
            // keeps the item at its original index, which is later detected as a no-op.
            if (dropTarget is not { } over || !byId.TryGetValue(over, out AnnotationObject target) || GroupOf(target) != group)
            {
                return index;
            }

            Int32 overIndex = lane.IndexOf(over);
            return overIndex < 0 ? index : GetDragDropTargetInsertionIndex(lane, overIndex);
        }

        List<Guid> ColumnIds(LayerGroup g) => [.. _document.Objects
            .Reverse()
            .Where(annotation => GroupOf(annotation) == g)
            .Select(annotation => annotation.Id)];
    }

    private void AddLayerOrderItems(ContextMenuStrip menu, Guid id)
    {
        AddItem("Bring to front", null, LayerMove.ToFront);
        AddItem("Move up", "Ctrl+]", LayerMove.Up);
        AddItem("Move down", "Ctrl+[", LayerMove.Down);
        AddItem("Send to back", null, LayerMove.ToBack);

        DeviceModel device = LayerDevice;

        // The cross-device entry is offered only for device-scene objects while a device is shown;
        // screen layers cannot cross.
        if (device is not null && _document.Objects.FirstOrDefault(annotation => annotation.Id == id) is { } item && GroupOf(item) != LayerGroup.Screen)
        {
            String noun = DeviceNoun(device);
            AddItem(item.BehindDevice ? "Bring in front of the " + noun : "Put behind the " + noun, null, LayerMove.AcrossDevice);
        }

        void AddItem(String text, String shortcut, LayerMove move)
        {
            ToolStripMenuItem entry = new(text) { ShortcutKeyDisplayString = shortcut };
            // The layer is selected before the move, so that selection and move both target the
            // clicked id.
            entry.Click += (_, _) =>
            {
                this.SelectLayerById(id);
                _ = this.MoveLayer(id, move);
            };
            _ = menu.Items.Add(entry);
        }
    }

    /// <summary>
    /// Right-click menu for an object on the canvas (per-annotation layer and clipboard commands).
    /// </summary>
    private void ShowCanvasObjectMenu(Point client)
    {
        // Remember it so the menu's verbs can pin their new annotation where the pointer was.
        _tilt3DPointerClient = client;
        AnnotationObject hit;

        if (this.Tilt3DEditActive)
        {
            hit = this.PickTilt3DObject(client, out _);
        }
        else if (this.DeviceEditActive)
        {
            hit = this.PickDeviceObject(client, out _);
        }
        else
        {
            hit = TryClientToSource(client, out AnnotationPoint pointer, false) ? HitTestPointer(pointer) : null;
        }

        if (hit is null)
        {
            return;
        }

        // A right-click on an unselected object, or during a multi-selection, collapses the
        // selection to that one object, so the menu's commands act on what was clicked.
        if (!_editorState.IsSelected(hit.Id) || this.IsMultiSelection)
        {
            _editorState.SelectedId = hit.Id;
            _editorState.BaseImageSelected = false;
            SyncInspector();
            this.RefreshLayerSelectionStyles();
            _canvas.Invalidate();
        }

        Guid targetId = hit.Id;
        // One menu instance is reused, and its old items are cleared before each rebuild.
        ContextMenuStrip menu = _canvasObjectMenu ??= new ContextMenuStrip();
        ClearContextMenu(menu);

        this.AddLayerOrderItems(menu, targetId);
        _ = menu.Items.Add(new ToolStripSeparator());
        _ = menu.Items.Add(new ToolStripMenuItem(
            "Copy",
            null,
            (_, _) =>
            {
                this.SelectLayerById(targetId);
                this.CopyObject();
            })
        { ShortcutKeyDisplayString = "Ctrl+C" });
        _ = menu.Items.Add(new ToolStripMenuItem(
            "Duplicate",
            null,
            (_, _) =>
            {
                this.SelectLayerById(targetId);
                this.DuplicateSelectedObject();
            })
        { ShortcutKeyDisplayString = "Ctrl+D" });

        _ = menu.Items.Add(new ToolStripSeparator());
        _ = menu.Items.Add(new ToolStripMenuItem(
            "Delete",
            null,
            (_, _) =>
            {
                this.SelectLayerById(targetId);
                this.DeleteSelected();
            })
        { ShortcutKeyDisplayString = "Del" });

        ThemeContextMenu(menu);
        menu.Show(_canvas, client);
    }

    /// <summary>
    /// The device's row in the layers list: one row, toggled in place between two voices. With no
    /// layer selected it is the frame itself (click opens its settings); with a layer selected
    /// the same row says where that layer stands against the device. The drag party piece is
    /// that second voice made manipulable - a layer dropped on the row crosses the device - and
    /// it never grows a duplicate layer: the list stays one lane, the device one of its rows.
    /// </summary>
    private EditorVectorButton CreateDeviceLayerRow()
    {
        _layerRowFont ??= AppTypography.CreateBody(9.75f);
        EditorVectorButton row = new()
        {
            Icon = GaldaVioIcon.Laptop,
            TileTheme = _editorTheme,
            ListRow = true,
            RowHover = _layerRowHover,
            FocusRingColor = _editorTheme.Accent,
            Width = ScaleEditorMetric(294),
            Height = ScaleEditorMetric(48),
            Margin = EditorPad(0, 4, 0, 2),
            FlatStyle = FlatStyle.Flat,
            TextAlign = ContentAlignment.MiddleLeft,
            Cursor = Cursors.Hand,
            AccessibleDescription = "Layers above it stand in front of the device, layers below it behind. Click for the device's settings.",
            Tag = DeviceLayerRowTag,
            BackColor = _editorTheme.PanelBottom,
            ForeColor = _editorTheme.MutedText,
            Font = _layerRowFont,
            Radius = 8,
            BorderThickness = 1.1f,
            FlatAppearance =
            {
                BorderColor = _editorTheme.Border,
                MouseOverBackColor = _editorTheme.ButtonHover,
                MouseDownBackColor = _editorTheme.ButtonActive
            }
        };

        row.Click += (_, _) =>
        {
            // Clicking the device row clears the layer selection and selects the base image; the
            // device's settings open through the inspector.
            _editorState.SelectedId = null;
            _editorState.BaseImageSelected = true;
            this.EnterSelectionMode();
            RefreshLayerSelectionStyles();
            ShowInspectorTab(true);
        };

        row.AllowDrop = true;
        row.DragEnter += LayersListDragEnter;
        row.DragOver += LayersListDragOver;
        // A layer dropped on the device row is routed to DropLayer with DeviceLayerId as its
        // target.
        row.DragDrop += (_, eventArgs) => this.DropLayer(eventArgs, DeviceLayerId);
        return row;
    }

    /// <summary>Synced on every layers refresh, so a device changed elsewhere shows up as-is.</summary>
    private static void SyncDeviceLayerRow(EditorVectorButton row, DeviceModel device)
    {
        row.Text = device.Name;
        // The id prefix is matched ordinally and case-sensitively; every other device gets the
        // laptop icon.
        row.Icon = device.Id.StartsWith("phone", StringComparison.Ordinal) ? GaldaVioIcon.Phone : GaldaVioIcon.Laptop;
        row.RowDetail = "Above: in front · below: behind";
        row.AccessibleName = "Layer: " + device.Name;
    }

    /// <summary>
    /// The device row reads as a layer like any other: indented under the toolbar it is a layer
    /// row, at full width when it is the frame row standing alone.
    /// </summary>
    private void IndentLayerRow(EditorVectorButton row, Boolean indented)
    {
        Padding wanted = EditorPad(indented ? EditorCornerRadius : 0, 0, 0, 2);
        Int32 wantedWidth = ScaleEditorMetric(indented ? 276 : 294);

        // Margin and Width are set only when they differ, so a refresh that changes nothing does
        // not trigger extra layout.
        if (row.Margin != wanted)
        {
            row.Margin = wanted;
        }
        if (row.Width != wantedWidth)
        {
            row.Width = wantedWidth;
        }
    }

    private Boolean LightGizmoVisible => !_presentationMode
        && _editorState.BaseImageSelected
        && _editorState.Tool == EditorTool.Select
        && GetCanvasStyle().Lighting.Enabled
        && !this.Tilt3DFramingActive;

    private Boolean LightGizmoDragging => _lightGizmoDrag != LightGizmoPart.None;
}
