/*
 * Serves the app's bundled backdrop pictures from a fixed catalogue, reading them from embedded
 * assembly resources under the "Backgrounds." prefix. Every lookup goes through Find, which gates
 * both the full-size path and the thumbnail path. Full-size bytes are cached per id behind a lock,
 * so a picture is read from the assembly once. Thumbnails are read and decoded again on each call.
 * Resolve puts the cached bytes into a canvas style, or clears the built-in reference when the
 * picture can't be loaded.
 */
using SkiaSharp;
using System.Collections.Concurrent;
using System.Reflection;

namespace GaldaVio.Core;

/// <summary>One of GaldaVio's built-in backdrop pictures, bundled with the app.</summary>
/// <param name="Id">The stable identifier of the picture.</param>
/// <param name="Name">What a person sees on the card.</param>
/// <param name="Description">A few words on the picture.</param>
internal sealed record BuiltInBackground(string Id, string Name, string Description);

internal static class BuiltInBackgrounds
{
    /// <summary>
    /// Each Id is also the resource file stem: "brinolor-01" maps to "brinolor-01.jpg" for the full
    /// picture and to "brinolor-01-thumb.jpg" for its thumbnail.
    /// </summary>
    public static IReadOnlyList<BuiltInBackground> All { get; } =
    [
        new("brinolor-01", "Citrus Mist", "Warm cream with an orange ribbon"),
        new("brinolor-02", "Glacier Blue", "Soft sky and ice blues"),
        new("brinolor-03", "Violet Haze", "Deep purple gradient glow"),
        new("brinolor-04", "Aurora Bloom", "Green, orange and violet blend"),
        new("brinolor-05", "Canyon Teal", "Teal waves under a rust sky"),
        new("brinolor-06", "Peach Ember", "Peach cream with red heat"),
        new("brinolor-07", "Ink and Cream", "Black and cream contrast"),
        new("brinolor-08", "Cobalt Drift", "Electric blue and cyan"),
        new("brinolor-09", "Golden Hour", "Sunlit yellow silk"),
        new("brinolor-10", "Crimson Silk", "Rich red fading to blush")
    ];

    private static readonly object Gate = new();
    /// <summary>
    /// Keys are compared ordinally, and entries are added but never removed. A picture is cached
    /// only when its resource was found, so a missing one is looked up again on the next call.
    /// </summary>
    private static readonly Dictionary<string, byte[]> FullCache = new(StringComparer.Ordinal);

    public static BuiltInBackground? Find(string? id)
    {
        // Null, empty or over-64-character ids return null before the catalogue is scanned;
        // matching is exact and case-sensitive.
        if (string.IsNullOrEmpty(id) || id.Length > 64)
        {
            return null;
        }
        return All.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.Ordinal));
    }

    public static byte[]? TryGetImageBytes(string? id)
    {
        var entry = Find(id);
        if (entry is null)
        {
            return null;
        }

        lock (Gate)
        {
            if (FullCache.TryGetValue(entry.Id, out var cached))
            {
                return cached;
            }

            var bytes = ReadResource(entry.Id + ".jpg");
            if (bytes is not null)
            {
                FullCache[entry.Id] = bytes;
            }
            return bytes;
        }
    }

    public static SKBitmap? DecodeThumbnail(string? id, int width, int height)
    {
        var entry = Find(id);
        if (entry is null || width <= 0 || height <= 0)
        {
            return null;
        }

        var bytes = ReadResource(entry.Id + "-thumb.jpg");
        if (bytes is null)
        {
            return null;
        }

        using var source = SKBitmap.Decode(bytes);
        if (source is null)
        {
            return null;
        }

        var result = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(result);
        // Cover fit: the larger ratio fills the whole target, and the overflow is centred and
        // cropped. For a 400x400 source into 200x100, scale is max(0.5, 0.25) = 0.5, so it draws
        // 200x200 from (0, -50) to (200, 150) and cuts 50 pixels off the top and the bottom.
        var scale = MathF.Max(width / (float)source.Width, height / (float)source.Height);
        var drawWidth = source.Width * scale;
        var drawHeight = source.Height * scale;
        using var paint = new SKPaint { IsAntialias = true };
        canvas.DrawBitmap(source, new SKRect((width - drawWidth) / 2f, (height - drawHeight) / 2f, (width + drawWidth) / 2f, (height + drawHeight) / 2f), new SKSamplingOptions(SKCubicResampler.Mitchell), paint);
        return result;
    }

    public static CanvasVisualStyle Resolve(CanvasVisualStyle style)
    {
        if (string.IsNullOrEmpty(style.BackgroundBuiltInId))
        {
            return style;
        }

        var bytes = TryGetImageBytes(style.BackgroundBuiltInId);
        // A failed load strips the built-in id and empties the image, so the style refers to
        // nothing. A successful load also clears the asset entry name, so the built-in bytes take
        // its place.
        return bytes is null
            ? style with { BackgroundBuiltInId = null, BackgroundImagePng = [] }
            : style with { BackgroundImagePng = bytes, BackgroundImageAssetEntryName = null };
    }

    private static byte[]? ReadResource(string name)
    {
        using var stream = typeof(BuiltInBackgrounds).Assembly.GetManifestResourceStream("Backgrounds." + name);
        if (stream is null)
        {
            return null;
        }

        // The buffer is sized from the stream length, and the whole resource is read in one go.
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }
}
