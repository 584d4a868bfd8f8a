namespace GaldaVio.Core;

/// <summary>
/// The names an intro formula can read at one moment: T is the time in seconds, Phase the 0..1
/// progress through the intro, Index and Count the item's place in its repeat.
/// </summary>
internal readonly record struct IntroExpressionScope(double T, double Phase, int Index, int Count);
