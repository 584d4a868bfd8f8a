namespace GaldaVio.Core;

/// <summary>
/// Upright or italic text.
/// </summary>
internal enum TextFontStyle
{
    Normal,
    Italic
}
