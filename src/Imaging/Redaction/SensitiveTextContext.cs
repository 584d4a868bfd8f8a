using System.Text.RegularExpressions;

namespace GaldaVio.Imaging.Redaction;

/// <summary>
/// What the words around a candidate say about it: card wording near a card number, a version
/// label before a dotted number, phone wording or phone punctuation around digits, and whether a
/// labelled value is a credential or only names one.
/// </summary>
internal static partial class SensitiveTextContext
{
    // How far before (and after) a match its context words are looked for.
    private const int Reach = 32;

    private static readonly string[] CardWords =
        ["card", "visa", "mastercard", "master card", "amex", "american express", "discover", "maestro", "credit", "debit", "cc#", "pan"];

    private static readonly string[] PhoneWords =
        ["phone", "tel", "mobile", "cell", "call", "fax", "whatsapp", "contact", "sms"];

    private static readonly string[] CredentialLabels =
        ["api", "secret", "token", "access", "auth", "client"];

    /// <summary>Card wording within reach before or after the match.</summary>
    public static bool HasCardContext(string text, int index) => Near(text, index, CardWords);

    /// <summary>A dotted number the text labels as a version or build ("v1.2.3.4", "version 10.0.0.1").</summary>
    public static bool IsVersion(string text, int index, ReadOnlySpan<char> value)
    {
        var start = Math.Max(0, index - 16);
        var before = text.AsSpan(start, index - start).TrimEnd();
        if (before.EndsWith("v", StringComparison.OrdinalIgnoreCase)) return true;
        return VersionLabelRegex().IsMatch(before);
    }

    /// <summary>Digits that read as a phone number: an international plus, phone wording nearby, or
    /// phone punctuation that is not the shape of a date.</summary>
    public static bool IsPhone(string text, int start, ReadOnlySpan<char> value)
    {
        if (value.IsEmpty) return false;
        if (value[0] == '+') return true;
        if (Near(text, start, PhoneWords)) return true;
        if (DateShapeRegex().IsMatch(value)) return false;
        var separators = 0;
        foreach (var character in value)
        {
            if (character is '(' or ')') return true;
            if (character is ' ' or '-' or '.') separators++;
        }

        return separators >= 2;
    }

    /// <summary>Labels that name a credential, so a long value under them is a secret.</summary>
    public static bool IsCredentialLabel(ReadOnlySpan<char> label)
    {
        foreach (var word in CredentialLabels)
        {
            if (label.Contains(word, StringComparison.OrdinalIgnoreCase)) return true;
        }

        return false;
    }

    /// <summary>
    /// A value that only names a secret: a variable or placeholder ("${TOKEN}", "&lt;api-key&gt;",
    /// "process.env.SECRET", "YOUR_API_KEY") or a word-only identifier, with no digits, in
    /// snake, dotted or upper case.
    /// </summary>
    public static bool IsIdentifier(ReadOnlySpan<char> value, ReadOnlySpan<char> label)
    {
        if (value.IsEmpty) return true;
        if (value[0] is '$' or '%' or '{' or '<' or '[') return true;
        if (value.Contains("env.", StringComparison.OrdinalIgnoreCase) || value.Contains("getenv", StringComparison.OrdinalIgnoreCase)
            || value.Contains("environ", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        bool upper = true, separated = false;
        foreach (var character in value)
        {
            if (char.IsAsciiDigit(character)) return false;
            if (character is '_' or '.' or '-') separated = true;
            else if (!char.IsAsciiLetter(character)) return false;
            else if (char.IsAsciiLetterLower(character)) upper = false;
        }

        return separated || upper;
    }

    private static bool Near(string text, int index, string[] words)
    {
        var start = Math.Max(0, index - Reach);
        var end = Math.Min(text.Length, index + Reach);
        var window = text.AsSpan(start, end - start);
        foreach (var word in words)
        {
            var at = window.IndexOf(word, StringComparison.OrdinalIgnoreCase);
            // Whole words only, so "pan" does not match inside "company".
            while (at >= 0)
            {
                var beforeOk = at == 0 || !char.IsLetter(window[at - 1]);
                var afterOk = at + word.Length >= window.Length || !char.IsLetter(window[at + word.Length]);
                if (beforeOk && afterOk) return true;
                var next = window[(at + 1)..].IndexOf(word, StringComparison.OrdinalIgnoreCase);
                at = next < 0 ? -1 : at + 1 + next;
            }
        }

        return false;
    }

    [GeneratedRegex(@"\b(?:version|ver|build|release|rev|firmware|os)\.?\s*[:#]?\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex VersionLabelRegex();

    [GeneratedRegex(@"^\s*(?:\d{4}[-./]\d{1,2}[-./]\d{1,2}|\d{1,2}[-./]\d{1,2}[-./]\d{2,4})\s*$")]
    private static partial Regex DateShapeRegex();
}
