/*
 * Cross-fades two equal-sized buffers of four-byte pixels into a destination buffer, using integer
 * weights on a 0–256 scale. Weights apply either per row or per column. BlendByWeights walks the
 * rows and checks for cancellation periodically. It groups neighbouring columns that share a
 * weight into runs, which MixSpan then copies or mixes. The class also holds thread-safe lazily
 * loaded typefaces and static caches for typefaces and subtitle layouts, each cache paired with a
 * lock object.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using GaldaVio.Core;
using SkiaSharp;
using SKRect = SkiaSharp.SKRect;

namespace GaldaVio.Imaging;

internal static partial class RecordingAuthoredPresentationRenderer
{
    private readonly record struct AnimationTransform(double Opacity, double OffsetX, double OffsetY, double Scale);
    private static readonly float[] LogoSpotlightGradientStops = [0f, 0.46f, 1f];
    private static readonly float[] LightLeakGradientStops = [0f, 0.24f, 0.58f, 1f];

    /// <summary>
    /// The weights array needs at least height entries in per-row mode and at least width entries
    /// in per-column mode. Only the first width*4 bytes of each stride-long row are written.
    /// </summary>
    private static void BlendByWeights(
        byte[] destination,
        byte[] outgoing,
        byte[] incoming,
        int width,
        int height,
        int stride,
        int[] weights,
        bool perColumn,
        CancellationToken cancellation)
    {
        var rowBytes = width * 4;
        for (var y = 0; y < height; y++)
        {
            // Cancellation is checked at rows 0, 32, 64 and so on, which limits the cost of the
            // check.
            if ((y & 31) == 0)
            {
                cancellation.ThrowIfCancellationRequested();
            }

            var offset = y * stride;
            var row = destination.AsSpan(offset, rowBytes);
            var from = outgoing.AsSpan(offset, rowBytes);
            var to = incoming.AsSpan(offset, rowBytes);
            if (!perColumn)
            {
                MixSpan(row, from, to, 0, width, weights[y]);
                continue;
            }

            // Equal weights are merged into runs, so weights [0,0,128,128,128] become
            // MixSpan(0,2,0), a straight copy of outgoing, and MixSpan(2,5,128), an even mix.
            var x = 0;
            while (x < width)
            {
                var weight = weights[x];
                var end = x + 1;
                while (end < width && weights[end] == weight)
                {
                    end++;
                }

                MixSpan(row, from, to, x, end, weight);
                x = end;
            }
        }
    }

    private static void MixSpan(Span<byte> target, ReadOnlySpan<byte> from, ReadOnlySpan<byte> to, int startPixel, int endPixel, int weight)
    {
        var start = startPixel * 4;
        var length = (endPixel - startPixel) * 4;
        // Weights at or past the ends of the scale skip the arithmetic and copy one source
        // directly.
        if (weight <= 0)
        {
            from.Slice(start, length).CopyTo(target[start..]);
            return;
        }

        if (weight >= 256)
        {
            to.Slice(start, length).CopyTo(target[start..]);
            return;
        }

        var inverse = 256 - weight;
        for (var index = start; index < start + length; index++)
        {
            // For example, from=200, to=100, weight=64 gives inverse 192 and (38400+6400)>>8 =
            // 175. The sum never exceeds 255*256, so the shift always fits in a byte.
            target[index] = (byte)((from[index] * inverse + to[index] * weight) >> 8);
        }
    }

    private sealed record WrappedLine(IReadOnlyList<string> Words, float Width, float SpaceWidth);
    /// <summary>
    /// ExecutionAndPublication runs the loader at most once, even when several threads ask for it
    /// at the same time.
    /// </summary>
    private static readonly Lazy<SKTypeface> PresentationTypeface = new(
        LoadPresentationTypeface,
        LazyThreadSafetyMode.ExecutionAndPublication);
    private static readonly object TypefaceCacheGate = new();
    /// <summary>
    /// Keys are compared case-insensitively.
    /// </summary>
    private static readonly Dictionary<string, SKTypeface> LocalTypefaceCache =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly Lazy<SKTypeface> SubtitleBoldTypeface = new(
        () => LoadBundledTypeface("Inter-Bold.ttf"),
        LazyThreadSafetyMode.ExecutionAndPublication);
    private static readonly object SubtitleLayoutGate = new();
    private static readonly Dictionary<SubtitleLayoutKey, SubtitleLayout> SubtitleLayouts = [];
    private static readonly byte[] LinearRoundTrip = CreateLinearRoundTrip();
    /// <summary>
    /// The int -1 sets every bit of the fourth lane, so a bitwise AND with this mask keeps only
    /// that lane.
    /// </summary>
    private static readonly Vector128<float> AlphaLaneMask =
        Vector128.AsSingle(Vector128.Create(0, 0, 0, -1));
    private readonly record struct IntroWordLayout(
        int Sequence,
        string Text,
        float X,
        float Baseline,
        float Width,
        float Top,
        float Bottom);

    private readonly partial record struct SubtitleLayoutKey(
        int Width,
        int Height,
        Guid CueId,
        long Start,
        long End,
        string Text,
        IReadOnlyList<RecordingSubtitleWord> Words,
        string StylePresetId,
        string FontFamily,
        int SizePercent,
        uint TextBgra,
        uint BoxBgra,
        uint HighlightBgra,
        string HighlightMode,
        string Anchor,
        double OffsetY,
        double SafeMarginPercent,
        int MaxLines,
        int MaxCharsPerLine);
}
