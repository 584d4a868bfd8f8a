namespace GaldaVio.Windows;

internal enum UiFontWeight
{
    /// <summary>
    /// Regular is zero and the default weight when none is given.
    /// </summary>
    Regular,

    /// <summary>The weight tool labels, list rows, inspector values and toast titles use.</summary>
    Medium,
    SemiBold,
    Bold
}
