/*
 * Renders and caches pairs of 1280x720 brand-art images, keyed by style, seed, color mode, tone
 * and colors, in a most-recently-used list capped at six entries. Get builds the key and searches
 * the list under one lock. A hit is moved to the front; a miss renders two takes through Render
 * and is added first.
 */
using System.Globalization;
using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Imaging;

/// <summary>
/// Caches the two takes of brand art rendered for the most recent styles, colors, seeds and tones.
/// </summary>
internal static class IntroBrandArtTakes
{
    private const int MaximumEntries = 6;
    private static readonly object Gate = new();
    private static readonly LinkedList<(string Key, SKImage A, SKImage B)> Entries = [];

    public static (SKImage A, SKImage B) Get(BrandArtStyle style, IReadOnlyList<SKColor> colors, int seed,
        bool asGiven, BrandArtTone tone = BrandArtTone.Auto)
    {
        // Each color becomes eight hex digits, so 0xFF112233 gives "ff112233". The same colors in
        // the same order give the same key.
        string key = string.Join('|',
            style,
            seed.ToString(CultureInfo.InvariantCulture),
            asGiven ? "given" : "logo",
            tone,
            string.Join(',', colors.Select(color => ((uint)color).ToString("x8", CultureInfo.InvariantCulture))));

        // Rendering also runs inside the lock, so concurrent callers with one key render only
        // once.
        lock (Gate)
        {
            for (LinkedListNode<(string Key, SKImage A, SKImage B)>? entry = Entries.First; entry is not null;
                 entry = entry.Next)
            {
                if (entry.Value.Key == key)
                {
                    Entries.Remove(entry);
                    // Moving a hit to the front means trimming from the end drops the least
                    // recently used entry.
                    Entries.AddFirst(entry);
                    return (entry.Value.A, entry.Value.B);
                }
            }

            SKImage a = Render(style, colors, seed, asGiven, tone);
            // The second take uses the next seed, so it differs from the first but can be made
            // again.
            SKImage b = Render(style, colors, seed + 1, asGiven, tone);
            Entries.AddFirst((key, a, b));
            while (Entries.Count > MaximumEntries)
            {
                Entries.RemoveLast();
            }

            return (a, b);
        }
    }

    private static SKImage Render(BrandArtStyle style, IReadOnlyList<SKColor> colors, int seed,
        bool asGiven, BrandArtTone tone)
    {
        using SKBitmap bitmap = BrandArt.Render(style, colors, seed, 1280, 720, true, asGiven, tone);
        return SKImage.FromBitmap(bitmap)
             ?? throw new InvalidOperationException("The brand art could not be made.");
    }
}
