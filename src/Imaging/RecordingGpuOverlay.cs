using GaldaVio.Core;

namespace GaldaVio.Imaging;

/// <summary>
/// A full-frame premultiplied BGRA overlay layer for the GPU scene, with the bounds of its visible
/// content so only that part is uploaded and drawn.
/// </summary>
internal sealed record RecordingGpuOverlay(byte[] Pixels, ImagePixelRect Bounds);
