namespace GaldaVio.Imaging;

internal sealed partial class RapidOcrEngine
{
    /// <summary>The model files the engine loads, by name.</summary>
    public static IReadOnlyList<string> ModelFileNames => [DetectorFile, RecognizerFile];

    /// <summary>
    /// Checks a folder's model files the way the engine does before loading them: "missing" when a
    /// file is absent, "modified" when one does not match its SHA-256, null when both verify.
    /// </summary>
    public static string? CheckModels(string directory)
    {
        var detectorPath = Path.Combine(directory, DetectorFile);
        var recognizerPath = Path.Combine(directory, RecognizerFile);
        if (!File.Exists(detectorPath) || !File.Exists(recognizerPath)) return "missing";
        return HashMatches(detectorPath, DetectorSha256) && HashMatches(recognizerPath, RecognizerSha256) ? null : "modified";
    }
}
