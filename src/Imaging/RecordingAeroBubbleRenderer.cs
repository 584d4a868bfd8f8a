using System.Buffers;
using System.Runtime.CompilerServices;
using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Imaging;

/// <summary>
/// Aero Bubble lens for recorded frames. A camera keyframe carrying Aero
/// Bubble settings makes a section, and inside it the pixels under a round
/// lens are drawn again magnified. Two cursor springs drive the lens: the
/// glass follows the pointer, and the anchor the source is read from eases
/// towards it more quickly, so during a move the glass drags behind.
/// </summary>
internal static partial class RecordingAeroBubbleRenderer
{
    private const float Chromatic = .6F;
    private const uint ClearGlass = 0xFFFFFFFF, BorderColor = 0xF2FFFFFFu;
    private const float MaximumDetailSide = 4096F;

    /// <summary>The glass spring's integration step, 240 Hz.</summary>
    private const double SpringStepSeconds = 1D / 240D;

    private const double SpringFrequency = 13D, SpringDamping = 1D;

    /// <summary>Critically damped, so it settles without overshooting.</summary>
    private const double AnchorFrequency = 26D, AnchorDamping = 1D;

    /// <summary>Leash between anchor and glass, as a fraction of the lens radius.</summary>
    private const float Leash = .38F;
    private const double BlurShare = .4;
    private const double Overshoot = .9;
    private static readonly long MinimumFade = TimeSpan.FromMilliseconds(120).Ticks;

    /// <summary>
    /// How much cursor history the springs replay before the first requested
    /// instant, starting from rest.
    /// </summary>
    private static readonly long SpringWindow = TimeSpan.FromMilliseconds(1200).Ticks;

    /// <summary>
    /// Sections cached per keyframe instance, since normalising, assembling
    /// segments and the settings pipeline are allocations that otherwise
    /// rebuild on every preview tick. Weak keys mean the cache holds no
    /// later than the keyframe list it mirrors.
    /// </summary>
    private static readonly ConditionalWeakTable<IReadOnlyList<RecordingCameraKeyframe>, Track> Tracks = new();

    private sealed record Section(
        Guid PrimaryKeyframeId,
        long Start, long InDuration, long OutStart, long OutDuration, long End,
        double FocusX, double FocusY,
        RecordingAeroBubbleSettings Settings);

    private sealed record Track(long Duration, Section[] Sections);

    /// <param name="sourceTimestamp">Null for the background frame, which never shows the lens.</param>
    public static bool IsActive(RecordingEditState state, long? sourceTimestamp) =>
        sourceTimestamp is { } time && Find(SectionsFor(state), time) is not null;

    /// <returns>The pointer cut-out when a pointer was drawn, otherwise null.</returns>
    public static AeroBubbleLens.Cutout? RenderInPlace(
        byte[] pixels, int width, int height, int stride, long timestamp, RecordingEditState state,
        RecordingZoomTransform cameraTransform, int sourceReferenceWidth, int sourceReferenceHeight,
        int cameraReferenceWidth, int cameraReferenceHeight, bool finalQuality, AeroBubblePicture? picture,
        CancellationToken cancellation, Action<SKCanvas>? pointer = null)
    {
        ArgumentNullException.ThrowIfNull(pixels);
        ArgumentNullException.ThrowIfNull(state);
        // checked makes an overflowing stride·height throw instead of wrapping past the length
        // test.
        if (width <= 0 || height <= 0 || stride < width * 4 || pixels.Length < checked(stride * height))
        {
            return null;
        }

        if (Resolve(state, timestamp, cameraTransform, width, height, sourceReferenceWidth,
                sourceReferenceHeight, cameraReferenceWidth, cameraReferenceHeight) is not { } placement)
        {
            return null;
        }

        cancellation.ThrowIfCancellationRequested();
        (Section section, RecordingAeroBubbleSettings settings, RecordingOverlayFrameMapping mapping, float opacity,
            float pop, float radiusX, float radiusY, float zoom, float strength) = placement;
        SKRect content = mapping.ContentRect;
        // The sample buffer holds up to 16 samples and is trimmed to the count actually placed.
        AeroBubbleLens.Sample[] samples = new AeroBubbleLens.Sample[16];
        int sampleCount = ResolveSamples(state, section, settings, timestamp, mapping,
            radiusX, radiusY, zoom, true, finalQuality, samples);
        if (sampleCount == 0)
        {
            return null;
        }

        // Trimming matters because the later loops and the middle-sample pick read the whole
        // array.
        Array.Resize(ref samples, sampleCount);
        float lensRadiusX = radiusX * pop;
        float lensRadiusY = radiusY * pop;
        AeroBubbleLens.Look look = LookFor(settings, content, lensRadiusX, lensRadiusY)
            with { Veil = strength };

        SKRectI bounds = AeroBubbleLens.DrawBounds(samples, lensRadiusX, lensRadiusY, in look);
        bounds.Intersect(new SKRectI(0, 0, width, height));
        if (bounds.Width < 2 || bounds.Height < 2)
        {
            return null;
        }

        // Sampling comes from beyond the glass. The read window is sized as
        // the source reach plus each sample's held offset around its spot,
        // so the pixels the lens reads are real content rather than clamped.
        float reach = AeroBubbleLens.SourceReach(lensRadiusX, lensRadiusY);
        float lowerX = float.MaxValue, lowerY = float.MaxValue;
        float upperX = float.MinValue, upperY = float.MinValue;
        foreach (AeroBubbleLens.Sample sample in samples)
        {
            float spanX = reach + MathF.Abs(sample.Held.X), spanY = reach + MathF.Abs(sample.Held.Y);
            lowerX = Math.Min(lowerX, sample.Spot.X - spanX);
            lowerY = Math.Min(lowerY, sample.Spot.Y - spanY);
            upperX = Math.Max(upperX, sample.Spot.X + spanX);
            upperY = Math.Max(upperY, sample.Spot.Y + spanY);
        }

        SKRectI region = new(
            (int)MathF.Floor(lowerX), (int)MathF.Floor(lowerY),
            (int)MathF.Ceiling(upperX), (int)MathF.Ceiling(upperY));
        // The card's interior, rounded inward to whole pixels.
        SKRectI card = SKRectI.Intersect(new SKRectI(
            (int)MathF.Ceiling(content.Left), (int)MathF.Ceiling(content.Top),
            (int)MathF.Floor(content.Right), (int)MathF.Floor(content.Bottom)), new SKRectI(0, 0, width, height));
        // The read window is limited to the card plus what the samples can legitimately reach past
        // it.
        region.Intersect(ReadableAround(card, samples, lensRadiusX, lensRadiusY));
        SKRectI valid = SKRectI.Intersect(region, card);
        if (valid.Width < 2 || valid.Height < 2)
        {
            return null;
        }

        // Without a picture or pointer to draw, the lens reads the frame's
        // own pixels; otherwise the picture is redrawn at the detail scale.
        AeroBubbleLens.Detail detail;
        // The direct copy is used only when there is nothing extra to composite. Its scale of 1
        // maps frame pixels one to one.
        if (picture is null && pointer is null)
        {
            SKImage? source = CaptureSource(pixels, stride, region, valid);
            if (source is null)
            {
                return null;
            }

            detail = new AeroBubbleLens.Detail(source, 1F,
                new SKPoint(-region.Left, -region.Top));
        }
        else
        {
            AeroBubblePicture source = picture ?? FramePicture(pixels, width, height, stride);
            if (pointer is not null)
            {
                // The pointer is drawn into the picture so the lens magnifies it too.
                Action<SKCanvas> under = source.Draw;
                // Keep the captured `under` delegate: reading source.Draw inside the lambda would
                // refer to the rebuilt picture and recurse.
                source = source with { Draw = canvas => { under(canvas); pointer(canvas); } };
            }

            SKImage? magnified = RenderPicture(source, region, valid, zoom, samples,
                out float scale, out SKPoint offset);
            if (magnified is null)
            {
                return null;
            }

            detail = new AeroBubbleLens.Detail(magnified, scale, offset);
        }

        try
        {
            cancellation.ThrowIfCancellationRequested();
            if (SkiaGpu.InFrame(pixels))
            {
                SkiaGpu.Draw(pixels, width, height, stride, SKAlphaType.Unpremul, true,
                    canvas => AeroBubbleLens.Draw(canvas, in detail, samples, lensRadiusX, lensRadiusY, zoom, settings.Shape,
                        in look, opacity, new AeroBubbleLens.Cut(content, Math.Max(0F, mapping.CornerRadius))));
            }
            else
            {
                AeroBubbleLens.DrawInRegion(pixels, width, height, stride, SKAlphaType.Unpremul, bounds,
                    canvas => AeroBubbleLens.Draw(canvas, in detail, samples, lensRadiusX, lensRadiusY, zoom, settings.Shape,
                        in look, opacity, new AeroBubbleLens.Cut(content, Math.Max(0F, mapping.CornerRadius))));
            }

            return pointer is not null
                ? new AeroBubbleLens.Cutout(samples[samples.Length / 2].Center, lensRadiusX, lensRadiusY,
                    settings.Shape, opacity)
                : null;
        }
        finally
        {
            // The detail image belongs to this method and is released whether drawing succeeds,
            // fails or is cancelled.
            detail.Image?.Dispose();
        }
    }

    /// <summary>
    /// The card grown by how far, on each side, the samples can read past
    /// its edges.
    /// </summary>
    private static SKRectI ReadableAround(SKRectI card, ReadOnlySpan<AeroBubbleLens.Sample> samples, float radiusX, float radiusY)
    {
        float left = 0F, top = 0F, right = 0F, bottom = 0F;
        foreach (AeroBubbleLens.Sample sample in samples)
        {
            SKPoint anchor = sample.Center - sample.Held;
            left = Math.Max(left, AeroBubbleLens.ReachPastEdge(anchor.X - card.Left, radiusX, sample.Held.X));
            right = Math.Max(right, AeroBubbleLens.ReachPastEdge(card.Right - anchor.X, radiusX, sample.Held.X));
            top = Math.Max(top, AeroBubbleLens.ReachPastEdge(anchor.Y - card.Top, radiusY, sample.Held.Y));
            bottom = Math.Max(bottom, AeroBubbleLens.ReachPastEdge(card.Bottom - anchor.Y, radiusY, sample.Held.Y));
        }

        return new SKRectI(
            card.Left - (int)MathF.Ceiling(left), card.Top - (int)MathF.Ceiling(top),
            card.Right + (int)MathF.Ceiling(right), card.Bottom + (int)MathF.Ceiling(bottom));
    }

    /// <summary>
    /// Wraps the frame's own pixels as a picture, for when the host supplies none.
    /// </summary>
    private static AeroBubblePicture FramePicture(byte[] pixels, int width, int height, int stride)
    {
        // Pending GPU work on the buffer is finished before it is read.
        SkiaGpu.Settle(pixels);
        return new AeroBubblePicture(canvas =>
        {
            unsafe
            {
                fixed (byte* base_ = pixels)
                {
                    using SKImage frame = SKImage.FromPixels(
                        new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul), (IntPtr)base_, stride);
                    if (frame is not null)
                    {
                        canvas.DrawImage(frame, 0, 0, new SKSamplingOptions(SKCubicResampler.CatmullRom));
                    }
                }
            }
        }, 1F);
    }

    /// <summary>
    /// Resolves where the glass is on a frame. Returns null outside a
    /// section, or when size, zoom and opacity all fall under what is
    /// worth drawing.
    /// </summary>
    private static Placement? Resolve(RecordingEditState state, long timestamp, RecordingZoomTransform cameraTransform,
        int width, int height, int sourceReferenceWidth, int sourceReferenceHeight,
        int cameraReferenceWidth, int cameraReferenceHeight)
    {
        if (width <= 0 || height <= 0 || Find(SectionsFor(state), timestamp) is not { } section)
        {
            return null;
        }

        long elapsed = timestamp - section.Start;
        double dwell = Progress(elapsed, section.InDuration);
        double tail = Progress(timestamp - section.OutStart, section.OutDuration);

        // Presence fades in over the start of the section and out over the
        // end of its tail.
        float opacity = (float)(
            SmoothStep(Math.Min(1, dwell / .15)) *
            (1 - SmoothStep(Math.Max(0, (tail - .85) / .15))));
        if (opacity <= .002F)
        {
            return null;
        }

        double accent = SmoothStep(tail);
        // The back-out ease lets the size overshoot during the fade-in, peaking about 1.2 times
        // the size near 60% of it. The squared accent shrinks the lens to zero over the tail; the
        // outer Max stops a negative size.
        float pop = (float)Math.Max(0, EaseOutBack(dwell) * (1 - accent * accent));
        // Magnification strength eases out over the first 85% of the tail, before the opacity fade
        // begins.
        float strength = (float)(SmoothStep(dwell) * (1 - SmoothStep(Math.Min(1, tail / .85))));

        RecordingOverlayFrameMapping mapping = RecordingCursorPresentationRenderer.ResolveOverlayFrameMapping(
            width, height, state.TimelineSourceBounds, cameraTransform, state.Canvas,
            sourceReferenceWidth, sourceReferenceHeight, cameraReferenceWidth, cameraReferenceHeight);
        SKRect content = mapping.ContentRect;

        RecordingAeroBubbleSettings settings = section.Settings.Normalize();
        float fitted = Math.Min(content.Width, content.Height);
        float corner = MathF.Sqrt(content.Width * content.Width + content.Height * content.Height);
        float fill = (float)settings.Fill;

        // Fill interpolates the half-axis from half the short side towards
        // the content's half diagonal.
        float radius = fill > 0
            ? fitted / 2F + (corner * .485F - fitted / 2F) * fill
            : fitted * (float)settings.ResolvedDiameter / 2F;
        // Below a 4 px radius or a 1 px popped radius nothing visible is drawn.
        if (radius < 4F || radius * pop < 1F)
        {
            return null;
        }

        // For example, magnification 2 at strength 0.5 gives zoom 1.5.
        float zoom = 1F + ((float)settings.Magnification - 1F) * strength;
        return new Placement(section, settings, mapping, opacity, pop, radius, radius, zoom, strength);
    }

    /// <summary>
    /// Where the lens sits on a frame, for the editor's overlay, or null
    /// outside a section.
    /// </summary>
    public static AeroBubbleOnFrame? Locate(RecordingEditState state, long timestamp, RecordingZoomTransform cameraTransform,
        int width, int height)
    {
        ArgumentNullException.ThrowIfNull(state);
        int sourceWidth = Math.Max(1, state.Source.Width);
        int sourceHeight = Math.Max(1, state.Source.Height);
        if (Resolve(state, timestamp, cameraTransform, width, height, sourceWidth, sourceHeight,
                sourceWidth, sourceHeight) is not { } placement)
        {
            return null;
        }

        // The overlay needs only the current instant, so a single sample without motion spread is
        // placed.
        Span<AeroBubbleLens.Sample> samples = stackalloc AeroBubbleLens.Sample[1];
        if (ResolveSamples(state, placement.Section, placement.Settings, timestamp, placement.Mapping,
                placement.RadiusX, placement.RadiusY, placement.Zoom, false, false, samples) == 0)
        {
            return null;
        }

        return new AeroBubbleOnFrame(placement.Section.PrimaryKeyframeId, placement.Settings, samples[0].Center,
            samples[0].Center - samples[0].Held, placement.RadiusX * placement.Pop, placement.RadiusY * placement.Pop,
            placement.Pop, placement.Opacity, placement.Mapping);
    }

    private static AeroBubbleLens.Look LookFor(RecordingAeroBubbleSettings settings, SKRect content, float radiusX, float radiusY)
    {
        // Border widths are given for a 1080 px short side and scale with the card.
        float unit = Math.Min(content.Width, content.Height) / 1080F;
        float borderWidth = settings.Border switch
        {
            RecordingAeroBubbleBorder.Thin => 1.5F,
            RecordingAeroBubbleBorder.Medium => 3F,
            RecordingAeroBubbleBorder.Thick => 5F,
            _ => 0F
        };

        AeroBubbleLens.Look look = AeroBubbleLens.Look.Create(radiusX, radiusY, Chromatic, ClearGlass,
            borderWidth * unit, BorderColor, (int)settings.Shadow, 0F);
        return look with { Band = BandFor((float)settings.Fill) };
    }

    /// <summary>
    /// The picture redrawn over the read window at the detail scale.
    /// </summary>
    private static SKImage? RenderPicture(
        AeroBubblePicture picture, SKRectI region, SKRectI valid, float zoom, AeroBubbleLens.Sample[] samples,
        out float scale, out SKPoint offset)
    {
        // Detail is never finer than the zoom, nor coarser than frame pixels.
        scale = Math.Clamp(picture.SourcePixelsPerFramePixel, 1F, Math.Max(1F, zoom));
        // The longest side is capped at 4096 px; for a 2000 px window this means a scale of at
        // most about 2.05.
        scale = Math.Max(.25F, Math.Min(scale, MaximumDetailSide / Math.Max(region.Width, region.Height)));
        offset = new SKPoint(-region.Left * scale, -region.Top * scale);

        // A single sample drawn at the full zoom aligns the detail grid with
        // the lens's whole-pixel offset.
        if (samples.Length == 1 && Math.Abs(scale - zoom) < .001F)
        {
            float centerX = samples[0].Center.X - samples[0].Spot.X * zoom;
            float centerY = samples[0].Center.Y - samples[0].Spot.Y * zoom;
            // Only the fractional part is moved, so the detail pixels land on the same subpixel
            // phase as the drawn lens.
            offset = new SKPoint(offset.X + Fraction(centerX - offset.X),
                offset.Y + Fraction(centerY - offset.Y));
        }

        // The two extra pixels leave room for the fractional offset and for filtering.
        int bufferWidth = AeroBubbleLens.ScratchSize((int)MathF.Ceiling(region.Width * scale) + 2);
        int bufferHeight = AeroBubbleLens.ScratchSize((int)MathF.Ceiling(region.Height * scale) + 2);
        using SKSurface? surface = SKSurface.Create(new SKImageInfo(bufferWidth, bufferHeight, SKColorType.Bgra8888, SKAlphaType.Premul));
        if (surface is null)
        {
            return null;
        }

        SKCanvas canvas = surface.Canvas;
        canvas.Clear(SKColors.Transparent);
        canvas.Save();
        canvas.Translate(offset);
        canvas.Scale(scale);

        // Only the valid area, plus one pixel for filtering, is redrawn.
        canvas.ClipRect(new SKRect(valid.Left - 1, valid.Top - 1, valid.Right + 1, valid.Bottom + 1));

        picture.Draw(canvas);
        canvas.Restore();
        canvas.Flush();
        // Pixels outside the drawn area are stretched from its edges.
        SKRectI bounds = SKRectI.Intersect(
            new SKRectI((int)MathF.Ceiling(valid.Left * scale + offset.X - .001F),
                (int)MathF.Ceiling(valid.Top * scale + offset.Y - .001F),
                (int)MathF.Floor(valid.Right * scale + offset.X + .001F),
                (int)MathF.Floor(valid.Bottom * scale + offset.Y + .001F)),
            new SKRectI(0, 0, bufferWidth, bufferHeight));
        if (bounds.Width < 1 || bounds.Height < 1)
        {
            return null;
        }

        // The edges are stretched only when the drawn area does not already fill the buffer.
        if (bounds != new SKRectI(0, 0, bufferWidth, bufferHeight))
        {
            SKPixmap? peek = surface.PeekPixels();
            if (peek is not null)
            {
                using (peek)
                {
                    AeroBubbleLens.ExtendEdges(peek.GetPixelSpan(), bufferWidth, bufferHeight, peek.RowBytes, bounds);
                }
            }
        }

        return surface.Snapshot();
    }

    private static float Fraction(float value) => value - MathF.Floor(value);

    /// <summary>
    /// For example, fill 0 gives a band of 0.22 and fill 1 gives 0.12.
    /// </summary>
    private static float BandFor(float fill) => .22F + (-.1F) * fill;

    /// <summary>
    /// Integrates a damped spring towards the cursor track on a fixed grid,
    /// starting at rest <see cref="SpringWindow" /> before the first requested
    /// instant, and reports its position at each requested instant in order.
    /// </summary>
    private static void SimulateSpring(
        IReadOnlyList<RecordingTimelineCursorSample> samples, ReadOnlySpan<long> times,
        Span<(double X, double Y)> output, double frequency, double springDamping)
    {
        // Starting from rest this far back lets the spring settle, so the same instant always
        // yields the same position whichever frame is asked for first.
        long time = times[0] - SpringWindow;
        int cursor = FindSample(samples, time);
        (double posX, double posY) = RawPointer(samples, time, ref cursor);
        double velX = 0, velY = 0;
        // The spring advances in steps of at most this many ticks, so results do not depend on the
        // frame rate; the final step before each requested instant is shortened to land on it
        // exactly.
        const long step = 41_666; // 1/240 s in 100 ns ticks
        long simulated = time;
        double frequencySquared = frequency * frequency;
        // With a damping ratio of 1, this is 2·ζ·ω; at 13 Hz it gives 26 per second, and frequency
        // squared gives 169.
        double damping = 2 * springDamping * frequency;
        for (int index = 0; index < times.Length; index++)
        {
            long until = times[index];
            while (simulated < until)
            {
                long advance = Math.Min(step, until - simulated);
                simulated += advance;
                double seconds = advance / 1e7;
                (double desiredX, double desiredY) = RawPointer(samples, simulated, ref cursor);
                // Semi-implicit Euler: velocity is updated first and the new velocity moves the
                // position, which keeps the stiff anchor spring stable at this step size.
                velX += (frequencySquared * (desiredX - posX) - damping * velX) * seconds;
                velY += (frequencySquared * (desiredY - posY) - damping * velY) * seconds;
                posX += velX * seconds;
                posY += velY * seconds;
            }
            output[index] = (posX, posY);
        }
    }

    private static int FindSample(IReadOnlyList<RecordingTimelineCursorSample> samples, long time)
    {
        int low = 0, high = samples.Count - 1;
        while (low < high)
        {
            // Rounding the midpoint up keeps low moving when low equals mid, so the loop ends on
            // the last sample at or before the time, or on index zero when every sample is later.
            int mid = (low + high + 1) / 2;
            if (samples[mid].ActiveTime100Nanoseconds <= time)
            {
                low = mid;
            }
            else
            {
                high = mid - 1;
            }
        }

        return low;
    }

    private static (double X, double Y) RawPointer(
        IReadOnlyList<RecordingTimelineCursorSample> samples, long time, ref int cursor)
    {
        // The cursor index only moves forward, so the requested times must be non-decreasing for
        // each call to stay cheap and correct.
        while (cursor + 1 < samples.Count && samples[cursor + 1].ActiveTime100Nanoseconds <= time)
        {
            cursor++;
        }

        RecordingTimelineCursorSample before = samples[cursor];
        // Before the first sample or past the last, the nearest sample is held rather than
        // extrapolated.
        if (time <= before.ActiveTime100Nanoseconds || cursor + 1 >= samples.Count)
        {
            return (before.DesktopX, before.DesktopY);
        }

        RecordingTimelineCursorSample after = samples[cursor + 1];
        double fraction = (double)(time - before.ActiveTime100Nanoseconds) /
                          Math.Max(1, after.ActiveTime100Nanoseconds - before.ActiveTime100Nanoseconds);
        return (
            before.DesktopX + (after.DesktopX - before.DesktopX) * fraction,
            before.DesktopY + (after.DesktopY - before.DesktopY) * fraction);
    }

    /// <summary>
    /// Copies only the valid part of the frame into a buffer the size of the
    /// read window and edge-stretches the rest of it.
    /// </summary>
    private static unsafe SKImage CaptureSource(byte[] pixels, int stride, SKRectI region, SKRectI valid)
    {
        SkiaGpu.Settle(pixels);
        // Rows are packed tightly at region.Width·4 bytes, independent of the frame's stride.
        int rowBytes = region.Width * 4;
        int totalBytes = rowBytes * region.Height;
        byte[] copy = ArrayPool<byte>.Shared.Rent(totalBytes);
        try
        {
            // The valid rectangle in the copy's coordinates.
            SKRectI inside = new(valid.Left - region.Left, valid.Top - region.Top, valid.Right - region.Left, valid.Bottom - region.Top);

            // The frame holds straight alpha; the copy is premultiplied for Skia.
            for (int y = valid.Top; y < valid.Bottom; y++)
            {
                int row = (y - region.Top) * rowBytes + inside.Left * 4;
                int stop = row + valid.Width * 4;
                Buffer.BlockCopy(pixels, y * stride + valid.Left * 4, copy, row, valid.Width * 4);
                for (int index = row; index < stop; index += 4)
                {
                    byte alpha = copy[index + 3];
                    if (alpha != 255)
                    {
                        // The +127 rounds to nearest: for example, 200 at alpha 128 gives 100.
                        copy[index + 0] = (byte)((copy[index + 0] * alpha + 127) / 255);
                        copy[index + 1] = (byte)((copy[index + 1] * alpha + 127) / 255);
                        copy[index + 2] = (byte)((copy[index + 2] * alpha + 127) / 255);
                    }
                }
            }

            AeroBubbleLens.ExtendEdges(copy.AsSpan(0, totalBytes), region.Width, region.Height, rowBytes, inside);

            fixed (byte* source = copy)
            {
                return SKImage.FromPixelCopy(
                    new SKImageInfo(region.Width, region.Height, SKColorType.Bgra8888, SKAlphaType.Premul), (IntPtr)source, rowBytes);
            }
        }
        finally
        {
            // The rented array may be larger than needed; FromPixelCopy has already copied it, so
            // it can be returned here.
            ArrayPool<byte>.Shared.Return(copy);
        }
    }

    private static AeroBubbleLens.Sample Project(SKPoint spot, SKPoint glass, ref Resolution s)
    {
        // The anchor is clamped to the content first, so a pointer outside the card still reads
        // from its edge.
        SKPoint held = new(
            Math.Clamp(spot.X, s.content.Left, s.content.Right),
            Math.Clamp(spot.Y, s.content.Top, s.content.Bottom));
        // Offsets are measured in leash units, so radius 100 gives a leash of 38 px. The floor of
        // one guards against a zero radius.
        float tiltX = (glass.X - held.X) / Math.Max(1, s.radiusX * Leash);
        float tiltY = (glass.Y - held.Y) / Math.Max(1, s.radiusY * Leash);
        float distance = MathF.Sqrt(tiltX * tiltX + tiltY * tiltY);

        // Past the leash the offset eases with tanh instead of a hard cap,
        // so a fast drag has no step where the glass reaches the leash.
        float ratio = distance > .0001F ? MathF.Tanh(distance) / distance : 1;
        SKPoint desired = new(
            Math.Clamp(held.X + (glass.X - held.X) * ratio, s.content.Left, s.content.Right),
            Math.Clamp(held.Y + (glass.Y - held.Y) * ratio, s.content.Top, s.content.Bottom));
        SKPoint shift = desired - held;
        // Spot is moved only bend of the way towards the glass, while Held keeps the full shift,
        // so drawing and reading can lag by different amounts.
        return new AeroBubbleLens.Sample(desired, new SKPoint(held.X + shift.X * s.bend, held.Y + shift.Y * s.bend), shift);
    }

    /// <summary>
    /// Places the lens on a frame: one sample at the frame's instant, or with <paramref name="spread"/> one per slot of
    /// the shutter share of the frame around it (all of <paramref name="samples"/> for a final render, four for a
    /// preview). Returns how many were written; a glass that stays put across the shutter is one sample.
    /// </summary>
    private static int ResolveSamples(RecordingEditState state, Section section, RecordingAeroBubbleSettings settings,
        long timestamp, RecordingOverlayFrameMapping mapping, float radiusX, float radiusY, float zoom, bool spread,
        bool finalQuality, Span<AeroBubbleLens.Sample> samples)
    {
        // Without a pointer track there is nothing for the springs to follow.
        if (samples.Length == 0 || state.CursorSamples.Count == 0)
        {
            return 0;
        }

        int count = 1;
        long shutter = 0;
        if (spread && state.MotionBlur.Normalize().Enabled)
        {
            count = finalQuality ? samples.Length : Math.Min(4, samples.Length);
            shutter = (long)(10_000_000D / Math.Clamp(state.OutputFrameRate, 10, 120) * BlurShare);
        }

        Span<long> at = stackalloc long[count];
        for (int index = 0; index < count; index++)
        {
            // Each sample sits at the middle of its slot of the shutter, centred on the frame's instant and kept
            // inside the section.
            long time = timestamp - shutter / 2 + (long)(shutter * ((index + .5) / count));
            at[index] = count == 1 ? timestamp : Math.Clamp(time, section.Start, section.End - 1);
        }

        Resolution s = new()
        {
            content = mapping.ContentRect,
            radiusX = radiusX,
            radiusY = radiusY,
            // The spot follows the glass by the share the magnification leaves, so the picture at the outline
            // meets the picture beside it.
            bend = 1F / Math.Max(1F, zoom),
            state = state,
            mapping = mapping
        };
        Span<(double X, double Y)> glass = stackalloc (double X, double Y)[count];
        Span<(double X, double Y)> pointer = stackalloc (double X, double Y)[count];
        PlaceSamples(at, samples, glass, pointer, ref s);
        if (count > 1 && SKPoint.Distance(samples[0].Center, samples[count - 1].Center) < .5F
            && SKPoint.Distance(samples[0].Spot, samples[count - 1].Spot) < .5F)
        {
            samples[0] = samples[count / 2];
            return 1;
        }

        return count;
    }

    /// <summary>
    /// Runs the glass and anchor springs over the requested instants and
    /// places one lens sample for each.
    /// </summary>
    private static void PlaceSamples(ReadOnlySpan<long> at, Span<AeroBubbleLens.Sample> placed, Span<(double X, double Y)> glass, Span<(double X, double Y)> pointer, ref Resolution s)
    {
        SimulateSpring(s.state.CursorSamples, at, glass[..at.Length], SpringFrequency, SpringDamping);
        SimulateSpring(s.state.CursorSamples, at, pointer[..at.Length], AnchorFrequency, AnchorDamping);
        for (int index = 0; index < at.Length; index++)
        {
            placed[index] = Project(s.mapping.MapDesktop(pointer[index].X, pointer[index].Y),
                s.mapping.MapDesktop(glass[index].X, glass[index].Y), ref s);
        }
    }

    private static Section[] SectionsFor(RecordingEditState state)
    {
        RecordingCameraTrack track = state.CameraTrack;
        if (!track.Enabled || track.Keyframes.Count == 0)
        {
            return [];
        }

        long duration = Math.Max(1, state.Source.Duration100Nanoseconds);
        // The cache is keyed on the list instance. It is rebuilt when the duration changes, since
        // sections are clamped against it.
        if (Tracks.TryGetValue(track.Keyframes, out Track? cached) && cached.Duration == duration)
        {
            return cached.Sections;
        }

        Track built = new(duration, Build(track, duration));
        Tracks.AddOrUpdate(track.Keyframes, built);
        return built.Sections;
    }

    private static Section[] Build(RecordingCameraTrack track, long duration)
    {
        if (!track.Keyframes.Any(item => item.AeroBubble is not null))
        {
            return [];
        }

        Dictionary<Guid, RecordingCameraKeyframe> normalized = [];
        foreach (RecordingCameraKeyframe keyframe in track.Keyframes)
        {
            // TryAdd keeps the first keyframe for a duplicated id.
            normalized.TryAdd(keyframe.Id, keyframe.Normalize(duration));
        }

        List<Section> result = [];
        foreach (RecordingCameraSegment segment in track.BuildSegments(duration))
        {
            if (!normalized.TryGetValue(segment.PrimaryKeyframeId, out RecordingCameraKeyframe? primary) ||
                primary.AeroBubble is not { } settings)
            {
                continue;
            }

            long start = segment.Start100Nanoseconds;
            long end = Math.Max(start + 1, segment.End100Nanoseconds);
            long length = end - start;

            // A shot too short for the transition shortens it to half its length.
            long inDuration = Math.Clamp(primary.EffectiveTransitionDuration100Nanoseconds, 1, Math.Max(1, length / 2));
            long outStart, outDuration;
            if (segment.ResetKeyframeId is { } resetId && normalized.TryGetValue(resetId, out RecordingCameraKeyframe? reset))
            {
                // OutStart is the reset keyframe's own media time, not end
                // minus a fixed span.
                outStart = Math.Clamp(reset.MediaTime100Nanoseconds, start + inDuration, end);
                outDuration = Math.Max(MinimumFade, end - outStart);
                outStart = Math.Min(outStart, end - outDuration);
            }
            else
            {
                // Without a reset keyframe, the fade-out lasts 120 ms or a third of the section,
                // whichever is shorter.
                outDuration = Math.Min(MinimumFade, Math.Max(1, length / 3));
                outStart = end - outDuration;
            }

            // Only the magnification is taken from the keyframe, clamped to 1.25–4. The shape,
            // border and shadow are fixed here whatever the settings hold.
            RecordingAeroBubbleSettings resolved = settings with
            {
                Magnification = Math.Clamp(primary.Scale, 1.25, 4.00),
                Shape = LoupeLensShape.Round,
                Border = RecordingAeroBubbleBorder.None,
                Shadow = RecordingAeroBubbleShadow.None
            };

            // FocusX/Y are the keyframe's target.
            result.Add(new Section(primary.Id, start, inDuration, Math.Max(start, outStart),
                Math.Max(1, outDuration), end, primary.FocusX, primary.FocusY, resolved));
        }

        return result.ToArray();
    }

    private static Section? Find(Section[] sections, long time)
    {
        foreach (Section section in sections)
        {
            // The end is exclusive, so back-to-back sections never both match. The first match in
            // order wins.
            if (time >= section.Start && time < section.End)
            {
                return section;
            }
        }

        return null;
    }

    private static double Progress(long elapsed, long duration) =>
        Math.Clamp((double)elapsed / Math.Max(1, duration), 0, 1);

    private static double SmoothStep(double t) => t * t * (3 - 2 * t);

    /// <summary>Back-out ease with an overshoot of 0.9.</summary>
    private static double EaseOutBack(double t)
    {
        double shifted = t - 1;
        return 1 + (Overshoot + 1) * shifted * shifted * shifted + Overshoot * shifted * shifted;
    }

    private sealed record Placement(
        Section Section, RecordingAeroBubbleSettings Settings, RecordingOverlayFrameMapping Mapping,
        float Opacity, float Pop, float RadiusX, float RadiusY, float Zoom, float Strength);

    /// <summary>Computed once per frame; the supply flow stays readable as steps.</summary>
    private struct Resolution
    {
        public SKRect content;
        public float radiusX, radiusY;
        public float bend;
        public RecordingEditState state;
        public RecordingOverlayFrameMapping mapping;
    }
}
