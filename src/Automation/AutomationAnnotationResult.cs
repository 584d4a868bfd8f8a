/*
 * Carries one automation annotation: type, bounds, confidence score and text.
 */
namespace GaldaVio.Automation;

internal sealed record AutomationAnnotationResult(string Type, AutomationRect Bounds, double Confidence, string Text);
