namespace GaldaVio.Windows;

/// <summary>How a swatch row marks its selected entry.</summary>
internal enum SwatchSelectionStyle
{
    /// <summary>A double focus ring drawn just outside the glyph.</summary>
    Ring,

    /// <summary>A filled accent pill behind the glyph; for tile backgrounds, where a ring of
    /// the same weight would read as a border around a frame style.</summary>
    Pill
}
