/*
 * Wraps one rasterized bitmap in a composition scene whose visuals carry opacity, offset, scale
 * and rotation. Those properties are animated through CompositionAnimation objects, with at most
 * one per property. _values keeps the last applied value of each property, which becomes the start
 * of the next animation and is rescaled on a DPI change. Every scene change goes through the
 * owning host's Submit, so it commits with the host's transaction and any composition error fails
 * the whole host. CompositionAnchor is given Reanchor and Dispose as its callbacks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using SharpGen.Runtime;
using Vortice.DirectComposition;

namespace GaldaVio.Windows;

// One bitmap under a transform stack (offset, scale, rotation, opacity, clip). A DPI
// change re-rasterizes the bitmap rather than scaling it, and a changed owner form
// disposes the sprite, so nothing composited goes stale.
internal sealed class CompositionSprite : IDisposable
{
    private readonly CompositionLayerHost _host;
    private readonly Control _anchor;
    private RectangleF _bounds;
    private readonly Form? _form;
    private readonly Action<Graphics> _render;
    private int _dpi;
    private PointF _scaleCenter;
    private readonly CompositionSpriteScene _scene;
    private readonly Dictionary<CompositionProperty, CompositionAnimation> _animations = new();
    /// <summary>
    /// Start values are fully opaque, no offset, unit scale and no rotation. Offset and Scale each
    /// hold x then y.
    /// </summary>
    private readonly Dictionary<CompositionProperty, float[]> _values = new()
    {
        [CompositionProperty.Opacity] = new[] { 1f },
        [CompositionProperty.Offset] = new float[2],
        [CompositionProperty.Scale] = new[] { 1f, 1f },
        [CompositionProperty.Rotation] = new[] { 0f },
    };
    private readonly CompositionAnchor _tracking;
    private bool _disposed;

    internal CompositionSprite(CompositionLayerHost host, Control anchor, RectangleF bounds,
        Bitmap pixels, Action<Graphics> render)
    {
        _host = host;
        _anchor = anchor;
        _bounds = bounds;
        _dpi = anchor.DeviceDpi;
        _form = anchor.FindForm();
        _render = render;
        _scene = new CompositionSpriteScene(pixels);
        _tracking = new CompositionAnchor(anchor, Reanchor, Dispose);
    }

    internal bool HasThreadAccess => _host.HasThreadAccess;

    internal IDCompositionVisual Root => _scene.Root;

    internal bool ClipToAnchor { get; set; }

    /// <summary>
    /// Uses the same rounding and 4 bytes per pixel as the host's CanAllocate, and feeds the host's
    /// total budget.
    /// </summary>
    internal long SurfaceBytes => (long)Math.Ceiling(_bounds.Width)
        * (long)Math.Ceiling(_bounds.Height) * 4;

    public bool IsAvailable => !_disposed && _host.IsAvailable;

    public SizeF Size => _bounds.Size;

    /// <summary>
    /// The target is clamped to 0..1, and spring easing is replaced by Standard for opacity.
    /// </summary>
    public CompositionAnimation AnimateOpacity(float target, int durationMs = 200,
        MotionEasing easing = MotionEasing.Standard, Action? completed = null)
        => Animate(CompositionProperty.Opacity, new[] { Math.Clamp(target, 0f, 1f) }, durationMs,
            easing == MotionEasing.Spring ? MotionEasing.Standard : easing, completed);

    public CompositionAnimation AnimateOffset(PointF target, int durationMs = 200,
        MotionEasing easing = MotionEasing.Emphasized, Action? completed = null)
        => Animate(CompositionProperty.Offset, new[] { target.X, target.Y }, durationMs, easing, completed);

    public CompositionAnimation AnimateScale(PointF target, PointF center, int durationMs = 120,
        MotionEasing easing = MotionEasing.Standard, Action? completed = null)
    {
        // Stored so a DPI change can scale the centre along with the bitmap.
        _scaleCenter = center;
        _host.Submit(() =>
        {
            // Makes the scale transform the content's transform, replacing a rotation set by
            // StartBusy.
            _scene.Content.SetTransform(_scene.Scale).CheckError();
            _scene.Scale.SetCenterX(center.X).CheckError();
            _scene.Scale.SetCenterY(center.Y).CheckError();
        });
        // Negative scale targets are raised to 0.
        return Animate(CompositionProperty.Scale, new[] { Math.Max(0, target.X), Math.Max(0, target.Y) },
            durationMs, easing, completed);
    }

    private CompositionAnimation Animate(CompositionProperty property, float[] target, int durationMs,
        MotionEasing easing, Action? completed, bool loop = false, bool pulse = false)
    {
        // A new target cancels the running animation for the same property; the next animation
        // starts from _values.
        if (_animations.TryGetValue(property, out CompositionAnimation? previous)) previous.Cancel();
        // Without movement, every property except opacity jumps to its target. For example, a 200
        // ms offset animation runs with 0 ms.
        int effective = property != CompositionProperty.Opacity && !UiMotion.MovementEnabled
            ? 0
            : UiMotion.Duration(durationMs);
        // A loop lasts ten times the scaled 120 ms, i.e. 1200 ms when Duration leaves 120
        // unchanged.
        if (loop && UiMotion.Enabled) effective = UiMotion.Duration(120) * 10;
        // An unavailable sprite or high contrast always applies the target at once.
        if (!IsAvailable || SystemInformation.HighContrast) effective = 0;
        var animation = new CompositionAnimation(this, property, _values[property], target, effective,
            easing, loop, pulse, completed);
        _animations[property] = animation;
        animation.Start();
        return animation;
    }

    // The two indeterminate keyframe loops. 1200 ms linear, or the opacity pulse.
    internal void StartBusy(bool spinner, float travelPixels)
    {
        StopAnimations();
        if (!UiMotion.Enabled || SystemInformation.HighContrast) return;
        if (!UiMotion.MovementEnabled)
        {
            // Opacity drops to 0.3 first so the looped pulse has a range to travel up to 1.
            ApplyValues(CompositionProperty.Opacity, new[] { 0.3f });
            Animate(CompositionProperty.Opacity, new[] { 1f }, 1200, MotionEasing.Standard, null,
                loop: true, pulse: true);
            return;
        }
        if (spinner)
        {
            _host.Submit(() =>
            {
                // Rotation turns around the bitmap's centre, e.g. (80, 3) for 160 × 6.
                _scene.Rotation.SetCenterX(_bounds.Width / 2).CheckError();
                _scene.Rotation.SetCenterY(_bounds.Height / 2).CheckError();
                _scene.Content.SetTransform(_scene.Rotation).CheckError();
            });
            Animate(CompositionProperty.Rotation, new[] { 360f }, 1200, MotionEasing.Linear, null, loop: true);
            return;
        }
        // The strip starts one full width left of its origin and travels to travelPixels.
        ApplyValues(CompositionProperty.Offset, new[] { -_bounds.Width, 0f });
        Animate(CompositionProperty.Offset, new[] { travelPixels, 0f }, 1200, MotionEasing.Linear, null,
            loop: true);
    }

    public void StopAnimations()
    {
        foreach (CompositionAnimation animation in _animations.Values.ToArray()) animation.Cancel();
    }

    internal void ResolvePolicy()
    {
        foreach (CompositionAnimation animation in _animations.Values.ToArray())
        {
            // Animations the current policy no longer allows are completed at once: all of them
            // when motion is off, and all but opacity when only movement is off.
            if (!UiMotion.Enabled || animation.Property != CompositionProperty.Opacity && !UiMotion.MovementEnabled)
            {
                animation.Complete();
            }
        }
    }

    internal void Reanchor()
    {
        if (_disposed) return;
        // Owner form changed: reparenting across owner windows is unsupported.
        if (_anchor.FindForm() != _form)
        {
            Dispose();
            return;
        }
        // Re-rasterizing can fail the host, and the host's failure disposes this sprite, hence the
        // second check.
        if (_dpi != _anchor.DeviceDpi) Rerasterize();
        if (_disposed) return;
        (PointF origin, RectangleF clip, bool premultiplied) = CompositionAnchor.Placement(_anchor, _bounds);
        if (ClipToAnchor)
        {
            (PointF _, RectangleF anchorClip, bool _) = CompositionAnchor.Placement(_anchor, _anchor.ClientRectangle);
            // The anchor's own clip is moved into sprite coordinates: with bounds at x = 10, an
            // anchor clip starting at 0 starts at -10.
            clip = anchorClip;
            clip.Offset(-_bounds.X, -_bounds.Y);
        }
        _host.Submit(() => _scene.Place(origin, clip, premultiplied));
    }

    private void Rerasterize()
    {
        StopAnimations();
        // Example: moving from 96 to 144 DPI gives a ratio of 1.5, so bounds (4, 0, 160, 6) become
        // (6, 0, 240, 9).
        float ratio = (float)_anchor.DeviceDpi / _dpi;
        _bounds = new RectangleF(_bounds.X * ratio, _bounds.Y * ratio, _bounds.Width * ratio,
            _bounds.Height * ratio);
        _dpi = _anchor.DeviceDpi;
        // This sprite is left out of the host total because its new size replaces its old one;
        // going over budget fails the whole host.
        if (!_host.CanAllocate(_bounds, this))
        {
            _host.Fail();
            return;
        }
        _host.Submit(() =>
        {
            Rasterize();
            float[] offset = _values[CompositionProperty.Offset];
            // Offset and scale centre are pixel values and scale with the bitmap, while the
            // rotation centre moves to the middle of the new size.
            ApplyValues(CompositionProperty.Offset, new[] { offset[0] * ratio, offset[1] * ratio });
            _scaleCenter = new PointF(_scaleCenter.X * ratio, _scaleCenter.Y * ratio);
            _scene.Scale.SetCenterX(_scaleCenter.X).CheckError();
            _scene.Scale.SetCenterY(_scaleCenter.Y).CheckError();
            _scene.Rotation.SetCenterX(_bounds.Width / 2).CheckError();
            _scene.Rotation.SetCenterY(_bounds.Height / 2).CheckError();
        });
    }

    private void Rasterize()
    {
        using var pixels = new Bitmap((int)Math.Ceiling(_bounds.Width), (int)Math.Ceiling(_bounds.Height),
            PixelFormat.Format32bppPArgb);
        pixels.SetResolution(_dpi, _dpi);
        using (Graphics graphics = Graphics.FromImage(pixels))
        {
            graphics.PageUnit = GraphicsUnit.Pixel;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            _render(graphics);
        }
        _scene.ReplacePixels(pixels);
    }

    // Binds DirectComposition animation curves to the transforms of one property.
    internal bool ApplyCurves(CompositionProperty property, List<IDCompositionAnimation> curves)
    {
        // Curves are bound in x, y order; Opacity and Rotation use only the first curve.
        return _host.Submit(() =>
        {
            switch (property)
            {
                case CompositionProperty.Opacity:
                    _scene.Opacity.SetOpacity(curves[0]).CheckError();
                    break;
                case CompositionProperty.Offset:
                    _scene.Content.SetOffsetX(curves[0]).CheckError();
                    _scene.Content.SetOffsetY(curves[1]).CheckError();
                    break;
                case CompositionProperty.Scale:
                    _scene.Scale.SetScaleX(curves[0]).CheckError();
                    _scene.Scale.SetScaleY(curves[1]).CheckError();
                    break;
                case CompositionProperty.Rotation:
                    _scene.Rotation.SetAngle(curves[0]).CheckError();
                    break;
            }
        });
    }

    internal void ApplyValues(CompositionProperty property, float[] values)
    {
        // The value is recorded even after disposal. Opacity is clamped only when applied, not
        // when stored.
        _values[property] = values;
        if (_disposed) return;
        _host.Submit(() =>
        {
            switch (property)
            {
                case CompositionProperty.Opacity:
                    _scene.Opacity.SetOpacity(Math.Clamp(values[0], 0, 1)).CheckError();
                    break;
                case CompositionProperty.Offset:
                    _scene.Content.SetOffsetX(values[0]).CheckError();
                    _scene.Content.SetOffsetY(values[1]).CheckError();
                    break;
                case CompositionProperty.Scale:
                    _scene.Scale.SetScaleX(values[0]).CheckError();
                    _scene.Scale.SetScaleY(values[1]).CheckError();
                    break;
                case CompositionProperty.Rotation:
                    _scene.Rotation.SetAngle(values[0]).CheckError();
                    break;
            }
        });
    }

    internal void Forget(CompositionAnimation animation)
    {
        // Removes the entry only if it still holds this exact animation, so a finished animation
        // never drops the one that replaced it.
        if (_animations.GetValueOrDefault(animation.Property) == animation)
            _animations.Remove(animation.Property);
    }

    internal void Post(Action action) => _host.Post(action);

    internal void Fail() => _host.Fail();

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Tracking is disposed first, then the animations. After that the visual leaves the host's
        // tree, and finally the scene is released.
        _tracking.Dispose();
        foreach (CompositionAnimation animation in _animations.Values.ToArray()) animation.Dispose();
        _host.Remove(this);
        _scene.Dispose();
    }
}
