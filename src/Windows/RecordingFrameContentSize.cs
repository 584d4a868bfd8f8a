namespace GaldaVio.Windows;

/// <summary>Width and height of the recorded content before even-size padding.</summary>
internal readonly record struct RecordingFrameContentSize(int Width, int Height);
