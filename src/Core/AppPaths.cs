/*
 * Resolves the on-disk locations the app reads and writes, with everything rooted in one data
 * folder except possibly the output folder. The constructor picks the root once from DataRoot, and
 * each file and folder property below is combined from that root every time it is read. Nothing
 * here creates directories or touches the disk.
 */
namespace GaldaVio.Core;

internal sealed class AppPaths
{
    public AppPaths()
    {
        // GetFolderPath returns an empty string when the Pictures folder is unavailable, which is
        // why OutputDirectory falls back to LocalRoot.
        var pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        LocalRoot = DataRoot;
        DiagnosticsDirectory = Path.Combine(LocalRoot, "Logs");
        RecoveryDirectory = Path.Combine(LocalRoot, "Recovery");
        OutputDirectory = Path.Combine(string.IsNullOrWhiteSpace(pictures) ? LocalRoot : pictures, "GaldaVio Pro");
    }

    /// <summary>
    /// This is static so callers without an instance get the same root, and it is re-evaluated on
    /// each read while LocalRoot keeps the value seen at construction. A non-null
    /// PackagedApp.DataFolder wins; otherwise the root is a GaldaVio Pro folder under
    /// LocalApplicationData.
    /// </summary>
    public static string DataRoot =>
        PackagedApp.DataFolder ??
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GaldaVio Pro");

    public string LocalRoot { get; }

    public string DiagnosticsDirectory { get; }

    public string RecoveryDirectory { get; }

    public string OutputDirectory { get; }

    public string DiagnosticsFile => Path.Combine(DiagnosticsDirectory, "diagnostics.jsonl");

    public string PreviousSelectionFile => Path.Combine(LocalRoot, "previous-selection.json");

    public string SettingsFile => Path.Combine(LocalRoot, "settings.json");

    public string LicenseFile => Path.Combine(LocalRoot, "licence.json");

    public string StoreLicenseFile => Path.Combine(LocalRoot, "store-licence.bin");

    public string TermsFile => Path.Combine(LocalRoot, "terms.json");

    public string DragTempDirectory => Path.Combine(LocalRoot, "DragTemp");

    public string QuickAccessDirectory => Path.Combine(LocalRoot, "QuickAccess");

    public string HistoryDirectory => Path.Combine(LocalRoot, "History");

    public string HistoryIndexFile => Path.Combine(HistoryDirectory, "history.json");

    public string ModelsDirectory => Path.Combine(LocalRoot, "Models");

    public string RapidOcrModelsDirectory => Path.Combine(ModelsDirectory, "RapidOCR");

    public string RealEsrganModelsDirectory => Path.Combine(ModelsDirectory, "RealESRGAN");

    public string RecordingEnvironmentRecoveryFile => Path.Combine(RecoveryDirectory, "recording-environment.json");

    public string UpdateFeedDirectory => Path.Combine(LocalRoot, "UpdateFeed");
}
