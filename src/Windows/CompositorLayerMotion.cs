/*
 * Holds one layer animation: start and end opacity, start and end rectangles, and an optional
 * start delay in milliseconds.
 */
using System.Drawing.Drawing2D;
using System.Numerics;
using System.Windows.Forms;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DirectComposition;
using Vortice.Mathematics;

namespace GaldaVio.Windows;

internal readonly record struct CompositorLayerMotion(
    float FromOpacity,
    float ToOpacity,
    RectangleF From,
    RectangleF To,
    int DelayMs = 0);
