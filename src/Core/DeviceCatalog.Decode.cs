using SkiaSharp;

namespace GaldaVio.Core;

internal static partial class DeviceCatalog
{
    /// <summary>
    /// A texture resource decoded at full size into straight BGRA bytes (no premultiplication, so
    /// the channels of a normal map keep their values); null when the resource is missing or does
    /// not decode.
    /// </summary>
    private static NormalMap? DecodeBgra(string resource)
    {
        var bytes = ReadResource(resource);
        if (bytes is null)
            return null;
        using var decoded = SKBitmap.Decode(bytes);
        if (decoded is null)
            return null;
        var info = new SKImageInfo(decoded.Width, decoded.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        using var bitmap = new SKBitmap(info);
        if (!decoded.CopyTo(bitmap, SKColorType.Bgra8888) && !decoded.ExtractSubset(bitmap, new SKRectI(0, 0, decoded.Width, decoded.Height)))
            return null;
        return new NormalMap(bitmap.Bytes, bitmap.Width, bitmap.Height);
    }
}
