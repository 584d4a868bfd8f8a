/*
 * Connects the video-device inspector controls to the editor state and runs the floating
 * export-progress card. Control edits go through SetStudioDevice, which normalizes the settings,
 * records history, replaces _state and refreshes the dependent UI. SynchronizeVideoDeviceEditors
 * does the reverse and pushes state into the controls, with _updatingStudioEditors set so those
 * writes are not fed back into state. Angle portraits decode on a worker thread into a per-device
 * bitmap array that the tile painters read. The export card is created on first use, kept over the
 * preview host, faded in and out, and dismissed by a timer unless the pointer is over it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GaldaVio.Core;
using SkiaSharp;
using Size = System.Drawing.Size;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm
{
    /// <summary>
    /// Turns one device row into a readout plus slider pair that the cards sync together: the
    /// number box sets an exact value, the slider scrubs it.
    /// </summary>
    private void AddVideoDeviceRow(Panel card, InspectorRowLayout rows, VideoDeviceRow row)
    {
        ModernTextLabel caption = AddInspectorCaption(card, row.Label);
        Panel holder = new()
        {
            Width = StudioExportCardMinWidthDip,
            Height = 32,
            BackColor = _theme.Card,
        };
        holder.SetThemeRole(RecordingThemeRole.Card);
        ModernNumberBox number = CreateNumberBox(_theme, 0, 0, 186);
        number.Dock = DockStyle.Right;
        number.Minimum = row.Minimum;
        number.Maximum = row.Maximum;
        number.Increment = 1;
        number.DecimalPlaces = 0;
        // The starting value is read from DeviceFrameSettings.Off, and
        // SynchronizeVideoDeviceEditors later replaces it with the real state. It is rounded, then
        // clamped: a read of 12.6 with range 0..10 becomes 13, then 10.
        number.Value = Math.Clamp((decimal)Math.Round(row.Read(DeviceFrameSettings.Off)), row.Minimum, row.Maximum);
        number.AccessibleName = row.Label;
        // The slider holds an offset from row.Minimum, not the value itself. For range -20..20 it
        // runs 0..40, and slider 25 means 5. Max(1, …) keeps a valid slider range when Minimum
        // equals Maximum.
        ModernSlider slider = new()
        {
            Dock = DockStyle.Fill,
            Minimum = 0,
            Maximum = Math.Max(1, (int)(row.Maximum - row.Minimum)),
            BackColor = _theme.Card,
            TrackColor = _theme.BorderControl,
            FillColor = _theme.AccentIndicator,
            ThumbColor = _theme.Text,
            FocusRingColor = _theme.FocusRing,
            AccessibleName = $"{row.Label} slider",
        };
        // Focus in and out bracket typing in the box as one history gesture.
        number.Enter += (_, _) => BeginRecordingEditHistoryGesture();
        number.Leave += (_, _) => CommitRecordingEditHistoryGesture();
        number.ValueChanged += (_, _) =>
        {
            // While sync code is writing values into the controls, this stops those writes from
            // turning into new state edits.
            if (_updatingStudioEditors) return;
            SetStudioDevice(device => row.Write(device, (double)number.Value));
        };
        // Losing mouse capture marks the end of a drag, so the drag's gesture is committed here.
        slider.MouseCaptureChanged += (_, _) =>
        {
            if (!slider.Capture) CommitRecordingEditHistoryGesture();
        };
        slider.ValueChanged += (_, _) =>
        {
            if (_updatingStudioEditors) return;
            // A gesture is only opened while the thumb is captured by a drag. Each slider move is
            // routed through number.Value, so the number box's ValueChanged stays the single place
            // that writes to the device.
            if (slider.Capture) BeginRecordingEditHistoryGesture();
            // Maps the offset back into the row's range. With Minimum -20 and slider 25, this
            // gives 5.
            number.Value = Math.Clamp(row.Minimum + slider.Value, row.Minimum, row.Maximum);
        };
        // The Fill slider is added before the Right-docked number box. This lets the box claim its
        // edge and the slider take the space that is left.
        holder.Controls.Add(slider);
        holder.Controls.Add(number);
        card.Controls.Add(holder);
        rows.AddRow(caption, holder, gapBeforeDip: 8, captionMinimumHeightDip: FilterCaptionHeightDip);
        // These references let SynchronizeVideoDeviceEditors push state back into this row.
        row.Number = number;
        row.Slider = slider;
        // These lists drive visibility in SyncVideoDeviceRows: every row hides when no device is
        // on, and plate-only and free-only rows also depend on the model and on free framing.
        _videoDeviceControls.Add(holder);
        if (row.PlateOnly) _videoPlateControls.Add(holder);
        if (row.FreeOnly) _videoFreeControls.Add(holder);
    }

    /// <summary>The Frame pair's edit path: On wraps the video in the device, Off removes it, and
    /// coming back to the video leaves whatever moving settings the user had dialled in.</summary>
    private void OnVideoFrameChanged()
    {
        // Chip index 1 is On. A negative index means nothing is selected, and the method ignores
        // it.
        if (_updatingStudioEditors || _videoFrameChips is null || _videoFrameChips.SelectedIndex < 0) return;
        bool on = _videoFrameChips.SelectedIndex == 1;
        // Any open number or slider gesture is committed first, so the toggle is not merged into
        // it.
        CommitRecordingEditHistoryGesture();
        if (on)
        {
            SetStudioDevice(device => device with { Enabled = true });
            return;
        }

        Tilt3DVideoSettings tilt = _state.Tilt3D;
        // When the device is turned off, Tilt3D is re-enabled only if it is currently disabled and
        // its preset is not Off. In every other case null is passed and tilt stays as it is.
        Tilt3DVideoSettings? returned = tilt.Enabled || tilt.Base.Preset == Tilt3DPresetId.Off
            ? null
            : tilt with { Base = tilt.Base with { Enabled = true } };
        // Tilt is passed through SetStudioDevice so that the device change and the tilt change
        // land in one state update and one history entry.
        SetStudioDevice(device => device with { Enabled = false }, returned);
    }

    /// <summary>
    /// The one path from a device edit to the state: normalizes, records the single history entry,
    /// refreshes the checker and the recap, and schedules the fresh render. Tilt3D settings passed
    /// along are applied together with the device change.
    /// </summary>
    private void SetStudioDevice(Func<DeviceFrameSettings, DeviceFrameSettings> update, Tilt3DVideoSettings? tilt = null)
    {
        // Edits are dropped while controls are being synced, while history is being restored, or
        // while editing is disabled.
        if (_updatingStudioEditors || _restoringRecordingHistory || !_recordingEditingEnabled) return;

        // Normalizing before the comparison means an edit that normalizes back to the current
        // settings returns early and records no history.
        DeviceFrameSettings next = update(_state.Device).Normalize();
        if (next == _state.Device) return;

        // Both flags compare against the old _state.Device, so they must be computed before _state
        // is replaced below.
        bool opened = next.Enabled && !_state.Device.Enabled;
        bool closed = !next.Enabled && _state.Device.Enabled;
        // The mutation is recorded while _state still holds the settings from before the edit.
        RecordRecordingEditMutation();

        // A snapshot of the canvas, used below to tell whether picking the device also changed the
        // canvas.
        RecordingCanvasEditSettings before = _state.Canvas;
        // WithPickedDevice is used when the device is switched on or a different model is chosen
        // while it is on. Other edits use WithDevice.
        _state = next.Enabled && (opened || next.DeviceId != _state.Device.DeviceId)
            ? _state.WithPickedDevice(next)
            : _state.WithDevice(next);
        // Tilt is applied after the device so that it lands on the updated state.
        if (tilt is not null) _state = _state.WithTilt3D(tilt);

        SynchronizeTilt3DVideoEditors();
        RefreshPreviewTransparencyChecker();
        if (opened || closed) RefreshExportRecap();
        // Opening the device is also what fits the picture inside it, and that is the Background Fit
        // row moving on screen — so follow it rather than leaving Fit on the old "fill" setting.
        bool fit = _state.Canvas != before;
        // The canvas editors are refreshed with the guard flag set, so their change events don't
        // write back into state. The finally clears the flag even if the refresh throws.
        if (fit)
        {
            _updatingStudioEditors = true;
            try { SynchronizeStudioCanvasEditorsFromState(); }
            finally { _updatingStudioEditors = false; }
        }
        QueueStudioPreview();
        // The fit message takes priority over the open message, because opening is what usually
        // changes the canvas.
        if (fit) _status.Text = "The page shows the video edge to edge: Frame is 0 px.";
        else if (opened)
        {
            _status.Text = next.Zooms == DeviceZoomStyle.Clips
                ? "The video plays on the device's screen, zooms included. The background surrounds the device."
                : "The video plays on the device's screen, and zoom segments fly the camera into it. The background surrounds the device.";
        }
        else if (closed) _status.Text = "The video shows as a card again.";
    }

    /// <summary>
    /// Returns early if the Frame chips were never built. For a device id that does not resolve,
    /// only the Frame chips are updated.
    /// </summary>
    private void SynchronizeVideoDeviceEditors()
    {
        if (_videoFrameChips is null) return;
        DeviceFrameSettings device = _state.Device;
        _videoFrameChips.SelectedIndex = device.Enabled ? 1 : 0;
        DeviceModel? model = DeviceCatalog.Resolve(device.DeviceId);
        if (model is null) return;

        // Rebuilds the angle and colour grids only when the model differs from the one already
        // shown.
        ShowVideoDeviceItems(model);
        if (_videoDeviceChoice is not null)
            _videoDeviceChoice.SelectedIndex = DeviceCatalog.All.ToList().IndexOf(model);
        _videoDeviceAngles?.SelectId(model.Angle(device.AngleId).Id);
        _videoDeviceColours?.SelectId(model.Colour(device.ColourId).Id);

        // Text boxes that have focus are skipped so the user's typing is not overwritten. The
        // inequality check avoids needless TextChanged events.
        if (_videoDeviceAddress is { } address && !address.ContainsFocus && address.Text != device.Address)
            address.Text = device.Address;
        if (_videoDeviceTab is { } tab && !tab.ContainsFocus && tab.Text != device.TabTitle)
            tab.Text = device.TabTitle;

        // The Buttons enum value is used directly as the chip index, so the enum order must match
        // the chip order.
        if (_videoDeviceButtons is not null) _videoDeviceButtons.SelectedIndex = (int)device.Buttons;
        if (_videoDeviceColourCaption is { } colourCaption)
        {
            // Drawn models label their colour choice "Theme", and the others label it "Colour".
            string expected = model.Drawn ? "Theme" : "Colour";
            if (colourCaption.Text != expected) colourCaption.Text = expected;
        }

        if (_videoDeviceZooms is not null) _videoDeviceZooms.SelectedIndex = device.Zooms == DeviceZoomStyle.Clips ? 1 : 0;
        SynchronizeVideoDeviceBackdrop(device);

        foreach (VideoDeviceRow row in _videoDeviceRows)
        {
            // Rows whose controls were never created are skipped.
            if (row.Number is not { } number || row.Slider is not { } bar) continue;
            // Uses the same round-then-clamp as row creation. The slider gets the offset from
            // Minimum.
            decimal value = Math.Clamp((decimal)Math.Round(row.Read(device)), row.Minimum, row.Maximum);
            number.Value = value;
            bar.Value = (int)(value - row.Minimum);
        }

        if (_videoDeviceFill is not null) _videoDeviceFill.Checked = device.FillScreen;
        SynchronizeVideoDeviceMotion(device);
        if (_videoDeviceNotch is { } notch)
        {
            notch.Checked = device.Notch;
            // Frames with an island call their cut-out a cutout; the others keep the simple camera notch.
            string text = model.Panel?.Island is not null ? "Camera cutout" : "Camera notch";
            if (notch.Text != text) notch.Text = text;
        }
    }

    /// <summary>Keeps the backdrop swatch showing the current selection.</summary>
    private void SynchronizeVideoDeviceBackdrop(DeviceFrameSettings settings)
    {
        if (_videoDeviceBackdrops is null) return;
        // Selects the resolved backdrop's id. Invalidate repaints the swatch grid to match.
        _videoDeviceBackdrops.SelectId(DeviceBackdrops.Resolve(settings.Backdrop).Id);
        _videoDeviceBackdrops.Invalidate();
    }

    private void SynchronizeVideoDeviceMotion(DeviceFrameSettings settings)
    {
        // Framing chip 1 means free framing.
        if (_videoDeviceFraming is not null) _videoDeviceFraming.SelectedIndex = settings.FreeFraming ? 1 : 0;
        if (_videoDeviceStart is not null) _videoDeviceStart.Checked = settings.StartOnScreen;
        if (_videoDeviceEnd is not null) _videoDeviceEnd.Checked = settings.EndOnScreen;
    }

    /// <summary>
    /// The device parameter says whether the device is on. Every device row is hidden when it is
    /// off.
    /// </summary>
    private void SyncVideoDeviceRows(bool device)
    {
        if (_tilt3DRowLayout is null) return;
        foreach (Control control in _videoDeviceControls) _tilt3DRowLayout.SetHidden(control, !device);
        // Browser rows show only for drawn frames, and the plate rows only for the others.
        bool drawn = DeviceCatalog.Resolve(_state.Device.DeviceId)?.Drawn == true;
        // Drawn is false when the device id does not resolve, so browser rows hide and plate rows
        // follow only the device flag.
        foreach (Control control in _videoBrowserControls) _tilt3DRowLayout.SetHidden(control, !device || !drawn);
        foreach (Control control in _videoPlateControls) _tilt3DRowLayout.SetHidden(control, !device || drawn);
        // Free-framing rows show only while free framing is on.
        foreach (Control control in _videoFreeControls) _tilt3DRowLayout.SetHidden(control, !device || !_state.Device.FreeFraming);
        // The cut-out row shows only for devices that have one.
        if (_videoDeviceNotch is not null)
        {
            // The cut-out row needs a resolved model whose panel reports a cutout.
            bool cutout = DeviceCatalog.Resolve(_state.Device.DeviceId)?.Panel?.HasCutout == true;
            _tilt3DRowLayout.SetHidden(_videoDeviceNotch, !device || !cutout);
        }
        // The tilt card's own controls show only without a device.
        foreach (Control control in _tilt3DCardControls) _tilt3DRowLayout.SetHidden(control, device);
    }

    private void ShowVideoDeviceItems(DeviceModel device)
    {
        // Compares references, so re-syncing the same model keeps its grids and thumbnails. The
        // method also does nothing until both grids exist.
        if (ReferenceEquals(_videoDeviceInUi, device) || _videoDeviceAngles is null || _videoDeviceColours is null) return;
        _videoDeviceInUi = device;

        // Old bitmaps are disposed. The new array has one null slot per angle, and decoded
        // portraits fill the slots as they arrive.
        foreach (Bitmap? old in _videoDeviceAngleThumbnails) old?.Dispose();
        _videoDeviceAngleThumbnails = new Bitmap[device.Angles.Count];
        foreach (SolidBrush oldBrush in _videoDeviceColourBrushes) oldBrush.Dispose();
        // One brush per colour, in the same order as the colour items, so a tile index picks its
        // brush directly.
        _videoDeviceColourBrushes = device.Colours
            .Select(colour => new SolidBrush(Color.FromArgb(colour.Swatch.Red, colour.Swatch.Green, colour.Swatch.Blue)))
            .ToArray();

        _videoDeviceAngles.SetItems(device.Angles.Select(angle =>
            new SwatchItem(angle.Id, $"{angle.Name} angle", angle.Name)));
        _videoDeviceColours.SetItems(device.Colours.Select(colour =>
            new SwatchItem(colour.Id, colour.Name)));

        // The array reference is captured so the decoder can tell when a newer model has replaced
        // it.
        Bitmap?[] slots = _videoDeviceAngleThumbnails;
        // BeginInvoke needs a window handle, so decoding waits for HandleCreated if the form has
        // none yet.
        if (IsHandleCreated) DecodeVideoDeviceAngles(device, slots);
        else HandleCreated += (_, _) => DecodeVideoDeviceAngles(device, slots);
    }

    /// <summary>
    /// Decodes angle portraits off the UI thread, one at a time, painting each into its tile as it
    /// lands. Anchored to the editor's lifetime, and ignored once the user has moved on to a
    /// different device's grid — so a slow decode can never paint the wrong artwork, or at all
    /// after close.
    /// </summary>
    private void DecodeVideoDeviceAngles(DeviceModel device, Bitmap?[] slots)
    {
        // Every angle portrait is drawn in the model's first colour, at size 200.
        DeviceColour colour = device.Colours[0];
        CancellationToken lifetime = _editorLifetime.Token;
        // The token is passed to Task.Run too, so a form closed before the task starts never runs
        // the loop.
        _ = Task.Run(() =>
        {
            // Cancellation is checked between angles, so closing the editor stops decoding after
            // the current portrait.
            for (int index = 0; index < device.Angles.Count && !lifetime.IsCancellationRequested; index++)
            {
                using SKBitmap? decoded = DeviceCatalog.Thumbnail(device, device.Angles[index], colour, 200);
                // A portrait that fails to decode leaves its slot null, and its tile paints no
                // artwork.
                if (decoded is null) continue;
                // The GDI copy is made on the worker thread, so the UI thread only stores and
                // repaints it.
                Bitmap gdi = ToGdiThumbnail(decoded);
                // C# for-loop variables are shared across iterations, so the closure needs its own
                // copy of the index.
                int slot = index;
                try
                {
                    // BeginInvoke throws InvalidOperationException once the handle is gone. The
                    // catch below then disposes the bitmap so it isn't leaked.
                    BeginInvoke(() =>
                    {
                        // The bitmap is dropped if the form is disposed or the user has moved to
                        // another model, whose array has replaced this one.
                        if (IsDisposed || !ReferenceEquals(slots, _videoDeviceAngleThumbnails))
                        {
                            gdi.Dispose();
                            return;
                        }
                        slots[slot] = gdi;
                        _videoDeviceAngles?.Invalidate();
                    });
                }
                catch (InvalidOperationException) { gdi.Dispose(); }
            }
        }, lifetime);
    }

    private void PaintVideoDeviceAngleTile(Graphics graphics, RectangleF art, int index, SwatchTileState state)
    {
        // Paints nothing for an out-of-range index or a slot still decoding.
        if (index < 0 || index >= _videoDeviceAngleThumbnails.Length
            || _videoDeviceAngleThumbnails[index] is not { } thumbnail) return;
        // Contained, not cropped: the device keeps its whole outline inside the tile.
        float scale = Math.Min(art.Width / thumbnail.Width, art.Height / thumbnail.Height);
        // Fits without cropping and centres the result. A 100×80 tile with a 200×100 portrait
        // gives scale min(0.5, 0.8) = 0.5, so the image draws at 100×50, 15 px below the tile's
        // top.
        float width = thumbnail.Width * scale, height = thumbnail.Height * scale;
        // The caller's interpolation mode is put back after the draw.
        InterpolationMode previous = graphics.InterpolationMode;
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.DrawImage(thumbnail, art.Left + (art.Width - width) / 2f, art.Top + (art.Height - height) / 2f, width, height);
        graphics.InterpolationMode = previous;
    }

    private void PaintVideoDeviceColourTile(Graphics graphics, RectangleF art, int index, SwatchTileState state)
    {
        if (index < 0 || index >= _videoDeviceColourBrushes.Length) return;
        // Shrinks the circle by 14% of the width on each side. A 50 px tile gets a 7 px inset and
        // a 36 px circle.
        float inset = art.Width * 0.14f;
        // Save and Restore return the caller's smoothing mode and any other graphics settings.
        GraphicsState previous = graphics.Save();
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        RectangleF circle = RectangleF.Inflate(art, -inset, -inset);
        graphics.FillEllipse(_videoDeviceColourBrushes[index], circle);
        using Pen ring = new(Color.FromArgb(60, 128, 128, 128), 1f);
        // A faint grey ring at alpha 60 outlines the swatch.
        graphics.DrawEllipse(ring, circle);
        graphics.Restore(previous);
    }

    /// <summary>Copies the pixels row by row, since the two bitmaps' strides can differ.</summary>
    private static Bitmap ToGdiThumbnail(SKBitmap source)
    {
        // Each row copies Width × 4 bytes, so the source is read as 4 bytes per pixel.
        Bitmap bitmap = new(source.Width, source.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        System.Drawing.Imaging.BitmapData data = bitmap.LockBits(
            new Rectangle(0, 0, source.Width, source.Height), System.Drawing.Imaging.ImageLockMode.WriteOnly, bitmap.PixelFormat);
        try
        {
            // One row buffer is reused for every row instead of being allocated per row.
            byte[] row = new byte[source.Width * 4];
            for (int y = 0; y < source.Height; y++)
            {
                Marshal.Copy(source.GetPixels() + y * source.RowBytes, row, 0, row.Length);
                Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
            }
        }
        finally
        {
            // The finally unlocks the bitmap even if a copy throws.
            bitmap.UnlockBits(data);
        }
        return bitmap;
    }

    /// <summary>
    /// Takes the first word of the model's name, for example "Studio" from "Studio Frame". If the
    /// id does not resolve, it returns "Device".
    /// </summary>
    private static string DescribeStudioDevice(DeviceFrameSettings device) =>
        DeviceCatalog.Resolve(device.DeviceId)?.Name.Split(' ')[0] ?? "Device";

    private StudioExportCardWindow EnsureStudioExportCard()
    {
        // A card is created once and reused until it is disposed.
        if (_studioExportCard is { IsDisposed: false } existing) return existing;

        StudioExportCardWindow card = new(_theme);
        card.View.CancelRequested += (_, _) =>
        {
            CancelActiveExport();
            ReturnFocusFromStudioExportCard();
        };
        card.View.OpenRequested += (_, _) => OpenStudioExportedVideo(reveal: false);
        card.View.ShowInFolderRequested += (_, _) => OpenStudioExportedVideo(reveal: true);
        // Retry runs again with the last selection, and does nothing if there is none.
        card.View.RetryRequested += async (_, _) =>
        {
            ReturnFocusFromStudioExportCard();
            if (_studioExportRetrySelection is { } selection)
                await RunStudioExportAsync(selection).ConfigureAwait(true);
        };
        card.View.DismissRequested += (_, _) => HideStudioExportCard();

        // The timer starts stopped. StartStudioExportCardLifetime sets its interval and starts it.
        System.Windows.Forms.Timer lifetime = new();
        lifetime.Tick += (_, _) => ExpireStudioExportCard();

        _studioExportCard = card;
        _studioExportCardLifetime = lifetime;
        Move += (_, _) => QueueStudioExportCardPlacement();
        Resize += (_, _) => FollowStudioWindowState();
        if (_studioPreviewHost is { } previewHost)
            previewHost.SizeChanged += (_, _) => QueueStudioExportCardPlacement();
        // When the form is disposed, it cancels any card animation and disposes the timer and the
        // card with it.
        Disposed += (_, _) =>
        {
            _studioExportCardMotion?.Cancel();
            lifetime.Dispose();
            card.Dispose();
        };
        return card;
    }

    private void PlaceStudioExportCard()
    {
        if (_studioExportCard is null or { IsDisposed: true }) return;
        // Placement needs the preview's screen rectangle, so it waits until the preview has a
        // handle.
        if (_studioPreviewHost is null || !_studioPreviewHost.IsHandleCreated) return;

        Rectangle bounds = _studioPreviewHost.RectangleToScreen(_studioPreviewHost.ClientRectangle);
        // Width is the preview width less 32 px, capped at the maximum and raised to the minimum.
        // On a narrow preview the minimum wins, and the card can then be wider than the preview.
        int width = Math.Max(
            StudioPx(StudioExportCardMinWidthDip),
            Math.Min(StudioPx(StudioExportCardMaxWidthDip), bounds.Width - StudioPx(32)));
        // Centred horizontally, 12 px below the preview's top, plus the rise offset from any
        // in-progress animation.
        Rectangle target = new(
            bounds.Left + (bounds.Width - width) / 2,
            bounds.Top + StudioPx(12) + _studioExportCardRise,
            width,
            StudioPx(68));
        // Bounds are assigned only when they change, which avoids extra moves while animating.
        if (_studioExportCard.Bounds != target) _studioExportCard.Bounds = target;
    }

    private void QueueStudioExportCardPlacement()
    {
        // Only a visible card is repositioned. The queued flag merges a burst of Move and
        // SizeChanged events into one placement on the next message-loop turn.
        if (_studioExportCard is not { Visible: true } || _studioExportCardPlacementQueued || !IsHandleCreated) return;

        _studioExportCardPlacementQueued = true;
        BeginInvoke(() =>
        {
            _studioExportCardPlacementQueued = false;
            PlaceStudioExportCard();
        });
    }

    private void FollowStudioWindowState()
    {
        if (_studioExportCard is null || _studioExportCard.IsDisposed) return;
        // Minimizing hides the card but leaves _studioExportCardWanted set. Restoring the window
        // then shows the card again at full opacity.
        if (WindowState == FormWindowState.Minimized)
        {
            if (_studioExportCard.Visible) _studioExportCard.Hide();
            return;
        }
        if (_studioExportCardWanted && !_studioExportCard.Visible)
        {
            _studioExportCard.Opacity = 1;
            PlaceStudioExportCard();
            _studioExportCard.Show(this);
        }
        QueueStudioExportCardPlacement();
    }

    private void ShowStudioExportCard(StudioExportCardState state, string title, string detail, float? progress, string? explanation = null)
    {
        // After the form starts closing or is disposed, no card is created or shown.
        if (_closing || IsDisposed) return;
        StudioExportCardWindow card = EnsureStudioExportCard();
        card.View.SetContent(state, title, detail, progress, explanation);
        // Any new content stops the expiry timer. Done and Cancelled start it again after calling
        // this method.
        _studioExportCardLifetime?.Stop();
        bool wasWanted = _studioExportCardWanted;
        _studioExportCardWanted = true;
        // Content and the wanted flag are already updated, so FollowStudioWindowState can show the
        // card when the window is restored.
        if (WindowState == FormWindowState.Minimized) return;
        // A card that is already up only moves. It is not animated in again.
        if (card.Visible && wasWanted)
        {
            PlaceStudioExportCard();
            return;
        }
        AnimateStudioExportCardIn(card);
    }

    private void AnimateStudioExportCardIn(StudioExportCardWindow card)
    {
        // Cancels any fade-out, so a show during a hide takes over from it.
        _studioExportCardMotion?.Cancel();
        _studioExportCardMotion = null;
        if (!UiMotion.Enabled)
        {
            _studioExportCardRise = 0;
            card.Opacity = 1;
            PlaceStudioExportCard();
            if (!card.Visible) card.Show(this);
            return;
        }

        // A visible card fades from its current opacity. Only a newly shown card rises 4 px, and
        // only when movement is enabled.
        double startOpacity = card.Visible ? card.Opacity : 0;
        int startRise = card.Visible || !UiMotion.MovementEnabled ? 0 : StudioPx(4);
        _studioExportCardRise = startRise;
        card.Opacity = startOpacity;
        PlaceStudioExportCard();
        if (!card.Visible) card.Show(this);

        _studioExportCardMotion = UiAnimation.Run(card, 160, MotionEasing.Calm, amount =>
        {
            if (card.IsDisposed) return;
            // Rise goes from startRise to 0 and opacity from startOpacity to 1. With a rise of 4,
            // amount 0.5 gives 2 px.
            _studioExportCardRise = (int)Math.Round(startRise * (1 - amount));
            card.Opacity = startOpacity + ((1 - startOpacity) * amount);
            PlaceStudioExportCard();
        }, () =>
        {
            // Completion sets the final values exactly, in case the last step fell short.
            _studioExportCardMotion = null;
            _studioExportCardRise = 0;
            if (card.IsDisposed) return;
            card.Opacity = 1;
            PlaceStudioExportCard();
        });
    }

    private void HideStudioExportCard()
    {
        // The flag is cleared first. The fade's completion checks it, so a show requested mid-fade
        // is not hidden.
        _studioExportCardWanted = false;
        _studioExportCardLifetime?.Stop();
        if (_studioExportCard is not { IsDisposed: false, Visible: true } card) return;
        ReturnFocusFromStudioExportCard();
        _studioExportCardMotion?.Cancel();
        _studioExportCardMotion = null;
        // With motion off, the card hides at once.
        if (!UiMotion.Enabled)
        {
            card.Hide();
            return;
        }
        double startOpacity = card.Opacity;
        _studioExportCardMotion = UiAnimation.Run(card, StudioPopoverOpenMs, MotionEasing.Standard, amount =>
        {
            if (!card.IsDisposed) card.Opacity = startOpacity * (1 - amount);
        }, () =>
        {
            _studioExportCardMotion = null;
            if (card.IsDisposed || _studioExportCardWanted) return;
            card.Hide();
            // Leaves the hidden card at full opacity for its next showing.
            card.Opacity = 1;
        });
    }

    private void StartStudioExportCardLifetime(int milliseconds)
    {
        if (_studioExportCardLifetime is not { } lifetime) return;
        lifetime.Stop();
        // Forms timers need an interval of at least 1 ms, so zero or negative values are raised to
        // 1.
        lifetime.Interval = Math.Max(1, milliseconds);
        lifetime.Start();
    }

    private void ExpireStudioExportCard()
    {
        _studioExportCardLifetime?.Stop();
        // Both the card bounds and the cursor position are in screen coordinates. While the
        // pointer is over the card, the grace period restarts instead of hiding it.
        if (_studioExportCard is { Visible: true }
            && _studioExportCard.Bounds.Contains(Cursor.Position))
        {
            StartStudioExportCardLifetime(StudioExportHoverGraceMs);
            return;
        }
        HideStudioExportCard();
    }

    private void ReturnFocusFromStudioExportCard()
    {
        // Hands activation back to the editor while the card holds it.
        if (!_closing && !IsDisposed
            && _studioExportCard is not null
            && ReferenceEquals(ActiveForm, _studioExportCard))
        {
            // Activation goes back to the editor only when the card is the active form.
            Activate();
        }
    }

    private void BeginStudioExportCard(VideoExportSelection selection)
    {
        // Resets the exported path and the time-left estimate, and keeps the selection for Retry.
        _studioExportTitle = $"Exporting {StudioExportNoun(selection)}";
        _studioExportedPath = null;
        _studioExportRetrySelection = selection;
        _studioExportTimeLeft = new StudioExportTimeLeft();
        ShowStudioExportCard(StudioExportCardState.Running, _studioExportTitle, "0% · Preparing", 0);
    }

    private static string StudioExportNoun(VideoExportSelection selection) =>
        selection.Container == RecordingExportContainer.Gif ? "GIF" : "video";

    private void ReportStudioExportProgress(RecordingEditExportProgress value)
    {
        // Percent is clamped to 0..100 and an empty stage reads "Rendering". When the estimator
        // returns text it replaces the stage, so 42 and "Encoding" show as "42% · Encoding" until
        // an estimate arrives.
        int percent = Math.Clamp(value.Percent, 0, 100);
        string stage = string.IsNullOrWhiteSpace(value.Stage) ? "Rendering" : value.Stage;
        string? left = _studioExportTimeLeft?.Update(percent, stage);
        ShowStudioExportCard(
            StudioExportCardState.Running,
            _studioExportTitle,
            $"{percent}% · {left ?? stage}",
            percent / 100f);
    }

    private void ShowStudioExportCancelling() =>
        ShowStudioExportCard(StudioExportCardState.Cancelling, "Cancelling export…", "Your edits stay open.", null);

    private void ShowStudioExportCancelled()
    {
        ShowStudioExportCard(StudioExportCardState.Cancelled, "Export cancelled", "Your edits are still here.", null);
        // The cancelled notice expires on its own timer.
        StartStudioExportCardLifetime(StudioExportCancelledLifetimeMs);
    }

    private void ShowStudioExportDone(string path, string? sidecarPath)
    {
        _studioExportedPath = path;
        List<string> facts = new(3);
        try
        {
            // Size is shown only when the file is readable and not empty. IO and access errors
            // just leave it out.
            long length = new FileInfo(path).Length;
            if (length > 0) facts.Add(FormatBytes(length));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }

        // The trailing separator is trimmed so GetFileName returns the last folder. For
        // C:\Videos\clip.mp4 this gives "Videos".
        string? folder = Path.GetFileName(Path.GetDirectoryName(path)?.TrimEnd(Path.DirectorySeparatorChar));
        if (!string.IsNullOrEmpty(folder)) facts.Add($"in {folder}");
        if (sidecarPath is not null) facts.Add($"subtitles in {Path.GetFileName(sidecarPath)}");

        string noun = _studioExportRetrySelection is { } selection ? StudioExportNoun(selection) : "video";
        // Capitalizes only the first letter, so the title reads "Video exported" or "GIF
        // exported".
        string title = $"{char.ToUpperInvariant(noun[0])}{noun[1..]} exported";
        ShowStudioExportCard(
            StudioExportCardState.Done,
            title,
            string.Join(" · ", facts),
            1,
            path);
        // The done card stays for 10 seconds, longer while the pointer is over it.
        StartStudioExportCardLifetime(10000);
    }
}
