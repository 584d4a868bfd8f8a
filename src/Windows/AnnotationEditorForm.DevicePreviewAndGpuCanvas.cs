/*
 * Lets the user pan and zoom the device-frame preview with the mouse, renders that preview on a
 * background worker, and sets up and paints the GPU canvas. Live framing edits are applied at
 * once, and a restartable timer commits them after the input has been idle. Device preview jobs go
 * through a single pending slot under _deviceSync, so the newest request replaces an older one
 * that has not started. One worker drains that slot and posts each bitmap back to the UI thread,
 * which takes ownership of it. Canvas invalidations are merged into one GPU invalidate per posted
 * message, and PaintGpuCanvas picks one source per frame: tilt, layered move, device view or the
 * normal preview.
 */
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

sealed partial class AnnotationEditorForm : Form
{
    /// <summary>
    /// Each call applies the clamped update live and restarts a 350 ms timer, so the commit runs
    /// 350 ms after the last change. The timer is created once. While a drag or the zoom follower
    /// is running, the tick skips the commit and the timer keeps running, so it tries again on
    /// later ticks.
    /// </summary>
    private void ApplyDeviceFramingLive(Func<DeviceFrameSettings, DeviceFrameSettings> update)
    {
        _devFramingDirty = true;
        ApplyDevice(current => KeepDeviceFramingInView(update(current)), live: true);
        if (_devFramingCommitTimer is null)
        {
            _devFramingCommitTimer = new System.Windows.Forms.Timer { Interval = 350 };
            _devFramingCommitTimer.Tick += (_, _) => { if (!_devFramingDrag && _devZoomFollower?.Running != true) CommitDeviceFraming(); };
            FormClosed += (_, _) => { _devFramingCommitTimer?.Dispose(); _devFramingCommitTimer = null; };
        }
        // Stop then Start restarts the interval instead of keeping the old deadline.
        _devFramingCommitTimer.Stop();
        _devFramingCommitTimer.Start();
    }

    /// <summary>
    /// Stopping the timer first keeps later ticks from committing again. A call with nothing dirty,
    /// or during closing, does nothing else.
    /// </summary>
    private void CommitDeviceFraming()
    {
        _devFramingCommitTimer?.Stop();
        if (!_devFramingDirty || _closing)
        {
            return;
        }
        _devFramingDirty = false;
        // Reapplies the current settings unchanged, with live set to false.
        ApplyDevice(settings => settings, live: false);
        SyncInspector();
        if (DeviceFramingActive)
        {
            ShowDeviceFramingStatus();
        }
    }

    /// <summary>
    /// The anchor is the cursor's position as a 0–1 fraction of the image rectangle. With Left 100,
    /// Width 400 and cursor X 300, the anchor X is 0.5, and cursor X 50 clamps to 0. Without a
    /// point the anchor is the centre.
    /// </summary>
    private void ZoomDeviceFraming(double factor, Point? client)
    {
        var destination = GetImageDisplayRect();
        // An empty display rectangle would divide by zero below.
        if (destination.Width <= 0 || destination.Height <= 0)
        {
            return;
        }

        _devZoomAnchor = client is { } point
            ? (Math.Clamp((point.X - destination.Left) / (double)destination.Width, 0, 1),
               Math.Clamp((point.Y - destination.Top) / (double)destination.Height, 0, 1))
            : (0.5, 0.5);
        // The follower is built once. Its callback reads _devZoomAnchor on each step, so a later
        // wheel event moves the anchor of a zoom that is still running.
        _devZoomFollower ??= new ZoomFollower(_canvas, zoom =>
            ApplyDeviceFramingLive(s => DeviceSceneRenderer.ZoomFramingAbout(s, zoom, _devZoomAnchor.Item1, _devZoomAnchor.Item2)));
        _devZoomFollower.Nudge(GetCanvasStyle().Device.Zoom, factor, 0.3, 3);
    }

    /// <summary>
    /// Stops any running zoom and commits pending live changes first, so the reset isn't
    /// overwritten later. When zoom is already 1 and both offsets are 0, it returns without
    /// applying or showing status.
    /// </summary>
    private void ResetDeviceFraming()
    {
        _devZoomFollower?.Cancel();
        CommitDeviceFraming();
        var framing = GetCanvasStyle().Device;
        if (framing is { Zoom: 1, OffsetX: 0, OffsetY: 0 })
        {
            return;
        }
        ApplyDevice(settings => settings with { Zoom = 1, OffsetX = 0, OffsetY = 0 }, live: false);
        SyncInspector();
        ShowDeviceFramingStatus();
    }

    /// <summary>
    /// Stores the start point and a snapshot of the framing. Each move then offsets from that
    /// snapshot, not from the previous move, so error doesn't build up. Capturing the mouse keeps
    /// moves coming after the cursor leaves the canvas.
    /// </summary>
    private void BeginDeviceFramingDrag(Point client)
    {
        _devZoomFollower?.Cancel();
        _devFramingDrag = true;
        _devFramingDragStart = client;
        _devFramingDragFrom = GetCanvasStyle().Device;
        if (!_canvas.Focused) _canvas.Focus();
        _canvas.Capture = true;
    }
    private void ContinueDeviceFramingDrag(Point client)
    {
        // A move message at the start point changes nothing, so a plain click doesn't mark framing
        // dirty.
        if (client == _devFramingDragStart)
        {
            return;
        }
        Rectangle d = GetImageDisplayRect();
        if (d.Width <= 0 || d.Height <= 0)
        {
            return;
        }
        var from = _devFramingDragFrom;
        // The offset is a fraction of the displayed image size. Dragging 40 px across a 400 px
        // wide rectangle adds 0.1 to OffsetX.
        double dx = (client.X - _devFramingDragStart.X) / (double)d.Width;
        double dy = (client.Y - _devFramingDragStart.Y) / (double)d.Height;
        ApplyDeviceFramingLive(s => s with
        {
            OffsetX = from.OffsetX + dx,
            OffsetY = from.OffsetY + dy
        });
    }
    /// <summary>
    /// Both button-up and capture loss reach this method. Releasing capture raises the
    /// capture-changed message again, but _devFramingDrag is already false by then, so that second
    /// call returns early.
    /// </summary>
    private void FinishDeviceFramingDrag()
    {
        if (!_devFramingDrag)
        {
            return;
        }
        _devFramingDrag = false;
        if (_canvas.Capture)
        {
            _canvas.Capture = false;
        }
        CommitDeviceFraming();
    }

    /// <summary>Intercept raw mouse messages on the canvas while device framing is active; handled messages return true.</summary>
    private bool HandleDeviceFramingMessage(ref Message m)
    {
        // Outside a drag and outside framing mode, every message goes on to normal handling.
        if (!_devFramingDrag && !DeviceFramingActive)
        {
            return false;
        }
        // lParam packs x (low 16 bits) and y (high 16) as signed shorts.
        long lp = m.LParam;
        // Casting to short keeps negative coordinates. A low word of 0xFFF6 becomes -10, not
        // 65526.
        var screen = new Point((short)lp, (short)(lp >> 16));
        switch (m.Msg)
        {
            case 0x0201: // WM_LBUTTONDOWN
                BeginDeviceFramingDrag(screen);
                break;
            case 0x0200 when _devFramingDrag: // WM_MOUSEMOVE
                ContinueDeviceFramingDrag(screen);
                break;
            // A hover move without a drag is swallowed, unless bit 0x10 of wParam is set, the
            // canvas is panning or the pan modifier is held. In those cases it passes through so
            // panning still works.
            case 0x0200:
                return (m.WParam & 0x10) == 0 && !_canvasPanning && !CanvasPanModifierHeld(ref m);
            case 0x0202: // WM_LBUTTONUP
                FinishDeviceFramingDrag();
                break;
            case 0x0203: // WM_LBUTTONDBLCLK
                ResetDeviceFraming();
                break;
            case 0x0215: // WM_CAPTURECHANGED
                FinishDeviceFramingDrag();
                // Returns false so default handling also sees the capture change.
                return false;
            case 0x020A: // WM_MOUSEWHEEL, screen coordinates
                // The signed wheel delta sits in the high word of wParam. The wheel point arrives
                // in screen coordinates, so it is converted to client coordinates before zooming.
                ZoomDeviceFraming(WheelZoomFactor(unchecked((short)((long)m.WParam >> 16))), _canvas.PointToClient(screen));
                break;
            case 0x0020 when (lp & 0xFFFF) == 1: // WM_SETCURSOR over HTCLIENT
                Cursor.Current = Cursors.SizeAll;
                // A nonzero result tells Windows the cursor has been set.
                m.Result = 1;
                return true;
            default:
                return false;
        }
        m.Result = nint.Zero;
        return true;
    }

    /// <summary>
    /// Needs device framing enabled and a tool other than Crop. It also needs either a working GPU
    /// canvas, or the Select tool with nothing selected and no multi-selection, which limits the
    /// CPU path to idle viewing.
    /// </summary>
    private bool DeviceViewWanted => GetCanvasStyle().Device.Enabled
        && _editorState.Tool != EditorTool.Crop
        && ((_gpuCanvas is { IsAvailable: true }) || (_editorState.Tool == EditorTool.Select && GetSelected() is null && !IsMultiSelection));
    /// <summary>
    /// Wanted is not enough. A rendered bitmap and the key it was rendered for must both exist.
    /// </summary>
    public bool DeviceViewActive => DeviceViewWanted && _deviceBitmap is not null && _deviceShownKey is not null;

    private DevicePreviewKey CurrentDeviceKey() => DeviceKeyFor(_document);

    /// <summary>
    /// The key gathers every input that changes the device render. SynchronizeDeviceView compares
    /// keys to decide whether to render again.
    /// </summary>
    private DevicePreviewKey DeviceKeyFor(EditableProjectDocument document) =>
        new(document.Original, document.Objects, document.CropBounds, GetCanvasStyle(),
            CreateEditorPreviewRecipe());

    /// <summary>
    /// Every canvas invalidation rechecks the device view. The CPU fallback painter is added in
    /// Shown, after any Paint handlers subscribed earlier, so it draws over them. Clearing the
    /// pending job on close lets the worker exit on its next check.
    /// </summary>
    private void InitializeDevicePreview()
    {
        _canvas.Invalidated += (_, _) => SynchronizeDeviceView();
        Shown += (_, _) =>
        {
            _canvas.Paint += PaintDeviceFallback;
            SynchronizeDeviceView();
        };
        FormClosed += (_, _) =>
        {
            _deviceBitmap?.Dispose();
            _deviceBitmap = null;
            _deviceShownKey = null;
            lock (_deviceSync) _devicePending = null;
        };
    }

    private void SynchronizeDeviceView()
    {
        if (_closing)
        {
            return;
        }
        // Turning device framing off drops the bitmap and both keys, so turning it on again starts
        // a fresh render.
        if (!GetCanvasStyle().Device.Enabled)
        {
            if (_deviceBitmap is not null)
            {
                _deviceBitmap.Dispose();
                _deviceBitmap = null;
                _deviceShownKey = null;
                _deviceRequestedKey = null;
            }
        }
        else if (DeviceViewWanted && CurrentDeviceKey() is var key
            && key != _deviceShownKey && key != _deviceRequestedKey && !_deviceGesturePreview)
        {
            // The render is queued only when the key differs from both the shown and the requested
            // key, so repeated invalidations don't queue duplicate work. It is held back while a
            // gesture preview owns the render.
            QueueDeviceRender(_document, key);
        }

        bool active = DeviceViewActive;
        // The canvas is invalidated only on a change in active state. That invalidation calls this
        // method again, but the stored state already matches, so it does not loop.
        if (active != _deviceViewWasActive)
        {
            _deviceViewWasActive = active;
            _canvas.Invalidate();
        }
    }

    /// <summary>
    /// Renders a transient document and blocks the sync renders until EndDeviceGesturePreview,
    /// which then resyncs against the real document.
    /// </summary>
    private void QueueDeviceGesturePreview(EditableProjectDocument document)
    {
        _deviceGesturePreview = true;
        QueueDeviceRender(document, DeviceKeyFor(document));
    }

    private void EndDeviceGesturePreview()
    {
        if (!_deviceGesturePreview)
        {
            return;
        }
        _deviceGesturePreview = false;
        SynchronizeDeviceView();
    }

    /// <summary>
    /// The pending slot holds one job, so a newer request replaces an unstarted one. The running
    /// flag is tested and set under the same lock, so at most one worker starts.
    /// </summary>
    private void QueueDeviceRender(EditableProjectDocument document, DevicePreviewKey key)
    {
        _deviceRequestedKey = key;
        lock (_deviceSync)
        {
            _devicePending = (document, key.Recipe, key);
            if (_deviceWorkerRunning)
            {
                return;
            }
            _deviceWorkerRunning = true;
        }
        StartEditorWorker(DeviceRenderLoop, "device");
    }

    /// <summary>
    /// The job is taken, or the running flag cleared, under the same lock that QueueDeviceRender
    /// uses. A request racing with the exit either gets picked up here or starts a new worker.
    /// </summary>
    private void DeviceRenderLoop()
    {
        while (true)
        {
            (EditableProjectDocument Document, ExportRecipe Recipe, DevicePreviewKey Key) job;
            lock (_deviceSync)
            {
                if (_devicePending is not { } pending || _closing)
                {
                    _deviceWorkerRunning = false;
                    break;
                }
                job = pending;
                _devicePending = null;
            }
            Bitmap? bitmap = null;
            try
            {
                // A null render still gets posted. ApplyDevicePreview then clears the bitmap and
                // records the key.
                var rendered = _renderSession.RenderDevicePreview(job.Document, job.Recipe);
                if (rendered is not null)
                {
                    bitmap = ToBitmap(rendered);
                }
                if (_closing || !IsHandleCreated)
                {
                    // Skips posting during closing. The finally block disposes the bitmap, and the
                    // next pass exits on _closing.
                    continue;
                }
                var posted = bitmap;
                BeginInvoke(() => ApplyDevicePreview(posted, job.Key));
                // Ownership has passed to the posted call, so the finally block must not dispose
                // the bitmap.
                bitmap = null;
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            finally
            {
                bitmap?.Dispose();
            }
        }
    }

    /// <summary>
    /// Runs on the UI thread and takes ownership of the bitmap. It disposes the bitmap if the form
    /// is closing or framing was turned off while rendering, and otherwise disposes the one it
    /// replaces.
    /// </summary>
    private void ApplyDevicePreview(Bitmap? bitmap, DevicePreviewKey key)
    {
        if (_closing || !GetCanvasStyle().Device.Enabled)
        {
            bitmap?.Dispose();
            return;
        }
        _deviceBitmap?.Dispose();
        _deviceBitmap = bitmap;
        _deviceFrameSize = bitmap?.Size ?? Size.Empty;
        _deviceShownKey = key;
        _canvas.Invalidate();
    }

    private void PaintDeviceFallback(object? sender, PaintEventArgs e)
    {
        // Paints only when there is no working GPU canvas and a device bitmap is active.
        if (_gpuCanvas is { IsAvailable: true } || !DeviceViewActive || _deviceBitmap is not { } image)
        {
            return;
        }
        DrawModernCanvasBackground(e.Graphics);
        var imageRect = GetImageDisplayRect();
        DrawCanvasEdge(e.Graphics, imageRect);
        if (ShouldDrawTransparencyCheckerboard())
        {
            DrawTransparencyCheckerboard(e.Graphics, imageRect);
        }
        e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        e.Graphics.DrawImage(image, imageRect);
    }

    /// <summary>
    /// Tilt and device preview are set up first, so their Invalidated handlers run before this one.
    /// </summary>
    private void InitializeGpuCanvas()
    {
        InitializeTilt3DPreview();
        InitializeDevicePreview();
        _canvas.Invalidated += (_, args) =>
        {
            bool tilt3D = GetCanvasStyle().Tilt3D.Enabled;
            if (_gpuCanvas is null && !_closing && tilt3D)
            {
                EnsureGpuCanvas();
            }
            // Under tilt, a partial invalidation is widened to the whole client area. That
            // Invalidate re-enters this handler with the full rectangle, so this pass returns
            // instead of queueing twice.
            if (tilt3D && !_closing && args.InvalidRect != _canvas.ClientRectangle)
            {
                _canvas.Invalidate();
                return;
            }
            QueueGpuCanvasInvalidation(args.InvalidRect);
        };
        _canvas.Resize += (_, _) =>
        {
            if (_gpuCanvas is { IsAvailable: false, Width: <= 0 })
            {
                StartGpuCanvas();
            }
        };
        // Creates the GPU canvas when the Tilt3D feature is on, or when the CPU canvas setting is
        // off and GALDAVIO_GPU_CANVAS is not "0".
        if (GaldaVioFeatures.Tilt3D
            || (!_settings.EditorCpuCanvas && Environment.GetEnvironmentVariable("GALDAVIO_GPU_CANVAS") != "0"))
        {
            EnsureGpuCanvas();
        }
    }
    /// <summary>
    /// Does nothing after the first call. Starting is posted with BeginInvoke, and waits for the
    /// canvas handle if it doesn't exist yet.
    /// </summary>
    private void EnsureGpuCanvas()
    {
        if (_gpuCanvas is not null)
        {
            return;
        }
        _gpuCanvas = new EditorGpuCanvasHost(
            PaintGpuCanvas,
            PaintGpuCompatibility)
        {
            PaintGlassStage = graphics => DrawStageSurface(graphics, _gpuCanvas)
        };
        _gpuCanvas.AvailabilityChanged += () =>
        {
            Tilt3DViewChanged?.Invoke();
            _canvas.Invalidate();
        };
        _gpuCanvas.Fallback += () =>
        {
            if (GetCanvasStyle().Tilt3D.Enabled)
            {
                QueuePreviewRender(false);
            }
            QueueDisplayPreviewCacheRefresh();
            _canvas.Invalidate();
        };
        _canvas.Controls.Add(_gpuCanvas);
        if (_canvas.IsHandleCreated)
        {
            _canvas.BeginInvoke(StartGpuCanvas);
        }
        else
        {
            _canvas.HandleCreated += (_, _) => _canvas.BeginInvoke(StartGpuCanvas);
        }
    }

    private void StartGpuCanvas()
    {
        // A host that isn't available yet and has no width gets the canvas client size first. A
        // zero-size client area is left alone.
        if (_gpuCanvas is { IsAvailable: false, Width: <= 0 })
        {
            var clientSize = _canvas.ClientSize;
            if (clientSize.Width > 0 && clientSize.Height > 0)
            {
                _gpuCanvas.Size = clientSize;
            }
        }
        _gpuCanvas?.BeginInitialize();
    }

    /// <summary>
    /// Dirty rectangles are unioned until the posted callback runs, so a burst of invalidations
    /// gives one GPU invalidate. For example, (0,0,10,10) and (20,20,10,10) become (0,0,30,30). An
    /// empty rectangle or an active tilt view means the whole client area.
    /// </summary>
    private void QueueGpuCanvasInvalidation(Rectangle dirty)
    {
        if (_closing || _gpuCanvas is not { IsAvailable: true } || !_canvas.IsHandleCreated)
        {
            return;
        }
        if (dirty.IsEmpty || Tilt3DViewActive)
        {
            dirty = _canvas.ClientRectangle;
        }
        if (_gpuInvalidateNow)
        {
            _gpuCanvas.Invalidate(dirty);
            return;
        }
        _gpuDirtyBounds = _gpuDirtyBounds.IsEmpty
            ? dirty
            : Rectangle.Union(_gpuDirtyBounds, dirty);
        if (_gpuInvalidationQueued)
        {
            return;
        }
        _gpuInvalidationQueued = true;
        _canvas.BeginInvoke(() =>
        {
            _gpuInvalidationQueued = false;
            var pending = _gpuDirtyBounds;
            _gpuDirtyBounds = Rectangle.Empty;
            if (!_closing && _gpuCanvas is { IsAvailable: true })
            {
                _gpuCanvas.Invalidate(pending);
            }
        });
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this means both fast-move bitmaps exist, or a sprite is
    /// visible.
    /// </summary>
    private bool RequiresGpuCompatibility(Rectangle imageRect) =>
        _fastMoveOverlayBitmap is not null
        && _fastMoveCleanBitmap is not null
        || IsSpriteVisible(imageRect.Size);

    private bool UsesGpuPreview => _gpuCanvas is { IsAvailable: true }
        && !RequiresGpuCompatibility(GetImageDisplayRect());

    /// <summary>
    /// False while PaintGpuCompatibility is inside CanvasPaint, and whenever the GPU canvas is
    /// unavailable.
    /// </summary>
    private bool DispatchGpuCanvasPaint() =>
        !_paintingGpuCompatibility && _gpuCanvas is { IsAvailable: true };
    private void PaintGpuCanvas(EditorGpuCanvasHost host, D3D11EditorRenderBackend backend, Rectangle dirty)
    {
        if (!_timingFirstGpuPaint)
        {
            _timingFirstGpuPaint = true;
        }
        QueueFirstPreviewRefinement();
        var imageRect = GetImageDisplayRect();
        bool tilt = ResolveTilt3DGpuScene();
        var preview = ResolveGpuPreview(tilt, imageRect, out bool layered, out bool device, out bool compatibility);
        // The first frame after the layered state changes repaints the whole host.
        if (layered != _gpuLayeredMoveShown)
        {
            // The layered move state changed, so repaint everything.
            _gpuLayeredMoveShown = layered;
            dirty = host.ClientRectangle;
        }
        Rectangle cleanSource = Rectangle.Empty, cleanDestination = Rectangle.Empty;
        var canvasScrollClean = !tilt && !layered && !device && !compatibility
            && preview is not null
            && _canvasInsetLivePreviewActive
            && _editorState.BaseImageSelected
            && TryGetCanvasInsetLivePreviewRects(imageRect, preview.Size,
                out cleanSource, out cleanDestination);
        // The fifth argument is false during tilt, device view, panning or live window resize.
        backend.SetScene(new EditorGpuScene(_editorTheme, _canvas.DeviceDpi / 96f,
            imageRect, ShouldDrawTransparencyCheckerboard(),
            !tilt && !device && !_canvasPanning && !_liveWindowResize,
            compatibility, canvasScrollClean, cleanSource, cleanDestination, host.Composition, ShowsCanvasEdge()));
        backend.SetTilt3DScene(tilt ? _tilt3DFrame : null, _tilt3DDisplayPose, tilt && UseTilt3DDraftFrame());
        if (tilt)
        {
            PaintTilt3DOverlay(host, backend);
        }
        else if (compatibility)
        {
            host.PaintCompatibility(backend, PaintGpuCompatibility);
        }
        else
        {
            host.UploadPreview(backend, preview);
            PaintGpuOverlay(host, backend, dirty, imageRect, layered);
        }
        // The scale maps preview pixels to display pixels. An 800 px wide image rectangle showing
        // a 1600 px preview gives 0.5. Math.Max and the null fallback keep the divisor at least 1.
        backend.Present(new RenderViewport(host.Width, host.Height,
            imageRect.Width / (float)Math.Max(1, preview?.Width ?? 1),
            imageRect.Height / (float)Math.Max(1, preview?.Height ?? 1),
            imageRect.Left, imageRect.Top));
    }

    /// <summary>
    /// Tilt excludes the other modes, and layered move takes priority over device view. Without
    /// either, the live preview is used, falling back to the committed preview.
    /// </summary>
    private Bitmap? ResolveGpuPreview(
        bool tilt, Rectangle imageRect, out bool layered, out bool device, out bool compatibility)
    {
        layered = !tilt && GpuLayeredMoveActive(imageRect);
        device = !tilt && !layered && DeviceViewActive;
        compatibility = !tilt && !layered && !device && RequiresGpuCompatibility(imageRect);
        return layered ? ResolveLayeredMoveBase(imageRect) : device ? _deviceBitmap : _livePreviewBitmap ?? _previewBitmap;
    }

    private void PaintGpuOverlay(
        EditorGpuCanvasHost host, D3D11EditorRenderBackend backend,
        Rectangle dirty, Rectangle imageRect, bool layered)
    {
        // Hide and clear a stale overlay as soon as nothing needs painting this frame.
        if (!layered && (_presentationMode
            || (GetSelected() is null && _redactionReveal is null
                && (_gestureStart is null || _gestureCurrent is null) && !LightGizmoVisible)))
        {
            _lastSelectionLabelBounds = Rectangle.Empty;
            host.HideOverlay(backend);
            return;
        }
        host.PaintOverlay(backend, dirty, graphics =>
        {
            if (layered)
            {
                DrawLayeredMove(graphics, imageRect);
            }
            DrawRedactionReveal(graphics, imageRect);
            // Presentation mode shows only the layered move and the redaction reveal.
            if (_presentationMode)
            {
                return;
            }
            DrawSelectionOverlay(graphics, imageRect);
            DrawGestureOverlay(graphics, imageRect);
            DrawLightGizmo(graphics);
        });
    }

    private bool GpuLayeredMoveActive(Rectangle imageRect) =>
        IsSpriteVisible(imageRect.Size)
        || _fastMoveOverlayBitmap is not null && _fastMoveCleanBitmap is not null;

    /// <summary>
    /// A visible sprite moves over its own base bitmap. Otherwise the committed preview is the
    /// base.
    /// </summary>
    private Bitmap? ResolveLayeredMoveBase(Rectangle imageRect) =>
        IsSpriteVisible(imageRect.Size) ? _spriteBaseBitmap : _previewBitmap;

    private void DrawLayeredMove(Graphics graphics, Rectangle imageRect) =>
        DrawLiveSpriteOverlays(graphics, imageRect,
            _fastMoveOverlayBitmap is not null && _fastMoveCleanBitmap is not null,
            false);

    /// <summary>
    /// The try/finally block resets the flag even if CanvasPaint throws.
    /// </summary>
    private void PaintGpuCompatibility(Graphics graphics)
    {
        _paintingGpuCompatibility = true;
        try
        {
            using var args = new PaintEventArgs(graphics, _canvas.ClientRectangle);
            CanvasPaint(_canvas, args);
        }
        finally
        {
            _paintingGpuCompatibility = false;
        }
    }

    /// <summary>Marks the touched destination of a preview bitmap dirty on the GPU canvas, padded by two pixels.</summary>
    private void MarkGpuPreviewDirty(Bitmap bitmap, RectangleF destination)
    {
        if (_gpuCanvas is not { IsAvailable: true })
        {
            return;
        }
        // Pads the destination outward by two pixels. Left 10.4, Top 5.6, Right 20.2 and Bottom
        // 15.0 become LTRB (8,3,23,17), which is then clipped to the bitmap bounds.
        var dirty = Rectangle.FromLTRB(
            (int)Math.Floor(destination.Left) - 2,
            (int)Math.Floor(destination.Top) - 2,
            (int)Math.Ceiling(destination.Right) + 2,
            (int)Math.Ceiling(destination.Bottom) + 2);
        dirty.Intersect(new Rectangle(Point.Empty, bitmap.Size));
        if (!dirty.IsEmpty)
        {
            _gpuCanvas.MarkPreviewDirty(bitmap, dirty);
        }
    }

    /// <summary>
    /// Forwards to the six-argument constructor, passing null and false for the rest.
    /// </summary>
    public AnnotationEditorForm(EditableProjectDocument document, AppSettings settings)
        : this(document, settings, null, null, false, false)
    {
    }
}
