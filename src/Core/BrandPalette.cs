/*
 * Extracts up to four brand colors from a logo. Raster files are decoded and shrunk, and their
 * mostly opaque pixels are clustered in Oklab. SVG files are scanned as text for hex and rgb()
 * colors, and each distinct color is weighted by how often it appears. Both paths end in Rank,
 * which merges near-duplicate centers and returns chromatic colors ordered by a score of share and
 * chroma, followed by at most one dark neutral ink. The result can be empty, for instance when
 * every pixel is transparent.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SkiaSharp;

namespace GaldaVio.Core;

internal static partial class BrandPalette
{
    /// <summary>
    /// Cap on the number of returned colors. Chromatic picks fill it first, so the ink is dropped
    /// when four chromatic colors qualify.
    /// </summary>
    public const int MaximumColors = 4;
    /// <summary>
    /// Longest side of the sampled bitmap: larger logos are scaled down to it, and smaller ones
    /// keep their size.
    /// </summary>
    private const int SampleLongSide = 128;
    /// <summary>
    /// A 4 MiB ceiling on SVG files, checked against the file length before the text is read.
    /// </summary>
    private const long MaximumSvgBytes = 4 * 1024 * 1024;

    /// <summary>
    /// Chooses the path by extension alone, case-insensitively: .svg goes to the text scan, and
    /// anything else must decode as a bitmap or InvalidDataException is thrown.
    /// </summary>
    public static IReadOnlyList<SKColor> FromLogoFile(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (string.Equals(Path.GetExtension(path), ".svg", StringComparison.OrdinalIgnoreCase))
        {
            var information = new FileInfo(path);
            if (information.Length > MaximumSvgBytes) throw new InvalidDataException("That SVG is too large.");
            return FromSvgText(File.ReadAllText(path));
        }

        using var bitmap = SKBitmap.Decode(path)
            ?? throw new InvalidDataException("That file is not a picture GaldaVio can read.");
        return FromBitmap(bitmap);
    }

    public static IReadOnlyList<SKColor> FromBitmap(SKBitmap source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Scale is capped at 1 so images never grow; for example, 512×256 gives 128/512 = 0.25 and
        // a 128×64 sample. Each side is kept at least 1 pixel.
        double scale = Math.Min(1, SampleLongSide / (double)Math.Max(source.Width, source.Height));
        var size = new SKImageInfo(
            Math.Max(1, (int)Math.Round(source.Width * scale)),
            Math.Max(1, (int)Math.Round(source.Height * scale)),
            SKColorType.Rgba8888,
            SKAlphaType.Unpremul);
        // Nearest-neighbour sampling copies existing pixels, so the resize itself adds no blended
        // in-between colors.
        using var sampled = source.Resize(size, new SKSamplingOptions(SKFilterMode.Nearest))
            ?? throw new InvalidDataException("The logo could not be read.");
        var samples = new List<Oklab>(size.Width * size.Height);
        foreach (var pixel in sampled.Pixels)
        {
            // Only pixels with alpha of at least 200 count, so transparent background and soft
            // edges are skipped.
            if (pixel.Alpha >= 200) samples.Add(Oklab.From(pixel));
        }

        return Rank(Cluster(samples));
    }

    public static IReadOnlyList<SKColor> FromSvgText(string svg)
    {
        var colors = new List<Oklab>();
        foreach (Match match in HexColor().Matches(svg))
        {
            string digits = match.Groups[1].Value;
            // Short hex is expanded by doubling each digit, so f0a becomes ff00aa.
            if (digits.Length == 3) digits = string.Concat(digits.Select(character => new string(character, 2)));
            if (SKColor.TryParse("#" + digits, out var color)) colors.Add(Oklab.From(color));
        }

        foreach (Match match in RgbColor().Matches(svg))
        {
            // A component above 255 fails byte parsing and drops the whole rgb() color.
            if (byte.TryParse(match.Groups[1].Value, out byte red)
                && byte.TryParse(match.Groups[2].Value, out byte green)
                && byte.TryParse(match.Groups[3].Value, out byte blue))
            {
                colors.Add(Oklab.From(new SKColor(red, green, blue)));
            }
        }

        // Colors are grouped by their rounded sRGB value. Each group's count becomes its weight,
        // and its center is derived again from that value.
        return Rank(colors.GroupBy(lab => lab.ToColor())
            .Select(group => (Oklab.From(group.Key), (double)group.Count()))
            .ToList());
    }

    /// <summary>
    /// Seeds up to eight centers by farthest-point selection, starting from the middle sample, then
    /// refines them with eight rounds of k-means. Seeding stops early once every sample lies within
    /// squared distance 0.0004 of a center, so a flat logo yields a single center. An empty input
    /// returns an empty list.
    /// </summary>
    private static List<(Oklab Center, double Weight)> Cluster(List<Oklab> samples)
    {
        if (samples.Count == 0) return [];
        var centers = new List<Oklab> { samples[samples.Count / 2] };
        while (centers.Count < 8)
        {
            Oklab farthest = samples[0];
            float farthestDistance = -1;
            foreach (Oklab sample in samples)
            {
                float distance = centers.Min(center => center.DistanceSquared(sample));
                if (distance > farthestDistance)
                {
                    farthestDistance = distance;
                    farthest = sample;
                }
            }

            if (farthestDistance < 0.0004f) break;
            centers.Add(farthest);
        }

        var assignments = new int[samples.Count];
        for (int iteration = 0; iteration < 8; iteration++)
        {
            var sumL = new double[centers.Count];
            var sumA = new double[centers.Count];
            var sumB = new double[centers.Count];
            var counts = new int[centers.Count];
            for (int index = 0; index < samples.Count; index++)
            {
                int nearest = 0;
                float best = float.MaxValue;
                for (int center = 0; center < centers.Count; center++)
                {
                    float distance = centers[center].DistanceSquared(samples[index]);
                    if (distance < best)
                    {
                        best = distance;
                        nearest = center;
                    }
                }

                assignments[index] = nearest;
                sumL[nearest] += samples[index].L;
                sumA[nearest] += samples[index].A;
                sumB[nearest] += samples[index].B;
                counts[nearest]++;
            }

            for (int center = 0; center < centers.Count; center++)
            {
                // A center left with no samples keeps its previous position instead of dividing by
                // zero.
                if (counts[center] > 0) centers[center] = new Oklab((float)(sumL[center] / counts[center]),
                    (float)(sumA[center] / counts[center]), (float)(sumB[center] / counts[center]));
            }
        }

        var weights = new double[centers.Count];
        // Weights come from the last assignment pass, made before the final center update; centers
        // with zero weight are dropped below.
        foreach (int assignment in assignments) weights[assignment]++;
        return centers.Select((center, index) => (center, weights[index]))
            .Where(item => item.Item2 > 0).ToList();
    }

    private static SKColor[] Rank(List<(Oklab Center, double Weight)> clusters)
    {
        double total = clusters.Sum(item => item.Weight);
        // No weight at all, including an empty cluster list, yields an empty array.
        if (total <= 0) return [];

        // Merge centers that quantization split apart before ranking.
        var merged = new List<(Oklab Center, double Weight)>();
        // Clusters are visited by descending weight, so a lighter cluster within squared distance
        // 0.006 folds into the heavier center, which keeps its position and gains the weight.
        foreach (var cluster in clusters.OrderByDescending(item => item.Weight))
        {
            int match = merged.FindIndex(item => item.Center.DistanceSquared(cluster.Center) < 0.006f);
            if (match >= 0) merged[match] = (merged[match].Center, merged[match].Weight + cluster.Weight);
            else merged.Add(cluster);
        }

        // A chromatic color needs at least a 1% share and is ordered by share × (0.35 + 6 ×
        // chroma). A cluster with 10% share at chroma 0.2 scores 0.155 and ranks ahead of one with
        // 20% share at chroma 0.05, which scores 0.13.
        var chromatic = merged
            .Where(item => item.Center.Chroma >= BrandArtPalette.NeutralChroma && item.Weight / total >= 0.01)
            .OrderByDescending(item => item.Weight / total * (0.35 + item.Center.Chroma * 6));
        // The ink is the single darkest neutral with lightness under 0.9 and at least a 3% share,
        // so near-white backgrounds do not qualify.
        var ink = merged
            .Where(item => item.Center.Chroma < BrandArtPalette.NeutralChroma && item.Center.L < 0.9f && item.Weight / total >= 0.03)
            .OrderBy(item => item.Center.L).Take(1);
        var picked = chromatic.Select(item => item.Center.ToColor())
            .Concat(ink.Select(item => item.Center.ToColor()))
            .Take(MaximumColors);
        return picked.ToArray();
    }

    /// <summary>
    /// The lookahead rejects runs of other lengths, such as four or eight hex digits, because
    /// neither branch may be followed by another hex digit.
    /// </summary>
    [GeneratedRegex(@"#([0-9a-fA-F]{6}|[0-9a-fA-F]{3})(?![0-9a-fA-F])")]
    private static partial Regex HexColor();

    /// <summary>
    /// Matches only integer, comma-separated rgb(); rgba() and percentages do not match.
    /// </summary>
    [GeneratedRegex(@"rgb\(\s*(\d{1,3})\s*,\s*(\d{1,3})\s*,\s*(\d{1,3})\s*\)")]
    private static partial Regex RgbColor();
}
