using System.Text.Json.Serialization;

namespace GaldaVio.Core;

/// <summary>
/// An editable background gradient stop. The RGB channels persist the picked colour; alpha is not
/// stored per stop.
/// </summary>
/// <param name="Position">Stop position along the gradient track, clamped to [0, 1].</param>
/// <param name="Rgb">0xRRGGBB; the alpha byte is ignored.</param>
internal readonly record struct BackgroundGradientStop(float Position, uint Rgb);
