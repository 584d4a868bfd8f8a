namespace GaldaVio.Core;

/// <summary>A freshly drawn area's picker style. Dock carries the recent-area shelf; the others
/// put the shelf away. Remembered separately per area purpose.</summary>
internal enum AreaCaptureStyle
{
    /// <summary>
    /// As the zero value, Magnetic is what an unset style reads as.
    /// </summary>
    Magnetic,
    Dock
}
