/*
 * Factories that place animated composition sprites over a control and run set motions on them: a
 * fade-and-rise entry, a sliding selection pill, hover and press scaling, and a success tick that
 * disposes itself. Every factory goes through Create, which returns null when UI motion is off;
 * callers then get null back and no completion callback runs. Steps that move or scale are skipped
 * when UiMotion.MovementEnabled is false, while opacity steps still run.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace GaldaVio.Windows;

/// <summary>Small live surfaces over an existing native-ready control.</summary>
internal static class CompositionSprites
{
    public static CompositionSprite Create(Control anchor, RectangleF bounds, Action<Graphics> render)
    {
        ArgumentNullException.ThrowIfNull(anchor);
        ArgumentNullException.ThrowIfNull(render);
        return UiMotion.Enabled ? CompositionLayerHost.TryAddSprite(anchor, bounds, render) : null;
    }

    public static CompositionSprite FadeRise(
        Control anchor,
        RectangleF bounds,
        Action<Graphics> render,
        float riseDip = 4f,
        int durationMs = 200,
        Action completed = null)
    {
        var sprite = Create(anchor, bounds, render);
        if (sprite is null)
        {
            return null;
        }

        // Opacity is driven to 0 first, so the final call fades the sprite in from transparent.
        sprite.AnimateOpacity(0f);
        if (UiMotion.MovementEnabled)
        {
            // Jumps with a zero duration to an offset riseDip device-independent pixels below
            // rest, converted by DPI (4 at 144 DPI gives 6 px). It then animates back to
            // PointF.Empty, the resting offset.
            sprite.AnimateOffset(new PointF(0f, riseDip * anchor.DeviceDpi / 96f), 0, MotionEasing.Emphasized);
            sprite.AnimateOffset(
                PointF.Empty,
                durationMs,
                MotionEasing.Emphasized);
        }

        // The completion callback rides on the opacity animation, so it fires whether or not the
        // rise ran.
        sprite.AnimateOpacity(1f, durationMs, completed: completed);
        return sprite;
    }

    public static CompositionSprite SelectionPill(
        Control anchor,
        RectangleF from,
        RectangleF to,
        Action<Graphics> render,
        int durationMs = 200,
        Action completed = null)
    {
        // With movement off, the pill is created directly at the destination; otherwise it starts
        // at from and slides there.
        var sprite = Create(anchor, UiMotion.MovementEnabled ? from : to, render);
        if (sprite is null)
        {
            return null;
        }

        if (UiMotion.MovementEnabled)
        {
            // Only the offset changes: going from (10,0) to (60,0) animates an offset of (50,0),
            // and the sprite keeps the size of from.
            sprite.AnimateOffset(new PointF(to.X - from.X, to.Y - from.Y), durationMs, MotionEasing.Emphasized, completed);
        }
        else
        {
            // Runs synchronously, before the sprite is returned.
            completed?.Invoke();
        }

        return sprite;
    }

    /// <summary>
    /// As in FadeRise, where PointF.Empty is the resting place, delta is the target offset from the
    /// sprite's creation bounds, not a step from its current position.
    /// </summary>
    public static void MovePill(CompositionSprite sprite, PointF delta, int durationMs = 200)
    {
        ArgumentNullException.ThrowIfNull(sprite);
        if (!UiMotion.MovementEnabled)
        {
            return;
        }

        sprite.AnimateOffset(delta, durationMs, MotionEasing.Emphasized);
    }

    public static void Hover(CompositionSprite sprite, bool hovered) =>
        ScaleAboutCenter(sprite, hovered ? 1.015f : 1f);

    public static void Press(CompositionSprite sprite, bool pressed) =>
        ScaleAboutCenter(sprite, pressed ? 0.97f : 1f);

    private static void ScaleAboutCenter(CompositionSprite sprite, float scale)
    {
        ArgumentNullException.ThrowIfNull(sprite);
        if (!UiMotion.MovementEnabled)
        {
            return;
        }

        var size = sprite.Size;
        // Scales about the sprite's local center over 120 ms. A 100×40 sprite pivots at (50,20),
        // so Hover's 1.015 widens it by 1.5 px.
        sprite.AnimateScale(new PointF(scale, scale), new PointF(size.Width / 2f, size.Height / 2f), 120);
    }

    public static CompositionSprite SuccessCheck(
        Control anchor,
        RectangleF bounds,
        Color color,
        Action completed = null)
    {
        var sprite = Create(anchor, bounds, context =>
        {
            context.SmoothingMode = SmoothingMode.AntiAlias;
            // The tick is drawn in sprite-local space. For 50×30 bounds, mark is 12 and the points
            // are (19,15), (23.5,19) and (31,11). The pen is 2 px at 96 DPI and 3 px at 144 DPI,
            // never under 1.
            var mark = MathF.Min(bounds.Width, bounds.Height) * 0.4f;
            var center = new PointF(bounds.Width / 2f, bounds.Height / 2f);
            using var pen = new Pen(color, Math.Max(1f, 2f * anchor.DeviceDpi / 96f))
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round
            };
            context.DrawLines(pen,
            [
                new PointF(center.X - mark / 2f, center.Y),
                new PointF(center.X - mark / 8f, center.Y + mark / 3f),
                new PointF(center.X + mark / 2f, center.Y - mark / 3f)
            ]);
        });
        if (sprite is null)
        {
            return null;
        }

        sprite.AnimateOpacity(0f);
        if (UiMotion.MovementEnabled)
        {
            var center = new PointF(sprite.Size.Width / 2f, sprite.Size.Height / 2f);
            sprite.AnimateOpacity(1f, 200);
            sprite.AnimateScale(new PointF(.8f, .8f), center);
            // PointF.Empty plus a 1×1 size is the point (1,1). The spring from 0.8 to 1 runs
            // beside the 200 ms fade-in. A 320 ms opacity animation to the value already reached
            // then acts as a hold, a 200 ms fade-out follows, and the sprite disposes itself
            // before completed runs.
            sprite.AnimateScale(PointF.Empty + new SizeF(1f, 1f), center, 320, MotionEasing.Spring,
                () => sprite.AnimateOpacity(1f, 320, completed: () => sprite.AnimateOpacity(0f, 200, completed: () =>
                {
                    sprite.Dispose();
                    completed?.Invoke();
                })));
        }
        else
        {
            // Same fade-in, hold and fade-out chain without scaling. The returned sprite is
            // disposed at the end, so callers must not use it after completed fires.
            sprite.AnimateOpacity(1f, 200, completed: () => sprite.AnimateOpacity(1f, 320, completed: () => sprite.AnimateOpacity(0f, 200, completed: () =>
            {
                sprite.Dispose();
                completed?.Invoke();
            })));
        }

        return sprite;
    }
}
