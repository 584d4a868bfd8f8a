using Vortice.DirectWrite;
using SharpGen.Runtime;

namespace GaldaVio.Windows;

/// <summary>
/// A cut a font family really offers: its weight and whether it is italic.
/// </summary>
internal readonly record struct TextFontFace(int Weight, bool Italic)
{
    /// <summary>The display name of this cut.</summary>
    public string Label => TextFontFaces.Name(Weight, Italic);
}

internal static class TextFontFaces
{
    private static readonly object Gate = new();
    private static readonly object CollectionGate = new();
    private static readonly Dictionary<string, Task<TextFontFace[]>> Families = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, bool> Symbols = new(StringComparer.OrdinalIgnoreCase);
    private static readonly TextFontFace[] Fallback =
    [
        new(400, false), new(400, true), new(700, false), new(700, true)
    ];

    private static IDWriteFactory? _factory;
    private static IDWriteFontCollection? _collection;

    /// <summary>The family's own cuts, sorted by weight then slant. Off the calling thread.</summary>
    public static Task<TextFontFace[]> Load(string family)
    {
        lock (Gate)
        {
            // A faulted or cancelled task is not reused, so a later call retries the enumeration.
            if (Families.TryGetValue(family, out var cached) && cached is { IsFaulted: false, IsCanceled: false })
                return cached;
            cached = Task.Run(() => Enumerate(family));
            Families[family] = cached;
            return cached;
        }
    }

    /// <summary>The face a bold/italic pair is asking for, drawn for real.</summary>
    public static TextFontFace Nearest(IReadOnlyList<TextFontFace> faces, int weight, bool italic)
    {
        // With no faces to choose from, the request is returned unchanged.
        if (faces.Count == 0) return new TextFontFace(weight, italic);
        // Prefer the asked slant, but fall back to either rather than no match at all.
        var sameSlant = faces.Any(face => face.Italic == italic)
            ? faces.Where(face => face.Italic == italic)
            : faces;
        // Closest weight wins; on a tie the heavier is taken, e.g. 500 with 400 and 600 available
        // gives 600.
        return sameSlant.OrderBy(face => Math.Abs(face.Weight - weight))
            .ThenByDescending(face => face.Weight)
            .First();
    }

    /// <summary>The name for a weight and slant.</summary>
    public static string Name(int weight, bool italic)
    {
        // Boundaries are midpoints between the standard weights, so any 1-999 weight maps to one
        // name.
        string name = weight switch
        {
            <= 150 => "Thin",
            <= 250 => "ExtraLight",
            <= 325 => "Light",
            <= 375 => "SemiLight",
            <= 450 => "Regular",
            <= 550 => "Medium",
            <= 650 => "SemiBold",
            <= 750 => "Bold",
            <= 850 => "ExtraBold",
            <= 925 => "Black",
            _ => "ExtraBlack",
        };
        // A regular italic is just "Italic", not "Regular Italic".
        return italic ? name == "Regular" ? "Italic" : name + " Italic" : name;
    }

    // A symbol font maps its glyphs to codepoints that mean nothing as text. Read once per
    // family from the font's own IsSymbolFont flag.
    public static bool IsSymbol(string family)
    {
        // Called from the render path. The collection lock can be held while it builds the
        // shared collection, so a miss must not wait behind that build.
        if (!Monitor.TryEnter(CollectionGate)) return false;
        try
        {
            var collection = _collection;
            // Before any Load has built the collection, every family reads as not a symbol font.
            if (collection is null) return false;
            if (Symbols.TryGetValue(family, out bool cached)) return cached;
            bool isSymbol = false;
            if (collection.FindFamilyName(family, out uint index))
            {
                using var fontFamily = collection.GetFontFamily(index);
                if (fontFamily.FontCount > 0)
                {
                    using var font = fontFamily.GetFont(0);
                    isSymbol = font.IsSymbolFont;
                }
            }
            // Missing families are cached as false too, so each name is looked up once.
            Symbols[family] = isSymbol;
            return isSymbol;
        }
        catch (SharpGenException)
        {
            return false;
        }
        finally
        {
            Monitor.Exit(CollectionGate);
        }
    }

    private static TextFontFace[] Enumerate(string familyName)
    {
        var real = new HashSet<TextFontFace>();
        var inclusive = new HashSet<TextFontFace>();
        HashSet<TextFontFace> faces;
        try
        {
            // The factory and collection are built once and shared with IsSymbol; this lock also
            // serialises use of the collection.
            lock (CollectionGate)
            {
                _factory ??= DWrite.DWriteCreateFactory<IDWriteFactory>();
                _collection ??= GaldaVio.Imaging.AnnotationNativeRenderResources.CreateFontCollection(_factory);
                if (_collection.FindFamilyName(familyName, out uint index))
                {
                    using var family = _collection.GetFontFamily(index);
                    for (uint i = 0; i < family.FontCount; i++)
                    {
                        using var font = family.GetFont(i);
                        // A simulated cut is not one the family really draws.
                        if (font.Simulations != FontSimulations.None) continue;
                        // Any non-normal style, oblique included, counts as italic. Weight is
                        // clamped into the 1-999 range Name expects.
                        var face = new TextFontFace(Math.Clamp((int)font.Weight, 1, 999), font.Style != Vortice.DirectWrite.FontStyle.Normal);
                        inclusive.Add(face);
                        // Only normal-width cuts go in the list when the family has any.
                        if (font.Stretch == FontStretch.Normal) real.Add(face);
                    }
                }
            }
        }
        catch (SharpGenException exception)
        {
            // A failure leaves the sets as far as they got; an empty result falls to the standard
            // four cuts below.
            UiWorkJournal.Report("text-font-faces", exception);
        }
        // Normal-width cuts first, then every real cut, then regular, italic, bold and bold
        // italic, so the list is never empty.
        faces = real.Count > 0 ? real : (inclusive.Count > 0 ? inclusive : new HashSet<TextFontFace>(Fallback));
        var result = new List<TextFontFace>();
        result.AddRange(faces.OrderBy(face => face.Weight).ThenBy(face => face.Italic));
        return result.ToArray();
    }
}
