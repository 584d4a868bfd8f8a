using SkiaSharp;

namespace GaldaVio.Core;

/// <summary>
/// Brand-art styles, drawn entirely in code from the palette's hues with a little seeded randomness so every
/// seed gets a different take on the family.
/// </summary>
internal static class BrandArt
{
    /// <summary>Rendering is done at a working size then scaled, so a large output does not pay for huge blurs it cannot see.</summary>
    private const int WorkLongSide = 900;

    private static readonly float[] DecodeTable = Enumerable.Range(0, 256).Select(value => Oklab.ToLinear(value / 255f)).ToArray();

    private const int EncodeSteps = 4095;

    private static readonly byte[] EncodeTable = Enumerable.Range(0, EncodeSteps + 1).Select(step => Oklab.ToByte(step / (float)EncodeSteps)).ToArray();

    /// <summary>
    /// The styles are listed in enum declaration order.
    /// </summary>
    public static IReadOnlyList<BrandArtStyle> Styles { get; } = Enum.GetValues<BrandArtStyle>();

    public static string Name(BrandArtStyle style) => style.ToString();

    /// <summary>Renders one take on a style at the given size, with the chosen tone.</summary>
    /// <param name="asGiven">Take the palette exactly as the template drew it; false lets <see cref="BrandArtPalette"/> rebalance first.</param>
    public static SKBitmap Render(
        BrandArtStyle style, IReadOnlyList<SKColor> brandColors, int seed, int width, int height,
        bool grain = true, bool asGiven = false, BrandArtTone tone = BrandArtTone.Auto)
    {
        ArgumentNullException.ThrowIfNull(brandColors);
        width = Math.Max(1, width);
        height = Math.Max(1, height);

        var palette = asGiven ? BrandArtPalette.AsGiven(brandColors) : BrandArtPalette.From(brandColors);
        // The working size caps the long side at 900 and never upscales. For example, 1920x1080
        // gives a scale of 0.46875 and a 900x506 work bitmap.
        float workScale = Math.Min(1f, WorkLongSide / (float)Math.Max(width, height));
        // There is a floor of 8 pixels per side, so extreme aspect ratios still leave the blurs
        // and gradients room to draw.
        int workWidth = Math.Max(8, (int)MathF.Round(width * workScale));
        int workHeight = Math.Max(8, (int)MathF.Round(height * workScale));

        using var work = new SKBitmap(new SKImageInfo(workWidth, workHeight, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(work))
            Draw(canvas, style, palette, seed, workWidth, workHeight);

        // Grading runs on the small work bitmap before the resize, so its per-pixel cost scales
        // with the working size rather than the output size.
        if (tone != BrandArtTone.Auto)
            Grade(work, tone);

        SKBitmap result;
        if (workWidth == width && workHeight == height)
        {
            // A copy is returned so that the caller owns a bitmap independent of work, which is
            // disposed when this method returns.
            result = work.Copy();
        }
        else
        {
            result = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
            using var resizeCanvas = new SKCanvas(result);
            using var image = SKImage.FromBitmap(work);
            // The Mitchell cubic resampler is used so the upscaled soft washes stay smooth rather
            // than blocky.
            resizeCanvas.DrawImage(image, new SKRect(0, 0, width, height), new SKSamplingOptions(SKCubicResampler.Mitchell), null);
        }

        // Grain is added after scaling so the noise sits at output-pixel scale instead of being
        // smeared by the resample. Outputs of 1200 pixels or more on the long side get stronger
        // grain.
        if (grain)
            AddGrain(result, seed, Math.Max(width, height) >= 1200 ? 7f : 4f);

        return result;
    }

    /// <summary>One take rendered straight to JPEG bytes.</summary>
    public static byte[] RenderJpeg(BrandArtStyle style, IReadOnlyList<SKColor> brandColors, int seed, int width, int height)
    {
        using var bitmap = Render(style, brandColors, seed, width, height);
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Jpeg, 92);
        // Encode can return null. That case is surfaced as an exception rather than as an empty
        // array.
        return data?.ToArray() ?? throw new InvalidOperationException("The background could not be encoded.");
    }

    private static void Draw(SKCanvas canvas, BrandArtStyle style, BrandArtPalette palette, int seed, int width, int height)
    {
        // The two multipliers mix seed and style into one Random seed, so the same seed gives
        // different layouts per style. The product wraps silently on overflow in the default
        // unchecked context, which keeps the value deterministic.
        var random = new Random(seed * 7919 + (int)style * 104729);
        var scene = new Scene(canvas, width, height, random);

        switch (style)
        {
            case BrandArtStyle.Wave: DrawWave(scene, palette); break;
            case BrandArtStyle.Silk: DrawSilk(scene, palette); break;
            case BrandArtStyle.Aurora: DrawAurora(scene, palette); break;
            case BrandArtStyle.Haze: DrawHaze(scene, palette); break;
            case BrandArtStyle.Drape: DrawDrape(scene, palette); break;
            // Any style value not matched above draws the Ribbon.
            default: DrawRibbon(scene, palette); break;
        }
    }

    /// <summary>One wide sash crossing the frame on a diagonal, against soft brand-ground washes, with a glow trailing it.</summary>
    private static void DrawRibbon(Scene s, BrandArtPalette p)
    {
        var ground = p.Monochrome ? p.Deep : Oklab.From(p.Secondary).WithLightness(0.66f, 1f).ToColor();
        var sash = p.Monochrome ? p.Secondary : Oklab.From(p.Primary).WithLightness(0.64f, 1.05f).ToColor();

        s.Canvas.Clear(ground);
        s.Blob(s.J(0.10f, .08f), s.J(0.08f, .08f), .50f, .50f, Oklab.From(ground).Lighten(0.07f).ToColor(), 0.85f);
        s.Blob(s.J(0.92f, .06f), s.J(0.95f, .06f), .50f, .45f, Oklab.From(ground).Lighten(-0.07f).ToColor(), 0.8f);

        // This draw consumes the next random value. Reordering the J or Next calls changes every
        // later jitter for a given seed.
        bool flip = s.Random.Next(2) == 0; // sweeps one way or the other
        float Drift(float y) => flip ? 1f - y : y;

        using var path = Scene.Path(path =>
        {
            path.MoveTo(s.X(-0.25f), s.Y(Drift(s.J(0.80f, .05f))));
            path.CubicTo(
                s.X(s.J(0.40f, .06f)), s.Y(Drift(s.J(1.32f, .08f))),
                s.X(s.J(0.55f, .06f)), s.Y(Drift(s.J(-0.32f, .08f))),
                s.X(1.25f), s.Y(Drift(s.J(0.22f, .05f))));
        });

        float width = s.H * s.J(0.6f, .05f);
        // The three strokes go widest and blurriest first, so the narrower, sharper bands sit on
        // top.
        s.Stroke(path, width + s.H * 0.50f, sash.WithAlpha(120), s.H * 0.14f); // trailing glow
        s.Stroke(path, width + s.H * 0.13f, sash, s.H * 0.026f); // the edge
        s.Stroke(path, width, p.Light, s.H * 0.012f); // the highlight
    }

    /// <summary>Low horizon waves in the brand tones, over a pale field.</summary>
    private static void DrawWave(Scene s, BrandArtPalette p)
    {
        var sky = Oklab.From(p.Light).Lighten(-0.02f).ToColor();
        var near = Oklab.From(p.Primary).WithLightness(Tone(p.Primary, 0f, .52f, .80f), 1f).ToColor();
        var far = p.Monochrome ? p.Secondary : Oklab.From(p.Secondary).WithLightness(0.46f, 0.9f).ToColor();

        s.Canvas.Clear(sky);
        bool left = s.Random.Next(2) == 0;
        float X(float x) => left ? x : 1f - x;

        s.Blob(X(s.J(0.02f, .04f)), s.J(0.02f, .05f), .50f, .62f, p.Deep, 0.95f);

        // The back swell first, then the front one over it, with a lifted lip where it rises.
        using (var back = Scene.Path(path =>
        {
            path.MoveTo(s.X(X(-0.1f)), s.Y(1.2f));
            path.LineTo(s.X(X(-0.1f)), s.Y(s.J(0.62f, .06f)));
            path.CubicTo(s.X(X(s.J(0.30f, .06f))), s.Y(s.J(0.12f, .08f)), s.X(X(s.J(0.62f, .06f))), s.Y(s.J(0.58f, .08f)), s.X(X(1.1f)), s.Y(s.J(0.36f, .06f)));
            path.LineTo(s.X(X(1.1f)), s.Y(1.2f));
            path.Close();
        }))
            s.Fill(back, near, s.H * 0.045f);

        using (var front = Scene.Path(path =>
        {
            path.MoveTo(s.X(X(-0.1f)), s.Y(1.2f));
            path.LineTo(s.X(X(-0.1f)), s.Y(s.J(0.86f, .04f)));
            path.CubicTo(s.X(X(s.J(0.35f, .06f))), s.Y(s.J(0.58f, .06f)), s.X(X(s.J(0.70f, .06f))), s.Y(s.J(0.90f, .05f)), s.X(X(1.1f)), s.Y(s.J(0.60f, .05f)));
            path.LineTo(s.X(X(1.1f)), s.Y(1.2f));
            path.Close();
        }))
        {
            s.Fill(front, far, s.H * 0.06f);
            s.Stroke(front, s.H * 0.05f, sky.WithAlpha(56), s.H * 0.04f); // the lip where it rises off the further swell
        }

        s.Blob(X(s.J(0.86f, .05f)), 1.02f, .50f, .30f, Oklab.From(far).Lighten(-0.08f).ToColor(), 0.7f);
    }

    /// <summary>Folds of the same hue at different depths, softly lit at the edges: the modern take on the brand gradient.</summary>
    private static void DrawSilk(Scene s, BrandArtPalette p)
    {
        // Dark ground with enough chroma that the lit folds read as the same hue rather than a lighter version of grey.
        float dark = Tone(p.Primary, 0f, .52f, .80f);
        var ground = Oklab.From(p.Primary).WithLightness(dark, 1f).ToColor();
        // The shadow can go below the Tone band, since dark − 0.20 is not clamped here.
        var shadow = Oklab.From(p.Primary).WithLightness(dark - 0.20f, 0.9f).ToColor();
        var light = Oklab.From(p.Primary).WithLightness(MathF.Min(0.92f, dark + 0.18f), 0.9f).ToColor();
        var glow = Oklab.From(p.Primary).WithLightness(0.94f, 0.22f).ToColor();

        s.Canvas.Clear(ground);
        s.Blob(s.J(0.80f, .08f), s.J(0.78f, .08f), .45f, .50f, Oklab.From(p.Secondary).WithLightness(0.60f, 0.9f).ToColor(), 0.5f);

        // The folds run a shallow diagonal rather than flat bars, and a trough sits under the first ridge, which is what
        // reads as cloth laid over weight rather than a gradient pretending to be metal.
        float slant = s.J(22f, 10f);
        s.Blob(s.J(0.45f, .08f), s.J(0.20f, .08f), .30f, .80f, shadow, 0.85f, slant);
        s.Blob(s.J(0.72f, .06f), s.J(0.40f, .08f), .13f, .60f, light, 0.55f, slant);

        s.EdgeLight(true, 0.24f, glow, 0.95f);
        s.EdgeLight(false, 0.14f, glow, 0.80f);

        // A pool under the lower edge, where the fold collects rather than a ball resting there.
        s.Blob(s.J(0.30f, .10f), 1.06f, .60f, .16f, glow, 0.6f);
    }

    /// <summary>The brand's own three hues meeting across the frame in overlapping washes.</summary>
    private static void DrawAurora(Scene s, BrandArtPalette p)
    {
        var a = Oklab.From(p.Primary).WithLightness(Tone(p.Primary, 0f, .58f, .82f), 1f).ToColor();
        var b = Oklab.From(p.Secondary).WithLightness(Tone(p.Secondary, 0f, .62f, .84f), 1f).ToColor();
        var c = Oklab.From(p.Tertiary).WithLightness(Tone(p.Tertiary, 0f, .45f, .70f), 1f).ToColor();

        s.Canvas.Clear(c);
        s.Blob(s.J(0.10f, .08f), s.J(0.00f, .06f), .70f, .50f, Oklab.From(p.Primary).RotateHue(-40f).WithLightness(.82f, .90f).ToColor(), 0.95f);
        s.Blob(s.J(1.00f, .06f), s.J(0.05f, .08f), .50f, .55f, b, 0.95f);
        s.Blob(s.J(0.98f, .04f), s.J(0.70f, .08f), .40f, .45f, Oklab.From(a).RotateHue(22f).ToColor(), 0.85f);
        s.Blob(s.J(0.05f, .05f), s.J(1.00f, .05f), .55f, .50f, Oklab.From(c).Lighten(-0.08f).ToColor(), 0.8f);

        // A last line of the primary running through it, where the three meet.
        using (var seam = Scene.Path(path =>
        {
            path.MoveTo(s.X(-0.10f), s.Y(s.J(0.75f, .06f)));
            path.CubicTo(s.X(s.J(0.12f, .06f)), s.Y(s.J(0.08f, .06f)), s.X(s.J(0.72f, .06f)), s.Y(s.J(0.02f, .06f)), s.X(s.J(0.95f, .05f)), s.Y(s.J(0.62f, .08f)));
        }))
            s.Stroke(seam, s.H * 0.26f, a, s.H * 0.07f);

        // The bottom pool mixes 60% toward Light from the tertiary, in Oklab.
        s.Blob(0.5f, 1.1f, .80f, 0.2f, Oklab.Mix(Oklab.From(c), Oklab.From(p.Light), 0.6f).ToColor(), 0.85f);
    }

    /// <summary>Pale fields with one brand-toned plane held from the top and one side.</summary>
    private static void DrawHaze(Scene s, BrandArtPalette p)
    {
        var ground = Oklab.From(p.Primary).WithLightness(0.93f, 0.22f).ToColor();
        var plane = Oklab.From(p.Primary).WithLightness(0.74f, 0.75f).ToColor();
        var pale = Oklab.From(p.Primary).WithLightness(0.60f, 0.9f).ToColor();

        s.Canvas.Clear(ground);
        bool right = s.Random.Next(2) == 0;
        float X(float x) => right ? 1f - x : x;

        using (var panel = Scene.Path(path =>
        {
            // An L held from the top and one side, the other two corners falling to the ground.
            path.MoveTo(s.X(X(-0.1f)), s.Y(-0.1f));
            path.LineTo(s.X(X(s.J(0.5f, .06f))), s.Y(-0.1f));
            path.CubicTo(s.X(X(s.J(0.18f, .06f))), s.Y(s.J(0.3f, .06f)), s.X(X(s.J(0.85f, .06f))), s.Y(s.J(0.5f, .08f)), s.X(X(s.J(0.82f, .06f))), s.Y(1.1f));
            path.LineTo(s.X(X(-0.1f)), s.Y(1.1f));
            path.Close();
        }))
            s.Fill(panel, plane, s.H * 0.035f);

        s.Blob(X(s.J(0.12f, .06f)), s.J(0.9f, .08f), .50f, .50f, pale, 0.75f);
        s.Blob(X(s.J(0.95f, .04f)), s.J(0.95f, .05f), .40f, .40f, Oklab.From(p.Secondary).WithLightness(0.72f, 0.7f).ToColor(), 0.55f);
        s.Blob(X(0.55f), -0.08f, .80f, .32f, Oklab.From(p.Light).Lighten(0.04f).ToColor(), 0.9f);
    }

    /// <summary>A soft ledge of brand colour held from the top and one side, pale everywhere else.</summary>
    private static void DrawDrape(Scene s, BrandArtPalette p)
    {
        var ground = Oklab.From(p.Primary).WithLightness(0.93f, 0.30f).ToColor();
        var ledge = Oklab.From(p.Primary).WithLightness(Tone(p.Primary, 0.05f, .70f, .86f), 1f).ToColor();
        // The rim is the ledge tone taken 0.13 darker, so it always reads as the ledge's own
        // shadow.
        var ledgeRim = Oklab.From(p.Primary).WithLightness(Tone(p.Primary, 0.05f, .70f, .86f) - 0.13f, 1f).ToColor();

        s.Canvas.Clear(ground);
        bool right = s.Random.Next(2) == 0;
        float X(float x) => right ? 1f - x : x;

        // An L held from the top edge and one side, so it reads as a border laid over the light rather than a hung box.
        using (var ledgeShape = Scene.Path(path =>
        {
            path.MoveTo(s.X(X(-0.1f)), s.Y(-0.1f));
            path.LineTo(s.X(X(s.J(0.82f, .05f))), s.Y(-0.1f));
            path.CubicTo(s.X(X(s.J(0.86f, .04f))), s.Y(s.J(0.30f, .05f)), s.X(X(s.J(0.30f, .05f))), s.Y(s.J(0.12f, .05f)), s.X(X(s.J(0.30f, .04f))), s.Y(s.J(0.42f, .05f)));
            path.CubicTo(s.X(X(0.30f)), s.Y(0.70f), s.X(X(s.J(0.12f, .04f))), s.Y(0.80f), s.X(X(s.J(0.16f, .04f))), s.Y(1.1f));
            path.LineTo(s.X(X(-0.1f)), s.Y(1.1f));
            path.Close();
        }))
            s.Fill(ledgeShape, ledge, s.H * 0.020f);

        // A soft shadow under the ledge's lower edge, so it feels like a lifted strip rather than a cut-out.
        s.Blob(X(s.J(0.40f, .06f)), 0f, .32f, .30f, ledgeRim, 0.90f);
        s.Blob(X(s.J(0.85f, .05f)), s.J(0.85f, .06f), .50f, .50f, Oklab.From(p.Secondary).WithLightness(0.9f, 0.3f).ToColor(), 0.4f);
        s.EdgeLight(!right, 0.10f, Oklab.From(p.Light).Lighten(0.03f).ToColor(), 0.7f);
    }

    /// <summary>A tone used around a brand hue: follows its Oklab lightness, shifted by an offset and held inside a band.</summary>
    private static float Tone(SkiaSharp.SKColor color, float offset, float minimum, float maximum)
    {
        // For example, a primary with L 0.30 and the band .52–.80 gives 0.52. A very light primary
        // is held at the top of the band.
        return System.Math.Clamp(Oklab.From(color).L + offset, minimum, maximum);
    }

    /// <summary>
    /// The tone grade: Oklab lightness is remapped into a narrower band along a power curve. <see cref="BrandArtTone.Deep"/>
    /// keeps the chroma as it is; the pale grade eases it.
    /// </summary>
    private static unsafe void Grade(SKBitmap bitmap, BrandArtTone tone)
    {
        var pixels = (byte*)bitmap.GetPixels();
        // A bitmap with no pixel memory is left untouched.
        if (pixels == null) return;

        (float low, float high, float exponent, float chroma) =
            tone == BrandArtTone.Deep
            ? (0.10f, 0.66f, 1.5f, 1f)  // a dark family: nothing above two thirds of lightness, hue and chroma untouched
            : (0.70f, 0.97f, 0.8f, 0.55f);  // a pale pool, with chroma eased so it does not punch through

        // The remap is tabulated: every lightness step gets its own target.
        var targets = new float[1025];
        // The power curve maps 0..1 into low..high. For Deep, lightness 0.5 maps to 0.10 + 0.56 ×
        // 0.5^1.5 ≈ 0.30.
        for (int i = 0; i <= 1024; i++)
            targets[i] = low + (high - low) * MathF.Pow(i / 1024f, exponent);

        for (int y = 0; y < bitmap.Height; y++)
        {
            var row = pixels + y * bitmap.RowBytes;
            for (int x = 0; x < bitmap.Width; x++)
            {
                var p = row + x * 4;
                // Channels are read as index 2, 1, 0 for red, green, blue because the work bitmap
                // is Bgra8888. DecodeTable turns each 8-bit value into linear light without a
                // per-pixel power call.
                var lab = Oklab.FromLinear(DecodeTable[p[2]], DecodeTable[p[1]], DecodeTable[p[0]]);

                // L is clamped to 0..1 before indexing, so the index stays within 0..1024, which
                // fits the 1025-entry table. For example, L 0.5 reads targets[512].
                var graded = new Oklab(targets[(int)(System.Math.Clamp(lab.L, 0f, 1f) * 1024f)], lab.A * chroma, lab.B * chroma);
                var (r, g, b) = graded.ToLinearInGamut();
                // EncodeTable has EncodeSteps+1 entries. The rounded index is in range only while
                // the linear channel stays within 0..1, which the in-gamut conversion is relied on
                // to give.
                p[0] = EncodeTable[(int)(b * EncodeSteps + 0.5f)];
                p[1] = EncodeTable[(int)(g * EncodeSteps + 0.5f)];
                p[2] = EncodeTable[(int)(r * EncodeSteps + 0.5f)];
            }
        }

        bitmap.NotifyPixelsChanged();
    }

    /// <summary>
    /// Seeded noise of a few levels either way, so the smooth fills do not show as flat bands once quantised to 8 bits.
    /// </summary>
    private static unsafe void AddGrain(SKBitmap bitmap, int seed, float amplitude)
    {
        var pixels = (byte*)bitmap.GetPixels();
        // A bitmap with no pixel memory is left untouched.
        if (pixels == null) return;

        int stride = bitmap.RowBytes;
        // The multiply wraps on overflow, so any seed, including negatives, gives a stable offset.
        uint prime = (uint)(seed * unchecked((int)0x9E3779B9)); // stable across runs for the same seed

        for (int y = 0; y < bitmap.Height; y++)
        {
            byte* row = pixels + y * stride;
            for (int x = 0; x < bitmap.Width; x++)
            {
                // The x and y multipliers decorrelate neighbouring pixels, and prime shifts the
                // whole field per seed. Every step wraps mod 2^32 by design.
                uint n = unchecked((uint)(x * 374761393 + y * 668265263) + prime); // integer hash, so no transcendentals per pixel
                n = (n ^ (n >> 13)) * 1274126177u;
                n ^= n >> 16;

                // Adding two independent hash bytes gives a triangular spread over -255..255, so
                // the offset lies within ±amplitude and clusters near zero. With amplitude 4, most
                // pixels move by only a level or two.
                float a = ((n & 255) + (n >> 8 & 255) - 255f) / 255f * amplitude;
                // Only the three colour bytes are touched; alpha at index 3 is left as it is.
                var p = row + x * 4;
                p[0] = ClampByte(p[0] + a);
                p[1] = ClampByte(p[1] + a);
                p[2] = ClampByte(p[2] + a);
            }
        }

        bitmap.NotifyPixelsChanged();
    }

    /// <summary>
    /// Rounds first and clamps afterwards, so values just past 255 or below 0 saturate instead of
    /// wrapping when cast to byte.
    /// </summary>
    internal static byte ClampByte(float value) => (byte)Math.Clamp((int)MathF.Round(value), 0, 255);

    /// <summary>The drawing surface with the layout vocabulary the styles share.</summary>
    private sealed class Scene(SKCanvas canvas, int width, int height, Random random)
    {
        public SKCanvas Canvas { get; } = canvas;
        public float W { get; } = width;
        public float H { get; } = height;
        public Random Random { get; } = random;

        public float X(float fraction) => fraction * W;
        public float Y(float fraction) => fraction * H;

        /// <summary>The same shape every time a style is seeded, a little different between seeds.</summary>
        public float J(float value, float spread) => value + ((Random.NextSingle() * 2f) - 1f) * spread;

        public static SKPath Path(Action<SKPathBuilder> build)
        {
            using var builder = new SKPathBuilder();
            build(builder);
            // Detach hands the finished path to the caller, who must dispose it; the builder
            // itself is disposed here.
            return builder.Detach();
        }

        public void Fill(SKPath path, SKColor color, float blur)
        {
            using var paint = new SKPaint { IsAntialias = true, Color = color, Style = SKPaintStyle.Fill };
            // Blurs at or below half a pixel are skipped, and the shape is drawn hard-edged.
            using var mask = blur > 0.5f ? SKMaskFilter.CreateBlur(SKBlurStyle.Normal, blur) : null;
            paint.MaskFilter = mask;
            Canvas.DrawPath(path, paint);
        }

        public void Stroke(SKPath path, float width, SKColor color, float blur)
        {
            using var paint = new SKPaint
            {
                IsAntialias = true,
                Color = color,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = width,
                StrokeCap = SKStrokeCap.Round,
                StrokeJoin = SKStrokeJoin.Round,
            };
            using var mask = blur > 0.5f ? SKMaskFilter.CreateBlur(SKBlurStyle.Normal, blur) : null;
            paint.MaskFilter = mask;
            Canvas.DrawPath(path, paint);
        }

        /// <summary>
        /// A soft footprint: a radial wash-out around a point. Optionally tilted, which the Silk folds need.
        /// </summary>
        public void Blob(float x, float y, float radiusX, float radiusY, SKColor color, float strength, float angleDegrees = 0f)
        {
            // The radius is measured against width. The y scale then squashes or stretches the
            // circle to radiusY of the height, and is floored at 0.05 so the matrix never
            // collapses.
            float rx = Math.Max(1f, radiusX * W);
            var matrix = SKMatrix.Concat(
                SKMatrix.CreateRotationDegrees(angleDegrees, X(x), Y(y)),
                SKMatrix.CreateScale(1f, Math.Max(0.05f, radiusY * H / rx), X(x), Y(y)));

            // Strength is clamped so values outside 0..1 cannot wrap when cast to byte.
            byte core = (byte)Math.Clamp((int)(strength * 255), 0, 255);
            var colors = new[]
            {
                color.WithAlpha(core),
                color.WithAlpha((byte)(core * 0.82f)),
                color.WithAlpha((byte)(core * 0.50f)),
                color.WithAlpha((byte)(core * 0.20f)),
                color.WithAlpha((byte)(core * 0.05f)),
                color.WithAlpha(0),
            };
            // The stops fall off faster than linearly and reach zero alpha at the radius. Clamp
            // mode keeps everything beyond the radius transparent, even though the whole frame is
            // painted.
            var stops = new[] { 0f, 0.25f, 0.5f, 0.72f, 0.88f, 1f };

            using var shader = SKShader.CreateRadialGradient(new SKPoint(X(x), Y(y)), rx, colors, stops, SKShaderTileMode.Clamp, matrix);
            using var paint = new SKPaint { IsAntialias = true, Shader = shader };
            // The full frame is filled so the shader alone defines the footprint, including
            // rotated and scaled ellipses.
            Canvas.DrawRect(new SKRect(0, 0, W, H), paint);
        }

        /// <summary>A line of light caught along a vertical edge, fading inward.</summary>
        public void EdgeLight(bool left, float depth, SKColor color, float strength)
        {
            byte alpha = (byte)Math.Clamp((int)(strength * 255), 0, 255);
            float origin = left ? 0f : W;
            // The gradient runs from the chosen edge inward by depth times width. For example,
            // depth 0.24 on a 900-pixel frame fades out 216 pixels in.
            float inward = left ? depth * W : W - (depth * W);

            var colors = new[] { color.WithAlpha(alpha), color.WithAlpha((byte)(alpha * 0.45f)), color.WithAlpha(0) };
            using var shader = SKShader.CreateLinearGradient(
                new SKPoint(origin, 0f), new SKPoint(inward, 0f), colors, new[] { 0f, 0.4f, 1f }, SKShaderTileMode.Clamp);
            using var paint = new SKPaint { IsAntialias = true, Shader = shader };
            Canvas.DrawRect(new SKRect(0, 0, W, H), paint);
        }
    }
}
