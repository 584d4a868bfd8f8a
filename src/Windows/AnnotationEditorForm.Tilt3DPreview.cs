/*
 * Maintains the tilted 3D preview of the annotation canvas: it holds the prepared layered frame,
 * decides when the tilted view is shown, applies canvas-wide and per-object tilt and depth edits
 * with undo, and animates pose changes. Rendered frames arrive through ApplyTilt3DPreparedFrame
 * and are kept only if their generation matches `_renderGeneration`. Reads and writes of
 * `_tilt3DFrame` and `_tilt3DCacheKey` here are done under the `_previewRenderSync` lock, except
 * the reads in the view and sync checks. Live edits patch the existing frame in place when they
 * can. Releasing an edit commits the continuous inspector edit and re-renders once if depth
 * changed. Live edits also time-stamp themselves, which keeps `Tilt3DInteracting` true briefly,
 * and a settle timer repaints once interaction stops.
 */
using System.Threading;
using GaldaVio.Core;
using GaldaVio.Imaging;
using GaldaVio.Windows;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm
{
    /// <summary>
    /// Inserts a sprite for a just-committed object into the current frame on a worker, so it shows
    /// tilted without waiting for a full re-render.
    /// </summary>
    private void ShowTilt3DNewObjectSprite(EditorTool committedTool)
    {
        // Only tools in the enum range from Rectangle to Text, plus Draw, qualify.
        if (committedTool is not (>= EditorTool.Rectangle and <= EditorTool.Text or EditorTool.Draw))
        {
            return;
        }

        // Nothing is inserted when tilt editing is off, the frame is stale or missing, there are
        // no objects, or the frame already holds 16 sprites.
        if (!Tilt3DEditActive
            || _tilt3DFrameStale
            || _document.Objects.Count == 0
            || _tilt3DFrame is not { } frame
            || frame.Sprites.Count >= 16)
        {
            return;
        }

        // The object qualifies only if it is the last object in the list and is also the selected
        // one.
        AnnotationObject item = _document.Objects[_document.Objects.Count - 1];
        if (item.Id != _editorState.SelectedId || !SupportsTilt3DGestureSprite(item))
        {
            return;
        }

        // The document and recipe are captured on the UI thread, so the worker renders the state
        // as it was at commit time.
        EditableProjectDocument document = _document;
        ExportRecipe recipe = CreateEditorPreviewRecipe();
        StartEditorWorker(() =>
        {
            Tilt3DSprite? sprite = _renderSession.RenderGestureSprite(document, recipe, item);
            // A null sprite, or a form that is closing, disposed or without a handle, ends the
            // work before marshaling back.
            if (sprite is null || _closing || IsDisposed || !IsHandleCreated)
            {
                return;
            }

            try
            {
                // BeginInvoke throws InvalidOperationException if the handle goes away in between;
                // that case is caught and ignored.
                BeginInvoke(() =>
                {
                    // If `_tilt3DFrame` was replaced while the worker ran, the sprite is dropped
                    // rather than added to an outdated frame.
                    if (_closing || !ReferenceEquals(_tilt3DFrame, frame))
                    {
                        return;
                    }

                    var sprites = new List<Tilt3DSprite>(frame.Sprites.Count + 1);
                    sprites.AddRange(frame.Sprites);
                    sprites.Insert(Tilt3DSpriteInsertIndex(document.Objects, item, frame.Sprites), sprite);
                    // A new frame record is built from a copied sprite list, so the captured frame
                    // itself is not mutated.
                    InstallTilt3DInterimFrame(frame with { Sprites = sprites });
                });
            }
            catch (InvalidOperationException)
            {
            }
        }, "tilt3d-new-object");
    }

    public event Action? Tilt3DViewChanged;

    public bool Tilt3DGpuPreviewAvailable => _gpuCanvas is { IsAvailable: true };

    /// <summary>
    /// The view is off whenever tilt is disabled in the canvas style or either flatten flag is set.
    /// Otherwise it is on if the GPU preview exists, or while a patched object peek is valid, or
    /// with the Select tool and nothing selected.
    /// </summary>
    public bool Tilt3DViewActive
    {
        get
        {
            if (!GetCanvasStyle().Tilt3D.Enabled || _tilt3DForceFlat || _tilt3DPointerFlat)
            {
                return false;
            }

            return Tilt3DGpuPreviewAvailable
                || (_tilt3DObjectPeek && !_tilt3DFrameStale)
                || (_editorState.Tool == EditorTool.Select && GetSelected() is null);
        }
    }

    private void InitializeTilt3DPreview()
    {
        // Every canvas invalidation re-resolves the target pose and requests prewarming for the
        // selection.
        _canvas.Invalidated += (_, _) =>
        {
            SynchronizeTilt3DView();
            RequestTilt3DPrewarmForSelection();
        };
        _canvas.HandleCreated += (_, _) =>
        {
            // The input window is attached to each new canvas handle and released when that handle
            // is destroyed.
            _tilt3DInput = new Tilt3DInputWindow(this);
            _tilt3DInput.AssignHandle(_canvas.Handle);
        };
        _canvas.HandleDestroyed += (_, _) =>
        {
            _tilt3DInput?.ReleaseHandle();
            _tilt3DInput = null;
        };
        Shown += (_, _) =>
        {
            // The fallback paint handler is attached only once the form is shown, and an initial
            // render is queued then if tilt is enabled.
            _canvas.Paint += PaintTilt3DFallback;
            if (GetCanvasStyle().Tilt3D.Enabled)
            {
                QueuePreviewRender(false);
            }
        };
        FormClosed += (_, _) =>
        {
            _tilt3DSettleTimer?.Dispose();
            _tilt3DSettleTimer = null;
            _tilt3DAnimation?.Cancel();
            _tilt3DFallbackBitmap?.Dispose();
            _tilt3DFallbackBitmap = null;
            _tilt3DFrame = null;
            _tilt3DCacheKey = null;
            _tilt3DInput?.ReleaseHandle();
            _tilt3DInput = null;
        };
    }

    /// <summary>Temporarily flattens the 3D view while set.</summary>
    public void SetTilt3DEditFlat(bool flat)
    {
        _tilt3DForceFlat = flat;
        SynchronizeTilt3DView();
        _canvas.Invalidate();
    }

    /// <summary>Applies a canvas 3D tilt change. Outside a continuous inspector edit the change
    /// records its own undo step; the preview re-renders only when no usable frame exists.</summary>
    public void ApplyTilt3D(Func<Tilt3DSettings, Tilt3DSettings> update, bool live = false)
    {
        // Changes raised while the inspector is being populated are ignored.
        if (_syncingInspector)
        {
            return;
        }

        if (live)
        {
            BeginInspectorContinuousEdit();
        }

        _tilt3DLiveEdit = live;
        if (live)
        {
            // This timestamp keeps `Tilt3DInteracting` true for 250 ms after each live step.
            _tilt3DLiveEditTicks = Environment.TickCount64;
        }

        var style = GetCanvasStyle();
        var before = style.Tilt3D;
        // The result is normalized before comparing, so an update that normalizes back to the
        // current settings counts as no change; a non-live no-op still closes the continuous edit.
        var next = update(before).Normalize();
        if (next == before)
        {
            if (!live)
            {
                CommitInspectorContinuousEdit();
            }

            return;
        }

        // A snapshot is taken only when no continuous edit is open, because an open edit already
        // holds its before-state.
        EditorSnapshot? beforeSnapshot = _inspectorEditBefore.HasValue ? null : Snapshot();

        // Turning tilt on also disables the device style; otherwise the device style is left as it
        // was.
        EditableProjectDocument baseDoc = _document with
        {
            CanvasStyle = style with
            {
                Tilt3D = next,
                Device = next.Enabled ? style.Device with { Enabled = false } : style.Device,
            }
        };
        _document = baseDoc;

        if (beforeSnapshot is { } snapshot)
        {
            RecordUndo(snapshot, false);
        }

        // A re-render is needed when there is no frame, when tilt has just been enabled, or on a
        // non-live change without the GPU, since the fallback bitmap cannot follow the pose any
        // other way.
        if (_tilt3DFrame is null || (!before.Enabled && next.Enabled) || (!Tilt3DGpuPreviewAvailable && !live))
        {
            QueuePreviewRender(false);
        }

        // Called without animation, so `_tilt3DDisplayPose` jumps straight to the new target.
        SynchronizeTilt3DView(false);
        _canvas.Invalidate();
        if (!live)
        {
            CommitInspectorContinuousEdit();
        }
    }

    public void ApplyTilt3DPreset(Tilt3DPresetId id)
    {
        // The displayed pose is captured first because ApplyTilt3D's non-animated sync overwrites
        // it; the animation then starts from what was on screen.
        Tilt3DSettings? previousPose = _tilt3DDisplayPose;
        ApplyTilt3D(current =>
        {
            // With free framing on, an enabled preset keeps the current zoom and offsets, passed
            // through KeepTilt3DFramingInView.
            if (current is { Enabled: true, FreeFraming: true })
            {
                Tilt3DSettings preset = Tilt3DPresets.Create(id, null);
                if (preset is { Enabled: true })
                {
                    return KeepTilt3DFramingInView(preset with
                    {
                        FreeFraming = true,
                        Zoom = current.Zoom,
                        OffsetX = current.OffsetX,
                        OffsetY = current.OffsetY,
                    });
                }
            }

            return Tilt3DPresets.Create(id, null);
        }, false);
        // The preset animates only when the GPU preview exists and a frame is installed.
        if (Tilt3DGpuPreviewAvailable && _tilt3DFrame is not null)
        {
            AnimateTilt3DPose(previousPose, ResolveTilt3DTargetPose());
        }
    }

    public void ApplyObjectDepth(double depthSourcePixels, bool live)
    {
        // Depth is clamped to the range 0 to 512 source pixels before it is applied.
        double depth = Tilt3DSettings.Clamp(depthSourcePixels, 0d, 512d, 0d);
        ApplyObjectTilt3D(item => item with { Depth = depth }, live);
    }

    private List<AnnotationObject> GetTilt3DObjectTargets()
    {
        // Targets are the multi-selection or the single selected object, with objects that cannot
        // take depth removed.
        List<AnnotationObject> targets = IsMultiSelection
            ? GetSelectedObjects()
            : GetSelected() is { } item ? [item] : [];
        targets.RemoveAll(item => !SupportsTilt3DDepth(item));
        return targets;
    }

    /// <summary>Applies per-object 3D properties to the selected depth-capable objects. Live edits
    /// patch the prepared frame when possible; release re-renders once if depth changed.</summary>
    public void ApplyObjectTilt3D(Func<AnnotationObject, AnnotationObject> update, bool live = false)
    {
        if (_syncingInspector)
        {
            return;
        }

        List<AnnotationObject> targets = GetTilt3DObjectTargets();
        if (targets.Count == 0)
        {
            return;
        }

        if (live)
        {
            BeginInspectorContinuousEdit();
            _tilt3DLiveEdit = true;
            _tilt3DLiveEditTicks = Environment.TickCount64;
        }

        // The map is created lazily and holds only objects whose update returned a different
        // value, keyed by id.
        Dictionary<Guid, AnnotationObject>? changed = null;
        foreach (AnnotationObject target in targets)
        {
            AnnotationObject next = update(target);
            if (next != target)
            {
                (changed ??= [])[target.Id] = next;
            }
        }

        if (changed is not null)
        {
            EditorSnapshot? beforeSnapshot = _inspectorEditBefore.HasValue ? null : Snapshot();
            // The old values of the changed objects are kept so that TryPatchTilt3DFrame can
            // rescale sprite depth from them.
            Dictionary<Guid, AnnotationObject> previous = targets
                .Where(item => changed.ContainsKey(item.Id))
                .ToDictionary(item => item.Id);
            // Changed objects are replaced in place, so object order and z-order are kept.
            _document = _document with
            {
                Objects = _document.Objects
                    .Select(item => changed.TryGetValue(item.Id, out AnnotationObject? value) ? value : item)
                    .ToArray(),
            };
            if (beforeSnapshot is { } snapshot)
            {
                RecordUndo(snapshot, false);
            }

            // This flag causes a single re-render when the edit is released.
            _tilt3DDepthDirty = true;
            // A live edit with the GPU and tilt on tries to patch the frame. With tilt off but
            // lighting on, it re-renders instead.
            if (live && Tilt3DGpuPreviewAvailable && GetCanvasStyle().Tilt3D.Enabled)
            {
                PeekTilt3DObjectEdit(previous, changed);
            }
            else if (live && GetCanvasStyle() is { Tilt3D.Enabled: false, Lighting.Enabled: true })
            {
                QueuePreviewRender(false);
            }

            _canvas.Invalidate();
        }

        if (!live)
        {
            CommitInspectorContinuousEdit();
            _tilt3DLiveEdit = false;
            // Clearing the peek flag can turn `Tilt3DViewActive` off, so the view is resynced when
            // a peek was in effect.
            bool wasPeek = _tilt3DObjectPeek;
            _tilt3DObjectPeek = false;
            if (_tilt3DDepthDirty)
            {
                _tilt3DDepthDirty = false;
                QueuePreviewRender(false);
            }

            if (wasPeek)
            {
                SynchronizeTilt3DView();
                _canvas.Invalidate();
            }
        }
    }

    private void PeekTilt3DObjectEdit(Dictionary<Guid, AnnotationObject> previous, Dictionary<Guid, AnnotationObject> changed)
    {
        // A successful patch marks the frame fresh and enables the peek, which keeps the tilted
        // view active.
        if (TryPatchTilt3DFrame(previous, changed))
        {
            _tilt3DFrameStale = false;
            _tilt3DObjectPeek = true;
            SynchronizeTilt3DView();
            return;
        }

        // On failure the frame is marked stale, which blocks the peek path and new-object sprites
        // until the queued render arrives.
        _tilt3DFrameStale = true;
        QueuePreviewRender(false);
    }

    private bool TryPatchTilt3DFrame(Dictionary<Guid, AnnotationObject> previous, Dictionary<Guid, AnnotationObject> changed)
    {
        // Counts changed objects that have depth before or after the edit. If none do, the sprites
        // are unaffected and the patch succeeds whenever a frame exists.
        int changedDeepCount = changed.Count(pair => previous[pair.Key].EffectiveDepth > 0 || pair.Value.EffectiveDepth > 0);
        if (changedDeepCount == 0)
        {
            return _tilt3DFrame is not null;
        }

        Tilt3DLayeredFrame? baseFrame;
        object _rs = _previewRenderSync;
        bool _rt = false;
        try { Monitor.Enter(_rs, ref _rt); baseFrame = _tilt3DFrame; }
        finally { if (_rt) Monitor.Exit(_rs); }
        if (baseFrame is null || baseFrame.Sprites.Count == 0)
        {
            return false;
        }

        var sprites = new List<Tilt3DSprite>(baseFrame.Sprites.Count);
        int patched = 0;
        foreach (Tilt3DSprite sprite in baseFrame.Sprites)
        {
            // A sprite that mixes changed and unchanged objects cannot be rescaled as a unit, so
            // the patch fails.
            int changedInSprite = sprite.ObjectIds.Count(changed.ContainsKey);
            if (changedInSprite == 0)
            {
                sprites.Add(sprite);
                continue;
            }

            if (changedInSprite != sprite.ObjectIds.Count)
            {
                return false;
            }

            AnnotationObject item = changed[sprite.ObjectIds[0]];
            AnnotationObject previousItem = previous[sprite.ObjectIds[0]];
            double depth = item.EffectiveDepth;
            Tilt3DLayerShadow shadow = item.EffectiveShadow3D;
            // Depth going to or from zero cannot be expressed by scaling: the old depth would be a
            // zero divisor, or the sprite would need to appear or vanish.
            if (depth <= 0 || previousItem.EffectiveDepth <= 0)
            {
                return false;
            }

            // All objects in the sprite must end up with the same depth and shadow, since one
            // sprite carries one value of each.
            if (sprite.ObjectIds.Any(id => changed[id].EffectiveDepth != depth || changed[id].EffectiveShadow3D != shadow))
            {
                return false;
            }

            patched += sprite.ObjectIds.Count;
            // Depth is scaled proportionally: with 30 sprite pixels, an old depth of 10 and a new
            // depth of 20, the sprite gets 30 / 10 * 20 = 60.
            sprites.Add(sprite with { DepthPixels = sprite.DepthPixels / previousItem.EffectiveDepth * depth, Shadow = shadow });
        }

        // Every deep changed object must have been found in some sprite; otherwise part of the
        // edit would go unshown.
        if (patched != changedDeepCount)
        {
            return false;
        }

        object _ws = _previewRenderSync;
        bool _wt = false;
        // The cache key is cleared because the patched frame no longer matches the key it was
        // rendered for.
        try { Monitor.Enter(_ws, ref _wt); _tilt3DFrame = baseFrame with { Sprites = sprites }; _tilt3DCacheKey = null; }
        finally { if (_wt) Monitor.Exit(_ws); }
        return true;
    }

    /// <summary>
    /// Swaps in the previous frame's pixel buffers wherever a new surface is byte-identical.
    /// </summary>
    private static Tilt3DLayeredFrame ReuseUnchangedSurfaces(Tilt3DLayeredFrame frame, Tilt3DLayeredFrame? previous)
    {
        if (previous is null)
        {
            return frame;
        }

        IReadOnlyList<Tilt3DSprite> sprites = frame.Sprites;
        List<Tilt3DSprite>? patched = null;
        for (int i = 0; i < frame.Sprites.Count; i++)
        {
            Tilt3DSprite sprite = frame.Sprites[i];
            Tilt3DSprite? preferred = i < previous.Sprites.Count ? previous.Sprites[i] : null;
            // The sprite at the same index is checked first. Otherwise any other previous sprite
            // with the same plate rect and pixels is used.
            Tilt3DSprite? match = preferred is not null && preferred.PlateRect == sprite.PlateRect && SameSurface(preferred.Pixels, sprite.Pixels)
                ? preferred
                : previous.Sprites.FirstOrDefault(candidate => !ReferenceEquals(candidate, preferred)
                    && candidate.PlateRect == sprite.PlateRect
                    && SameSurface(candidate.Pixels, sprite.Pixels));
            if (match is not null)
            {
                patched ??= new List<Tilt3DSprite>(frame.Sprites);
                patched[i] = sprite with { Pixels = match.Pixels };
            }
        }
        if (patched is not null)
        {
            sprites = patched;
        }

        return frame with
        {
            Stage = SameSurface(previous.Stage, frame.Stage) ? previous.Stage : frame.Stage,
            Plate = SameSurface(previous.Plate, frame.Plate) ? previous.Plate : frame.Plate,
            WholeCanvasPlate = previous.WholeCanvasPlate is not null
                && frame.WholeCanvasPlate is not null
                && SameSurface(previous.WholeCanvasPlate, frame.WholeCanvasPlate)
                ? previous.WholeCanvasPlate
                : frame.WholeCanvasPlate,
            Sprites = sprites,
        };
    }

    /// <summary>
    /// Compares dimensions first, then every BGRA byte.
    /// </summary>
    private static bool SameSurface(BgraFrame a, BgraFrame b)
        => a.Width == b.Width && a.Height == b.Height
            && a.BgraPixels.Span.SequenceEqual(b.BgraPixels.Span);

    /// <summary>A prepared frame for the current render generation installs atomically; frames
    /// from an older generation are discarded.</summary>
    private void ApplyTilt3DPreparedFrame(Tilt3DLayeredFrame frame, Tilt3DCacheKey key,
        int generation, System.Drawing.Bitmap? fallback)
    {
        // A frame from an older generation, or one arriving after close, is discarded. Its
        // fallback bitmap is disposed because nothing else takes ownership of it.
        if (_closing || generation != _renderGeneration)
        {
            fallback?.Dispose();
            return;
        }

        // While a gesture is active the prepared frame only replaces the gesture's original.
        var gesture = _t3g;
        // While an uncommitted gesture is running, the frame only replaces the gesture's original
        // and key; the displayed frame is left alone.
        if (gesture is { Committed: false })
        {
            gesture.Original = frame;
            gesture.OriginalKey = key;
            fallback?.Dispose();
            return;
        }

        object _rs = _previewRenderSync;
        bool _rt = false;
        try
        {
            Monitor.Enter(_rs, ref _rt);
            _tilt3DFrame = frame;
            _tilt3DCacheKey = key;
        }
        finally
        {
            if (_rt)
                Monitor.Exit(_rs);
        }
        // An installed frame ends any gesture and clears the stale flag.
        _t3g = null;
        _tilt3DFrameStale = false;
        // The previous fallback bitmap is disposed and the new one becomes owned by the form.
        _tilt3DFallbackBitmap?.Dispose();
        _tilt3DFallbackBitmap = fallback;
        SynchronizeTilt3DView(false);
        Tilt3DViewChanged?.Invoke();
        _canvas.Invalidate();
    }

    /// <summary>Live lighting edit (main thread): patch the prepared frame's lighting in place so
    /// the next paint recomposites without a re-render.</summary>
    private void PatchTilt3DFrameLighting()
    {
        SceneLighting lighting = GetCanvasStyle().Lighting;
        object renderSync = _previewRenderSync;
        bool lockTaken = false;
        try { Monitor.Enter(renderSync, ref lockTaken);
            // The frame is replaced only when its lighting differs; otherwise the method returns,
            // and the finally block still releases the lock.
            if (_tilt3DFrame is { } frame && frame.Lighting != lighting)
                _tilt3DFrame = frame with { Lighting = lighting };
            else
                return;
        }
        finally { if (lockTaken) Monitor.Exit(renderSync); }
        // The live stamp marks this as interaction, so painting treats it like other live edits.
        _tilt3DLiveEdit = true;
        _tilt3DLiveEditTicks = Environment.TickCount64;
        _canvas.Invalidate();
    }

    private Tilt3DSettings ResolveTilt3DTargetPose()
    {
        Tilt3DSettings settings = GetCanvasStyle().Tilt3D;
        // When the view is inactive, the target is a flat pose with no rotation, offset, zoom
        // change, layer depth or shadow, with Enabled set to true. The display therefore animates
        // toward flat instead of jumping.
        return Tilt3DViewActive
            ? settings
            : settings with
            {
                Enabled = true,
                RotateXDegrees = 0,
                RotateYDegrees = 0,
                RotateZDegrees = 0,
                OffsetX = 0,
                OffsetY = 0,
                Zoom = 1,
                FreeFraming = false,
                FitMargin = 0,
                LayerDepthScale = 0,
                Shadow = false,
                ShadowOpacity = 0,
            };
    }

    private void SynchronizeTilt3DView(bool animate = true)
    {
        if (_closing || _tilt3DFrame is null)
        {
            return;
        }

        Tilt3DSettings target = ResolveTilt3DTargetPose();
        // An unchanged target returns early, so repeated invalidations neither restart the
        // animation nor raise the event.
        if (_tilt3DTargetPose == target)
        {
            return;
        }

        _tilt3DTargetPose = target;
        // Without the GPU, or with motion disabled, the display pose snaps to the target and any
        // running animation is cancelled.
        if (animate && Tilt3DGpuPreviewAvailable && UiMotion.MovementEnabled)
        {
            AnimateTilt3DPose(_tilt3DDisplayPose, target);
        }
        else
        {
            _tilt3DAnimation?.Cancel();
            _tilt3DAnimating = false;
            _tilt3DDisplayPose = target;
        }

        Tilt3DViewChanged?.Invoke();
    }

    private void AnimateTilt3DPose(Tilt3DSettings from, Tilt3DSettings to)
    {
        _tilt3DAnimation?.Cancel();
        // The target is set here as well, so a later sync that resolves the same pose is a no-op.
        _tilt3DTargetPose = to;
        if (!UiMotion.MovementEnabled)
        {
            _tilt3DDisplayPose = to;
            _tilt3DAnimating = false;
            return;
        }

        _tilt3DAnimating = true;
        // The animation runs for 200 ms, interpolating between the two poses each step, and snaps
        // to the end pose on completion.
        _tilt3DAnimation = UiAnimation.Run(_canvas, 200, MotionEasing.Calm, t =>
        {
            _tilt3DDisplayPose = Tilt3DMath.Lerp(from, to, t);
            UiMotion.Invalidate(_canvas);
        }, () =>
        {
            _tilt3DAnimating = false;
            _tilt3DDisplayPose = to;
            _canvas.Invalidate();
        });
    }

    /// <summary>
    /// Interaction covers animation, panning, live window resize, an active gesture, and the 250 ms
    /// after the last live edit.
    /// </summary>
    private bool Tilt3DInteracting =>
        _tilt3DAnimating
        || _canvasPanning
        || _liveWindowResize
        || _gestureStart is not null
        || (_tilt3DLiveEdit && Environment.TickCount64 - _tilt3DLiveEditTicks < 250);

    /// <summary>Trailing-edge settle for live interaction: once interaction stops the canvas
    /// repaints once more.</summary>
    private bool UseTilt3DDraftFrame()
    {
        if (!Tilt3DInteracting)
        {
            return false;
        }

        // The timer is created lazily and ticks every 120 ms. Once interaction has ended it stops
        // itself and invalidates once, so the final frame is painted at full quality.
        if (_tilt3DSettleTimer is null)
        {
            _tilt3DSettleTimer = new System.Windows.Forms.Timer { Interval = 120 };
            _tilt3DSettleTimer.Tick += (_, _) =>
            {
                if (Tilt3DInteracting)
                {
                    return;
                }

                _tilt3DSettleTimer!.Stop();
                if (!_closing)
                {
                    _canvas.Invalidate();
                }
            };
        }
        if (!_tilt3DSettleTimer.Enabled)
        {
            _tilt3DSettleTimer.Start();
        }
        return true;
    }

    private bool ResolveTilt3DGpuScene()
    {
        SynchronizeTilt3DView();
        // Rendering continues while an animation runs even if the view is inactive, so the
        // flattening animation can finish.
        return _tilt3DFrame is not null && (Tilt3DViewActive || _tilt3DAnimating);
    }

    /// <summary>Flat/GDI fallback used only when no GPU preview is available.</summary>
    private void PaintTilt3DFallback(object? sender, PaintEventArgs e)
    {
        // Draws only when there is no GPU preview, the view is active and a fallback bitmap
        // exists. The background, edge and optional checkerboard are drawn first, then the bitmap
        // is scaled into the image display rectangle.
        if (
            !Tilt3DGpuPreviewAvailable
            && Tilt3DViewActive
            && _tilt3DFallbackBitmap is { } fallback
        )
        {
            DrawModernCanvasBackground(e.Graphics);
            Rectangle r = GetImageDisplayRect();
            DrawCanvasEdge(e.Graphics, r);
            if (ShouldDrawTransparencyCheckerboard())
                DrawTransparencyCheckerboard(e.Graphics, r);
            e.Graphics.DrawImage(fallback, r);
        }
    }
}
