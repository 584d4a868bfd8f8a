/*
 * Pairs a text effect style with an identifier, label and description.
 */
namespace GaldaVio.Core;

internal sealed record TextEffectPreset(string Id, string Label, string Description, TextEffectStyle Style);
