using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Imaging;

// Evaluates one recording transition kind in a single Skia pass. The shader
// kinds share named uniforms; blur draws two filtered images instead.
internal static class SkiaTransitionRenderer
{
    private const int StatsColumns = 48;
    private const int StatsRows = 27;

    public static unsafe bool TryCompose(
        byte[] destination, byte[] outgoing, byte[] incoming,
        int width, int height, int stride,
        double progress, RecordingTransitionEdit transition,
        CancellationToken cancellation)
    {
        // Without a GPU the legacy kinds return false and keep their own
        // renderers.
        if (!SkiaGpu.Available && IsLegacyKind(transition.Kind)) return false;
        cancellation.ThrowIfCancellationRequested();
        // Without a GPU the raster draws into the destination in place, so a
        // clip that shares the destination buffer is snapshotted first.
        if (!SkiaGpu.Available)
        {
            // Only stride×height bytes are copied, which is the extent Skia reads.
            var byteCount = checked(stride * height);
            if (destination == outgoing) outgoing = outgoing.AsSpan(0, byteCount).ToArray();
            if (destination == incoming) incoming = incoming.AsSpan(0, byteCount).ToArray();
        }
        var values = Uniforms.For(transition, outgoing, incoming, width, height, stride, progress);
        // The pixmaps wrap pinned managed memory and hold no copy, so both buffers must stay fixed
        // until the canvas is flushed inside the callback.
        SkiaGpu.Draw(destination, width, height, stride, SKAlphaType.Unpremul, false, canvas =>
        {
            fixed (byte* a = outgoing)
            fixed (byte* b = incoming)
            {
                var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
                using var pixelsA = new SKPixmap(info, (nint)a, stride);
                using var pixelsB = new SKPixmap(info, (nint)b, stride);
                using var imageA = SKImage.FromPixels(pixelsA);
                using var imageB = SKImage.FromPixels(pixelsB);
                if (transition.Kind == RecordingTransitionKind.Blur)
                    DrawBlur(canvas, imageA, imageB, width, height, progress, transition.IntensityPercent / 100d);
                else DrawShader(canvas, imageA, imageB, width, height, values);
                canvas.Flush();
            }
        }, false);
        cancellation.ThrowIfCancellationRequested();
        return true;
    }

    // Kinds numbered up to 11 are the legacy styles with their own renderers.
    private static bool IsLegacyKind(RecordingTransitionKind kind) => (int)kind <= 11;

    private static void DrawShader(SKCanvas canvas, SKImage a, SKImage b, int width, int height, Uniforms values)
    {
        // Mirrored edge sampling: shaders sample neighborhoods across the
        // canvas edge.
        var sampling = new SKSamplingOptions(SKFilterMode.Linear);
        using var shaderA = a.ToShader(SKShaderTileMode.Mirror, SKShaderTileMode.Mirror, sampling);
        using var shaderB = b.ToShader(SKShaderTileMode.Mirror, SKShaderTileMode.Mirror, sampling);
        var builder = new SKRuntimeShaderBuilder(values.Effect.Value);
        using var uniforms = builder.Uniforms;
        using var children = builder.Children;
        children["a"] = shaderA;
        children["b"] = shaderB;
        values.Apply(uniforms, width, height);
        using var shader = builder.Build();
        // Src blend replaces every destination pixel, so nothing from the previous frame shows
        // through.
        using var paint = new SKPaint { Shader = shader, BlendMode = SKBlendMode.Src };
        canvas.DrawRect(0, 0, width, height, paint);
    }

    private static void DrawBlur(SKCanvas canvas, SKImage a, SKImage b, int width, int height, double progress, double amount)
    {
        // Strong Gaussian blur bridges the straight cut: the outgoing clip
        // defocuses until peak and the incoming clip sharpens out of it. The
        // defocus radius is large and only briefly saturates, so the dissolve
        // reads as rack focus rather than as fog.
        var peak = (float)(Math.Min(width, height) * (0.008 + 0.03 * amount));
        // The outgoing blur reaches its peak at progress 0.5 and the incoming blur falls from its
        // peak to zero by 1. Both are sharp at the ends, so progress 0 and 1 show the unaltered
        // clips.
        var sigmaA = peak * (float)SmoothStep(0, 0.5, progress);
        var sigmaB = peak * (float)(1 - SmoothStep(0.5, 1, progress));
        var incomingOpacity = SmoothStep(0.3, 0.7, progress);
        var sampling = new SKSamplingOptions(SKFilterMode.Linear);
        // Clear the target first so no pixels of the previous frame remain.
        canvas.Clear(SKColors.Transparent);
        // Sigmas at or below 0.05 skip the filter, so a near-zero blur becomes a plain draw.
        using (var filter = sigmaA > 0.05f ? SKImageFilter.CreateBlur(sigmaA, sigmaA) : null)
        using (var paint = new SKPaint { ImageFilter = filter, BlendMode = SKBlendMode.Src })
            canvas.DrawImage(a, 0, 0, sampling, paint);
        using (var filter = sigmaB > 0.05f ? SKImageFilter.CreateBlur(sigmaB, sigmaB) : null)
        using (var paint = new SKPaint
        {
            ImageFilter = filter,
            Color = SKColors.White.WithAlpha((byte)Math.Round(incomingOpacity * 255)),
        })
            canvas.DrawImage(b, 0, 0, sampling, paint);
    }

    private static double SmoothStep(double edge0, double edge1, double value)
    {
        // A zero-width edge range would divide by zero. The call sites here always pass distinct
        // edges.
        var t = Math.Clamp((value - edge0) / (edge1 - edge0), 0, 1);
        return t * t * (3 - (2 * t));
    }

    // A resolved transition is one shader input set: kind selects the
    // program, the rest are its named uniforms. Uniforms an effect does not
    // declare are skipped.
    private sealed class Uniforms
    {
        // Each kind's graph is compiled at most once per process: the
        // recording worker reruns these effects every monitor-rate frame.
        public Lazy<SKRuntimeEffect> Effect { get; private init; } = TransitionShaders.Crossfade;
        private float _progress;
        private SKPoint _direction;
        private float _feather;
        private float _amount;
        private SKPoint _focal;
        private float _mode;
        private SKColorF _c0;
        private SKColorF _c1;
        private SKColorF _c2;
        private SKColorF _meanA;
        private SKColorF _spreadA;
        private SKColorF _meanB;
        private SKColorF _spreadB;

        private static Lazy<SKRuntimeEffect> EffectFor(RecordingTransitionKind kind) => kind switch
        {
            RecordingTransitionKind.Crossfade => TransitionShaders.Crossfade,
            RecordingTransitionKind.Push or RecordingTransitionKind.WhipPan => TransitionShaders.Push,
            RecordingTransitionKind.DipToColor => TransitionShaders.DipToColor,
            RecordingTransitionKind.Zoom or RecordingTransitionKind.ZoomOut or RecordingTransitionKind.SpinZoom => TransitionShaders.Zoom,
            RecordingTransitionKind.LensWarp => TransitionShaders.Lens,
            RecordingTransitionKind.LightLeak => TransitionShaders.LightLeak,
            RecordingTransitionKind.MaskReveal => TransitionShaders.Iris,
            RecordingTransitionKind.Slide => TransitionShaders.Slide,
            RecordingTransitionKind.Split => TransitionShaders.Split,
            RecordingTransitionKind.Blinds => TransitionShaders.Blinds,
            RecordingTransitionKind.ColorStripes or RecordingTransitionKind.ColorCircles
                or RecordingTransitionKind.ColorDiamond or RecordingTransitionKind.ColorCross => TransitionShaders.ColorShapes,
            RecordingTransitionKind.ColorMatch => TransitionShaders.ColorMatch,
            _ => TransitionShaders.FeatheredWipe,
        };

        // Dip to color uses its solid color; light leak and the color shapes
        // take a three-stop palette; color match takes each clip's mean and
        // spread.
        public static Uniforms For(RecordingTransitionEdit transition,
            byte[] outgoing, byte[] incoming, int width, int height, int stride, double progress)
        {
            var kind = transition.Kind;
            var values = new Uniforms
            {
                Effect = EffectFor(kind),
                _progress = (float)progress,
                _direction = Direction(transition.Direction),
                _feather = transition.FeatherPercent / 200f,
                _amount = transition.IntensityPercent / 100f,
                _focal = new SKPoint((float)transition.FocalX, (float)transition.FocalY),
                _mode = Mode(transition),
            };
            if (kind == RecordingTransitionKind.DipToColor) values._c0 = ToColorF(transition.ColorBgra);
            else if (kind == RecordingTransitionKind.LightLeak || kind.IsColorShape()) values.SetPalette(transition, outgoing, incoming, width, height, stride);
            else if (kind == RecordingTransitionKind.ColorMatch)
            {
                (values._meanA, values._spreadA) = TransitionColorStats.MeanAndSpread(outgoing, width, height, stride, StatsColumns, StatsRows);
                (values._meanB, values._spreadB) = TransitionColorStats.MeanAndSpread(incoming, width, height, stride, StatsColumns, StatsRows);
            }
            return values;
        }

        // The auto palette, or the default black solid color, is derived from
        // both clips; otherwise the chosen color gives a harmony palette.
        // Light leak warms the result.
        private void SetPalette(RecordingTransitionEdit transition,
            byte[] outgoing, byte[] incoming, int width, int height, int stride)
        {
            var palette = transition.ColorMode is RecordingTransitionColorMode.AutoPalette
                || (transition.ColorMode == RecordingTransitionColorMode.LegacyAutoWhenBlack && transition.ColorBgra == 0xFF000000)
                ? TransitionColorStats.ClipPalette(outgoing, incoming, width, height, stride, StatsColumns, StatsRows)
                : TransitionColorStats.HarmonyPalette(transition.ColorBgra);
            if (transition.Kind == RecordingTransitionKind.LightLeak)
                palette = TransitionColorStats.Warm(palette);
            (_c0, _c1, _c2) = (palette[0], palette[1], palette[2]);
        }

        public void Apply(SKRuntimeEffectUniforms uniforms, int width, int height)
        {
            Set(uniforms, "res", new SKSize(width, height));
            Set(uniforms, "p", _progress);
            Set(uniforms, "dir", _direction);
            Set(uniforms, "feather", _feather);
            Set(uniforms, "amount", _amount);
            Set(uniforms, "focal", _focal);
            Set(uniforms, "mode", _mode);
            Set(uniforms, "c0", _c0);
            Set(uniforms, "c1", _c1);
            Set(uniforms, "c2", _c2);
            Set(uniforms, "ma", _meanA);
            Set(uniforms, "da", _spreadA);
            Set(uniforms, "mb", _meanB);
            Set(uniforms, "db", _spreadB);
        }

        private static void Set(SKRuntimeEffectUniforms uniforms, string name, SKRuntimeEffectUniform value)
        {
            // Uniforms are sent by name, so one Apply serves every program. A name the shader does
            // not declare is skipped instead of throwing.
            if (uniforms.Contains(name)) uniforms[name] = value;
        }

        private static float Mode(RecordingTransitionEdit transition) => transition.Kind switch
        {
            RecordingTransitionKind.WhipPan => 1f,
            RecordingTransitionKind.ZoomOut => 1f,
            RecordingTransitionKind.SpinZoom => transition.Direction is RecordingWipeDirection.RightToLeft
                or RecordingWipeDirection.BottomToTop ? -2f : 2f,
            RecordingTransitionKind.ColorCircles => 1f,
            RecordingTransitionKind.ColorDiamond => 2f,
            RecordingTransitionKind.ColorCross => 3f,
            RecordingTransitionKind.LightLeak => transition.Seed % 97,
            _ => 0f,
        };

        /// <summary>
        /// Any direction not listed, including left-to-right, maps to +x.
        /// </summary>
        private static SKPoint Direction(RecordingWipeDirection direction) => direction switch
        {
            RecordingWipeDirection.RightToLeft => new SKPoint(-1, 0),
            RecordingWipeDirection.TopToBottom => new SKPoint(0, 1),
            RecordingWipeDirection.BottomToTop => new SKPoint(0, -1),
            _ => new SKPoint(1, 0),
        };

        /// <summary>
        /// Only the RGB bytes are used and alpha is forced to 1, so a dip color is always opaque.
        /// </summary>
        private static SKColorF ToColorF(uint argb) => new(
            (argb >> 16 & 255) / 255f, (argb >> 8 & 255) / 255f, (argb & 255) / 255f, 1);
    }
}
