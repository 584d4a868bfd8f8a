using System.Collections.Generic;

namespace GaldaVio.Core;

/// <summary>
/// Display-oriented summary of a layer kind, including its per-layer
/// configurable properties.
/// </summary>
internal sealed record IntroLayerKindInfo(
    IntroLayerKind Kind,
    string Summary,
    IReadOnlyList<IntroProperty> Properties);
