using System.Globalization;

namespace GaldaVio.Core;

/// <summary>
/// The intro color literals and their palette references. A literal is <c>#RRGGBB</c> (read as opaque)
/// or <c>#RRGGBBAA</c>; a reference names a <see cref="IntroStyle"/> palette entry, optionally dimmed with
/// an <c>@a</c> alpha factor (<c>accent@0.5</c>).
/// </summary>
internal static class IntroColor
{
    /// <summary>
    /// Parses a literal: <c>#RRGGBB</c> (opaque) or <c>#RRGGBBAA</c>, returned in <c>0xAARRGGBB</c>.
    /// </summary>
    public static bool TryParseHex(string? text, out uint argb)
    {
        argb = 0;
        // Only the 7- or 9-character forms with a leading '#' are accepted; three-digit shorthand
        // and bare hex digits are rejected.
        if (text is not { Length: 7 or 9 } || text[0] != '#') return false;
        if (!uint.TryParse(text.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint digits))
            return false;
        // For #RRGGBBAA the parsed digits are 0xRRGGBBAA; rotating them right by 8 moves AA to the
        // top, e.g. 0x11223344 becomes 0x44112233.
        argb = text.Length == 7 ? 0xFF000000 | digits : digits << 24 | digits >> 8;
        return true;
    }

    /// <summary>
    /// Checks a reference's shape (literal or palette name, optional <c>@alpha</c>) against the palette it
    /// resolves through.
    /// </summary>
    public static bool IsValidReference(string reference, IReadOnlyDictionary<string, uint> palette) =>
        TryResolve(reference, palette, out _);

    /// <summary>
    /// Resolves a literal or palette reference (<c>#RRGGBB</c>/<c>#RRGGBBAA</c> or a palette name, with an
    /// optional <c>@alpha</c> factor the result's alpha is multiplied by) to <c>0xAARRGGBB</c>, or false
    /// when it names neither. <c>accent2</c> is the legacy alias that resolves to <c>accent</c>.
    /// </summary>
    public static bool TryResolve(
        string reference, IReadOnlyDictionary<string, uint> palette, out uint argb)
    {
        argb = 0;
        string text = reference.Trim();
        double alphaFactor = 1;
        int at = text.IndexOf('@');
        // "at > 0" means a leading '@' is not treated as an alpha suffix, so "@0.5" is looked up
        // whole and fails.
        if (at is > 0 &&
            !double.TryParse(text[(at + 1)..], NumberStyles.Float, CultureInfo.InvariantCulture, out alphaFactor))
            return false;
        if (at is > 0) text = text[..at];

        // The order matters: a literal wins, then an exact palette name, and only then the accent2
        // alias, so a palette that defines accent2 itself keeps its own value.
        if (!TryParseHex(text, out argb) &&
            !palette.TryGetValue(text, out argb) &&
            !(string.Equals(text, "accent2", StringComparison.OrdinalIgnoreCase) &&
              palette.TryGetValue("accent", out argb)))
            return false;

        // The factor is clamped to 0..1, so "@2" can never brighten beyond the original alpha;
        // e.g. alpha 0xFF with "@0.5" rounds 127.5 to 128.
        uint alpha = (uint)Math.Round((argb >> 24 & 0xFF) * Math.Clamp(alphaFactor, 0, 1));
        argb = alpha << 24 | argb & 0xFFFFFF;
        return true;
    }
}
