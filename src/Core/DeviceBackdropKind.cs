namespace GaldaVio.Core;

/// <summary>
/// What is painted behind a device frame.
/// </summary>
internal enum DeviceBackdropKind
{
    Transparent,
    Solid,
    Linear,
    Gradient = Linear,
    Radial,
    Spectrum,
    Image,
    Background,
    Canvas,
    Custom,
    FromUrl,
    Auto
}
