using System.Runtime.InteropServices;
using GaldaVio.Core;

namespace GaldaVio.App;

/// <summary>
/// After an update the shell can keep showing the old icon for the app and its files from its
/// cache. The first start of a new version tells the shell its associations changed, once.
/// </summary>
internal static class ShellIconRefresh
{
    private const int ShcneAssocChanged = 0x08000000;
    private const uint ShcnfIdList = 0x0000;

    public static void RefreshIfUpdated(AppPaths paths)
    {
        var version = typeof(ShellIconRefresh).Assembly.GetName().Version?.ToString() ?? string.Empty;
        var stamp = Path.Combine(paths.LocalRoot, "shell-icon-version.txt");
        try
        {
            if (File.Exists(stamp) && File.ReadAllText(stamp).Trim() == version)
            {
                return;
            }

            SHChangeNotify(ShcneAssocChanged, ShcnfIdList, nint.Zero, nint.Zero);
            Directory.CreateDirectory(paths.LocalRoot);
            File.WriteAllText(stamp, version);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The refresh is cosmetic; the next start tries again.
        }
    }

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);
}
