/*
 * Immutable records carry OCR language choices, recognized codes with their format, detected
 * links, the result of a provider availability check, and the description of a downloadable OCR
 * model package with its checksums.
 */
namespace GaldaVio.Core;

internal sealed record OcrLanguageOption(
    string LanguageTag,
    string DisplayName)
{
    /// <summary>
    /// Formatting an option as text yields only its display name, not the default record text that
    /// lists every member.
    /// </summary>
    public override string ToString() => DisplayName;
}

internal sealed record RecognizedCode(
    string Format,
    string Text);

internal sealed record DetectedLink(
    string Url)
{
    public override string ToString() => Url;
}

internal sealed record OcrProviderAvailability(
    bool IsAvailable,
    string Message,
    string? DetailCode = null)
{
    /// <summary>
    /// A single shared success instance, created once, leaves DetailCode at its null default.
    /// </summary>
    public static OcrProviderAvailability Available { get; } = new(
        IsAvailable: true,
        Message: "OCR provider is available.");
}

internal sealed record OcrModelPackageContract(
    string PackageId,
    string Version,
    Uri DownloadUri,
    string ArchiveSha256,
    string LicenseName,
    Uri LicenseUri,
    string DetectorModelRelativePath,
    string ClassifierModelRelativePath,
    string RecognizerModelRelativePath,
    string DictionaryRelativePath,
    IReadOnlyDictionary<string, string> FileSha256);
