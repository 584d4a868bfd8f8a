namespace GaldaVio.Core;

/// <summary>
/// A span of project audio samples that the edit keeps, end exclusive.
/// </summary>
internal readonly record struct RecordingAudioRetainedSampleRange(
    long StartSampleIndex,
    long EndSampleIndexExclusive)
{
    public long Length => EndSampleIndexExclusive - StartSampleIndex;
}
