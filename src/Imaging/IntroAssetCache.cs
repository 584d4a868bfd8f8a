using SkiaSharp;
using System.Runtime.CompilerServices;

namespace GaldaVio.Imaging;

// Intro reel assets are decoded once per process: the SKBitmaps are shared,
// immutable and read-only at draw time, so repeated looping export passes reuse
// the same decode rather than re-decoding the logo and case frames.
internal static class IntroAssetCache
{
    /// <summary>
    /// Keyed by array identity, not contents. An entry lives only as long as its byte[] does, and
    /// equal bytes in another array decode again.
    /// </summary>
    private static readonly ConditionalWeakTable<byte[], SKBitmap> Decoded = new();

    public static SKBitmap Decode(byte[] png)
    {
        if (png is null || png.Length <= 0)
        {
            return null;
        }

        // The fast path skips decoding. The race between two first callers is settled by GetValue
        // below.
        if (Decoded.TryGetValue(png, out var cached))
        {
            return cached;
        }

        var bitmap = SKBitmap.Decode(png);
        if (bitmap is null)
        {
            return null;
        }

        // Immutable so concurrent export passes can read it without copying.
        bitmap.SetImmutable();
        // If another thread stored its bitmap first, that one is returned. The bitmap decoded here
        // is then discarded without being disposed.
        return Decoded.GetValue(png, _ => bitmap);
    }

    private static readonly ConditionalWeakTable<byte[], VectorEntry> Vectors = new();

    // Parsed once per byte[] instance. A failed parse is cached as a null
    // result so a malformed logo does not re-extract and re-parse every frame
    // of a looping export.
    public static IntroVectorLogo DecodeVector(byte[] png)
    {
        if (png is null || png.Length <= 0)
        {
            return null;
        }

        // The SVG is extracted from the PNG bytes. Missing or unparseable SVG is wrapped as a null
        // Logo, so the failure itself is cached.
        return Vectors.GetValue(png, static bytes =>
        {
            var svg = IntroLogoFile.ExtractSvg(bytes);
            return new VectorEntry(svg is null ? null : IntroVectorLogo.Parse(svg, out _));
        }).Logo;
    }

    private sealed record VectorEntry(IntroVectorLogo Logo);

    // Same sharing guarantee for a case-frame image list, keyed on the list
    // instance, so each frame set is decoded once per process.
    private static readonly ConditionalWeakTable<IReadOnlyList<byte[]>, IReadOnlyList<SKBitmap>> DecodedLists = new();

    /// <summary>
    /// Returns null for a null or empty list. Entries that fail to decode are dropped, so indices
    /// in the result may not match the input list.
    /// </summary>
    public static IReadOnlyList<SKBitmap> DecodeAll(IReadOnlyList<byte[]> pngs)
        => pngs is not { Count: > 0 }
            ? null
            : DecodedLists.GetValue(
                pngs,
                static list => list.Select(Decode).OfType<SKBitmap>().ToArray());
}
