namespace GaldaVio.Windows;

/// <summary>
/// A subtitle cue row's event: the cue, its start in source time, and, while it is being edited,
/// the text in the box and the caret position.
/// </summary>
internal sealed class RecordingSubtitleCueListEventArgs : EventArgs
{
    public RecordingSubtitleCueListEventArgs(Guid cueId, long start100Nanoseconds, string text, int caret)
    {
        CueId = cueId;
        Start100Nanoseconds = start100Nanoseconds;
        Text = text;
        Caret = caret;
    }

    public Guid CueId { get; }
    public long Start100Nanoseconds { get; }
    public string Text { get; }
    public int Caret { get; }
}
