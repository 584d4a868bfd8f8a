using GaldaVio.Core;

namespace GaldaVio.Imaging.Redaction;

/// <summary>
/// How one opaque cover is painted: its mode and its colours. A solid fill has StartBgra equal to
/// EndBgra; a gradient runs from StartBgra to EndBgra, top to bottom when Vertical, else left to
/// right.
/// </summary>
internal readonly record struct RedactionFill(
    PrivacyMode Mode,
    uint StartBgra,
    uint EndBgra,
    bool Vertical);
