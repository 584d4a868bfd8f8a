using System.Numerics;

namespace GaldaVio.Core;

/// <summary>
/// The light in world and in plate coordinates once the pose is known, together with the
/// depth of the backdrop the shadow lands on.
/// </summary>
internal readonly record struct Tilt3DLightRig(
    Vector3 LightWorld,
    Vector3 LightLocal,
    double BackdropDepth,
    bool Tabletop);

/// <summary>
/// The shadow of one plate or layer: the transform from its silhouette to the output, how
/// soft the penumbra is in output pixels, and how strong.
/// </summary>
internal readonly record struct SceneLitShadow(
    Matrix4x4 SilhouetteToOutput,
    double SigmaPixels,
    double Opacity);

/// <summary>
/// The shading and shadow model of a presented plate.
///
/// Two cases. When the lighting asks for a tabletop and the pose covers the content only
/// (<see cref="Tilt3DScope.Content"/>), the shadow falls on a wall standing behind the plate,
/// in the plate's own frame. Otherwise the shadow lands on a floor in the world frame.
/// </summary>
internal static class Tilt3DLighting
{
    /// <summary>
    /// Relief factor for the flat case: rotated corner depths are scaled by it so a steep tilt
    /// cannot push the floor far away, and the floor shadow uses the same scale so both agree.
    /// </summary>
    const float FlatBackdropDepth = 0.35f;

    public static bool UsesTabletop(SceneLighting lighting, Tilt3DSettings pose)
        => lighting.Tabletop && pose.Scope == Tilt3DScope.Content;

    public static Tilt3DLightRig Solve(Tilt3DProjection p, SceneLighting lighting)
    {
        double diagonal = p.PlateDiagonal;
        double lift = lighting.Lift * diagonal;
        Vector2 ground = SceneLightingMath.LightGround(lighting, diagonal);

        // Tabletop works in plate coordinates, so the local light is the plain vector and the
        // world one comes from rotating it; the flat case below goes the other way.
        if (UsesTabletop(lighting, p.Settings))
        {
            // The wall sits at the lift behind the plate.
            var world = new Vector3(ground.X, ground.Y, (float)(lift - lighting.Height * diagonal));
            return new Tilt3DLightRig(
                Vector3.TransformNormal(world, p.Rotation),
                world,
                lift,
                Tabletop: true);
        }

        // Flat plate: the floor lies below the deepest corner of the rotated plate, flattened
        // to a 0.35-deep relief, raised by the lift. The light stays in front of it.
        float halfWidth = (float)(p.PlateContent.Width / 2.0);
        float halfHeight = (float)(p.PlateContent.Height / 2.0);
        float lowest = 0;
        // Corner k takes its x sign from k's parity and its y sign from k below 2, so k 0..3
        // visits all four corners once.
        for (int k = 0; k < 4; k++)
        {
            var corner = new Vector3(k % 2 == 0 ? -halfWidth : halfWidth, k < 2 ? -halfHeight : halfHeight, 0);
            // Starting at zero keeps the floor at or behind the plate centre even when every
            // corner tilts toward the viewer.
            lowest = Math.Max(lowest, Vector3.TransformNormal(corner, p.Rotation).Z * FlatBackdropDepth);
        }

        double depth = lowest + lift;
        // The light is capped at -0.05 of the diagonal so it always stays in front of the plate
        // plane, even when the lift and height would put it behind.
        var light = new Vector3(ground.X, ground.Y, (float)Math.Min(depth - lighting.Height * diagonal, -0.05 * diagonal));
        return new Tilt3DLightRig(
            light,
            Vector3.TransformNormal(light, Matrix4x4.Transpose(p.Rotation)),
            depth,
            Tabletop: false);
    }

    /// <summary>
    /// The plate's three shadows: the key shadow cast from the light, a contact shadow, and a
    /// soft directional one.
    /// </summary>
    public static (SceneLitShadow Key, SceneLitShadow Contact, SceneLitShadow Directional) PlateShadows(
        Tilt3DProjection p, SceneLighting lighting, Tilt3DLightRig rig)
    {
        double diagonal = p.PlateDiagonal;
        Matrix4x4 centre = CentreTranslation(p);
        double lift = lighting.Lift * diagonal;

        Matrix4x4 key, directional;
        double keyDepth, vertical;
        if (rig.Tabletop)
        {
            Vector4 wall = new(0, 0, 1, (float)-rig.BackdropDepth);
            // Here the wall is in plate coordinates, so the projection happens before the
            // rotation; in the floor case it happens after.
            key = centre * SceneLightingMath.PlanarShadow(wall, new Vector4(rig.LightLocal, 1)) * p.Rotation * p.WorldToOutput;
            // A direction with w = 0 gives a parallel projection straight back along z, which puts
            // the contact and soft shadows under the plate.
            directional = centre * SceneLightingMath.PlanarShadow(wall, new Vector4(0, 0, -1, 0)) * p.Rotation * p.WorldToOutput;

            keyDepth = rig.BackdropDepth;
            vertical = -rig.LightLocal.Z;
        }
        else
        {
            Vector4 floor = new(0, 0, 1, (float)-rig.BackdropDepth);
            Matrix4x4 flatten = Matrix4x4.CreateScale(1, 1, FlatBackdropDepth);
            key = centre * p.Rotation * flatten * SceneLightingMath.PlanarShadow(floor, new Vector4(rig.LightWorld, 1)) * p.WorldToOutput;
            directional = centre * p.Rotation * flatten * SceneLightingMath.PlanarShadow(floor, new Vector4(0, 0, -1, 0)) * p.WorldToOutput;

            double raise = lighting.Lift * diagonal;
            // The penumbra depth sits 30% of the way from the lift to the floor depth, so a deep
            // relief does not blur the key shadow in full.
            keyDepth = raise + 0.3 * (rig.BackdropDepth - raise);
            vertical = rig.BackdropDepth - rig.LightWorld.Z - keyDepth;
        }

        double scale = p.FitScale;
        // The 0.6 pixel floor keeps the blur from collapsing to zero at small fit scales.
        double sigma = Math.Max(0.6, SceneLightingMath.PenumbraSigma(lighting, diagonal, keyDepth, vertical) * scale);

        // The contact shadow fades out as the plate is lifted off the backdrop.
        double tilt = Math.Clamp(1.0 - lighting.Lift / 0.14, 0, 1);

        return (
            new SceneLitShadow(key, sigma, lighting.Strength),
            new SceneLitShadow(
                directional,
                Math.Max(0.6, (0.18 * lift + 0.0015 * diagonal) * scale),
                lighting.Contact * 0.7 * tilt),
            new SceneLitShadow(
                directional,
                (0.6 * keyDepth + 0.02 * diagonal) * scale,
                lighting.Contact * 0.22));
    }

    /// <summary>
    /// One foreground cut-out layer's own shadow, or null when it has none.
    ///
    /// It falls on the plate plane behind the layer. There is none unless the layer stands
    /// off the plate (a positive <see cref="Tilt3DLayer.DepthPixels"/>) and the light is
    /// further out than the layer.
    /// </summary>
    public static SceneLitShadow? LayerShadow(
        Tilt3DProjection p, SceneLighting lighting, Tilt3DLightRig rig,
        Tilt3DLayer layer, Matrix4x4 placement)
    {
        Tilt3DLayerShadow cast = layer.Shadow;
        double depth = layer.DepthPixels * p.Settings.LayerDepthScale * (cast.DistanceScale ?? 1);
        var local = rig.LightLocal;
        // The extra pixel of margin keeps a light that sits almost level with the layer from
        // giving a near-infinite projection.
        if (depth <= 0 || local.Z >= -depth - 1)
            return null;

        var normal = new Vector4(0, 0, 1, 0);
        Matrix4x4 project = placement
            * Matrix4x4.CreateTranslation(0, 0, (float)-depth)
            * CentreTranslation(p)
            * SceneLightingMath.PlanarShadow(normal, new Vector4(local, 1))
            * p.Rotation
            * p.WorldToOutput;

        double verticalGap = -local.Z - depth;
        // Divided by the default 0.022, so an unset softness gives a factor of 1; softness 0 gives
        // about 0.18 and 1 gives about 1.82.
        double softness = (cast.Softness is { } s ? 0.004 + 0.036 * s : 0.022) / 0.022;
        double sigma = SceneLightingMath.PenumbraSigma(lighting, p.PlateDiagonal, depth, verticalGap)
            * softness * p.FitScale;

        return new SceneLitShadow(
            project,
            Math.Max(0.5, sigma),
            Math.Clamp(
                (cast.Opacity ?? lighting.Strength) * Math.Min(1, p.Settings.LayerDepthScale),
                0, 1));
    }

    public static Vector3 Eye(Tilt3DProjection p)
        => new(0, 0, (float)-(p.FocalLength > 0 ? p.FocalLength : 50 * p.PlateDiagonal));

    /// <summary>Shading over the <b>content rectangle</b>.</summary>
    public static void ShadingMap(
        Tilt3DProjection p, SceneLighting lighting, Tilt3DLightRig rig,
        float[] map, int width, int height)
        => SceneLightingMath.ShadingMap(
            lighting, p.PlateContent.Width, p.PlateContent.Height,
            p.Rotation, rig.LightWorld, Eye(p), map, width, height);

    /// <summary>
    /// The transform from stage coordinates to the output when the wall has to fill a
    /// canvas: the stage is centred, scaled to make up for the fit and the perspective at the
    /// backdrop's depth, and moved back to that depth.
    /// </summary>
    public static Matrix4x4 TabletopStage(Tilt3DProjection p, Tilt3DLightRig rig, double stageWidth, double stageHeight, double stageScale)
    {
        // Content at the backdrop's depth looks shrunk by the perspective, so the stage grows by 1
        // + depth/focal to make up for it. For example, depth 100 with focal 1000 gives 1.1.
        double parallax = p.FocalLength > 0 ? 1 + rig.BackdropDepth / p.FocalLength : 1;
        // The 1e-6 floor avoids a division by zero when the fit scale is zero.
        float scale = (float)(stageScale / Math.Max(1e-6, p.FitScale) * parallax);
        return Matrix4x4.CreateTranslation((float)(-stageWidth / 2), (float)(-stageHeight / 2), 0)
            * Matrix4x4.CreateScale(scale, scale, 1)
            * Matrix4x4.CreateTranslation(0, 0, (float)rig.BackdropDepth)
            * p.Rotation
            * p.WorldToOutput;
    }

    // Moves the centre of the content rectangle (PlateContent) to the origin.
    static Matrix4x4 CentreTranslation(Tilt3DProjection p)
        => Matrix4x4.CreateTranslation(
            (float)-(p.PlateContent.Left + p.PlateContent.Width / 2.0),
            (float)-(p.PlateContent.Top + p.PlateContent.Height / 2.0),
            0);
}
