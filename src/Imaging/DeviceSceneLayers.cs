using System.Numerics;
using SkiaSharp;

namespace GaldaVio.Imaging;

/// <summary>Picture and screen-region masks with their frame geometry.</summary>
internal sealed record DeviceSceneLayers(
    int Width, int Height,
    byte[] Body, SKRectI BodyBounds,
    byte[] Over, SKRectI OverBounds,
    Vector2[][] Outline, SKRect ScreenBounds,
    Matrix4x4 PictureToFrame)
{
    /// <summary>
    /// Optional finer-resolution copy of the masks; null means only the base-resolution Body and
    /// Over exist.
    /// </summary>
    public DeviceFineLayers? Fine { get; init; }
}

/// <summary>Finer-resolution masks with their scale factors.</summary>
internal sealed record DeviceFineLayers(
    float ScaleX, float ScaleY,
    byte[] Body, SKRectI BodyBounds,
    byte[] Over, SKRectI OverBounds);
