namespace GaldaVio.Core;

/// <summary>Which paired tone the reel's seventeenth thread carries each replay — Auto reads the
/// moment (dark and furious when Freeze is down, everyday pastels otherwise); Deep and Pastel
/// hold a system in the Options window.</summary>
internal enum BrandArtTone
{
    /// <summary>
    /// Auto is the zero value, so an unset tone follows the moment.
    /// </summary>
    Auto,
    Deep,
    Pastel
}
