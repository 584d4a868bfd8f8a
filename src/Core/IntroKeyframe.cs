namespace GaldaVio.Core;

/// <summary>One keyframe of a motion track: its time anchor, value and easing.</summary>
internal readonly record struct IntroKeyframe(IntroAnchor Time, double Value, IntroEase Ease);
