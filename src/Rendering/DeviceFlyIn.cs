/*
 * Carries a fly-in sprite's weight, scale and centre plus an optional scene zoom, and derives
 * whether the sprite flies, the scene zooms, or both are at rest.
 */
namespace GaldaVio.Rendering;

/// Device coordinate mapping for the authored fly-in sprite.
internal readonly record struct DeviceFlyIn(
    double Weight,
    double Scale,
    double CenterX,
    double CenterY)
{
    public double SceneScale { get; init; }

    public double SceneX { get; init; }

    public double SceneY { get; init; }

    /// <summary>
    /// Weights at or below 0.0001 count as not flying.
    /// </summary>
    public bool Flies => Weight > 0.0001;

    public bool ZoomsScene =>
        SceneScale > 1.0001 && double.IsFinite(SceneScale) &&
        double.IsFinite(SceneX) && double.IsFinite(SceneY);

    public bool AtRest => !Flies && !ZoomsScene;
}
