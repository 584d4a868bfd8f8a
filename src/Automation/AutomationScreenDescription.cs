/*
 * Holds a screen's text lines and counts as plain values; LineCount and WordCount are stored as
 * given, not derived from Lines.
 */
namespace GaldaVio.Automation;

internal sealed record AutomationScreenDescription(
    AutomationRect CapturedBounds,
    double Scale,
    string Provider,
    string Language,
    int LineCount,
    int WordCount,
    int SensitiveCount,
    IReadOnlyList<AutomationTextLine> Lines,
    AutomationWindowInfo? Window = null);
