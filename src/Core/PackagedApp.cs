using System.Runtime.InteropServices;

namespace GaldaVio.Core;

/// <summary>
/// Whether the process runs with a package identity (installed as an MSIX package), and the
/// package's own data folder when it does. Asked once; the answer cannot change while running.
/// </summary>
internal static partial class PackagedApp
{
    /// <summary>
    /// GetCurrentPackageFullName's answer for a process without package identity.
    /// </summary>
    private const int AppModelErrorNoPackage = 15700;

    private static readonly Lazy<bool> Packaged = new(DetectPackage);

    public static bool IsPackaged => Packaged.Value;

    /// <summary>
    /// The package's local app data folder, or null for an unpackaged process.
    /// </summary>
    public static string? DataFolder =>
        IsPackaged ? global::Windows.Storage.ApplicationData.Current.LocalFolder.Path : null;

    private static bool DetectPackage()
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(8))
        {
            return false;
        }

        try
        {
            uint length = 0;
            return GetCurrentPackageFullName(ref length, 0) != AppModelErrorNoPackage;
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
        catch (DllNotFoundException)
        {
            return false;
        }
    }

    [LibraryImport("kernel32.dll")]
    private static partial int GetCurrentPackageFullName(ref uint packageFullNameLength, nint packageFullName);
}
