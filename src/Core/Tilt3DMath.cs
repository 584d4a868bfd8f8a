/*
 * Turns a tilt/perspective pose into 4x4 matrices that map the plate (and layers raised off it)
 * into an output canvas, plus matching shadow transforms and blur sizes. The usual path is:
 * validate the geometry, normalize the settings, then guard the pose. Guarding shrinks the tilt
 * until every corner keeps a safe homogeneous depth w. Framing then fits the projected content
 * into the output, and the result is composed with the framing into a Tilt3DProjection. The video
 * solve adds a camera push that dollies toward a focus point and makes up any shortfall with a
 * plane scale. Helpers cover zoom about an anchor, keeping free framing in view, canvas growth,
 * unprojection and pose interpolation.
 */
using System;
using System.Numerics;

namespace GaldaVio.Core;

internal static class Tilt3DMath
{
    // Smallest corrected depth the focus dolly may bring the nearest plate or layer corner to.
    private const double DollyNearW = 0.32;
    /// <summary>
    /// Largest fraction of the focus point's corrected depth the dolly may remove; 0.45 keeps the
    /// new focus depth at 0.55 of its original value or more.
    /// </summary>
    private const double MaxDollyPull = 0.45;
    /// <summary>
    /// Upper bound on the factor GrownOutputSize may enlarge the output canvas by.
    /// </summary>
    public const double MaxOutputGrowth = 2.5;
    /// <summary>
    /// Upper bound, in pixels, on the longer side of a grown canvas.
    /// </summary>
    public const int MaxGrownSide = 16384;
    /// <summary>
    /// Upper bound on the total pixel count of a grown canvas.
    /// </summary>
    public const double MaxGrownPixels = 67108864;
    /// <summary>
    /// Still solve with neutral shadow opacity and blur baselines.
    /// </summary>
    public static Tilt3DProjection Solve(Tilt3DSettings s, Tilt3DRect plateContent, double outputWidth, double outputHeight, ReadOnlySpan<Tilt3DLayer> layers, double scaleMultiplier = 1)
        => SolveWithShadowBaseline(s, plateContent, outputWidth, outputHeight, layers, 1, 1, scaleMultiplier);

    /// <summary>
    /// Matrices compose in System.Numerics row-vector order, so the left factor is applied first. A
    /// product like raw * framing therefore projects the plate and then places it in the output.
    /// </summary>
    internal static Tilt3DProjection SolveWithShadowBaseline(Tilt3DSettings s, Tilt3DRect plateContent, double outputWidth, double outputHeight,
        ReadOnlySpan<Tilt3DLayer> layers, double shadowOpacityScale, double shadowBlurScale, double scaleMultiplier = 1)
    {
        ValidateGeometry(plateContent, outputWidth, outputHeight, layers);
        s = s.Normalize();
        double d = Math.Sqrt(plateContent.Width * plateContent.Width + plateContent.Height * plateContent.Height);
        // May rewrite s with reduced X/Y tilt and layer depth scale. Every later step, and the
        // returned Settings, use this guarded pose.
        var raw = GuardProjection(ref s, plateContent, d, layers);
        // Returns the framing matrix and the uniform fit scale it applies, which is also used to
        // scale the shadow blur.
        var (framing, scale) = Framing(s, raw, plateContent, d, outputWidth, outputHeight, layers, scaleMultiplier);
        var final = raw * framing;
        // The plate's shadow is the final matrix preceded by a plate-space offset at depth 0. Its
        // sigma is scaled by the fit, so blur keeps the same size relative to the plate on screen.
        var shadow = s.Shadow
            ? new Tilt3DShadow(ShadowMatrix(final, d, s, 0, 1), Sigma(d, s) * scale * shadowBlurScale,
                Math.Clamp(s.ShadowOpacity * shadowOpacityScale, 0, 1))
            : (Tilt3DShadow?)null;
        // WorldToOutput omits the rotation so that callers can feed already-rotated points through
        // it.
        return new Tilt3DProjection(final, scale, Bounds(final, plateContent), shadow, s)
        {
            PlateDiagonal = d, PlateContent = plateContent, ShadowBlurScale = shadowBlurScale, ShadowOpacityScale = shadowOpacityScale,
            Rotation = CreateLinearRotation(s),
            WorldToOutput = CreatePerspective(s, d) * framing,
            FocalLength = Focal(s, d)
        };
    }

    // Video camera solve. Unlike SolveWithShadowBaseline, this derives the per-sample camera from the sampled
    // pose: CreateRotation and CreatePerspective run here, inside the sample. Framing consumes `framingPose`
    // (falling back to `pose` when it is disabled).
    internal static Tilt3DProjection SolveVideoCamera(Tilt3DSettings pose, Tilt3DSettings framingPose, Tilt3DRect plateContent,
        double outputWidth, double outputHeight, ReadOnlySpan<Tilt3DLayer> layers,
        double shadowOpacityScale, double shadowBlurScale, double scaleMultiplier, Tilt3DCameraPush? push)
    {
        ValidateGeometry(plateContent, outputWidth, outputHeight, layers);
        double d = Math.Sqrt(plateContent.Width * plateContent.Width + plateContent.Height * plateContent.Height);
        // The framing pose is guarded exactly like the camera pose below.
        var framingPoseSettings = framingPose.Normalize();
        // A disabled framing pose falls back to the sampled pose, so the framing always comes from
        // an enabled-or-sampled pose.
        if (!framingPoseSettings.Enabled) framingPoseSettings = pose.Normalize();
        var raw = GuardProjection(ref framingPoseSettings, plateContent, d, layers);
        var (framing, scale) = Framing(framingPoseSettings, raw, plateContent, d, outputWidth, outputHeight, layers, scaleMultiplier);

        var ps = pose.Normalize();
        // Only the guarded settings are kept here; the camera matrices are rebuilt from ps below
        // because the dolly has to sit between rotation and perspective.
        GuardProjection(ref ps, plateContent, d, layers);
        var rotation = CreateRotation(ps, plateContent);
        var projection = CreatePerspective(ps, d);

        var dolly = Matrix4x4.Identity;
        var magnification = Matrix4x4.Identity;
        double shadowScaleFactor = 1;
        // A push applies only when its clamped scale m (1 to 4) is meaningfully above 1 and the
        // framing can be inverted to map the output center back into projected space.
        if (push is { } push1 && Tilt3DSettings.Clamp(push1.Scale, 1, 4, 1) > 1.0001
            && Matrix4x4.Invert(framing, out var frameInverse))
        {
            double m = Tilt3DSettings.Clamp(push1.Scale, 1, 4, 1);
            var focus = Vector3.Transform(new Vector3(
                (float)(plateContent.Left + plateContent.Width * Tilt3DSettings.Clamp(push1.CenterX, 0, 1, 0.5)),
                (float)(plateContent.Top + plateContent.Height * Tilt3DSettings.Clamp(push1.CenterY, 0, 1, 0.5)), 0), rotation);
            // Output center expressed in pre-framing projected coordinates; this is the point the
            // push's focus is drawn toward.
            var framedCenter = Vector4.Transform(new Vector4((float)outputWidth / 2, (float)outputHeight / 2, 0, 1), frameInverse);
            // M34 is 1/focal when perspective is on and 0 for orthographic, so q > 0 selects the
            // perspective branch.
            float q = projection.M34;
            if (q > 0)
            {
                // Homogeneous w at the focus point, since w = 1 + z * q.
                double at = 1 + focus.Z * q;
                double near = NearestW(rotation, q, plateContent, layers, ps.LayerDepthScale);
                // Dolly the camera toward the focus, limited so the nearest corrected depth stays above DollyNearW.
                double pull = Math.Min(MaxDollyPull, (near - DollyNearW) / at);
                // The soft pull saturates toward the depth limit. For example, m = 2 and pull =
                // 0.45 give knee 0.315, span 0.135 and softPull ≈ 0.315 + 0.135 * tanh(1.37) ≈
                // 0.434.
                double softPull = pull <= 0 ? 0 : SoftLimit(1 - 1 / m, pull);
                double tz = at * (1 - softPull);
                // Magnification the dolly alone produces at the focus. Continuing the example, tz
                // ≈ 0.566 * at gives a contraction ≈ 1.767.
                double contraction = at / tz;
                var projPoint = new Vector2((float)(focus.X / at), (float)(focus.Y / at));
                // Moves the projected focus part of the way to the frame center; the fraction
                // comes from Centering(m).
                var compCenter = projPoint + ((new Vector2(framedCenter.X, framedCenter.Y) - projPoint) * (float)Centering(m));
                // The part of the requested magnification the limited dolly cannot reach is applied as a plane
                // scale about the compensated center.
                dolly = Matrix4x4.CreateTranslation((float)(compCenter.X * tz - focus.X), (float)(compCenter.Y * tz - focus.Y), (float)((tz - at) / q));
                // Remaining magnification after the dolly. In the example, 2 / 1.767 ≈ 1.13 is
                // applied as a plane scale.
                double framingScale = m / contraction;
                if (framingScale > 1.0001)
                {
                    magnification = Matrix4x4.CreateTranslation(-compCenter.X, -compCenter.Y, 0)
                        * Matrix4x4.CreateScale((float)framingScale, (float)framingScale, 1)
                        * Matrix4x4.CreateTranslation(compCenter.X, compCenter.Y, 0);
                }
                // Shadow blur and the reported fit scale grow by the full requested m, whatever
                // split between dolly and plane scale was used.
                shadowScaleFactor = m;
            }
            else
            {
                shadowScaleFactor = m;
                // Without perspective a dolly changes nothing on screen, so the push is a uniform
                // scale by m about the focus, which then moves to the partly centered point.
                var compCenter = new Vector2(focus.X, focus.Y) + ((new Vector2(framedCenter.X, framedCenter.Y) - new Vector2(focus.X, focus.Y)) * (float)Centering(m));
                dolly = Matrix4x4.CreateTranslation(-focus.X, -focus.Y, 0)
                    * Matrix4x4.CreateScale((float)m, (float)m, (float)m)
                    * Matrix4x4.CreateTranslation(compCenter.X, compCenter.Y, 0);
            }
        }
        // Order: plate rotation, camera dolly, perspective, leftover magnification, then output
        // framing.
        var final = rotation * dolly * projection * magnification * framing;
        var shadow = ps.Shadow
            ? new Tilt3DShadow(ShadowMatrix(final, d, ps, 0, 1), Sigma(d, ps) * scale * shadowScaleFactor * shadowBlurScale,
                Math.Clamp(ps.ShadowOpacity * shadowOpacityScale, 0, 1))
            : (Tilt3DShadow?)null;
        // FitScale includes the push factor, so LayerShadow blurs computed from this projection
        // match the pushed size.
        return new Tilt3DProjection(final, scale * shadowScaleFactor, Bounds(final, plateContent), shadow, ps)
        {
            PlateDiagonal = d, PlateContent = plateContent, ShadowBlurScale = shadowBlurScale, ShadowOpacityScale = shadowOpacityScale,
            Rotation = CreateLinearRotation(ps),
            WorldToOutput = dolly * projection * magnification * framing,
            FocalLength = Focal(ps, d)
        };
    }

    // Fraction by which the push's focus is pulled toward the frame center; grows with magnification and is capped at 0.92.
    private static double Centering(double magnification) => Math.Clamp(1 - Math.Pow(Math.Max(1, magnification), -1.5), 0, 0.92);

    // Passes values up to 70% of the limit unchanged and approaches the limit smoothly beyond that.
    private static double SoftLimit(double value, double limit)
    {
        // For limit 0.45 the knee is 0.315. Values below it pass through, and larger ones stay
        // strictly below the limit because tanh stays below 1.
        double knee = 0.7 * limit;
        if (value <= knee) return value;
        double span = limit - knee;
        return knee + span * Math.Tanh((value - knee) / span);
    }

    // Nearest corrected depth over the focus plate and every depth layer's plate - the distance a pulling camera
    // may close
    private static double NearestW(Matrix4x4 rotation, float inverseFocal, Tilt3DRect rect, ReadOnlySpan<Tilt3DLayer> layers, double depthScale)
    {
        // Starts at double.MaxValue; with no corners evaluated this would be returned, but the
        // plate always contributes four.
        double nearest = double.MaxValue;
        for (int corner = 0; corner < 4; corner++)
        {
            var c = Corner(rect, corner);
            // Plate corners sit at z = 0 before rotation; the corrected depth is w = 1 + z /
            // focal.
            nearest = Math.Min(nearest, 1 + Vector3.Transform(new Vector3(c, 0), rotation).Z * inverseFocal);
        }
        foreach (var layer in layers)
        {
            // Layers at depth 0 lie on the plate and cannot come nearer than it.
            if (layer.DepthPixels <= 0) continue;
            for (int corner = 0; corner < 4; corner++)
            {
                var c = Corner(layer.PlateRect, corner);
                // Raised layers sit at negative z, which lowers w under positive M34 and so brings
                // them nearer the camera.
                var rp = Vector3.Transform(new Vector3(c, (float)(-layer.DepthPixels * depthScale)), rotation);
                nearest = Math.Min(nearest, 1 + rp.Z * inverseFocal);
            }
        }
        return nearest;
    }

    private static (Matrix4x4 matrix, double scale) Framing(Tilt3DSettings s, Matrix4x4 raw, Tilt3DRect plateContent, double diagonal, double outputWidth, double outputHeight, ReadOnlySpan<Tilt3DLayer> layers, double scaleMultiplier)
    {
        // Extra room for shadow blur: 8% of the diagonal, but never more than a quarter of the
        // plate's shorter side.
        double shadowBleed = Math.Min(0.08 * diagonal, 0.25 * Math.Min(plateContent.Width, plateContent.Height));
        var contentBounds = Bounds(raw, plateContent);
        foreach (var layer in layers)
        {
            if (layer.DepthPixels <= 0) continue;
            // Raised layers are projected at their own depth, so their bounds join the content fit.
            contentBounds = Union(contentBounds, Bounds(Matrix4x4.CreateTranslation(0, 0,
                (float)(-layer.DepthPixels * s.LayerDepthScale)) * raw, layer.PlateRect));
        }
        // The margin-inset fit uses content only, while shadows enter a second, margin-free fit
        // through objectBounds.
        var contentBoundsForFit = contentBounds;
        var objectBounds = contentBounds;
        foreach (var layer in layers)
        {
            if (!s.Shadow || layer.DepthPixels <= 0) continue;
            objectBounds = Union(objectBounds, ShadowBounds(raw, layer.PlateRect, diagonal, s, layer.DepthPixels, shadowBleed));
        }
        // Pads the whole object box, which is how the plate's own shadow extent is covered.
        if (s.Shadow) objectBounds = Union(objectBounds, ShadowBleed(objectBounds, shadowBleed));
        double margin = s.FitMargin * Math.Min(outputWidth, outputHeight);
        // The fit never exceeds 1 before the multipliers. For example, a 1000x800 output with
        // FitMargin 0.05 gives margin 40, and 1200-wide content then fits at (1000 - 80) / 1200 ≈
        // 0.767.
        double fit = Math.Min(1, Math.Min(Math.Min((outputWidth - 2 * margin) / contentBoundsForFit.Width, (outputHeight - 2 * margin) / contentBoundsForFit.Height),
            Math.Min(outputWidth / objectBounds.Width, outputHeight / objectBounds.Height)));
        // The caller multiplier is clamped to 0.01..4 and combined with the pose Zoom; both may
        // push the scale above 1.
        fit *= Tilt3DSettings.Clamp(scaleMultiplier, 0.01, 4, 1) * s.Zoom;
        // Centers the object box, scales it, then places its center at the output center shifted
        // by OffsetX/OffsetY fractions of the output size.
        var matrix = Matrix4x4.CreateTranslation((float)(-objectBounds.Left - objectBounds.Width / 2), (float)(-objectBounds.Top - objectBounds.Height / 2), 0)
            * Matrix4x4.CreateScale((float)fit, (float)fit, 1)
            * Matrix4x4.CreateTranslation((float)(outputWidth * (.5 + s.OffsetX)), (float)(outputHeight * (.5 + s.OffsetY)), 0);
        return (matrix, fit);
    }

    // World-command zoom (magnification about a canvas anchor). Returns a new settings with
    // the same perspective whose Zoom is `zoom` and whose offset is nudged so that `anchor`
    // (normalized output coordinates) keeps mapping to the same place on screen. The zoom
    // factor is clamped to 0.25..4.
    public static Tilt3DSettings ZoomFramingAbout(Tilt3DSettings s, double zoom, double anchorX, double anchorY)
    {
        s = s.Normalize();
        if (!s.Enabled || !s.FreeFraming) return s;
        double clamped = Tilt3DSettings.Clamp(zoom, 0.25, 4, s.Zoom);
        // For example, Zoom 1 to 2 with anchorX 0.75 and offset 0 gives keepAnchor -1 and OffsetX
        // -0.25. Content that was at 0.75 then stays at 0.5 - 0.25 + 0.25 * 2 = 0.75.
        double keepAnchor = 1 - clamped / s.Zoom;
        return (s with
        {
            Zoom = clamped,
            OffsetX = s.OffsetX + (anchorX - .5 - s.OffsetX) * keepAnchor,
            OffsetY = s.OffsetY + (anchorY - .5 - s.OffsetY) * keepAnchor,
        }).Normalize();
    }

    // Free framing must never drag the tilted plate out of reach: the offset slides back until
    // a quarter of the (smaller) extent is visible on each axis. The correction is derived from
    // the still-time projection's own bounds; centered framing is returned unchanged.
    public static Tilt3DSettings KeepFramingInView(Tilt3DSettings s, Tilt3DRect plateContent, double outputWidth, double outputHeight, ReadOnlySpan<Tilt3DLayer> layers)
    {
        s = s.Normalize();
        if (!s.Enabled || !s.FreeFraming) return s;
        // Uses the still solve with default shadow scales, so the correction is judged on the
        // still-time bounds.
        var b = Solve(s, plateContent, outputWidth, outputHeight, layers).ProjectedBounds;
        double dx = KeepInView(b.Left, b.Width, outputWidth), dy = KeepInView(b.Top, b.Height, outputHeight);
        return dx == 0 && dy == 0 ? s
            : (s with { OffsetX = s.OffsetX + dx / outputWidth, OffsetY = s.OffsetY + dy / outputHeight }).Normalize();
    }

    /// <summary>
    /// Returns the shift needed along one axis. For example, with frame 1000, size 400 and start
    /// -350, the end is at 50, below a quarter of 100, so the shift is +50.
    /// </summary>
    private static double KeepInView(double start, double size, double frame)
    {
        double quarter = .25 * Math.Min(size, frame);
        if (start + size < quarter) return quarter - (start + size);
        return start > frame - quarter ? frame - quarter - start : 0;
    }

    /// <summary>
    /// Enlarges the canvas to undo fit shrinkage. For example, fit 0.5 on 1920x1080 gives growth
    /// min(2.5, 2, 8.53, 5.69) = 2, so the result is 3840x2160.
    /// </summary>
    public static (int width, int height) GrownOutputSize(Tilt3DSettings s, Tilt3DRect plateContent, int outputWidth, int outputHeight,
        ReadOnlySpan<Tilt3DLayer> layers, double shadowOpacityScale = 1, double shadowBlurScale = 1)
    {
        s = s.Normalize();
        if (!s.Enabled || outputWidth <= 0 || outputHeight <= 0) return (outputWidth, outputHeight);
        var projection = SolveWithShadowBaseline(s, plateContent, outputWidth, outputHeight, layers,
            shadowOpacityScale, shadowBlurScale);
        double fitScale = projection.FitScale;
        if (!double.IsFinite(fitScale) || fitScale <= 0) return (outputWidth, outputHeight);
        // A larger canvas restores crispness after the pose shrinks the plate below the output. Growth never
        // exceeds the exact undo of the fit, the long-side limit, or the pixel-area limit
        double growth = Math.Min(MaxOutputGrowth, 1 / fitScale);
        growth = Math.Min(growth, (double)MaxGrownSide / Math.Max(outputWidth, outputHeight));
        growth = Math.Min(growth, Math.Sqrt(MaxGrownPixels / ((double)outputWidth * outputHeight)));
        // Growth within 0.1% of 1 is treated as none, which avoids resizing for negligible gains.
        if (growth <= 1.001) return (outputWidth, outputHeight);
        // Floor, never round, so the grown size stays within the growth limits
        return (Math.Max(outputWidth, (int)Math.Floor(outputWidth * growth)),
            Math.Max(outputHeight, (int)Math.Floor(outputHeight * growth)));
    }

    // Scale from the original output size to the grown canvas
    public static Matrix4x4 OutputGrowthMatrix(int outputWidth, int outputHeight, (int width, int height) grown)
        => Matrix4x4.CreateScale((float)grown.width / outputWidth, (float)grown.height / outputHeight, 1);

    /// <summary>
    /// Throws ArgumentOutOfRangeException for non-finite or non-positive plate or output sizes, and
    /// for layers with invalid rects or negative depth. The output check reports the rect parameter
    /// name.
    /// </summary>
    private static void ValidateGeometry(Tilt3DRect rect, double outputWidth, double outputHeight, ReadOnlySpan<Tilt3DLayer> layers)
    {
        if (!ValidRect(rect) || !double.IsFinite(outputWidth) || !double.IsFinite(outputHeight) || outputWidth <= 0 || outputHeight <= 0)
            throw new ArgumentOutOfRangeException(nameof(rect));
        foreach (var layer in layers)
            if (!ValidRect(layer.PlateRect) || !double.IsFinite(layer.DepthPixels) || layer.DepthPixels < 0)
                throw new ArgumentOutOfRangeException(nameof(layers));
    }

    private static bool ValidRect(Tilt3DRect rect) => double.IsFinite(rect.Left) && double.IsFinite(rect.Top)
        && double.IsFinite(rect.Width) && double.IsFinite(rect.Height) && rect.Width > 0 && rect.Height > 0;

    /// <summary>
    /// Tries up to 64 poses. Each failure scales X/Y tilt and layer depth by 0.9; Z rotation is
    /// left alone because it is in-plane and does not change w.
    /// </summary>
    private static Matrix4x4 GuardProjection(ref Tilt3DSettings s, Tilt3DRect rect, double diagonal, ReadOnlySpan<Tilt3DLayer> layers)
    {
        for (int guard = 0; guard < 64; guard++)
        {
            var matrix = CreateRaw(s, rect, diagonal);
            if (Safe(matrix, rect, 0) && SafeLayers(matrix, layers, s.LayerDepthScale)) return matrix;
            s = s with
            {
                RotateXDegrees = s.RotateXDegrees * .9,
                RotateYDegrees = s.RotateYDegrees * .9,
                LayerDepthScale = s.LayerDepthScale * .9,
            };
        }
        // Reached only when all tried poses still leave some corner too close.
        throw new InvalidOperationException("The 3D projection cannot safely fit these layers.");
    }

    private static bool SafeLayers(Matrix4x4 matrix, ReadOnlySpan<Tilt3DLayer> layers, double depthScale)
    {
        foreach (var layer in layers) if (!Safe(matrix, layer.PlateRect, -layer.DepthPixels * depthScale)) return false;
        return true;
    }

    /// <summary>
    /// A rect at the given z passes only when every corner's w is finite and at least 0.25, which
    /// bounds the perspective blow-up to 4x.
    /// </summary>
    private static bool Safe(Matrix4x4 matrix, Tilt3DRect rect, double depth)
    {
        for (int i = 0; i < 4; i++)
        {
            var v = Vector4.Transform(new Vector4(Corner(rect, i), (float)depth, 1), matrix);
            if (!float.IsFinite(v.W) || v.W < .25f) return false;
        }
        return true;
    }

    private static Matrix4x4 CreateRaw(Tilt3DSettings s, Tilt3DRect rect, double diagonal)
        => CreateRotation(s, rect) * CreatePerspective(s, diagonal);

    /// <summary>
    /// Rotates about the plate center rather than the coordinate origin.
    /// </summary>
    private static Matrix4x4 CreateRotation(Tilt3DSettings s, Tilt3DRect rect)
        => Matrix4x4.CreateTranslation((float)(-rect.Left - rect.Width / 2), (float)(-rect.Top - rect.Height / 2), 0)
            * CreateLinearRotation(s);

    /// <summary>
    /// Row-vector order applies Z rotation first, then X, then Y.
    /// </summary>
    private static Matrix4x4 CreateLinearRotation(Tilt3DSettings s)
        => Matrix4x4.CreateRotationZ(Radians(s.RotateZDegrees)) * Matrix4x4.CreateRotationX(Radians(s.RotateXDegrees))
            * Matrix4x4.CreateRotationY(Radians(s.RotateYDegrees));

    /// <summary>
    /// Focal length from the field of view across the plate diagonal; for example 90 degrees gives
    /// diagonal / 2. A zero field of view reports 0, meaning orthographic.
    /// </summary>
    private static double Focal(Tilt3DSettings s, double diagonal) => s.PerspectiveFovDegrees > 0
        ? diagonal / 2 / Math.Tan(Radians(s.PerspectiveFovDegrees) / 2) : 0;

    private static Matrix4x4 CreatePerspective(Tilt3DSettings s, double diagonal)
    {
        var matrix = Matrix4x4.Identity;
        if (s.PerspectiveFovDegrees > 0)
        {
            double focal = diagonal / 2 / Math.Tan(Radians(s.PerspectiveFovDegrees) / 2);
            // Sets w = 1 + z / focal, so points further along +z shrink on screen after the
            // divide.
            matrix.M34 = (float)(1 / focal);
        }
        return matrix;
    }

    /// <summary>
    /// Shifts a layer to its raised z before the plate-to-output mapping, using the pose's layer
    /// depth scale.
    /// </summary>
    public static Matrix4x4 LayerToOutput(Tilt3DProjection p, double depthPixels)
        => Matrix4x4.CreateTranslation(0, 0, (float)(-depthPixels * p.Settings.LayerDepthScale)) * p.PlateToOutput;

    // Layers without an explicit mode inherit the panel-level shadow.
    public static bool LayerShadowEnabled(Tilt3DSettings s, in Tilt3DLayer layer) => layer.Shadow.Mode switch
    {
        Tilt3DObjectShadowMode.On => true, Tilt3DObjectShadowMode.Off => false, _ => s.Shadow,
    };

    /// <summary>
    /// Per-layer overrides of softness, opacity and distance fall back to the pose values when
    /// null.
    /// </summary>
    public static Tilt3DShadow LayerShadow(Tilt3DProjection p, Tilt3DLayer layer)
    {
        var own = layer.Shadow;
        var s = p.Settings;
        double softness = own.Softness ?? s.ShadowSoftness;
        double opacity = own.Opacity ?? s.ShadowOpacity;
        // Explicit or forced-on layer shadows fade with layer depth scale below 1, such as after
        // GuardProjection has reduced it.
        if (own.Opacity != null || own.Mode == Tilt3DObjectShadowMode.On) opacity *= Math.Min(1, s.LayerDepthScale);
        return new Tilt3DShadow(
            ShadowMatrix(p.PlateToOutput, p.PlateDiagonal, s, layer.DepthPixels, own.DistanceScale ?? 1),
            Sigma(p.PlateDiagonal, softness) * p.FitScale * p.ShadowBlurScale,
            Math.Clamp(opacity * p.ShadowOpacityScale, 0, 1));
    }

    private static Matrix4x4 ShadowMatrix(Matrix4x4 matrix, double diagonal, Tilt3DSettings s, double depth, double distanceScale = 1)
    {
        // A raised layer's cast shadow is offset by its own rendered parallax, trimmed by the per-object distance
        // scale; the plate and any flat layer (depth 0) use the pose's own shadow distance.
        double distance = depth > 0 ? depth * s.LayerDepthScale * distanceScale : .06 * s.ShadowDistance * diagonal;
        float a = Radians(s.LightAngleDegrees);
        // Offsets along the light angle in plate space. The plate case is also pushed by the
        // distance along +z, so its shadow sits behind the plate. For example, diagonal 1000 with
        // ShadowDistance 1 gives 60 pixels.
        return Matrix4x4.CreateTranslation((float)(distance * Math.Cos(a)), (float)(distance * Math.Sin(a)), depth > 0 ? 0 : (float)distance) * matrix;
    }

    // When shadows are enabled the whole cast extent must enter the framing fit, otherwise the shadow blur is
    // sampled past the output canvas edge and its tail is hard-cut.
    private static Tilt3DRect ShadowBleed(Tilt3DRect plateBounds, double bleed)
        => new(plateBounds.Left - bleed, plateBounds.Top - bleed, plateBounds.Width + 2 * bleed, plateBounds.Height + 2 * bleed);

    /// <summary>
    /// Projected shadow box padded on every side by spread.
    /// </summary>
    private static Tilt3DRect ShadowBounds(Matrix4x4 raw, Tilt3DRect rect, double diagonal, Tilt3DSettings s, double depth, double spread)
    {
        var b = Bounds(ShadowMatrix(raw, diagonal, s, depth), rect);
        return new Tilt3DRect(b.Left - spread, b.Top - spread, b.Width + 2 * spread, b.Height + 2 * spread);
    }

    /// <summary>
    /// For example, diagonal 1000 and softness 0.5 give (0.004 + 0.018) * 1000 = 22 pixels.
    /// </summary>
    private static double Sigma(double diagonal, Tilt3DSettings s) => Sigma(diagonal, s.ShadowSoftness);
    // Blur sigma grows linearly with softness, in proportion to the plate diagonal.
    private static double Sigma(double diagonal, double softness) => (.004 + .036 * softness) * diagonal;

    private static float Radians(double degrees) => (float)(degrees * Math.PI / 180);

    /// <summary>
    /// Applies the matrix to a plate point at z = 0 and does the perspective divide; a w of 0
    /// yields non-finite output.
    /// </summary>
    public static Vector2 Project(in Matrix4x4 m, Vector2 platePoint)
    {
        var p = Vector4.Transform(new Vector4(platePoint, 0, 1), m);
        return new Vector2(p.X / p.W, p.Y / p.W);
    }

    // Algebraic inverse of the perspective warp for points on the plate (z = 0).
    public static bool TryUnproject(in Matrix4x4 m, Vector2 outputPoint, out Vector2 platePoint)
    {
        // From X = (x M11 + y M21 + M41) / (x M14 + y M24 + M44), rearranged into two linear
        // equations in x and y and solved by Cramer's rule.
        float a = m.M11 - outputPoint.X * m.M14, b = m.M21 - outputPoint.X * m.M24, c = outputPoint.X * m.M44 - m.M41;
        float d = m.M12 - outputPoint.Y * m.M14, e = m.M22 - outputPoint.Y * m.M24, f = outputPoint.Y * m.M44 - m.M42;
        float det = a * e - b * d;
        platePoint = default;
        // Rejects near-singular systems, where the output point has no stable plate preimage.
        if (!float.IsFinite(det) || Math.Abs(det) < 1e-8) return false;
        platePoint = new Vector2((c * e - b * f) / det, (a * f - c * d) / det);
        return float.IsFinite(platePoint.X) && float.IsFinite(platePoint.Y);
    }

    /// <summary>
    /// t is clamped to 0..1; any field not listed is taken from b.
    /// </summary>
    public static Tilt3DSettings Lerp(Tilt3DSettings a, Tilt3DSettings b, double t)
    {
        t = Math.Clamp(t, 0, 1);
        // Flags stay on during the blend if either end has them, and switch to b's values only at
        // t = 1.
        return b with
        {
            Enabled = t < 1 ? a.Enabled || b.Enabled : b.Enabled,
            Shadow = t < 1 ? a.Shadow || b.Shadow : b.Shadow,
            FreeFraming = t < 1 ? a.FreeFraming || b.FreeFraming : b.FreeFraming,
            Zoom = Mix(a.Zoom, b.Zoom, t), RotateXDegrees = Mix(a.RotateXDegrees, b.RotateXDegrees, t),
            RotateYDegrees = Mix(a.RotateYDegrees, b.RotateYDegrees, t), RotateZDegrees = Mix(a.RotateZDegrees, b.RotateZDegrees, t),
            PerspectiveFovDegrees = Mix(a.PerspectiveFovDegrees, b.PerspectiveFovDegrees, t), FitMargin = Mix(a.FitMargin, b.FitMargin, t),
            OffsetX = Mix(a.OffsetX, b.OffsetX, t), OffsetY = Mix(a.OffsetY, b.OffsetY, t),
            LayerDepthScale = Mix(a.LayerDepthScale, b.LayerDepthScale, t), ShadowOpacity = Mix(a.ShadowOpacity, b.ShadowOpacity, t),
            ShadowSoftness = Mix(a.ShadowSoftness, b.ShadowSoftness, t), ShadowDistance = Mix(a.ShadowDistance, b.ShadowDistance, t),
            LightAngleDegrees = Mix(a.LightAngleDegrees, b.LightAngleDegrees, t)
        };
    }

    private static double Mix(double a, double b, double t) => a + (b - a) * t;
    /// <summary>
    /// Largest on-screen distance any plate corner moves between two projections; each projection
    /// uses its own plate rect.
    /// </summary>
    public static double MaxCornerDisplacement(Tilt3DProjection a, Tilt3DProjection b)
    {
        double max = 0;
        for (int i = 0; i < 4; i++) max = Math.Max(max, Vector2.Distance(Project(a.PlateToOutput,
            Corner(a.PlateContent, i)), Project(b.PlateToOutput, Corner(b.PlateContent, i))));
        return max;
    }

    /// <summary>
    /// Index 0 is top-left, 1 top-right, 2 bottom-left and 3 bottom-right.
    /// </summary>
    private static Vector2 Corner(Tilt3DRect rect, int i) => new((float)(rect.Left + i % 2 * rect.Width), (float)(rect.Top + i / 2 * rect.Height));

    /// <summary>
    /// Axis-aligned box of the four projected corners only.
    /// </summary>
    private static Tilt3DRect Bounds(Matrix4x4 matrix, Tilt3DRect rect)
    {
        var min = new Vector2(float.PositiveInfinity); var max = new Vector2(float.NegativeInfinity);
        for (int i = 0; i < 4; i++) { var p = Project(matrix, Corner(rect, i)); min = Vector2.Min(min, p); max = Vector2.Max(max, p); }
        return new Tilt3DRect(min.X, min.Y, max.X - min.X, max.Y - min.Y);
    }

    /// <summary>
    /// Smallest rect containing both; neither input may be empty-infinite for a meaningful result.
    /// </summary>
    private static Tilt3DRect Union(Tilt3DRect a, Tilt3DRect b)
    {
        double l = Math.Min(a.Left, b.Left), t = Math.Min(a.Top, b.Top);
        return new(l, t, Math.Max(a.Left + a.Width, b.Left + b.Width) - l, Math.Max(a.Top + a.Height, b.Top + b.Height) - t);
    }
}
