using System.Drawing.Imaging;
using System.Runtime.CompilerServices;

namespace GaldaVio.Windows;

/// <summary>
/// Window and content transitions: a form opens by springing up from a small offset while it fades
/// in, and an in-place change (theme, settings page) swaps by blending a snapshot of the old look
/// into the new one. With motion off both happen at once.
/// </summary>
internal static class MotionTransitions
{
    private const int SpringInMs = 260;
    private static readonly ConditionalWeakTable<Form, object> Prepared = new();

    /// <summary>
    /// Hides a form that is about to open (opacity 0) so its first frame is the start of
    /// <see cref="SpringIn"/>. Call it when the handle is created.
    /// </summary>
    public static void PrepareOpen(Form form)
    {
        ArgumentNullException.ThrowIfNull(form);
        if (!UiMotion.Enabled || form.IsDisposed || AeroGlass.SkipsOpacityFade(form)) return;
        Prepared.AddOrUpdate(form, form);
        form.Opacity = 0;
    }

    /// <summary>
    /// Moves the form from its location plus the DIP offset back to its location while its opacity
    /// rises to 1. Without movement only the fade plays; with motion off the form is shown at once.
    /// </summary>
    public static void SpringIn(Form form, PointF offsetDip)
    {
        ArgumentNullException.ThrowIfNull(form);
        if (form.IsDisposed) return;
        bool prepared = Prepared.TryGetValue(form, out _);
        Prepared.Remove(form);
        if (!UiMotion.Enabled)
        {
            if (prepared) form.Opacity = 1;
            return;
        }
        Point final = form.Location;
        float scale = DpiLayout.FontScale(form);
        bool moves = UiMotion.MovementEnabled && form.WindowState == FormWindowState.Normal;
        var start = new Point(
            final.X + (int)MathF.Round(offsetDip.X * scale),
            final.Y + (int)MathF.Round(offsetDip.Y * scale));
        if (moves) form.Location = start;
        UiAnimation.Run(form, SpringInMs, MotionEasing.Spring, amount =>
        {
            if (form.IsDisposed) return;
            if (prepared) form.Opacity = Math.Clamp(amount * 1.6, 0, 1);
            if (moves)
            {
                form.Location = new Point(
                    (int)MathF.Round(UiMotion.Lerp(start.X, final.X, amount)),
                    (int)MathF.Round(UiMotion.Lerp(start.Y, final.Y, amount)));
            }
        }, () =>
        {
            if (form.IsDisposed) return;
            if (prepared) form.Opacity = 1;
            if (moves) form.Location = final;
        });
    }

    /// <summary>
    /// Applies a change to the control and blends from a snapshot of its old look to its new look
    /// over <paramref name="durationMs"/>. Rise and the From motions also slide the new look in by
    /// <paramref name="distanceDip"/> times 12 DIPs. The change itself always runs at once.
    /// </summary>
    public static void Swap(Control target, Action apply, SwapMotion motion, int durationMs, int distanceDip)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(apply);
        if (!UiMotion.Enabled || target.IsDisposed || !target.IsHandleCreated || !target.Visible
            || target.Width <= 0 || target.Height <= 0 || UiMotion.Duration(durationMs) <= 0)
        {
            apply();
            return;
        }
        Bitmap? before = Snapshot(target);
        apply();
        if (before is null || target.IsDisposed) { before?.Dispose(); return; }
        target.PerformLayout();
        Bitmap? after = Snapshot(target);
        if (after is null) { before.Dispose(); return; }
        var overlay = new SwapOverlay(before, after, motion, distanceDip * 12 * DpiLayout.FontScale(target))
        {
            Bounds = target is Form form ? form.ClientRectangle : new Rectangle(Point.Empty, target.Size)
        };
        target.Controls.Add(overlay);
        overlay.BringToFront();
        UiAnimation.Run(target, durationMs, MotionEasing.Standard, amount =>
        {
            overlay.Progress = amount;
            overlay.Invalidate();
        }, () =>
        {
            if (!target.IsDisposed) target.Controls.Remove(overlay);
            overlay.Dispose();
        });
    }

    private static Bitmap? Snapshot(Control control)
    {
        Rectangle area = control is Form form ? form.ClientRectangle : new Rectangle(Point.Empty, control.Size);
        if (area.Width <= 0 || area.Height <= 0) return null;
        var bitmap = new Bitmap(area.Width, area.Height, PixelFormat.Format32bppPArgb);
        try
        {
            if (control is Form top)
            {
                using var full = new Bitmap(top.Width, top.Height, PixelFormat.Format32bppPArgb);
                top.DrawToBitmap(full, new Rectangle(Point.Empty, top.Size));
                Point client = top.PointToScreen(Point.Empty);
                using var graphics = Graphics.FromImage(bitmap);
                graphics.DrawImage(full, -(client.X - top.Left), -(client.Y - top.Top));
            }
            else
            {
                control.DrawToBitmap(bitmap, area);
            }
            return bitmap;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            bitmap.Dispose();
            return null;
        }
    }

    /// <summary>The child that shows the blend while a swap plays; it owns both snapshots.</summary>
    private sealed class SwapOverlay : Control
    {
        private readonly Bitmap _before;
        private readonly Bitmap _after;
        private readonly SwapMotion _motion;
        private readonly float _distance;

        public SwapOverlay(Bitmap before, Bitmap after, SwapMotion motion, float distance)
        {
            _before = before;
            _after = after;
            _motion = motion;
            _distance = distance;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false;
        }

        public float Progress { get; set; }

        protected override void OnPaint(PaintEventArgs eventArgs)
        {
            Graphics graphics = eventArgs.Graphics;
            float amount = Math.Clamp(Progress, 0, 1);
            graphics.DrawImageUnscaled(_after, 0, 0);
            float offset = (1 - amount) * _distance;
            (float dx, float dy) = _motion switch
            {
                SwapMotion.Rise => (0f, offset),
                SwapMotion.FromRight => (offset, 0f),
                SwapMotion.FromLeft => (-offset, 0f),
                _ => (0f, 0f)
            };
            if (dx != 0 || dy != 0)
            {
                graphics.DrawImageUnscaled(_before, 0, 0);
                DrawFaded(graphics, _after, amount, dx, dy);
                return;
            }
            DrawFaded(graphics, _before, 1 - amount, 0, 0);
        }

        private static void DrawFaded(Graphics graphics, Image image, float opacity, float dx, float dy)
        {
            using var attributes = new ImageAttributes();
            attributes.SetColorMatrix(new ColorMatrix { Matrix33 = Math.Clamp(opacity, 0, 1) });
            graphics.DrawImage(image,
                new Rectangle((int)MathF.Round(dx), (int)MathF.Round(dy), image.Width, image.Height),
                0, 0, image.Width, image.Height, GraphicsUnit.Pixel, attributes);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _before.Dispose();
                _after.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
