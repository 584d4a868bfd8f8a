namespace GaldaVio.Core;

/// <summary>
/// The look of a text annotation's backing.
/// </summary>
internal enum TextPresentationStyle
{
    Standard,
    Caption,
    BoldCaption,
    RoundedCaption,
    Callout,
    RoundedSticker,
    OutlinedSticker,
    DropShadow
}
