namespace GaldaVio.Core;

/// <summary>
/// Whether an annotation casts its own shadow under 3D tilt; Auto follows the scene.
/// </summary>
internal enum Tilt3DObjectShadowMode
{
    Auto,
    Inherit = Auto,
    Off,
    Disabled = Off,
    On,
    Soft,
    Medium,
    Long
}
