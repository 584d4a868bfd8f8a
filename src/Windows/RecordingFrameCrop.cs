namespace GaldaVio.Windows;

/// <summary>The part of a captured frame that is recorded, in the frame's pixels.</summary>
internal readonly record struct RecordingFrameCrop(int Left, int Top, int Width, int Height);
