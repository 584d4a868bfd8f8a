namespace GaldaVio.Core;

/// <summary>
/// The settings of a layer's own cast shadow. A value left null follows the scene lighting.
/// </summary>
internal readonly record struct Tilt3DLayerShadow(
    Tilt3DObjectShadowMode Mode = Tilt3DObjectShadowMode.Auto,
    double? Opacity = null,
    double? Softness = null,
    double? DistanceScale = null)
{
    /// <summary>
    /// Upper bound for DistanceScale; Create clamps a given distance to [0, 3].
    /// </summary>
    public const double MaxDistanceScale = 3;

    /// <summary>True when the layer overrides nothing and uses Auto.</summary>
    public bool IsDefault => Mode == Tilt3DObjectShadowMode.Auto
        && Opacity is null && Softness is null && DistanceScale is null;

    public static Tilt3DLayerShadow Create(
        Tilt3DObjectShadowMode mode,
        double? opacity,
        double? softness,
        double? distance)
        => new(
            Enum.IsDefined(mode) ? mode : Tilt3DObjectShadowMode.Auto,
            Clamp(opacity, 1),
            Clamp(softness, 1),
            Clamp(distance, MaxDistanceScale));

    static double? Clamp(double? value, double max)
        => value is { } finite && double.IsFinite(finite)
            ? Math.Clamp(finite, 0, max)
            : null;
}
