/*
 * Immutable value pairing a base colour with a dark flag and strength.
 */
using System.Drawing;

namespace GaldaVio.Windows;

internal readonly record struct GlassLook(Color Base, bool Dark, float Strength);
