/*
 * Throws InvalidDataException when a non-null subtitle track has a missing or oversized cue list,
 * or a cue with out-of-range text, timing or word count.
 */
namespace GaldaVio.Core;

internal static class RecordingSubtitlePersistence {
    public static void Validate(RecordingSubtitleTrack? track) {
        if(track is null) return;
        if(track.Cues is null||track.Cues.Count>50_000) throw new InvalidDataException("Recording edit project subtitles exceed the supported cue count.");
        // A cue needs a positive duration, so an end equal to its start fails; a null Words list
        // passes because the lifted comparison yields false.
        foreach(var cue in track.Cues)
            if(cue is null||cue.Text is null||cue.Text.Length>1000||cue.Start100Nanoseconds<0||cue.End100NanosecondsExclusive<=cue.Start100Nanoseconds||cue.Words?.Count>400) throw new InvalidDataException("Recording edit project subtitle cue payload is outside the supported range.");
    }
}
