using GaldaVio.Core;

namespace GaldaVio.Imaging;

/// <summary>
/// The RapidOCR (PP-OCRv4) model files: the install's bundled folder the engine loads from, checked
/// by SHA-256, and the user's model folder under the app's local data.
/// </summary>
internal sealed class RapidOcrModelStore
{
    public RapidOcrModelStore(AppPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        StorageDirectory = paths.RapidOcrModelsDirectory;
    }

    /// <summary>The user's model folder.</summary>
    public string StorageDirectory { get; }

    /// <summary>Creates the user's model folder when missing and returns its path.</summary>
    public string EnsureStorageDirectory()
    {
        Directory.CreateDirectory(StorageDirectory);
        return StorageDirectory;
    }

    /// <summary>Verifies the model files the engine loads, as the engine does before loading them.</summary>
    public RapidOcrModelStatus Inspect()
    {
        var files = string.Join(" and ", RapidOcrEngine.ModelFileNames);
        return RapidOcrEngine.CheckModels(RapidOcrEngine.ModelDirectory) switch
        {
            null => new RapidOcrModelStatus(true, "installed and verified."),
            "modified" => new RapidOcrModelStatus(false, $"a model file does not match its expected checksum; reinstall to restore {files}."),
            _ => new RapidOcrModelStatus(false, $"not installed ({files} are missing from {RapidOcrEngine.ModelDirectory})."),
        };
    }
}
