using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Automation;

/// <summary>
/// Finds a small picture (an icon a walkthrough recorded) on a capture. Both are compared as edge
/// maps, so a changed background or theme tint matters less than the shape, with normalised
/// cross-correlation: first on a reduced copy over the whole capture, then at full size around
/// the best places.
/// </summary>
internal static class ImageTemplate
{
    /// <summary>A single-channel picture, values 0..255.</summary>
    internal sealed class Grey(int width, int height, float[] values)
    {
        public int Width { get; } = width;

        public int Height { get; } = height;

        public float[] Values { get; } = values;

        public float this[int x, int y] => Values[y * Width + x];

        /// <summary>The Sobel gradient magnitude of every pixel; the border is copied from its neighbour.</summary>
        public Grey Edges()
        {
            var edges = new float[Values.Length];
            for (var y = 0; y < Height; y++)
            {
                for (var x = 0; x < Width; x++)
                {
                    int left = Math.Max(0, x - 1), right = Math.Min(Width - 1, x + 1);
                    int up = Math.Max(0, y - 1), down = Math.Min(Height - 1, y + 1);
                    var gx = this[right, up] + 2 * this[right, y] + this[right, down] - this[left, up] - 2 * this[left, y] - this[left, down];
                    var gy = this[left, down] + 2 * this[x, down] + this[right, down] - this[left, up] - 2 * this[x, up] - this[right, up];
                    edges[y * Width + x] = MathF.Min(255f, MathF.Sqrt(gx * gx + gy * gy) / 4f);
                }
            }

            return new Grey(Width, Height, edges);
        }

        /// <summary>A copy reduced by a whole factor, each pixel the mean of its block.</summary>
        public Grey Reduce(int factor)
        {
            if (factor <= 1)
            {
                return this;
            }

            int width = Width / factor, height = Height / factor;
            var reduced = new float[width * height];
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    float sum = 0;
                    for (var dy = 0; dy < factor; dy++)
                    {
                        for (var dx = 0; dx < factor; dx++)
                        {
                            sum += this[x * factor + dx, y * factor + dy];
                        }
                    }

                    reduced[y * width + x] = sum / (factor * factor);
                }
            }

            return new Grey(width, height, reduced);
        }
    }

    /// <summary>Reads a picture file; a file that is not a picture throws ArgumentException.</summary>
    public static Grey Load(string path)
    {
        using var bitmap = SKBitmap.Decode(path) ?? throw new ArgumentException("The file is not a picture.", nameof(path));
        using var bgra = bitmap.ColorType == SKColorType.Bgra8888 ? bitmap.Copy() : bitmap.Copy(SKColorType.Bgra8888);
        return FromBgra(bgra.Bytes, bgra.Width, bgra.Height, bgra.RowBytes);
    }

    public static Grey FromFrame(AcquiredFrame frame) => FromBgra(frame.BgraPixels.ToArray(), frame.Width, frame.Height, frame.Width * 4);

    /// <summary>
    /// Where the picture shows on the capture, best first: the top-left corners whose score (-1
    /// to 1) reaches the threshold, at most count of them, none closer to a better one than half
    /// the picture's size.
    /// </summary>
    public static IReadOnlyList<(int x, int y, double score)> Find(Grey capture, Grey picture, double threshold, int count)
    {
        if (picture.Width < 2 || picture.Height < 2 || picture.Width > capture.Width || picture.Height > capture.Height)
        {
            return [];
        }

        var factor = Math.Min(picture.Width, picture.Height) >= 24 ? 4 : Math.Min(picture.Width, picture.Height) >= 12 ? 2 : 1;
        var coarseCapture = capture.Reduce(factor);
        var coarsePicture = picture.Reduce(factor);
        var candidates = Scores(coarseCapture, coarsePicture, 0, 0, coarseCapture.Width - coarsePicture.Width, coarseCapture.Height - coarsePicture.Height)
            .Where(found => found.score >= threshold - 0.2)
            .OrderByDescending(found => found.score)
            .Take(64)
            .ToArray();
        var refined = new List<(int x, int y, double score)>();
        foreach (var (cx, cy, _) in candidates)
        {
            var best = Scores(
                    capture, picture,
                    Math.Max(0, cx * factor - factor), Math.Max(0, cy * factor - factor),
                    Math.Min(capture.Width - picture.Width, cx * factor + factor), Math.Min(capture.Height - picture.Height, cy * factor + factor))
                .MaxBy(found => found.score);
            if (best.score >= threshold)
            {
                refined.Add(best);
            }
        }

        var kept = new List<(int x, int y, double score)>();
        foreach (var found in refined.OrderByDescending(found => found.score))
        {
            if (kept.All(other => Math.Abs(other.x - found.x) > picture.Width / 2 || Math.Abs(other.y - found.y) > picture.Height / 2))
            {
                kept.Add(found);
                if (kept.Count == count)
                {
                    break;
                }
            }
        }

        return kept;
    }

    /// <summary>The correlation of the picture with the capture at every corner in the range, inclusive.</summary>
    private static IEnumerable<(int x, int y, double score)> Scores(Grey capture, Grey picture, int left, int top, int right, int bottom)
    {
        var n = picture.Width * picture.Height;
        double mean = picture.Values.Average();
        var centred = picture.Values.Select(value => value - mean).ToArray();
        var spread = Math.Sqrt(centred.Sum(value => value * value));
        if (spread < 1e-6)
        {
            yield break;
        }

        for (var y = top; y <= bottom; y++)
        {
            for (var x = left; x <= right; x++)
            {
                double sum = 0, squares = 0, cross = 0;
                for (var py = 0; py < picture.Height; py++)
                {
                    var row = (y + py) * capture.Width + x;
                    var pictureRow = py * picture.Width;
                    for (var px = 0; px < picture.Width; px++)
                    {
                        double value = capture.Values[row + px];
                        sum += value;
                        squares += value * value;
                        cross += value * centred[pictureRow + px];
                    }
                }

                var variance = squares - sum * sum / n;
                yield return (x, y, variance < 1e-6 ? 0 : cross / (Math.Sqrt(variance) * spread));
            }
        }
    }

    private static Grey FromBgra(byte[] pixels, int width, int height, int stride)
    {
        var values = new float[width * height];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var offset = y * stride + x * 4;
                values[y * width + x] = 0.114f * pixels[offset] + 0.587f * pixels[offset + 1] + 0.299f * pixels[offset + 2];
            }
        }

        return new Grey(width, height, values);
    }
}
