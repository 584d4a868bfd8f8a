/*
 * Vocabulary for animated intro styles: easing curves, layer kinds, timeline phases, editable
 * property types and the allowed timing ranges.
 */
namespace GaldaVio.Core;

internal enum IntroEase
{
    Linear,
    Step,
    InQuad,
    OutQuad,
    InOutQuad,
    InCubic,
    OutCubic,
    InOutCubic,
    InQuart,
    OutQuart,
    InOutQuart,
    OutQuint,
    InOutQuint,
    InExpo,
    OutExpo,
    InOutExpo,
    InBack,
    OutBack,
    InOutBack,
    OutElastic,
    OutBounce,
    OutSpring,
    InSine,
    OutSine,
    InOutSine
}

internal enum IntroLayerKind
{
    Fill,
    Gradient,
    Glow,
    Rays,
    Grain,
    Vignette,
    Particles,
    Bar,
    Text,
    Logo,
    Screens,
    Shader,
    Noise,
    Shape,
    Group,
    Image,
    Video,
    BrandArt,
    Brackets,
    Stage
}

internal enum IntroPhase
{
    Seconds,
    In,
    Hold,
    Out
}

internal enum IntroPropertyType
{
    Number,
    Color,
    Text,
    Choice,
    Flag
}

/// <summary>
/// Each pair bounds one phase's duration. The three minimums add up to 1.0 and the three maximums
/// to 19, which bounds the combined length when all three are clamped.
/// </summary>
internal static class IntroStyleTimingLimits
{
    public const double MinimumEntrance = 0.3;
    public const double MaximumEntrance = 7d;
    public const double MinimumHold = 0.5;
    public const double MaximumHold = 10d;
    public const double MinimumExit = 0.2;
    public const double MaximumExit = 2d;
}
