using System.Numerics;
using SkiaSharp;

namespace GaldaVio.Core;

/// <summary>
/// The screen outline shared by every angle of a device, in fractions of the screen: the corner
/// radii at the top, the notch outline, the corner radii at the bottom and the camera island.
/// </summary>
internal sealed record DevicePanel(
    float CornerX,
    float CornerY,
    IReadOnlyList<Vector2> Notch,
    float BottomCornerX,
    float BottomCornerY,
    SKRect? Island = null)
{
    /// <summary>
    /// True when the screen has a notch or a camera island cut out of it.
    /// </summary>
    public bool HasCutout => Notch.Count > 0 || Island is not null;
}
