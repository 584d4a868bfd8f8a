/*
 * Computes light placement, soft flat-shadow rectangles, a planar shadow projection, a shadow tint
 * and a per-texel shading map for a lit rectangle. Light distances and heights are fractions of
 * the shape's diagonal. LightPosition and PenumbraSigma feed SolveFlat. ShadingMap fills a
 * caller-owned buffer sized by ShadingMapSize, and ShadeTexel combines Diffuse lighting with a
 * glossy highlight for each texel. Local surfaces face -Z, and the light sits on that side
 * whenever Height exceeds Lift.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace GaldaVio.Core;
internal static class SceneLightingMath {
    /// <summary>
    /// Direction sets the angle in the XY plane and Distance the horizontal radius. Z is (Lift -
    /// Height) times the diagonal, so it is negative when the light is higher than the surface is
    /// lifted.
    /// </summary>
    public static Vector3 LightPosition(SceneLighting lighting, double diagonal) {
        double a = lighting.DirectionDegrees * Math.PI / 180.0;
        double r = lighting.Distance * diagonal;
        return new((float)(Math.Cos(a) * r), (float)(Math.Sin(a) * r), (float)((lighting.Lift - lighting.Height) * diagonal));
    }
    public static Vector2 LightGround(SceneLighting lighting, double diagonal) {
        Vector3 l = LightPosition(lighting, diagonal);
        return new(l.X, l.Y);
    }
    /// <summary>
    /// By similar triangles, a source of width s at distance d from the occluder spreads an edge by
    /// s times occluderToSurface over d. Half of that spread, plus a fixed share of the gap, gives
    /// the sigma.
    /// </summary>
    public static double PenumbraSigma(SceneLighting lighting, double diagonal, double occluderToSurface, double lightToOccluder) {
        if (occluderToSurface <= 0) return 0;
        double sourceSize = lighting.Size * diagonal, indirect = sourceSize * occluderToSurface / Math.Max(0.001, lightToOccluder);
        return 0.5 * indirect + 0.12 * occluderToSurface;
    }
    /// <summary>
    /// Example: Lift 0.1, Height 1 and diagonal 100 give contact 10, direct 100, separation 90 and
    /// scale about 1.11. A ground X of 50 then offsets the cast shadow by about -5.6, away from the
    /// light.
    /// </summary>
    public static SceneFlatShadows SolveFlat(SceneLighting lighting, double width, double height, double cornerRadius) {
        double diagonal = Math.Sqrt(width * width + height * height);
        double contact = lighting.Lift * diagonal, direct = lighting.Height * diagonal, separation = Math.Max(0.001, direct - contact);
        double scale = direct / separation; Vector2 ground = LightGround(lighting, diagonal);
        double x = ground.X * (1.0 - scale), y = ground.Y * (1.0 - scale);
        double sigma = Math.Max(0.6, PenumbraSigma(lighting, diagonal, contact, separation));
        var cast = new SceneRectShadow(x, y, width * scale, height * scale, cornerRadius * scale, sigma, lighting.Strength);
        // The contact shadow fades linearly as Lift rises, reaching zero at 0.14.
        double lifted = Math.Clamp(1.0 - lighting.Lift / 0.14, 0, 1);
        var contactShadow = new SceneRectShadow(x * 0.12, y * 0.12, width, height, cornerRadius, Math.Max(0.6, 0.18 * contact + 0.0015 * diagonal), lighting.Contact * 0.7 * lifted);
        var ambient = new SceneRectShadow(x * 0.30, y * 0.30, width, height, cornerRadius, 0.6 * contact + 0.02 * diagonal, lighting.Contact * 0.22);
        return new(cast, contactShadow, ambient);
    }
    /// <summary>
    /// With System.Numerics row vectors, v times this matrix is (plane·light)v - (plane·v)light,
    /// which lies on the plane. Flipping the sign negates the whole matrix, so the projection is
    /// unchanged after the divide by W, but the scale factor stays non-negative.
    /// </summary>
    public static Matrix4x4 PlanarShadow(Vector4 plane, Vector4 light) {
        float l = Vector4.Dot(plane, light);
        if (l < 0) { plane = -plane; l = -l; }
        return new(l - plane.X * light.X, -plane.X * light.Y, -plane.X * light.Z, -plane.X * light.W,
            -plane.Y * light.X, l - plane.Y * light.Y, -plane.Y * light.Z, -plane.Y * light.W,
            -plane.Z * light.X, -plane.Z * light.Y, l - plane.Z * light.Z, -plane.Z * light.W,
            -plane.W * light.X, -plane.W * light.Y, -plane.W * light.Z, l - plane.W * light.W);
    }
    /// <summary>
    /// Colours are packed as BGRA, with blue in the low byte. A backdrop with alpha below 16 gives
    /// opaque black.
    /// </summary>
    public static uint ResolveTint(SceneLighting lighting, uint? backdropBgra) {
        static byte Channel(double value) => (byte)Math.Clamp(Math.Round(value), 0, 255);
        switch (lighting.Tint) {
            case SceneShadowTint.Background:
                if (backdropBgra is { } bgra && bgra >> 24 >= 16) {
                    // Example: opaque pure red becomes r 76.5 with g and b at 0. The Rec. 709
                    // luminance is about 16.3. Pushing each channel 1.5 times away from it gives
                    // red 107 and clamps green and blue to 0.
                    double b = (byte)bgra * 0.30, g = (byte)(bgra >> 8) * 0.30, r = (byte)(bgra >> 16) * 0.30;
                    double lum = 0.0722 * b + 0.7152 * g + 0.2126 * r;
                    return 0xFF00_0000u | (uint)Channel(lum + (r - lum) * 1.5) << 16 | (uint)Channel(lum + (g - lum) * 1.5) << 8
                        | Channel(lum + (b - lum) * 1.5);
                }
                return 0xFF00_0000u;
            case SceneShadowTint.Custom: return lighting.TintBgra | 0xFF00_0000u;
            default: return 0xFF00_0000u;
        }
    }
    public static void ShadingMap(SceneLighting lighting, double width, double height, Matrix4x4 localToWorld, Vector3 light,
        Vector3 eye, float[] colourAlpha, int mapWidth, int mapHeight) {
        ArgumentNullException.ThrowIfNull(lighting);
        ArgumentNullException.ThrowIfNull(colourAlpha);
        // The buffer holds two floats per texel, colour then alpha, in row-major order.
        if (mapWidth <= 0 || mapHeight <= 0 || colourAlpha.Length < mapWidth * mapHeight * 2)
            throw new ArgumentOutOfRangeException(nameof(colourAlpha));
        Vector3 normal = Vector3.Normalize(Vector3.TransformNormal(new(0, 0, -1), localToWorld));
        // The peak Diffuse over a 5 by 5 grid on the untransformed -Z facing surface becomes the
        // brightness reference. Zero is replaced by 1 to avoid dividing by it.
        double reference = 0;
        for (int row = 0; row <= 4; row++)
            for (int column = 0; column <= 4; column++)
                reference = Math.Max(reference, Diffuse(new((float)(((column / 4.0 - 0.5) * width)), (float)(((row / 4.0 - 0.5) * height)), 0), new(0, 0, -1), light));
        if (reference <= 1e-9) reference = 1;
        // Size 0 gives a tight exponent of 146, and size 1 gives a broad 6.
        double shininess = 6 + 140 * Math.Pow(1 - lighting.Size, 2);
        float[] columns = new float[mapWidth], rows = new float[mapHeight];
        // These are texel centres in local units around the origin. For example, with 192 texels
        // across a width of 384, texel 0 lands at -191.
        for (int i = 0; i < mapWidth; i++) columns[i] = (float)(((i + 0.5) / mapWidth - 0.5) * width);
        for (int i = 0; i < mapHeight; i++) rows[i] = (float)(((i + 0.5) / mapHeight - 0.5) * height);
        // Texels are fully independent and the shared inputs are read-only, so the rows are split
        // into at most four bands that are shaded in parallel.
        int bandCount = Math.Min(4, Environment.ProcessorCount), rowsPerBand = (mapHeight + bandCount - 1) / bandCount;
        Parallel.For(0, bandCount, band => {
            // Ceiling division can leave trailing bands empty. For example, 2 rows split over 4
            // bands gives one row each, so bands 2 and 3 start past the end.
            int end = Math.Min(mapHeight, (band + 1) * rowsPerBand);
            for (int row = band * rowsPerBand; row < end; row++) for (int column = 0; column < mapWidth; column++) {
                int slot = (row * mapWidth + column) * 2;
                (colourAlpha[slot], colourAlpha[slot + 1]) = ShadeTexel(lighting, new(columns[column], rows[row], 0),
                    localToWorld, normal, light, eye, reference, shininess);
            }
        });
    }

    private static (float Colour, float Alpha) ShadeTexel(SceneLighting lighting, Vector3 local, Matrix4x4 localToWorld,
        Vector3 normal, Vector3 light, Vector3 eye, double reference, double shininess) {
        Vector3 point = Vector3.Transform(local, localToWorld);
        double diffuse = Diffuse(point, normal, light) / reference;
        // Points lit less than the reference darken, and the opacity step below caps that
        // darkening at 0.5. Points lit more gain up to 0.075 of brightness.
        double cast = lighting.Shading * Math.Max(0, 1 - diffuse);
        double nearBoost = lighting.Shading * 0.5 * Math.Max(0, Math.Min(0.15, diffuse - 1));
        double gloss = 0;
        if (lighting.Gloss != 0) {
            Vector3 toLight = Vector3.Normalize(light - point), toEye = Vector3.Normalize(eye - point);
            Vector3 half = Vector3.Normalize(toLight + toEye);
            // This is a Blinn-Phong highlight, dropped where the light is behind the surface.
            gloss = (Vector3.Dot(normal, toLight) > 0 ? 1.0 : 0) * lighting.Gloss * 0.55 *
                Math.Pow(Math.Max(0, Vector3.Dot(normal, half)), shininess);
        }
        double opacity = Math.Clamp(1 - Math.Min(0.50, cast), 0, 1), brightness = Math.Clamp(gloss + nearBoost, 0, 1);
        // Example: Shading 1 and diffuse 0.6 give opacity 0.6. With no brightness, that yields
        // alpha 0.4 over colour 0.
        double alpha = 1 - opacity * (1 - brightness);
        return ((float)brightness, (float)Math.Max(brightness, alpha));
    }

    private static double Diffuse(Vector3 point, Vector3 normal, Vector3 light) {
        // Lambert cosine over inverse-square falloff. The squared distance is floored to avoid
        // dividing by zero.
        Vector3 difference = light - point; double distanceSquared = Math.Max(1e-6, difference.LengthSquared());
        double cosine = Vector3.Dot(normal, difference) / Math.Sqrt(distanceSquared);
        return Math.Max(0, cosine) / distanceSquared;
    }
    public static bool ShadesSurface(SceneLighting lighting) => lighting.Enabled && (lighting.Shading > 0 || lighting.Gloss > 0);
    /// <summary>
    /// The longer side gets 192 texels and the shorter one is scaled to match, never below 2. For
    /// example, 1920 by 1080 gives (192, 108).
    /// </summary>
    public static (int Width, int Height) ShadingMapSize(double width, double height) => width >= height
        ? (192, Math.Max(2, (int)Math.Round(192.0 * height / Math.Max(1, width)))) : (Math.Max(2, (int)Math.Round(192.0 * width / Math.Max(1, height))), 192);
    /// <summary>
    /// The eye sits on the -Z side, the same side the surface normal faces.
    /// </summary>
    public static Vector3 FlatEye(double diagonal) => new(0, 0, (float)(-2.5 * diagonal));
}
