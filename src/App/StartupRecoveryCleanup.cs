using GaldaVio.Core;

namespace GaldaVio.App;

/// <summary>
/// Clears what an earlier run left half-done: write-beside files of the app's own data that were
/// never moved into place, the quick-access card's temporary copies and the drag-out folders. The
/// recordings and editor projects in the recovery folder are left to their own recovery.
/// </summary>
internal static class StartupRecoveryCleanup
{
    public static StartupRecoveryCleanupResult Run(AppPaths paths)
    {
        var partial = 0;
        if (Directory.Exists(paths.LocalRoot))
        {
            foreach (var file in Directory.EnumerateFiles(paths.LocalRoot, "*.tmp").Concat(Directory.EnumerateFiles(paths.LocalRoot, "*.partial")))
            {
                partial += TryDelete(file) ? 1 : 0;
            }
        }

        var quickAccess = 0;
        if (Directory.Exists(paths.QuickAccessDirectory))
        {
            foreach (var file in Directory.EnumerateFiles(paths.QuickAccessDirectory))
            {
                quickAccess += TryDelete(file) ? 1 : 0;
            }
        }

        var dragOut = 0;
        if (Directory.Exists(paths.DragTempDirectory))
        {
            foreach (var folder in Directory.EnumerateDirectories(paths.DragTempDirectory))
            {
                try
                {
                    Directory.Delete(folder, recursive: true);
                    dragOut++;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                }
            }
        }

        return new StartupRecoveryCleanupResult(partial, quickAccess, dragOut);
    }

    private static bool TryDelete(string file)
    {
        try
        {
            File.Delete(file);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
