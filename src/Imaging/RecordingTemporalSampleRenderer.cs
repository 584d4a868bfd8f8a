/*
 * Turns decoded BGRA frames into output frames that carry a smart-zoom camera view and simulated
 * shutter blur. It chooses among a two-frame CPU integrator, realtime preview paths that add
 * weighted views, a tiled GPU shader for export, and a Cinematic path that plans many shutter
 * samples across a ring of source frames. Each camera path maps an output offset to source space
 * as view centre plus offset divided by scale. Cinematic callers build a plan first, then either
 * collapse it to per-source weights or render it. The budget checks measure every path's buffers
 * against one 384 MiB constant, and the lazily compiled camera-path shader is the only shared
 * state.
 */
using GaldaVio.Core;
using System.Buffers;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Numerics;
using System.Threading.Tasks;
using SkiaSharp;

namespace GaldaVio.Imaging;

/// <summary>
/// Integrates dynamic smart-zoom motion over a bounded capture-frame shutter window.
/// Repeated adjacent frames form one capture frame, and the same completion bounds
/// keep timed transitions at their final framing until the next capture completes.
/// </summary>
internal static class RecordingTemporalSampleRenderer
{
    /// <summary>
    /// Ceiling for every budget check below: 384 × 1024 × 1024 = 402,653,184 bytes, compared
    /// against multiples of stride × height, plus an 8-byte-per-pixel high-precision output where
    /// one is used.
    /// </summary>
    private const long MaximumWorkingSetBytes = 384L * 1024L * 1024L;
    /// <summary>
    /// Target spacing between export shader taps along a tile's camera path, in output pixels; a
    /// tile whose corners travel 10 pixels gets ceil(10 / 1.25) + 1 = 9 taps.
    /// </summary>
    private const double ExportCameraSampleSpacingPixels = 1.25;
    /// <summary>
    /// Number of views probed across the centred export shutter to measure camera travel; 9 views
    /// give 8 measured segments.
    /// </summary>
    private const int ExportCameraMotionProbes = 9;
    /// <summary>
    /// Sample-pixel budget of 201,326,592 that is divided by the frame area to pick the Cinematic
    /// plan length: 1920×1080 gives 97, clamped to 64, and 3840×2160 gives 24.
    /// </summary>
    private const long CinematicIntegratedSamplePixels = 768L * 1024L * 256L;
    /// <summary>
    /// Bounds on that plan length; 64 also serves as the export tap ceiling for mid sample counts
    /// and as the rows per band in the parallel preview blend.
    /// </summary>
    private const int MinimumCinematicIntegratedSamples = 24;
    private const int MaximumCinematicIntegratedSamples = 64;
    /// <summary>
    /// Upper clamp on the source-history ring returned by ResolveCinematicSourceHistoryCapacity,
    /// however much budget remains.
    /// </summary>
    private const int MaximumCinematicSourceHistoryFrames = 16;
    /// <summary>
    /// Camera views per realtime preview frame for sample counts below 64, from 64, and from 256,
    /// in that order.
    /// </summary>
    private const int HighRealtimePreviewCameraSamples = 2;
    private const int UltraRealtimePreviewCameraSamples = 4;
    private const int CinematicRealtimePreviewCameraSamples = 6;
    /// <summary>
    /// Largest per-byte difference, in 8-bit units, that IsRepeat still treats as the same value;
    /// it applies to all four BGRA bytes, alpha included.
    /// </summary>
    private const byte RepeatTolerance = 8;
    /// <summary>
    /// Hard cap on export taps, matching the fixed 128-iteration loop in the camera-path shader,
    /// which evaluates no more taps than that whatever the uniform says.
    /// </summary>
    private const int MaximumExportCameraTaps = 128;
    /// <summary>
    /// The export frame is split into an 8 × 8 grid of tiles, each drawn with its own tap count.
    /// </summary>
    private const int CameraPathTileColumns = 8;
    private const int CameraPathTileRows = 8;
    /// <summary>
    /// Accumulated corner travel, in output pixels, above which ResolveSteadyCameraView reports a
    /// moving camera.
    /// </summary>
    private const double SteadyCameraTravelPixels = 1.0;
    /// <summary>
    /// One sample of the two-frame CPU integrator: TemporalPhase blends from previous (0) to
    /// current (1), and Transform is the camera view at that sample's clock time.
    /// </summary>
    private readonly record struct TemporalSampleState(double TemporalPhase, RecordingZoomTransform Transform);
    /// <summary>
    /// Pins each source frame's pixel array and wraps it in an SKBitmap over the pinned address, so
    /// Skia draws the frames in place while the garbage collector cannot move them. The cache must
    /// be disposed only after every draw that reads its bitmaps.
    /// </summary>
    private sealed class CinematicSourceBitmapCache : IDisposable
    {
        private readonly GCHandle[] _pins;
        private readonly SKBitmap[] _bitmaps;
        private bool _disposed;

        public CinematicSourceBitmapCache(
            IReadOnlyList<RecordingPreviewFrame> sourceFrames,
            SKImageInfo sourceInfo)
        {
            // Both arrays are sized before the loop so Dispose can walk them after a partial
            // failure: unset pins report IsAllocated false and unset bitmaps are null.
            _pins = new GCHandle[sourceFrames.Count];
            _bitmaps = new SKBitmap[sourceFrames.Count];
            try
            {
                for (int sourceIndex = 0; sourceIndex < sourceFrames.Count; sourceIndex++)
                {
                    RecordingPreviewFrame sourceFrame = sourceFrames[sourceIndex];
                    // The pin is taken before InstallPixels because the bitmap only records the
                    // address; the pin stays until Dispose frees it.
                    _pins[sourceIndex] = GCHandle.Alloc(
                        sourceFrame.BgraPixels,
                        GCHandleType.Pinned);
                    var bitmap = new SKBitmap();
                    // Every frame is described with the same info, so all frames must share width,
                    // height and pixel format; only the stride comes from each frame.
                    if (!bitmap.InstallPixels(
                        sourceInfo,
                        _pins[sourceIndex].AddrOfPinnedObject(),
                        sourceFrame.Stride))
                    {
                        // The pin for this index is already allocated; the Dispose call in the
                        // catch block releases it along with earlier entries.
                        bitmap.Dispose();
                        throw new InvalidOperationException(
                            "Could not map a decoded Cinematic source frame.");
                    }
                    _bitmaps[sourceIndex] = bitmap;
                }
            }
            catch
            {
                // Releases every bitmap and pin created so far before rethrowing, since the caller
                // never receives an instance it could dispose.
                Dispose();
                throw;
            }
        }

        public int Count => _bitmaps.Length;

        public SKBitmap this[int index] => _bitmaps[index];

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            // Set first so a second Dispose returns at once and never frees a pin twice, which
            // would throw.
            _disposed = true;
            for (int i = 0; i < _bitmaps.Length; i++)
            {
                // Each bitmap is disposed before its pin is freed, so no live bitmap is left
                // pointing at unpinned memory.
                _bitmaps[i]?.Dispose();
                if (_pins[i].IsAllocated)
                {
                    _pins[i].Free();
                }
            }
        }
    }

    /// <summary>
    /// Three-frame budget applied by ValidateBuffers on every two-frame entry point: stride ×
    /// height × 3 must not exceed 384 MiB, so 3840×2160 with stride 15,360 (99,532,800 bytes for
    /// three) passes. The checked block turns an overflowing product into OverflowException instead
    /// of a wrapped value.
    /// </summary>
    public static void EnsureWorkingSetBudget(int stride, int height)
    {
        if (stride <= 0 || height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(stride));
        }
        checked
        {
            long frameBytes = (long)stride * height;
            if (frameBytes * 3 > MaximumWorkingSetBytes)
            {
                throw new NotSupportedException(
                    "Temporal supersampling exceeds the bounded 384 MiB three-frame working-set budget.");
            }
        }
    }

    /// <summary>
    /// Produces one output frame from a previous and current frame, taking the cheapest path that
    /// covers the request: a plain copy, a zoom-only render when timestamps do not advance, a
    /// source blend when there is no camera, the same blend when every sampled view is the
    /// identity, and otherwise a per-pixel CPU loop that blends frames and camera views together.
    /// </summary>
    public static void RenderAccumulatedFrame(
        byte[] destination,
        byte[] previous,
        byte[] current,
        int width,
        int height,
        int stride,
        long previousTimestamp100Nanoseconds,
        long currentTimestamp100Nanoseconds,
        RecordingTemporalMotionBlurSettings settings,
        RecordingZoomTransformEvaluator? zoomEvaluator,
        CancellationToken cancellation = default)
    {
        ValidateBuffers(destination, previous, current, width, height, stride);
        // Normalize runs before Enabled and SampleCount are read, so every branch below sees the
        // normalized values.
        settings = settings.Normalize();
        if (!settings.Enabled && zoomEvaluator is null)
        {
            current.AsSpan(0, checked(stride * height)).CopyTo(destination);
            return;
        }
        // Timestamps are in 100 ns ticks; equal or reversed timestamps leave no interval to spread
        // samples over, so only the current frame at its own time is rendered.
        long frameDuration = currentTimestamp100Nanoseconds - previousTimestamp100Nanoseconds;
        if (frameDuration <= 0)
        {
            RenderCurrentFrame(
                destination,
                current,
                width,
                height,
                stride,
                currentTimestamp100Nanoseconds,
                zoomEvaluator,
                cancellation);
            return;
        }
        // Without a camera there is nothing to resample: the current frame is copied in and
        // blended toward previous in place, then, with blur enabled, the motion field is applied
        // using the shutter fraction of this frame interval.
        if (zoomEvaluator is null)
        {
            current.AsSpan(0, checked(stride * height)).CopyTo(destination);
            RecordingTemporalSupersamplingProcessor.ApplyInPlace(
                destination,
                previous,
                current,
                width,
                height,
                stride,
                settings,
                cancellation);
            if (settings.Enabled)
            {
                RecordingSourceMotionField.Apply(
                    destination, previous, current, width, height, stride,
                    settings.ShutterFraction(frameDuration), cancellation, settings.Film);
            }
            return;
        }

        TemporalSampleState[] samples = CreateSampleStates(
            previousTimestamp100Nanoseconds,
            currentTimestamp100Nanoseconds,
            settings,
            zoomEvaluator);
        // When every sampled camera transform is the identity, the result is
        // the simple source-frame average.
        if (samples.All(item => item.Transform.IsIdentity(width, height)))
        {
            // This identity path applies only the in-place blend and, unlike the no-camera path,
            // skips the motion field.
            current.AsSpan(0, checked(stride * height)).CopyTo(destination);
            RecordingTemporalSupersamplingProcessor.ApplyInPlace(
                destination,
                previous,
                current,
                width,
                height,
                stride,
                settings,
                cancellation);
            return;
        }

        // The CPU loop costs width × height × samples × 3 channels × 8 byte reads, since every
        // channel is sampled bilinearly in both frames on its own.
        for (int y = 0; y < height; y++)
        {
            cancellation.ThrowIfCancellationRequested();
            int rowStart = checked(y * stride);
            for (int x = 0; x < width; x++)
            {
                double red = 0;
                double green = 0;
                double blue = 0;
                // Each sample maps this pixel centre through its own view and reads both frames at
                // that source point mixed by the sample's phase, so camera motion and source
                // motion blur in the same pass.
                foreach (TemporalSampleState sample in samples)
                {
                    // Pixel centres are mapped and then shifted back half a pixel onto the
                    // sampler's integer grid: with scale 1 and centre width/2 the result is
                    // exactly x, and with width 1920, scale 2 and centre 960, output x = 0 reads
                    // source x = 479.75.
                    double sourceX = sample.Transform.CenterX +
                        (x + 0.5 - width / 2.0) / sample.Transform.Scale - 0.5;
                    double sourceY = sample.Transform.CenterY +
                        (y + 0.5 - height / 2.0) / sample.Transform.Scale - 0.5;
                    red += SampleTemporalLinear(
                        previous, current, width, height, stride,
                        sourceX, sourceY, sample.TemporalPhase, 0);
                    green += SampleTemporalLinear(
                        previous, current, width, height, stride,
                        sourceX, sourceY, sample.TemporalPhase, 1);
                    blue += SampleTemporalLinear(
                        previous, current, width, height, stride,
                        sourceX, sourceY, sample.TemporalPhase, 2);
                }
                // Channels are summed as 16-bit linear light and converted back once after
                // dividing by the sample count, so the average is taken in linear space; alpha is
                // always written as 255.
                int destinationIndex = checked(rowStart + x * 4);
                destination[destinationIndex] =
                    RecordingTemporalSupersamplingProcessor.FromLinear16(red / samples.Length);
                destination[destinationIndex + 1] =
                    RecordingTemporalSupersamplingProcessor.FromLinear16(green / samples.Length);
                destination[destinationIndex + 2] =
                    RecordingTemporalSupersamplingProcessor.FromLinear16(blue / samples.Length);
                destination[destinationIndex + 3] = 255;
            }
        }
    }

    /// <summary>
    /// Renders the camera view at one timestamp with no temporal blending; a missing evaluator or
    /// an identity view copies the frame so it is never resampled.
    /// </summary>
    public static void RenderCurrentFrame(
        byte[] destination,
        byte[] current,
        int width,
        int height,
        int stride,
        long timestamp100Nanoseconds,
        RecordingZoomTransformEvaluator? zoomEvaluator,
        CancellationToken cancellation = default)
    {
        // current is passed as both inputs so the shared validation, including the three-frame
        // budget, applies to a single frame.
        ValidateBuffers(destination, current, current, width, height, stride);
        if (zoomEvaluator is null)
        {
            current.AsSpan(0, checked(stride * height)).CopyTo(destination);
            return;
        }
        RecordingZoomTransform transform = zoomEvaluator.Evaluate(timestamp100Nanoseconds);
        if (transform.IsIdentity(width, height))
        {
            current.AsSpan(0, checked(stride * height)).CopyTo(destination);
            return;
        }
        RenderTransformedFrame(
            destination, current, width, height, stride, transform,
            new SKSamplingOptions(SKCubicResampler.CatmullRom),
            cancellation);
    }

    /// <summary>
    /// Forwards with no precomputed transform, so the non-blurred branch evaluates the camera at
    /// the timestamp.
    /// </summary>
    public static void RenderRealtimePreviewFrame(
        byte[] destination,
        byte[] current,
        int width,
        int height,
        int stride,
        long timestamp100Nanoseconds,
        long frameDuration100Nanoseconds,
        RecordingTemporalMotionBlurSettings settings,
        RecordingZoomTransformEvaluator? zoomEvaluator,
        CancellationToken cancellation = default) =>
        RenderRealtimePreviewFrame(
            destination,
            current,
            width,
            height,
            stride,
            timestamp100Nanoseconds,
            frameDuration100Nanoseconds,
            settings,
            zoomEvaluator,
            currentTransform: null,
            cancellation);

    /// <summary>
    /// Realtime preview entry point for the dynamic camera. With motion blur enabled the
    /// camera path is blurred over the preview shutter; otherwise the supplied current
    /// transform (or the evaluator's transform at the timestamp) is rendered directly.
    /// </summary>
    public static void RenderRealtimePreviewFrame(
        byte[] destination,
        byte[] current,
        int width,
        int height,
        int stride,
        long timestamp100Nanoseconds,
        long frameDuration100Nanoseconds,
        RecordingTemporalMotionBlurSettings settings,
        RecordingZoomTransformEvaluator? zoomEvaluator,
        RecordingZoomTransform? currentTransform,
        CancellationToken cancellation = default)
    {
        ValidateBuffers(destination, current, current, width, height, stride);
        if (zoomEvaluator is null)
        {
            current.AsSpan(0, checked(stride * height)).CopyTo(destination);
            return;
        }
        // With blur enabled the supplied currentTransform is ignored; the camera path is evaluated
        // again over the scaled trailing preview shutter.
        settings = settings.Normalize();
        if (settings.Enabled)
        {
            RenderCameraMotionBlur(
                destination, current, width, height, stride, timestamp100Nanoseconds,
                frameDuration100Nanoseconds, settings, zoomEvaluator, realtimePreview: true, cancellation);
            return;
        }
        RecordingZoomTransform transform =
            currentTransform ?? zoomEvaluator.Evaluate(timestamp100Nanoseconds);
        if (transform.IsIdentity(width, height))
        {
            current.AsSpan(0, checked(stride * height)).CopyTo(destination);
            return;
        }
        RenderTransformedFrame(
            destination, current, width, height, stride, transform,
            new SKSamplingOptions(SKCubicResampler.CatmullRom), cancellation);
    }

    /// <summary>
    /// Renders the source-motion component of realtime cinematic preview.
    /// Its cost is preview-resolution and bounded: one to three additive passes,
    /// depending on the selected sample count.
    /// </summary>
    public static void RenderRealtimePreviewSourceMotionBlur(
        byte[] destination,
        byte[] previous,
        byte[] current,
        int width,
        int height,
        int stride,
        RecordingTemporalMotionBlurSettings settings,
        CancellationToken cancellation = default)
    {
        ValidateBuffers(destination, previous, current, width, height, stride);
        settings = settings.Normalize();
        // The destination always starts as the current frame, so a disabled setting returns an
        // unblurred copy.
        current.AsSpan(0, checked(stride * height)).CopyTo(destination);
        if (!settings.Enabled)
        {
            return;
        }
        // Passes are 1 below 64 samples, 2 from 64 and 3 from 256; each pass applies the blend
        // again to the already blended destination against the same previous and current frames.
        int passes = ResolveRealtimePreviewBlendPasses(settings);
        for (int pass = 0; pass < passes; pass++)
        {
            RecordingTemporalSupersamplingProcessor.ApplyInPlace(
                destination,
                previous,
                current,
                width,
                height,
                stride,
                settings,
                cancellation);
        }
    }

    /// <summary>
    /// Computes the largest bounded source-history ring that is compatible with the project-wide
    /// 384 MiB budget. Four backbuffers and the high-precision output remain outside the
    /// source ring.
    /// </summary>
    public static int ResolveCinematicSourceHistoryCapacity(int width, int height, int stride)
    {
        // A stride narrower than width × 4 bytes cannot hold a BGRA row, so it is rejected along
        // with empty dimensions.
        if (width <= 0 || height <= 0 || stride < checked(width * 4))
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }
        checked
        {
            long backbufferBytes = (long)stride * height;
            long outputBytes = (long)width * height * 8;
            // Budget left after four backbuffers and an 8-byte-per-pixel output. For 1920×1080
            // with stride 7,680: 402,653,184 − 4 × 8,294,400 − 16,588,800 = 352,886,784, room for
            // 42 frames, clamped to 16; for 3840×2160 with stride 15,360 the result is 6.
            long remaining = MaximumWorkingSetBytes - backbufferBytes * 4 - outputBytes;
            // When not even one frame fits, 1 is still returned; EnsureCinematicWorkingSetBudget
            // then rejects that one-frame history at render time.
            if (remaining < backbufferBytes)
            {
                return 1;
            }
            return (int)Math.Clamp(remaining / Math.Max(1L, backbufferBytes),
                1L, MaximumCinematicSourceHistoryFrames);
        }
    }

    /// <summary>
    /// True when Cinematic continuity fits six backbuffers plus the high-precision output
    /// within the bounded 384 MiB budget.
    /// Frame-time qualification is checked separately once a complete capture is available.
    /// </summary>
    public static bool CanUseCinematicIntegratedMotionBlur(int width, int height, int stride)
    {
        // Returns false instead of throwing for invalid dimensions, so callers can use it as a
        // plain capability test.
        if (width <= 0 || height <= 0 || stride < checked(width * 4))
        {
            return false;
        }

        checked
        {
            long backbufferBytes = (long)stride * height;
            long outputBytes = (long)width * height * 8;
            // Six backbuffers plus the output: 3840×2160 with stride 15,360 needs 6 × 33,177,600 +
            // 66,355,200 = 265,420,800 bytes and qualifies.
            return backbufferBytes * 6 + outputBytes <= MaximumWorkingSetBytes;
        }
    }

    /// <summary>
    /// Resolves the live continuity shutter breadth. The supplied continuity range is
    /// the authoritative completed-capture interval that bounds the centred shutter.
    /// </summary>
    public static (long Start, long End) ResolveCinematicShutterWindow(
        long timestamp100Nanoseconds,
        long frameDuration100Nanoseconds,
        RecordingTemporalMotionBlurSettings settings,
        long continuityStart100Nanoseconds,
        long continuityEnd100Nanoseconds)
    {
        settings = settings.Normalize();
        // The continuity range is forced non-negative and non-empty (end is at least start + 1),
        // so the clamps below always receive a valid range.
        long start = Math.Max(0, continuityStart100Nanoseconds);
        long end = Math.Max(start + 1, continuityEnd100Nanoseconds);
        // The shutter length comes from the settings for the frame duration, itself held at 1 tick
        // or more, and is never shorter than 1 tick.
        double duration = Math.Max(1.0, settings.ShutterWindow100Nanoseconds(Math.Max(1, frameDuration100Nanoseconds)));
        double preferredStart = timestamp100Nanoseconds - duration / 2.0;
        double preferredEnd = timestamp100Nanoseconds + duration / 2.0;
        // The centred window is clipped, not shifted, into the continuity range. With timestamp
        // 1,000,000, a 200,000-tick shutter and continuity 950,000 to 1,050,000, the preferred
        // 900,000 to 1,100,000 becomes 950,000 to 1,050,000; start stays below end and end stays
        // at least one tick after start.
        long windowStart = Math.Clamp(checked((long)Math.Floor(preferredStart)), start, end - 1);
        long windowEnd = Math.Clamp(checked((long)Math.Ceiling(preferredEnd)), windowStart + 1, end);
        return (windowStart, windowEnd);
    }

    /// <summary>
    /// Attempts to resolve a Cinematic shutter without rendering intermediate bitmaps.
    /// Returns false when an active camera transform prevents an
    /// identity-only collapse. The caller retains ownership of the GPU/CPU fallback.
    /// </summary>
    public static bool TryResolveCinematicIdentitySourceWeights(
        IReadOnlyList<RecordingPreviewFrame> sourceFrames,
        int width,
        int height,
        long timestamp100Nanoseconds,
        long frameDuration100Nanoseconds,
        RecordingTemporalMotionBlurSettings settings,
        RecordingZoomTransformEvaluator? zoomEvaluator,
        long continuityStart100Nanoseconds,
        long continuityEnd100Nanoseconds,
        out float[] sourceWeights,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(sourceFrames);
        // sourceWeights is the empty array on every false return.
        sourceWeights = [];
        settings = settings.Normalize();
        // Unsupported inputs return false here, while CreateCinematicSamplePlan rejects the same
        // conditions with exceptions.
        if (!settings.Enabled ||
            settings.SampleCount < RecordingTemporalMotionBlurSettings.Cinematic256.SampleCount ||
            sourceFrames.Count == 0 ||
            width <= 0 ||
            height <= 0)
        {
            return false;
        }

        // The full plan is built even when the camera turns out to move; a false result then
        // leaves the caller to render a plan itself.
        RecordingCinematicSamplePlanItem[] plan = CreateCinematicSamplePlanCore(
            sourceFrames,
            width,
            height,
            timestamp100Nanoseconds,
            frameDuration100Nanoseconds,
            settings,
            zoomEvaluator,
            continuityStart100Nanoseconds,
            continuityEnd100Nanoseconds,
            cancellation);
        return TryCollapseCinematicIdentitySourceWeights(
            plan, sourceFrames.Count, width, height, out sourceWeights);
    }

    /// <summary>
    /// Builds the deterministic Cinematic continuity shutter plan: for each planned
    /// shutter position, the bracketing source frames, their weights and the camera transform.
    /// </summary>
    /// <param name="continuityStart100Nanoseconds">
    /// The low clock bound of the completed, gapless source history.
    /// </param>
    /// <param name="continuityEnd100Nanoseconds">
    /// The matching upper clock bound.
    /// </param>
    public static RecordingCinematicSamplePlanItem[] CreateCinematicSamplePlan(
        IReadOnlyList<RecordingPreviewFrame> sourceFrames,
        int width,
        int height,
        long timestamp100Nanoseconds,
        long frameDuration100Nanoseconds,
        RecordingTemporalMotionBlurSettings settings,
        RecordingZoomTransformEvaluator? zoomEvaluator,
        long continuityStart100Nanoseconds,
        long continuityEnd100Nanoseconds,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(sourceFrames);
        settings = settings.Normalize();
        // Only sample counts at or above the Cinematic256 preset are planned.
        if (!settings.Enabled || settings.SampleCount < RecordingTemporalMotionBlurSettings.Cinematic256.SampleCount)
        {
            throw new ArgumentException("Integrated multi-frame rendering is reserved for Cinematic motion blur.", nameof(settings));
        }
        if (sourceFrames.Count == 0)
        {
            throw new ArgumentException("Cinematic motion blur requires at least one decoded source frame.", nameof(sourceFrames));
        }
        if (width <= 0 || height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }

        return CreateCinematicSamplePlanCore(
            sourceFrames,
            width,
            height,
            timestamp100Nanoseconds,
            frameDuration100Nanoseconds,
            settings,
            zoomEvaluator,
            continuityStart100Nanoseconds,
            continuityEnd100Nanoseconds,
            cancellation);
    }

    /// <summary>
    /// Collapses an identity Cinematic plan to one summed weight per
    /// source frame, so no per-sample intermediate accumulation is needed.
    /// </summary>
    public static bool TryCollapseCinematicIdentitySourceWeights(
        IReadOnlyList<RecordingCinematicSamplePlanItem> samplePlan,
        int sourceFrameCount,
        int width,
        int height,
        out float[] sourceWeights)
    {
        ArgumentNullException.ThrowIfNull(samplePlan);
        sourceWeights = [];
        if (samplePlan.Count == 0 || sourceFrameCount <= 0 || width <= 0 || height <= 0)
        {
            return false;
        }
        // Weights accumulate per source index; each plan sample adds its previous and current
        // shares, so the total equals the sum of the shutter weights, close to 1. A repeated
        // sample adds its whole weight to one frame and 0 to that same index again.
        var weights = new float[sourceFrameCount];
        for (int sampleIndex = 0; sampleIndex < samplePlan.Count; sampleIndex++)
        {
            RecordingCinematicSamplePlanItem sample = samplePlan[sampleIndex];
            // Any non-identity view or out-of-range index ends the collapse with sourceWeights
            // still empty, so partial sums never reach the caller.
            if (!sample.Transform.IsIdentity(width, height) ||
                sample.PreviousSourceIndex < 0 ||
                sample.PreviousSourceIndex >= sourceFrameCount ||
                sample.CurrentSourceIndex < 0 ||
                sample.CurrentSourceIndex >= sourceFrameCount)
            {
                return false;
            }
            weights[sample.PreviousSourceIndex] += sample.PreviousWeight;
            weights[sample.CurrentSourceIndex] += sample.CurrentWeight;
        }
        sourceWeights = weights;
        return true;
    }

    /// <summary>
    /// Cinematic single-pass mode: integrate every contributing source frame at its planned
    /// shutter position within the live continuity window directly into one
    /// linear high-precision framebuffer.
    /// </summary>
    public static void RenderCinematicIntegratedMotionBlur(
        byte[] destination,
        IReadOnlyList<RecordingPreviewFrame> sourceFrames,
        int width,
        int height,
        int stride,
        long timestamp100Nanoseconds,
        long frameDuration100Nanoseconds,
        RecordingTemporalMotionBlurSettings settings,
        RecordingZoomTransformEvaluator? zoomEvaluator,
        long continuityStart100Nanoseconds,
        long continuityEnd100Nanoseconds,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(sourceFrames);
        settings = settings.Normalize();
        if (!settings.Enabled || settings.SampleCount < RecordingTemporalMotionBlurSettings.Cinematic256.SampleCount)
        {
            throw new ArgumentException("Integrated multi-frame rendering is reserved for Cinematic motion blur.", nameof(settings));
        }
        if (sourceFrames.Count == 0)
        {
            throw new ArgumentException("Cinematic motion blur requires at least one decoded source frame.", nameof(sourceFrames));
        }
        // Dimensions and destination size are checked before the budget, which counts one
        // backbuffer per source frame plus four more and the output.
        ValidateDestinationBuffer(destination, width, height, stride);
        EnsureCinematicWorkingSetBudget(width, height, stride, sourceFrames.Count);
        RecordingCinematicSamplePlanItem[] samplePlan = CreateCinematicSamplePlanCore(
            sourceFrames,
            width,
            height,
            timestamp100Nanoseconds,
            frameDuration100Nanoseconds,
            settings,
            zoomEvaluator,
            continuityStart100Nanoseconds,
            continuityEnd100Nanoseconds,
            cancellation);
        // Planning and rendering are separate steps so a caller can first try
        // TryCollapseCinematicIdentitySourceWeights on the same plan.
        RenderCinematicIntegratedMotionBlurFromPlan(
            destination, sourceFrames, width, height, stride, samplePlan, cancellation);
    }

    /// <summary>
    /// Renders a previously resolved Cinematic plan. A shared caller can first collapse
    /// the plan for an identity camera, falling back to this entry point only when
    /// the camera path remains active.
    /// </summary>
    public static unsafe void RenderCinematicIntegratedMotionBlurFromPlan(
        byte[] destination,
        IReadOnlyList<RecordingPreviewFrame> sourceFrames,
        int width,
        int height,
        int stride,
        IReadOnlyList<RecordingCinematicSamplePlanItem> samplePlan,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(sourceFrames);
        ArgumentNullException.ThrowIfNull(samplePlan);
        if (sourceFrames.Count == 0 || samplePlan.Count == 0)
        {
            throw new ArgumentException("Cinematic motion blur requires decoded source frames and a sample plan.");
        }
        ValidateDestinationBuffer(destination, width, height, stride);
        EnsureCinematicWorkingSetBudget(width, height, stride, sourceFrames.Count);

        // destination stays pinned for the whole block because displayBitmap writes straight into
        // its memory.
        fixed (byte* destinationAddress = destination)
        {
            using SKColorSpace srgb = SKColorSpace.CreateSrgb();
            using SKColorSpace linear = SKColorSpace.CreateSrgbLinear();
            // Source frames are read as sRGB unpremultiplied BGRA, while accumulation uses a
            // half-float premultiplied buffer tagged linear sRGB.
            var outputInfo = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul, srgb);
            var floatInfo = new SKImageInfo(
                width,
                height,
                SKColorType.RgbaF16,
                SKAlphaType.Premul,
                linear);
            using var accumulationBitmap = new SKBitmap(floatInfo);
            using var canvas = new SKCanvas(accumulationBitmap);
            // The accumulator starts at zero and Plus blending adds each weighted draw; because
            // all weights sum to about 1, the result is already a weighted average and needs no
            // scaling afterwards.
            canvas.Clear(SKColors.Transparent);
            using var paint = new SKPaint { IsAntialias = true, BlendMode = SKBlendMode.Plus };
            // Catmull-Rom cubic resampling is used for every Cinematic draw.
            var sampling = new SKSamplingOptions(SKCubicResampler.CatmullRom);
            using var sourceCache = new CinematicSourceBitmapCache(sourceFrames, outputInfo);

            RenderCinematicSamplePlan(
                canvas,
                sourceCache,
                samplePlan,
                width,
                height,
                sampling,
                paint,
                cancellation);

            // The linear high-precision intermediate avoids display-space accumulation bias;
            // convert once when handing the result back in the ordinary BGRA layout.
            canvas.Flush();
            // Drawing the half-float bitmap into an sRGB BGRA bitmap over destination converts it
            // back to display encoding in one pass; Src replaces every pixel and nearest sampling
            // keeps the 1:1 copy unfiltered.
            var displayInfo = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul, srgb);
            using var displayBitmap = new SKBitmap();
            if (!displayBitmap.InstallPixels(displayInfo, (nint)destinationAddress, stride))
            {
                throw new InvalidOperationException("Could not map the Cinematic motion-blur output buffer.");
            }
            using var displayCanvas = new SKCanvas(displayBitmap);
            using var tonemapPaint = new SKPaint { BlendMode = SKBlendMode.Src };
            displayCanvas.DrawBitmap(
                accumulationBitmap,
                new SKRect(0, 0, width, height),
                new SKRect(0, 0, width, height),
                new SKSamplingOptions(SKFilterMode.Nearest),
                tonemapPaint);
            displayCanvas.Flush();
        }
        // Alpha is reset after conversion because the accumulated alpha is the sum of the weights
        // and may not come out as exactly 255.
        ForceOpaqueAlpha(destination, width, height, stride);
        // Cancellation is checked once more after the work, so a request that arrived during
        // drawing still throws even though destination is already written.
        cancellation.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Blurs source motion between the latest source frame at the timestamp and its
    /// predecessor, skipping back over a repeated frame, then applies camera motion blur
    /// when a zoom evaluator is present. Returns false when no suitable frame pair exists
    /// or the blur could not be produced.
    /// </summary>
    public static bool TryRenderCinematicSourceMotion(
        byte[] destination,
        IReadOnlyList<RecordingPreviewFrame> sourceFrames,
        int width,
        int height,
        int stride,
        long timestamp100Nanoseconds,
        long frameDuration100Nanoseconds,
        RecordingTemporalMotionBlurSettings settings,
        RecordingZoomTransformEvaluator? zoomEvaluator,
        long continuityStart100Nanoseconds,
        Func<byte[], byte[], byte[], bool?>? blurOnGpu,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(sourceFrames);
        settings = settings.Normalize();
        // currentIndex ends at the last frame whose timestamp is at or before the requested time;
        // at least one earlier frame is needed to form a pair.
        int currentIndex = -1;
        for (int i = 0; i < sourceFrames.Count; i++)
        {
            if (sourceFrames[i].Timestamp100Nanoseconds <= timestamp100Nanoseconds)
            {
                currentIndex = i;
            }
        }
        if (!settings.Enabled || currentIndex < 1)
        {
            return false;
        }

        RecordingPreviewFrame previous = sourceFrames[currentIndex - 1];
        RecordingPreviewFrame current = sourceFrames[currentIndex];
        long cadence = current.Timestamp100Nanoseconds - previous.Timestamp100Nanoseconds;
        // The pair is rejected when timestamps do not increase, when the gap exceeds twice the
        // frame duration (for a 333,333-tick frame, more than 666,666 ticks), or when previous
        // lies before the continuity start, so the blur never spans a pause.
        if (cadence <= 0 ||
            cadence > checked(Math.Max(1L, frameDuration100Nanoseconds) * 2) ||
            previous.Timestamp100Nanoseconds < continuityStart100Nanoseconds)
        {
            return false;
        }
        // If current repeats previous within RepeatTolerance and the frame before previous
        // differs, that older frame becomes previous so the blur spans real motion; cadence keeps
        // the gap of the original pair.
        if (currentIndex >= 2 &&
            sourceFrames[currentIndex - 2].Timestamp100Nanoseconds >= continuityStart100Nanoseconds &&
            IsRepeat(previous.BgraPixels, current.BgraPixels, width, height, stride) &&
            !IsRepeat(sourceFrames[currentIndex - 2].BgraPixels, previous.BgraPixels, width, height, stride))
        {
            previous = sourceFrames[currentIndex - 2];
        }

        // Validation runs after the pair is final, checking both pixel arrays and applying the
        // three-frame budget.
        ValidateBuffers(destination, previous.BgraPixels, current.BgraPixels, width, height, stride);
        int length = checked(stride * height);
        // Without a camera the blur writes straight into destination; with one it goes to a pooled
        // buffer that RenderCameraMotionBlur then reads as its source. A rented array may be
        // longer than length, so only the first length bytes are used.
        byte[] source = zoomEvaluator is null ? destination : ArrayPool<byte>.Shared.Rent(length);

        // CPU path: copy current into the working buffer, blend toward previous, then apply the
        // motion field with this pair's own cadence.
        bool BlurOnCpu()
        {
            current.BgraPixels.AsSpan(0, length).CopyTo(source);
            RecordingTemporalSupersamplingProcessor.ApplyInPlace(
                source,
                previous.BgraPixels,
                current.BgraPixels,
                width,
                height,
                stride,
                settings,
                cancellation);
            return RecordingSourceMotionField.Apply(
                source, previous.BgraPixels, current.BgraPixels, width, height, stride,
                settings.ShutterFraction(cadence), cancellation, settings.Film);
        }

        try
        {
            // blurOnGpu may return null to request the CPU path or false to report failure;
            // BlurOnCpu runs only on a null result or when no delegate is given.
            bool? gpuResult = blurOnGpu?.Invoke(source, previous.BgraPixels, current.BgraPixels);
            // A false result returns false before the camera pass; without a camera, the blur may
            // already have written into destination.
            if (!(gpuResult ?? BlurOnCpu()))
            {
                return false;
            }
            if (zoomEvaluator is not null)
            {
                // realtimePreview is false here, so the camera is blurred by the export path over
                // a centred shutter.
                RenderCameraMotionBlur(
                    destination, source, width, height, stride,
                    timestamp100Nanoseconds, frameDuration100Nanoseconds, settings, zoomEvaluator,
                    realtimePreview: false, cancellation);
            }
            return true;
        }
        finally
        {
            // The pooled buffer is returned on every exit, exceptions included; without a camera
            // source is destination and nothing was rented.
            if (source != destination)
            {
                ArrayPool<byte>.Shared.Return(source);
            }
        }
    }

    /// <summary>
    /// True when every fourth row of the two frames differs by at most a small
    /// per-channel tolerance, i.e. the capture repeated the previous frame.
    /// </summary>
    public static bool IsRepeat(byte[] previous, byte[] current, int width, int height, int stride)
    {
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(current);
        // Only pixel bytes are compared, since rowBytes excludes stride padding. Invalid
        // dimensions or short buffers return false, so such pairs count as different frames.
        int rowBytes = Math.Min(stride, checked(width * 4));
        if (rowBytes <= 0 ||
            previous.Length < checked(stride * height) ||
            current.Length < checked(stride * height))
        {
            return false;
        }
        var tolerance = new Vector<byte>(RepeatTolerance);
        // Rows 0, 4, 8 and so on are checked, a quarter of the frame, to keep the test cheap.
        for (int y = 0; y < height; y += 4)
        {
            Span<byte> previousRow = previous.AsSpan(y * stride, rowBytes);
            Span<byte> currentRow = current.AsSpan(y * stride, rowBytes);
            int x = 0;
            for (; x <= rowBytes - Vector<byte>.Count; x += Vector<byte>.Count)
            {
                var previousVector = new Vector<byte>(previousRow[x..]);
                var currentVector = new Vector<byte>(currentRow[x..]);
                // max − min gives the absolute difference of unsigned bytes without wrap-around;
                // any lane above the tolerance of 8 ends the check.
                if (Vector.GreaterThanAny(
                    Vector.Max(previousVector, currentVector) - Vector.Min(previousVector, currentVector),
                    tolerance))
                {
                    return false;
                }
            }
            // Bytes left after the last full vector are compared one at a time.
            for (; x < rowBytes; x++)
            {
                if (Math.Abs(previousRow[x] - currentRow[x]) > RepeatTolerance)
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Cinematic fallback that needs no source history: blurs only the camera path
    /// over a centred shutter, using a single decoded source frame.
    /// </summary>
    public static void RenderCinematicLowMemoryFallback(
        byte[] destination,
        byte[] source,
        int width,
        int height,
        int stride,
        long timestamp100Nanoseconds,
        long frameDuration100Nanoseconds,
        RecordingTemporalMotionBlurSettings settings,
        RecordingZoomTransformEvaluator? zoomEvaluator,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(source);
        settings = settings.Normalize();
        if (!settings.Enabled || settings.SampleCount < RecordingTemporalMotionBlurSettings.Cinematic256.SampleCount)
        {
            throw new ArgumentException("Low-memory fallback is reserved for Cinematic motion blur.", nameof(settings));
        }
        ValidateLowMemoryBuffers(destination, source, width, height, stride);
        if (zoomEvaluator is null)
        {
            source.AsSpan(0, checked(stride * height)).CopyTo(destination);
            return;
        }

        // Six views are sampled over a centred shutter of the given frame duration, without the
        // preview exposure scaling.
        RecordingZoomTransform[] transforms = CreateCameraTransforms(
            timestamp100Nanoseconds,
            Math.Max(1, frameDuration100Nanoseconds),
            settings,
            zoomEvaluator,
            CinematicRealtimePreviewCameraSamples,
            centeredShutter: true);
        RecordingZoomTransform first = transforms[0];
        // When all six views agree, the frame is drawn once with bilinear rather than cubic
        // filtering, or copied if the view is the identity.
        if (transforms.All(item => AreEquivalent(first, item)))
        {
            if (first.IsIdentity(width, height))
            {
                source.AsSpan(0, checked(stride * height)).CopyTo(destination);
                return;
            }
            RenderTransformedFrame(
                destination, source, width, height, stride, first,
                new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None), cancellation);
            return;
        }

        RenderRealtimeCameraMotionBlur(
            destination, source, width, height, stride, transforms, cancellation);
    }

    /// <summary>
    /// Integrates dynamic camera motion produced by the smart-zoom evaluator
    /// inside the capture's shutter window.
    /// <para>
    /// Export samples a shutter centred on the captured frame and measures the
    /// camera travel across it to choose the filtering of the export path.
    /// Realtime preview samples a bounded number of views over a trailing,
    /// sample-count-scaled shutter. When the camera is at rest the frame passes
    /// through unchanged or with a single transform.
    /// </para>
    /// </summary>
    public static void RenderCameraMotionBlur(
        byte[] destination,
        byte[] source,
        int width,
        int height,
        int stride,
        long timestamp100Nanoseconds,
        long frameDuration100Nanoseconds,
        RecordingTemporalMotionBlurSettings settings,
        RecordingZoomTransformEvaluator zoomEvaluator,
        bool realtimePreview,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(zoomEvaluator);
        ValidateBuffers(destination, source, source, width, height, stride);
        settings = settings.Normalize();
        // With blur disabled this behaves as RenderCurrentFrame: one view and no shutter.
        if (!settings.Enabled)
        {
            RenderCurrentFrame(
                destination, source, width, height, stride,
                timestamp100Nanoseconds, zoomEvaluator, cancellation);
            return;
        }

        // Preview lengthens the exposure by 1.0, 1.75 or 2.75 depending on the sample count;
        // export uses the frame duration, held at 1 tick or more.
        long frameDuration = realtimePreview
            ? ScaleRealtimePreviewExposure(frameDuration100Nanoseconds, settings.SampleCount)
            : Math.Max(1, frameDuration100Nanoseconds);
        if (!realtimePreview)
        {
            // Travel is the sum of the largest corner displacement over the 8 segments between 9
            // probed views, padded by 1.125; it only selects the export filter, cubic up to 3
            // pixels and bilinear above.
            double travelPixels = 0;
            RecordingZoomTransform[] travelPath = CreateCameraTransforms(
                timestamp100Nanoseconds,
                frameDuration,
                settings,
                zoomEvaluator,
                sampleCount: ExportCameraMotionProbes, centeredShutter: true);
            for (int i = 1; i < travelPath.Length; i++)
            {
                travelPixels += MeasureCameraTravelPixels(
                    travelPath[i - 1], travelPath[i], width, height);
            }
            travelPixels *= 1.125;
            RenderExportCameraMotionBlur(
                destination, source, width, height, stride,
                timestamp100Nanoseconds, frameDuration, settings, zoomEvaluator,
                travelPixels, cancellation);
            return;
        }

        // Only preview reaches this point, so centeredShutter evaluates to false and the views
        // trail the timestamp.
        int sampleCount = ResolveRealtimePreviewCameraSampleCount(settings.SampleCount);
        RecordingZoomTransform[] transforms = CreateCameraTransforms(
            timestamp100Nanoseconds,
            frameDuration,
            settings,
            zoomEvaluator,
            sampleCount,
            centeredShutter: !realtimePreview);

        // Views equal within the AreEquivalent tolerances collapse to one draw, so a still camera
        // skips additive accumulation.
        RecordingZoomTransform first = transforms[0];
        if (transforms.All(item => AreEquivalent(first, item)))
        {
            if (first.IsIdentity(width, height))
            {
                source.AsSpan(0, checked(stride * height)).CopyTo(destination);
                return;
            }
            RenderTransformedFrame(
                destination, source, width, height, stride, first,
                new SKSamplingOptions(SKCubicResampler.CatmullRom), cancellation);
            return;
        }

        RenderRealtimeCameraMotionBlur(
            destination, source, width, height, stride, transforms, cancellation);
    }

    /// <summary>
    /// Export camera renderer: a tiled runtime shader integrates the quadratic camera
    /// path through three shutter views into a linear RGBA16F offscreen surface, with
    /// up to 128 taps per tile, and the result is drawn back into the BGRA frame.
    /// </summary>
    private static unsafe void RenderExportCameraMotionBlur(
        byte[] destination,
        byte[] source,
        int width,
        int height,
        int stride,
        long timestamp100Nanoseconds,
        long frameDuration100Nanoseconds,
        RecordingTemporalMotionBlurSettings settings,
        RecordingZoomTransformEvaluator zoomEvaluator,
        double travelPixels,
        CancellationToken cancellation)
    {
        // The budget counts five backbuffers plus an 8-byte-per-pixel output, which matches the
        // RGBA16F offscreen surface; 3840×2160 needs 232,243,200 bytes and passes.
        EnsureExportCameraWorkingSetBudget(width, height, stride);
        RecordingZoomTransform[] views = CreateShutterPathTransforms(
            timestamp100Nanoseconds, frameDuration100Nanoseconds, settings, zoomEvaluator);
        // The middle view, at the timestamp, is the reference for a still camera, while the
        // equivalence test compares every view against the first.
        RecordingZoomTransform reference = views[1];
        if (views.All(view => AreEquivalent(views[0], view)))
        {
            if (reference.IsIdentity(width, height))
            {
                source.AsSpan(0, checked(stride * height)).CopyTo(destination);
                return;
            }

            RenderTransformedFrame(
                destination, source, width, height, stride, reference,
                new SKSamplingOptions(SKCubicResampler.CatmullRom),
                cancellation);
            return;
        }

        cancellation.ThrowIfCancellationRequested();
        // source is pinned while sourceImage wraps its address, so the image and its shader are
        // only valid inside this block.
        fixed (byte* sourceAddress = source)
        {
            using var colorSpace = SKColorSpace.CreateSrgb();
            using var linearSpace = SKColorSpace.CreateSrgbLinear();
            using var sourceImage = SKImage.FromPixels(
                new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul, colorSpace),
                (nint)sourceAddress,
                stride) ?? throw new InvalidOperationException(
                    "Could not map the decoded frame for camera motion blur.");
            using var sourceShader = sourceImage.ToShader(
                SKShaderTileMode.Clamp,
                SKShaderTileMode.Clamp,
                // Small travel keeps cubic filtering; larger camera travel uses
                // an ordinary linear shader per tap.
                travelPixels <= 3
                    ? new SKSamplingOptions(SKCubicResampler.CatmullRom)
                    : new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None));
            // The effect is compiled once and shared; each call builds its own children that bind
            // this frame's source shader to the shader's image input.
            var effect = CameraPathEffect.Value;
            var children = new SKRuntimeEffectChildren(effect)
            {
                ["image"] = sourceShader,
            };
            try
            {
                // The tap ceiling is 48 up to 48 samples, 64 from 49 to 64, and 128 above 64.
                int tapLimit = ResolveExportCameraTapLimit(settings.SampleCount);
                var linearInfo = new SKImageInfo(
                    width,
                    height,
                    SKColorType.RgbaF16,
                    SKAlphaType.Premul,
                    linearSpace);
                // loadExisting is set because the offscreen result is drawn with Src over the whole
                // frame, replacing every destination pixel.
                SkiaGpu.Draw(
                    destination,
                    width,
                    height,
                    stride,
                    SKAlphaType.Unpremul,
                    loadExisting: true,
                    draw: canvas =>
                    {
                        // Tiles render into a half-float offscreen surface tagged linear sRGB, and
                        // the snapshot is then drawn back with Src over the whole frame.
                        using var surface = SkiaGpu.CreateOffscreen(canvas, linearInfo);
                        DrawCameraPathTiles(
                            surface.Canvas,
                            effect,
                            children,
                            views,
                            width,
                            height,
                            tapLimit,
                            settings.Film);
                        // The snapshot is taken after all 64 tiles are drawn, so the frame is
                        // copied back once.
                        using var image = surface.Snapshot();
                        using var paint = new SKPaint { BlendMode = SKBlendMode.Src };
                        canvas.DrawImage(
                            image,
                            0,
                            0,
                            new SKSamplingOptions(SKFilterMode.Nearest),
                            paint);
                    },
                    true);
            }
            finally
            {
                // Dispose the children aggregate explicitly before the pinned
                // source image, keeping native shader ownership explicit.
                children?.Dispose();
            }
        }
        // Alpha is forced opaque because the premultiplied average may not come back as exactly
        // 255.
        ForceOpaqueAlpha(destination, width, height, stride);
        cancellation.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Maps a requested sample count to a tap ceiling: 256 gives 128, 64 gives 64 and 32 gives 48.
    /// Each tile can still use fewer taps when its path is short.
    /// </summary>
    private static int ResolveExportCameraTapLimit(int requestedSamples)
    {
        return requestedSamples switch
        {
            > MaximumCinematicIntegratedSamples => MaximumExportCameraTaps,
            > 48 => MaximumCinematicIntegratedSamples,
            _ => 48,
        };
    }

    /// <summary>
    /// Uploads the three views once, then for each of the 64 tiles sets a tap count from that
    /// tile's own path length and fills it with a fresh shader, so still regions of a zooming frame
    /// stay cheap.
    /// </summary>
    private static void DrawCameraPathTiles(
        SKCanvas canvas,
        SKRuntimeEffect effect,
        SKRuntimeEffectChildren children,
        RecordingZoomTransform[] views,
        int width,
        int height,
        int tapLimit,
        bool film)
    {
        using var uniforms = new SKRuntimeEffectUniforms(effect);
        // Uniform names must match the declarations in the CameraPathEffect source; scale is
        // passed inverted because the shader interpolates inverse scales between views.
        uniforms["film"] = film ? 1f : 0f;
        for (int i = 0; i < 3; i++)
        {
            string suffix = i.ToString(CultureInfo.InvariantCulture);
            uniforms["center" + suffix] = new SKPoint(
                (float)views[i].CenterX,
                (float)views[i].CenterY);
            uniforms["inverseScale" + suffix] =
                (float)(1.0 / views[i].Scale);
        }
        uniforms["halfFrame"] = new SKPoint(width / 2f, height / 2f);
        using var fillPaint = new SKPaint { BlendMode = SKBlendMode.Src };

        for (int tileY = 0; tileY < CameraPathTileRows; tileY++)
        {
            // Tile edges use multiply-then-divide in integers, so tiles cover the frame exactly
            // with no gaps or overlaps; for width 1001 the columns split at 125, 250, 375 and the
            // last ends at 1001.
            int top = height * tileY / CameraPathTileRows;
            int bottom = height * (tileY + 1) / CameraPathTileRows;
            for (int tileX = 0; tileX < CameraPathTileColumns; tileX++)
            {
                int left = width * tileX / CameraPathTileColumns;
                int right = width * (tileX + 1) / CameraPathTileColumns;
                // The tap count follows the largest path travel at the tile's
                // corners, so one fast tile does not raise the cost of the whole frame.
                double tileTravel = Math.Max(
                    Math.Max(
                        CameraPathTravel(views, left - width / 2.0, top - height / 2.0),
                        CameraPathTravel(views, right - width / 2.0, top - height / 2.0)),
                    Math.Max(
                        CameraPathTravel(views, left - width / 2.0, bottom - height / 2.0),
                        CameraPathTravel(views, right - width / 2.0, bottom - height / 2.0)));
                // Taps are ceil(travel / 1.25) + 1, clamped to 1 and tapLimit; a still tile gets
                // one tap, and 200 pixels of travel would need 161, capped at 128 for the highest
                // setting.
                uniforms["taps"] = (float)Math.Clamp(
                    Math.Ceiling(tileTravel / ExportCameraSampleSpacingPixels) + 1,
                    1,
                    tapLimit);
                using var tileShader = effect.ToShader(uniforms, children);
                fillPaint.Shader = tileShader;
                canvas.DrawRect(
                    new SKRect(left, top, right, bottom),
                    fillPaint);
            }
        }
        // The shader is detached from the paint because each tile shader was already disposed at
        // the end of its iteration.
        fillPaint.Shader = null;
    }

    /// <summary>
    /// Length of the path that a corner offset (dx, dy) traces through the three views: the two
    /// straight segments between its source positions, summed in source pixels and multiplied by
    /// the middle view's scale to give output pixels. It follows the polyline through the views,
    /// not the curved quadratic.
    /// </summary>
    private static double CameraPathTravel(
        RecordingZoomTransform[] views,
        double dx,
        double dy)
    {
        double SourceX(int index) => views[index].CenterX + dx / views[index].Scale;
        double SourceY(int index) => views[index].CenterY + dy / views[index].Scale;
        return (Math.Sqrt(Math.Pow(SourceX(1) - SourceX(0), 2) + Math.Pow(SourceY(1) - SourceY(0), 2)) +
                Math.Sqrt(Math.Pow(SourceX(2) - SourceX(1), 2) + Math.Pow(SourceY(2) - SourceY(1), 2))) *
               views[1].Scale;
    }

    /// <summary>
    /// The export pass's path evaluation: three quadratic views — the
    /// shutter-window endpoints and its midpoint — clamped to the ready
    /// timeline by the evaluator.
    /// </summary>
    private static RecordingZoomTransform[] CreateShutterPathTransforms(
        long timestamp100Nanoseconds,
        long frameDuration100Nanoseconds,
        RecordingTemporalMotionBlurSettings settings,
        RecordingZoomTransformEvaluator zoomEvaluator)
    {
        // Sample times sit at the start, middle and end of the centred window, at offsets of −0.5,
        // 0 and +0.5 of the duration; with timestamp 1,000,000 and a 200,000-tick window they are
        // 900,000, 1,000,000 and 1,100,000.
        double duration = Math.Max(
            1,
            settings.ShutterWindow100Nanoseconds(frameDuration100Nanoseconds));
        var views = new RecordingZoomTransform[3];
        for (int i = 0; i < 3; i++)
        {
            double sampleAt = timestamp100Nanoseconds + duration * (i / 2.0 - 0.5);
            // Times are rounded half away from zero and floored at 0 before the evaluator clamps
            // them.
            long sampleTimestamp = Math.Max(
                0,
                checked((long)Math.Round(sampleAt, MidpointRounding.AwayFromZero)));
            views[i] = zoomEvaluator.Evaluate(zoomEvaluator.ClampSampleTimestamp(
                timestamp100Nanoseconds,
                sampleTimestamp));
        }
        return views;
    }

    private static void RenderRealtimeCameraMotionBlur(
        byte[] destination,
        byte[] source,
        int width,
        int height,
        int stride,
        IReadOnlyList<RecordingZoomTransform> transforms,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();

        unsafe
        {
            fixed (byte* sourceAddress = source)
            using (var sourceBitmap = new SKBitmap())
            {
                var sourceInfo = new SKImageInfo(
                    width,
                    height,
                    SKColorType.Bgra8888,
                    SKAlphaType.Unpremul);
                if (!sourceBitmap.InstallPixels(sourceInfo, (nint)sourceAddress, stride))
                {
                    throw new InvalidOperationException(
                        "Could not map the decoded frame for motion-blurred camera rendering.");
                }

                // Plus blending with fractional alphas accumulates the views into an average, so
                // the target starts empty (nothing is loaded); the alpha pass afterwards restores
                // full opacity.
                SkiaGpu.Draw(
                    destination,
                    width,
                    height,
                    stride,
                    SKAlphaType.Premul,
                    loadExisting: false,
                    draw: canvas =>
                    {
                        using var paint = new SKPaint
                        {
                            IsAntialias = false,
                            BlendMode = SKBlendMode.Plus,
                        };
                        var sampling = new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None);
                        // Alphas are split so they sum to exactly 255: with 6 views baseAlpha is
                        // 42 and the first 3 views get 43, giving 3 × 43 + 3 × 42 = 255, so the
                        // Plus-blended views form a full-weight average with no weight lost to
                        // rounding.
                        int baseAlpha = 255 / transforms.Count;
                        int weightedViews = 255 % transforms.Count;
                        for (int i = 0; i < transforms.Count; i++)
                        {
                            cancellation.ThrowIfCancellationRequested();
                            RecordingZoomTransform transform = transforms[i];
                            byte alpha = checked((byte)(baseAlpha + (i < weightedViews ? 1 : 0)));
                            paint.Color = new SKColor(255, 255, 255, alpha);
                            DrawTransform(canvas, sourceBitmap, width, height, transform, sampling, paint);
                        }
                    });
            }
        }
        ForceOpaqueAlpha(destination, width, height, stride);
        cancellation.ThrowIfCancellationRequested();
    }

    private static void EnsureExportCameraWorkingSetBudget(int width, int height, int stride)
    {
        checked
        {
            long backbufferBytes = (long)stride * height;
            long outputBytes = (long)width * height * 8;
            if (backbufferBytes * 5 + outputBytes > MaximumWorkingSetBytes)
            {
                throw new NotSupportedException(
                    "Export camera motion blur exceeds the bounded 384 MiB working-set budget.");
            }
        }
    }

    /// <summary>
    /// Draws one camera view of source into destination with the given sampling; every caller
    /// except the low-memory fallback passes Catmull-Rom.
    /// </summary>
    private static unsafe void RenderTransformedFrame(
        byte[] destination,
        byte[] source,
        int width,
        int height,
        int stride,
        RecordingZoomTransform transform,
        SKSamplingOptions sampling,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        fixed (byte* sourceAddress = source)
        {
            var sourceInfo = new SKImageInfo(
                width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
            using var sourceBitmap = new SKBitmap();
            if (!sourceBitmap.InstallPixels(sourceInfo, (nint)sourceAddress, stride))
            {
                throw new InvalidOperationException(
                    "Could not map the decoded frame for smart zoom rendering.");
            }
            SkiaGpu.Draw(
                destination,
                width,
                height,
                stride,
                SKAlphaType.Unpremul,
                loadExisting: false,
                draw: canvas =>
                {
                    using var paint = new SKPaint { IsAntialias = true };
                    DrawTransform(
                        canvas, sourceBitmap, width, height, transform,
                        sampling, paint);
                });
        }
        cancellation.ThrowIfCancellationRequested();
    }

    private static void DrawTransform(
        SKCanvas canvas,
        SKBitmap sourceBitmap,
        int width,
        int height,
        RecordingZoomTransform transform,
        SKSamplingOptions sampling,
        SKPaint paint)
    {
        // The source-space zoom rectangle is stretched over the full output frame, so scale 2
        // shows the middle half of each axis.
        canvas.DrawBitmap(
            sourceBitmap,
            ZoomSourceRect(width, height, transform),
            new SKRect(0, 0, width, height),
            sampling,
            paint);
    }

    /// <summary>
    /// Returns the source rectangle a view shows: centre ± half frame / scale. For 1920×1080, scale
    /// 2 and centre (960, 540) it is 480, 270 to 1440, 810; a scale below 1 or an off-centre view
    /// puts edges outside the frame.
    /// </summary>
    internal static SKRect ZoomSourceRect(int width, int height, RecordingZoomTransform transform)
    {
        double halfWidth = width / (2.0 * transform.Scale);
        double halfHeight = height / (2.0 * transform.Scale);
        return new SKRect(
            (float)(transform.CenterX - halfWidth),
            (float)(transform.CenterY - halfHeight),
            (float)(transform.CenterX + halfWidth),
            (float)(transform.CenterY + halfHeight));
    }

    private static RecordingZoomTransform[] CreateCameraTransforms(
        long timestamp100Nanoseconds,
        long frameDuration100Nanoseconds,
        RecordingTemporalMotionBlurSettings settings,
        RecordingZoomTransformEvaluator zoomEvaluator,
        int sampleCount,
        bool centeredShutter)
    {
        // Views sit at the midpoints of equal slices of the shutter: a centred 600-tick shutter at
        // t with 6 views samples t − 250, t − 150, …, t + 250, and a trailing one samples t − 550
        // through t − 50.
        double duration = Math.Max(1.0, settings.ShutterWindow100Nanoseconds(frameDuration100Nanoseconds));
        double start = centeredShutter
            ? timestamp100Nanoseconds - duration / 2.0
            : timestamp100Nanoseconds - duration;
        // A sample count below 1 still yields one view.
        var transforms = new RecordingZoomTransform[Math.Max(1, sampleCount)];
        for (int i = 0; i < transforms.Length; i++)
        {
            double sampleAt = start + duration * ((i + 0.5) / transforms.Length);
            long sampleTimestamp = Math.Max(
                0,
                checked((long)Math.Round(sampleAt, MidpointRounding.AwayFromZero)));
            transforms[i] = zoomEvaluator.Evaluate(
                zoomEvaluator.ClampSampleTimestamp(timestamp100Nanoseconds, sampleTimestamp));
        }
        return transforms;
    }

    /// <summary>
    /// Largest displacement among the four frame corners between two views, in source pixels times
    /// the mean scale, giving output pixels; a 2-source-pixel pan at scale 2 measures 4. Because
    /// the displacement is affine in position, no interior point moves further than the worst
    /// corner.
    /// </summary>
    private static double MeasureCameraTravelPixels(
        RecordingZoomTransform first,
        RecordingZoomTransform second,
        int width,
        int height)
    {
        double referenceScale = (first.Scale + second.Scale) / 2.0;
        double maximum = 0;
        ReadOnlySpan<(double X, double Y)> corners =
        [
            (0, 0),
            (width, 0),
            (0, height),
            (width, height),
        ];
        foreach ((double x, double y) in corners)
        {
            double firstSourceX = first.CenterX + (x - width / 2.0) / first.Scale;
            double firstSourceY = first.CenterY + (y - height / 2.0) / first.Scale;
            double secondSourceX = second.CenterX + (x - width / 2.0) / second.Scale;
            double secondSourceY = second.CenterY + (y - height / 2.0) / second.Scale;
            maximum = Math.Max(
                maximum,
                Math.Sqrt(
                    (firstSourceX - secondSourceX) * (firstSourceX - secondSourceX) +
                    (firstSourceY - secondSourceY) * (firstSourceY - secondSourceY)) *
                referenceScale);
        }
        return maximum;
    }

    /// <summary>
    /// Steady-camera detector over the centred shutter: five views across the
    /// shutter, and the camera counts as steady while their accumulated corner
    /// travel stays within one pixel. Returns the transform at the timestamp, or
    /// null when the camera moves.
    /// </summary>
    public static RecordingZoomTransform? ResolveSteadyCameraView(
        RecordingZoomTransformEvaluator zoomEvaluator,
        long timestamp100Nanoseconds,
        long frameDuration100Nanoseconds,
        RecordingTemporalMotionBlurSettings settings,
        int width,
        int height)
    {
        // The centred window is widened to whole ticks with floor and ceiling; the checked context
        // makes an out-of-range cast throw instead of wrapping.
        double duration = Math.Max(
            1.0,
            settings.Normalize().ShutterWindow100Nanoseconds(
                Math.Max(1, frameDuration100Nanoseconds)));
        return checked(ResolveSteadyCameraView(
            zoomEvaluator,
            timestamp100Nanoseconds,
            shutterStart100Nanoseconds: (long)Math.Floor(
                timestamp100Nanoseconds - duration / 2.0),
            shutterEnd100Nanoseconds: (long)Math.Ceiling(
                timestamp100Nanoseconds + duration / 2.0),
            width,
            height));
    }

    public static RecordingZoomTransform? ResolveSteadyCameraView(
        RecordingZoomTransformEvaluator zoomEvaluator,
        long timestamp100Nanoseconds,
        long shutterStart100Nanoseconds,
        long shutterEnd100Nanoseconds,
        int width,
        int height)
    {
        ArgumentNullException.ThrowIfNull(zoomEvaluator);
        RecordingZoomTransform? reference = null;
        double maximumPixelTravel = 0;
        // Five probes at 0, ¼, ½, ¾ and 1 of the window include both ends; integer division places
        // a 10-tick window's probes at 0, 2, 5, 7 and 10 ticks.
        for (int i = 0; i < 5; i++)
        {
            long sampleTimestamp = shutterStart100Nanoseconds +
                (shutterEnd100Nanoseconds - shutterStart100Nanoseconds) * i / 4L;
            RecordingZoomTransform sampled = zoomEvaluator.Evaluate(
                zoomEvaluator.ClampSampleTimestamp(
                    timestamp100Nanoseconds,
                    Math.Max(0, sampleTimestamp)));
            if (reference is { } first)
            {
                // Travel adds up segment by segment, so slow drift across the whole shutter
                // counts, not just the largest single step.
                maximumPixelTravel += MeasureCameraTravelPixels(first, sampled, width, height);
                // Once the accumulated travel exceeds a source pixel the
                // camera is moving within this shutter.
                if (maximumPixelTravel > SteadyCameraTravelPixels)
                {
                    return null;
                }
            }
            reference = sampled;
        }
        // The returned view is evaluated at the timestamp itself, without ClampSampleTimestamp,
        // unlike the probes.
        return zoomEvaluator.Evaluate(timestamp100Nanoseconds);
    }

    /// <summary>
    /// The weight shape always comes from the Cinematic256 preset with only Film taken from the
    /// caller, so other settings do not change it. Weights are evaluated at slice midpoints and
    /// divided by their total, so they sum to 1 up to float rounding.
    /// </summary>
    internal static float[] ResolveShutterWeights(int sampleCount, bool film = false)
    {
        // Normalize the analytic shutter model once per planned sample
        // count, preserving an equal-energy average at every clock position.
        var weights = new float[Math.Max(1, sampleCount)];
        double total = 0;
        var analytic = new double[weights.Length];
        RecordingTemporalMotionBlurSettings analyticSettings =
            RecordingTemporalMotionBlurSettings.Cinematic256 with { Film = film };
        for (int i = 0; i < analytic.Length; i++)
        {
            analytic[i] = analyticSettings.ShutterWeight((i + 0.5) / analytic.Length);
            total += analytic[i];
        }
        for (int i = 0; i < analytic.Length; i++)
        {
            weights[i] = (float)(analytic[i] / total);
        }
        return weights;
    }

    private static int ResolveCinematicIntegratedSampleCount(int width, int height)
    {
        checked
        {
            long pixels = (long)width * height;
            return (int)Math.Clamp(
                CinematicIntegratedSamplePixels / Math.Max(1L, pixels),
                MinimumCinematicIntegratedSamples,
                MaximumCinematicIntegratedSamples);
        }
    }

    /// <summary>
    /// One backbuffer per source frame (at least one), four more and an 8-byte-per-pixel output
    /// must fit: at 3840×2160 with 6 frames that is 10 × 33,177,600 + 66,355,200 = 398,131,200
    /// bytes, just under the limit, while 7 frames fail.
    /// </summary>
    private static void EnsureCinematicWorkingSetBudget(int width, int height, int stride, int sourceFrameCount)
    {
        checked
        {
            long backbufferBytes = (long)stride * height;
            long outputBytes = (long)width * height * 8;
            if (backbufferBytes * (Math.Max(1, sourceFrameCount) + 4L) + outputBytes > MaximumWorkingSetBytes)
            {
                throw new NotSupportedException(
                    "Cinematic temporal supersampling exceeds the bounded 384 MiB working-set budget.");
            }
        }
    }

    /// <summary>
    /// Unlike ValidateBuffers, this check does not apply the three-frame budget; the Cinematic
    /// callers run their own budget check next.
    /// </summary>
    private static void ValidateDestinationBuffer(byte[] destination, int width, int height, int stride)
    {
        if (width <= 0 || height <= 0 || stride < checked(width * 4))
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }
        long length = checked((long)stride * height);
        if (destination.Length < length)
        {
            throw new ArgumentException(
                "Temporal supersampling output is smaller than the declared BGRA frame.",
                nameof(destination));
        }
    }

    /// <summary>
    /// Same size checks for one source and one destination, again without the three-frame budget.
    /// </summary>
    private static void ValidateLowMemoryBuffers(byte[] destination, byte[] source, int width, int height, int stride)
    {
        if (width <= 0 || height <= 0 || stride < checked(width * 4))
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }
        long length = checked((long)stride * height);
        if (destination.Length < length || source.Length < length)
        {
            throw new ArgumentException("Cinematic fallback buffers are smaller than the declared BGRA frame.");
        }
    }

    private static void RenderCinematicSamplePlan(
        SKCanvas canvas,
        CinematicSourceBitmapCache sourceCache,
        IReadOnlyList<RecordingCinematicSamplePlanItem> samplePlan,
        int width,
        int height,
        SKSamplingOptions sampling,
        SKPaint paint,
        CancellationToken cancellation)
    {
        // When every sample shares one camera transform, collapse the
        // plan into per-source weights instead of drawing two
        // source frames for each shutter sample.
        RecordingZoomTransform firstTransform = samplePlan[0].Transform;
        if (samplePlan.All(sample => AreEquivalent(firstTransform, sample.Transform)))
        {
            // The shared transform is the first sample's, identity or not; each source frame is
            // then drawn once with its total weight instead of twice per sample.
            var sourceWeights = new float[sourceCache.Count];
            for (int sampleIndex = 0; sampleIndex < samplePlan.Count; sampleIndex++)
            {
                RecordingCinematicSamplePlanItem sample = samplePlan[sampleIndex];
                // Indices are not range-checked here; a plan index outside the cache throws
                // IndexOutOfRangeException from the array.
                sourceWeights[sample.PreviousSourceIndex] += sample.PreviousWeight;
                sourceWeights[sample.CurrentSourceIndex] += sample.CurrentWeight;
            }

            for (int sourceIndex = 0; sourceIndex < sourceWeights.Length; sourceIndex++)
            {
                cancellation.ThrowIfCancellationRequested();
                DrawCinematicSourceContribution(
                    canvas,
                    sourceCache[sourceIndex],
                    width,
                    height,
                    firstTransform,
                    sampling,
                    paint,
                    sourceWeights[sourceIndex]);
            }
            return;
        }

        // Draw per sample when camera transforms actually differ. Source-frame
        // weights remain normalized per sample, while the high-precision
        // framebuffer provides the linear accumulation across shutter positions.
        for (int sampleIndex = 0; sampleIndex < samplePlan.Count; sampleIndex++)
        {
            cancellation.ThrowIfCancellationRequested();
            RecordingCinematicSamplePlanItem sample = samplePlan[sampleIndex];
            DrawCinematicSourceContribution(
                canvas,
                sourceCache[sample.PreviousSourceIndex],
                width,
                height,
                sample.Transform,
                sampling,
                paint,
                sample.PreviousWeight);
            DrawCinematicSourceContribution(
                canvas,
                sourceCache[sample.CurrentSourceIndex],
                width,
                height,
                sample.Transform,
                sampling,
                paint,
                sample.CurrentWeight);
        }
    }

    private static RecordingCinematicSamplePlanItem[] CreateCinematicSamplePlanCore(
        IReadOnlyList<RecordingPreviewFrame> sourceFrames,
        int width,
        int height,
        long timestamp100Nanoseconds,
        long frameDuration100Nanoseconds,
        RecordingTemporalMotionBlurSettings settings,
        RecordingZoomTransformEvaluator? zoomEvaluator,
        long continuityStart100Nanoseconds,
        long continuityEnd100Nanoseconds,
        CancellationToken cancellation)
    {
        // The shutter is bounded by the continuity range, so its start does not
        // move past a gap that follows a stream pause.
        (long shutterStart, long shutterEnd) = ResolveCinematicShutterWindow(
            timestamp100Nanoseconds,
            frameDuration100Nanoseconds,
            settings,
            continuityStart100Nanoseconds,
            continuityEnd100Nanoseconds);
        // duration comes from the clipped window, so a shutter shortened by the continuity bounds
        // spreads its samples over the shorter span.
        double duration = Math.Max(1.0, shutterEnd - shutterStart);
        // The sample count scales inversely with the frame area within a fixed
        // sample-pixel budget.
        int sampleCount = ResolveCinematicIntegratedSampleCount(width, height);
        float[] weights = ResolveShutterWeights(sampleCount, settings.Film);
        var plan = new RecordingCinematicSamplePlanItem[sampleCount];
        for (int sampleIndex = 0; sampleIndex < plan.Length; sampleIndex++)
        {
            cancellation.ThrowIfCancellationRequested();
            // Sample times are slice midpoints, rounded and kept inside [start, end − 1]; a
            // 950,000 to 1,050,000 window with 64 samples places them every 1,562.5 ticks,
            // starting at 950,781.
            double dt = shutterStart + duration * ((sampleIndex + 0.5) / plan.Length);
            long sampleTimestamp = Math.Clamp(
                checked((long)Math.Round(dt, MidpointRounding.AwayFromZero)),
                shutterStart,
                shutterEnd - 1);
            ResolveCinematicSourceBracket(
                sourceFrames,
                sampleTimestamp,
                continuityStart100Nanoseconds,
                continuityEnd100Nanoseconds,
                out int previousSourceIndex,
                out int currentSourceIndex,
                out double phase);
            // Without an evaluator each sample carries the identity view: scale 1 centred on the
            // frame.
            RecordingZoomTransform transform = zoomEvaluator?.Evaluate(sampleTimestamp) ??
                new RecordingZoomTransform(1.0, width / 2.0, height / 2.0);
            // A repeated bracket gives the whole weight to one frame; otherwise the weight splits
            // by phase, so weight 0.02 at phase 0.25 puts 0.015 on previous and 0.005 on current.
            bool repeated = previousSourceIndex == currentSourceIndex;
            float sampleWeight = weights[sampleIndex];
            plan[sampleIndex] = new RecordingCinematicSamplePlanItem(
                previousSourceIndex,
                currentSourceIndex,
                repeated ? sampleWeight : sampleWeight * (float)(1.0 - phase),
                repeated ? 0f : sampleWeight * (float)phase,
                transform);
        }
        return plan;
    }

    /// <summary>
    /// Maps an arbitrary simulated-shutter sample to its previous and current
    /// source frames. Repeated capture timestamps use the same degenerate
    /// identical-frame bracket as the two-frame temporal renderer.
    /// </summary>
    private static void ResolveCinematicSourceBracket(
        IReadOnlyList<RecordingPreviewFrame> sourceFrames,
        long sampleTime100Nanoseconds,
        long continuityStart100Nanoseconds,
        long continuityEnd100Nanoseconds,
        out int previousIndex,
        out int currentIndex,
        out double phase)
    {
        // The nearest frame over the whole history is the fallback when no
        // frame lies inside the continuity range.
        int previous = -1;
        int current = -1;
        int nextCandidate = -1;
        int nearest = -1;
        long nearestDistance = long.MaxValue;
        // The scan expects frames in ascending timestamp order: it stops at the first in-range
        // frame at or after the sample, and by then current holds the last in-range frame at or
        // before it.
        for (int i = 0; i < sourceFrames.Count; i++)
        {
            RecordingPreviewFrame sourceFrame = sourceFrames[i];
            long distance = sourceFrame.Timestamp100Nanoseconds >= sampleTime100Nanoseconds
                ? sourceFrame.Timestamp100Nanoseconds - sampleTime100Nanoseconds
                : sampleTime100Nanoseconds - sourceFrame.Timestamp100Nanoseconds;
            if (distance < nearestDistance)
            {
                nearest = i;
                nearestDistance = distance;
            }
            // continuityEnd is exclusive, so a frame exactly at the end bound is left out of the
            // bracket.
            if (sourceFrame.Timestamp100Nanoseconds >= continuityStart100Nanoseconds &&
                sourceFrame.Timestamp100Nanoseconds < continuityEnd100Nanoseconds)
            {
                if (previous < 0)
                {
                    previous = i;
                }
                if (sourceFrame.Timestamp100Nanoseconds <= sampleTime100Nanoseconds)
                {
                    current = i;
                }
                if (sourceFrame.Timestamp100Nanoseconds >= sampleTime100Nanoseconds)
                {
                    nextCandidate = i;
                    break;
                }
            }
        }
        // When no frame is in range, both indices take the nearest frame over the whole history as
        // a repeated bracket with phase 0; an empty list throws.
        if (previous < 0)
        {
            if (nearest < 0)
            {
                throw new InvalidOperationException(
                    "Cinematic source history does not contain a decoded frame.");
            }
            previousIndex = nearest;
            currentIndex = nearest;
            phase = 0;
            return;
        }
        // A sample before every in-range frame uses the first one twice, a sample after them uses
        // the last one twice, and an exact timestamp match yields the same index twice.
        previousIndex = current >= 0 ? current : previous;
        currentIndex = nextCandidate >= 0 ? nextCandidate : previousIndex;
        RecordingPreviewFrame previousFrame = sourceFrames[previousIndex];
        long delta = sourceFrames[currentIndex].Timestamp100Nanoseconds -
            previousFrame.Timestamp100Nanoseconds;
        // Phase is the sample's fraction of the way from the previous frame to the current one:
        // frames at 100 and 500 with a sample at 200 give 0.25, and identical indices give 0.
        phase = delta <= 0
            ? 0
            : Math.Clamp(
                (double)(sampleTime100Nanoseconds - previousFrame.Timestamp100Nanoseconds) / delta,
                0,
                1);
    }

    private static void DrawCinematicSourceContribution(
        SKCanvas canvas,
        SKBitmap sourceBitmap,
        int width,
        int height,
        RecordingZoomTransform transform,
        SKSamplingOptions sampling,
        SKPaint paint,
        float weight)
    {
        // Zero-weight draws are skipped, such as the current share of a repeated sample, which
        // saves a full-frame draw each time.
        if (weight <= 0)
        {
            return;
        }
        // The weight travels in the paint's alpha with a white colour, so the bitmap is scaled by
        // the weight and then added by the Plus blend mode.
        paint.ColorF = new SKColorF(1, 1, 1, weight);
        DrawTransform(canvas, sourceBitmap, width, height, transform, sampling, paint);
    }

    /// <summary>
    /// Returns the views the preview would blur over, using the same trailing scaled shutter and
    /// view count as RenderCameraMotionBlur, or one view when blur is off or the camera is still,
    /// so a caller can detect a still camera from the length.
    /// </summary>
    public static RecordingZoomTransform[] ResolveRealtimePreviewCameraTransforms(
        long timestamp100Nanoseconds,
        long frameDuration100Nanoseconds,
        RecordingTemporalMotionBlurSettings settings,
        RecordingZoomTransformEvaluator zoomEvaluator,
        RecordingZoomTransform currentTransform)
    {
        ArgumentNullException.ThrowIfNull(zoomEvaluator);
        settings = settings.Normalize();
        if (!settings.Enabled)
        {
            return [currentTransform];
        }

        RecordingZoomTransform[] transforms = CreateCameraTransforms(
            timestamp100Nanoseconds,
            ScaleRealtimePreviewExposure(frameDuration100Nanoseconds, settings.SampleCount),
            settings,
            zoomEvaluator,
            ResolveRealtimePreviewCameraSampleCount(settings.SampleCount),
            centeredShutter: false);
        RecordingZoomTransform first = transforms[0];
        return transforms.All(item => AreEquivalent(first, item)) ? [first] : transforms;
    }

    public static void RenderRealtimePreviewSourceMotionBlurParallel(
        byte[] destination,
        byte[] previous,
        byte[] current,
        int width,
        int height,
        int stride,
        RecordingTemporalMotionBlurSettings settings,
        CancellationToken cancellation = default)
    {
        ValidateBuffers(destination, previous, current, width, height, stride);
        settings = settings.Normalize();
        int blendPasses = settings.Enabled
            ? ResolveRealtimePreviewBlendPasses(settings)
            : 0;
        // Bands are one per 64 rows, at least 1 and at most the processor count; 1080 rows on 8
        // processors give 8 bands of 135 rows.
        int bands = Math.Clamp(
            height / MaximumCinematicIntegratedSamples,
            1,
            Math.Max(1, Environment.ProcessorCount));
        // Each band copies and then blends only its own rows, so bands write disjoint ranges of
        // destination; cancellation is passed to Parallel.For, which then stops starting bands and
        // throws OperationCanceledException.
        Parallel.For(0, bands, new ParallelOptions { CancellationToken = cancellation }, band =>
        {
            int top = height * band / bands;
            int bottom = height * (band + 1) / bands;
            current.AsSpan(top * stride, (bottom - top) * stride)
                .CopyTo(destination.AsSpan(top * stride));
            for (int pass = 0; pass < blendPasses; pass++)
            {
                RecordingTemporalSupersamplingProcessor.ApplyRowsInPlace(
                    destination,
                    previous,
                    current,
                    width,
                    height,
                    stride,
                    top,
                    bottom,
                    settings);
            }
        });
    }

    internal static int ResolveRealtimePreviewBlendPasses(RecordingTemporalMotionBlurSettings settings) =>
        settings.SampleCount switch
        {
            >= 256 => 3,
            >= 64 => 2,
            _ => 1,
        };

    private static int ResolveRealtimePreviewCameraSampleCount(int requestedSamples) =>
        requestedSamples switch
        {
            >= 256 =>
                CinematicRealtimePreviewCameraSamples,
            >= 64 =>
                UltraRealtimePreviewCameraSamples,
            _ => HighRealtimePreviewCameraSamples,
        };

    /// <summary>
    /// A 333,333-tick frame at 256 samples gives 916,665.75, rounded to 916,666 ticks; the result
    /// is never below 1.
    /// </summary>
    private static long ScaleRealtimePreviewExposure(
        long frameDuration100Nanoseconds,
        int requestedSamples)
    {
        double exposureScale = requestedSamples switch
        {
            >= 256 => 2.75,
            >= 64 => 1.75,
            _ => 1.0,
        };
        return Math.Max(
            1,
            checked((long)Math.Round(
                Math.Max(1, frameDuration100Nanoseconds) * exposureScale,
                MidpointRounding.AwayFromZero)));
    }

    /// <summary>
    /// Scales within 1e-6 and centres within 1e-4 source pixels count as the same view; these
    /// tolerances decide when every blur path collapses to a single draw.
    /// </summary>
    private static bool AreEquivalent(RecordingZoomTransform first, RecordingZoomTransform second) =>
        Math.Abs(first.Scale - second.Scale) < 1e-6 &&
        Math.Abs(first.CenterX - second.CenterX) < 1e-4 &&
        Math.Abs(first.CenterY - second.CenterY) < 1e-4;

    /// <summary>
    /// Sets byte 3 of every BGRA pixel in each row to 255, leaving stride padding untouched.
    /// </summary>
    private static void ForceOpaqueAlpha(byte[] pixels, int width, int height, int stride)
    {
        int rowBytes = checked(width * 4);
        for (int y = 0; y < height; y++)
        {
            int rowStart = checked(y * stride);
            for (int column = rowStart + 3; column < rowStart + rowBytes; column += 4)
            {
                pixels[column] = 255;
            }
        }
    }

    private static TemporalSampleState[] CreateSampleStates(
        long previousTimestamp100Nanoseconds,
        long currentTimestamp100Nanoseconds,
        RecordingTemporalMotionBlurSettings settings,
        RecordingZoomTransformEvaluator zoomEvaluator)
    {
        // With the setting disabled, a single sample at the current timestamp
        // still renders the zoom transform.
        RecordingTemporalMotionBlurSettings normalized = settings.Enabled
            ? settings.Normalize()
            : new RecordingTemporalMotionBlurSettings(true, 1, 1);
        long frameDuration = currentTimestamp100Nanoseconds - previousTimestamp100Nanoseconds;
        // With blur enabled, samples cover a trailing shutter that ends at the current timestamp:
        // with previous 0, current 400,000, a 200,000-tick window and 4 samples, clock times are
        // 225,000, 275,000, 325,000 and 375,000 and phases 0.5625, 0.6875, 0.8125 and 0.9375.
        double duration = settings.Enabled
            ? Math.Max(1.0, normalized.ShutterWindow100Nanoseconds(frameDuration))
            : 0;
        var states = new TemporalSampleState[normalized.SampleCount];
        for (int i = 0; i < states.Length; i++)
        {
            double clockTimestamp = settings.Enabled
                ? currentTimestamp100Nanoseconds - duration + duration * ((i + 0.5) / states.Length)
                : currentTimestamp100Nanoseconds;
            // frameDuration is positive here because RenderAccumulatedFrame handles zero or
            // negative intervals first; phases are clamped to [0, 1] when the shutter reaches back
            // past previous.
            double temporalPhase = Math.Clamp(
                (clockTimestamp - previousTimestamp100Nanoseconds) / frameDuration,
                0,
                1);
            // The camera is evaluated at the rounded clock time floored at 0, without
            // ClampSampleTimestamp.
            long zoomTimestamp = checked((long)Math.Round(clockTimestamp, MidpointRounding.AwayFromZero));
            states[i] = new TemporalSampleState(
                temporalPhase,
                zoomEvaluator.Evaluate(Math.Max(0, zoomTimestamp)));
        }
        return states;
    }

    /// <summary>
    /// Interpolates one channel linearly between the two frames at one source point: phase 0
    /// returns previous and 1 returns current.
    /// </summary>
    private static double SampleTemporalLinear(
        byte[] previous,
        byte[] current,
        int width,
        int height,
        int stride,
        double x,
        double y,
        double phase,
        int channel)
    {
        double previousLinear = SampleLinear(previous, width, height, stride, x, y, channel);
        double currentLinear = SampleLinear(current, width, height, stride, x, y, channel);
        return previousLinear + (currentLinear - previousLinear) * phase;
    }

    private static double SampleLinear(
        byte[] pixels,
        int width,
        int height,
        int stride,
        double x,
        double y,
        int channel)
    {
        // Bilinear read of one channel in 16-bit linear light, converting each of the four
        // neighbouring bytes before they are mixed.
        ResolveSampleCoordinates(width, height, x, y, out int x0, out int y0, out int x1, out int y1, out double fx, out double fy);
        ushort c00 = RecordingTemporalSupersamplingProcessor.ToLinear16(pixels[checked(y0 * stride + x0 * 4 + channel)]);
        ushort c10 = RecordingTemporalSupersamplingProcessor.ToLinear16(pixels[checked(y0 * stride + x1 * 4 + channel)]);
        ushort c01 = RecordingTemporalSupersamplingProcessor.ToLinear16(pixels[checked(y1 * stride + x0 * 4 + channel)]);
        ushort c11 = RecordingTemporalSupersamplingProcessor.ToLinear16(pixels[checked(y1 * stride + x1 * 4 + channel)]);
        double top = c00 + (c10 - c00) * fx;
        double bottom = c01 + (c11 - c01) * fx;
        return top + (bottom - top) * fy;
    }

    private static void ResolveSampleCoordinates(
        int width,
        int height,
        double x,
        double y,
        out int x0,
        out int y0,
        out int x1,
        out int y1,
        out double fx,
        out double fy)
    {
        // Coordinates are clamped to the frame, so views that reach outside repeat edge pixels; at
        // the last column x1 equals x0 and fx is 0.
        x = Math.Clamp(x, 0, width - 1.0);
        y = Math.Clamp(y, 0, height - 1.0);
        x0 = (int)Math.Floor(x);
        y0 = (int)Math.Floor(y);
        x1 = Math.Min(width - 1, x0 + 1);
        y1 = Math.Min(height - 1, y0 + 1);
        fx = x - x0;
        fy = y - y0;
    }

    private static void ValidateBuffers(
        byte[] destination,
        byte[] previous,
        byte[] current,
        int width,
        int height,
        int stride)
    {
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(current);
        if (width <= 0 || height <= 0 || stride < checked(width * 4))
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }
        long length = checked((long)stride * height);
        // Every entry point that validates through this method also enforces the three-frame
        // working-set budget.
        EnsureWorkingSetBudget(stride, height);
        if (destination.Length < length || previous.Length < length || current.Length < length)
        {
            throw new ArgumentException("Temporal supersampling buffers are smaller than the declared BGRA frame.");
        }
    }

    /// <summary>
    /// Compiled on first use and shared by every export render; Lazy's default mode makes that
    /// first use thread-safe, and a compile failure is cached and rethrown on each later access.
    /// </summary>
    private static readonly Lazy<SKRuntimeEffect> CameraPathEffect = new(() =>
    {
        // For the shutter parameter u of output pixel offset d [source = view
        // center + d / view scale], evaluate the unique quadratic through the
        // three clamped views at u = 0, 0.5, 1:
        // (2u - 1)(u - 1), (-4u(u - 1)), and u(2u - 1). The tile loop supplies
        // up to 128 uniformly-spaced taps only for a large path travel.
        // Film uses a raised-cosine taper; otherwise the weight falls off
        // with the fourth power of the distance from the shutter centre.
        const string source = """
            uniform shader image;
            uniform float2 center0;
            uniform float2 center1;
            uniform float2 center2;
            uniform float inverseScale0;
            uniform float inverseScale1;
            uniform float inverseScale2;
            uniform float2 halfFrame;
            uniform float taps;
            uniform float film;

            // Where output pixel offset d samples the source at shutter time u (0..1): the quadratic through the views.
            float2 sourceAt(float2 d, float u) {
                float l0 = 2.0 * (u - 0.5) * (u - 1.0);
                float l1 = -4.0 * u * (u - 1.0);
                float l2 = 2.0 * u * (u - 0.5);
                float2 center = center0 * l0 + center1 * l1 + center2 * l2;
                float inverseScale = inverseScale0 * l0 + inverseScale1 * l1 + inverseScale2 * l2;
                return center + d * inverseScale;
            }

            half4 main(float2 xy) {
                float2 d = xy - halfFrame;
                half4 sum = half4(0);
                float total = 0.0;
                for (int i = 0; i < 128; i++) {
                    if (float(i) >= taps) { break; }
                    float u = (float(i) + 0.5) / taps;
                    float edge = abs(2.0 * u - 1.0);
                    // RecordingTemporalMotionBlurSettings.ShutterWeight: Film fades out over the outer quarters.
                    float taper = clamp(2.0 * (1.0 - edge), 0.0, 1.0);
                    float weight = film > 0.5
                        ? 0.5 - 0.5 * cos(3.14159265 * taper)
                        : 1.0 - 0.7 * edge * edge * edge * edge;
                    sum += image.eval(sourceAt(d, u)) * half(weight);
                    total += weight;
                }
                return sum / half(total);
            }
            """;
        return SKRuntimeEffect.CreateShader(source, out string errors)
            ?? throw new InvalidOperationException(
                "The camera motion blur shader does not compile: " + errors);
    });
}
