/*
 * Holds one sensitive-text hit with its kind, confidence, raw text and pixel boxes, and gives a
 * masked form for display.
 */
using GaldaVio.Core;

namespace GaldaVio.Imaging.Redaction;

internal sealed record SensitiveTextMatch(
    SensitiveTextKind Kind,
    double Confidence,
    string Text,
    IReadOnlyList<ImagePixelRect> Boxes)
{
    /// <summary>Display form of the match; the raw value stays in <see cref="Text"/>.</summary>
    public string MaskedPreview => Mask(Text);

    /// <summary>
    /// Text of up to 4 characters becomes all bullets. Longer text keeps 1 character at each end,
    /// or 3 from 12 characters up, with at most 12 bullets between; 16 characters give 3+10+3.
    /// </summary>
    private static string Mask(string text)
    {
        if (text.Length <= 4) return new string('•', text.Length);
        var visible = text.Length >= 12 ? 3 : 1;
        return text[..visible]
            + new string('•', Math.Min(12, text.Length - visible * 2))
            + text[^visible..];
    }
}
