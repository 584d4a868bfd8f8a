/*
 * Source-generated regexes: three check whether text ends in a label word plus separators, and one
 * finds numeric dates.
 */
using System.Text.RegularExpressions;

namespace GaldaVio.Core;

public static partial class Detection
{
    /// <summary>
    /// The lookbehind rejects keywords preceded by a letter, so "myhost:" fails and "IP address ="
    /// matches.
    /// </summary>
    [GeneratedRegex(
        @"(?<![A-Za-z])(?:ip(?:v4)?(?:[ -]address)?|host|address|server|gateway|dns)\s*[#:=""' -]*$",
        RegexOptions.IgnoreCase)]
    internal static partial Regex NetworkAddressHintRegex();

    [GeneratedRegex(
        @"\b(?:phone|telephone|tel|mobile|fax|contact)(?:\s+(?:number|no))?\s*[#:=""' -]*$",
        RegexOptions.IgnoreCase)]
    internal static partial Regex PhoneHintRegex();

    [GeneratedRegex(
        @"\b(?:date|time|invoice|order|receipt|reference|tracking|id|version|build)(?:\s+(?:number|no|id))?\s*[#:=""' -]*$",
        RegexOptions.IgnoreCase)]
    internal static partial Regex ReferenceNumberHintRegex();

    /// <summary>
    /// Matches year-first forms like 2024-01-05 or short forms like 5/1/24, with no range checks.
    /// </summary>
    [GeneratedRegex(
        @"(?:^|\s)(?:\d{4}[-./]\d{1,2}[-./]\d{1,2}|\d{1,2}[-./]\d{1,2}[-./]\d{2,4})(?:$|[ T])",
        RegexOptions.None)]
    internal static partial Regex NumericDateRegex();
}
