using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GaldaVio.Windows;

/// <summary>
/// Entrance and exit motion for topmost popup windows. The entrance plays a rounded snapshot of
/// the popup on a compositor layer while the real window stays cloaked, then uncloaks it; the exit
/// plays the mirror image before the caller hides the window. Where the compositor is unavailable
/// the entrance falls back to an opacity fade, and the exit to an ordinary hide.
/// </summary>
internal static class PopupMotion
{
    public const int OpenMs = 160;

    /// <summary>How far a popup is scaled down at the start of the entrance.</summary>
    public const float StartScale = 0.94f;

    private const uint DwmwaCloak = 13;
    private const int DwmwcpRound = 2;
    private const int DwmColorNone = -2;
    public const float CornerRadiusDip = 8f;

    /// <summary>Duration of the closing motion.</summary>
    public const int CloseMs = 120;

    /// <summary>The scale a popup shrinks to while it closes.</summary>
    public const float EndScale = 0.97f;

    private const uint GwOwner = 4;

    /// <summary>Duration of a vertical reflow glide.</summary>
    public const int ReflowMs = 200;

    private static readonly ConditionalWeakTable<Form, object> Claimed = new();

    [DllImport("user32.dll", EntryPoint = "GetWindow")]
    private static extern nint GetWindow(nint window, uint command);

    /// <summary>Marks a form as claimed.</summary>
    public static void Claim(Form form)
    {
        // TryAdd ignores a form that is already claimed. The weak table does not keep a form
        // alive.
        Claimed.TryAdd(form, form);
    }

    /// <summary>Whether <see cref="Claim"/> has marked the form.</summary>
    public static bool IsClaimed(Form form)
    {
        return Claimed.TryGetValue(form, out _);
    }

    /// <summary>
    /// Pops a popup toward normal scale: a snapshot rides a compositor layer from
    /// <see cref="StartScale"/> to full size, settling 94% → 100%. When compositor popping
    /// is unavailable, an opacity fade is used; if neither is available, the popup appears
    /// in its final state immediately.
    /// </summary>
    public static void PopIn(Form form)
    {
        ArgumentNullException.ThrowIfNull(form);
        if (!form.IsHandleCreated || form.IsDisposed || form.WindowState == FormWindowState.Minimized)
        {
            // A popup that cannot animate still gets uncloaked, in case an earlier entrance left
            // it cloaked.
            SetCloaked(form, false);
            return;
        }

        var motionStarted = false;
        try
        {
            motionStarted = TryCompositorPop(form);
        }
        finally
        {
            // The fallback also runs when TryCompositorPop throws. In that case the popup still
            // fades in and is uncloaked, rather than being left cloaked.
            if (!motionStarted)
            {
                FadeOpacity(form);
                SetCloaked(form, false);
            }
        }
    }

    /// <summary>
    /// Plays a compositor fade/scale from a rounded snapshot of the window, keeping the real
    /// window cloaked until the layer has finished. Returns <c>false</c> when the compositor
    /// cannot snapshot or host the layer.
    /// </summary>
    private static bool TryCompositorPop(Form form)
    {
        if (!MotionPolicy.GpuTransitions || !UiMotion.MovementEnabled)
        {
            return false; // no live compositor: PopIn's fallback still does a fade
        }

        var duration = UiMotion.Duration(OpenMs);
        if (duration <= 0)
        {
            return false;
        }

        using var snapshot = MotionCompositor.Snapshot(form);
        if (snapshot is null)
        {
            return false; // the caller falls back to a plain in-place fade
        }

        // The corner radius is in device-independent pixels. At 144 DPI the 8 DIP radius becomes
        // 12 physical pixels.
        var radius = CornerRadiusDip * form.DeviceDpi / 96f;
        if (!RoundCornersInPlace(snapshot, radius))
        {
            return false; // fail before cloaking
        }

        var finalBounds = form.Bounds;
        var finalSelf = new RectangleF(0, 0, finalBounds.Width, finalBounds.Height);
        var startWidth = finalBounds.Width * StartScale;
        var startHeight = finalBounds.Height * StartScale;
        // The start rectangle is centered inside the final one, so the layer grows from its
        // middle. A 200x100 popup starts as 188x94 at offset (6, 3).
        var startSelf = new RectangleF(
            (finalBounds.Width - startWidth) / 2f,
            (finalBounds.Height - startHeight) / 2f,
            startWidth,
            startHeight);

        MotionCompositor? motion = null;
        var committed = false;
        try
        {
            motion = MotionCompositor.TryCreate(form, finalBounds);
            if (motion is null)
            {
                return false;
            }

            if (!motion.AddLayer(
                    snapshot,
                    new CompositorLayerMotion(0f, 1f, startSelf, finalSelf, 0),
                    duration,
                    MotionEasing.Calm))
            {
                return false;
            }

            // Cloaking happens only after the layer has been added successfully. Any earlier
            // failure returns with the real window still visible.
            SetCloaked(form, true);
            motion.Commit();

            // The real popup stays cloaked until the layer has finished playing.
            motion.DisposeAfter(duration + 30, () => SetCloaked(form, false));
            committed = true;
            // Clearing the local hands ownership to the delayed dispose, so the finally block does
            // not tear down a layer that is still playing.
            motion = null;
            return true;
        }
        finally
        {
            motion?.Dispose();
            // On any failure or exception after cloaking, the window is uncloaked again so it
            // never stays invisible.
            if (!committed)
            {
                SetCloaked(form, false);
            }
        }
    }

    /// <summary>
    /// Plays the exit, hides the form and returns a delay after which the caller may free the
    /// real form. Returns 0 when no animation will play.
    /// </summary>
    public static int PopOut(Form form)
    {
        ArgumentNullException.ThrowIfNull(form);
        return PlayClose(form, form.Owner, form.Hide);
    }

    /// <summary>
    /// Plays the closing motion for a popup that is closing on its own, then cloaks the window.
    /// No-op for glass windows, for forms without a handle, and when no visible owner on the
    /// current thread can host the motion.
    /// </summary>
    public static void FadeOutClosed(Form form)
    {
        ArgumentNullException.ThrowIfNull(form);
        if (!form.IsHandleCreated || AeroGlass.IsGlassWindow(form))
        {
            return;
        }

        var owner = form.Owner
                    ?? Control.FromHandle(GetWindow(form.Handle, GwOwner)) as Form;
        // The motion must run on the owner's own thread. Hidden or closing owners cannot host a
        // visible layer.
        if (owner is not { IsDisposed: false, Disposing: false, Visible: true } || owner.InvokeRequired)
        {
            return;
        }

        PlayClose(form, owner, () => SetCloaked(form, true));
    }

    /// <summary>
    /// Shared exit for <see cref="PopOut"/> and <see cref="FadeOutClosed"/>: a rounded snapshot of
    /// the outgoing window fades from opaque while it shrinks, then the caller's finish runs. The
    /// returned delay outlasts the snapshot's teardown. Returns 0 when no transition can be drawn.
    /// </summary>
    private static int PlayClose(Form form, Form? owner, Action hide)
    {
        if (form.IsDisposed || !form.IsHandleCreated || !form.Visible
            || !MotionPolicy.GpuTransitions)
        {
            return 0;
        }

        var duration = UiMotion.Duration(CloseMs);
        if (duration <= 0)
        {
            return 0;
        }

        MotionCompositor? motion = null;
        var committed = false;
        try
        {
            using var snapshot = MotionCompositor.Snapshot(form);
            if (snapshot is null)
            {
                return 0;
            }

            var radius = CornerRadiusDip * form.DeviceDpi / 96f;
            if (!RoundCornersInPlace(snapshot, radius))
            {
                return 0;
            }

            var finalBounds = form.Bounds;
            var finalSelf = new RectangleF(0, 0, finalBounds.Width, finalBounds.Height);
            var endSelf = finalSelf;

            // With movement disabled, endSelf stays at full size, so the exit is only a fade.
            if (UiMotion.MovementEnabled)
            {
                var toWidth = finalBounds.Width * EndScale;
                var toHeight = finalBounds.Height * EndScale;
                endSelf = new RectangleF(
                    (finalBounds.Width - toWidth) / 2f,
                    (finalBounds.Height - toHeight) / 2f,
                    toWidth,
                    toHeight);
            }

            // The layer is hosted on the owner, not on the form, because the form is hidden or
            // cloaked right after Commit. With a null owner, TryCreate decides.
            motion = MotionCompositor.TryCreate(owner, finalBounds);
            if (motion is null)
            {
                return 0;
            }

            if (!motion.AddLayer(
                    snapshot,
                    new CompositorLayerMotion(1f, 0f, finalSelf, endSelf, 0),
                    duration,
                    MotionEasing.Standard))
            {
                return 0;
            }

            motion.Commit();

            // The committed snapshot now covers the form, so the real window can go.
            hide();
            motion.DisposeAfter(duration + 30, null);
            committed = true;
            motion = null;
            // The returned delay is 50 ms longer than the dispose delay, so the caller frees the
            // form only after the snapshot has been torn down.
            return duration + 80;
        }
        catch (Exception ex) when (!committed && ex is not OutOfMemoryException)
        {
            return 0;
        }
        finally
        {
            motion?.Dispose(); // failure path only; once committed, ownership moved to the timer
        }
    }

    /// <summary>
    /// Glides a popup to <paramref name="toY"/> by running <paramref name="setY"/> on the window's thread
    /// each frame. Returns the tween, or null when there is nothing to animate (the position is
    /// then set at once).
    /// </summary>
    public static UiAnimation? SlideY(Form form, int fromY, int toY, Action<int> setY)
    {
        ArgumentNullException.ThrowIfNull(form);
        ArgumentNullException.ThrowIfNull(setY);
        if (fromY == toY)
        {
            return null;
        }

        if (!UiMotion.MovementEnabled || UiMotion.Duration(ReflowMs) <= 0
            || !form.IsHandleCreated || !form.Visible)
        {
            // When there is nothing to animate, the final position is still applied immediately.
            setY(toY); // offscreen or transitions off: a snap
            return null;
        }

        return UiAnimation.Run(form, ReflowMs, MotionEasing.Standard, amount =>
        {
            // Rounding keeps each frame's position an exact pixel on the line between fromY and
            // toY.
            setY((int)Math.Round(UiMotion.Lerp(fromY, toY, amount)));
        }, null);
    }

    /// <summary>
    /// Fades the form's opacity from 0 to 1. No-op when motion is off, the form is disposed,
    /// or the form skips opacity fades.
    /// </summary>
    private static void FadeOpacity(Form form)
    {
        if (!UiMotion.Enabled || form.IsDisposed || AeroGlass.SkipsOpacityFade(form))
        {
            return;
        }

        // Opacity starts at 0 before uncloaking so the window never flashes at full opacity.
        form.Opacity = 0;
        UiAnimation.Run(form, OpenMs, MotionEasing.Calm, amount =>
        {
            if (!form.IsDisposed)
            {
                form.Opacity = amount;
            }
        }, () =>
        {
            // The completion handler forces full opacity in case the last tween step lands short
            // of 1.
            if (!form.IsDisposed)
            {
                form.Opacity = 1;
            }
        });
    }

    /// <summary>
    /// Bakes rounded corners into a premultiplied ARGB capture by scaling the corner pixels by
    /// their coverage. Returns <c>false</c> when the picture has no premultiplied alpha or the
    /// radius is not positive.
    /// </summary>
    internal static unsafe bool RoundCornersInPlace(Bitmap picture, float radius)
    {
        if (picture.PixelFormat != System.Drawing.Imaging.PixelFormat.Format32bppPArgb || radius <= 0)
        {
            return false; // no alpha channel to write: never hand back an unrounded "round" snapshot
        }

        // The band is capped at half the smaller side so the four mirrored corners never overlap.
        // A 10x10 picture with radius 8 gets a band of 5.
        var band = Math.Min((int)Math.Ceiling(radius), Math.Min(picture.Width, picture.Height) / 2);
        if (band <= 0)
        {
            return true;
        }

        var data = picture.LockBits(
            new Rectangle(Point.Empty, picture.Size),
            System.Drawing.Imaging.ImageLockMode.ReadWrite,
            System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        try
        {
            var scan0 = (byte*)data.Scan0;
            for (var y = 0; y < band; y++)
            {
                for (var x = 0; x < band; x++)
                {
                    var dx = radius - (x + 0.5f);
                    var dy = radius - (y + 0.5f);
                    // Coverage is a half-pixel-wide ramp around the arc. With radius 8, the pixel
                    // at (0,0) has center distance about 10.6, giving coverage 0. The pixel at
                    // (4,4) has distance about 4.9, giving coverage 1, so it is left alone.
                    var coverage = Math.Clamp(radius - MathF.Sqrt(dx * dx + dy * dy) + 0.5f, 0f, 1f);
                    // Pixels on or past a center axis (dx or dy not positive) lie in the straight
                    // edges, not the arc, and fully covered pixels keep their value. Skipping both
                    // leaves everything outside the corner curves untouched.
                    if (dx <= 0 || dy <= 0 || coverage >= 1f)
                    {
                        continue;
                    }

                    ScalePixel(scan0, data.Stride, x, y, coverage);
                    ScalePixel(scan0, data.Stride, picture.Width - 1 - x, y, coverage);
                    ScalePixel(scan0, data.Stride, x, picture.Height - 1 - y, coverage);
                    ScalePixel(scan0, data.Stride, picture.Width - 1 - x, picture.Height - 1 - y, coverage);
                }
            }

            return true;
        }
        finally
        {
            picture.UnlockBits(data);
        }
    }

    internal static unsafe void ScalePixel(byte* scan0, int stride, int x, int y, float coverage)
    {
        byte* pixel = scan0 + (y * stride) + (x * 4);
        for (var channel = 0; channel < 4; channel++)
        {
            // Because the capture is premultiplied, scaling all four channels by the same coverage
            // fades the pixel toward transparent without shifting its color.
            pixel[channel] = (byte)MathF.Round(pixel[channel] * coverage);
        }
    }

    /// <summary>
    /// Asks DWM for its native corner rounding, removes the border color and matches the dark
    /// mode setting. Returns <c>false</c> where the platform has no such support (builds before
    /// Windows 11).
    /// </summary>
    /// <param name="handle">The popup's native window handle.</param>
    /// <param name="dark">Whether to use the dark window mode.</param>
    public static bool ApplyRoundedFrame(nint handle, bool dark)
    {
        // Build 22000 is the lowest build where these DWM attributes are applied.
        if (handle == IntPtr.Zero || Environment.OSVersion.Version.Build < 22000)
        {
            return false;
        }

        try
        {
            var cornerPreference = DwmwcpRound;
            var hasRoundedCorners = NativeMethods.DwmSetWindowAttribute(
                                        handle, 33,
                                        ref cornerPreference, sizeof(int)) == 0;

            var noCaptionColor = DwmColorNone;
            NativeMethods.DwmSetWindowAttribute(
                handle, 34, ref noCaptionColor, sizeof(int));

            var darkMode = dark ? 1 : 0;
            NativeMethods.DwmSetWindowAttribute(
                handle, 20, ref darkMode, sizeof(int));
            return hasRoundedCorners;
        }
        catch (DllNotFoundException)
        {
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Gives a toolstrip drop-down the same rounded treatment as popups: native DWM rounding
    /// where available, otherwise a rounded window region.
    /// </summary>
    public static void RoundDropDown(ToolStripDropDown dropDown, bool dark, float fallbackRadiusDip)
    {
        if (dropDown.IsDisposed || !dropDown.IsHandleCreated || dropDown.Width <= 0 || dropDown.Height <= 0)
        {
            return;
        }

        if (ApplyRoundedFrame(dropDown.Handle, dark))
        {
            // With native rounding in place, a leftover fallback region would clip the corners, so
            // it is removed and disposed.
            if (dropDown.Region is not null)
            {
                dropDown.Region.Dispose();
                dropDown.Region = null;
            }

            return;
        }

        // The scale never drops below 1, so the fallback radius never goes under its DIP value.
        var dpiScale = Math.Max(1f, dropDown.DeviceDpi / 96f);
        using var path = GaldaVioSurfacePanel.CreateRoundedPath(
            new RectangleF(0, 0, dropDown.Width, dropDown.Height),
            fallbackRadiusDip * dpiScale);
        var replacement = new Region(path);
        var previous = dropDown.Region;
        dropDown.Region = replacement;
        // The previous region is disposed only after the new one is assigned, so the drop-down is
        // never left holding a disposed region.
        previous?.Dispose();
    }

    /// <summary>
    /// Cloaks or uncloaks the window with DWM, making it invisible without hiding it.
    /// </summary>
    private static void SetCloaked(Form form, bool cloaked)
    {
        if (form.IsDisposed || !form.IsHandleCreated)
        {
            return;
        }

        var value = cloaked ? 1 : 0;
        NativeMethods.DwmSetWindowAttribute(form.Handle, DwmwaCloak, ref value, sizeof(int));
    }
}

/// <summary>The payload dragged out of the quick-access pane.</summary>
internal sealed record QuickAccessDragPayload(string Path, Action Release);
