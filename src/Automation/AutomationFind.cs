/*
 * Immutable records that carry data only: the result of a find query with its captured bounds and
 * each match's text, confidence, bounds and kind, and the optional fields of a walkthrough step.
 */
namespace GaldaVio.Automation;

internal sealed record AutomationFindResult(
    string Query,
    AutomationRect CapturedBounds,
    IReadOnlyList<AutomationFindMatch> Matches);

internal sealed record AutomationFindMatch(
    string Text,
    double Confidence,
    AutomationRect Bounds,
    AutomationRect DesktopBounds,
    string Kind);

/// <summary>
/// Walkthrough uses this grammar to chain ordinary automation actions.
/// </summary>
internal sealed record WalkthroughStep(
    string Action,
    string? Label = null,
    int? Index = null,
    WalkthroughPoint? At = null,
    WalkthroughPoint? To = null,
    string? Text = null,
    string? Keys = null,
    int? Amount = null,
    bool Zoom = false,
    string? Sketch = null,
    string? Caption = null,
    string? Thumbnail = null,
    string? Icon = null);

/// <summary>
/// Integer coordinate pair that a step's optional At and To fields use.
/// </summary>
internal sealed record WalkthroughPoint(int X, int Y);
