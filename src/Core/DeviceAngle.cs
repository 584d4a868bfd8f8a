/*
 * Immutable records pair an id, name and integer size with four corner points and a glare
 * rectangle. Light layers, holding a shadow rectangle and degree-and-step levels, are optional and
 * default to null.
 */
using System.Numerics;
using SkiaSharp;

namespace GaldaVio.Core;

internal sealed record DeviceAngle(
    string Id,
    string Name,
    int Width,
    int Height,
    Vector2 TopLeft,
    Vector2 TopRight,
    Vector2 BottomRight,
    Vector2 BottomLeft,
    SKRectI Glare,
    DeviceLightLayers? Light = null);

internal sealed record DeviceLightLayers(
    SKRect Shadow,
    IReadOnlyList<DeviceLightLevel> Levels);

internal sealed record DeviceLightLevel(int Degrees, int Step);
