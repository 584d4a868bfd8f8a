using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// A full-frame premultiplied BGRA layer of the preview scene (the under layer or the card light),
/// cached by the editor while its inputs stay the same.
/// </summary>
internal sealed record RecordingGpuLayer(BgraFrame Pixels);
