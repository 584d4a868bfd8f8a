using System.Text.Json;
using GaldaVio.Core;
using GaldaVio.Windows;

namespace GaldaVio.App;

/// <summary>
/// What a recording changes on the desktop for its length (the desktop icons, when the user asked
/// to hide them) and puts back when it ends. A marker in the recovery folder records the change
/// while it stands, so a crash mid-recording is put right at the next start.
/// </summary>
internal sealed class RecordingEnvironmentScope : IDisposable
{
    private readonly string _marker;
    private readonly DesktopIconVisibilityLease? _icons;

    private RecordingEnvironmentScope(string marker, DesktopIconVisibilityLease? icons)
    {
        _marker = marker;
        _icons = icons;
    }

    public static RecordingEnvironmentScope Enter(AppPaths paths, RecordingOptions options)
    {
        var marker = MarkerPath(paths);
        if (!options.HideDesktopIcons || !DesktopIconVisibilityController.TryGetVisible(out var visible) || !visible)
        {
            return new RecordingEnvironmentScope(marker, null);
        }

        // The marker is written before the icons are hidden, so there is never a hidden desktop
        // without a record of it.
        try
        {
            Directory.CreateDirectory(paths.RecoveryDirectory);
            File.WriteAllText(marker, JsonSerializer.Serialize(new Marker(true)));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new RecordingEnvironmentScope(marker, null);
        }

        return new RecordingEnvironmentScope(marker, DesktopIconVisibilityController.HideTemporarily());
    }

    /// <summary>Puts back what a recording that never ended left changed, and clears its marker.</summary>
    public static RecordingEnvironmentRecoveryResult RecoverAbandonedState(AppPaths paths)
    {
        var marker = MarkerPath(paths);
        if (!File.Exists(marker))
        {
            return new RecordingEnvironmentRecoveryResult(false, false, false);
        }

        var restored = false;
        string? detail = null;
        try
        {
            if (JsonSerializer.Deserialize<Marker>(File.ReadAllText(marker)) is { DesktopIconsHidden: true })
            {
                restored = DesktopIconVisibilityController.TrySetVisible(true);
                detail = restored ? null : "recording-environment-icons-not-restored";
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            detail = "recording-environment-marker-unreadable";
        }

        try
        {
            File.Delete(marker);
            return new RecordingEnvironmentRecoveryResult(true, restored, true, detail);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new RecordingEnvironmentRecoveryResult(true, restored, false, "recording-environment-marker-not-cleared");
        }
    }

    public void Dispose()
    {
        if (_icons is null)
        {
            return;
        }

        _icons.Dispose();
        try
        {
            File.Delete(_marker);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static string MarkerPath(AppPaths paths) => paths.RecordingEnvironmentRecoveryFile;

    private sealed record Marker(bool DesktopIconsHidden);
}
