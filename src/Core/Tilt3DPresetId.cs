namespace GaldaVio.Core;

/// <summary>
/// The named 3D tilt looks; Off is the neutral default and Custom marks hand-set angles.
/// </summary>
internal enum Tilt3DPresetId
{
    Off,
    Custom,
    Subtle,
    Hero,
    Dramatic,
    Float,
    Floating = Float,
    LowAngle,
    TiltUp,
    SideLeft,
    SideRight,
    IsoLeft,
    IsometricLeft = IsoLeft,
    IsoRight,
    IsometricRight = IsoRight,
    CinematicTiltSettle,
    CinematicTiltSettleOpposite,
    Interactive
}
