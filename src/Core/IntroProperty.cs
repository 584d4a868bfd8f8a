namespace GaldaVio.Core;

/// <summary>A knob an element kind exposes, with what's accepted.</summary>
internal sealed record IntroProperty(
    string Name,
    IntroPropertyType Type,
    string Unit,
    double? Minimum,
    double? Maximum,
    string Default,
    bool Animatable,
    string Description,
    IReadOnlyList<string> Choices = null);
