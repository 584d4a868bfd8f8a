namespace GaldaVio.Windows;

/// <summary>
/// Why a cross-display recording cannot start or go on; DetailCode is one of the
/// recording-cross-display-* codes that GraphicsRecordingSession maps to a result kind.
/// </summary>
internal sealed record MultiDisplayRecordingCompositionFailure(string DetailCode, string Message);
