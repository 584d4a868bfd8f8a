using System.Numerics;
using System.Runtime.CompilerServices;
using GaldaVio.Rendering;

namespace GaldaVio.Imaging;

/// <summary>
/// Turns a takeoff sample into layer poses.
///
/// The picture flight maps the edge-inset window rectangle around the
/// sample's centre towards the frame centre. Frame corners are mapped through
/// the attached picture transform, blended towards their flat positions by
/// the flight weight and positioned with
/// <see cref="DeviceSceneRenderer.UnitSquareToQuad"/>.
///
/// The backdrop is a depth-faded stage that follows the picture at a damped
/// parallax rate and grows enough to cover the frame.
///
/// The optional zoom opens a start-frame window over the finished pose.
/// </summary>
internal static class DeviceFlyInSolver
{
    private const double BackdropDepth = 0.3;
    private const double EdgeInset = 2;
    private const double MaxGrow = 3;

    /// <summary>
    /// The zoom's maximum magnification. Finite so the
    /// edge-clamped magnification below exists.
    /// </summary>
    public const double MaximumSceneScale = 4;

    public static DeviceFlyInPose Solve(
        DeviceSceneLayers device,
        DeviceFlyIn flyIn)
    {
        var flight = SolveFlight(device, flyIn);
        if (!flyIn.ZoomsScene)
        {
            return flight;
        }
        return ZoomScene(device, in flight, flyIn);
    }

    /// <summary>
    /// Applies the start-frame zoom over a solved pose. Both stages
    /// scale independently in picture units, so the damped backdrop and the
    /// picture remain inside the same black rectangle.
    /// </summary>
    private static DeviceFlyInPose ZoomScene(
        DeviceSceneLayers device,
        in DeviceFlyInPose pose,
        DeviceFlyIn flyIn)
    {
        double width = device.Width;
        double height = device.Height;
        double magnification = Math.Clamp(flyIn.SceneScale, 1, MaximumSceneScale);
        // The anchor is kept at least half a view from each edge, so the magnified view never
        // shows past the picture. Example: width 1000 at magnification 4 clamps the anchor X into
        // [125, 875].
        double anchorX = Math.Clamp(flyIn.SceneX * width,
            width / (2 * magnification), width - (width / (2 * magnification)));
        double anchorY = Math.Clamp(flyIn.SceneY * height,
            height / (2 * magnification), height - (height / (2 * magnification)));

        var sceneView = Matrix4x4.CreateTranslation((float)-anchorX, (float)-anchorY, 0) *
            Matrix4x4.CreateScale((float)magnification, (float)magnification, 1) *
            Matrix4x4.CreateTranslation((float)(width / 2), (float)(height / 2), 0);

        // Anchors are kept a pixel inside the frame so the ratios below never divide by zero.
        double backdropAnchorX = Math.Clamp(anchorX, 1, width - 1);
        double backdropAnchorY = Math.Clamp(anchorY, 1, height - 1);
        double backdropEndX = backdropAnchorX + ((width / 2) - anchorX) * BackdropDepth;
        double backdropEndY = backdropAnchorY + ((height / 2) - anchorY) * BackdropDepth;
        double backdropMagnification = Math.Pow(magnification, BackdropDepth);
        // The backdrop must scale at least by the ratio of anchor-to-edge distances before and
        // after the shift, otherwise a frame edge would show past it. Example: anchor X 100, end X
        // 130 in width 1000 needs at least 1.3.
        backdropMagnification = Math.Max(backdropMagnification,
            Math.Max(
                Math.Max(backdropEndX / backdropAnchorX,
                    (width - backdropEndX) / (width - backdropAnchorX)),
                Math.Max(backdropEndY / backdropAnchorY,
                    (height - backdropEndY) / (height - backdropAnchorY))));

        var backdropView =
            Matrix3x2.CreateTranslation((float)-backdropAnchorX, (float)-backdropAnchorY) *
            Matrix3x2.CreateScale((float)backdropMagnification) *
            Matrix3x2.CreateTranslation((float)backdropEndX, (float)backdropEndY);

        return new DeviceFlyInPose(
            pose.Picture * sceneView,
            pose.Scene * sceneView,
            pose.Backdrop * backdropView,
            pose.Glare,
            pose.Grow,
            pose.Flat);
    }

    private static DeviceFlyInPose SolveFlight(
        DeviceSceneLayers device,
        DeviceFlyIn flyIn)
    {
        var attached = device.PictureToFrame;

        // Anything the curve cannot answer finishes the flight outright:
        // resting on the finish is cleaner than limping to a rejected frame.
        if (!flyIn.Flies ||
            !double.IsFinite(flyIn.Weight) ||
            !double.IsFinite(flyIn.Scale) ||
            !double.IsFinite(flyIn.CenterX) ||
            !double.IsFinite(flyIn.CenterY) ||
            !Matrix4x4.Invert(attached, out var frameToPicture))
        {
            return DeviceFlyInPose.AtRest(attached);
        }

        double width = device.Width;
        double height = device.Height;

        // Saturate rather than extrapolate.
        double weight = Math.Clamp(flyIn.Weight, 0, 1);
        // The upper bound keeps the window at least a sixteenth of the frame before the inset is
        // added.
        double scale = Math.Clamp(flyIn.Scale, 1, 16);

        // The window rectangle, held inside the inset.
        double halfX = Math.Min(width / 2, width / (2 * scale) + EdgeInset);
        double halfY = Math.Min(height / 2, height / (2 * scale) + EdgeInset);
        // The centre is clamped so the whole window stays inside the frame.
        double cx = Math.Clamp(flyIn.CenterX * width, halfX, width - halfX);
        double cy = Math.Clamp(flyIn.CenterY * height, halfY, height - halfY);

        var (anchorX, anchorY, _) = Project(attached, cx, cy);

        // The scale the attachment already contains must carry over.
        double initialArea = AreaScale(attached, cx, cy);
        double initialScale = Math.Sqrt(initialArea);
        // The negated comparison also rejects NaN, so a collapsed or undefined attachment falls
        // back to rest.
        if (!(initialScale > 1e-6))
        {
            return DeviceFlyInPose.AtRest(attached);
        }

        // Both terms compress with weight, so both reach the same flat end.
        double endX = anchorX + ((width / 2) - anchorX) * weight;
        double endY = anchorY + ((height / 2) - anchorY) * weight;
        // At weight 0 this is scale times the attached scale; at weight 1 it is scale alone, so
        // the attached scale fades out geometrically.
        double compose = scale * Math.Pow(initialScale, 1 - weight);

        // Where each frame corner lands for this weight: its attached
        // position blended towards its flat offset from the window centre.
        ReadOnlySpan<(double X, double Y)> corners = stackalloc (double X, double Y)[]
        {
            (0, 0), (width, 0), (width, height), (0, height),
        };

        Span<Vector2> target = stackalloc Vector2[4];
        for (int index = 0; index < 4; index++)
        {
            var (worldX, worldY) = corners[index];
            var (xPicture, yPicture, _) = Project(attached, worldX, worldY);
            // Attached offsets are divided by the attached scale so that compose reapplies it; at
            // weight 0 the corner lands at endX + scale·(xPicture − anchorX).
            double xUnit = (xPicture - anchorX) / initialScale;
            double yUnit = (yPicture - anchorY) / initialScale;
            double dx = worldX - cx;
            double dy = worldY - cy;
            target[index] = new Vector2(
                (float)(endX + compose * (xUnit + ((dx - xUnit) * weight))),
                (float)(endY + compose * (yUnit + ((dy - yUnit) * weight))));
        }

        // The quad maps the unit square, so frame pixels are first divided by the frame size.
        var pictureToFrame = Matrix4x4.CreateScale((float)(1 / width), (float)(1 / height), 1) *
            DeviceSceneRenderer.ToMatrix4x4(
                DeviceSceneRenderer.UnitSquareToQuad(target[0], target[1], target[2], target[3]));

        // The window centre must project in front of the camera; otherwise
        // the flight moves nothing rather than something large.
        var (modelledX, modelledY, modelledW) = Project(pictureToFrame, cx, cy);
        // A non-positive or NaN w means the window centre projects behind the camera or is
        // undefined.
        if (!(modelledW > 0))
        {
            return DeviceFlyInPose.AtRest(attached);
        }

        // The homography is shifted so the window centre lands exactly on its flight end, which
        // the corner blend alone leaves approximate.
        pictureToFrame *= Matrix4x4.CreateTranslation(
            (float)(endX - modelledX), (float)(endY - modelledY), 0);

        // Envelope: how much the flight enlarges the picture, never below 1.
        double envelope = Math.Max(1, compose / initialScale);

        // Anchors kept inside the frame so the ratios below stay finite.
        double clampedAnchorX = Math.Clamp(anchorX, 1, width - 1);
        double clampedAnchorY = Math.Clamp(anchorY, 1, height - 1);

        // The backdrop is a stage `depth` behind the picture: it follows the
        // picture's travel at the damped rate and grows at least enough to
        // keep covering the frame around its anchor.
        double backdropEndX = clampedAnchorX + (endX - anchorX) * BackdropDepth;
        double backdropEndY = clampedAnchorY + (endY - anchorY) * BackdropDepth;
        // The backdrop grows by the envelope raised to the depth. Example: an envelope of 4 gives
        // 4^0.3 ≈ 1.52.
        double backdropGrow = Math.Pow(envelope, BackdropDepth);
        backdropGrow = Math.Max(backdropGrow,
            Math.Max(
                Math.Max(backdropEndX / clampedAnchorX,
                    (width - backdropEndX) / (width - clampedAnchorX)),
                Math.Max(backdropEndY / clampedAnchorY,
                    (height - backdropEndY) / (height - clampedAnchorY))));

        var backdropToFrame = Matrix3x2.CreateTranslation((float)-clampedAnchorX, (float)-clampedAnchorY) *
            Matrix3x2.CreateScale((float)backdropGrow) *
            Matrix3x2.CreateTranslation((float)backdropEndX, (float)backdropEndY);

        // The highlight fades with the flight; the growth multiplier eases in
        // over the last part of it.
        float glare = (float)((1 - weight) * (1 - weight));
        // The growth multiplier rises from 1 to 4 while weight goes from 0.65 to 1.
        float grow = (float)(1 + (3 * SmoothStep(0.65, 1, weight)));

        // The scene is the attached inverse followed by the new picture transform, so it carries
        // frame content along with the picture. Flat is set only once weight is within 1e-4 of the
        // end.
        return new DeviceFlyInPose(pictureToFrame, frameToPicture * pictureToFrame, backdropToFrame, glare, grow, weight >= 0.9999);
    }

    /// <summary>
    /// The farthest a frame point moves between two flights, in pixels.
    ///
    /// The frame's corners and centre are mapped through the first flight's
    /// inverse picture transform and the second flight's picture transform;
    /// the largest displacement of a point in front of the camera is the
    /// result. Zero when both flights rest, when the first transform cannot
    /// be inverted, or when the result is not finite.
    /// </summary>
    public static double Travel(
        DeviceSceneLayers device,
        DeviceFlyIn from,
        DeviceFlyIn to)
    {
        if (from.AtRest && to.AtRest)
        {
            return 0;
        }

        var source = Solve(device, from).Picture;
        var destination = Solve(device, to).Picture;
        if (!Matrix4x4.Invert(source, out var sourceInverse))
        {
            return 0;
        }

        var deltaToDestination = sourceInverse * destination;
        double width = device.Width;
        double height = device.Height;
        double maximum = 0;

        // Corners and the centre: the corners carry whole-card motion that
        // the centre alone would miss.
        ReadOnlySpan<(double X, double Y)> sample = stackalloc (double X, double Y)[]
        {
            (0, 0), (width, 0), (width, height), (0, height), (width / 2, height / 2),
        };

        foreach (var (x, y) in sample)
        {
            var (mappedX, mappedY, depth) = Project(deltaToDestination, x, y);
            // Points behind the camera or with NaN depth are skipped, because their mapped
            // positions do not mean anything.
            if (!(depth > 0))
            {
                continue;
            }
            maximum = Math.Max(maximum,
                Math.Sqrt(((mappedX - x) * (mappedX - x)) + ((mappedY - y) * (mappedY - y))));
        }

        // An infinite distance from a near-zero w is reported as 0.
        return double.IsFinite(maximum) ? maximum : 0;
    }

    public static (double X, double Y, double W) Project(
        in Matrix4x4 m,
        double x,
        double y)
    {
        // Only the x, y and w rows are read, so the input point is taken at z = 0 on the picture
        // plane.
        double w = (x * m.M14) + (y * m.M24) + m.M44;
        return ((x * m.M11 + y * m.M21 + m.M41) / w,
            (x * m.M12 + y * m.M22 + m.M42) / w,
            w);
    }

    /// <summary>
    /// |det J| of the homography at (x, y), measured with unit central
    /// differences — the local image scale.
    /// </summary>
    private static double AreaScale(in Matrix4x4 m, double x, double y)
    {
        var (xLeft, yLeft, _) = Project(m, x - 0.5, y);
        var (xRight, yRight, _) = Project(m, x + 0.5, y);
        var (xUp, yUp, _) = Project(m, x, y - 0.5);
        var (xDown, yDown, _) = Project(m, x, y + 0.5);
        // This is the 2×2 Jacobian determinant from differences one pixel apart. It is the area
        // ratio, so its square root is the linear scale.
        return Math.Abs(((xRight - xLeft) * (yDown - yUp)) - ((yRight - yLeft) * (xDown - xUp)));
    }

    /// <summary>The 3t² − 2t³ eased step of <paramref name="value"/> between
    /// <paramref name="from"/> and <paramref name="to"/>.</summary>
    private static double SmoothStep(double from, double to, double value)
    {
        // Values before from give 0 and values after to give 1; from and to must differ.
        double t = Math.Clamp((value - from) / (to - from), 0, 1);
        return t * t * (3 - (2 * t));
    }
}
