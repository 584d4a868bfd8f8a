namespace GaldaVio.Core;

/// <summary>
/// Horizontal alignment of text lines in their box.
/// </summary>
internal enum TextHorizontalAlignment
{
    Left,
    Center,
    Right
}
