/*
 * Finds secrets, keys, card data, identity numbers, contact details and addresses in OCR text
 * lines and turns each find into padded pixel boxes for redaction. Classify first scans the raw
 * lines for private key blocks, then merges fragments that share a row with JoinRows, looks for
 * token-shaped values stacked under a field label, and finally runs every row through FindSpans.
 * FindSpans collects candidate spans from many regex and heuristic detectors. ResolveOverlaps
 * keeps one span per text region, and LineText maps each kept span back to the union of its words'
 * boxes. All detectors append to lists passed in by the caller, and the only shared static state
 * is the set of generated regexes.
 */
using System.Buffers;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using GaldaVio.Core;

namespace GaldaVio.Imaging.Redaction;

/// <summary>Recognises high-confidence secrets and personal, card and identity data.</summary>
internal static partial class SensitiveTextClassifier
{
    /// <summary>
    /// Upper bound on how many lines, header included, one private key block may cover when no END
    /// line appears.
    /// </summary>
    private const int PrivateKeyMaxLines = 80;

    /// <summary>Classifies OCR lines into token boxes in OCR-image pixel space.</summary>
    public static IReadOnlyList<SensitiveTextMatch> Classify(CapturedTextAnalysis analysis, ImagePixelRect imageBounds, int padPixels)
    {
        // A null analysis throws before any work. An analysis with no lines returns an empty list.
        ArgumentNullException.ThrowIfNull(analysis);
        var results = new List<SensitiveTextMatch>();
        var lines = analysis.Lines;
        // The first pass runs over the raw OCR lines, not the joined rows, so each header line is
        // found at its own index and the block can be walked line by line.
        for (var index = 0; index < lines.Count; index++)
        {
            if (lines[index].Text.Contains("-----BEGIN", StringComparison.Ordinal) &&
                PrivateKeyHeaderRegex().IsMatch(lines[index].Text))
            {
                // Jumps to the last line of the block, so the loop's increment resumes just after
                // it and the key body is not checked for further headers. For example, a header at
                // 5 with END at 30 makes the scan resume at 31.
                index = AddPrivateKeyBlock(lines, index, imageBounds, padPixels, results);
            }
        }

        // Row joining must come before the below-label check and the span detectors, because both
        // rely on fragments of one visual row being a single line.
        var rows = JoinRows(lines);
        AddValuesBelowLabels(rows, imageBounds, padPixels, results);

        foreach (var line in rows)
        {
            // Any row containing a BEGIN marker is skipped here, whether or not it was taken as a
            // private key header, so spans are never found on it.
            if (line.Text.Contains("-----BEGIN", StringComparison.Ordinal))
            {
                continue;
            }

            // The rented word-offset buffer is returned when the row's iteration ends. Span
            // offsets refer to text.Text, which is rebuilt from the words and can differ from
            // line.Text.
            using var text = LineText.Create(line);
            foreach (var span in ResolveOverlaps(FindSpans(text.Text)))
            {
                // An empty box means no word overlapped the span, and that span is dropped.
                var box = text.BoxFor(span.Start, span.Length, imageBounds, padPixels);
                if (!box.IsEmpty)
                {
                    results.Add(new SensitiveTextMatch(
                        span.Kind,
                        span.Confidence,
                        text.Text.Substring(span.Start, span.Length),
                        new[] { box }));
                }
            }
        }

        return results;
    }

    /// <summary>
    /// Catches values that the layout analyser put on the row below their label
    /// (screenshots of stacked forms). The value must be token-shaped, so an
    /// ordinary field such as "Name" above a person's name is never matched.
    /// </summary>
    private static void AddValuesBelowLabels(
        List<CapturedTextLine> rows, ImagePixelRect imageBounds, int padPixels, List<SensitiveTextMatch> results)
    {
        // Every row is tried as a label. Rows over 40 characters, or not ending in a
        // credential-style label, are skipped.
        foreach (var label in rows)
        {
            if (label.Text.Length > 40 || !FieldLabelRegex().IsMatch(label.Text))
            {
                continue;
            }

            // Uses the label's height as the unit for every distance. For a 20-pixel label, a
            // candidate's top may sit from 6 pixels above to 40 pixels below the label's bottom,
            // and its left edge within 60 pixels of the label's left edge.
            var pitch = Math.Max(1, label.Bounds.Height);
            CapturedTextLine? value = null;
            foreach (var candidate in rows)
            {
                var gap = candidate.Bounds.Top - label.Bounds.Bottom;
                // The label row fails its own test, because its gap equals minus its height, which
                // is below minus a third of it for any positive height.
                if (gap < -pitch / 3 ||
                    gap > pitch * 2 ||
                    Math.Abs(candidate.Bounds.Left - label.Bounds.Left) > pitch * 3)
                {
                    continue;
                }

                // Of all candidates in range, the one whose top is highest wins, which is the row
                // nearest beneath the label.
                if (value is null || candidate.Bounds.Top < value.Bounds.Top)
                {
                    value = candidate;
                }
            }

            // The whole value row is boxed, not individual words, with a fixed confidence of 0.8.
            if (value is not null && IsKeyShaped(value.Text))
            {
                results.Add(new SensitiveTextMatch(
                    SensitiveTextKind.Secret,
                    0.8,
                    value.Text,
                    new[] { Pad(value.Bounds, imageBounds, padPixels) }));
            }
        }
    }

    /// <summary>True when the text reads as one continuous token rather than a sentence.</summary>
    private static bool IsKeyShaped(string text)
    {
        // Spaces are counted apart from other characters, so a token that OCR split with a few
        // spaces still qualifies.
        var characters = 0;
        var spaces = 0;
        bool hasLetter = false, hasDigit = false;
        foreach (var c in text)
        {
            if (c == ' ')
            {
                spaces++;
                continue;
            }

            characters++;
            hasLetter |= char.IsLetter(c);
            hasDigit |= char.IsDigit(c);
        }

        // Needs at least 16 non-space characters, at most 3 spaces, and at least one letter and
        // one digit. A plain word such as "Name" fails on length alone.
        return characters >= 16 && spaces <= 3 && hasLetter && hasDigit;
    }

    /// <summary>
    /// Includes every row from the header to the end sentinel, bounded by
    /// <see cref="PrivateKeyMaxLines"/>, so the whole key is covered without
    /// redacting unrelated later text.
    /// </summary>
    private static int AddPrivateKeyBlock(
        IReadOnlyList<CapturedTextLine> lines,
        int start,
        ImagePixelRect imageBounds,
        int padPixels,
        List<SensitiveTextMatch> results)
    {
        // Each line in the block contributes its own padded box, so a single match can carry many
        // boxes.
        var boxes = new List<ImagePixelRect>();
        var end = start;
        for (var index = start; index < lines.Count && index - start < PrivateKeyMaxLines; index++)
        {
            boxes.Add(Pad(lines[index].Bounds, imageBounds, padPixels));
            end = index;
            // END is only tested on lines after the header, so a header line that also holds an
            // END marker does not end the block at once.
            if (index > start && lines[index].Text.Contains("-----END", StringComparison.Ordinal))
            {
                break;
            }
        }

        // The matched text is the header line only, and the key body is represented by the boxes
        // alone.
        results.Add(new SensitiveTextMatch(
            SensitiveTextKind.PrivateKey,
            0.99,
            lines[start].Text,
            boxes));

        // Returns the index of the last covered line, which is either the END line or the last
        // line the limit allowed.
        return end;
    }

    /// <summary>
    /// OCR may return fragments of one row as separate lines. Joining the lines
    /// that share a row, left to right, lets spans cross those fragments.
    /// </summary>
    internal static List<CapturedTextLine> JoinRows(IReadOnlyList<CapturedTextLine> lines)
    {
        // Lines with no height are dropped. The rest are ordered by left edge only, so each row is
        // built left to right, and the output rows follow the order of their leftmost fragment.
        var ordered = lines.Where(static line => line.Bounds.Height > 0).OrderBy(static line => line.Bounds.Left).ToList();
        var consumed = new bool[ordered.Count];
        var rows = new List<CapturedTextLine>(ordered.Count);
        for (var index = 0; index < ordered.Count; index++)
        {
            if (consumed[index])
            {
                continue;
            }

            consumed[index] = true;
            var line = ordered[index];
            // Each later line is compared with the merged line built so far, whose bounds grow as
            // fragments are added. That lets a chain of fragments join even when the first and
            // last are far apart.
            for (var other = index + 1; other < ordered.Count; other++)
            {
                if (consumed[other] || !SameRow(line.Bounds, ordered[other].Bounds))
                {
                    continue;
                }

                consumed[other] = true;
                var fragment = ordered[other];
                // Fragment texts are joined with one space, and the word lists are concatenated in
                // left-to-right order, which LineText depends on.
                line = new CapturedTextLine(line.Text + " " + fragment.Text, Union(line.Bounds, fragment.Bounds), line.Words.Concat(fragment.Words).ToList());
            }

            rows.Add(line);
        }

        return rows;
    }

    private static bool SameRow(ImagePixelRect left, ImagePixelRect right)
    {
        // Two boxes share a row when their vertical overlap is at least half the smaller height.
        // The right box may start up to one smaller height before the left box ends, and at most
        // three larger heights after it.
        var overlap = Math.Min(left.Bottom, right.Bottom) - Math.Max(left.Top, right.Top);
        var smallerHeight = Math.Min(left.Height, right.Height);
        var gap = right.Left - left.Right;
        // Example: a left box with top 0, bottom 20 and right 100, and a right box with top 4,
        // bottom 22 and left 110. The overlap is 16, and 32 is at least 18. The gap is 10, which
        // lies between -18 and 60, so the two boxes join.
        return overlap * 2 >= smallerHeight && gap >= -smallerHeight && gap <= Math.Max(left.Height, right.Height) * 3;
    }

    private static ImagePixelRect Union(ImagePixelRect left, ImagePixelRect right)
    {
        return new ImagePixelRect(
            Math.Min(left.Left, right.Left),
            Math.Min(left.Top, right.Top),
            Math.Max(left.Right, right.Right),
            Math.Max(left.Bottom, right.Bottom));
    }

    private static List<TextSpan> FindSpans(string text)
    {
        // The order of detectors does not pick winners. ResolveOverlaps sorts by confidence and
        // length, so order only matters between spans that tie on both.
        var spans = new List<TextSpan>();
        AddMatches(spans, ApiKeyRegex(), text, SensitiveTextKind.ApiKey, 0.97);
        AddMatches(spans, JwtRegex(), text, SensitiveTextKind.Jwt, 0.95);
        AddMatches(spans, EmailRegex(), text, SensitiveTextKind.Email, 0.95);
        // Two URL detectors share one kind. A URL they both match yields two identical spans, and
        // ResolveOverlaps keeps just one of them.
        AddMatches(spans, CredentialUrlRegex(), text, SensitiveTextKind.CredentialUrl, 0.96);
        AddMatches(spans, TokenUrlRegex(), text, SensitiveTextKind.CredentialUrl, 0.96);
        AddMatches(spans, DatabaseUrlRegex(), text, SensitiveTextKind.CredentialUrl, 0.90);
        AddContextual(spans, CardRegex(), text, SensitiveTextKind.PaymentCard, 0.95);
        // IBAN candidates are kept only when the mod-97 check passes, so a run of letters and
        // digits with the right shape alone is not redacted.
        AddValidated(spans, IbanRegex(), text, SensitiveTextKind.Iban, 0.97, IsIbanChecksumValid);
        AddContextual(spans, Ipv4Regex(), text, SensitiveTextKind.IpAddress, 0.85);
        // The IPv6 regex also matches times and other colon runs, so IsIpv6 makes the final
        // decision.
        AddValidated(spans, Ipv6CandidateRegex(), text, SensitiveTextKind.IpAddress, 0.85, IsIpv6);
        AddPhones(spans, text);
        AddLabelledSecrets(spans, text);
        AddPersonalAndCardDetails(spans, text);
        AddEntropyTokens(spans, text);
        AddHexSecrets(spans, text);
        return spans;
    }

    /// <summary>
    /// Adds deterministic checks for data commonly displayed beside account,
    /// identity and card forms. Keyword context keeps plain numbers and dates
    /// outside their owning record from looking publishable.
    /// </summary>
    private static void AddPersonalAndCardDetails(List<TextSpan> spans, string text)
    {
        // Each detector here boxes only the captured value group, so labels such as "Bearer",
        // "CVV" or "DOB" stay visible.
        AddGroup(spans, BearerRegex(), text, SensitiveTextKind.Secret, 0.90);
        AddUnseparatedPasswords(spans, text);
        AddGroup(spans, CardExpiryRegex(), text, SensitiveTextKind.CardSecurity, 0.85);
        AddGroup(spans, CardCodeRegex(), text, SensitiveTextKind.CardSecurity, 0.85);
        AddGroup(spans, LabelledSsnRegex(), text, SensitiveTextKind.NationalId, 0.95);
        // An unlabelled SSN-shaped number gets a lower confidence than a labelled one and must
        // also pass the IsPlausibleSsn range checks.
        AddValidated(spans, SsnShapeRegex(), text, SensitiveTextKind.NationalId, 0.75, IsPlausibleSsn);
        AddGroup(spans, BirthDateRegex(), text, SensitiveTextKind.BirthDate, 0.90);
        AddGroup(spans, LabelledAddressRegex(), text, SensitiveTextKind.Address, 0.85);
        AddMatches(spans, StreetAddressRegex(), text, SensitiveTextKind.Address, 0.75);
    }

    /// <summary>
    /// Catches a post-label value missing its separator, but only when it contains
    /// both letters and digits, punctuation or symbols, and is not mask glyphs.
    /// </summary>
    private static void AddUnseparatedPasswords(List<TextSpan> spans, string text)
    {
        // Catches cases like "Password hunter2!", where OCR dropped the colon between label and
        // value.
        foreach (Match match in UnseparatedPasswordRegex().Matches(text))
        {
            var group = match.Groups["value"];
            bool hasLetter = false, hasPasswordShape = false;
            foreach (var c in group.ValueSpan)
            {
                hasLetter |= char.IsLetter(c);
                // Digits, punctuation and symbols all count as password shape. A bare word such as
                // "required" after "password" is therefore not flagged.
                hasPasswordShape |= char.IsDigit(c) || char.IsPunctuation(c) || char.IsSymbol(c);
            }

            // A value made only of mask characters, as password fields display, is not flagged.
            if (hasLetter && hasPasswordShape && !IsMaskGlyphs(group.ValueSpan))
            {
                spans.Add(new TextSpan(SensitiveTextKind.Secret, 0.6, group.Index, group.Length));
            }
        }
    }

    private static void AddGroup(List<TextSpan> spans, Regex regex, string text, SensitiveTextKind kind, double confidence)
    {
        foreach (Match match in regex.Matches(text))
        {
            // Every regex given to AddGroup must define a group named value, since only that group
            // is boxed.
            var group = match.Groups["value"];
            // Sentence punctuation is not identifying text and must not make
            // a value followed by a full stop a miss while the same value elsewhere is redacted.
            var length = group.ValueSpan.TrimEnd(".,;)]\"' ").Length;
            // A value made only of trailing punctuation trims to nothing and is dropped.
            if (length > 0)
            {
                spans.Add(new TextSpan(kind, confidence, group.Index, length));
            }
        }
    }

    /// <summary>
    /// A high-entropy token is flagged regardless of label. Minimum length is 24;
    /// requiring upper case, lower case and digits, and rejecting hex-only runs,
    /// keeps words, paths, UUIDs and plain hex ids out.
    /// </summary>
    private static void AddEntropyTokens(List<TextSpan> spans, string text)
    {
        foreach (var match in TokenRegex().EnumerateMatches(text))
        {
            // Trailing sentence punctuation is trimmed, but '=' is kept, because base64 padding
            // belongs to the token.
            var value = text.AsSpan(match.Index, match.Length).TrimEnd(".,;)]\"'");
            var start = match.Index;

            // For "key=Abc...==" the trailing padding is ignored while looking for the last '=',
            // so the span starts after "key=" and still ends with the padding.
            var separator = value.TrimEnd('=').LastIndexOf('=');
            if (separator >= 0)
            {
                start += separator + 1;
                value = value[(separator + 1)..];
            }

            // The 24 characters before the value are checked for a hash or id label such as
            // "sha256:" or "commit". A high-entropy digest next to one is therefore not flagged.
            if (!HexDigestLabelRegex().IsMatch(
                text.AsSpan(Math.Max(0, start - 24), start - Math.Max(0, start - 24))) &&
                value.Length >= 24 &&
                HasMixedClasses(value) &&
                ShannonEntropy(value) >= 3.8)
            {
                // These values are found with no label, so they get a lower confidence than the
                // prefix or labelled detectors and lose overlaps to them.
                spans.Add(new TextSpan(SensitiveTextKind.Secret, 0.7, start, value.Length));
            }
        }
    }

    /// <summary>
    /// Hex-only tokens carry no class signal and may also be hashes: 40-character
    /// runs and runs over 128 characters are rejected up front. The residue needs
    /// both a letter and a digit, and must not sit beside a hash-digest label.
    /// </summary>
    private static void AddHexSecrets(List<TextSpan> spans, string text)
    {
        foreach (var match in HexSecretRegex().EnumerateMatches(text))
        {
            var token = text.AsSpan(match.Index, match.Length);
            // A value of exactly 40 hex characters is always skipped, whatever its label. Values
            // over 128 characters and values lacking either a letter or a digit are skipped as
            // well.
            if (token.Length > 128 || token.Length == 40 || !HasLetterAndDigit(token))
            {
                continue;
            }

            var labelStart = Math.Max(0, match.Index - 24);
            // Uses the same 24-character lookback and digest-label test as AddEntropyTokens.
            if (!HexDigestLabelRegex().IsMatch(text.AsSpan(labelStart, match.Index - labelStart)))
            {
                spans.Add(new TextSpan(SensitiveTextKind.Secret, 0.65, match.Index, match.Length));
            }
        }
    }

    /// <summary>Whether the token carries at least one ASCII letter and one digit.</summary>
    private static bool HasLetterAndDigit(ReadOnlySpan<char> value)
    {
        var hasLetter = false;
        var hasDigit = false;
        foreach (var c in value)
        {
            // Only ASCII letters and digits count, in line with the hex alphabet the caller
            // matched.
            hasLetter |= char.IsAsciiLetter(c);
            hasDigit |= char.IsAsciiDigit(c);
        }

        return hasLetter && hasDigit;
    }

    private static bool HasMixedClasses(ReadOnlySpan<char> value)
    {
        bool upper = false, lower = false, digit = false, hexOnly = true;
        foreach (var c in value)
        {
            upper |= char.IsAsciiLetterUpper(c);
            lower |= char.IsAsciiLetterLower(c);
            digit |= char.IsAsciiDigit(c);
            // A hyphen keeps a run counted as hex-only, so UUIDs made of hex groups and hyphens
            // are rejected here.
            hexOnly &= char.IsAsciiHexDigit(c) || c == '-';
        }

        return upper && lower && digit && !hexOnly;
    }

    private static bool IsPlausibleSsn(ReadOnlySpan<char> value)
    {
        // The fixed slices assume the ddd-dd-dddd shape that SsnShapeRegex guarantees. They would
        // throw on any other layout.
        var area = int.Parse(value.Slice(0, 3), CultureInfo.InvariantCulture);
        var group = int.Parse(value.Slice(4, 2), CultureInfo.InvariantCulture);
        var serial = int.Parse(value.Slice(7, 4), CultureInfo.InvariantCulture);
        // Rejects an area of 0, 666 or 900 and above, and any group or serial made only of zeros.
        // For example, 000-12-3456 and 123-00-4567 both fail.
        return area > 0 && area != 666 && area < 900 && group > 0 && serial > 0;
    }

    private static void AddMatches(List<TextSpan> spans, Regex regex, string text, SensitiveTextKind kind, double confidence)
    {
        AddValidated(spans, regex, text, kind, confidence, static _ => true);
    }

    private static void AddValidated(
        List<TextSpan> spans, Regex regex, string text, SensitiveTextKind kind, double confidence, SpanValidator validate)
    {
        foreach (var match in regex.EnumerateMatches(text))
        {
            // The span length comes from the trimmed value, so "10.0.0.1." yields a span ending
            // before the final period. Both the validator and the kept span use the same trimmed
            // text.
            var value = text.AsSpan(match.Index, match.Length).TrimEnd(".,;)]\"'");
            if (value.Length > 0 && validate(value))
            {
                spans.Add(new TextSpan(kind, confidence, match.Index, value.Length));
            }
        }
    }

    /// <summary>
    /// Card numbers need a valid Luhn sum plus card context or grouping; other
    /// kinds are kept unless the surrounding text marks them as a version number.
    /// </summary>
    private static void AddContextual(List<TextSpan> spans, Regex regex, string text, SensitiveTextKind kind, double confidence)
    {
        foreach (var match in regex.EnumerateMatches(text))
        {
            var value = text.AsSpan(match.Index, match.Length);
            // A card number needs a valid Luhn sum and either nearby card wording or a grouped
            // layout. Any other kind, IPv4 in the calls shown, is dropped only when the context
            // marks it as a version number.
            var accepted = kind == SensitiveTextKind.PaymentCard
                ? IsLuhnValid(value) && (SensitiveTextContext.HasCardContext(text, match.Index) || IsGroupedCardShape(value))
                : !SensitiveTextContext.IsVersion(text, match.Index, value);
            if (accepted)
            {
                spans.Add(new TextSpan(kind, confidence, match.Index, match.Length));
            }
        }
    }

    private static void AddPhones(List<TextSpan> spans, string text)
    {
        foreach (var match in PhoneRegex().EnumerateMatches(text))
        {
            var raw = text.AsSpan(match.Index, match.Length);
            // The regex may include surrounding spaces. The span start moves forward to the first
            // kept character so the box does not grow into a neighbouring word.
            var value = raw.Trim();
            var digits = CountDigits(value);
            var start = match.Index + raw.IndexOf(value, StringComparison.Ordinal);
            // Must hold 9 to 15 digits, whatever its separators, and pass the context check. For
            // example, "+1 (555) 123-4567" has 11 digits.
            if (digits < 9 || digits > 15 || !SensitiveTextContext.IsPhone(text, start, value))
            {
                continue;
            }

            // A leading '+' marks an international number, which earns the higher confidence.
            var confidence = value[0] == '+' ? 0.85 : 0.6;
            spans.Add(new TextSpan(SensitiveTextKind.Phone, confidence, start, value.Length));
        }
    }

    private static void AddLabelledSecrets(List<TextSpan> spans, string text)
    {
        foreach (Match match in LabelledSecretRegex().Matches(text))
        {
            var value = match.Groups["value"];
            var label = match.Groups["label"];
            // Only the pass and pwd labels start with p, so this flags password-style labels.
            var isPassword = label.Value.StartsWith('p') || label.Value.StartsWith('P');
            // Because && binds tighter than ||, a value is strong when it is 20 or more characters
            // with entropy of at least 3.5, or 16 or more characters under a credential label.
            var isStrong = value.Length >= 20 && ShannonEntropy(value.ValueSpan) >= 3.5 ||
                           value.Length >= 16 && SensitiveTextContext.IsCredentialLabel(label.ValueSpan);
            // Values that the context helper treats as identifiers for their label are skipped
            // before any strength test.
            if (SensitiveTextContext.IsIdentifier(value.ValueSpan, label.ValueSpan))
            {
                continue;
            }

            // A weak value is kept only under a password label, and only if it has at least 6
            // characters and is not mask glyphs. Such a value gets confidence 0.6, and a strong
            // one gets 0.85.
            if (isStrong || isPassword && value.Length >= 6 && !IsMaskGlyphs(value.ValueSpan))
            {
                spans.Add(new TextSpan(SensitiveTextKind.Secret, isStrong ? 0.85 : 0.6, value.Index, value.Length));
            }
        }
    }

    [GeneratedRegex("-----BEGIN [A-Z0-9 ]*PRIVATE KEY-----")]
    private static partial Regex PrivateKeyHeaderRegex();

    [GeneratedRegex(@"\b(?:sk(?:-(?:(?:proj|ant) ?-)?| (?:proj|ant) ?-)[A-Za-z0-9_-]{16,}|[rs]k[_ ][lI]ive[_ ][A-Za-z0-9]{16,}|ghp[_ ][A-Za-z0-9]{20,}|github[_ ]pat[_ ][A-Za-z0-9_]{20,}|gh[ousr][_ ][A-Za-z0-9]{20,}|AKIA[0-9A-Z]{16}|xox[abpr]-[A-Za-z0-9-]{10,}|A[Il1|]za[0-9A-Za-z_-]{30,})")]
    private static partial Regex ApiKeyRegex();

    [GeneratedRegex(@"\beyJ[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}")]
    private static partial Regex JwtRegex();

    [GeneratedRegex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)*\.[A-Za-z]{2,}")]
    private static partial Regex EmailRegex();

    /// <summary>Scheme, username and an embedded password or token.</summary>
    /// <remarks>
    /// The scheme separator and the user-info colon tolerate the single space OCR
    /// may put around punctuation, and the user name may hold one space.
    /// </remarks>
    [GeneratedRegex(@"\b[a-zA-Z][a-zA-Z0-9+.-]*\s?:\s?/\s?/\s?[^\s/:@]+(?: [^\s/:@]+)?\s?:\s?[^\s/@]+@\S+(?:\s?:\s?\d+)?(?:\s?/\s?[^\s]*)?")]
    private static partial Regex CredentialUrlRegex();

    /// <summary>
    /// HTTP(S) URLs whose query names a token, key, password or signature.
    /// </summary>
    [GeneratedRegex(@"\bhttps?://\S+?[?&](?:access_token|token|api[_-]?key|key|secret|password|pwd|sig|signature|auth|code|client_secret)=[^\s&]+\S*", RegexOptions.IgnoreCase)]
    private static partial Regex TokenUrlRegex();

    /// <summary>
    /// Matches 13 to 19 digits, which may be split by spaces or hyphens, as long as the run has no
    /// digit or hyphen directly on either side.
    /// </summary>
    [GeneratedRegex(@"(?<![\d-])\d(?:[ -]*\d){12,18}(?![\d-])")]
    private static partial Regex CardRegex();

    /// <remarks>
    /// The check digits also admit the letters OCR may return in place of digits.
    /// </remarks>
    [GeneratedRegex(@"\b[A-Z]{2}[0-9Og]{2}(?: ?[A-Za-z0-9]){11,30}\b")]
    private static partial Regex IbanRegex();

    /// <summary>
    /// Each octet is limited to 0 through 255, and the lookarounds reject addresses that run on
    /// into letters, digits or further dots.
    /// </summary>
    [GeneratedRegex(@"(?<![\w.])(?:(?:25[0-5]|2[0-4]\d|1?\d?\d)\.){3}(?:25[0-5]|2[0-4]\d|1?\d?\d)(?![\w.])")]
    private static partial Regex Ipv4Regex();

    /// <summary>
    /// Hex groups may be empty, so compressed forms like "fe80::1" match. The result is only a
    /// candidate until IsIpv6 parses it.
    /// </summary>
    [GeneratedRegex(@"(?<![\w:])[0-9A-Fa-f]{0,4}(?::[0-9A-Fa-f]{0,4}){2,7}(?![\w:])")]
    private static partial Regex Ipv6CandidateRegex();

    /// <summary>
    /// Allows an optional '+', parenthesised groups and space, dot or hyphen separators. The digit
    /// count is enforced later in AddPhones.
    /// </summary>
    [GeneratedRegex(@"(?<![\w+])\+?\(?\d{1,4}\)?(?:[ .-]?\(?\d{2,4}\)?){2,5}(?![\w])")]
    private static partial Regex PhoneRegex();

    [GeneratedRegex(@"(?<![A-Za-z])(?<label>api[_ -]?key|key|secret|token|pass(?:wo(?:rd)?|wd)|pwd|client\s?[_ -]?\s?secret|access[_ -]?key|access[_ -]?token|auth)\b[""']?\s*[:=]\s*[""']?(?<value>[^\s""',;]{6,})", RegexOptions.IgnoreCase)]
    private static partial Regex LabelledSecretRegex();

    /// <summary>
    /// The first letter may be B, S or 8, so OCR misreads of "Bearer" still match. The value may
    /// continue across dot-separated parts that have spaces around them.
    /// </summary>
    [GeneratedRegex(@"\b[BS8]earer\s+(?<value>[A-Za-z0-9._~+/=-]{20,}(?:\s?\.\s?[A-Za-z0-9._~+/=-]+)*)")]
    private static partial Regex BearerRegex();

    /// <remarks>
    /// The scheme separator and the user-info colon tolerate the spaces OCR may
    /// insert around punctuation.
    /// </remarks>
    [GeneratedRegex(@"\b(?:postgres(?:ql)?|mysql|mariadb|mongodb(?:\+srv)?|rediss?|amqps?|mssql|sqlserver|s?ftp|smtps?)\s?:\s?/\s?/\s?[^\s/:@]+(?: [^\s/:@]+)?\s?:\s?\S{4,}(?:\s?[:@*/.]\s?\S+)*", RegexOptions.IgnoreCase)]
    private static partial Regex DatabaseUrlRegex();

    [GeneratedRegex(@"\bpass(?:wo(?:rd)?|wd)\s+(?<value>[^\s:=""',;]{6,})", RegexOptions.IgnoreCase)]
    private static partial Regex UnseparatedPasswordRegex();

    [GeneratedRegex(@"\b(?:exp(?:iry|ires|iration|i)?(?:\s+date)?|valid\s+(?:thru|through|until)|mm\s?/\s?yy)\s*[#:=-]?\s*(?<value>(?:0[1-9]|1[0-2])\s?/\s?(?:\d{4}|\d{2}))\b", RegexOptions.IgnoreCase)]
    private static partial Regex CardExpiryRegex();

    [GeneratedRegex(@"\b(?:cv[cve2]?2?|csc|cid|security\s+code|card\s+code)\s*[#:=-]?\s*(?<value>\d{3,4})\b", RegexOptions.IgnoreCase)]
    private static partial Regex CardCodeRegex();

    [GeneratedRegex(@"\b(?:ssn|ss#|social\s+security(?:\s+(?:number|no))?|ss)\s*[#:=-]?\s*(?<value>\d{3}[- ]?\d{2}[- ]?\d{4})\b", RegexOptions.IgnoreCase)]
    private static partial Regex LabelledSsnRegex();

    [GeneratedRegex(@"(?<![\d-])\d{3}-\d{2}-\d{4}(?![\d-])")]
    private static partial Regex SsnShapeRegex();

    [GeneratedRegex(@"\b(?:date\s+of\s+b\w*|d\.?o\.?b\.?|birth\s?(?:date|day)|born)\s*[#:=-]?\s*(?<value>\d{1,4}\s?[-./]\s?\d{1,2}\s?[-./]\s?\d{2,4}|\d{1,2}\s+[A-Za-z]{3,9}\.?\s+\d{4}|[A-Za-z]{3,9}\.?\s+\d{1,2},?\s+\d{4})", RegexOptions.IgnoreCase)]
    private static partial Regex BirthDateRegex();

    /// <summary>
    /// The lookaheads require at least one digit and a run of three letters, and an '@' anywhere in
    /// the value rules it out. A bare house number or an email after "Address:" is therefore
    /// skipped.
    /// </summary>
    [GeneratedRegex(@"(?:\b(?:home|street|mailing|billing|shipping|postal)\s+)?\w*ddress\s*[:=-]\s*(?<value>(?=[^@\n]*\d)(?=[^@\n]*[A-Za-z]{3})[^@\n]{6,})", RegexOptions.IgnoreCase)]
    private static partial Regex LabelledAddressRegex();

    /// <remarks>
    /// Requires a terminal abbreviation, allowing only one separating period,
    /// then permits a locality segment.
    /// </remarks>
    [GeneratedRegex(@"\b\d{1,6}\s+(?:[A-Z][a-z]+\s+){1,4}(?:Street|St|Avenue|Ave|Road|Rd|Terrace|Ter|Boulevard|Blvd|Lane|Ln|Drive|Dr|Court|Ct|Way|Place|Pl|Parkway|Pkwy|Circle|Cir|Highway|Hwy)\b\.?(?:,[^@\n]{2,60})?")]
    private static partial Regex StreetAddressRegex();

    /// <summary>
    /// The lookbehind stops a match from starting partway through a longer run of the same
    /// characters, so each token is matched from its first character.
    /// </summary>
    [GeneratedRegex(@"(?<![A-Za-z0-9_+/=-])[A-Za-z0-9_+/=-]{24,}")]
    private static partial Regex TokenRegex();

    /// <summary>
    /// Anchored to the end of the row, because this regex marks a row that holds only a label, with
    /// its value on the row below.
    /// </summary>
    [GeneratedRegex(@"(?:api\s?[_ -]?\s?key|secret(?:\s+key)?|access\s+(?:key|token)|(?:auth|bearer|access|api|bot|personal\s+access)?\s?token|pass(?:wo(?:rd)?|wd)|private\s+key)\s*[:*]?\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex FieldLabelRegex();

    [GeneratedRegex(@"(?<![0-9A-Za-z])[0-9a-fA-F]{30,}(?![0-9A-Za-z])")]
    private static partial Regex HexSecretRegex();

    /// <summary>
    /// Anchored to the end of the text it is given, so only a label right before the value,
    /// followed by any non-word characters, counts.
    /// </summary>
    [GeneratedRegex(@"(?:sha\d*|commit|hash|checksum|digest|md5|etag|uuid|guid|trace|span|request|revision|\brev|object|oid|(?<![A-Za-z])id)\W*$", RegexOptions.IgnoreCase)]
    private static partial Regex HexDigestLabelRegex();

    /// <summary>Copies the word-level stream that OCR emitted for the line.</summary>
    private sealed class LineText : IDisposable
    {
        /// <summary>
        /// Words in order, as JoinRows concatenated them. _wordStarts[i] is the offset of word i
        /// within Text.
        /// </summary>
        private readonly IReadOnlyList<CapturedTextWord> _words;
        /// <summary>
        /// Rented from the shared pool, so it may be longer than the word count. Only the first
        /// _words.Count entries are valid.
        /// </summary>
        private readonly int[] _wordStarts;
        private readonly ImagePixelRect _fallbackBounds;

        private LineText(
            string text,
            IReadOnlyList<CapturedTextWord> words,
            int[] wordStarts,
            ImagePixelRect fallbackBounds)
        {
            Text = text;
            _words = words;
            _wordStarts = wordStarts;
            _fallbackBounds = fallbackBounds;
        }

        public string Text { get; }

        /// <summary>
        /// Rebuilds the text as the words joined by single spaces, so every character offset maps
        /// to exactly one word or to a separating space.
        /// </summary>
        public static LineText Create(CapturedTextLine line)
        {
            var text = new StringBuilder();
            // Rents at least one slot so a line with no words still has a buffer for Dispose to
            // return.
            var starts = ArrayPool<int>.Shared.Rent(Math.Max(1, line.Words.Count));
            for (var index = 0; index < line.Words.Count; index++)
            {
                if (index > 0)
                {
                    text.Append(' ');
                }

                starts[index] = text.Length;
                text.Append(line.Words[index].Text);
            }

            // A line without words falls back to its own text and, in BoxFor,
            // to its own box.
            var value = line.Words.Count == 0 ? line.Text : text.ToString();
            return new LineText(value, line.Words, starts, line.Bounds);
        }

        /// <summary>
        /// Must run exactly once per instance. Classify's using declaration sees to that.
        /// </summary>
        public void Dispose()
        {
            ArrayPool<int>.Shared.Return(_wordStarts);
        }

        /// <summary>
        /// Returns the padded union of the boxes of every word that the span touches.
        /// </summary>
        public ImagePixelRect BoxFor(int start, int length, ImagePixelRect imageBounds, int padPixels)
        {
            // With no words, the span cannot be located inside the line, so the whole line box is
            // used.
            if (_words.Count == 0)
            {
                return Pad(_fallbackBounds, imageBounds, padPixels);
            }

            var end = start + length;
            ImagePixelRect? bounds = null;
            // BinarySearch is limited to the valid prefix. A miss gives the complement of the next
            // larger start, and subtracting one selects the word containing the start. For words
            // starting at 0 and 5, a span at 6 gives ~2, so the search begins at word 1.
            var firstStart = Array.BinarySearch(_wordStarts, 0, _words.Count, start);
            firstStart = firstStart >= 0 ? firstStart : Math.Max(0, ~firstStart - 1);
            for (var index = firstStart; index < _words.Count; index++)
            {
                var wordStart = _wordStarts[index];
                var wordEnd = wordStart + _words[index].Text.Length;
                // Words are in offset order, so the first word starting at or after the span's end
                // ends the scan.
                if (wordStart >= end)
                {
                    break;
                }

                if (wordEnd > start)
                {
                    var wordBounds = _words[index].Bounds;
                    bounds = bounds is null ? wordBounds : Union(bounds.Value, wordBounds);
                }
            }

            // Returns the default rect, which the caller treats as empty, when no word overlapped.
            return bounds is null ? default : Pad(bounds.Value, imageBounds, padPixels);
        }

        private static ImagePixelRect Union(ImagePixelRect left, ImagePixelRect right)
        {
            return new ImagePixelRect(
                Math.Min(left.Left, right.Left), Math.Min(left.Top, right.Top),
                Math.Max(left.Right, right.Right), Math.Max(left.Bottom, right.Bottom));
        }
    }

    /// <summary>A detected token, as a range over the line text and its confidence.</summary>
    private readonly record struct TextSpan(SensitiveTextKind Kind, double Confidence, int Start, int Length)
    {
        /// <summary>
        /// Exclusive end offset. ResolveOverlaps uses it to size its mask.
        /// </summary>
        public int End => Start + Length;
    }

    private delegate bool SpanValidator(ReadOnlySpan<char> value);

    /// <summary>
    /// Resolves regional conflicts by confidence, then longer span, using a
    /// pooled mask rather than a new array for every line.
    /// </summary>
    private static List<TextSpan> ResolveOverlaps(List<TextSpan> spans)
    {
        // With zero or one span there is nothing to resolve, and the list is returned as it is.
        if (spans.Count < 2)
        {
            return spans;
        }

        // Sorting by confidence and then length lets the first span to claim a region win. For
        // example, an API key at 0.97 beats an entropy secret at 0.7 covering the same characters.
        spans.Sort((left, right) =>
        {
            var byConfidence = right.Confidence.CompareTo(left.Confidence);
            return byConfidence != 0 ? byConfidence : right.Length.CompareTo(left.Length);
        });

        var maxEnd = 0;
        foreach (var span in spans)
        {
            maxEnd = Math.Max(maxEnd, span.End);
        }

        // One byte per character up to the furthest span end. The pool may hand back a larger
        // array, so only the first maxEnd bytes are sliced and cleared.
        var taken = ArrayPool<byte>.Shared.Rent(maxEnd);
        try
        {
            var claimed = taken.AsSpan(0, maxEnd);
            claimed.Clear();
            var kept = 0;
            for (var index = 0; index < spans.Count; index++)
            {
                var span = spans[index];
                var region = claimed.Slice(span.Start, span.Length);
                // A span is kept only if none of its characters are already claimed, so a span
                // that partly overlaps a winner is dropped entirely rather than trimmed.
                if (!region.Contains((byte)1))
                {
                    region.Fill(1);
                    // Kept spans are compacted in place to the front of the list, and the leftover
                    // tail is removed afterwards.
                    spans[kept++] = span;
                }
            }

            spans.RemoveRange(kept, spans.Count - kept);
            // The result is reordered by start offset, left to right across the line.
            spans.Sort((left, right) => left.Start.CompareTo(right.Start));
            return spans;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(taken);
        }
    }

    internal static ImagePixelRect Pad(ImagePixelRect rect, ImagePixelRect imageBounds, int padPixels)
    {
        // Grows the rect by padPixels on every side and clamps it to the image. For example, a
        // left edge of 3 with a pad of 5 and an image left of 0 becomes 0.
        return new ImagePixelRect(
            Math.Max(imageBounds.Left, rect.Left - padPixels),
            Math.Max(imageBounds.Top, rect.Top - padPixels),
            Math.Min(imageBounds.Right, rect.Right + padPixels),
            Math.Min(imageBounds.Bottom, rect.Bottom + padPixels));
    }

    private static bool IsLuhnValid(ReadOnlySpan<char> value)
    {
        var sum = 0;
        var digits = 0;
        var nonZero = false;
        var doubleIt = false;
        // Walks from the rightmost digit and skips spaces and hyphens. Every second digit is
        // doubled, and 9 is subtracted when the double exceeds 9.
        for (var index = value.Length - 1; index >= 0; index--)
        {
            if (!char.IsAsciiDigit(value[index]))
            {
                continue;
            }

            var digit = value[index] - '0';
            nonZero |= digit != 0;
            if (doubleIt)
            {
                digit = digit * 2 > 9 ? digit * 2 - 9 : digit * 2;
            }

            sum += digit;
            digits++;
            doubleIt = !doubleIt;
        }

        // Also requires 13 to 19 digits and at least one non-zero digit. For example, 79927398713
        // sums to 70, which passes the mod-10 test, but it is rejected because it has only 11
        // digits.
        return nonZero && digits is >= 13 and <= 19 && sum % 10 == 0;
    }

    private static bool IsIbanChecksumValid(ReadOnlySpan<char> value)
    {
        // An IBAN holds at most 34 characters.
        Span<char> normalized = stackalloc char[34];
        var length = 0;
        foreach (var character in value)
        {
            if (character == ' ')
            {
                continue;
            }

            // More than 34 non-space characters cannot be an IBAN, and fewer than 15 are rejected
            // below.
            if (length == normalized.Length)
            {
                return false;
            }

            normalized[length++] = character;
        }

        if (length < 15)
        {
            return false;
        }

        var remainder = 0;
        for (var index = 0; index < length; index++)
        {
            // Reads the characters as if the first four, country and check digits, were moved to
            // the end, as the IBAN mod-97 check requires. The rotation is done by index, with no
            // copy.
            var source = normalized[(index + 4) % length];
            var value2 = char.IsAsciiDigit(source) ? source - '0' : char.ToUpperInvariant(source) - 'A' + 10;
            // A letter becomes 10 to 35 and adds two decimal places, so the remainder is
            // multiplied by 100. Reducing mod 97 at each step keeps the number small, and a valid
            // IBAN leaves a remainder of 1.
            remainder = value2 < 10 ? (remainder * 10 + value2) % 97 : (remainder * 100 + value2) % 97;
        }

        return remainder == 1;
    }

    private static bool IsIpv6(ReadOnlySpan<char> value)
    {
        var hasHex = false;
        foreach (var c in value) hasHex |= char.IsAsciiHexDigit(c);
        // Requiring a hex digit and at least two colons rejects a bare "::" and colon-separated
        // times before the parse. The parse must also yield an IPv6 address, not IPv4.
        return hasHex && value.Count(':') >= 2 && IPAddress.TryParse(value, out var address) &&
               address.AddressFamily == AddressFamily.InterNetworkV6;
    }

    private static int CountDigits(ReadOnlySpan<char> value)
    {
        var digits = 0;
        foreach (var c in value) digits += char.IsAsciiDigit(c) ? 1 : 0;
        return digits;
    }

    private static bool IsMaskGlyphs(ReadOnlySpan<char> value)
    {
        foreach (var c in value)
        {
            switch (c)
            {
                case '*':
                case '.':
                // The two code points are the bullet and the black circle, which password fields
                // commonly show in place of characters.
                case '\u2022':
                case '\u25CF':
                    break;
                default:
                    return false;
            }
        }

        return true;
    }

    private static double ShannonEntropy(ReadOnlySpan<char> value)
    {
        // Counts are kept per ASCII code. Every character at or above 128 is counted in slot 0, so
        // non-ASCII text scores lower than its real variety would give.
        Span<int> counts = stackalloc int[128];
        counts.Clear();
        foreach (var character in value)
        {
            var index = character < counts.Length ? character : 0;
            counts[index]++;
        }

        var entropy = 0.0;
        foreach (var count in counts)
        {
            if (count > 0)
            {
                // Entropy is in bits per character. "aabb" scores 1.0, and 24 distinct characters
                // score about 4.58. An empty value scores 0.
                var probability = (double)count / value.Length;
                entropy -= probability * Math.Log2(probability);
            }
        }

        return entropy;
    }
}
