using System;
using System.Collections.Generic;
using System.Drawing;
using GaldaVio.Imaging;
using SkiaSharp;

namespace GaldaVio.Windows;

/// <summary>
/// One translucent band of <see cref="AeroGlassRenderer"/>'s field. Field order is the layering order.
/// </summary>
/// <param name="Bounds">The device-pixel rect of the band.</param>
/// <param name="Radius">The corner radius at the device-pixel scale.</param>
/// <param name="Kind">What the band is, which sets the least opacity of its tint.</param>
/// <param name="Tint">The colour washed over the blur.</param>
internal readonly record struct GlassPane(RectangleF Bounds, float Radius, GlassPaneKind Kind, Color Tint)
{
    /// <summary>Window coordinates the pane is clipped to, or an empty rect for none.</summary>
    public RectangleF Clip { get; init; }
}

/// <summary>The layout of one glass band, without a clip.</summary>
internal readonly record struct GlassPaneSpec(RectangleF Bounds, float Radius, GlassPaneKind Kind, Color Tint);

/// <summary>
/// Capture-backed glass material for the editor's panes and title bar. Every pane composites from one
/// blurred copy of the whole frame.
/// </summary>
internal static class AeroGlassRenderer
{
    private static readonly Lazy<SKRuntimeEffect> Effect = new(static () =>
        SKRuntimeEffect.CreateShader(Shader, out var error)
        ?? throw new InvalidOperationException($"The glass shader did not compile: {error}"));

    /// <param name="captureWidth">The physical width of <paramref name="capture"/>, which need not match <paramref name="size"/>.</param>
    /// <param name="scale">The display scale, so the blur stays physical.</param>
    public static Bitmap Render(Size size, byte[]? capture, int captureWidth, int captureHeight,
        EditorThemePalette palette, Color wash, IReadOnlyList<GlassPane> panes, float scale)
    {
        ArgumentNullException.ThrowIfNull(palette);
        ArgumentNullException.ThrowIfNull(panes);
        var width = Math.Max(1, size.Width);
        var height = Math.Max(1, size.Height);
        // Size is clamped to at least 1x1 so a minimised or zero-sized window still yields a
        // bitmap; checked makes an oversized area throw rather than wrap.
        var pixels = new byte[checked(width * height * 4)];
        SkiaGpu.Draw(pixels, width, height, width * 4, SKAlphaType.Premul, loadExisting: false, canvas =>
        {
            var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
            using var background = CreateBackground(canvas, info, capture, captureWidth, captureHeight, palette);
            // The strong blur is what the panes show; 11 at scale 1 becomes 22 at scale 2, so the
            // frost looks the same on any display.
            using var refracted = Blur(canvas, info, background, 11f * scale);
            // The light blur fills the whole frame under the panes, so the area outside them stays
            // near the capture while the panes frost more.
            using var softened = Blur(canvas, info, background, 2.5f * scale);
            var sampling = new SKSamplingOptions(SKFilterMode.Linear);
            canvas.DrawImage(softened, 0, 0, sampling);
            // The wash covers every pixel before any pane is drawn, so with zero alpha the
            // softened image shows unchanged.
            using (var veil = new SKPaint { Color = ToSkia(wash) })
                canvas.DrawRect(0, 0, width, height, veil);
            // Mirror tiling keeps a pane sampling at or past the frame edge from reading
            // transparent pixels.
            using var shader = refracted.ToShader(SKShaderTileMode.Mirror, SKShaderTileMode.Mirror, sampling);
            foreach (var pane in panes)
            {
                // An empty Clip means none; only a clipped pane pushes a save, so the Save and
                // Restore calls stay paired.
                var clipped = !pane.Clip.IsEmpty;
                if (clipped)
                {
                    canvas.Save();
                    canvas.ClipRect(SKRect.Create(pane.Clip.X, pane.Clip.Y, pane.Clip.Width, pane.Clip.Height));
                }
                DrawPane(canvas, pane, shader, palette, scale);
                if (clipped) canvas.Restore();
            }
        }, false);
        return ToBitmap(pixels, width, height);
    }

    /// <summary>
    /// One band of the field: the shared blur shows through with the pane's tint washed over it, and one
    /// hairline along the rim.
    /// </summary>
    private static void DrawPane(SKCanvas canvas, GlassPane pane, SKShader blurred, EditorThemePalette palette, float scale)
    {
        // Panes under 2 pixels on either side are skipped, since they would show only hairline.
        if (pane.Bounds.Width < 2 || pane.Bounds.Height < 2)
            return;
        // The least tint opacity: 165/255 by default, 150 for the stage, 70 for a control. The window frame
        // is not washed at all, so the desktop shows through the chrome itself.
        var floor = pane.Kind switch
        {
            GlassPaneKind.Window => 0,
            GlassPaneKind.Stage => 150,
            GlassPaneKind.Control => 70,
            _ => 165,
        };
        // The tint's own alpha is kept when it is above the floor; below it, only the alpha is
        // raised, so a tint of alpha 40 on a Stage pane becomes 150 with the same RGB.
        var tint = pane.Tint.A >= floor ? pane.Tint : Color.FromArgb(floor, pane.Tint);
        var builder = new SKRuntimeShaderBuilder(Effect.Value);
        using var uniforms = builder.Uniforms;
        using var children = builder.Children;
        children["blurred"] = blurred;
        uniforms["rect"] = new[] { pane.Bounds.X, pane.Bounds.Y, pane.Bounds.Width, pane.Bounds.Height };
        // Clamped to half the shorter side, so the shader's rounded-rect distance stays valid; a
        // 20x8 pane with radius 10 uses 4. The outline drawn below still uses the raw radius.
        uniforms["radius"] = Math.Max(0, Math.Min(pane.Radius, Math.Min(pane.Bounds.Width, pane.Bounds.Height) / 2f));
        // Kept at least 1 because the shader divides the edge distance by it, so the hairline is
        // never thinner than one device pixel.
        uniforms["scale"] = Math.Max(1, scale);
        uniforms["tint"] = new[] { tint.R / 255f, tint.G / 255f, tint.B / 255f, tint.A / 255f };
        // The hairline lightens by 0.04 on a dark palette and darkens by 0.05 on a light one, and
        // only within about one scaled pixel inside the edge.
        uniforms["line"] = palette.IsDark ? 0.04f : -0.05f;
        using var source = builder.Build();
        using var paint = new SKPaint { Shader = source, IsAntialias = true };
        canvas.DrawRoundRect(new SKRect(pane.Bounds.Left, pane.Bounds.Top, pane.Bounds.Right, pane.Bounds.Bottom),
            pane.Radius, pane.Radius, paint);
    }

    private static SKImage CreateBackground(SKCanvas canvas, SKImageInfo info, byte[]? capture,
        int captureWidth, int captureHeight, EditorThemePalette palette)
    {
        using var surface = SkiaGpu.CreateOffscreen(canvas, info);
        var target = surface.Canvas;
        // A capture needs positive dimensions too; any other case falls back to the gradient.
        if (capture is not null && captureWidth > 0 && captureHeight > 0)
        {
            // Pinned so the address passed to the pixel copy stays fixed until the copy returns;
            // it is freed in the finally even if the copy throws.
            var handle = System.Runtime.InteropServices.GCHandle.Alloc(capture, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                using var captured = SKImage.FromPixelCopy(
                    new SKImageInfo(captureWidth, captureHeight, SKColorType.Bgra8888, SKAlphaType.Premul),
                    handle.AddrOfPinnedObject(),
                    captureWidth * 4);
                // The capture is stretched to the output size, so a capture with a different
                // resolution still fills the frame.
                target.DrawImage(captured,
                    new SKRect(0, 0, info.Width, info.Height),
                    new SKSamplingOptions(SKFilterMode.Linear));
            }
            finally
            {
                handle.Free();
            }
        }
        else
        {
            // No desktop to show through (the shot was unavailable): a gradient from the lit app surface at the
            // top left to a glass-tinted one at the bottom right.
            var ground = palette.SurfaceApp;
            var lit = GaldaVioThemeTokens.Mix(ground, Color.White, palette.IsDark ? 0.10 : 0.45);
            var tinted = GaldaVioThemeTokens.Mix(ground, AeroGlass.Tint, palette.IsDark ? 0.18 : 0.22);
            using var gradient = SKShader.CreateLinearGradient(
                new SKPoint(0, 0), new SKPoint(info.Width, info.Height),
                new[] { ToSkia(lit), ToSkia(tinted) },
                SKShaderTileMode.Clamp);
            using var paint = new SKPaint { Shader = gradient };
            target.DrawRect(0, 0, info.Width, info.Height, paint);
        }
        target.Flush();
        return surface.Snapshot();
    }

    private static SKImage Blur(SKCanvas canvas, SKImageInfo info, SKImage source, float sigma)
    {
        using var surface = SkiaGpu.CreateOffscreen(canvas, info);
        using var filter = SKImageFilter.CreateBlur(sigma, sigma, SKShaderTileMode.Mirror);
        using var paint = new SKPaint { ImageFilter = filter };
        surface.Canvas.DrawImage(source, 0, 0, new SKSamplingOptions(SKFilterMode.Linear), paint);
        surface.Canvas.Flush();
        return surface.Snapshot();
    }

    private const string Shader = """
        uniform shader blurred;
        uniform float4 rect;
        uniform float radius;
        uniform float scale;
        uniform float4 tint;
        uniform float line;

        float sdRound(float2 p, float2 hs, float r) {
            float2 q = abs(p) - hs + r;
            return length(max(q, 0.0)) + min(max(q.x, q.y), 0.0) - r;
        }

        half4 main(float2 xy) {
            float2 hs = rect.zw * 0.5;
            float2 p = xy - (rect.xy + hs);
            float d = -sdRound(p, hs, radius);
            // Plain frosted glass up to the edge, then one quiet hairline. A refracting rim showed bright parts of the
            // desktop as white streaks along every pane edge.
            float3 col = mix(blurred.eval(xy).rgb, tint.rgb, tint.a);
            col += clamp(1.0 - d / scale, 0.0, 1.0) * line;
            return half4(clamp(col, 0.0, 1.0), 1.0);
        }
        """;

    private static SKColor ToSkia(Color color) => new(color.R, color.G, color.B, color.A);

    private static Bitmap ToBitmap(byte[] pixels, int width, int height)
    {
        Bitmap? bitmap = null;
        try
        {
            bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, width, height),
                System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            try
            {
                // The source buffer is tightly packed, while the bitmap's stride may include
                // padding, so rows are copied one by one.
                var stride = width * 4;
                for (var row = 0; row < height; row++)
                    System.Runtime.InteropServices.Marshal.Copy(pixels, row * stride, IntPtr.Add(data.Scan0, row * data.Stride), stride);
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            // Ownership passes to the caller only after the pixels are written; if anything before
            // this throws, the finally disposes the half-built bitmap.
            var rendered = bitmap;
            bitmap = null;
            return rendered;
        }
        finally
        {
            bitmap?.Dispose();
        }
    }
}
