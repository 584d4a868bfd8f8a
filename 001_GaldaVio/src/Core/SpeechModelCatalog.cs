namespace GaldaVio.Core;

/// <summary>
/// The Whisper checkpoints offered for auto-captions: tiny, base and small, each multilingual and
/// English-only. English picks the English-only checkpoint of the chosen size; every other
/// language (and "auto") the multilingual one. No checkpoint carries reviewed hashes yet, so the
/// model manager reports them and downloads none until the hashes are filled in.
/// </summary>
internal static class SpeechModelCatalog
{
    private const string DownloadBase = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/";

    public static IReadOnlyList<string> Sizes { get; } = ["tiny", "base", "small"];

    public static IReadOnlyList<SpeechModelInfo> All { get; } =
    [
        Create("tiny", "Whisper tiny", 77_691_713),
        Create("tiny.en", "Whisper tiny (English)", 77_704_715),
        Create("base", "Whisper base", 147_951_465),
        Create("base.en", "Whisper base (English)", 147_964_211),
        Create("small", "Whisper small", 487_601_967),
        Create("small.en", "Whisper small (English)", 487_614_201)
    ];

    /// <summary>
    /// A known size, lower-cased and trimmed; anything else is "tiny".
    /// </summary>
    public static string NormalizeSize(string? size)
    {
        var trimmed = size?.Trim().ToLowerInvariant();
        return trimmed is not null && Sizes.Contains(trimmed) ? trimmed : "tiny";
    }

    /// <summary>
    /// "auto" or a two- or three-letter language code, lower-cased and trimmed; anything else is
    /// "auto".
    /// </summary>
    public static string NormalizeLanguagePreference(string? language)
    {
        var trimmed = language?.Trim().ToLowerInvariant();
        return trimmed is { Length: 2 or 3 } && trimmed.All(char.IsAsciiLetterLower) ? trimmed : "auto";
    }

    public static SpeechModelInfo Resolve(string? size, string? language)
    {
        var id = NormalizeSize(size) + (NormalizeLanguagePreference(language) == "en" ? ".en" : string.Empty);
        return All.First(model => model.Id == id);
    }

    private static SpeechModelInfo Create(string id, string displayName, long sizeBytes) =>
        new(id, displayName, $"ggml-{id}.bin", sizeBytes, new Uri(DownloadBase + $"ggml-{id}.bin"), Sha256: null, Sha1: null);
}
