/*
 * Holds scene lighting settings as an immutable record with defaults, a validity check and a
 * repair step, plus a preset factory and simple shadow shapes. SceneLightPresets.Create builds a
 * setting from a preset id and can carry some user choices over from an existing setting.
 * Normalize returns Off for any disabled setting and the same instance when IsValid holds.
 * Otherwise it returns a copy with each number clamped or reset. SceneRectShadow and
 * SceneFlatShadows describe rounded-rectangle shadows that Offset moves without changing their
 * size, blur or opacity.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GaldaVio.Core;

internal enum SceneLightPreset : byte
{
    Off,
    DeskLamp,
    WindowLight,
    Overhead,
    Spotlight,
    /// <summary>A preset's look the user has since changed by hand.</summary>
    Custom
}

internal enum SceneShadowTint : byte
{
    Background,
    Custom,
    Neutral,
    Warm,
    Cool,
    Gray,
    Blackest
}

internal sealed record SceneLighting(
    SceneLightPreset Preset = SceneLightPreset.Off,
    double           DirectionDegrees = 235,
    double           Distance = 0.45,
    double           Height = 1.10,
    double           Size = 0.40,
    double           Lift = 0.04,
    double           Strength = 0.42,
    double           Contact = 0.50,
    SceneShadowTint  Tint = SceneShadowTint.Background,
    uint             TintBgra = 0xFF2A1F1Au,
    double           Shading = 0.22,
    double           Gloss = 0.12,
    bool             Tabletop = false,
    double           AnnotationLift = 8.0)
{
    /// <summary>
    /// Every field is at its default here, so the numbers match the DeskLamp preset, but Preset is
    /// Off and Enabled is false.
    /// </summary>
    public static SceneLighting Off { get; } = new();

    /// <summary>Minimum source/receiver separation that keeps the light ray from becoming horizontal.</summary>
    public const double MinimumLightClearance = 0.05;

    [JsonIgnore] public bool Enabled => Preset != SceneLightPreset.Off;

    public SceneLighting Normalize()
    {
        // A disabled setting collapses to the shared Off instance, and all of its other fields are
        // dropped.
        if (!Enabled)
            return Off;
        if (IsValid)
            return this;

        // Defensive normalization.
        double lift = Clamp(Lift, 0, 0.25, 0.04);
        // Lift is clamped first so that Height can be raised to at least lift plus clearance. For
        // example, Lift 0.3 becomes 0.25, so Height 0.2 becomes 0.30. Direction wraps into the
        // range 0 to 360, so -90 gives ((-90 % 360) + 360) % 360 = 270. Non-finite numbers take
        // the listed fallbacks. TintBgra and Tabletop pass through unchanged.
        return this with
        {
            Preset = Enum.IsDefined(Preset) ? Preset : SceneLightPreset.DeskLamp,
            DirectionDegrees = double.IsFinite(DirectionDegrees)
                ? ((DirectionDegrees % 360.0) + 360.0) % 360.0 : 235,
            Distance = Clamp(Distance, 0, 3.0, 0.45),
            Lift     = lift,
            Height   = Math.Max(lift + MinimumLightClearance, Clamp(Height, 0.15, 4.0, 1.1)),
            Size     = Clamp(Size, 0, 1.0, 0.4),
            Strength = Clamp(Strength, 0, 1.0, 0.42),
            Contact  = Clamp(Contact, 0, 1.0, 0.5),
            Tint     = Enum.IsDefined(Tint) ? Tint : SceneShadowTint.Custom,
            Shading  = Clamp(Shading, 0, 1.0, 0.22),
            Gloss    = Clamp(Gloss, 0, 1.0, 0.12),
            AnnotationLift = Clamp(AnnotationLift, 0, 256, 8)
        };
    }

    /// <summary>
    /// The 1e-9 slack on the height rule keeps rounding in Lift plus clearance from rejecting a
    /// height that Normalize set to exactly that sum.
    /// </summary>
    [JsonIgnore] public bool IsValid =>
        Enum.IsDefined(Preset) && Enum.IsDefined(Tint)
        && double.IsFinite(DirectionDegrees)
        && DirectionDegrees is >= 0 and < 360
        && InRange(Distance, 0, 3) && InRange(Lift, 0, 0.25) && InRange(Height, 0.15, 4)
        && Height >= Lift + MinimumLightClearance - 1e-9
        && InRange(Size, 0, 1) && InRange(Strength, 0, 1) && InRange(Contact, 0, 1)
        && InRange(Shading, 0, 1) && InRange(Gloss, 0, 1) && InRange(AnnotationLift, 0, 256);

    /// <summary>
    /// NaN and infinities get the fallback rather than a bound, because Math.Clamp would keep NaN
    /// and would pin an infinity to an edge.
    /// </summary>
    private static double Clamp(double value, double min, double max, double fallback) =>
        double.IsFinite(value) ? Math.Clamp(value, min, max) : fallback;

    private static bool InRange(double value, double min, double max) =>
        double.IsFinite(value) && value >= min && value <= max;
}

internal static class SceneLightPresets
{
    /// <summary>
    /// The names are listed in enum order, and Custom has no entry.
    /// </summary>
    public static IReadOnlyList<(SceneLightPreset Id, string Name)> All { get; } =
    [
        (SceneLightPreset.Off,        "Off"),
        (SceneLightPreset.DeskLamp,   "Desk lamp"),
        (SceneLightPreset.WindowLight,"Window"),
        (SceneLightPreset.Overhead,   "Overhead"),
        (SceneLightPreset.Spotlight,  "Spotlight")
    ];

    /// <summary>Preset sources. Selecting a preset replaces the direction/softness but preserves
    /// the user's tint, tabletop and annotation lift.</summary>
    public static SceneLighting Create(SceneLightPreset id, SceneLighting? keep = null)
    {
        // Any id other than the four light presets, including Off, Custom and undefined values,
        // yields Off. The preset arms leave Tint, TintBgra, Tabletop and AnnotationLift at their
        // record defaults.
        var result = id switch
        {
            SceneLightPreset.DeskLamp    => new SceneLighting(id, DirectionDegrees: 235,
                Distance: 0.45, Height: 1.10, Size: 0.40, Lift: 0.04, Strength: 0.42, Contact: 0.50,
                Shading: 0.22, Gloss: 0.12),
            SceneLightPreset.WindowLight => new SceneLighting(id, DirectionDegrees: 190,
                Distance: 0.80, Height: 0.90, Size: 0.90, Lift: 0.035, Strength: 0.32, Contact: 0.40,
                Shading: 0.14, Gloss: 0.05),
            SceneLightPreset.Overhead    => new SceneLighting(id, DirectionDegrees: 270,
                Distance: 0.12, Height: 1.40, Size: 0.45, Lift: 0.030, Strength: 0.45, Contact: 0.60,
                Shading: 0.15, Gloss: 0.10),
            SceneLightPreset.Spotlight   => new SceneLighting(id, DirectionDegrees: 300,
                Distance: 0.35, Height: 0.80, Size: 0.06, Lift: 0.050, Strength: 0.55, Contact: 0.55,
                Shading: 0.30, Gloss: 0.22),
            _                            => SceneLighting.Off
        };
        // The user's choices carry over only when both the new setting and keep are enabled, so
        // switching on from Off starts from the defaults.
        if (result.Enabled && keep is { Enabled: true })
            result = result with { Tint = keep.Tint, TintBgra = keep.TintBgra,
                Tabletop = keep.Tabletop, AnnotationLift = keep.AnnotationLift };
        return result;
    }
}

internal readonly record struct SceneRectShadow(
    double CenterX, double CenterY,
    double Width, double Height,
    double CornerRadius, double Sigma, double Opacity)
{
    /// <summary>
    /// Only the centre moves; the size, corner radius, blur and opacity stay the same.
    /// </summary>
    public SceneRectShadow Offset(double x, double y) => this with
    {
        CenterX = CenterX + x,
        CenterY = CenterY + y
    };
}

internal readonly record struct SceneFlatShadows(
    SceneRectShadow Cast,
    SceneRectShadow Contact,
    SceneRectShadow Ambient)
{
    /// <summary>
    /// All three shadow layers shift by the same x and y, so they stay aligned with each other.
    /// </summary>
    public SceneFlatShadows Offset(double x, double y) => new(
        Cast.Offset(x, y),
        Contact.Offset(x, y),
        Ambient.Offset(x, y));
}
