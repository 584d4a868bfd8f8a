using System.Globalization;

namespace GaldaVio.Windows;

/// <summary>
/// The editor's one time format, minutes:seconds.milliseconds (hours are added past an hour),
/// and its parser for typed times, which also takes plain seconds and h:mm:ss forms.
/// </summary>
internal static class RecordingTimecode
{
    /// <summary>Formats 100-ns ticks; negative times show as zero. 12,345,678 ticks is "00:01.235".</summary>
    public static string Format(long timestamp100Nanoseconds)
    {
        long milliseconds = (long)Math.Round(Math.Max(0, timestamp100Nanoseconds) / 10_000d, MidpointRounding.AwayFromZero);
        return FormatMilliseconds(milliseconds);
    }

    public static string FormatSeconds(decimal seconds)
    {
        long milliseconds = (long)decimal.Round(Math.Max(0m, seconds) * 1000m, 0, MidpointRounding.AwayFromZero);
        return FormatMilliseconds(milliseconds);
    }

    /// <summary>
    /// Reads "75.5", "1:15.5" or "0:01:15.500" as seconds; null when the text is not a time.
    /// </summary>
    public static decimal? TryParseSeconds(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        string[] parts = text.Trim().Split(':');
        if (parts.Length > 3)
        {
            return null;
        }

        decimal total = 0;
        for (int index = 0; index < parts.Length; index++)
        {
            bool last = index == parts.Length - 1;
            if (!decimal.TryParse(parts[index], last ? NumberStyles.AllowDecimalPoint : NumberStyles.None,
                    CultureInfo.InvariantCulture, out decimal value))
            {
                return null;
            }
            // Minutes and seconds after the first field must stay below 60.
            if (index > 0 && value >= 60)
            {
                return null;
            }
            total = total * 60 + value;
        }
        return total;
    }

    private static string FormatMilliseconds(long milliseconds)
    {
        long hours = milliseconds / 3_600_000;
        long minutes = milliseconds / 60_000 % 60;
        long seconds = milliseconds / 1000 % 60;
        long fraction = milliseconds % 1000;
        return hours > 0
            ? string.Create(CultureInfo.InvariantCulture, $"{hours}:{minutes:00}:{seconds:00}.{fraction:000}")
            : string.Create(CultureInfo.InvariantCulture, $"{minutes:00}:{seconds:00}.{fraction:000}");
    }
}
