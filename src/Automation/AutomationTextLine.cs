/*
 * Each line keeps two rectangles, Bounds and DesktopBounds, beside its words.
 */
namespace GaldaVio.Automation;

internal sealed record AutomationTextLine(
    string Text,
    AutomationRect Bounds,
    AutomationRect DesktopBounds,
    IReadOnlyList<AutomationTextWord> Words,
    bool Sensitive);
