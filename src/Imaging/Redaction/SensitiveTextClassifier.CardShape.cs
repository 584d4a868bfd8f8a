namespace GaldaVio.Imaging.Redaction;

internal static partial class SensitiveTextClassifier
{
    /// <summary>
    /// Digits printed the way cards print them: groups of four separated by spaces or dashes,
    /// with a shorter last group allowed (4-4-4-4, 4-4-4-1..4) or the 4-6-5 layout of 15-digit
    /// cards. A plain run of digits is not grouped.
    /// </summary>
    private static bool IsGroupedCardShape(ReadOnlySpan<char> value)
    {
        Span<int> groups = stackalloc int[8];
        var count = 0;
        var current = 0;
        char? separator = null;
        foreach (var character in value)
        {
            if (char.IsAsciiDigit(character))
            {
                current++;
                continue;
            }

            // One kind of separator, one at a time, between digit groups.
            if (current == 0 || count == groups.Length || (separator is { } seen && seen != character)) return false;
            separator = character;
            groups[count++] = current;
            current = 0;
        }

        if (current == 0 || count == groups.Length) return false;
        groups[count++] = current;
        if (count < 3) return false;
        var used = groups[..count];
        if (used.Length == 3 && used[0] == 4 && used[1] == 6 && used[2] == 5) return true;
        for (var index = 0; index < used.Length - 1; index++)
        {
            if (used[index] != 4) return false;
        }

        return used[^1] is >= 1 and <= 4;
    }
}
