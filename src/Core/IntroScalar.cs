/*
 * Pairs an optional number with an optional text; either, both or neither may be null.
 */
namespace GaldaVio.Core;

internal readonly record struct IntroScalar(double? Number, string? Text);
