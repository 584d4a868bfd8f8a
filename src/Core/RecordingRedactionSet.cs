using GaldaVio.Imaging.Redaction;
using GaldaVio.Imaging.Redaction.Tracking;

namespace GaldaVio.Core;

/// <summary>
/// The redaction the recorded file should show: the tracks, the frame size they were tracked in,
/// and how to hide the masked regions.
/// </summary>
internal sealed record RecordingRedactionSet(
    int FrameWidth,
    int FrameHeight,
    IReadOnlyList<RedactionTrack> Tracks)
{
    /// <summary>Ceilings on the set's size, so an absurd set cannot make evaluating it unbounded.</summary>
    public const int MaximumTracks = 4000;
    /// <summary>
    /// Tracks over this count are dropped by Normalize, not clipped to it.
    /// </summary>
    public const int MaximumKeyframesPerTrack = 200_000;

    /// <summary>How the masked regions are hidden.</summary>
    public PrivacyMode Fill { get; init; } = PrivacyMode.Pixelate;

    /// <summary>Whether the set applies at all. Emptiness is also inactive.</summary>
    public bool Enabled { get; init; } = true;

    /// <summary>True when the set can hide anything.</summary>
    public bool IsActive =>
        Enabled && Tracks.Count > 0 && FrameWidth > 0 && FrameHeight > 0;

    /// <summary>
    /// Clamps the set to its ceilings. A track past the keyframe ceiling is not truncated
    /// (a truncated track would stop masking mid-recording), it is dropped whole.
    /// </summary>
    public RecordingRedactionSet Normalize()
    {
        // The capacity is capped by the same ceiling as the loop, so a huge input never
        // pre-allocates more than MaximumTracks slots; a null Tracks list is read as empty.
        List<RedactionTrack> kept = new(Math.Min(Tracks?.Count ?? 0, MaximumTracks));
        foreach (RedactionTrack track in Tracks ?? Array.Empty<RedactionTrack>())
        {
            // Safety-guard tracks are never carried into the recorded set, and an oversize track
            // is skipped whole rather than cut short.
            if (track is null || track.IsSafetyGuard || track.Keyframes is null
                || track.Keyframes.Count > MaximumKeyframesPerTrack)
            {
                continue;
            }

            try
            {
                track.Validate();
            }
            catch (ArgumentException)
            {
                // A track that does not validate is unusable, so it is dropped.
                continue;
            }

            kept.Add(track);
            // The check runs after Add, so exactly MaximumTracks valid tracks are kept and any
            // later ones are ignored.
            if (kept.Count == MaximumTracks)
            {
                break;
            }
        }

        // Negative frame sizes become zero, which IsActive reads as inactive; any fill other than
        // a solid block or pixelation falls back to Pixelate.
        return this with
        {
            FrameWidth = Math.Max(0, FrameWidth),
            FrameHeight = Math.Max(0, FrameHeight),
            Tracks = kept,
            Fill = Fill is PrivacyMode.SolidBlock or PrivacyMode.Pixelate
                ? Fill
                : PrivacyMode.Pixelate,
        };
    }
}
