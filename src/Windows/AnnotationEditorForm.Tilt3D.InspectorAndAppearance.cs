/*
 * Builds the device-frame card of the inspector and maps the pointer between window space and a
 * tilted device mockup. SyncDeviceInspector copies the stored DeviceFrameSettings into the card's
 * controls, and SetDeviceInspectorVisibility decides which rows show for the chosen device.
 * ShowDeviceItems loads per-device swatches and renders angle thumbnails on a worker thread, which
 * the paint callbacks draw once they arrive. The mapping helpers turn client points into
 * device-screen or scene coordinates and back through the last drawn frame size and
 * DeviceSceneRenderer. The _devicePlaneOverride field, set per press by PrepareDevicePointerPlane
 * and swapped for a while inside PickDeviceObject, decides which of the two planes those mappings
 * use.
 */
using System.Drawing.Drawing2D;
using System.Numerics;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm
{
    /// <summary>
    /// Returns before touching anything when the card has not been built. When the stored device id
    /// does not resolve, only the frame chip row is updated and every other row keeps its previous
    /// values. The two text boxes are skipped while they have focus, so text the user is typing is
    /// not replaced mid-edit. Fractional settings are shown as whole percentages and clamped to
    /// each spin box's range.
    /// </summary>
    private void SyncDeviceInspector(CanvasVisualStyle tilt3D)
    {
        if (_deviceFrameChips is null)
        {
            return;
        }

        bool targetingBase = _editorState.BaseImageSelected;
        DeviceFrameSettings settings = tilt3D.Device;

        _deviceFrameChips.Enabled = targetingBase;
        // Chip 0 means the frame is off and chip 1 means it is on.
        _deviceFrameChips.SelectedIndex = settings.Enabled ? 1 : 0;

        DeviceModel device = DeviceCatalog.Resolve(settings.DeviceId);
        if (device is null)
        {
            return;
        }

        ShowDeviceItems(device);
        // The device list's position in the catalogue becomes the combo box index, so the combo
        // box items must follow DeviceCatalog.All order.
        _deviceChoice.SelectedIndex = DeviceCatalog.All.ToList().IndexOf(device);
        // The stored id is passed through the device's own lookup, and the id that lookup returns
        // is what gets selected.
        _deviceAngles.SelectId(device.Angle(settings.AngleId).Id);
        _deviceColours.SelectId(device.Colour(settings.ColourId).Id);
        if (!_deviceAddress.Focused && _deviceAddress.Text != settings.Address)
        {
            _deviceAddress.Text = settings.Address;
        }

        if (!_deviceTab.Focused && _deviceTab.Text != settings.TabTitle)
        {
            _deviceTab.Text = settings.TabTitle;
        }

        // The Buttons enum value is used directly as the chip index, so the chip order must match
        // the enum's numeric values.
        _deviceButtons.SelectedIndex = (int)settings.Buttons;
        _deviceBackdrops.SelectId(DeviceBackdrops.Resolve(settings.Backdrop).Id);
        _deviceBackdrops.Invalidate();
        // Glare is stored as a fraction, so 0.35 shows as 35. A stored value of 1.7 would show as
        // 170, then be clamped to the control's Maximum if that is lower.
        _deviceGlare.Value = Math.Clamp(
            (decimal)Math.Round(settings.Glare * 100d), _deviceGlare.Minimum, _deviceGlare.Maximum);
        // Corners are stored in their displayed unit and are only rounded, not scaled by 100.
        _deviceCorners.Value = Math.Clamp(
            (decimal)Math.Round(settings.FrameCorners), _deviceCorners.Minimum, _deviceCorners.Maximum);
        _deviceMargin.Value = Math.Clamp(
            (decimal)Math.Round(settings.Margin * 100d), _deviceMargin.Minimum, _deviceMargin.Maximum);
        _deviceFill.Checked = settings.FillScreen;
        _deviceNotch.Checked = settings.Notch;
        _deviceFraming.SelectedIndex = settings.FreeFraming ? 1 : 0;
        _deviceZoom.Value = Math.Clamp(
            (decimal)Math.Round(settings.Zoom * 100d), _deviceZoom.Minimum, _deviceZoom.Maximum);
        // Framing mode is dropped here once its conditions stop holding, for example after the
        // tool changes away from Select, so the button text below never claims a mode that cannot
        // run.
        if (_devFraming && !DeviceFramingActive)
        {
            _devFraming = false;
        }

        _deviceFramingButton.Text = _devFraming ? "Done framing" : "Adjust framing on canvas";

        // Every row's Enabled state follows whether the base image is the target, the same rule
        // used for the chips above.
        Control[] rows =
        [
            _deviceChoice, _deviceAngles, _deviceColours, _deviceAddress, _deviceTab, _deviceButtons,
            _deviceBackdrops, _deviceCorners, _deviceGlare, _deviceMargin, _deviceFill, _deviceNotch,
            _deviceFraming, _deviceZoom, _deviceFramingButton,
        ];
        foreach (Control row in rows)
        {
            row.Enabled = targetingBase;
        }
    }

    /// <summary>
    /// Each row's visibility comes from three things. "on" needs a canvas target, at least one
    /// catalogue device and the frame switched on. Devices marked Drawn show the address, tab and
    /// buttons rows and call their colour row "Theme". Other devices show glare and the fill-screen
    /// box instead.
    /// </summary>
    private void SetDeviceInspectorVisibility(bool canvasTarget)
    {
        if (_deviceFrameChips is null)
        {
            return;
        }

        bool hasAny = DeviceCatalog.All.Count > 0;
        bool on = canvasTarget && hasAny && GetCanvasStyle().Device.Enabled;
        _deviceFrameChips.Visible = canvasTarget && hasAny;
        // With a single catalogue device there is nothing to choose, so the device picker stays
        // hidden.
        SetInspectorFieldVisible(_deviceChoiceLabel, _deviceChoice, on && DeviceCatalog.All.Count > 1);

        // An id that does not resolve gives null here, which counts as not drawn.
        bool drawn = DeviceCatalog.Resolve(GetCanvasStyle().Device.DeviceId)?.Drawn == true;
        SetInspectorFieldVisible(_deviceAngleLabel, _deviceAngles, on);
        SetInspectorFieldVisible(_deviceColourLabel, _deviceColours, on);
        string colourLabel = drawn ? "Theme" : "Colour";
        // The Text property is written only when the wording actually changes.
        if (_deviceColourLabel.Text != colourLabel)
        {
            _deviceColourLabel.Text = colourLabel;
        }

        SetInspectorFieldVisible(_deviceAddressLabel, _deviceAddress, on && drawn);
        SetInspectorFieldVisible(_deviceTabLabel, _deviceTab, on && drawn);
        SetInspectorFieldVisible(_deviceButtonsLabel, _deviceButtons, on && drawn);
        SetInspectorFieldVisible(_deviceBackdropLabel, _deviceBackdrops, on);
        SetInspectorFieldVisible(_deviceCornersLabel, _deviceCorners, on);
        SetInspectorFieldVisible(_deviceGlareLabel, _deviceGlare, on && !drawn);
        // Margin applies only to fixed framing, while zoom and the on-canvas framing button apply
        // only to free framing.
        bool free = GetCanvasStyle().Device.FreeFraming;
        SetInspectorFieldVisible(_deviceFramingLabel, _deviceFraming, on);
        SetInspectorFieldVisible(_deviceMarginLabel, _deviceMargin, on && !free);
        SetInspectorFieldVisible(_deviceZoomLabel, _deviceZoom, on && free);
        _deviceFramingButton.Visible = on && free;
        _deviceFill.Visible = on && !drawn;
        DevicePanel panel = DeviceCatalog.Resolve(GetCanvasStyle().Device.DeviceId)?.Panel;
        // The notch box shows only when the device panel has a cutout. Its label depends on
        // whether the panel has an Island.
        _deviceNotch.Visible = on && (panel?.HasCutout ?? false);
        string notchLabel = panel?.Island is not null ? "Camera cutout" : "Camera notch";
        if (_deviceNotch.Text != notchLabel)
        {
            _deviceNotch.Text = notchLabel;
        }

        // Toggling row visibility can leave rows out of sequence, so the captured order is put
        // back afterwards.
        KeepDeviceCardOrder();
    }

    /// <summary>
    /// The device card's rows, from the frame chips through the framing button, in their
    /// current order within the inspector panel.
    /// </summary>
    private Control[] CaptureDeviceCardRows()
    {
        // No parent, or no flow child found for the framing button, gives an empty capture, and
        // KeepDeviceCardOrder then does nothing.
        Control parent = _deviceFrameChips.Parent;
        Control last = parent is null ? null : InspectorFlowChild(parent, _deviceFramingButton);
        if (last is null)
        {
            return [];
        }

        int first = parent.Controls.GetChildIndex(_deviceFrameChips);
        int end = parent.Controls.GetChildIndex(last);
        // This takes the controls from the chips' index through the last row's index. For example,
        // first 3 and end 7 gives the five children at indexes 3 to 7. If the last row does not
        // come after the chips, the result is empty.
        return end <= first ? [] : parent.Controls.Cast<Control>().Skip(first).Take(end - first + 1).ToArray();
    }

    // Restores the captured order of the device card's rows, moving only rows that have drifted.
    private void KeepDeviceCardOrder()
    {
        // The first captured row's parent is the container whose order is restored. There is
        // nothing to do when no rows were captured or that row is not parented.
        if (_deviceCardRows.Length == 0 || _deviceCardRows[0].Parent is not Control parent)
        {
            return;
        }

        Control previous = _deviceCardRows[0];
        for (int index = 1; index < _deviceCardRows.Length; index++)
        {
            Control row = _deviceCardRows[index];
            // Rows that have been moved to another parent are skipped, and the next row is
            // placed after the last row that is still in this parent.
            if (!ReferenceEquals(row.Parent, parent))
            {
                continue;
            }

            // The target slot is directly after the previous kept row.
            int after = parent.Controls.GetChildIndex(previous) + 1;
            int current = parent.Controls.GetChildIndex(row);
            if (current != after)
            {
                // When the row sits before its target, taking it out shifts the previous row down
                // one place, so it goes to after - 1. For example, previous at 5 and row at 2 give
                // after 6. After the row is removed the previous row is at 4, so placing the row
                // at 5 puts it right behind.
                parent.Controls.SetChildIndex(row, current < after ? after - 1 : after);
            }

            previous = row;
        }
    }

    private void ShowDeviceItems(DeviceModel device)
    {
        // Reselecting the same device instance keeps the current swatches and does not start
        // another thumbnail render.
        if (ReferenceEquals(_deviceInUi, device))
        {
            return;
        }

        _deviceInUi = device;
        // The old thumbnails and brushes are disposed before being replaced. Thumbnail slots may
        // still be null if rendering never finished.
        foreach (Bitmap thumbnail in _deviceAngleThumbnails)
        {
            thumbnail?.Dispose();
        }

        // A fresh array of empty slots is created. Replacing the array is what marks any render
        // still in flight for the previous device as stale.
        _deviceAngleThumbnails = new Bitmap[device.Angles.Count];
        foreach (SolidBrush brush in _deviceColourBrushes)
        {
            brush.Dispose();
        }

        // Each swatch brush is opaque, built from the swatch's red, green and blue values.
        _deviceColourBrushes = device.Colours.Select(colour => new SolidBrush(Color.FromArgb(
            colour.Swatch.Red, colour.Swatch.Green, colour.Swatch.Blue))).ToArray();
        _deviceAngles.SetItems(device.Angles.Select(angle => new SwatchItem(angle.Id, angle.Name + " angle", angle.Name)));
        _deviceColours.SetItems(device.Colours.Select(colour => new SwatchItem(colour.Id, colour.Name, null)));

        // Every angle thumbnail is rendered in the device's first colour, at size 200.
        DeviceColour colour = device.Colours[0];
        // The UI callback compares this captured array with the live field to tell whether another
        // device was chosen in the meantime.
        Bitmap[] slots = _deviceAngleThumbnails;
        StartEditorWorker(() =>
        {
            for (int index = 0; index < device.Angles.Count; index++)
            {
                using SkiaSharp.SKBitmap thumbnail = DeviceCatalog.Thumbnail(
                    device, device.Angles[index], colour, 200);
                // A missing thumbnail, or a form that is closing, skips only that angle; the loop
                // goes on to the next one.
                if (thumbnail is null || _closing)
                {
                    continue;
                }

                Bitmap bitmap = ToGdiBitmap(thumbnail);
                // The index is copied because a for-loop variable is shared by every iteration's
                // closure. Without the copy, each callback would read whatever value the loop had
                // reached.
                int slot = index;
                try
                {
                    BeginInvoke(() =>
                    {
                        // The bitmap is thrown away if the form is closing or the slots array was
                        // replaced by a later device, so it is never stored in the wrong list.
                        if (_closing || !ReferenceEquals(slots, _deviceAngleThumbnails))
                        {
                            bitmap.Dispose();
                            return;
                        }

                        slots[slot] = bitmap;
                        _deviceAngles.Invalidate();
                    });
                }
                catch (InvalidOperationException)
                {
                    // BeginInvoke can throw once the window handle is gone. The bitmap is disposed
                    // here because no callback will take ownership of it.
                    bitmap.Dispose();
                }
            }
        }, "device-thumbnails");
    }

    private void PaintDeviceAngleTile(Graphics graphics, RectangleF art, int index, SwatchTileState state)
    {
        // A tile whose thumbnail has not arrived yet is left blank. The later Invalidate repaints
        // it when the thumbnail lands.
        if (index < 0 || index >= _deviceAngleThumbnails.Length || _deviceAngleThumbnails[index] is not { } pose)
        {
            return;
        }

        // This fits the image inside the tile while keeping its aspect ratio, then centres it. A
        // 200x200 pose in a 100x60 tile scales by 0.3 to 60x60 and is drawn 20 px in from the
        // left.
        float scale = Math.Min(art.Width / pose.Width, art.Height / pose.Height);
        float width = pose.Width * scale, height = pose.Height * scale;
        InterpolationMode interpolation = graphics.InterpolationMode;
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.DrawImage(pose, art.Left + (art.Width - width) / 2, art.Top + (art.Height - height) / 2, width, height);
        // The caller's interpolation mode is put back so other tiles are not affected.
        graphics.InterpolationMode = interpolation;
    }

    private void PaintDeviceColourTile(Graphics graphics, RectangleF art, int index, SwatchTileState state)
    {
        if (index < 0 || index >= _deviceColourBrushes.Length)
        {
            return;
        }

        // An inset of 14% of the tile width on each side makes a 50-wide tile draw a 36-wide disc.
        float inset = art.Width * 0.14f;
        GraphicsState saved = graphics.Save();
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        RectangleF disc = RectangleF.Inflate(art, -inset, -inset);
        graphics.FillEllipse(_deviceColourBrushes[index], disc);
        using Pen hairline = new(Color.FromArgb(60, 128, 128, 128), 1);
        graphics.DrawEllipse(hairline, disc);
        // Restoring the saved state undoes the anti-alias smoothing change.
        graphics.Restore(saved);
    }

    private void PaintDeviceBackdropTile(Graphics graphics, RectangleF art, int index, SwatchTileState state)
    {
        if (index < 0 || index >= DeviceBackdrops.All.Count)
        {
            return;
        }

        CanvasVisualStyle style = GetCanvasStyle();
        // The tile preview gets the canvas background colour when one is set (otherwise null) and
        // the device's own backdrop colour.
        DeviceBackdropTile.Paint(graphics, art, DeviceBackdrops.All[index],
            style.BackgroundBgra is { } fill ? ToDrawingColor(fill) : null, style.Device.BackdropBgra);
    }

    private static Bitmap ToGdiBitmap(SkiaSharp.SKBitmap source)
    {
        // The bytes are copied unchanged into a premultiplied 32bpp GDI bitmap. The result is only
        // correct when the Skia bitmap uses the same four-byte premultiplied pixel layout.
        Bitmap bitmap = new(source.Width, source.Height,
            System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        System.Drawing.Imaging.BitmapData data = bitmap.LockBits(
            new Rectangle(0, 0, source.Width, source.Height),
            System.Drawing.Imaging.ImageLockMode.WriteOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        try
        {
            // The copy goes one row at a time because Skia's RowBytes and GDI's Stride can differ.
            // Only Width * 4 bytes of each row are copied.
            byte[] row = new byte[source.Width * 4];
            for (int y = 0; y < source.Height; y++)
            {
                System.Runtime.InteropServices.Marshal.Copy(source.GetPixels() + y * source.RowBytes, row, 0, row.Length);
                System.Runtime.InteropServices.Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
            }
        }
        finally
        {
            // The bits are unlocked in finally so a failed copy does not leave the bitmap locked.
            bitmap.UnlockBits(data);
        }

        return bitmap;
    }

    /// <summary>
    /// Device editing also needs the GPU canvas to be available, not just the device view.
    /// </summary>
    private bool DeviceEditActive => DeviceViewActive && _gpuCanvas is { IsAvailable: true };

    /// <summary>
    /// An explicit plane choice wins. Without one, the selected object decides: a scene object
    /// means scene mapping. Null-coalescing binds more loosely than &amp;&amp;, so the whole right
    /// side is the fallback.
    /// </summary>
    private bool DeviceMappingOnScene => _devicePlaneOverride
        ?? GetSelected() is { } item && AnnotationCompositor.IsDeviceSceneObject(item);

    /// <summary>
    /// Screen mapping is the opposite of scene mapping, and both need device editing to be active.
    /// </summary>
    private bool DeviceScreenMapping => DeviceEditActive && !DeviceMappingOnScene;

    /// <summary>Tools whose source hit-testing never discriminates between the two planes.</summary>
    private static bool IsScreenOnlyTool(EditorTool tool) => tool is
        EditorTool.Privacy or EditorTool.HighlightText or EditorTool.Spotlight or EditorTool.Loupe
        or EditorTool.RedactArea;

    /// <summary>
    /// Runs at each press and starts from the screen plane. The pointer position is stored for
    /// DeviceSourcePerClientPixel. Screen-only tools stop at the default.
    /// </summary>
    private void PrepareDevicePointerPlane(Point client)
    {
        _tilt3DPointerClient = client;
        _devicePlaneOverride = false;
        EditorTool tool = _editorState.Tool;
        if (IsScreenOnlyTool(tool))
        {
            return;
        }

        // Handles belong to the plane the object sits on: grabbing one of the selected
        // object's handles keeps that object's own plane.
        // A text object only counts as targetable in the Text tool.
        AnnotationObject picked = GetSelected();
        // Only a single selection qualifies: any object in the Select tool, or a text object in
        // the Text tool.
        if ((tool is EditorTool.Select or EditorTool.Text)
            && (tool is EditorTool.Select || picked is TextAnnotation)
            && picked is not null
            && !IsMultiSelection)
        {
            _devicePlaneOverride = AnnotationCompositor.IsDeviceSceneObject(picked);
            // Handle hits are tested without clamping so handles lying outside the content still
            // count. Arrows use their own handle test. Other objects try the loupe source handle,
            // then the rotate handle, then the resize handle.
            if (TryClientToSource(client, out AnnotationPoint sourceHandlePoint, clampToContentBounds: false)
                && (picked is not ArrowAnnotation arrow
                    ? picked is LoupeAnnotation loupe && TryHitLoupeSourceHandle(loupe, sourceHandlePoint)
                        || IsRotateHandleHit(picked, sourceHandlePoint) || IsResizeHandleHit(picked, sourceHandlePoint)
                    : TryHitArrowHandle(arrow, sourceHandlePoint, out _)))
            {
                // A handle hit leaves the plane set to the selected object's own plane.
                return;
            }
        }

        // For picking tools, the object under the cursor decides the plane; otherwise the
        // cursor is on the screen plane only while it lies inside the device screen.
        if (tool is EditorTool.Select or EditorTool.Text or EditorTool.Counter or EditorTool.Cursor
            && PickDeviceObject(client, out bool onScene) is not null)
        {
            _devicePlaneOverride = onScene;
            return;
        }

        // When the point cannot be mapped, or maps outside the unit square, the scene plane is
        // used. For example, a screen position of (1.2, 0.5) gives true.
        _devicePlaneOverride = !TryDeviceClientToScreen(client, out Vector2 screen) || !InsideUnit(screen);
    }

    /// <summary>
    /// Chooses a canvas object under the cursor: scene objects first, then screen objects
    /// hit inside the device screen, then scene objects once more.
    /// </summary>
    private AnnotationObject PickDeviceObject(Point client, out bool onScene)
    {
        // The caller's override is saved and restored in finally, because each pass below sets it
        // so the mapping helpers use the right plane.
        onScene = false;
        IReadOnlyList<AnnotationObject> objects = _document.Objects;
        Nullable<bool> previousOverride = _devicePlaneOverride;
        bool sceneView = false;
        AnnotationPoint scenePoint = default;
        try
        {
            _devicePlaneOverride = true;
            // The scene point is worked out once, under scene mapping, and reused by both scene
            // passes.
            sceneView = TryFlatClientToPresentedCanvas(client, out scenePoint, clampToCanvasBounds: false);
            if (FrontSceneObject(anyPlacement: false) is { } frontScene)
            {
                onScene = true;
                return frontScene;
            }

            _devicePlaneOverride = false;

            if (TryDeviceScreenToSource(client, clamp: false, requireInside: true, out AnnotationPoint frontSource))
            {
                // The list is walked from its end, so the object drawn in front wins.
                for (int index = objects.Count - 1; index >= 0; index--)
                {
                    if (!AnnotationCompositor.IsDeviceSceneObject(objects[index])
                        && HitTilt3DAnnotation(objects[index], frontSource))
                    {
                        return objects[index];
                    }
                }
            }

            _devicePlaneOverride = true;
            // This last pass drops the sceneView requirement, so scene objects are tested against
            // scenePoint even when the flat mapping reported failure.
            if (FrontSceneObject(anyPlacement: true) is { } behind)
            {
                onScene = true;
                return behind;
            }

            return null;
        }
        finally
        {
            _devicePlaneOverride = previousOverride;
        }

        AnnotationObject FrontSceneObject(bool anyPlacement)
        {
            if (!sceneView && !anyPlacement)
            {
                return null;
            }

            for (int index = objects.Count - 1; index >= 0; index--)
            {
                if (AnnotationCompositor.IsDeviceSceneObject(objects[index])
                    && HitTilt3DAnnotation(objects[index], scenePoint))
                {
                    return objects[index];
                }
            }

            return null;
        }
    }

    /// <summary>
    /// A press resolved on the scene plane moves the pressed object onto the scene.
    /// </summary>
    private AnnotationObject OnPressedDevicePlane(AnnotationObject item)
        => DeviceEditActive && _devicePlaneOverride is true && !item.OnScene
            ? item with { OnScene = true } : item;

    /// <summary>
    /// Both edges count as inside, so exactly 0 and exactly 1 are accepted.
    /// </summary>
    private static bool InsideUnit(Vector2 point)
        => point.X is >= 0 and <= 1 && point.Y is >= 0 and <= 1;

    private bool TryDeviceView(out Rectangle image, out DeviceFrameSettings settings,
        out double aspect, out RectangleF content)
    {
        // Nothing is available until the device has drawn, meaning a shown key and a frame width
        // exist, and the display rectangle and the oriented crop are both non-empty.
        image = GetImageDisplayRect();
        settings = DeviceFrameSettings.Off;
        aspect = 1;
        content = default;
        if (_deviceShownKey is not { } key || _deviceFrameSize.Width <= 0
            || image.Width <= 0 || image.Height <= 0)
        {
            return false;
        }

        (double width, double height) = GetOrientedCropSize();
        if (width <= 0 || height <= 0)
        {
            return false;
        }

        settings = key.Style.Device;
        int tilt3DWidth = (int)Math.Round(width);
        int tilt3DHeight = (int)Math.Round(height);
        (int pictureWidth, int pictureHeight, int contentLeft, int contentTop) = AnnotationCompositor.DeviceScreenLayout(tilt3DWidth, tilt3DHeight, key.Style, 1);
        aspect = (double)pictureWidth / pictureHeight;
        // Content is stored as fractions of the picture. A 1200x800 picture with the crop at (100,
        // 50) and a 1000x700 crop gives an aspect of 1.5 and content of about (0.083, 0.063,
        // 0.833, 0.875). The Math.Max calls keep the size non-zero when rounding gives 0.
        content = new RectangleF(
            (float)contentLeft / pictureWidth,
            (float)contentTop / pictureHeight,
            (float)Math.Max(1, tilt3DWidth) / pictureWidth,
            (float)Math.Max(1, tilt3DHeight) / pictureHeight);
        return true;
    }

    private bool TryDeviceClientToScreen(PointF client, out Vector2 screen)
        => TryDeviceClientToScreen(client, out screen, out _);

    private bool TryDeviceClientToScreen(PointF client, out Vector2 screen, out RectangleF content)
    {
        screen = default;
        if (!TryDeviceView(out Rectangle image, out DeviceFrameSettings settings, out double aspect, out content))
        {
            return false;
        }

        Size size = _deviceFrameSize;
        // The client point is rescaled from the display rectangle to the frame's pixel size. With
        // a 400-wide display at left 100 and an 800-wide frame, client x 300 becomes frame x 400.
        Vector2 inFrame = new((client.X - image.Left) * size.Width / image.Width,
            (client.Y - image.Top) * size.Height / image.Height);
        // The renderer maps frame pixels back to picture coordinates. Non-finite results, which
        // can come from a degenerate projection, count as failure.
        return DeviceSceneRenderer.TryFrameToPicture(settings, size.Width, size.Height, aspect,
                   inFrame, out screen)
               && float.IsFinite(screen.X) && float.IsFinite(screen.Y);
    }

    private bool TryDeviceSourceToClient(AnnotationPoint source, out PointF client)
    {
        client = default;
        if (!TryDeviceView(out Rectangle image, out DeviceFrameSettings settings,
                out double aspect, out RectangleF content))
        {
            return false;
        }

        (double width, double height) = GetOrientedCropSize();
        // This runs the reverse path: source, then oriented crop pixels, then content fractions,
        // then picture coordinates, then projected frame pixels, then client pixels.
        AnnotationPoint local = SourceToOrientedLocal(source);
        Size size = _deviceFrameSize;
        Vector2 inContent = new(content.Left + (float)(local.X / width) * content.Width,
            content.Top + (float)(local.Y / height) * content.Height);
        if (!DeviceSceneRenderer.TryPictureToFrame(settings, size.Width, size.Height, aspect, inContent,
                out Vector2 inFrame))
        {
            return false;
        }

        client = new PointF(
            image.Left + inFrame.X * image.Width / size.Width,
            image.Top + inFrame.Y * image.Height / size.Height);
        return float.IsFinite(client.X) && float.IsFinite(client.Y);
    }

    /// <summary>
    /// Where a device-plane client position lies in the source image, or false when the
    /// device view cannot map it (or, when required, it falls outside the screen).
    /// </summary>
    private bool TryDeviceScreenToSource(Point client, bool clamp, bool requireInside,
        out AnnotationPoint point)
    {
        point = default;
        if (!TryDeviceClientToScreen(client, out Vector2 screen, out RectangleF content))
        {
            return false;
        }

        // Clamping wins over requireInside. A clamped point is always inside, so the inside check
        // is only needed when not clamping.
        if (clamp)
        {
            screen = Vector2.Clamp(screen, Vector2.Zero, Vector2.One);
        }
        else if (requireInside && !InsideUnit(screen))
        {
            return false;
        }

        // Picture coordinates are turned into content fractions and then into crop pixels. With
        // content left 0.083 and width 0.833, screen x 0.5 gives a fraction of about 0.5, which is
        // local x 500 for a 1000-wide crop.
        Vector2 inContent = new((screen.X - content.Left) / content.Width,
            (screen.Y - content.Top) / content.Height);
        (double width, double height) = GetOrientedCropSize();
        point = OrientedLocalToSource(
            new AnnotationPoint(inContent.X * width, inContent.Y * height), clampToCanvasBounds: false);
        return true;
    }

    /// <summary>
    /// Source pixels per client pixel under the cursor, probed both ways because the
    /// device projection distorts the screen. Handle tolerances live in client space, so
    /// they are widened by this factor.
    /// </summary>
    private double DeviceSourcePerClientPixel()
    {
        Rectangle image = GetImageDisplayRect();
        // The last pressed position is used when it lies on the image, and the image centre
        // otherwise.
        Point client = image.Contains(_tilt3DPointerClient) ? _tilt3DPointerClient
            : new Point(image.Left + image.Width / 2, image.Top + image.Height / 2);
        if (!TryDeviceScreenToSource(client, false, false, out AnnotationPoint here)
            || !TryDeviceScreenToSource(new Point(client.X + 4, client.Y), false, false, out AnnotationPoint beside)
            || !TryDeviceScreenToSource(new Point(client.X, client.Y + 4), false, false, out AnnotationPoint below))
        {
            return 1;
        }

        // The larger of the two 4 px probes is used. Moves of 10 and 6 source pixels give 10 / 4 =
        // 2.5.
        double scale = Math.Max(Distance(here, beside), Distance(here, below)) / 4d;
        // Failed mappings, non-finite values and near-zero scales all fall back to 1, meaning no
        // widening.
        return double.IsFinite(scale) && scale > 1e-6 ? scale : 1;
    }

    /// <summary>
    /// Four device-plane screen corners of a source rectangle, or false when the device
    /// screen mapping is not active.
    /// </summary>
    private bool TryDeviceScreenQuad(AnnotationRect rect, PointF[] quad)
    {
        if (!DeviceScreenMapping)
        {
            return false;
        }

        // Corners are filled clockwise from the top left. The array needs at least four slots.
        // Because of short-circuiting, a failure leaves the later slots unchanged.
        AnnotationRect n = rect.Normalize();
        return TryDeviceSourceToClient(new AnnotationPoint(n.Left, n.Top), out quad[0])
               && TryDeviceSourceToClient(new AnnotationPoint(n.Right, n.Top), out quad[1])
               && TryDeviceSourceToClient(new AnnotationPoint(n.Right, n.Bottom), out quad[2])
               && TryDeviceSourceToClient(new AnnotationPoint(n.Left, n.Bottom), out quad[3]);
    }

    /// <summary>
    /// A closed ring of screen points tracing the rectangle's inscribed ellipse, or false
    /// like <see cref="TryDeviceScreenQuad"/> does.
    /// </summary>
    private bool TryDeviceScreenEllipse(AnnotationRect rect, PointF[] ring)
    {
        if (!DeviceScreenMapping)
        {
            return false;
        }

        AnnotationRect n = rect.Normalize();
        for (int index = 0; index < ring.Length; index++)
        {
            // The points are spaced evenly by angle. With y pointing down, four points land
            // right-middle, bottom-middle, left-middle and top-middle. The start point is not
            // repeated at the end.
            double theta = index * Math.Tau / ring.Length;
            if (!TryDeviceSourceToClient(new AnnotationPoint(
                    n.Left + (0.5 + 0.5 * Math.Cos(theta)) * n.Width,
                    n.Top + (0.5 + 0.5 * Math.Sin(theta)) * n.Height), out ring[index]))
            {
                // One unmappable point fails the whole ring.
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The source rectangle snapping measures against: the crop, or while scene mapping is
    /// live, the whole presented canvas mapped back into source space.
    /// </summary>
    private AnnotationRect DeviceSnapFrame()
    {
        ImagePixelRect crop = _document.CropBounds;
        // Unless scene mapping is live, snapping uses the crop in source pixels.
        if (!DeviceEditActive || !DeviceMappingOnScene)
        {
            return new AnnotationRect(crop.Left, crop.Top, crop.Width, crop.Height);
        }

        CanvasPresentationGeometry geometry = GetCanvasPresentationGeometry();
        // Oriented local space has its origin at the content's top left, so moving back by
        // ContentLeft and ContentTop reaches the canvas corner. A content left of 40 maps local x
        // -40 to the canvas's left edge.
        AnnotationPoint topLeft = OrientedLocalToSource(new AnnotationPoint(
            -geometry.ContentLeft, -geometry.ContentTop), clampToCanvasBounds: false);
        AnnotationPoint bottomRight = OrientedLocalToSource(new AnnotationPoint(
            geometry.OutputWidth - geometry.ContentLeft, geometry.OutputHeight - geometry.ContentTop),
            clampToCanvasBounds: false);
        return RectFromPoints(topLeft, bottomRight);
    }

    /// <summary>
    /// Framing stays active only while every one of these holds. SyncDeviceInspector turns the flag
    /// off once any of them fails.
    /// </summary>
    private bool DeviceFramingActive => _devFraming && !_presentationMode
                                                     && _editorState.Tool == EditorTool.Select
                                                     && _editorState.BaseImageSelected
                                                     && GetCanvasStyle().Device is { Enabled: true, FreeFraming: true }
                                                     && DeviceViewActive;

    private void ToggleDeviceFraming()
    {
        if (_devFraming)
        {
            EndDeviceFraming();
        }
        else
        {
            BeginDeviceFraming();
        }
    }

    private void BeginDeviceFraming()
    {
        // Framing needs free framing enabled and a visible device view.
        if (!GetCanvasStyle().Device.FreeFraming || !DeviceViewActive)
        {
            return;
        }

        _devFraming = true;
        // The canvas takes focus so it receives keys such as the Enter named in the status text.
        _canvas.Focus();
        ShowDeviceFramingStatus();
        SyncInspector();
    }

    private void EndDeviceFraming()
    {
        if (!_devFraming)
        {
            return;
        }

        // The flag is cleared first. Then any drag in progress is finished, a pending zoom
        // follower is cancelled and the framing is committed, before the status and inspector
        // refresh.
        _devFraming = false;
        FinishDeviceFramingDrag();
        _devZoomFollower?.Cancel();
        CommitDeviceFraming();
        UpdateToolStatus(null, true);
        SyncInspector();
        _canvas.Invalidate();
    }

    private void ShowDeviceFramingStatus()
        => UpdateToolStatus(string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"Framing {GetCanvasStyle().Device.Zoom * 100d:0}%: drag to move the device · scroll or pinch to zoom · double-click to fit · Enter when done"), false);

    private void OnDeviceFramingChanged()
    {
        // Changes made while the inspector itself is syncing are ignored, so programmatic
        // SelectedIndex updates do not feed back into the settings.
        if (_syncingInspector || !_editorState.BaseImageSelected || _deviceFraming.SelectedIndex < 0)
        {
            return;
        }

        bool free = _deviceFraming.SelectedIndex == 1;
        // Picking the mode that is already stored does nothing.
        if (free == GetCanvasStyle().Device.FreeFraming)
        {
            return;
        }

        if (free)
        {
            ApplyDevice(settings => settings with { FreeFraming = true }, false);
            BeginDeviceFraming();
        }
        else
        {
            EndDeviceFraming();
            // Going back to fixed framing resets zoom to 1 and both offsets to 0, so the free
            // placement is not kept.
            ApplyDevice(settings => settings with { FreeFraming = false, Zoom = 1d, OffsetX = 0d, OffsetY = 0d }, false);
        }

        SyncInspector();
    }

    /// <summary>
    /// Keeps the framing in view of the size the device last drew at, or of the display
    /// rectangle before the device has drawn.
    /// </summary>
    private DeviceFrameSettings KeepDeviceFramingInView(DeviceFrameSettings settings)
    {
        // Before the device has drawn, the frame size is empty, so the display rectangle's size
        // stands in.
        Size drawn = _deviceFrameSize.IsEmpty ? GetImageDisplayRect().Size : _deviceFrameSize;
        return DeviceSceneRenderer.KeepFramingInView(settings, drawn.Width, drawn.Height);
    }
}
