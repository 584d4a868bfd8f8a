namespace GaldaVio.Windows;

/// <summary>
/// A source-time range picked in the transcript: Restore is true when every selected word is
/// already cut, so the range is to be put back rather than cut.
/// </summary>
internal sealed class RecordingTranscriptRangeEventArgs : EventArgs
{
    public RecordingTranscriptRangeEventArgs(long start100Nanoseconds, long end100NanosecondsExclusive, bool restore)
    {
        Start100Nanoseconds = start100Nanoseconds;
        End100NanosecondsExclusive = end100NanosecondsExclusive;
        Restore = restore;
    }

    public long Start100Nanoseconds { get; }
    public long End100NanosecondsExclusive { get; }
    public bool Restore { get; }
}
