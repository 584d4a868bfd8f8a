/*
 * Pairs the static tilt settings with the motion settings, adds a zoom target and a size factor
 * bounded to 0.25–3, and yields a normalized copy of the whole set.
 */
using System;
using System.Text.Json.Serialization;

namespace GaldaVio.Core;

internal sealed record Tilt3DVideoSettings(Tilt3DSettings Base, Tilt3DMotionSettings Motion)
{
    public const double MinimumSize = 0.25;
    public const double MaximumSize = 3d;

    public static Tilt3DVideoSettings Off { get; } = new(
        Tilt3DSettings.Off,
        new Tilt3DMotionSettings());

    public Tilt3DZoomTarget ZoomTarget { get; init; }

    public double Size { get; init; } = 1d;

    public bool Enabled => Base.Enabled;

    /// <summary>
    /// CanvasZoom is derived from Enabled and ZoomTarget, so it is left out of serialized output.
    /// </summary>
    [JsonIgnore]
    public bool CanvasZoom => Enabled && ZoomTarget == Tilt3DZoomTarget.Canvas;

    /// <summary>
    /// A null Motion becomes default motion settings before normalizing, and an undefined
    /// ZoomTarget, such as one cast from an out-of-range integer, falls back to the enum default.
    /// </summary>
    public Tilt3DVideoSettings Normalize()
        => new(Base.Normalize(), (Motion ?? new Tilt3DMotionSettings()).Normalize())
        {
            ZoomTarget = Enum.IsDefined(ZoomTarget) ? ZoomTarget : default,
            Size = Tilt3DSettings.Clamp(Size, MinimumSize, MaximumSize, fallback: 1d),
        };
}
