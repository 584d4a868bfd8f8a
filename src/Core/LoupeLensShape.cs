namespace GaldaVio.Core;

/// <summary>
/// The outline of a loupe or glass lens.
/// </summary>
internal enum LoupeLensShape
{
    Circle,
    Round = Circle,
    Squircle,
    RoundedPebble,
    SoftBlob,
    Droplet,
    Bean,
    Diamond,
    Dimple,
    Flower,
    Computer,
    TearDrop
}
