namespace GaldaVio.Core;

/// <summary>
/// One point on the virtual desktop in physical (unscaled) pixels.
/// </summary>
internal readonly record struct DesktopPhysicalPoint(int X, int Y);
