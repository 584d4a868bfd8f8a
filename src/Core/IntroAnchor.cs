/*
 * Turns a JSON node into a time anchor and later into intro seconds. A JSON number becomes an
 * absolute time, with negative values raised to zero. A string of the form phase:fraction picks
 * the entrance, hold or exit phase and a position within it. Resolve then places that position on
 * the given phase durations.
 */
using System.Text.Json.Nodes;

namespace GaldaVio.Core;

/// <summary>A motion anchor: absolute seconds, or a symbolic endpoint
/// ("in:0.8", "out:1", "hold:0.25").</summary>
internal readonly record struct IntroAnchor(IntroPhase Phase, double Value)
{
    public static bool TryParse(JsonNode node, out IntroAnchor anchor)
    {
        anchor = default;
        if (node is JsonValue { } number && number.GetValueKind() == System.Text.Json.JsonValueKind.Number)
        {
            // A value such as -2 becomes 0, so an absolute anchor never lies before the intro
            // starts.
            anchor = new IntroAnchor(IntroPhase.Seconds, Math.Max(0.0, number.GetValue<double>()));
            return true;
        }

        // Booleans, arrays, objects and null fail here, and the anchor stays at its default.
        if (node is not JsonValue { } value || value.GetValueKind() != System.Text.Json.JsonValueKind.String)
            return false;
        var text = value.GetValue<string>().Trim().ToLowerInvariant();
        var separator = text.IndexOf(':');
        // A separator index of zero or less rejects text with no colon or with an empty phase
        // name. Invariant culture makes "0.8" parse the same way under any locale.
        if (separator <= 0 || !double.TryParse(text[(separator + 1)..], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var fraction))
            return false;
        var phase = text[..separator] switch
        {
            "in" => IntroPhase.In,
            "hold" => IntroPhase.Hold,
            "out" => IntroPhase.Out,
            _ => (IntroPhase?)null,
        };
        if (phase is null)
            return false;
        // Clamping keeps the point inside its phase. For example, "out:1" with entrance 0.5, hold
        // 2 and exit 0.5 resolves to 0.5 + 2 + 1 × 0.5 = 3.0 seconds.
        anchor = new IntroAnchor(phase.Value, Math.Clamp(fraction, 0.0, 1.0));
        return true;
    }

    /// <summary>Intro seconds for this anchor against the resolved entrance/hold/exit layout.</summary>
    public double Resolve(double entrance, double hold, double exit) => Phase switch
    {
        IntroPhase.In => Value * entrance,
        IntroPhase.Hold => entrance + Value * hold,
        IntroPhase.Out => entrance + hold + Value * exit,
        _ => Value,
    };
}
