namespace GaldaVio.Core;

/// <summary>The stock family the entire retained interface renders in (captions, labels, buttons,
/// the signature, every surface — everything except the pixel studio, whose whole purpose is the
/// monospace mark). Single source of truth: the theme and the windows below it resolve the font
/// from here, with the platform UI font as the fallback when the family is absent.</summary>
internal static class AppFontFamilies
{
    /// <summary>
    /// Both roles name the same family. Changing one alone splits body text from display text.
    /// </summary>
    public const string Body = "Inter";
    public const string Display = "Inter";
}
