/*
 * Reads SubRip and WebVTT subtitle text into time-ordered cues, and writes cues back out in either
 * format. Times are held as 100-nanosecond ticks throughout: parsing converts from milliseconds,
 * and formatting rounds back to the nearest millisecond. ParseFile checks that the file exists and
 * is within the size limit before handing its text to Parse. ToSourceCues shifts parsed cues onto
 * a recording's source timeline, and ToOutputCues clips edited cues to the trim range and maps
 * them to project time. TryWriteSidecar chains ToOutputCues and WriteSrt, writing a temporary file
 * that it then moves over the .srt beside the video.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace GaldaVio.Core;

internal static partial class SubtitleFormats
{
    public const long MaximumFileBytes = 16L * 1024 * 1024;

    /// <summary>
    /// Hours are optional, and either a comma or a dot may separate the milliseconds. Nothing
    /// anchors the end, so trailing text such as WebVTT cue settings is ignored.
    /// </summary>
    [GeneratedRegex(@"^\s*(?<start>(\d+:)?\d{1,2}:\d{1,2}[,.]\d{1,3})\s*-->\s*(?<end>(\d+:)?\d{1,2}:\d{1,2}[,.]\d{1,3})", RegexOptions.CultureInvariant)]
    private static partial Regex TimingLine();

    [GeneratedRegex(@"<[^>]*>", RegexOptions.CultureInvariant)]
    private static partial Regex MarkupTag();

    [GeneratedRegex(@"\{\\[^}]*\}", RegexOptions.CultureInvariant)]
    private static partial Regex AssOverride();

    public static SubtitleParseResult ParseFile(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists)
        {
            throw new FileNotFoundException("The subtitle file could not be found.", path);
        }
        if (info.Length > MaximumFileBytes)
        {
            throw new InvalidDataException("The subtitle file is larger than 16 MB.");
        }

        return Parse(File.ReadAllText(path, Encoding.UTF8));
    }

    public static SubtitleParseResult Parse(string text)
    {
        // The byte-order mark is stripped so WEBVTT detection sees the header, and CRLF and lone
        // CR both become LF so that blocks split on a single blank-line pattern.
        string normalized = (text ?? string.Empty).TrimStart('\uFEFF').Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        bool vtt = normalized.TrimStart().StartsWith("WEBVTT", StringComparison.Ordinal);
        // RemoveEmptyEntries drops the empty pieces left by runs of blank lines, and TrimEntries
        // removes leftover newlines at block edges.
        var entries = normalized.Split("\n\n", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var cues = new List<SubtitleFileCue>();
        int invalid = 0;

        foreach (string entry in entries)
        {
            var lines = entry.Split('\n');
            // Header, NOTE, STYLE and REGION blocks are skipped without being counted as invalid.
            if (vtt && (lines[0].StartsWith("WEBVTT", StringComparison.Ordinal) || lines[0].StartsWith("NOTE", StringComparison.Ordinal)
                || lines[0].StartsWith("STYLE", StringComparison.Ordinal) || lines[0].StartsWith("REGION", StringComparison.Ordinal)))
            {
                continue;
            }
            // The timing line must be first (a WebVTT cue with no identifier) or second (after an
            // SRT index or a cue id); anywhere else the block counts as invalid.
            int timingIndex = Array.FindIndex(lines, line => TimingLine().IsMatch(line));
            if (timingIndex < 0 || timingIndex > 1)
            {
                invalid++;
                continue;
            }
            var timing = TimingLine().Match(lines[timingIndex]);
            if (!TryParseTimestamp(timing.Groups["start"].Value, out long start)
                || !TryParseTimestamp(timing.Groups["end"].Value, out long end)
                || end <= start)
            {
                invalid++;
                continue;
            }

            // Each text line is cleaned and blank results are dropped, so a cue whose text strips
            // to nothing counts as invalid.
            string cueText = string.Join('\n', lines.Skip(timingIndex + 1).Select(CleanLine).Where(line => line.Length > 0));
            if (cueText.Length == 0)
            {
                invalid++;
                continue;
            }
            cues.Add(new SubtitleFileCue(start, end, cueText));
            // Parsing stops at 50,000 cues, and the blocks after that are neither parsed nor
            // counted.
            if (cues.Count >= 50_000)
            {
                break;
            }
        }

        // OrderBy is stable, so cues with equal starts keep their file order.
        return new SubtitleParseResult(cues.OrderBy(cue => cue.Start100Nanoseconds).ToArray(), invalid, vtt ? "WebVTT" : "SubRip");
    }

    private static string CleanLine(string line)
    {
        // HTML-style tags are removed before entity decoding, so an encoded "&lt;b&gt;" survives
        // as literal text.
        string withoutTags = MarkupTag().Replace(line, string.Empty);
        withoutTags = AssOverride().Replace(withoutTags, string.Empty);
        return WebUtility.HtmlDecode(withoutTags).Trim();
    }

    public static bool TryParseTimestamp(string value, out long ticks)
    {
        ticks = 0;
        // For "01:02:03,5" the parts are "01", "02" and "03.5". The fraction pads to "500", giving
        // 3,723,500 ms, or 37,235,000,000 ticks. Digits beyond three are truncated, and
        // NumberStyles.None rejects signs and spaces.
        string[] parts = value.Trim().Replace(',', '.').Split(':');
        if (parts.Length is < 2 or > 3)
        {
            return false;
        }
        long hours = 0;
        if (parts.Length == 3 && !long.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out hours))
        {
            return false;
        }
        string[] seconds = parts[^1].Split('.');
        if (!long.TryParse(parts[^2], NumberStyles.None, CultureInfo.InvariantCulture, out long minutes)
            || seconds.Length != 2
            || !long.TryParse(seconds[0], NumberStyles.None, CultureInfo.InvariantCulture, out long whole)
            || !long.TryParse(seconds[1].PadRight(3, '0')[..3], NumberStyles.None, CultureInfo.InvariantCulture, out long milliseconds)
            || minutes >= 60 || whole >= 60 || hours > 999)
        {
            return false;
        }

        // In the two-part form, such as "02:03.5", hours stay at zero.
        long totalMilliseconds = ((hours * 60 + minutes) * 60 + whole) * 1000 + milliseconds;
        ticks = totalMilliseconds * 10_000;
        return true;
    }

    public static string FormatTimestamp(long ticks, bool vtt)
    {
        // Adding half a millisecond of ticks before dividing rounds to the nearest millisecond, so
        // 12,345 ticks becomes 1 ms. Negative times clamp to zero. Hours do not wrap and may
        // exceed two digits.
        long milliseconds = Math.Max(0, (ticks + 5_000) / 10_000);
        long hours = milliseconds / 3_600_000;
        long minutes = (milliseconds / 60_000) % 60;
        long seconds = (milliseconds / 1_000) % 60;
        long remainder = milliseconds % 1_000;
        return string.Create(CultureInfo.InvariantCulture, $"{hours:00}:{minutes:00}:{seconds:00}{(vtt ? '.' : ',')}{remainder:000}");
    }

    public static string WriteSrt(IEnumerable<SubtitleFileCue> cues)
    {
        var builder = new StringBuilder();
        int index = 1;
        foreach (var cue in cues)
        {
            // Cues are numbered from 1 in enumeration order.
            builder.Append(index++.ToString(CultureInfo.InvariantCulture)).Append('\n');
            builder.Append(FormatTimestamp(cue.Start100Nanoseconds, false)).Append(" --> ")
                .Append(FormatTimestamp(cue.End100NanosecondsExclusive, false)).Append('\n');
            builder.Append(cue.Text.Replace("\r", string.Empty, StringComparison.Ordinal)).Append("\n\n");
        }
        // Text is built with LF and converted to CRLF at the end; stripping CR from cue text
        // beforehand avoids producing CR CR LF.
        return builder.ToString().Replace("\n", "\r\n", StringComparison.Ordinal);
    }

    public static string WriteVtt(IEnumerable<SubtitleFileCue> cues)
    {
        var builder = new StringBuilder("WEBVTT\n\n");
        foreach (var cue in cues)
        {
            builder.Append(FormatTimestamp(cue.Start100Nanoseconds, true)).Append(" --> ")
                .Append(FormatTimestamp(cue.End100NanosecondsExclusive, true)).Append('\n');
            // Replacing "-->" keeps a text line from being read back as a timing line.
            builder.Append(cue.Text.Replace("-->", "->", StringComparison.Ordinal)).Append("\n\n");
        }
        return builder.ToString();
    }

    public static IReadOnlyList<RecordingSubtitleCue> ToSourceCues(IReadOnlyList<SubtitleFileCue> cues, long sourceOffset100Nanoseconds)
    {
        // Each call creates fresh Guids, so converting the same cues twice yields different ids.
        return cues.Select(cue => new RecordingSubtitleCue(
                Guid.NewGuid(),
                cue.Start100Nanoseconds + sourceOffset100Nanoseconds,
                cue.End100NanosecondsExclusive + sourceOffset100Nanoseconds,
                cue.Text))
            .ToArray();
    }

    public static IReadOnlyList<SubtitleFileCue> ToOutputCues(RecordingEditState state)
    {
        var track = state.EditedSubtitles;
        if (track?.Cues is not { Count: > 0 })
        {
            return Array.Empty<SubtitleFileCue>();
        }

        RecordingTrimRange trim = state.Trim.Normalize(state.Source.Duration100Nanoseconds);
        RecordingProjectTimeline timeline = state.ProjectTimeline;
        var output = new List<SubtitleFileCue>(track.Cues.Count);
        foreach (var cue in track.Cues)
        {
            // The cue is clipped to the trim range in source time, and a cue lying wholly outside
            // the range is skipped.
            long visibleStart = Math.Max(cue.Start100Nanoseconds, trim.Start100Nanoseconds);
            long visibleEnd = Math.Min(cue.End100NanosecondsExclusive, trim.End100NanosecondsExclusive);
            if (visibleEnd <= visibleStart)
            {
                continue;
            }

            long projectedStart = timeline.SourceToProject(visibleStart, trim.Start100Nanoseconds);
            long projectedEnd = timeline.SourceToProject(visibleEnd, trim.Start100Nanoseconds);
            // Cues shorter than 500,000 ticks (50 ms) after mapping are dropped.
            if (projectedEnd - projectedStart >= 500_000)
            {
                output.Add(new SubtitleFileCue(projectedStart, projectedEnd, cue.Text));
            }
        }
        return output;
    }

    public static string? TryWriteSidecar(RecordingEditState state, string videoPath)
    {
        // Returns null when sidecar writing is off or no cues survive trimming and mapping;
        // otherwise returns the written path.
        if (state.Subtitles is not { WriteSidecar: true } || state.Subtitles.Cues is not { Count: > 0 })
        {
            return null;
        }
        var cues = ToOutputCues(state);
        if (cues.Count == 0)
        {
            return null;
        }

        string target = Path.ChangeExtension(videoPath, ".srt");
        // The temporary file sits beside the target, and the move then replaces any existing .srt.
        // After a successful move the finally block finds nothing to delete. After a failure it
        // removes the partial file, swallowing cleanup errors so the original exception
        // propagates.
        string temporary = target + ".partial-" + Guid.NewGuid().ToString("N");
        try
        {
            // The file is written as UTF-8 with a byte-order mark.
            File.WriteAllText(temporary, WriteSrt(cues), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            File.Move(temporary, target, overwrite: true);
            return target;
        }
        finally
        {
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
