namespace GaldaVio.Windows;

/// <summary>Which installed family a piece of text draws with.</summary>
internal enum UiFontRole
{
    /// <summary>
    /// Body is zero, so text with no role set draws in the body family.
    /// </summary>
    Body,

    /// <summary>Wordmark, brand marks and large display type.</summary>
    Display
}
