namespace GaldaVio.Windows;

/// <summary>
/// One word of the transcript, or a pause between two words (empty text), in source time.
/// </summary>
internal readonly record struct RecordingTranscriptToken(
    long Start100Nanoseconds,
    long End100NanosecondsExclusive,
    string Text,
    bool IsPause)
{
    public long Duration100Nanoseconds => Math.Max(0, End100NanosecondsExclusive - Start100Nanoseconds);
}
