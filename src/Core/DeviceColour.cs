using SkiaSharp;

namespace GaldaVio.Core;

/// <summary>
/// One finish of a device; Swatch is the colour its picker chip shows.
/// </summary>
internal sealed record DeviceColour(string Id, string Name, SKColor Swatch);
