namespace GaldaVio.Windows;

/// <summary>
/// Whether one process tree's sound can be captured on its own (Windows 10 build 20348 and later,
/// that is Windows 11 and Server 2022).
/// </summary>
internal static class WasapiProcessLoopback
{
    public static bool IsSupported => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 20348);
}
