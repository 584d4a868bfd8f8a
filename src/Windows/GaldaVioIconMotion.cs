/*
 * Draws one frame of a short icon animation at a progress value, fitting a 24-unit icon box into
 * the largest centered square of the given bounds. Draw clamps progress, saves the graphics state,
 * sets quality and the scale transform, and then picks a routine by animation kind. For play/pause
 * and check, a routine that uses the active icon set runs first and returns false when the set
 * lacks the icons, so Draw falls back to built-in shapes. The state is restored in finally, so the
 * caller's transform and settings survive even when a draw throws.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace GaldaVio.Windows;

/// <summary>
/// Short state-change animations for icons, drawn into a 24x24 icon box scaled to the
/// given bounds. The active icon set is used when it holds the icon; otherwise built-in
/// shapes are drawn. Morphs are plain point lerps between two shapes with the same
/// point count.
/// </summary>
internal static class GaldaVioIconMotion
{
    private static readonly RectangleF Unit = new(0, 0, 24, 24);
    /// <summary>
    /// The play triangle is split at x=13.5 into two quads, and PlayRight repeats its tip (20,12),
    /// so each play half has four points like its pause bar and the lerp can pair points by index.
    /// </summary>
    private static readonly PointF[] PlayLeft = { new(7, 4), new(13.5f, 8), new(13.5f, 16), new(7, 20) };
    private static readonly PointF[] PauseLeft = { new(6, 4), new(10, 4), new(10, 20), new(6, 20) };
    private static readonly PointF[] PlayRight = { new(13.5f, 8), new(20, 12), new(20, 12), new(13.5f, 16) };
    private static readonly PointF[] PauseRight = { new(14, 4), new(18, 4), new(18, 20), new(14, 20) };

    public static void Draw(Graphics graphics, GaldaVioIconAnimation animation, RectangleF bounds, Color color, float progress)
    {
        // The shorter side sets the square. For example, bounds of 40x24 give extent 24, an x
        // offset of 8 and a scale of 1.
        var extent = Math.Min(bounds.Width, bounds.Height);
        if (extent <= 0)
        {
            return;
        }

        var t = Math.Clamp(progress, 0.0f, 1.0f);
        var state = graphics.Save();
        try
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.PixelOffsetMode = PixelOffsetMode.Half;
            graphics.TranslateTransform(bounds.Left + (bounds.Width - extent) / 2.0f, bounds.Top + (bounds.Height - extent) / 2.0f);
            graphics.ScaleTransform(extent / 24.0f, extent / 24.0f);
            // Pen width is in icon units and is scaled with the box: extent 24 gives 1.85 pixels,
            // and extent 16 gives 2*16/24, about 1.33 pixels.
            using var pen = GaldaVioIcons.CreatePen(color, extent >= 22.0f ? 1.85f : 2.0f);
            using var brush = new SolidBrush(color);

            switch (animation)
            {
                case GaldaVioIconAnimation.PlayPause:
                    if (!DrawSetPlayPause(graphics, color, UiMotion.Ease(MotionEasing.Calm, t)))
                    {
                        DrawPlayPause(graphics, pen, brush, UiMotion.Ease(MotionEasing.Calm, t));
                    }
                    break;
                case GaldaVioIconAnimation.CheckDraw:
                    if (!DrawSetCheck(graphics, color, UiMotion.Ease(MotionEasing.Calm, t)))
                    {
                        DrawCheck(graphics, pen, UiMotion.Ease(MotionEasing.Calm, t));
                    }
                    break;
                case GaldaVioIconAnimation.RecordPulse:
                    DrawRecordPulse(graphics, pen, brush, color, t);
                    break;
                case GaldaVioIconAnimation.ChevronRotate:
                    // Rotates about the box center (12,12), reaching 90 degrees at full progress.
                    graphics.TranslateTransform(12.0f, 12.0f);
                    graphics.RotateTransform(90.0f * UiMotion.Ease(MotionEasing.Calm, t));
                    graphics.TranslateTransform(-12.0f, -12.0f);
                    if (!GaldaVioIcons.TryDrawFromSet(graphics, GaldaVioIcon.ChevronRight, Unit, color))
                    {
                        graphics.DrawLines(pen, new[] { new PointF(9, 6), new PointF(15, 12), new PointF(9, 18) });
                    }
                    break;
                case GaldaVioIconAnimation.CopyNudge:
                    DrawNudged(graphics, GaldaVioIcon.Copy, color, -1.6f, -1.6f, t);
                    break;
                case GaldaVioIconAnimation.SaveNudge:
                    DrawNudged(graphics, GaldaVioIcon.Save, color, 0, 1.8f, t);
                    break;
            }
        }
        finally
        {
            graphics.Restore(state);
        }
    }

    /// <summary>
    /// Returns false unless the set holds both Play and Pause, which sends Draw to the point morph.
    /// </summary>
    private static bool DrawSetPlayPause(Graphics graphics, Color color, float t)
    {
        var set = GaldaVioIconSets.Active;
        if (set is null || !set.ContainsKey(GaldaVioIcon.Play) || !set.ContainsKey(GaldaVioIcon.Pause))
        {
            return false;
        }

        // This version cross-fades instead of morphing: play shrinks and fades out as t goes from
        // 0 to 0.5, then pause grows back in. For example, at t=0.25 the phase is 0.5, the box is
        // 19.8 units wide and alpha is halved. At t=0.5 the icon is 15.6 units wide and fully
        // transparent.
        var showPlay = t < 0.5f;
        var phase = showPlay ? t / 0.5f : (1.0f - t) / 0.5f;
        var extent = 24.0f * (1.0f - 0.35f * phase);
        var faded = Color.FromArgb((int)Math.Round(color.A * (1.0f - phase)), color);
        GaldaVioIcons.TryDrawFromSet(graphics, showPlay ? GaldaVioIcon.Play : GaldaVioIcon.Pause, new RectangleF(12.0f - extent / 2.0f, 12.0f - extent / 2.0f, extent, extent), faded);
        return true;
    }

    private static bool DrawSetCheck(Graphics graphics, Color color, float t)
    {
        var set = GaldaVioIconSets.Active;
        if (set is null || !set.ContainsKey(GaldaVioIcon.Check))
        {
            return false;
        }

        // Icon from the set, revealed by a clip wipe from left to right.
        if (t > 0.0f)
        {
            // Keeps the caller's clip and puts it back after the wipe. The retrieved region is
            // disposed here once it has been reassigned.
            var saved = graphics.Clip;
            // Intersecting keeps any outer clip. At t=0.5 only the left 12 units show.
            graphics.SetClip(new RectangleF(0, 0, 24.0f * t, 24.0f), CombineMode.Intersect);
            GaldaVioIcons.TryDrawFromSet(graphics, GaldaVioIcon.Check, Unit, color);
            graphics.Clip = saved;
            saved.Dispose();
        }

        return true;
    }

    // Each half of the play triangle morphs point by point into the matching pause bar.
    private static void DrawPlayPause(Graphics graphics, Pen pen, Brush brush, float t)
    {
        DrawMorph(graphics, pen, brush, PlayLeft, PauseLeft, t);
        DrawMorph(graphics, pen, brush, PlayRight, PauseRight, t);
    }

    private static void DrawMorph(Graphics graphics, Pen pen, Brush brush, PointF[] from, PointF[] to, float t)
    {
        // Indexes to by from's length, so to needs at least as many points.
        var points = new PointF[from.Length];
        for (var index = 0; index < points.Length; index++)
        {
            points[index] = new PointF(UiMotion.Lerp(from[index].X, to[index].X, t), UiMotion.Lerp(from[index].Y, to[index].Y, t));
        }

        graphics.FillPolygon(brush, points);
        graphics.DrawPolygon(pen, points);
    }

    // The check is drawn along its length: short leg 7.07, long leg 15.56, together 22.63.
    private static void DrawCheck(Graphics graphics, Pen pen, float t)
    {
        if (t <= 0.0f)
        {
            return;
        }

        // At t=0.5, drawn is 11.315, which is past the short leg. The fraction is
        // (11.315-7.07)/15.56, about 0.273, so the long leg ends near (12,14).
        var drawn = t * 22.630001f;
        if (drawn <= 7.07f)
        {
            var fraction = drawn / 7.07f;
            // The short leg runs from (4,12) toward (9,17), and the long leg continues from there
            // up to (20,6).
            graphics.DrawLine(pen, 4, 12, 4 + 5 * fraction, 12 + 5 * fraction);
        }
        else
        {
            var fraction = (drawn - 7.07f) / 15.56f;
            graphics.DrawLines(pen, new[] { new PointF(4, 12), new PointF(9, 17), new PointF(9 + 11 * fraction, 17 - 11 * fraction) });
        }
    }

    // Outer ring, a dot that shrinks and grows back once per cycle, and a thin ring
    // that expands and fades.
    private static void DrawRecordPulse(Graphics graphics, Pen pen, Brush brush, Color color, float phase)
    {
        graphics.DrawEllipse(pen, 3, 3, 18, 18);
        // The cosine term is 0 at phases 0 and 1 and 1 at phase 0.5, so the dot radius goes 4,
        // then 3.1, then back to 4, with no jump when the cycle repeats.
        var radius = 4.0f - 0.9f * ((0.5f - 0.5f * MathF.Cos(phase * (MathF.PI * 2.0f))));
        graphics.FillEllipse(brush, 12 - radius, 12 - radius, radius * 2, radius * 2);
        var ring = UiMotion.Lerp(4.0f, 11.5f, phase);
        // The ring grows from radius 4 to 11.5 while its alpha drops from 110 to 0. The int cast
        // truncates.
        using var ringPen = new Pen(Color.FromArgb((int)(110 * (1.0f - phase)), color), 1.4f);
        graphics.DrawEllipse(ringPen, 12 - ring, 12 - ring, ring * 2, ring * 2);
    }

    private static void DrawNudged(Graphics graphics, GaldaVioIcon icon, Color color, float dx, float dy, float t)
    {
        // Moves out during the first 40% and returns over the remaining 60%. The full offset is
        // reached at t=0.4. At t=0.7 the amount is 1 minus the eased value of 0.5.
        var amount = t < 0.4f ? UiMotion.Ease(MotionEasing.Calm, t / 0.4f) : 1.0f - UiMotion.Ease(MotionEasing.Calm, (t - 0.4f) / 0.6f);
        GaldaVioIcons.Draw(graphics, icon, new RectangleF(dx * amount, dy * amount, 24, 24), color);
    }
}
