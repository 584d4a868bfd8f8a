using GaldaVio.Core;
using Velopack;
using Velopack.Sources;

namespace GaldaVio.App;

/// <summary>
/// Updates through Velopack from the approved feed: the update folder under the app's data root,
/// where a release is put for this PC. An app that was not installed by its installer cannot
/// update itself, and says so.
/// </summary>
internal sealed class AppUpdateService
{
    private readonly AppPaths _paths;

    public AppUpdateService(AppPaths paths)
    {
        _paths = paths;
    }

    /// <summary>Whether a check can be offered at all: there is a feed to check.</summary>
    public static bool CanCheck(AppPaths paths) => Directory.Exists(paths.UpdateFeedDirectory);

    public AppUpdateCheckResult CheckForUpdates()
    {
        if (!CanCheck(_paths))
        {
            return new AppUpdateCheckResult(AppUpdateCheckKind.FeedUnavailable, "The update folder " + _paths.UpdateFeedDirectory + " is not there.");
        }

        try
        {
            var manager = Manager();
            if (!manager.IsInstalled)
            {
                return new AppUpdateCheckResult(AppUpdateCheckKind.NotInstalled, "This copy of GaldaVio Pro was not installed with its installer.");
            }

            var update = manager.CheckForUpdates();
            var current = manager.CurrentVersion?.ToString() ?? "unknown";
            if (update is null)
            {
                return new AppUpdateCheckResult(AppUpdateCheckKind.UpToDate, "GaldaVio Pro " + current + " is the latest version.");
            }

            var version = update.TargetFullRelease.Version.ToString();
            return new AppUpdateCheckResult(AppUpdateCheckKind.Available, "GaldaVio Pro " + version + " is available (you have " + current + ").", version, update);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new AppUpdateCheckResult(AppUpdateCheckKind.FeedUnavailable, "The update folder could not be read: " + exception.Message);
        }
        catch (Exception exception) when (exception is InvalidOperationException or FormatException or ArgumentException or System.Text.Json.JsonException)
        {
            return new AppUpdateCheckResult(AppUpdateCheckKind.Failed, "The update folder holds no usable release: " + exception.Message);
        }
    }

    /// <summary>Downloads the release and checks its checksum, ready to apply.</summary>
    public AppUpdateStepResult Download(UpdateInfo update)
    {
        try
        {
            Manager().DownloadUpdates(update);
            return new AppUpdateStepResult(true, "GaldaVio Pro " + update.TargetFullRelease.Version + " is ready to install.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            return new AppUpdateStepResult(false, "The update could not be downloaded: " + exception.Message);
        }
    }

    /// <summary>Hands over to Velopack's updater, which closes this process, applies the release and starts it again.</summary>
    public AppUpdateStepResult ApplyAndRestart(UpdateInfo update)
    {
        try
        {
            Manager().ApplyUpdatesAndRestart(update.TargetFullRelease);
            return new AppUpdateStepResult(true, "GaldaVio Pro is restarting to finish the update.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            return new AppUpdateStepResult(false, "The update could not be applied: " + exception.Message);
        }
    }

    private UpdateManager Manager() => new(new SimpleFileSource(new DirectoryInfo(_paths.UpdateFeedDirectory)));
}
