namespace GaldaVio.Core;

/// <summary>An authored motion track: a list of keyframes.</summary>
internal sealed record IntroTrack(IReadOnlyList<IntroKeyframe> Keyframes);
