namespace GaldaVio.Core;

/// <summary>Anchor onto a per-source audio device's position timeline.
/// Each anchor says: "at active time X (= ActiveTime100Nanoseconds),
/// the audio device's position counter for source <see cref="Source"/>
/// had advanced to <see cref="DevicePositionFrames"/> frames at
/// <see cref="SampleRate"/> Hz, which corresponds to media time
/// <see cref="MediaTime100Nanoseconds"/> in the output container."</summary>
internal sealed record RecordingTimelineAudioClockAnchor(
    long ActiveTime100Nanoseconds,
    RecordingTimelineAudioSource Source,
    ulong QpcTime100Nanoseconds,
    ulong DevicePositionFrames,
    int SampleRate,
    long MediaTime100Nanoseconds)
    : RecordingTimelineEvent(ActiveTime100Nanoseconds, 0)
{
    /// <summary>Which audio source this anchor belongs to.</summary>
    public RecordingTimelineAudioSource Source { get; init; } = Source;

    /// <summary>QPC reading at the moment of the device-position
    /// snapshot, in 100-ns units.</summary>
    public ulong QpcTime100Nanoseconds { get; init; } = QpcTime100Nanoseconds;

    /// <summary>Device position in frames since capture start.</summary>
    public ulong DevicePositionFrames { get; init; } = DevicePositionFrames;

    /// <summary>Native sample rate in Hz.</summary>
    public int SampleRate { get; init; } = SampleRate;

    /// <summary>Media time in 100-ns ticks that corresponds
    /// to <see cref="DevicePositionFrames"/>.</summary>
    public long MediaTime100Nanoseconds { get; init; } = MediaTime100Nanoseconds;

    /// <summary>
    /// Two anchors of one Source give that device's drift against media time. Example: frames
    /// 48000→96000 at 48000 Hz is 1 s of audio; if MediaTime advanced 10,010,000 ticks, the device
    /// ran about 0.1% slow. Anchors of different sources or sample rates must not be paired.
    /// </summary>
    public override RecordingTimelineEventKind Kind => RecordingTimelineEventKind.AudioClockAnchor;
}
