using GaldaVio.Core;
using System.Collections.Generic;

namespace GaldaVio.Imaging;

/// <summary>
/// One text layout for a layer's slot: the wrapped lines, their measured size, and the slot's
/// <see cref="RequestedSize"/>.
/// </summary>
internal sealed record IntroTextLayout(IntroLayer Layer, string Slot, double RequestedSize, double Size,
    IReadOnlyList<IReadOnlyList<string>> Lines);
