/*
 * Turns recognized text lines into a verdict naming the kinds of sensitive content found. Detect
 * first maps each classifier match through Label and counts it, dropping kinds that have no label.
 * It then scans the lines in order for long hex or base64-like runs and adds one "long token"
 * label at the first hit. Labels sit in an ordinal sorted set, so Summary and CountSummary always
 * list them in the same order.
 */
namespace GaldaVio.Core;

/// <summary>
/// Turns recognized text into a verdict: the classifier's sensitive kinds plus a scan for long token shapes.
/// </summary>
internal static partial class SensitiveTextDetector
{
    /// <summary>
    /// The cap applies only to the token scan; the classifier still receives the whole analysis.
    /// </summary>
    private const int MaxTextLength = 200_000; // don't bother scanning beyond this

    /// <summary>Classifies recognized text and scans it for token shapes that look like secrets.</summary>
    public static SensitiveTextVerdict Detect(CapturedTextAnalysis? analysis, ImagePixelRect imageBounds)
    {
        // Returns the shared None instance without calling the classifier.
        if (analysis is null || analysis.Lines.Count == 0)
        {
            return SensitiveTextVerdict.None;
        }

        IReadOnlyList<GaldaVio.Imaging.Redaction.SensitiveTextMatch> classified = GaldaVio.Imaging.Redaction.SensitiveTextClassifier.Classify(analysis, imageBounds, 0);
        // The set removes duplicate labels, while counts tally every match, e.g. three email
        // matches give one "email" label with count 3.
        SortedSet<string> labels = new(StringComparer.Ordinal);
        Dictionary<string, int> counts = new(StringComparer.Ordinal);
        foreach (GaldaVio.Imaging.Redaction.SensitiveTextMatch match in classified)
        {
            if (Label(match.Kind) is { } label)
            {
                labels.Add(label);
                counts[label] = counts.GetValueOrDefault(label) + 1;
            }
        }

        int scannedLength = 0;
        foreach (CapturedTextLine candidate in analysis.Lines)
        {
            scannedLength += candidate.Text.Length;
            // The line that pushes the running total past the cap is not scanned, e.g. lines of
            // 150,000 and 60,000 characters leave the second unchecked.
            if (scannedLength > MaxTextLength)
            {
                break;
            }

            if (ContainsLongToken(candidate.Text))
            {
                labels.Add("long token");
                // The count is always 1 because the scan stops at the first line with a token.
                counts["long token"] = 1;
                break;
            }
        }

        return labels.Count == 0
            ? SensitiveTextVerdict.None
            : new SensitiveTextVerdict([.. labels], counts);
    }

    internal static bool ContainsLongToken(string text)
    {
        // Shorter text cannot hold the minimum run of either pattern (32 hex or 40 base64
        // characters).
        if (string.IsNullOrEmpty(text) || text.Length < 32)
        {
            return false;
        }

        foreach (System.Text.RegularExpressions.Match match in LongHexRegex().Matches(text))
        {
            // A hex run of exactly 40 characters does not count here; it is left to the base64
            // check, which accepts it only if it mixes upper case, lower case and digits.
            if (match.Length != 40)
            {
                return true;
            }
        }

        foreach (System.Text.RegularExpressions.Match match in LongBase64Regex().Matches(text))
        {
            ReadOnlySpan<char> value = match.ValueSpan;
            bool hasUpper = false, hasLower = false, hasDigit = false;
            foreach (char c in value)
            {
                hasUpper |= char.IsAsciiLetterUpper(c);
                hasLower |= char.IsAsciiLetterLower(c);
                hasDigit |= char.IsAsciiDigit(c);
            }

            // All three character classes are required, so a run of 40 lowercase letters or 40
            // digits is ignored.
            if (hasUpper && hasLower && hasDigit)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Kinds not listed map to null, and Detect skips them entirely.
    /// </summary>
    private static string? Label(GaldaVio.Imaging.Redaction.SensitiveTextKind kind) => kind switch
    {
        GaldaVio.Imaging.Redaction.SensitiveTextKind.Email => "email",
        GaldaVio.Imaging.Redaction.SensitiveTextKind.CredentialUrl => "credential URL",
        GaldaVio.Imaging.Redaction.SensitiveTextKind.CardNumber => "card number",
        GaldaVio.Imaging.Redaction.SensitiveTextKind.Iban => "IBAN",
        GaldaVio.Imaging.Redaction.SensitiveTextKind.GitHubToken => "access token",
        GaldaVio.Imaging.Redaction.SensitiveTextKind.ApiKey => "API key",
        GaldaVio.Imaging.Redaction.SensitiveTextKind.PrivateKeyBlock => "private key",
        GaldaVio.Imaging.Redaction.SensitiveTextKind.SecretAssignment => "secret",
        GaldaVio.Imaging.Redaction.SensitiveTextKind.CardSecurity => "card details",
        GaldaVio.Imaging.Redaction.SensitiveTextKind.NationalId => "national ID",
        GaldaVio.Imaging.Redaction.SensitiveTextKind.DateOfBirth => "date of birth",
        GaldaVio.Imaging.Redaction.SensitiveTextKind.Address => "street address",
        _ => null,
    };

    /// <summary>
    /// The lookarounds keep a match from starting or ending inside a longer hex run, so each match
    /// is a whole run.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("(?<![0-9A-Fa-f])[0-9A-Fa-f]{32,}(?![0-9A-Fa-f])")]
    private static partial System.Text.RegularExpressions.Regex LongHexRegex();

    /// <summary>
    /// The character class covers both standard and URL-safe base64 characters, with up to two '='
    /// padding characters.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("(?<![A-Za-z0-9+/_-])[A-Za-z0-9+/_-]{40,}={0,2}(?![A-Za-z0-9+/_-])")]
    private static partial System.Text.RegularExpressions.Regex LongBase64Regex();
}

/// <summary>The sensitive kinds found in recognized text, if any.</summary>
internal sealed record SensitiveTextVerdict(IReadOnlyList<string> Categories, IReadOnlyDictionary<string, int>? Counts = null)
{
    /// <summary>No sensitive kinds were found.</summary>
    public static SensitiveTextVerdict None { get; } = new([], null);

    public bool Found => Categories.Count > 0;

    /// <summary>Recognized kinds in ordinal order.</summary>
    public string Summary => string.Join(", ", Categories);

    /// <summary>Display counts when category counts are known, e.g. "2 emails, 1 national ID".</summary>
    public string CountSummary => Counts is null
        ? Summary
        : string.Join(", ", Categories.Select(label =>
        {
            // A missing label or a count below 1 shows as 1, and plurals just add "s", e.g.
            // {"email": 2} renders "2 emails".
            int count = Counts.TryGetValue(label, out int value) ? Math.Max(1, value) : 1;
            return count == 1 ? $"1 {label}" : $"{count} {label}s";
        }));
}
