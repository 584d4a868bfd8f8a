/*
 * Immutable records for an enhanced render tree: an abstract base node holds bounds, and two
 * sealed node kinds (captured text and captured UI primitive) each pass their restoration bounds
 * up as those bounds.
 */
namespace GaldaVio.Core;

internal abstract record EnhancedRenderNode(ImagePixelRect Bounds);

internal sealed record CapturedTextRenderNode(
    ImagePixelRect RestorationBounds,
    ImagePixelRect TextBounds,
    string Text,
    int BaselineY,
    int AlignmentOffsetXPixels,
    int AlignmentOffsetYPixels,
    string FontFamily,
    int FontWeight,
    CapturedTextFontStyle FontStyle,
    float FontSizeDips,
    double EstimatedTrackingPixels,
    string Locale,
    uint ForegroundBgra,
    uint BackgroundBgra,
    double Confidence)
    : EnhancedRenderNode(RestorationBounds);

/// <summary>
/// Being records, nodes compare by value, so two nodes with equal fields are equal.
/// </summary>
internal sealed record CapturedUiPrimitiveRenderNode(
    ImagePixelRect RestorationBounds,
    ImagePixelRect PrimitiveBounds,
    CapturedUiPrimitiveKind Kind,
    uint PrimitiveBgra,
    uint LeadingBackgroundBgra,
    uint TrailingBackgroundBgra,
    int CornerRadiusPixels,
    double Confidence)
    : EnhancedRenderNode(RestorationBounds);
