/*
 * Immutable records that carry automation results: one record per recorded step, a full video
 * result that holds those steps with counts and output paths, and a lighter result for performing
 * steps with their bounds.
 */
using System.Collections.Generic;

namespace GaldaVio.Automation;

/// <summary>
/// Only Index, Action and AtMs must be supplied; every other field defaults to null when omitted.
/// </summary>
internal sealed record AutomationVideoStep(
    int Index,
    string Action,
    long AtMs,
    AutomationRect? Target = null,
    string? Matched = null,
    double? Confidence = null,
    string? Zoom = null,
    string? Sketch = null,
    string? Caption = null);

internal sealed record AutomationVideoResult(
    string Path,
    string Format,
    long DurationMs,
    int Width,
    int Height,
    AutomationRect RecordedBounds,
    string ZoomMode,
    int Zooms,
    int Sketches,
    int Captions,
    IReadOnlyList<AutomationVideoStep> Steps,
    string? ProjectPath = null,
    string? SourcePath = null,
    AutomationWindowInfo? Window = null,
    string? ArticlePath = null);

internal sealed record AutomationPerformResult(
    IReadOnlyList<AutomationVideoStep> Steps,
    AutomationRect Bounds,
    AutomationWindowInfo? Window = null);
