namespace GaldaVio.Core;

/// <summary>
/// The untouched frame as it was acquired; analysis and enhanced rendering read from it and never
/// change it.
/// </summary>
internal sealed record OriginalCapture(AcquiredFrame Frame);
