namespace GaldaVio.Core;

/// <summary>
/// The closed set of intro easings, and their <c>0..1 -> ~0..1</c> math. The enum's member names are the
/// style schema's easing strings (camelCased on the wire — see <see cref="IntroStyle"/>), so adding one is
/// a schema addition. The back, elastic, bounce and spring curves may overshoot 1 on the way to the end.
/// </summary>
internal static class IntroEasing
{
    /// <summary>
    /// 2<sup>-10</sup>, the plain exponential's value at its start: subtracted and rescaled away so the
    /// expo curves begin and end exactly on 0 and 1.
    /// </summary>
    private const double ExpoFloor = 1.0 / 1024;

    /// <summary>The easing names a style may use, camelCased as they appear in style JSON.</summary>
    public static IEnumerable<string> Names =>
        Enum.GetNames<IntroEase>().Select(static name => char.ToLowerInvariant(name[0]) + name[1..]);

    /// <summary>
    /// Enum.TryParse also accepts numeric strings such as "3" and undefined numbers, so the
    /// IsDefined check keeps an out-of-range value from passing as an easing.
    /// </summary>
    public static bool TryParse(string name, out IntroEase ease) =>
        Enum.TryParse(name, ignoreCase: true, out ease) && Enum.IsDefined(ease);

    public static double Apply(IntroEase ease, double t)
    {
        // Clamping first means every curve below only ever sees 0..1; out-of-range progress holds
        // at the start or end value instead of extrapolating.
        t = Math.Clamp(t, 0, 1);
        return ease switch
        {
            IntroEase.Linear => t,
            IntroEase.Step => t < 1 ? 0 : 1,
            IntroEase.InQuad => t * t,
            IntroEase.OutQuad => 1 - (1 - t) * (1 - t),
            IntroEase.InOutQuad => t < 0.5 ? 2 * t * t : 1 - Math.Pow(-2 * t + 2, 2) / 2,
            IntroEase.InCubic => t * t * t,
            IntroEase.OutCubic => 1 - Math.Pow(1 - t, 3),
            IntroEase.InOutCubic => t < 0.5 ? 4 * t * t * t : 1 - Math.Pow(-2 * t + 2, 3) / 2,
            IntroEase.InQuart => t * t * t * t,
            IntroEase.OutQuart => 1 - Math.Pow(1 - t, 4),
            IntroEase.InOutQuart => t < 0.5 ? 8 * Math.Pow(t, 4) : 1 - Math.Pow(-2 * t + 2, 4) / 2,
            IntroEase.OutQuint => 1 - Math.Pow(1 - t, 5),
            IntroEase.InOutQuint => t < 0.5 ? 16 * Math.Pow(t, 5) : 1 - Math.Pow(-2 * t + 2, 5) / 2,
            IntroEase.InExpo => t <= 0 ? 0 : (Math.Pow(2, 10 * t - 10) - ExpoFloor) / (1 - ExpoFloor),
            IntroEase.OutExpo => t >= 1 ? 1 : (1 - Math.Pow(2, -10 * t)) / (1 - ExpoFloor),
            IntroEase.InOutExpo => t <= 0 ? 0 : t >= 1 ? 1 : t < 0.5
                ? Apply(IntroEase.InExpo, 2 * t) / 2
                : 0.5 + Apply(IntroEase.OutExpo, 2 * t - 1) / 2,
            IntroEase.InBack => 2.70158 * t * t * t - 1.70158 * t * t,
            IntroEase.OutBack => 1 + 2.70158 * Math.Pow(t - 1, 3) + 1.70158 * Math.Pow(t - 1, 2),
            IntroEase.InOutBack => t < 0.5
                ? Math.Pow(2 * t, 2) * ((1 + 1.70158 * 1.525) * 2 * t - 1.70158 * 1.525) / 2
                : (Math.Pow(2 * t - 2, 2) * ((1 + 1.70158 * 1.525) * (t * 2 - 2) + 1.70158 * 1.525) + 2) / 2,
            IntroEase.OutElastic => t is <= 0 or >= 1
                ? t
                : Math.Pow(2, -10 * t) * Math.Sin((t * 10 - 0.75) * (2 * Math.PI / 3)) + 1,
            IntroEase.OutBounce => OutBounce(t),
            IntroEase.OutSpring => Spring(t),
            IntroEase.InSine => 1 - Math.Cos(t * Math.PI / 2),
            IntroEase.OutSine => Math.Sin(t * Math.PI / 2),
            IntroEase.InOutSine => -(Math.Cos(Math.PI * t) - 1) / 2,
            _ => t
        };
    }

    /// <summary>
    /// Underdamped spring from 0 toward 1: 1 - e^{-ζωt}(cos ωd t + ζω/ωd · sin ωd t) with ζ = 0.58,
    /// pinned to exactly 0 and 1 at the ends.
    /// </summary>
    private static double Spring(double t)
    {
        if (t <= 0) return 0;
        if (t >= 1) return 1;
        // With ζ = 0.58 the decay rate ζω is about 9.2 per unit of t, so by t = 1 the envelope is
        // near e^-9.2, roughly 0.0001, and the pin to 1 hides no visible jump.
        const double omega = 15.862068965517242;
        // The damped frequency ωd = ω·√(1 − ζ²), about 15.86 × 0.815 ≈ 12.93, which sets how many
        // times the spring crosses 1 before settling.
        double omegaD = omega * Math.Sqrt(1 - 0.58 * 0.58);
        return 1 - Math.Exp(-0.58 * omega * t) * (Math.Cos(omegaD * t) + 0.58 * omega / omegaD * Math.Sin(omegaD * t));
    }

    /// <summary>The classic four-phase parabolic bounce (Penner), normalized to land exactly on 1.</summary>
    private static double OutBounce(double t)
    {
        // Each phase is a parabola 7.5625·(t − centre)² + floor; at t = 4/11 the first reaches
        // 7.5625 × 16/121 = 1, where the next bounce begins.
        if (t < 4 / 11.0) return 7.5625 * t * t;
        if (t < 8 / 11.0)
        {
            t -= 6 / 11.0;
            return 7.5625 * t * t + 0.75;
        }
        if (t < 10 / 11.0)
        {
            t -= 9 / 11.0;
            return 7.5625 * t * t + 0.9375;
        }
        // The last phase centres on 21/22, midway between 10/11 and 1, so at t = 1 it gives 7.5625
        // × (1/22)² + 0.984375 = 1.
        t -= 21 / 22.0;
        return 7.5625 * t * t + 0.984375;
    }
}
