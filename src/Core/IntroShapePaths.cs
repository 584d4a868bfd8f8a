using System.Collections.Concurrent;
using SkiaSharp;

namespace GaldaVio.Core;

/// <summary>SVG path data ("d" shape value) parsing for the path layer, cached by source so
/// the layer repaints per frame only. Null when the data is oversized or isn't valid path data.</summary>
internal static class IntroShapePaths
{
    public const int MaximumLength = 20000;
    private const int MaximumCached = 64;

    private static readonly ConcurrentDictionary<string, SKPath?> Cache = new(StringComparer.Ordinal);

    /// <summary>The problem with the given path data, or null when it parses into a path that
    /// draws something.</summary>
    public static string? Check(string? data)
    {
        if (string.IsNullOrWhiteSpace(data)) return "a path shape needs \"d\": SVG path data such as \"M0 0 L100 0 L50 80 Z\".";
        if (data.Length > MaximumLength) return $"path data is longer than {MaximumLength} characters.";
        var path = Get(data);
        return path is null || path.IsEmpty ? "isn't valid SVG path data (or draws nothing)." : null;
    }

    public static SKPath? Get(string data)
    {
        // A data string that failed to parse is never cached, so it is reparsed on every call.
        if (Cache.TryGetValue(data, out var cached)) return cached;

        SKPath? parsed = null;
        // Oversized data is refused here too, so callers skipping Check still can't parse huge
        // strings.
        if (data.Length <= MaximumLength) parsed = SKPath.ParseSvgPathData(data);
        if (parsed is null) return null;

        // Rather than evicting, the whole cache is dropped once it reaches 64 entries. Concurrent
        // callers may briefly exceed the cap.
        if (Cache.Count >= MaximumCached) Cache.Clear();
        // Under a race, GetOrAdd returns whichever parse was stored first.
        return Cache.GetOrAdd(data, parsed);
    }
}
