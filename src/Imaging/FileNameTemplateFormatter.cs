using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using GaldaVio.Core;

namespace GaldaVio.Imaging;

/// <summary>
/// Expands the file name template of an export recipe into a file name with the format's
/// extension. Tokens are matched without regard to case; text that is not a token stays as typed.
/// </summary>
internal static class FileNameTemplateFormatter
{
    public static IReadOnlyList<string> SupportedTokens { get; } =
    [
        "{yyyyMMdd}", "{HHmmss}", "{width}", "{height}", "{scaleSuffix}", "{exportScaleSuffix}",
        "{app}", "{title}", "{n}"
    ];

    private static readonly Regex TokenPattern = new(@"\{[^{}]*\}", RegexOptions.CultureInvariant);

    /// <summary>
    /// The name for a capture. With a folder, {n} takes the first number from 001 up whose
    /// file is not there yet; without one it is 001.
    /// </summary>
    public static string CreateSuggestedFileName(AcquiredFrame frame, ExportRecipe recipe, DateTime now, string? directory = null)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(recipe);
        return Create(recipe, frame.Width, frame.Height, frame.CaptureScaleMetadata,
            frame.Window?.ProcessName, frame.Window?.Title, now, directory);
    }

    /// <summary>The name an example capture of the given size and display scale would get.</summary>
    public static string CreatePreviewFileName(ExportRecipe recipe, int width, int height, string captureScale, DateTime now)
    {
        ArgumentNullException.ThrowIfNull(recipe);
        return Create(recipe, width, height, captureScale, null, null, now, null);
    }

    /// <summary>Each distinct {token} of the template that is not a supported one, in order.</summary>
    public static IReadOnlyList<string> FindUnknownTokens(string? template)
    {
        if (string.IsNullOrEmpty(template))
            return Array.Empty<string>();
        return TokenPattern.Matches(template)
            .Select(match => match.Value)
            .Where(token => !SupportedTokens.Contains(token, StringComparer.OrdinalIgnoreCase))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    private static string Create(ExportRecipe recipe, int width, int height, string? captureScale,
        string? app, string? title, DateTime now, string? directory)
    {
        var normalized = recipe.Normalize();
        var extension = ExportEncoder.GetExtension(normalized.Format);
        string Name(int number) =>
            Sanitize(Expand(normalized, width, height, captureScale, app, title, now, number)) + extension;

        var usesNumber = TokenPattern.Matches(normalized.FileNameTemplate)
            .Any(match => string.Equals(match.Value, "{n}", StringComparison.OrdinalIgnoreCase));
        if (!usesNumber || string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            return Name(1);

        for (var number = 1; number < 100_000; number++)
        {
            var candidate = Name(number);
            if (!File.Exists(Path.Combine(directory, candidate)))
                return candidate;
        }

        return Name(100_000);
    }

    private static string Expand(ExportRecipe recipe, int width, int height, string? captureScale,
        string? app, string? title, DateTime now, int number) =>
        TokenPattern.Replace(recipe.FileNameTemplate, match => match.Value.ToLowerInvariant() switch
        {
            "{yyyymmdd}" => now.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
            "{hhmmss}" => now.ToString("HHmmss", CultureInfo.InvariantCulture),
            "{width}" => width.ToString(CultureInfo.InvariantCulture),
            "{height}" => height.ToString(CultureInfo.InvariantCulture),
            "{scalesuffix}" => ScaleSuffix(recipe.CaptureScaleSuffixPolicy, captureScale),
            "{exportscalesuffix}" => recipe.Scale == ExportScale.OneX ? string.Empty : $"@{recipe.ScaleFactor}x",
            "{app}" => app ?? string.Empty,
            "{title}" => title ?? string.Empty,
            "{n}" => number.ToString("000", CultureInfo.InvariantCulture),
            _ => match.Value
        });

    /// <summary>"_1.25x" for a 1.25 capture scale; a 1x capture gets it only under Always.</summary>
    private static string ScaleSuffix(CaptureScaleSuffixPolicy policy, string? captureScale)
    {
        var scale = string.IsNullOrWhiteSpace(captureScale) ? "1" : captureScale.Trim();
        var isOneX = double.TryParse(scale, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value == 1d;
        return policy switch
        {
            CaptureScaleSuffixPolicy.Always => $"_{scale}x",
            CaptureScaleSuffixPolicy.WhenNotOneX when !isOneX => $"_{scale}x",
            _ => string.Empty
        };
    }

    /// <summary>Characters Windows refuses in a file name become "_"; trailing dots and spaces go.</summary>
    private static string Sanitize(string name)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).ToHashSet();
        var clean = new StringBuilder(name.Length);
        foreach (var character in name)
            clean.Append(invalid.Contains(character) || char.IsControl(character) ? '_' : character);
        var result = clean.ToString().Trim().TrimEnd('.', ' ');
        return result.Length == 0 ? "GaldaVio" : result;
    }
}
