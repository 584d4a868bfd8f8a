using System.Text.RegularExpressions;

namespace GaldaVio.Core.Privacy;

public static partial class PiiPatterns
{
    /// <summary>
    /// Matches a labelled address line (e.g. "Shipping address: ...") and captures its
    /// value in the <c>value</c> group. The value must contain a digit and at least
    /// three consecutive letters.
    /// </summary>
    [GeneratedRegex(@"(?:\b(?:home|street|mailing|billing|shipping|postal)\s+)?\w*ddress\s*[:=-]\s*(?<value>(?=[^@\n]*\d)(?=[^@\n]*[A-Za-z]{3})[^@\n]{6,})", RegexOptions.IgnoreCase)]
    internal static partial Regex AddressLineRegex();

    /// <summary>
    /// Matches a common street address: house number, one to four capitalised words,
    /// a street type and an optional trailing locality part after a comma.
    /// </summary>
    [GeneratedRegex(@"\b\d{1,6}\s+(?:[A-Z][a-z]+\s+){1,4}(?:Street|St|Avenue|Ave|Road|Rd|Terrace|Ter|Boulevard|Blvd|Lane|Ln|Drive|Dr|Court|Ct|Way|Place|Pl|Parkway|Pkwy|Circle|Cir|Highway|Hwy)\b\.?(?:,[^@\n]{2,60})?")]
    internal static partial Regex StreetAddressRegex();
}
