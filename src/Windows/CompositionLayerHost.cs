/*
 * Keeps one DirectComposition target and root visual per top-level window, cached in a weak table
 * keyed by the window, and places sprite and backdrop visuals under that root. TryGet and
 * TryAddSprite look up or create the host, and creating one acquires a shared composition device
 * that Dispose releases again. Every change to the visual tree goes through Submit, which allows
 * nested calls and commits once at the outermost level. Submit turns any composition error into
 * Fail: the host disposes itself, stays in the table as unavailable, and raises Unavailable so
 * owners can switch to software painting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using SharpGen.Runtime;
using Vortice;
using Vortice.DirectComposition;
using Vortice.DXGI;

namespace GaldaVio.Windows;

// One composition visual tree per top-level window: its target and root, the optional
// backdrop visual, and every sprite. Sprites are added above the backdrop when one is
// present. The form's HandleDestroyed / Disposed tear the host, sprites and target down
// and release the device reference.
internal sealed class CompositionLayerHost : IDisposable
{
    // One host per window; entries drop when the form is collected. TryCreate is a pure
    // factory (it registers nothing).
    private static readonly ConditionalWeakTable<Control, CompositionLayerHost> Hosts = new();

    /// <summary>
    /// Budgets count 4 bytes per pixel with each dimension rounded up. One sprite may use up to 64
    /// MiB (for example 4096 × 4096), and all sprites of one host together up to 128 MiB.
    /// </summary>
    private const double SpriteByteLimit = 64d * 1024 * 1024;
    private const double HostByteLimit = 128d * 1024 * 1024;

    private readonly Control _form;
    private readonly IDCompositionTarget _target;
    private readonly IDCompositionVisual _root;
    private readonly List<CompositionSprite> _sprites = new();
    private IDCompositionVisual? _backdrop;
    private bool _disposed;
    private bool _failed;
    /// <summary>
    /// Nesting depth of Submit calls; only the outermost call commits.
    /// </summary>
    private int _transactionDepth;

    private CompositionLayerHost(Control form, IDCompositionTarget target, IDCompositionVisual root)
    {
        _form = form;
        _target = target;
        _root = root;
        // Both events lead to Dispose, which is idempotent, so whichever fires first tears the
        // host down.
        form.HandleDestroyed += FormHandleDestroyed;
        form.Disposed += FormHandleDestroyed;
        MotionPolicy.Changed += PolicyChanged;
    }

    public bool IsAvailable => !_disposed;

    internal bool HasThreadAccess => !_form.InvokeRequired;

    public event EventHandler? Unavailable;

    public static CompositionLayerHost? TryGet(Control anchor)
    {
        ArgumentNullException.ThrowIfNull(anchor);
        Control? form = WindowOf(anchor);
        if (form is null || !form.IsHandleCreated || form.IsDisposed) return null;
        if (Hosts.TryGetValue(form, out CompositionLayerHost? existing))
        {
            // A disposed host is returned as null rather than replaced. A failed host is never
            // removed from the table, so that window gets no new host.
            return existing.IsAvailable ? existing : null;
        }
        var host = TryCreate(form);
        if (host is not null) Hosts.Add(form, host);
        return host;
    }

    // The owning top-level window; FindForm is the fallback.
    private static Control? WindowOf(Control control) => control.TopLevelControl ?? control.FindForm();

    private static CompositionLayerHost? TryCreate(Control form)
    {
        // Each successful TryCreate holds one device reference, released later by Dispose or by
        // the catch below.
        if (!MotionCompositor.AcquireDevice()) return null;
        IDCompositionTarget? target = null;
        IDCompositionVisual? root = null;
        try
        {
            IDCompositionDevice device = MotionCompositor.CompositionDevice;
            // topmost: true — the visuals sit above the window's own content.
            device.CreateTargetForHwnd(form.Handle, true, out target).CheckError();
            device.CreateVisual(out root).CheckError();
            target.SetRoot(root).CheckError();
            device.Commit().CheckError();
            return new CompositionLayerHost(form, target, root);
        }
        catch (SharpGenException)
        {
            // Partly created objects are disposed and the device reference is returned, so a
            // failed creation leaves nothing behind.
            root?.Dispose();
            target?.Dispose();
            MotionCompositor.ReleaseDevice();
            return null;
        }
    }

    public static CompositionSprite? TryAddSprite(Control anchor, RectangleF boundsInAnchor,
        Action<Graphics> renderOnce)
    {
        ArgumentNullException.ThrowIfNull(anchor);
        Control? form = WindowOf(anchor);
        if (form is null || !form.IsHandleCreated || form.IsDisposed) return null;
        // Finds or creates the host through TryGetHost, then reads the registered host back from
        // the table and adds the sprite to it.
        if (!TryGetHost(form, out CompositionLayerHost? host) || !Hosts.TryGetValue(form, out CompositionLayerHost? owner)) return null;
        return owner.AddSprite(anchor, boundsInAnchor, renderOnce);
    }

    private static bool TryGetHost(Control form, out CompositionLayerHost? host)
    {
        if (!Hosts.TryGetValue(form, out host))
        {
            CompositionLayerHost? created = TryCreate(form);
            if (created is null)
            {
                return false;
            }
            Hosts.Add(form, created);
            host = created;
        }
        // A newly created host reports true; an existing entry may be a disposed host, which
        // reports false here.
        return host.IsAvailable;
    }

    public CompositionSprite? AddSprite(Control anchor, RectangleF boundsInAnchor, Action<Graphics> renderOnce)
    {
        ArgumentNullException.ThrowIfNull(anchor);
        ArgumentNullException.ThrowIfNull(renderOnce);
        // Sprites are accepted only for anchors inside this host's window and with a positive
        // width and height.
        if (_disposed || WindowOf(anchor) != _form || boundsInAnchor.Width <= 0 || boundsInAnchor.Height <= 0)
            return null;
        if (!CanAllocate(boundsInAnchor)) return null;

        CompositionSprite? sprite = null;
        bool submitted = Submit(() =>
        {
            // Pixel size is the bounds rounded up, e.g. 160.4 × 6 becomes 161 × 6, which matches
            // what CanAllocate charged.
            using var pixels = new Bitmap((int)Math.Ceiling(boundsInAnchor.Width),
                (int)Math.Ceiling(boundsInAnchor.Height), PixelFormat.Format32bppPArgb);
            pixels.SetResolution(anchor.DeviceDpi, anchor.DeviceDpi);
            using (Graphics graphics = Graphics.FromImage(pixels))
            {
                graphics.PageUnit = GraphicsUnit.Pixel;
                graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                renderOnce(graphics);
            }
            // Construction and the AddVisual mutation share one failure path before the
            // transaction commits.
            sprite = new CompositionSprite(this, anchor, boundsInAnchor, pixels, renderOnce);
            // With a backdrop present, the sprite is inserted directly above it and so below
            // sprites added earlier. Without one, insertAbove false with no reference puts it
            // above all siblings.
            _root.AddVisual(sprite.Root, _backdrop is not null, _backdrop).CheckError();
            _sprites.Add(sprite);
            sprite.Reanchor();
        });
        // On a failed submit, any sprite already constructed is disposed and null is returned.
        if (submitted) return sprite;
        sprite?.Dispose();
        return null;
    }

    public bool TrySetBackdrop(IDXGISwapChain1? swapChain, Size clip)
    {
        if (_disposed) return false;
        return Submit(() =>
        {
            // Any existing backdrop is removed first, so a null swap chain simply clears it.
            if (_backdrop is not null)
            {
                _root.RemoveVisual(_backdrop).CheckError();
                _backdrop.Dispose();
                _backdrop = null;
            }
            if (swapChain is null) return;
            device().CreateVisual(out IDCompositionVisual visual).CheckError();
            try
            {
                visual.SetContent(swapChain).CheckError();
                visual.SetClip(new RawRectF(0, 0, clip.Width, clip.Height)).CheckError();
                // Added with no reference visual and insertAbove set, placing the backdrop below
                // all existing sprites.
                _root.AddVisual(visual, true, null).CheckError();
            }
            catch
            {
                // The new visual is disposed before rethrowing, so Submit's failure handling still
                // applies to the original error.
                visual.Dispose();
                throw;
            }
            _backdrop = visual;
        });

        IDCompositionDevice device() => MotionCompositor.CompositionDevice;
    }

    public bool SetBackdropSize(Size clip)
    {
        if (_disposed || _backdrop is null) return false;
        return Submit(() =>
        {
            IDCompositionVisual? backdrop = _backdrop;
            if (backdrop is null) return;
            backdrop.SetClip(new RawRectF(0, 0, clip.Width, clip.Height)).CheckError();
        });
    }

    internal bool CanAllocate(RectangleF bounds, CompositionSprite? replacing = null)
    {
        // Example: 160 × 6 needs 3,840 bytes. NaN, infinite or non-positive sizes are refused. The
        // replacing sprite's current bytes are left out of the host total, so a resize is not
        // charged twice.
        double bytes = Math.Ceiling(bounds.Width) * Math.Ceiling(bounds.Height) * 4d;
        if (!double.IsFinite(bytes) || bytes <= 0 || bytes > SpriteByteLimit) return false;
        return bytes + _sprites.Where(sprite => sprite != replacing).Sum(sprite => sprite.SurfaceBytes)
            <= HostByteLimit;
    }

    // Runs a mutation and commits once the outermost call finishes; a composition failure
    // tears the host down.
    internal bool Submit(Action mutation)
    {
        if (_disposed) return false;
        // Nested calls, such as AddSprite inside a control's own Submit, only raise the depth, so
        // the device commits once after the outermost mutation.
        _transactionDepth++;
        try
        {
            mutation();
            // If an inner Submit failed, the host is already disposed, and the outer call reports
            // failure without committing.
            if (_disposed) return false;
            if (_transactionDepth == 1)
            {
                MotionCompositor.CompositionDevice.Commit().CheckError();
            }
            return true;
        }
        catch (SharpGenException)
        {
            // Only composition errors become a host failure; other exceptions propagate after the
            // depth is restored.
            Fail();
            return false;
        }
        finally
        {
            _transactionDepth--;
        }
    }

    internal void Fail()
    {
        // Set before Dispose so the host keeps its table entry, and later lookups for this window
        // find it unavailable instead of creating a new one.
        _failed = true;
        Dispose();
        // Raised after teardown, so handlers already see IsAvailable as false.
        Unavailable?.Invoke(this, EventArgs.Empty);
    }

    internal void Remove(CompositionSprite sprite)
    {
        // The list entry is dropped even after disposal, but the visual is removed only while the
        // tree still exists.
        _sprites.Remove(sprite);
        if (!_disposed)
        {
            Submit(() => _root.RemoveVisual(sprite.Root).CheckError());
        }
    }

    private void PolicyChanged(object? sender, EventArgs e)
    {
        // Policy events can come from any thread, so sprite updates are posted to the form's UI
        // thread.
        if (_form.InvokeRequired)
        {
            Post(() => PolicyChanged(sender, e));
            return;
        }
        foreach (CompositionSprite sprite in _sprites.ToArray()) sprite.ResolvePolicy();
    }

    internal void Post(Action callback)
    {
        if (_disposed || !_form.IsHandleCreated || _form.IsDisposed) return;
        try
        {
            // BeginInvoke can throw InvalidOperationException if the handle goes away between the
            // check above and this call.
            _form.BeginInvoke(callback);
        }
        catch (InvalidOperationException)
        {
            // The form is tearing down; the late callback has nothing to animate.
        }
    }

    private void FormHandleDestroyed(object? sender, EventArgs e) => Dispose();

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _form.HandleDestroyed -= FormHandleDestroyed;
        _form.Disposed -= FormHandleDestroyed;
        MotionPolicy.Changed -= PolicyChanged;
        // A failed host keeps its entry; see Fail.
        if (!_failed) Hosts.Remove(_form);
        // Iterates a copy because each sprite's Dispose calls Remove, which edits the list.
        foreach (CompositionSprite sprite in _sprites.ToArray()) sprite.Dispose();
        _sprites.Clear();
        _backdrop?.Dispose();
        _backdrop = null;
        try
        {
            // Errors while emptying the tree are ignored, and the COM objects and device reference
            // are released regardless.
            _root.RemoveAllVisuals().CheckError();
            // SetRoot(null) before target disposal, or the target may retain its root visual.
            _target.SetRoot(null).CheckError();
            MotionCompositor.CompositionDevice.Commit().CheckError();
        }
        catch (SharpGenException)
        {
        }
        _root.Dispose();
        _target.Dispose();
        // Balances the AcquireDevice taken in TryCreate.
        MotionCompositor.ReleaseDevice();
    }
}
