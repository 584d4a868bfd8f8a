namespace GaldaVio.Core;

/// <summary>
/// Checked-in switches for capabilities that are still being refined.
/// </summary>
internal static class GaldaVioFeatures
{
    /// <summary>
    /// Experimental plane-to-plane perspective correction (<c>GALDAVIO_TILT3D=1</c>). Off unless the
    /// environment variable is set to exactly "1".
    /// </summary>
    public static bool Tilt3D =>
        Environment.GetEnvironmentVariable("GALDAVIO_TILT3D") == "1";
}
