/*
 * Paints and repaints a pulsing frame around a selected region of a display-sized window.
 * DrawBreathingBorder draws, for one animation tick, feathered translucent white passes, a dark
 * outline and a bright line on top, with opacity and glow width following a cosine pulse.
 * InvalidateAnimatedBorder marks only four strips along the selection edges, widened by a
 * DPI-scaled extent and clipped to the frame, then forces a paint, so each animation frame redraws
 * only the border band.
 */
using GaldaVio.Core;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GaldaVio.Windows;

internal static class SelectorGlowRenderer
{
    private const double PulsePeriodMilliseconds = 1400;

    // Seven feathered glow passes are drawn before the outline.
    private const int GlowDraws = 8;

    /// <summary>
    /// In device-independent pixels: 20 at 96 DPI, 30 at 144 DPI. It exceeds half the widest glow
    /// pen, which is 19 DIP.
    /// </summary>
    private const int GlowExtentDip = 20;

    public static void InvalidateAnimatedBorder(
        IntPtr windowHandle,
        DisplayDescriptor display,
        DesktopPhysicalRect selected,
        int frameWidth,
        int frameHeight)
    {
        if (windowHandle == IntPtr.Zero || selected.Width <= 0 || selected.Height <= 0)
        {
            return;
        }

        // Converts the selection from desktop physical coordinates to coordinates relative to the
        // display's top-left corner.
        var left = selected.Left - display.PhysicalBounds.Left;
        var top = selected.Top - display.PhysicalBounds.Top;
        var right = left + selected.Width;
        var bottom = top + selected.Height;
        var extent = ScaleDip(GlowExtentDip, display.DpiX);
        // The top and bottom strips span the full width including the corners, and the side strips
        // fill only between them. For example, a selection from 100,50 to 300,150 with extent 20
        // gives a top strip 80..320 × 30..70 and a left strip 80..120 × 70..130.
        InvalidateStrip(windowHandle, frameWidth, frameHeight, left - extent, top - extent, right + extent, top + extent);
        InvalidateStrip(windowHandle, frameWidth, frameHeight, left - extent, bottom - extent, right + extent, bottom + extent);
        InvalidateStrip(windowHandle, frameWidth, frameHeight, left - extent, top + extent, left + extent, bottom - extent);
        InvalidateStrip(windowHandle, frameWidth, frameHeight, right - extent, top + extent, right + extent, bottom - extent);
        // Paints the invalidated strips now instead of waiting for the message queue.
        _ = NativeMethods.UpdateWindow(windowHandle);
    }

    public static void DrawBreathingBorder(
        IntPtr deviceContext,
        int x,
        int y,
        int width,
        int height,
        double dpi,
        long animationTick)
    {
        if (deviceContext == IntPtr.Zero || width <= 0 || height <= 0)
        {
            return;
        }

        // Pulse runs from 0 to 1; breathing then spans 0.52..1, and the glow reach 11..17 DIP.
        var pulse = GetPulse(animationTick);
        var scale = (float)(double.IsFinite(dpi) && dpi > 0 ? dpi / 96 : 1);
        using var graphics = Graphics.FromHdc(deviceContext);
        graphics.CompositingMode = CompositingMode.SourceOver;
        graphics.CompositingQuality = CompositingQuality.HighQuality;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

        // The half-pixel offset and the width minus one keep the outline centred on pixel rows,
        // with the right and bottom edges inside the area.
        var rectangle = new RectangleF(x + 0.5F, y + 0.5F, Math.Max(0.5F, width - 1), Math.Max(0.5F, height - 1));
        var breathing = 0.52 + pulse * 0.48;
        var maximumOffset = (11F + (float)(pulse * 6)) * scale;

        void DrawBreathingFrame(Graphics graphics, RectangleF rectangle, float scale, double breathing, float maximumOffset)
        {
            using var pen = new Pen(Color.Transparent, Math.Max(1, scale))
            {
                LineJoin = LineJoin.Round
            };

            // Draws from widest and faintest to narrowest. At full breathing, delta 7 gives width
            // 2 + 17 and alpha 4, and delta 1 gives alpha 21. Blending with SourceOver stacks the
            // passes, so the glow is densest next to the line.
            for (var delta = GlowDraws - 1; delta >= 1; delta--)
            {
                var progress = delta / (float)(GlowDraws - 1);
                var offset = 1 - progress;
                pen.Width = 2 * scale + maximumOffset * progress;
                pen.Color = Color.FromArgb(
                    Math.Clamp((int)Math.Round((4 + offset * 20) * breathing), 1, 40),
                    Color.White);
                graphics.DrawRectangle(pen, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
            }

            pen.Width = Math.Max(2F, 4 * scale);
            // A dark band with alpha 180..220 sits under the bright line, so the frame shows on
            // light content too.
            pen.Color = Color.FromArgb(Math.Clamp((int)Math.Round(180 + pulse * 40), 0, 255), Color.Black);
            graphics.DrawRectangle(pen, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);

            pen.Width = Math.Max(1F, 2 * scale);
            pen.Color = Color.FromArgb(Math.Clamp((int)Math.Round(224 + pulse * 31), 0, 255), Color.White);
            graphics.DrawRectangle(pen, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
        }

        DrawBreathingFrame(graphics, rectangle, scale, breathing, maximumOffset);
    }

    private static double GetPulse(long animationTick)
    {
        // For example, tick 700 gives phase 0.5 and pulse 1, while ticks 0 and 1400 give pulse 0.
        var phase = animationTick % PulsePeriodMilliseconds / PulsePeriodMilliseconds;
        return 0.5 - 0.5 * Math.Cos(phase * Math.PI * 2);
    }

    private static int ScaleDip(int value, double dpi)
    {
        var scale = double.IsFinite(dpi) && dpi > 0 ? dpi / 96 : 1;
        // Rounding is away from zero, and the result is never below 1 px.
        return Math.Max(1, (int)Math.Round(value * scale, MidpointRounding.AwayFromZero));
    }

    private static void InvalidateStrip(
        IntPtr windowHandle,
        int frameWidth,
        int frameHeight,
        int left,
        int top,
        int right,
        int bottom)
    {
        var rectangle = new NativeMethods.PhysicalRectNative
        {
            Left = Math.Clamp(left, 0, frameWidth),
            Top = Math.Clamp(top, 0, frameHeight),
            Right = Math.Clamp(right, 0, frameWidth),
            Bottom = Math.Clamp(bottom, 0, frameHeight)
        };
        // Strips that lie wholly outside the frame collapse after clamping and are skipped.
        if (rectangle.Right <= rectangle.Left || rectangle.Bottom <= rectangle.Top)
        {
            return;
        }

        _ = NativeMethods.InvalidateRect(windowHandle, ref rectangle, bErase: false);
    }
}
