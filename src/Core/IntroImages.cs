using System.Collections.Concurrent;
using SkiaSharp;

namespace GaldaVio.Core;

/// <summary>
/// A picture that goes with an intro: from a file on the disk or from the base64 in the document.
/// PNG, JPEG, and WebP, decoded once and kept as a raster image (so every frame draws straight
/// from it), up to <see cref="MaximumBytes"/>. A file is remembered until it changes, so the stage
/// doesn't re-read it on every frame or repeat.
/// </summary>
internal static class IntroImages
{
    public const int MaximumBytes = 8 * 1024 * 1024;
    public const int MaximumSide = 4096;

    /// <summary>Far above what one show keeps; a bound, not a working set.</summary>
    private const int MaximumCached = 32;

    /// <summary>By path, last write time and size — so an edited file becomes a new picture, and a decoded one isn't kept forever.</summary>
    private static readonly ConcurrentDictionary<(string Path, DateTime WrittenAt, long Size), SKImage> Files = new();

    /// <summary>
    /// What the picture is, or null with <paramref name="error"/> saying what went wrong: the file
    /// the show names, or the base64 it carries (either plain or as a data URI).
    /// </summary>
    public static SKImage Load(string source, string data, out string error)
    {
        error = null;

        if (!string.IsNullOrWhiteSpace(data))
        {
            // A data URI keeps only what follows its first comma, and a data URI with no comma is
            // refused as bad base64. Data that doesn't start with "data:" is taken as plain
            // base64.
            var comma = data.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ? data.IndexOf(',') : -1;
            var encoded = comma < 0 ? data : data[(comma + 1)..];
            // Base64 takes 4 characters per 3 bytes, so 8 MB is 11184812 characters; the check is
            // done before decoding so nothing that large is allocated.
            if (encoded.Length > (MaximumBytes + 2) / 3 * 4)
            {
                error = $"data is larger than {MaximumBytes / (1024 * 1024)} MB.";
                return null;
            }

            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String(encoded.Trim());
            }
            catch (FormatException)
            {
                error = "data isn't valid base64.";
                return null;
            }

            return Decode(bytes, out error);
        }

        // Data wins when both data and a source are given; a source is read only when there's no
        // data.
        if (string.IsNullOrWhiteSpace(source))
        {
            error = "an image layer needs \"src\" (an absolute path to a PNG, JPEG or WebP) or \"data\" (base64).";
            return null;
        }

        if (!Path.IsPathFullyQualified(source))
        {
            error = $"src \"{source}\" must be an absolute path.";
            return null;
        }

        var file = new FileInfo(source);
        if (!file.Exists)
        {
            error = $"src \"{source}\" doesn't exist.";
            return null;
        }

        if (file.Length > MaximumBytes)
        {
            error = $"src is larger than {MaximumBytes / (1024 * 1024)} MB.";
            return null;
        }

        // Last write time and length are part of the key, so an edited file misses the cache and
        // is decoded again.
        var key = (file.FullName, file.LastWriteTimeUtc, file.Length);
        if (Files.TryGetValue(key, out var cached))
        {
            return cached;
        }

        var image = Decode(File.ReadAllBytes(file.FullName), out error);
        if (image is null)
        {
            return null;
        }

        // Clearing everything when full keeps the cache bounded with no bookkeeping; images that
        // are dropped aren't disposed here.
        if (Files.Count >= MaximumCached)
        {
            Files.Clear();
        }

        // If another thread added the same key first, its image is the one returned, and this one
        // is left undisposed.
        return Files.GetOrAdd(key, image);
    }

    private static SKImage Decode(byte[] bytes, out string error)
    {
        error = null;
        using var data = SKData.CreateCopy(bytes);

        // SKCodec declines formats it doesn't know; it also tells the dimensions without decoding.
        using var codec = SKCodec.Create(data);
        if (codec is null)
        {
            error = "the picture isn't a PNG, JPEG or WebP that can be read.";
            return null;
        }

        // The size is read from the header, so a small file that would unpack to a huge bitmap is
        // turned away before any pixels are decoded.
        if (codec.Info.Width > MaximumSide || codec.Info.Height > MaximumSide)
        {
            error = $"the picture is {codec.Info.Width}x{codec.Info.Height}; at most {MaximumSide} px a side.";
            return null;
        }

        // FromEncodedData holds the compressed form; the raster every frame draws from is made once, here.
        using var encoded = SKImage.FromEncodedData(data);
        var image = encoded?.ToRasterImage(true);
        if (image is null)
        {
            error = "the picture couldn't be decoded.";
        }

        return image;
    }
}
