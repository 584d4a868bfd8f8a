namespace GaldaVio.Imaging
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Numerics;
    using System.Threading;
    using GaldaVio.Core;
    using SkiaSharp;

    /// <summary>
    /// Renders project-owned authored presentation media.  The effective
    /// presentation time is passed by the caller's single replay clock;
    /// content time, animation timing, and timeline start are deliberately not
    /// inputs here.
    /// </summary>
    internal static partial class RecordingAuthoredPresentationRenderer
    {
        private const float HeadlineSizeAt1080 = 58f;
        private const float SubtitleSizeAt1080 = 23f;
        private const float CaptionSizeAt1080 = 34f;
        private const float IntroWordRiseAt1080 = 28f;
        private const float CaptionRiseAt1080 = 12f;
        private const float SlideDistanceAt1080 = 24f;
        private const long CaptionEnterDuration100Nanoseconds = 2_000_000;
        private const long CaptionExitDuration100Nanoseconds = 1_500_000;
        private const float SubtitleBaseSizeOfHeight = 0.048f;
        private const long SubtitleFadeDuration100Nanoseconds = 900_000;
        private const long SubtitlePopDuration100Nanoseconds = 1_600_000;
        private const int SubtitleLayoutCacheLimit = 256;
        [ThreadStatic]
        private static byte[]? t_subtitleScratch;

        // GPU blur gather kernel — see RecordingVideoEffects.ApplyGaussianBlur.
        private const int ColumnBlurLanes = 16;
        // Above this pixel count, the per-pixel gradient and transition-blend
        // loops are split across rows on the shared compositor thread.
        private const long ParallelPixelThreshold = 160_000;
        // Above this, blend transitions and the huge-blur tap reduction go
        // through exact 8-bit lookup tables instead of a divide per channel.
        private const long BlendTablePixelThreshold = 48 * 1024;
        private const int BlendTableSize = 256 * 256;

        // Slide transition: the outgoing frame yields the axis to the incoming
        // one plus a soft shadow at the boundary; mask-reveal hardens the edge.
        private const double SlideShadowFraction = 0.035;
        private const double SlideShadowStrength = 0.28;

        // Venetian blinds: slats peel away perpendicular to the motion axis,
        // each starting 'BlindsStagger' later than its neighbour in cyclic
        // order, so the staggered reveal still completes exactly at t=1.
        private const double BlindsStagger = 0.35;

        public static bool RenderIntroFrame(byte[] destination, int width, int height, int stride, long projectTime100Nanoseconds, RecordingIntroScene intro, CancellationToken cancellation = default) =>
            RenderIntroFrameCore(destination, width, height, stride, projectTime100Nanoseconds, intro, null, 0, 1, 1, cancellation);

        // The engine pre-decodes the intro logo once to native BGRA8 for its
        // native compositors; skia renders from those same bytes so both
        // backends stay bit-identical and every frame skips the PNG parse.
        internal static bool RenderIntroFrameWithDecodedLogo(byte[] destination, int width, int height, int stride, long projectTime100Nanoseconds, RecordingIntroScene intro, SKBitmap? decodedLogo, CancellationToken cancellation = default)
            => RenderIntroFrameWithDecodedLogo(destination, width, height, stride, projectTime100Nanoseconds, intro, decodedLogo, 0, 1, cancellation);

        // Engine overload: apply the recording's shutter integration across the
        // whole composite (logo plus the authored type) and the final still.
        internal static bool RenderIntroFrameWithDecodedLogo(byte[] destination, int width, int height, int stride, long projectTime100Nanoseconds, RecordingIntroScene intro, SKBitmap? decodedLogo, double shutterSeconds, int maximumSamples, CancellationToken cancellation = default, int supersample = 1) =>
            RenderIntroFrameCore(destination, width, height, stride, projectTime100Nanoseconds, intro, decodedLogo, shutterSeconds, maximumSamples, supersample, cancellation);

        private static bool RenderIntroFrameCore(byte[] destination, int width, int height, int stride, long projectTime100Nanoseconds, RecordingIntroScene intro, SKBitmap? decodedLogo, double shutterSeconds, int maximumSamples, int supersample, CancellationToken cancellation)
        {
            ArgumentNullException.ThrowIfNull(destination);
            ArgumentNullException.ThrowIfNull(intro);
            ValidateFrame(destination, width, height, stride, nameof(destination));
            cancellation.ThrowIfCancellationRequested();

            RecordingIntroTiming timing = intro.ResolveTiming();
            RecordingIntroScene normalized = Normalize(intro, timing);
            // hold is true only while the requested time lies inside the intro; before zero or at
            // or past the end the frame still renders, clamped to the nearest edge, but the caller
            // is told the intro no longer owns the frame.
            bool hold = normalized.Duration100Nanoseconds > 0 && projectTime100Nanoseconds >= 0 && projectTime100Nanoseconds < normalized.Duration100Nanoseconds;
            // Clamp the clock into [0, Duration], so a negative time renders the first frame and a
            // late time renders the seated final frame instead of extrapolating the animation.
            long clockTime = Math.Clamp(projectTime100Nanoseconds, 0, Math.Max(0, normalized.Duration100Nanoseconds));

            var introBackground = normalized.ResolveRenderBackground();
            bool styleBackground = normalized.BackgroundSource == "style";
            // An author colour with a zero alpha byte counts as unset. A style background then
            // passes 0 and the style picks its own ink, while other backgrounds derive a readable
            // colour from the fill's mean, or from the flat colour when no image background
            // exists.
            uint textColor = normalized.TextColorBgra >> 24 != 0
                ? normalized.TextColorBgra
                : styleBackground ? 0 : (uint)ResolveContrastingText(introBackground is not null ? RecordingIntroBackgroundFill.MeanBgra(introBackground, width, height) : normalized.BackgroundColorBgra);
            // A non-null result means the background is a single opaque colour. The per-frame fill
            // is then skipped and the renderer clears to that colour itself, which is also why the
            // simple path below is told to clear.
            SKColor? solidBackground = SolidBackground(normalized, styleBackground, introBackground);
            if (solidBackground is null)
                FillBackground(destination, width, height, stride, normalized, styleBackground, introBackground);
            if (normalized.Duration100Nanoseconds > 0)
            {
                // Every authored style renders through the v2 method compositor.
                //
                // Backgrounds are not redrawn per sample: the background layer
                // (flat fill, colour field, or converted gradient) is position-
                // identical across the shutter, so it is rendered once and
                // composited as the shutter's still. Only the motion layers
                // (main type, logo, backer, aura, sweeps) rasterise per sample.
                var style = normalized.ResolveStyle();
                var inputs = IntroInputs(normalized, style, textColor, styleBackground, decodedLogo);
                var clock = IntroClock(timing);
                double seconds = clockTime / (double)RecordingProject.TimelineTicksPerSecond;
                int sampleCount = IntroMotion.SampleCount(style, clock, seconds, shutterSeconds, width, height, maximumSamples);
                // One shutter sample with no supersampling means nothing needs to be integrated,
                // so the style draws straight into the frame buffer over the background filled
                // above, or over the solid colour cleared here.
                if (sampleCount <= 1 && supersample <= 1)
                {
                    // Motion-free frame: the seated still is the whole frame.
                    SkiaGpu.Draw(destination, width, height, stride, SKAlphaType.Unpremul, !solidBackground.HasValue, canvas =>
                    {
                        if (solidBackground.HasValue)
                            canvas.Clear(solidBackground.Value);
                        IntroStyleRenderer.Render(canvas, width, height, style, inputs, clock, seconds);
                    });
                }
                else
                {
                    RenderIntroComposite(destination, width, height, stride, style, inputs, clock, seconds, shutterSeconds, sampleCount, supersample, solidBackground, introBackground is null || introBackground.IsOpaque, cancellation);
                }
            }
            // Only a translucent background leaves premultiplied pixels behind. Opaque fills and
            // solid colours are already in the caller's straight-alpha layout, so they skip this
            // conversion.
            if (introBackground is not null && !introBackground.IsOpaque)
            {
                // Direct-to-GPU output writes premultiplied transparent frames
                // to the arena; settle before the RGBA conversion. The CPU
                // path's memory already holds the rendered frame.
                SkiaGpu.Settle(destination);
                RecordingIntroBackgroundFill.Unpremultiply(destination, width, height, stride);
            }
            cancellation.ThrowIfCancellationRequested();

            return hold;
        }

        /// <summary>
        /// Produces a copy that every later step can trust: timing comes from the resolved timing
        /// rather than the stored fields, null text becomes empty, an undefined animation falls
        /// back to Fade, and text size is held to 25–400 percent.
        /// </summary>
        private static RecordingIntroScene Normalize(RecordingIntroScene intro, RecordingIntroTiming timing) => intro with
        {
            Duration100Nanoseconds = timing.Duration100Nanoseconds,
            Headline = intro.Headline ?? string.Empty,
            Subtitle = intro.Subtitle ?? string.Empty,
            Animation = Enum.IsDefined(intro.Animation) ? intro.Animation : RecordingPresentationAnimation.Fade,
            TextSizePercent = Math.Clamp(intro.TextSizePercent, 25, 400),
            FontFamily = RecordingIntroScene.NormalizeFontFamilyName(intro.FontFamily),
            EntranceDuration100Nanoseconds = timing.EntranceDuration100Nanoseconds,
            HoldDuration100Nanoseconds = timing.HoldDuration100Nanoseconds,
            ExitDuration100Nanoseconds = timing.ExitDuration100Nanoseconds
        };

        // The v2 entry point seeds every authored intro through the method
        // engine; resolving the style and inputs once here is what makes the
        // ~960 video frames per intro (and every shutter sample) cheap.
        private static IntroRenderInputs IntroInputs(
            RecordingIntroScene normalized, IntroStyle style, uint textColor, bool styleBackground,
            SKBitmap? decodedLogo)
        {
            string headline = normalized.Headline;
            string subtitle = normalized.Subtitle;
            string kicker = normalized.Kicker;
            string keywordSelection = normalized.KeywordSelection;
            int keywordOccurrenceIndex = normalized.KeywordOccurrenceIndex;
            uint markupColor = textColor;
            uint accentColor = normalized.AccentColorBgra;
            // A null family selects the renderer's default face, so "Inter" in any letter case
            // maps to null instead of being looked up by name.
            string? fontFamily = string.Equals(normalized.FontFamily, "Inter", StringComparison.OrdinalIgnoreCase) ? null : normalized.FontFamily;
            // TextSizePercent is already within 25–400 here, so the scale runs from 0.25 to 4.0;
            // for example, 150 gives 1.5.
            double textScale = normalized.TextSizePercent / 100d;
            // A logo handed in by the caller wins over decoding LogoPng again. Styles that never
            // show a logo get null, even when a logo exists.
            var logo = !style.UsesLogo ? null
                : decodedLogo ?? IntroAssetCache.Decode(normalized.LogoPng);
            var screens = style.UsesScreens ? IntroAssetCache.DecodeAll(normalized.ScreenPngs) : null;
            return new IntroRenderInputs(
                headline, subtitle, kicker, keywordSelection, keywordOccurrenceIndex,
                markupColor, accentColor, fontFamily, textScale, logo, screens,
                styleBackground, style.UsesVideo ? IntroAssetCache.Decode(normalized.HandoffFrame) : null,
                // Vector logomark for the analytic SVG path (Luminous and
                // authored reveals, which evaluate the paths by Newton inversion
                // instead of trails); null for raster brand marks.
                style.UsesLogo ? IntroAssetCache.DecodeVector(normalized.LogoPng) : null);
        }

        /// <summary>
        /// Converts 100-nanosecond ticks to seconds: 10,000,000 ticks make one second, so an
        /// entrance of 6,000,000 ticks is 0.6 s.
        /// </summary>
        private static IntroPhaseClock IntroClock(RecordingIntroTiming timing) => new(
            timing.EntranceDuration100Nanoseconds / 10_000_000d,
            timing.HoldDuration100Nanoseconds / 10_000_000d,
            timing.ExitDuration100Nanoseconds / 10_000_000d);

        // Seam to the harness only — the timeline path renders per frame and
        // must hoist this resolution outside its sample loop.
        internal static (IntroStyle Style, IntroRenderInputs Inputs, IntroPhaseClock Clock) ResolveIntro(RecordingIntroScene intro)
        {
            ArgumentNullException.ThrowIfNull(intro);
            var timing = intro.ResolveTiming();
            var normalized = Normalize(intro, timing);
            var style = normalized.ResolveStyle();
            bool styleBackground = normalized.BackgroundSource == "style";
            return (
                style,
                IntroInputs(normalized, style, normalized.TextColorBgra >> 24 != 0 ? normalized.TextColorBgra : 0u, styleBackground, null),
                IntroClock(timing));
        }

        private static SKColor? SolidBackground(
            RecordingIntroScene normalized,
            bool styleBackground,
            RecordingBackground? introBackground
        )
        {
            // A zero-length intro draws no style layer, so the fill below has to paint the whole
            // frame.
            if (normalized.Duration100Nanoseconds <= 0)
                return null;
            if (styleBackground)
                return SKColors.Black;
            // A flat colour counts as solid only when its alpha byte is 255; a partly transparent
            // colour goes through the fill path instead.
            return introBackground is null && normalized.BackgroundColorBgra >> 24 == 255
                ? ToSkColor(normalized.BackgroundColorBgra)
                : null;
        }

        private static unsafe void FillBackground(
            byte[] destination,
            int width,
            int height,
            int stride,
            RecordingIntroScene normalized,
            bool styleBackground,
            RecordingBackground? introBackground
        )
        {
            fixed (byte* pointer = destination)
            {
                var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
                using var bitmap = new SKBitmap();
                // The bitmap wraps the caller's array through the pinned pointer. The fixed block
                // must therefore outlive the canvas, and the stride must be the caller's real row
                // pitch.
                if (!bitmap.InstallPixels(info, (IntPtr)pointer, stride))
                    throw new InvalidOperationException("Could not map the authored intro BGRA output frame.");
                using var canvas = new SKCanvas(bitmap);
                if (styleBackground)
                    canvas.Clear(SKColors.Black);
                else if (introBackground is null)
                    canvas.Clear(ToSkColor(normalized.BackgroundColorBgra));
                else
                    RecordingIntroBackgroundFill.Fill(canvas, destination, width, height, stride, introBackground);
                // Flush before the fixed block ends, so every pending draw lands while the array
                // is still pinned.
                canvas.Flush();
            }
        }

        // Supersampled, motion-blur-aware composite. The still background is
        // rendered once; the motion layers rasterise into a canvas sized by
        // the supersample factor, so the 2D atlas's 2048-entry ceiling holds
        // at 4K and the entrance edges take the binomial AA treatment.
        private static unsafe void RenderIntroComposite(
            byte[] destination,
            int width,
            int height,
            int stride,
            IntroStyle style,
            IntroRenderInputs inputs,
            IntroPhaseClock clock,
            double seconds,
            double shutterSeconds,
            int samples,
            int supersample,
            SKColor? solidBackground,
            bool opaque,
            CancellationToken cancellation)
        {
            // One weight per shutter sample, in the same order as the sample index used to
            // position time below.
            float[] weights = RecordingTemporalSampleRenderer.ResolveShutterWeights(samples);
            // The leading background layers of the style are drawn once into the still; the motion
            // pass renders from that layer index onward.
            int still = IntroMotion.LeadingBackgroundCount(style);

            var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
            SKImage? background = null;
            if (!solidBackground.HasValue)
            {
                // The filled background is copied out of the destination before drawing starts,
                // because the composite then overwrites that same buffer.
                fixed (byte* pixels = destination)
                    background = SKImage.FromPixelCopy(info, (IntPtr)pixels, stride)
                        ?? throw new InvalidOperationException("Could not copy the intro background.");
            }

            // The backdrop worksheet reference dithers every render pass, keyed
            // by elapsed frame time. The seed is quantised to whole frame
            // indices at 120 fps so consecutive video frames hash their shared
            // noise pattern identically (a continuous seed would feed 32-bit
            // float precision into the 43758 hash multiply and re-randomise the
            // grain every frame, which reads as boiling noise rather than held
            // film grain).
            float ditherSeed = (float)(Math.Round(seconds * 120.0) % 997.0);
            using (background)
            SkiaGpu.Draw(destination, width, height, stride, SKAlphaType.Premul, false, canvas =>
                IntroFrameCompositor.Compose(
                    canvas, width, height, supersample, weights, opaque, ditherSeed, (float)style.FilmGrain,
                    stillCanvas =>
                    {
                        if (background is null)
                            stillCanvas.Clear(solidBackground!.Value);
                        else
                        {
                            // Src replaces the canvas pixels outright, so a translucent background
                            // keeps its own alpha instead of blending over whatever was cleared.
                            using var paint = new SKPaint { BlendMode = SKBlendMode.Src };
                            stillCanvas.DrawImage(background, 0f, 0f, new SKSamplingOptions(SKFilterMode.Nearest, SKMipmapMode.None), paint);
                        }
                        IntroStyleRenderer.Render(stillCanvas, width, height, style, inputs, clock, seconds, null, 0, still);
                    },
                    (contentCanvas, contentWidth, contentHeight, index) =>
                    {
                        // Motion samples render at content coordinates; output
                        // coordinates and the background only apply to the
                        // composed frame.
                        double t = samples <= 1
                            ? seconds
                            : seconds + shutterSeconds * ((index + 0.5) / samples - 0.5);
                        // Sample times are held at zero or later, so the first frame never asks
                        // the style for negative time; the unclamped frame time still goes along
                        // as the reference.
                        IntroStyleRenderer.Render(contentCanvas, contentWidth, contentHeight, style, inputs, clock, Math.Max(0, t), seconds, still, int.MaxValue);
                    },
                    cancellation));
        }

        public static void RenderCaptionsInPlace(
            byte[] pixels,
            int width,
            int height,
            int stride,
            long sourceTime100Nanoseconds,
            IReadOnlyList<RecordingCaptionEdit> captions,
            CancellationToken cancellation = default
        )
        {
            ArgumentNullException.ThrowIfNull(pixels);
            ArgumentNullException.ThrowIfNull(captions);
            ValidateFrame(pixels, width, height, stride, nameof(pixels));
            // With no captions the frame is left untouched and the GPU round trip is skipped.
            if (captions.Count == 0)
                return;
            cancellation.ThrowIfCancellationRequested();

            SkiaGpu.Draw(pixels, width, height, stride, SKAlphaType.Unpremul, true, canvas =>
            {
                foreach (var caption in captions)
                {
                    cancellation.ThrowIfCancellationRequested();
                    if (caption.IsVisibleAt(sourceTime100Nanoseconds) && !string.IsNullOrWhiteSpace(caption.Text))
                        // Captions share the headline's curated typeface so
                        // every authored overlay reads as one consistent voice;
                        // an explicit per-caption font still wins.
                        DrawCaption(canvas, caption, sourceTime100Nanoseconds, width, height, ResolvePresentationTypeface(caption.FontFamily));
                }
            });
            cancellation.ThrowIfCancellationRequested();
        }

        public static void ComposeVideoBoundaryTransition(
            byte[] destination,
            byte[] outgoing,
            byte[] incoming,
            int width,
            int height,
            int stride,
            double transitionProgress,
            RecordingTransitionEdit transition,
            CancellationToken cancellation = default
        )
        {
            ArgumentNullException.ThrowIfNull(destination);
            ArgumentNullException.ThrowIfNull(outgoing);
            ArgumentNullException.ThrowIfNull(incoming);
            ArgumentNullException.ThrowIfNull(transition);
            ValidateFrame(destination, width, height, stride, nameof(destination));
            ValidateFrame(outgoing, width, height, stride, nameof(outgoing));
            ValidateFrame(incoming, width, height, stride, nameof(incoming));
            var normalized = transition.Normalize();
            if (
                normalized.BoundaryKind is not (
                    RecordingTransitionBoundaryKind.PrimaryVideoEntrance or
                    RecordingTransitionBoundaryKind.VideoClipEntrance or
                    RecordingTransitionBoundaryKind.VideoClipExit
                )
            )
                throw new ArgumentException("Only supported video-boundary transitions can be composed.", nameof(transition));
            cancellation.ThrowIfCancellationRequested();
            // Easing is applied before the end checks, so an out-of-range or NaN progress arrives
            // here already clamped to 0–1.
            double progress = EvaluateEasing(transitionProgress, normalized.Easing);
            // The end points are exact copies of one input, so no transition shape can leave a
            // blend residue on the first or last frame.
            if (progress <= 0)
            {
                outgoing.AsSpan(0, checked(stride * height)).CopyTo(destination);
                return;
            }
            if (progress >= 1)
            {
                incoming.AsSpan(0, checked(stride * height)).CopyTo(destination);
                return;
            }
            // The Skia path handles whatever it can. The CPU switch below runs only when it
            // declines.
            if (SkiaTransitionRenderer.TryCompose(destination, outgoing, incoming, width, height, stride, progress, normalized, cancellation))
                return;

            switch (normalized.Kind)
            {
                case RecordingTransitionKind.Crossfade:
                    ComposeCrossfade(destination, outgoing, incoming, width, height, stride, progress, cancellation);
                    break;
                case RecordingTransitionKind.Push:
                    ComposePush(destination, outgoing, incoming, width, height, stride, progress, normalized.Direction, cancellation);
                    break;
                // In-frame slide: the outgoing clip keeps the frame while the
                // incoming clip translates over it along the motion axis, the
                // outgoing's retreading edge throwing a soft, strength-bounded
                // shadow across the boundary.
                case RecordingTransitionKind.Slide:
                    ComposeSlide(destination, outgoing, incoming, width, height, stride, progress, normalized.Direction, cancellation);
                    break;
                case RecordingTransitionKind.DipToColor:
                    ComposeDipToColor(destination, outgoing, incoming, width, height, stride, progress, ToSkColor(normalized.ColorBgra), cancellation);
                    break;
                case RecordingTransitionKind.Zoom:
                    if (normalized.MotionProfile == RecordingTransitionMotionProfile.Refined)
                        ComposeRefinedZoom(destination, outgoing, incoming, width, height, stride, progress, normalized.IntensityPercent / 100d, normalized.FocalX, normalized.FocalY, cancellation);
                    else
                        ComposeZoom(destination, outgoing, incoming, width, height, stride, progress, normalized.IntensityPercent / 100d, cancellation);
                    break;
                case RecordingTransitionKind.WhipPan:
                    if (normalized.MotionProfile == RecordingTransitionMotionProfile.Refined)
                        ComposeRefinedWhipPan(destination, outgoing, incoming, width, height, stride, progress, normalized.Direction, normalized.IntensityPercent / 100d, cancellation);
                    else
                        ComposeWhipPan(destination, outgoing, incoming, width, height, stride, progress, normalized.Direction, normalized.IntensityPercent / 100d, cancellation);
                    break;
                case RecordingTransitionKind.Blur:
                    ComposeBlur(destination, outgoing, incoming, width, height, stride, progress, normalized.IntensityPercent / 100d, cancellation);
                    break;
                case RecordingTransitionKind.LightLeak:
                    ComposeLightLeak(destination, outgoing, incoming, width, height, stride, progress, normalized.IntensityPercent / 100d, normalized.ColorBgra, normalized.ColorMode, normalized.Seed, cancellation);
                    break;
                case RecordingTransitionKind.MaskReveal:
                    ComposeMaskReveal(destination, outgoing, incoming, width, height, stride, progress, normalized.FeatherPercent, cancellation);
                    break;
                case RecordingTransitionKind.Split:
                case RecordingTransitionKind.Blinds:
                    if (!TryComposeShapeTransition(destination, outgoing, incoming, width, height, stride, progress, normalized, cancellation))
                        throw new ArgumentException("The requested video-boundary transition type is not supported.", nameof(transition));
                    break;
                case RecordingTransitionKind.FeatheredWipe:
                {
                    int byteCount = checked(stride * height);
                    // When the destination shares a buffer with incoming, copying outgoing over it
                    // would erase the incoming pixels. A private copy is taken first, unless all
                    // three buffers are the same.
                    using var incomingCopyLease = destination == incoming && outgoing != incoming
                        ? RecordingFrameLease.Copy(incoming, byteCount)
                        : default;
                    byte[] incomingCopy = incomingCopyLease.Or(incoming);
                    outgoing.AsSpan(0, byteCount).CopyTo(destination);
                    int coordinateLimit = normalized.Direction is RecordingWipeDirection.LeftToRight or RecordingWipeDirection.RightToLeft ? width : height;
                    double feather = ResolveFeatherPixels(coordinateLimit, normalized.FeatherPercent) / 2d;
                    // The band centre travels from one half-feather before the edge to one
                    // half-feather past the far edge, so it is fully off-screen at both ends. For
                    // example, a width of 1920 and a feather of 40 pixels give a centre running
                    // from -20 to 1940.
                    double center = Lerp(-feather, coordinateLimit + feather, progress);
                    // Start and end bound the feather band, clamped to the frame. Incoming is
                    // copied outright up to start, and only the band between start and end is
                    // blended.
                    int start = Math.Clamp((int)Math.Floor(center - feather), 0, coordinateLimit);
                    int end = Math.Clamp((int)Math.Ceiling(center + feather), 0, coordinateLimit);
                    switch (normalized.Direction)
                    {
                        case RecordingWipeDirection.RightToLeft:
                            CopyRightIncoming(destination, incomingCopy, width, height, stride, start);
                            BlendRightFeather(destination, outgoing, incomingCopy, width, height, stride, center, feather, start, end, cancellation);
                            break;
                        case RecordingWipeDirection.TopToBottom:
                            CopyTopIncoming(destination, incomingCopy, height, stride, start);
                            BlendTopFeather(destination, outgoing, incomingCopy, width, height, stride, center, feather, start, end, cancellation);
                            break;
                        case RecordingWipeDirection.BottomToTop:
                            CopyBottomIncoming(destination, incomingCopy, height, stride, start);
                            BlendBottomFeather(destination, outgoing, incomingCopy, width, height, stride, center, feather, start, end, cancellation);
                            break;
                        default:
                            CopyLeftIncoming(destination, incomingCopy, height, stride, start);
                            BlendLeftFeather(destination, outgoing, incomingCopy, width, height, stride, center, feather, start, end, cancellation);
                            break;
                    }
                    cancellation.ThrowIfCancellationRequested();
                    break;
                }
            }
        }

        public static void ComposeVideoBoundaryTransition(
            byte[] destination,
            byte[] outgoing,
            byte[] incoming,
            int width,
            int height,
            int stride,
            long elapsed100Nanoseconds,
            RecordingTransitionEdit transition,
            CancellationToken cancellation = default
        )
        {
            ArgumentNullException.ThrowIfNull(transition);
            // A duration of zero or less is treated as one tick, so the division cannot be by zero
            // and any positive elapsed time counts as complete.
            long duration = Math.Max(1, transition.Duration100Nanoseconds);
            double progress = Math.Clamp(elapsed100Nanoseconds / (double)duration, 0, 1);
            ComposeVideoBoundaryTransition(destination, outgoing, incoming, width, height, stride, progress, transition, cancellation);
        }

        // Compatibility names.  These delegate to the same complete boundary
        // implementation; there is no separate recording execution path.
        public static void ComposePrimaryVideoEntranceFeatheredWipe(byte[] destination, byte[] outgoing, byte[] incoming, int width, int height, int stride, double transitionProgress, RecordingTransitionEdit transition, CancellationToken cancellation = default)
        {
            ArgumentNullException.ThrowIfNull(transition);
            if (transition.Normalize().Kind != RecordingTransitionKind.FeatheredWipe)
                throw new ArgumentException("This compatibility entry point only accepts FeatheredWipe transitions.", nameof(transition));
            ComposeVideoBoundaryTransition(destination, outgoing, incoming, width, height, stride, transitionProgress, transition, cancellation);
        }

        public static void ComposePrimaryVideoEntranceFeatheredWipe(byte[] destination, byte[] outgoing, byte[] incoming, int width, int height, int stride, long elapsed100Nanoseconds, RecordingTransitionEdit transition, CancellationToken cancellation = default)
        {
            ArgumentNullException.ThrowIfNull(transition);
            if (transition.Normalize().Kind != RecordingTransitionKind.FeatheredWipe)
                throw new ArgumentException("This compatibility entry point only accepts FeatheredWipe transitions.", nameof(transition));
            ComposeVideoBoundaryTransition(destination, outgoing, incoming, width, height, stride, elapsed100Nanoseconds, transition, cancellation);
        }

        internal static double EvaluateEasing(double progress, RecordingPresentationEasing easing)
        {
            // A non-finite progress counts as 0, and every easing receives input in 0–1, so each
            // one returns a value in 0–1.
            double value = Math.Clamp(double.IsFinite(progress) ? progress : 0, 0, 1);
            return easing switch
            {
                RecordingPresentationEasing.EaseOutCubic => 1 - Math.Pow(1 - value, 3),
                RecordingPresentationEasing.EaseInOutCubic => value < .5 ? 4 * value * value * value : 1 - Math.Pow(-2 * value + 2, 3) / 2,
                RecordingPresentationEasing.EaseInCubic => value * value * value,
                _ => value
            };
        }
    }

}
