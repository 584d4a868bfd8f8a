namespace GaldaVio.Core;

/// <summary>
/// The Whisper checkpoints offered for auto-captions: tiny, base and small, each multilingual and
/// English-only. English picks the English-only checkpoint of the chosen size; every other
/// language (and "auto") the multilingual one. Each checkpoint carries the SHA-256 and SHA-1 of the
/// published whisper.cpp file, which the model manager checks a download against.
/// </summary>
internal static class SpeechModelCatalog
{
    private const string DownloadBase = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/";

    public static IReadOnlyList<string> Sizes { get; } = ["tiny", "base", "small"];

    public static IReadOnlyList<SpeechModelInfo> All { get; } =
    [
        Create("tiny", "Whisper Tiny (multilingual) · fastest", 77_691_713,
            "be07e048e1e599ad46341c8d2a135645097a538221678b7acdd1b1919c6e1b21", "bd577a113a864445d4c299885e0cb97d4ba92b5f"),
        Create("tiny.en", "Whisper Tiny (English) · fastest", 77_704_715,
            "921e4cf8686fdd993dcd081a5da5b6c365bfde1162e72b08d75ac75289920b1f", "c78c86eb1a8faa21b369bcd33207cc90d64ae9df"),
        Create("base", "Whisper Base (multilingual) · balanced", 147_951_465,
            "60ed5bc3dd14eea856493d334349b405782ddcaf0028d4b5df4088345fba2efe", "465707469ff3a37a2b9b8d8f89f2f99de7299dac"),
        Create("base.en", "Whisper Base (English) · balanced", 147_964_211,
            "a03779c86df3323075f5e796cb2ce5029f00ec8869eee3fdfb897afe36c6d002", "137c40403d78fd54d454da0f9bd998f78703390c"),
        Create("small", "Whisper Small (multilingual) · most accurate", 487_601_967,
            "1be3a9b2063867b937e64e2ec7483364a79917e157fa98c5d94b5c1fffea987b", "55356645c2b361a969dfd0ef2c5a50d530afd8d5"),
        Create("small.en", "Whisper Small (English) · most accurate", 487_614_201,
            "c6138d6d58ecc8322097e0f987c32f1be8bb0a18532a3f88f734d1bbf9c41e5d", "db8a495a91d927739e50b3fc1cc4c6b8f6c2d022")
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

    private static SpeechModelInfo Create(string id, string displayName, long sizeBytes, string sha256, string sha1) =>
        new(id, displayName, $"ggml-{id}.bin", sizeBytes, new Uri(DownloadBase + $"ggml-{id}.bin"), sha256, sha1);
}
