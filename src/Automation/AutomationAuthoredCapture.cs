using System.Collections.Generic;

namespace GaldaVio.Automation;

/// <summary>
/// Result of an automation-triggered capture.
/// </summary>
/// <param name="Path">Output path of the captured image.</param>
/// <param name="ProjectPath">Path of the project file for the capture.</param>
/// <param name="CapturedBounds">Bounds that were captured.</param>
/// <param name="Window">Window metadata, when available.</param>
internal sealed record AutomationAuthoredCapture(
    string Path,
    string ProjectPath,
    int Width,
    int Height,
    double Scale,
    AutomationRect CapturedBounds,
    string BrandKit,
    IReadOnlyList<AutomationAnnotationResult> Annotations,
    int Redactions,
    AutomationWindowInfo? Window = null);
