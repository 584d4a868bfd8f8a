using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Imaging;

internal static partial class TextEffectRenderer
{
    /// <summary>
    /// The picture a fill texture id names (one of the bundled backgrounds), decoded once and kept
    /// for the process; null for no id or a picture that is missing or does not decode, which is
    /// looked up again next time.
    /// </summary>
    private static SKImage? GetTexture(string? id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        lock (Textures)
        {
            if (Textures.TryGetValue(id, out var cached)) return cached;
        }

        if (BuiltInBackgrounds.TryGetImageBytes(id) is not { Length: > 0 } bytes) return null;
        using var data = SKData.CreateCopy(bytes);
        if (SKImage.FromEncodedData(data) is not { } image) return null;
        lock (Textures)
        {
            if (Textures.TryGetValue(id, out var raced))
            {
                image.Dispose();
                return raced;
            }

            Textures[id] = image;
            return image;
        }
    }
}
