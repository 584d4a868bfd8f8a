namespace GaldaVio.Windows;

/// <summary>One tint the Aero theme can wash its glass with; lists show the label.</summary>
internal sealed record AeroTintPreset(string Label, string Hex)
{
    public override string ToString() => Label;
}
