namespace GaldaVio.Core;

/// <summary>
/// A point in physical pixels on the combined desktop.
/// </summary>
internal readonly record struct DesktopPhysicalPoint(int X, int Y);
