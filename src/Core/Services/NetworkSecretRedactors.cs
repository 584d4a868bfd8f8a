/*
 * Holds two case-insensitive, source-generated patterns that find credentials in connection URIs
 * and values written after a password keyword.
 */
using System.Text.RegularExpressions;

namespace GaldaVio.Core.Services;

public sealed partial class NetworkSecretRedactor
{
    [GeneratedRegex(@"\b(?:postgres(?:ql)?|mysql|mariadb|mongodb(?:\+srv)?|rediss?|amqps?|mssql|sqlserver|s?ftp|smtps?)\s?:\s?/\s?/\s?[^\s/:@]+(?: [^\s/:@]+)?\s?:\s?\S{4,}(?:\s?[:@*/.]\s?\S+)*",
        RegexOptions.IgnoreCase)]
    private static partial Regex CredentialUriRegex();

    /// <summary>
    /// The value group takes six or more characters after passwd, passwo or password and
    /// whitespace, stopping at spaces, quotes, ':', '=', ',' or ';'.
    /// </summary>
    [GeneratedRegex(@"\bpass(?:wo(?:rd)?|wd)\s+(?<value>[^\s:=\x22',;]{6,})",
        RegexOptions.IgnoreCase)]
    private static partial Regex PasswordAssignmentRegex();
}
