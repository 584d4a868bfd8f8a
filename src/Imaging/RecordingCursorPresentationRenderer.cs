/*
 * Builds the cursor and click-effect overlay for one output frame of a recording. Prepare finds
 * the cursor position from timestamped samples, either eased toward the next sample or averaged
 * over a spring, then pulled toward click targets, hover reactions and a loop start. It maps that
 * desktop point through the source bounds, the camera zoom and the padded content rectangle into
 * frame pixels. It returns a Frame whose paint delegate draws later, on any canvas or straight
 * into a pinned BGRA buffer. Cursor artwork is decoded once from embedded PNGs, with a vector
 * arrow drawn when an image is missing.
 */
using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Imaging;
internal static class RecordingCursorPresentationRenderer
{
    /// <summary>
    /// Durations are in 100-ns ticks, so 36 * 100_000 = 3,600,000 ticks = 0.36 s. This value is
    /// both the length of the press squash animation and the look-back limit in
    /// ResolvePointerPressState.
    /// </summary>
    private const long PointerPressDuration100Nanoseconds = 36 * 100_000;
    /// <summary>
    /// Target rings last 0.55 s. ResolveEffectDuration maps each click style to one of these
    /// durations, and DrawClickEffects stops walking back through clicks once one is older than its
    /// style's duration.
    /// </summary>
    private const long TargetDuration100Nanoseconds = 55 * 100_000;
    private const long RingDuration100Nanoseconds = 48 * 100_000;
    private const long TouchDuration100Nanoseconds = 36 * 100_000;
    private const long HaloDuration100Nanoseconds = 50 * 100_000;
    /// <summary>
    /// Spark rays last 0.42 s, the shortest of the styles apart from pointer press and touch at
    /// 0.36 s.
    /// </summary>
    private const long SparkDuration100Nanoseconds = 42 * 100_000;
    /// <summary>
    /// Caps how many click effects are painted per frame. Counting starts at the newest click and
    /// walks backward, so when more clicks are in their window the oldest ones are dropped.
    /// </summary>
    private const int MaximumSimultaneousClickEffects = 24;
    /// <summary>
    /// Reference height for the vector fallback arrow. CreateMacCursorPath's offsets are authored
    /// against 32 px and multiplied by height / 32.
    /// </summary>
    private const float BaseCursorHeightPixels = 32F;
    /// <summary>
    /// Upper clamp on the cursor scale, used in DrawCursor and for the offscreen streak stamp; the
    /// lower clamp in both places is 0.2.
    /// </summary>
    private const float MaximumCursorScale = 9F;
    private const double MediumSpringOmega = 38.0; // critically damped
    /// <summary>
    /// A smaller omega gives a longer, softer spring. ResolveDampedCursorPosition looks back 6 /
    /// omega seconds: 6 / 16 = 0.375 s for Slow, against 6 / 38 ≈ 0.158 s for every other speed.
    /// </summary>
    private const double SlowSpringOmega = 16.0;
    /// <summary>
    /// Number of past positions averaged per damped evaluation. Each tap calls
    /// ResolveCursorPosition, which runs a binary search, so per-frame cost grows linearly with
    /// this count.
    /// </summary>
    private const int SpringTaps = 24;
    /// <summary>
    /// 600,000 ticks. Speeds measured over this window convert to px/s by multiplying the distance
    /// by 10,000,000 / 600,000.
    /// </summary>
    private const long HoverSpeedWindow100Nanoseconds = 10 * 1000 * 60; // 60 ms
    private const double HoverSyncFullSpeed = 250; // px/s: fully synced below this
    private const double HoverSyncNoneSpeed = 900; // px/s: not synced above this
    /// <summary>
    /// Within 0.06 s of any click, the direct target position fully replaces the damped position.
    /// </summary>
    private const long ClickLandingHold100Nanoseconds = 6 * 100_000;
    /// <summary>
    /// Beyond the hold, the landing weight fades linearly over another 0.2 s. A click therefore
    /// affects the cursor from 0.26 s before it to 0.26 s after it.
    /// </summary>
    private const long ClickLandingFade100Nanoseconds = 20 * 100_000;
    /// <summary>
    /// Artwork authored at 128 px is drawn 66 px tall at scale 1, which is a factor of 66 / 128 ≈
    /// 0.516. Bitmap cursors use the same 66 px target against their own source size.
    /// </summary>
    private const float GlenbrookCanvasPixels = 66F;
    private const float GlenbrookArtworkPixels = 128F;

    /// <summary>
    /// Rounded arrow outline in 128-unit artwork space. Each tuple is a corner plus the arc radius
    /// used to round it. Lazy builds the path on first use and then shares the one instance with
    /// every caller.
    /// </summary>
    private static readonly Lazy<SKPath> GlenbrookArrowPath = new(() =>
    {
        (float X, float Y, float Radius)[] points =
        [
            (5.05F, 6.9F, 0.6F),
            (41.2F, 42.7F, 2F),
            (24.9F, 43.4F, 0.6F),
            (32.9F, 63.8F, 3.9F),
            (25.3F, 66.8F, 3.9F),
            (17.5F, 46.9F, 0.6F),
            (5F, 55.6F, 2F)
        ];
        // The path starts at the midpoint of the closing edge between the last and first corners.
        // Each ArcTo then runs from one edge midpoint around a corner to the next midpoint.
        // Starting on a corner would leave that corner sharp.
        using var builder = new SKPathBuilder();
        var last = points[^1];
        var first = points[0];
        builder.MoveTo((last.X + first.X) / 2F, (last.Y + first.Y) / 2F);
        for (var index = 0; index < points.Length; index++)
        {
            var point = points[index];
            // The modulo wraps the final corner back to the first, so the loop rounds all seven
            // corners and ends where it started.
            var next = points[(index + 1) % points.Length];
            // The tangent-arc form draws a line toward the corner, then an arc of the given radius
            // tangent to both edges meeting there. The midpoint argument only fixes the direction
            // of the outgoing edge.
            builder.ArcTo(
                new SKPoint(point.X, point.Y),
                new SKPoint((point.X + next.X) / 2F, (point.Y + next.Y) / 2F),
                point.Radius);
        }

        builder.Close();
        // Detach hands the finished path out of the builder; the builder itself is disposed by the
        // using.
        return builder.Detach();
    });

    /// <summary>
    /// ExecutionAndPublication makes concurrent renderers share one decoding pass. Images that
    /// cannot be found or decoded are simply absent from the dictionary.
    /// </summary>
    private static readonly Lazy<Dictionary<string, SKImage>> TahoeCursorImages = new(
        LoadTahoeCursorImages,
        LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// Static initializers run in textual order, so this array is assigned after TahoeCursorImages
    /// is created. That is still valid, because LoadTahoeCursorImages only reads the array when
    /// Value is first requested, after the type initializer has finished.
    /// </summary>
    private static readonly string[] TahoeCursorResourceNames = CreateTahoeCursorResourceNames();

    /// <summary>
    /// Snapshot source for the glass touch. When unset, the glass samples the
    /// frame bitmap beneath it.
    /// </summary>
    [ThreadStatic]
    private static Action<SKCanvas>? _glassBackdrop;

    /// <summary>
    /// The cursor resolved for one timestamp, in desktop coordinates. Velocities are desktop units
    /// per second and are only non-zero for Fast speed, where they drive the tilt.
    /// </summary>
    private readonly record struct CursorState(
        double DesktopX,
        double DesktopY,
        RecordingTimelineCursorShape Shape,
        bool IsVisible,
        double VelocityX,
        double VelocityY);

    /// <summary>
    /// Point is already in frame pixels. Scale is the press squash factor from
    /// ResolvePointerPressScale, between 0.84 and 1.04.
    /// </summary>
    private readonly record struct PointerPressState(SKPoint Point, float Scale);

    /// <summary>
    /// Holds everything needed to map a desktop point to output pixels. It is captured by value in
    /// the paint closure and passed to streak sampling, so the cursor, the click effects and the
    /// streak all use one mapping.
    /// </summary>
    private readonly record struct CoordinateContext(
        int Width,
        int Height,
        int SourceReferenceWidth,
        int SourceReferenceHeight,
        RecordingTimelineBounds SourceBounds,
        RecordingZoomTransform Camera,
        SKRect ContentRect)
    {
        /// <summary>
        /// Uniform fit factor from the source reference size to the frame. For example, a 1920×1080
        /// reference into a 1280×720 frame gives min(0.667, 0.667) = 0.667. Max(1, …) keeps a zero
        /// reference from dividing by zero.
        /// </summary>
        public double TargetScale => Math.Min(
            Width / (double)Math.Max(1, SourceReferenceWidth),
            Height / (double)Math.Max(1, SourceReferenceHeight));
    }

    /// <summary>
    /// Resolves the cursor and click-effect overlay for one output frame.
    /// Returns <see langword="null"/> when neither the cursor nor a click effect is enabled.
    /// </summary>
    public static Frame? Prepare(
        int width,
        int height,
        long timestamp100Nanoseconds,
        RecordingCursorEditSettings settings,
        IReadOnlyList<RecordingTimelineCursorSample> cursorSamples,
        IReadOnlyList<RecordingTimelineMouseButtonEvent> clickEvents,
        RecordingTimelineBounds? sourceBounds,
        RecordingZoomTransform cameraTransform,
        RecordingCanvasEditSettings canvasSettings,
        int sourceReferenceWidth,
        int sourceReferenceHeight,
        int cameraReferenceWidth,
        int cameraReferenceHeight,
        long[]? hoverReactions = null,
        RecordingCursorLoopWindow? loop = null,
        RecordingTemporalMotionBlurSettings motionBlur = default,
        int outputFrameRate = 0,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(cursorSamples);
        ArgumentNullException.ThrowIfNull(clickEvents);
        // Non-positive sizes are rejected before any work, because they would produce an empty
        // content rectangle and an unusable bitmap mapping later.
        if (width <= 0 || height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }

        // Every later read uses the normalized copy, including the reads inside the paint closure,
        // which captures this reassigned local.
        settings = settings.Normalize();
        if (!settings.IsEnabled && settings.ClickEffect is RecordingClickEffectStyle.None)
        {
            // No renderer work is recorded unless a cursor overlay or click effect is enabled.
            return null;
        }

        // Cancellation is checked here once. The click loops inside the closure check the token
        // again per click, so a token cancelled after Prepare returns can still make a later paint
        // throw.
        cancellation.ThrowIfCancellationRequested();
        var normalizedCanvas = canvasSettings.Normalize();
        var referenceWidth = Math.Max(1, sourceReferenceWidth);
        var referenceHeight = Math.Max(1, sourceReferenceHeight);
        // Same fit factor as CoordinateContext.TargetScale. It is computed here because the
        // content rectangle needs it before the context exists.
        var targetScale = Math.Min(
            width / (double)referenceWidth,
            height / (double)referenceHeight);
        // Padding and corner radius are authored in source-reference pixels and scaled by
        // targetScale into frame pixels.
        var contentRect = ResolveContentRect(width, height, normalizedCanvas, targetScale);
        // The raw reference sizes are passed here; ResolveSourceBounds applies its own Max(1, …)
        // for the fallback rectangle.
        var normalizedBounds = ResolveSourceBounds(sourceBounds, sourceReferenceWidth, sourceReferenceHeight);
        // The camera centre arrives in camera-reference pixels and is rescaled into frame pixels
        // by NormalizeCamera.
        var context = new CoordinateContext(
            width,
            height,
            referenceWidth,
            referenceHeight,
            normalizedBounds,
            NormalizeCamera(cameraTransform, width, height,
                Math.Max(1, cameraReferenceWidth), Math.Max(1, cameraReferenceHeight)),
            contentRect);
        // A single size factor shared by the cursor and every click effect, taken from the content
        // height.
        var semanticScale = ResolveSemanticScale(context);

        // Opacity comes from the idle timeline. Zero opacity skips cursor resolution entirely, but
        // click effects are still drawn later.
        var cursorOpacity = RecordingCursorIdleTimeline.GetOpacity(cursorSamples, timestamp100Nanoseconds, settings);
        var cursorState = default(CursorState);
        var cursorPoint = default(SKPoint);
        // Each condition runs only if the previous one held. The loop window is passed only when
        // LoopToStart is set. When hasCursor ends false, cursorPoint stays default but is never
        // read, because the closure checks hasCursor first.
        var hasCursor = settings.IsEnabled
                        && cursorOpacity > 0
                        && TryResolveCursor(cursorSamples,
                            timestamp100Nanoseconds,
                            settings.Speed,
                            settings.StabilizeTypingCursor,
                            hoverSync: RecordingCursorHoverSync.Weight(hoverReactions, timestamp100Nanoseconds),
                            clickEvents,
                            settings.LoopToStart ? loop : null,
                            out cursorState)
                        && cursorState.IsVisible
                        && TryMapDesktopPoint(context, cursorState.DesktopX, cursorState.DesktopY, out cursorPoint);
        // Pointer-press lookup, streak sampling and drawing are deferred into the closure and
        // rerun on every paint. The third argument is false only for the glass touch, which needs
        // the frame bitmap and cannot draw on a detached canvas.
        return new Frame(
            width,
            height,
            settings.Style != RecordingCursorStyle.GlassTouch,
            (canvas, frameBitmap) =>
            {
                // The Save here is paired with the Restore after the click effects, so the rounded
                // content clip never leaks into the caller's canvas state.
                canvas.Save();
                ClipToPresentedContent(canvas, contentRect, normalizedCanvas, context.TargetScale);
                // An active press overrides both the position and the scale of the cursor. For up
                // to 0.36 s after a press, the cursor sits at the press point instead of the
                // resolved, still-moving position.
                var pointerPress = settings.ClickEffect is RecordingClickEffectStyle.PointerPress
                    ? ResolvePointerPressState(clickEvents, timestamp100Nanoseconds, context, cancellation)
                    : null;
                if (settings.IsEnabled && hasCursor)
                {
                    var pointerPoint = pointerPress?.Point ?? cursorPoint;
                    var pressScale = pointerPress?.Scale ?? 1F;
                    var rotationDegrees = 0F;
                    // Passing pointerPress.HasValue as the pressed flag turns the streak off while
                    // a press animation is running.
                    var streak = ResolveCursorStreak(pointerPress.HasValue, cursorSamples, timestamp100Nanoseconds,
                        settings, hoverReactions, clickEvents, loop, context, motionBlur, outputFrameRate);
                    if (settings.Speed == RecordingMotionSpeed.Fast
                        && cursorState.Shape is RecordingTimelineCursorShape.Arrow
                            or RecordingTimelineCursorShape.UpArrow)
                    {
                        // A travelling arrow leans into its own motion, then settles when the
                        // cursor rests; the sign follows the dominant axis of the heading.
                        var dominant = Math.Abs(cursorState.VelocityX) >= Math.Abs(cursorState.VelocityY)
                            ? cursorState.VelocityX
                            : cursorState.VelocityY;
                        var speed = Math.Sqrt(cursorState.VelocityX * cursorState.VelocityX
                                              + cursorState.VelocityY * cursorState.VelocityY);
                        // Worked example: 850 units/s gives 850 / 1700 * 11 = 5.5°. At 1700 or
                        // faster the tilt saturates at 11°. Moving mostly left makes the dominant
                        // velocity negative, so the tilt is negative.
                        rotationDegrees = Math.Sign(dominant) * Math.Clamp((float)(speed / 1700 * 11), 0, 11);
                    }
                    // Example: content 1080 px tall gives semantic scale 1. With SizePercent 150
                    // and a press scale of 0.84, the cursor scale is 1 * 1.5 * 0.84 = 1.26.
                    var cursorScale = semanticScale * settings.SizePercent / 100F * pressScale;
                    DrawPointer(
                        canvas,
                        frameBitmap,
                        new SKSizeI(width, height),
                        pointerPoint,
                        streak,
                        rotationDegrees,
                        settings.Style,
                        cursorState.Shape,
                        timestamp100Nanoseconds,
                        cursorScale,
                        cursorOpacity,
                        motionBlur.Film);
                }

                // Click effects are drawn after the cursor, so they sit on top of it. The last
                // argument asks for a pulse in place of the pointer press whenever no cursor was
                // drawn.
                DrawClickEffects(
                    canvas,
                    clickEvents,
                    timestamp100Nanoseconds,
                    settings.ClickEffect,
                    context,
                    semanticScale,
                    !settings.IsEnabled || !hasCursor,
                    cancellation);
                canvas.Restore();
            });
    }

    /// <summary>
    /// Maps normalized source coordinates through the same content rectangle, camera,
    /// and cursor coordinate path that the rendered overlay uses.
    /// </summary>
    public static bool TryMapDesktopToFrameFraction(
        double desktopX,
        double desktopY,
        RecordingTimelineBounds? sourceBounds,
        RecordingZoomTransform cameraTransform,
        RecordingCanvasEditSettings canvasSettings,
        int sourceWidth,
        int sourceHeight,
        out double fractionX,
        out double fractionY)
    {
        // The output frame is the source itself, so the reference and frame sizes coincide. A
        // targetScale of 1 means padding applies in plain source pixels.
        var frameWidth = Math.Max(1, sourceWidth);
        var frameHeight = Math.Max(1, sourceHeight);
        var context = new CoordinateContext(
            frameWidth,
            frameHeight,
            frameWidth,
            frameHeight,
            ResolveSourceBounds(sourceBounds, frameWidth, frameHeight),
            NormalizeCamera(cameraTransform, frameWidth, frameHeight, frameWidth, frameHeight),
            ResolveContentRect(frameWidth, frameHeight, canvasSettings.Normalize(), targetScale: 1));
        // A point outside the source bounds leaves point at (0, 0), so both fractions come back as
        // 0 with a false result. Callers must check the return value.
        var mapped = TryMapDesktopPoint(context, desktopX, desktopY, out var point);
        fractionX = point.X / frameWidth;
        fractionY = point.Y / frameHeight;
        return mapped;
    }

    /// <summary>
    /// Publishes the source, content rectangle, rounded-corner geometry, and camera
    /// applied to recorded pixels. The recording preview therefore mirrors the same
    /// frame without reimplementing a parallel output-layout solution.
    /// </summary>
    public static RecordingOverlayFrameMapping ResolveOverlayFrameMapping(
        int width,
        int height,
        RecordingTimelineBounds? sourceBounds,
        RecordingZoomTransform cameraTransform,
        RecordingCanvasEditSettings canvasSettings,
        int sourceReferenceWidth,
        int sourceReferenceHeight,
        int cameraReferenceWidth,
        int cameraReferenceHeight)
    {
        // Repeats Prepare's layout steps with the same inputs, so the published mapping matches
        // the pixels the overlay draws on.
        var normalizedCanvas = canvasSettings.Normalize();
        var referenceWidth = Math.Max(1, sourceReferenceWidth);
        var referenceHeight = Math.Max(1, sourceReferenceHeight);
        var targetScale = Math.Min(
            width / (double)referenceWidth,
            height / (double)referenceHeight);
        var contentRect = ResolveContentRect(width, height, normalizedCanvas, targetScale);
        var context = new CoordinateContext(
            width,
            height,
            referenceWidth,
            referenceHeight,
            ResolveSourceBounds(sourceBounds, sourceReferenceWidth, sourceReferenceHeight),
            NormalizeCamera(cameraTransform, width, height,
                Math.Max(1, cameraReferenceWidth), Math.Max(1, cameraReferenceHeight)),
            contentRect);
        // Same radius rule as ClipToPresentedContent: the radius is scaled by targetScale and
        // capped at half the shorter side, so opposite corners cannot overlap. Example: 24 at
        // scale 0.5 gives 12.
        var radius = Math.Min(
            (float)(normalizedCanvas.CornerRadiusPixels * Math.Max(0, targetScale)),
            Math.Min(contentRect.Width, contentRect.Height) / 2F);
        // The delegate calls MapDesktopPoint without the bounds test, so points outside the source
        // bounds still map, to positions outside the content rectangle.
        return new RecordingOverlayFrameMapping(
            contentRect,
            Math.Max(0, radius),
            context.SourceBounds,
            (x, y) => MapDesktopPoint(context, x, y));
    }

    private static SKRect ResolveContentRect(
        int width,
        int height,
        RecordingCanvasEditSettings canvasSettings,
        double targetScale)
    {
        // Integer division caps padding at a third of the shorter side. A 1280×720 frame allows at
        // most 240 px, so at least a third of each dimension remains.
        var maximumPadding = Math.Max(0, Math.Min(width, height) / 3);
        // Example: PaddingPixels 48 at targetScale 0.667 gives 32.0, which rounds to 32. A
        // negative targetScale is treated as 0 and gives no padding.
        var padding = Math.Clamp(
            (int)Math.Round(canvasSettings.PaddingPixels * Math.Max(0, targetScale), MidpointRounding.AwayFromZero),
            0,
            maximumPadding);
        // Max(padding + 1, …) keeps the rectangle at least one pixel wide and tall, even when
        // padding reaches the middle of a tiny frame.
        return new SKRect(padding, padding, Math.Max(padding + 1, width - padding), Math.Max(padding + 1, height - padding));
    }

    /// <summary>
    /// Absent or invalid bounds fall back to the whole reference area, starting at the origin, with
    /// sides of at least 1.
    /// </summary>
    private static RecordingTimelineBounds ResolveSourceBounds(
        RecordingTimelineBounds? sourceBounds,
        int sourceReferenceWidth,
        int sourceReferenceHeight) =>
        sourceBounds is { IsValid: true } bounds
            ? bounds
            : new RecordingTimelineBounds(0, 0, Math.Max(1, sourceReferenceWidth), Math.Max(1, sourceReferenceHeight));

    private static RecordingZoomTransform NormalizeCamera(
        RecordingZoomTransform cameraTransform,
        int width,
        int height,
        int cameraReferenceWidth,
        int cameraReferenceHeight)
    {
        // Zoom is clamped to 1–4, and a non-finite scale means no zoom. Example: a CenterX of 960
        // on a 1920-wide camera reference into a 1280-wide frame becomes 640. A non-finite centre
        // falls back to the frame middle.
        var scale = double.IsFinite(cameraTransform.Scale) ? Math.Clamp(cameraTransform.Scale, 1, 4) : 1;
        var centerX = double.IsFinite(cameraTransform.CenterX)
            ? cameraTransform.CenterX * width / cameraReferenceWidth
            : width / 2D;
        var centerY = double.IsFinite(cameraTransform.CenterY)
            ? cameraTransform.CenterY * height / cameraReferenceHeight
            : height / 2D;
        return new RecordingZoomTransform(scale, centerX, centerY);
    }

    /// <summary>
    /// Resolves one uniform size scale from the presented content height, so every
    /// cursor style and click effect scales the same way with the output size.
    /// </summary>
    private static float ResolveSemanticScale(CoordinateContext context) =>
        Math.Clamp(context.ContentRect.Height / 1080F, 0.5F, 4F);

    private static void ClipToPresentedContent(
        SKCanvas canvas,
        SKRect contentRect,
        RecordingCanvasEditSettings canvasSettings,
        double targetScale)
    {
        var radius = Math.Min(
            (float)(canvasSettings.CornerRadiusPixels * Math.Max(0, targetScale)),
            Math.Min(contentRect.Width, contentRect.Height) / 2);
        // A non-positive radius, from no rounding or a zero target scale, uses a plain antialiased
        // rectangle clip.
        if (radius <= 0)
        {
            canvas.ClipRect(contentRect, antialias: true);
            return;
        }

        using var roundedRect = new SKRoundRect(contentRect, radius, radius);
        canvas.ClipRoundRect(roundedRect, antialias: true);
    }

    private static bool TryResolveCursor(
        IReadOnlyList<RecordingTimelineCursorSample> samples,
        long timestamp,
        RecordingMotionSpeed speed,
        bool stabilizeTyping,
        double hoverSync,
        IReadOnlyList<RecordingTimelineMouseButtonEvent> clickEvents,
        RecordingCursorLoopWindow? loop,
        out CursorState state)
    {
        state = default;
        // With no samples, or a timestamp before the first sample, there is no cursor yet. This
        // guard also keeps FindLastAtOrBefore from returning -1 and being used as an index below.
        if (samples.Count == 0 || timestamp < samples[0].ActiveTime100Nanoseconds)
        {
            return false;
        }

        var index = FindLastAtOrBefore(samples, timestamp);
        // Visibility and shape come from the latest sample at or before the timestamp. They are
        // not interpolated, so the shape changes exactly at the sample time.
        var present = RecordingCursorIdleTimeline.Presented(samples, index);
        // Typing stabilization only replaces a hidden arrow sample. Other hidden shapes stay
        // hidden.
        if (stabilizeTyping && !present.IsVisible && present.Shape is RecordingTimelineCursorShape.Arrow)
        {
            present = RecordingCursorIdleTimeline.StabilizeHiddenSample(samples, index);
        }

        var evaluationTimestamp = Math.Max(samples[0].ActiveTime100Nanoseconds, timestamp);
        double desktopX, desktopY;
        // Fast uses the short direct ease toward the next sample. Slow, Medium and any other speed
        // use the spring average, which trails the path.
        if (speed is RecordingMotionSpeed.Fast)
        {
            ResolveCursorPosition(samples, evaluationTimestamp, speed, out desktopX, out desktopY);
        }
        else
        {
            ResolveDampedCursorPosition(samples, evaluationTimestamp, speed, out desktopX, out desktopY);
            // The damped ease only approaches its target, so a click could land before
            // the arrow reached it. Blend in the direct position over a short window
            // around every click so the cursor finishes exactly on the target.
            var landing = ClickLandingWeight(clickEvents, timestamp);
            if (landing > 0)
            {
                // Example: a landing weight of 0.5 moves the cursor halfway from the damped
                // position to the direct one; a weight of 1 snaps it onto the direct one.
                ResolveCursorPosition(samples, evaluationTimestamp, speed, out var targetX, out var targetY);
                desktopX += (targetX - desktopX) * landing;
                desktopY += (targetY - desktopY) * landing;
            }
        }

        // Velocity is only measured for Fast. Other speeds keep zero velocity, which matches
        // Prepare's tilt being Fast-only.
        double velocityX = 0, velocityY = 0;
        if (speed is RecordingMotionSpeed.Fast)
        {
            // Finite difference over 40 ms.
            ResolveCursorPosition(samples, evaluationTimestamp - TimeSpan.FromMilliseconds(40).Ticks,
                speed, out var previousX, out var previousY);
            // TimeSpan ticks are also 100 ns, matching the sample timestamps. Example: moving 40
            // units in those 40 ms gives 40 / 0.04 = 1000 units/s.
            velocityX = (desktopX - previousX) / 0.04;
            velocityY = (desktopY - previousY) / 0.04;
        }

        // Hover sync only applies to a visible cursor. A hidden sample keeps its damped position
        // unchanged.
        if (hoverSync > 0 && present.IsVisible)
        {
            // Measure the recent pointer speed over a fixed window.
            ResolveCursorPosition(samples, evaluationTimestamp, speed, out var nowX, out var nowY);
            ResolveCursorPosition(samples, evaluationTimestamp - HoverSpeedWindow100Nanoseconds,
                speed, out var earlierX, out var earlierY);
            // Example: 15 units over the 60 ms window gives 15 * 10,000,000 / 600,000 = 250 px/s,
            // exactly the full-sync threshold.
            var pixelsPerSecond = Math.Sqrt((nowX - earlierX) * (nowX - earlierX)
                                            + (nowY - earlierY) * (nowY - earlierY))
                                  * 10_000_000 / HoverSpeedWindow100Nanoseconds;
            // Smoothstep between the two speeds: slow movement syncs fully,
            // fast movement not at all.
            var headroom = 1 - Math.Clamp(
                (pixelsPerSecond - HoverSyncFullSpeed) / (HoverSyncNoneSpeed - HoverSyncFullSpeed), 0, 1);
            // Headroom is 1 at or below 250 px/s and 0 at or above 900. At 575 px/s the headroom
            // is 0.5, the smoothstep gives 0.5, and the sync is hoverSync * 0.5. Sync pulls the
            // position toward the direct, undamped one.
            var sync = hoverSync * headroom * headroom * (3 - 2 * headroom);
            desktopX += (nowX - desktopX) * sync;
            desktopY += (nowY - desktopY) * sync;
            // Velocity is scaled by the raw hover weight rather than the speed-shaped sync, so a
            // full hover reaction removes the tilt at any speed.
            velocityX *= 1 - hoverSync;
            velocityY *= 1 - hoverSync;
        }

        // Inside the loop window the cursor eases back toward where it stood at the window start.
        // At progress 1 it sits exactly there, so the loop joins seamlessly.
        if (loop is { } window && window.Contains(timestamp, out var progress))
        {
            // The start position always uses the spring average, even for Fast, where the medium
            // omega applies. The timestamp is clamped so it never precedes the first sample.
            ResolveDampedCursorPosition(samples,
                Math.Max(samples[0].ActiveTime100Nanoseconds, window.Start100Nanoseconds),
                speed, out var startX, out var startY);
            // Smoothstep weighting: progress 0.25 gives 0.15625, so the return starts gently and
            // finishes gently.
            var weight = progress * progress * (3 - 2 * progress);
            desktopX += (startX - desktopX) * weight;
            desktopY += (startY - desktopY) * weight;
            if (!present.IsVisible)
            {
                // A hidden cursor is forced visible as an arrow during the loop, so it can be seen
                // travelling back to the start.
                present = present with { IsVisible = true, Shape = RecordingTimelineCursorShape.Arrow };
            }
        }

        state = new CursorState(desktopX, desktopY, present.Shape, present.IsVisible, velocityX, velocityY);
        return true;
    }

    private static void ResolveCursorPosition(
        IReadOnlyList<RecordingTimelineCursorSample> samples,
        long timestamp,
        RecordingMotionSpeed speed,
        out double desktopX,
        out double desktopY)
    {
        // The caller must pass a non-empty list, since samples[0] is read here. Clamping to the
        // first sample time keeps the index from being -1.
        var evaluationTimestamp = Math.Max(samples[0].ActiveTime100Nanoseconds, timestamp);
        var index = FindLastAtOrBefore(samples, evaluationTimestamp);
        var previous = samples[index];
        desktopX = previous.DesktopX;
        desktopY = previous.DesktopY;

        // At the last sample there is nothing to approach, so the cursor holds that sample's
        // position.
        if (index + 1 < samples.Count)
        {
            var next = samples[index + 1];
            // The length of the approach before each sample: 320 ms for Slow, 150 ms for Fast and
            // 220 ms otherwise.
            var duration = speed switch
            {
                RecordingMotionSpeed.Slow => TimeSpan.FromMilliseconds(320).Ticks,
                RecordingMotionSpeed.Fast => TimeSpan.FromMilliseconds(150).Ticks,
                _ => TimeSpan.FromMilliseconds(220).Ticks
            };
            // Motion happens only in the final `duration` before the next sample, and arrives
            // exactly at its time. Example: samples at 0 s and 1 s at Medium speed hold until 0.78
            // s, then move linearly. A gap shorter than the duration starts moving from the
            // previous sample.
            var leadingStart = Math.Max(previous.ActiveTime100Nanoseconds, next.ActiveTime100Nanoseconds - duration);
            var span = next.ActiveTime100Nanoseconds - leadingStart;
            if (span > 0 && evaluationTimestamp > leadingStart)
            {
                // Continuing the example, 0.89 s gives (0.89 − 0.78) / 0.22 = 0.5, halfway between
                // the two positions.
                var progress = Math.Clamp((double)(evaluationTimestamp - leadingStart) / span, 0, 1);
                desktopX = Lerp(previous.DesktopX, next.DesktopX, progress);
                desktopY = Lerp(previous.DesktopY, next.DesktopY, progress);
            }
        }
    }

    /// <summary>
    /// A travelling mouse does not visually arrive the instant the captured button
    /// state says it did. This settling curve gives the arrow the weight users expect:
    /// fast starts, smooth deceleration, and a small lingering approach to the target.
    /// The position is obtained by averaging the same source path over a critically
    /// damped spring's impulse response, so every frame receives the full eased
    /// movement regardless of where its timestamp lands between cursor samples.
    /// </summary>
    private static void ResolveDampedCursorPosition(
        IReadOnlyList<RecordingTimelineCursorSample> samples,
        long timestamp,
        RecordingMotionSpeed speed,
        out double desktopX,
        out double desktopY)
    {
        // Every speed other than Slow uses the medium omega, including Fast when the loop start is
        // resolved.
        var omega = speed is RecordingMotionSpeed.Slow ? SlowSpringOmega : MediumSpringOmega;
        var maximumAge = 6.0 / omega;
        double accumulatedX = 0, accumulatedY = 0, accumulatedWeight = 0;
        for (var tap = 0; tap < SpringTaps; tap++)
        {
            // Taps sit at the midpoints of equal slices of [0, 6/ω]. The weight t·e^(−ωt) is a
            // critically damped impulse response and peaks at 1/ω. For ω = 38 the taps are about
            // 6.6 ms apart and the peak falls near 26 ms.
            var age = (tap + 0.5) * maximumAge / SpringTaps;
            var density = age * Math.Exp(-omega * age);
            // Converts seconds to 100-ns ticks; each tap looks further into the past.
            var tappedTimestamp = timestamp - (long)(age * 10_000_000);
            ResolveCursorPosition(samples, tappedTimestamp, speed, out var x, out var y);
            accumulatedX += x * density;
            accumulatedY += y * density;
            accumulatedWeight += density;
        }

        // Every density is positive, so accumulatedWeight is never zero. Normalizing by it keeps a
        // cursor at rest exactly in place.
        desktopX = accumulatedX / accumulatedWeight;
        desktopY = accumulatedY / accumulatedWeight;
    }

    /// <summary>
    /// Full weight while a click is within the hold window of the timestamp, fading
    /// linearly to zero over the fade window beyond it.
    /// </summary>
    private static double ClickLandingWeight(
        IReadOnlyList<RecordingTimelineMouseButtonEvent> clicks,
        long timestamp)
    {
        if (clicks.Count == 0)
        {
            return 0;
        }

        // A click up to 0.26 s after the timestamp still counts, so the search starts at the last
        // click at or before timestamp + 0.26 s and walks backward.
        var last = FindLastAtOrBefore(clicks, timestamp + ClickLandingHold100Nanoseconds + ClickLandingFade100Nanoseconds);
        var nearest = long.MaxValue;
        // Both press and release events count here, not only presses. With no click in range the
        // loop never runs and nearest stays at long.MaxValue, which yields a weight of 0.
        for (var index = last; index >= 0; index--)
        {
            var distance = Math.Abs(clicks[index].ActiveTime100Nanoseconds - timestamp);
            if (clicks[index].ActiveTime100Nanoseconds
                < timestamp - ClickLandingHold100Nanoseconds - ClickLandingFade100Nanoseconds)
            {
                break;
            }

            nearest = Math.Min(nearest, distance);
        }

        // Example: the nearest click is 0.1 s away (1,000,000 ticks). Then fade = (1,000,000 −
        // 600,000) / 2,000,000 = 0.2, and the weight is 0.8.
        if (nearest <= ClickLandingHold100Nanoseconds)
        {
            return 1;
        }

        var fade = (nearest - ClickLandingHold100Nanoseconds) / (double)ClickLandingFade100Nanoseconds;
        return fade >= 1 ? 0 : 1 - fade;
    }

    private static int FindLastAtOrBefore(
        IReadOnlyList<RecordingTimelineCursorSample> samples,
        long timestamp100Nanoseconds)
    {
        // Binary search for the last element whose time is at or before the given time. It
        // requires the list sorted by ActiveTime. An empty list, or one where every entry is
        // later, gives -1. Among equal times it returns the last one.
        var low = 0;
        var high = samples.Count - 1;
        var result = -1;
        while (low <= high)
        {
            // Halving the difference avoids overflow that (low + high) / 2 could hit.
            var middle = low + ((high - low) >> 1);
            if (samples[middle].ActiveTime100Nanoseconds <= timestamp100Nanoseconds)
            {
                result = middle;
                low = middle + 1;
            }
            else
            {
                high = middle - 1;
            }
        }

        return result;
    }

    private static int FindLastAtOrBefore(
        IReadOnlyList<RecordingTimelineMouseButtonEvent> events,
        long timestamp100Nanoseconds)
    {
        // Same contract as the sample overload, applied to button events; it also requires
        // ascending ActiveTime order.
        var low = 0;
        var high = events.Count - 1;
        var result = -1;
        while (low <= high)
        {
            var middle = low + ((high - low) >> 1);
            if (events[middle].ActiveTime100Nanoseconds <= timestamp100Nanoseconds)
            {
                result = middle;
                low = middle + 1;
            }
            else
            {
                high = middle - 1;
            }
        }

        return result;
    }

    /// <summary>
    /// Maps desktop coordinates through the same zoom/pan transform as the cursor.
    /// Returns false when the point lies outside the source bounds.
    /// </summary>
    private static bool TryMapDesktopPoint(
        CoordinateContext context,
        double desktopX,
        double desktopY,
        out SKPoint point)
    {
        point = default;
        // Bounds are half-open: a point exactly on Right or Bottom counts as outside.
        if (desktopX < context.SourceBounds.Left
            || desktopX >= context.SourceBounds.Right
            || desktopY < context.SourceBounds.Top
            || desktopY >= context.SourceBounds.Bottom)
        {
            return false;
        }

        point = MapDesktopPoint(context, desktopX, desktopY);
        return true;
    }

    private static SKPoint MapDesktopPoint(CoordinateContext context, double desktopX, double desktopY)
    {
        // Four stages: desktop to source reference, reference to frame pixels, the camera zoom
        // about its centre, and a squeeze into the padded content rectangle.
        var sourceReferenceX = (desktopX - context.SourceBounds.Left)
                               / context.SourceBounds.Width * context.SourceReferenceWidth;
        var sourceReferenceY = (desktopY - context.SourceBounds.Top)
                               / context.SourceBounds.Height * context.SourceReferenceHeight;
        var rawX = sourceReferenceX * context.Width / context.SourceReferenceWidth;
        var rawY = sourceReferenceY * context.Height / context.SourceReferenceHeight;
        // The camera centre is placed at the frame centre and offsets are multiplied by the zoom.
        // Example: bounds and reference 1920×1080, frame 1280×720, camera scale 2 centred at (640,
        // 360), desktop (1440, 540). This gives raw (960, 360) and camera (1280, 360).
        var cameraX = context.Width / 2D + (rawX - context.Camera.CenterX) * context.Camera.Scale;
        var cameraY = context.Height / 2D + (rawY - context.Camera.CenterY) * context.Camera.Scale;
        // Continuing the example with content 32..1248 × 32..688: x = 32 + 1280 * 1216 / 1280 =
        // 1248 and y = 32 + 360 * 656 / 720 = 360.
        var x = context.ContentRect.Left + cameraX * context.ContentRect.Width / context.Width;
        var y = context.ContentRect.Top + cameraY * context.ContentRect.Height / context.Height;
        return new SKPoint((float)x, (float)y);
    }

    /// <summary>
    /// Selects exactly one mouse-down position and timestamp: the most recent press
    /// within its visual window. A newer press starts a new animation rather than
    /// blending with an older one.
    /// </summary>
    private static PointerPressState? ResolvePointerPressState(
        IReadOnlyList<RecordingTimelineMouseButtonEvent> clickEvents,
        long timestamp100Nanoseconds,
        CoordinateContext context,
        CancellationToken cancellation)
    {
        // Walks back from the newest click at or before the timestamp and stops at the first one
        // older than 0.36 s, because the list is sorted. Release events and presses outside the
        // source bounds are skipped.
        for (var index = FindLastAtOrBefore(clickEvents, timestamp100Nanoseconds); index >= 0; index--)
        {
            cancellation.ThrowIfCancellationRequested();
            var clickEvent = clickEvents[index];
            var elapsed = timestamp100Nanoseconds - clickEvent.ActiveTime100Nanoseconds;
            if (elapsed > PointerPressDuration100Nanoseconds)
            {
                break;
            }

            if (elapsed >= 0
                && clickEvent.State is RecordingTimelineButtonState.Down
                && TryMapDesktopPoint(
                    context,
                    clickEvent.DesktopX,
                    clickEvent.DesktopY,
                    out var point))
            {
                // Example: 0.18 s elapsed gives progress 0.5, which falls in the rebound phase:
                // (0.5 − 0.3) / 0.4 = 0.5, the smoothstep gives 0.5, and the scale is 0.94.
                var progress = Math.Clamp(elapsed / (double)PointerPressDuration100Nanoseconds, 0, 1);
                return new PointerPressState(point, ResolvePointerPressScale(progress));
            }
        }

        return null;
    }

    private static void DrawClickEffects(
        SKCanvas canvas,
        IReadOnlyList<RecordingTimelineMouseButtonEvent> clickEvents,
        long timestamp100Nanoseconds,
        RecordingClickEffectStyle style,
        CoordinateContext context,
        float semanticScale,
        bool renderPointerPressAsPulse,
        CancellationToken cancellation)
    {
        // No style, or no clicks, draws nothing and skips the search.
        if (style == RecordingClickEffectStyle.None || clickEvents.Count == 0)
        {
            return;
        }

        // Styles not listed in ResolveEffectDuration get 0. Then only a click at exactly this
        // timestamp passes, and DrawClickEffect has no case for it, so nothing is drawn.
        var effectDuration = ResolveEffectDuration(style);
        var drawn = 0;
        // Newest click first, so the per-frame cap keeps the most recent effects.
        for (var index = FindLastAtOrBefore(clickEvents, timestamp100Nanoseconds);
             index >= 0 && drawn < MaximumSimultaneousClickEffects;
             index--)
        {
            cancellation.ThrowIfCancellationRequested();
            var clickEvent = clickEvents[index];
            var elapsed = timestamp100Nanoseconds - clickEvent.ActiveTime100Nanoseconds;
            // Events are sorted, so every earlier click is older still and the scan can stop here.
            if (elapsed > effectDuration)
            {
                break;
            }

            // Only presses mapped inside the source bounds produce an effect; release events are
            // skipped.
            if (elapsed < 0
                || clickEvent.State is not RecordingTimelineButtonState.Down
                || !TryMapDesktopPoint(
                    context,
                    clickEvent.DesktopX,
                    clickEvent.DesktopY,
                    out var point))
            {
                continue;
            }

            // Max(1L, …) guards the zero duration of unlisted styles against division by zero.
            var progress = Math.Clamp(elapsed / (double)Math.Max(1L, effectDuration), 0, 1);
            if (style is RecordingClickEffectStyle.PointerPress)
            {
                // A drawn cursor shows the press itself; without one a pulse stands in.
                if (renderPointerPressAsPulse)
                {
                    DrawPointerPressPulse(canvas, point, progress, semanticScale);
                }
            }
            else
            {
                DrawClickEffect(canvas, point, style, progress, semanticScale);
            }
            // The counter also advances for pointer-press clicks that draw nothing because a
            // cursor is shown, so those clicks still count toward the cap.
            drawn++;
        }
    }

    private static long ResolveEffectDuration(RecordingClickEffectStyle style) => style switch
    {
        RecordingClickEffectStyle.PointerPress => PointerPressDuration100Nanoseconds,
        RecordingClickEffectStyle.Target => TargetDuration100Nanoseconds,
        RecordingClickEffectStyle.Ring => RingDuration100Nanoseconds,
        RecordingClickEffectStyle.Touch => TouchDuration100Nanoseconds,
        RecordingClickEffectStyle.Halo => HaloDuration100Nanoseconds,
        RecordingClickEffectStyle.Spark => SparkDuration100Nanoseconds,
        _ => 0
    };

    private static void DrawClickEffect(
        SKCanvas canvas,
        SKPoint point,
        RecordingClickEffectStyle style,
        double progress,
        float semanticScale)
    {
        switch (style)
        {
            case RecordingClickEffectStyle.Target:
                DrawTarget(canvas, point, progress, semanticScale);
                break;
            case RecordingClickEffectStyle.Ring:
                DrawRing(canvas, point, progress, semanticScale);
                break;
            case RecordingClickEffectStyle.Touch:
                DrawTouch(canvas, point, progress, semanticScale);
                break;
            case RecordingClickEffectStyle.Halo:
                DrawHalo(canvas, point, progress, semanticScale);
                break;
            case RecordingClickEffectStyle.Spark:
                DrawSpark(canvas, point, progress, semanticScale);
                break;
        }
    }

    /// <summary>0.36 s in/out/out timing: the physical contact slightly compresses, rebounds
    /// past neutral, and settles back to exactly 1.0. It is an 84–104% band rather than a
    /// larger bounce, matching a recorded arrow pressing down and lifting back up.</summary>
    private static float ResolvePointerPressScale(double progress)
    {
        // Three phases over 0.36 s: about 0.108 s squashing from 1 to 0.84, 0.144 s rebounding to
        // 1.04, and 0.108 s settling back to 1. Each phase is shaped by smoothstep.
        if (progress < 0.30)
        {
            return (float)Lerp(1.00, 0.84, SmoothStep(progress / 0.30));
        }

        if (progress < 0.70)
        {
            return (float)Lerp(0.84, 1.04, SmoothStep((progress - 0.30) / 0.40));
        }

        return (float)Lerp(1.04, 1.00, SmoothStep((progress - 0.70) / 0.30));
    }

    private static double SmoothStep(double value)
    {
        // Computes 3v² − 2v³, which has zero slope at both ends. Example: 0.25 gives 0.15625.
        value = Math.Clamp(value, 0, 1);
        return value * value * (3 - (2 * value));
    }

    private static void DrawPointerPressPulse(SKCanvas canvas, SKPoint point, double progress, float scale)
    {
        // The radius grows over the first 40% of the duration, then shrinks back by up to 35%.
        // Opacity holds until 55%, then fades linearly; at progress 0.7 the alpha is 1 − 0.15 /
        // 0.45 ≈ 0.667, or byte 127.
        var expanded = progress < 0.4
            ? EaseOutCubic(progress / 0.4)
            : 1 - (EaseOutCubic((progress - 0.4) / 0.6) * 0.35);
        var alpha = 1 - Math.Clamp((progress - 0.55) / 0.45, 0, 1);
        // At scale 1 the pulse peaks at 10 px and ends at 10 − 0.35 * 5 = 8.25 px.
        var radius = (float)Lerp(5, 10, expanded) * scale;
        var alphaByte = (byte)Math.Clamp((int)Math.Round(190 * alpha), 0, 190);
        using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = new SKColor(18, 18, 21, alphaByte) };
        // The white rim is 35 alpha brighter than the dark fill, capped at 235, so it still
        // outlines the disc as the fill fades.
        using var edge = CreateStrokePaint(new SKColor(255, 255, 255, (byte)Math.Min(235, alphaByte + 35)), 1.5F * scale);
        canvas.DrawCircle(point, radius, fill);
        canvas.DrawCircle(point, radius, edge);
    }

    private static void DrawTarget(SKCanvas canvas, SKPoint point, double progress, float scale)
    {
        // Opacity falls linearly from 230 to 0 over the whole effect.
        var alpha = (byte)Math.Clamp((int)Math.Round(230 * (1 - progress)), 0, 230);
        var outerRadius = (float)Lerp(8, 27, EaseOutCubic(progress)) * scale;
        // The inner ring starts after 12% of the duration, then eases from 4 to 17 px.
        var innerProgress = Math.Clamp((progress - 0.12) / 0.88, 0, 1);
        var innerRadius = (float)Lerp(4, 17, EaseOutCubic(innerProgress)) * scale;
        // A wider dark stroke at half alpha sits under each white stroke, so the ring reads on
        // light and dark backgrounds alike.
        using var shadow = CreateStrokePaint(new SKColor(0, 0, 0, (byte)(alpha / 2)), 4.2F * scale);
        using var stroke = CreateStrokePaint(new SKColor(255, 255, 255, alpha), 2F * scale);
        canvas.DrawCircle(point, outerRadius, shadow);
        canvas.DrawCircle(point, outerRadius, stroke);
        if (innerProgress > 0)
        {
            canvas.DrawCircle(point, innerRadius, shadow);
            canvas.DrawCircle(point, innerRadius, stroke);
        }
    }

    private static void DrawRing(SKCanvas canvas, SKPoint point, double progress, float scale)
    {
        // The ring eases out from 7 to 29 px while its opacity drops linearly from 225.
        var expanded = EaseOutCubic(progress);
        var radius = (float)Lerp(7, 29, expanded) * scale;
        var alpha = (byte)Math.Clamp((int)Math.Round(225 * (1 - progress)), 0, 225);
        using var shadow = CreateStrokePaint(new SKColor(0, 0, 0, (byte)(alpha / 2)), 4.2F * scale);
        using var ring = CreateStrokePaint(new SKColor(255, 255, 255, alpha), 2F * scale);
        canvas.DrawCircle(point, radius, shadow);
        canvas.DrawCircle(point, radius, ring);
    }

    private static void DrawTouch(SKCanvas canvas, SKPoint point, double progress, float scale)
    {
        // Expands over the first 45% of the duration, then contracts by up to 30%. Opacity holds
        // until 58%, then fades linearly.
        var expanded = progress < 0.45
            ? EaseOutCubic(progress / 0.45)
            : 1 - (EaseOutCubic((progress - 0.45) / 0.55) * 0.30);
        var alpha = 1 - Math.Clamp((progress - 0.58) / 0.42, 0, 1);
        var radius = (float)Lerp(6, 15, expanded) * scale;
        var alphaByte = (byte)Math.Clamp((int)Math.Round(185 * alpha), 0, 185);
        using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = new SKColor(18, 18, 21, alphaByte) };
        using var edge = CreateStrokePaint(new SKColor(255, 255, 255, (byte)Math.Min(230, alphaByte + 30)), 1.5F * scale);
        using var contact = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = new SKColor(255, 255, 255, (byte)Math.Min(220, alphaByte + 40)) };
        canvas.DrawCircle(point, radius, fill);
        canvas.DrawCircle(point, radius, edge);
        // The centre contact dot never drops below 1.2 px, so it stays visible at small scales.
        canvas.DrawCircle(point, Math.Max(1.2F, 2.1F * scale), contact);
    }

    private static void DrawHalo(SKCanvas canvas, SKPoint point, double progress, float scale)
    {
        var alpha = 1 - EaseOutCubic(progress);
        var radius = (float)Lerp(16, 34, EaseOutCubic(progress)) * scale;
        // Seven concentric discs are drawn from largest to smallest, and their alphas stack, so
        // the centre is densest. At full opacity the outer disc has alpha 48 * 0.42 ≈ 20, and the
        // innermost disc (0.469 r) about 44.
        for (var step = 7; step >= 1; step--)
        {
            var ratio = step / 7D;
            var stepRadius = radius * (float)(0.38 + (ratio * 0.62));
            var stepAlpha = (byte)Math.Clamp((int)Math.Round(48 * alpha * (1 - (ratio * 0.58))), 0, 48);
            using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = new SKColor(255, 255, 255, stepAlpha) };
            canvas.DrawCircle(point, stepRadius, paint);
        }
    }

    private static void DrawSpark(SKCanvas canvas, SKPoint point, double progress, float scale)
    {
        // Opacity ramps in over the first 28% of the duration; the fade starts at 45%.
        var opacity = Math.Clamp(progress / 0.28, 0, 1);
        var fade = 1 - Math.Clamp((progress - 0.45) / 0.55, 0, 1);
        var alpha = (byte)Math.Clamp((int)Math.Round(255 * opacity * fade), 0, 255);
        var radius = (float)Lerp(13, 25, EaseOutCubic(progress)) * scale;
        // Ray length grows from 5 to 9 px as opacity rises, while the ring of rays moves outward
        // from 13 to 25 px.
        var length = (float)Lerp(5, 9, opacity) * scale;
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeCap = SKStrokeCap.Round,
            StrokeWidth = Math.Max(2F, 3.2F * scale),
            Color = new SKColor(255, 202, 28, alpha)
        };
        for (var index = 0; index < 8; index++)
        {
            // Eight rays 45° apart, starting at −112.5°, are offset 22.5° from the axes, so no ray
            // points straight up or sideways.
            var angle = ((-112.5 + (index * 45)) * Math.PI) / 180;
            var startX = point.X + ((float)Math.Cos(angle) * radius);
            var startY = point.Y + ((float)Math.Sin(angle) * radius);
            var endX = point.X + ((float)Math.Cos(angle) * (radius + length));
            var endY = point.Y + ((float)Math.Sin(angle) * (radius + length));
            canvas.DrawLine(startX, startY, endX, endY, paint);
        }
    }

    /// <summary>
    /// Strokes never drop below 1 px, so effects stay visible at a semantic scale of 0.5.
    /// </summary>
    private static SKPaint CreateStrokePaint(SKColor color, float strokeWidth) =>
        new()
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
            StrokeWidth = Math.Max(1F, strokeWidth),
            Color = color
        };

    private static void DrawCursor(SKCanvas canvas, SKBitmap? bitmap, SKPoint hotspot, RecordingCursorStyle style, RecordingTimelineCursorShape shape, long timestamp100Nanoseconds, float scale)
    {
        // Scale is clamped to 0.2–9 here, so every style sees the same limits.
        scale = Math.Clamp(scale, 0.2F, MaximumCursorScale);
        switch (style)
        {
            case RecordingCursorStyle.MacOS:
                DrawTahoeCursor(canvas, hotspot, shape, timestamp100Nanoseconds, scale);
                break;
            case RecordingCursorStyle.Glenbrook:
                DrawGlenbrookCursor(canvas, hotspot, shape, scale);
                break;
            // The glass touch needs the frame bitmap. Frame.Draw passes null, so this style draws
            // nothing there.
            case RecordingCursorStyle.GlassTouch when bitmap is not null:
                DrawGlassTouch(canvas, bitmap, hotspot, scale);
                break;
            // The standard pointer always draws the arrow, whatever the captured shape.
            case RecordingCursorStyle.StandardPointer:
                DrawTahoeCursor(canvas, hotspot, RecordingTimelineCursorShape.Arrow, timestamp100Nanoseconds, scale);
                break;
        }
    }

    /// <summary>
    /// Samples the visible cursor path across the shutter window of one output frame
    /// for a motion streak. <see langword="null"/> when the cursor is pressed, blur is
    /// off, the style is the glass touch, or the path is too short to streak.
    /// </summary>
    private static SKPoint[]? ResolveCursorStreak(
        bool pressed,
        IReadOnlyList<RecordingTimelineCursorSample> cursorSamples,
        long timestamp100Nanoseconds,
        RecordingCursorEditSettings settings,
        long[]? hoverReactions,
        IReadOnlyList<RecordingTimelineMouseButtonEvent> clickEvents,
        RecordingCursorLoopWindow? loop,
        CoordinateContext context,
        RecordingTemporalMotionBlurSettings motionBlur,
        int outputFrameRate)
    {
        // Normalized before Enabled is read, so the enabled flag is checked on settled values.
        motionBlur = motionBlur.Normalize();
        // The glass touch samples the frame beneath it and is never streaked.
        if (pressed || !motionBlur.Enabled || outputFrameRate <= 0
            || settings.Style == RecordingCursorStyle.GlassTouch)
        {
            return null;
        }

        // Matches Prepare: the loop window only applies when LoopToStart is set.
        if (!settings.LoopToStart)
        {
            loop = null;
        }

        // Example: at 30 fps one frame is 10,000,000 / 30 ≈ 333,333 ticks. The shutter window is
        // derived from that by the blur settings.
        var rate = Math.Clamp(outputFrameRate, 10, 120);
        var shutter = motionBlur.ShutterWindow100Nanoseconds(10_000_000D / rate);
        // The shutter window is centred on the frame timestamp, so the streak trails and leads the
        // cursor equally.
        var start = timestamp100Nanoseconds - (shutter / 2.0);
        // Each sample runs the full cursor resolution. Hidden or out-of-bounds samples are
        // dropped, so the array can be shorter than count.
        SKPoint[] Sample(int count)
        {
            var points = new List<SKPoint>(count);
            for (var index = 0; index < count; index++)
            {
                // Samples sit at the midpoints of equal shutter slices, clamped so no timestamp is
                // negative.
                var sampleTimestamp = Math.Max(0L, (long)Math.Round(start + (shutter * ((index + 0.5) / count))));
                if (!TryResolveCursor(cursorSamples, sampleTimestamp, settings.Speed,
                        settings.StabilizeTypingCursor,
                        RecordingCursorHoverSync.Weight(hoverReactions, sampleTimestamp),
                        clickEvents, loop, out var sampleState)
                    || !sampleState.IsVisible
                    || !TryMapDesktopPoint(context, sampleState.DesktopX, sampleState.DesktopY, out var sampled))
                {
                    continue;
                }

                points.Add(sampled);
            }

            return points.ToArray();
        }

        // A coarse nine-point pass estimates the path length before choosing the real sample
        // count.
        var anchors = Sample(9);
        var anchorDistance = 0D;
        for (var index = 1; index < anchors.Length; index++)
        {
            anchorDistance += SKPoint.Distance(anchors[index - 1], anchors[index]);
        }

        // Allow for the curve between the anchors.
        var distance = anchorDistance * 1.125;
        // Fewer than two visible samples, or under 1.5 px of travel, gives no streak, and the
        // cursor is drawn once instead. Example: 40 px between anchors becomes 45 after the 1.125
        // allowance, so 46 samples are taken.
        if (anchors.Length < 2
            || distance < 1.5)
        {
            return null;
        }

        // About one sample per pixel of travel, up to 64.
        return Sample(Math.Clamp((int)Math.Ceiling(distance) + 1, 2, 64));
    }

    private static void DrawPointer(
        SKCanvas canvas,
        SKBitmap? bitmap,
        SKSizeI frameSize,
        SKPoint point,
        SKPoint[]? streak,
        float tiltDegrees,
        RecordingCursorStyle style,
        RecordingTimelineCursorShape shape,
        long timestamp,
        float scale,
        double opacity,
        bool film)
    {
        // The streak path bakes the tilt into its offscreen stamp, so it returns here without
        // rotating the canvas a second time.
        if (streak is not null)
        {
            DrawCursorStreak(canvas, bitmap, frameSize, streak, tiltDegrees, style, shape, timestamp, scale, opacity, film);
            return;
        }

        // Without a streak the cursor is drawn once, tilted around its hotspot.
        canvas.Save();
        // Rotating around the hotspot keeps the tip on the mapped point while the body leans.
        canvas.RotateDegrees(tiltDegrees, point.X, point.Y);
        DrawCursorWithOpacity(canvas, bitmap, point, style, shape, timestamp, scale, opacity);
        canvas.Restore();
    }

    /// <summary>
    /// Temporal blur for the pointer. One cursor image is rendered offscreen, then
    /// composited with shutter weights at every sub-frame sample and blended onto
    /// the frame once with the cursor's opacity.
    /// </summary>
    private static void DrawCursorStreak(
        SKCanvas canvas,
        SKBitmap? frameBitmap,
        SKSizeI frameSize,
        SKPoint[] points,
        float tiltDegrees,
        RecordingCursorStyle style,
        RecordingTimelineCursorShape shape,
        long timestamp,
        float scale,
        double opacity,
        bool film)
    {
        if (points.Length == 0)
        {
            return;
        }

        // The stamp is a square of 2 × 72 × scale px centred on the hotspot. That leaves room for
        // artwork extending from the hotspot in any direction, including a 66 px cursor at scale
        // 1.
        var cursorRadius = 72F * Math.Clamp(scale, 0.2F, MaximumCursorScale);
        // The bounds cover every sample position plus the stamp radius, intersected with the
        // frame, so the blur surface is no larger than the visible streak.
        var bounds = SKRectI.Intersect(
            SKRectI.Ceiling(new SKRect(
                points.Min(point => point.X) - cursorRadius,
                points.Min(point => point.Y) - cursorRadius,
                points.Max(point => point.X) + cursorRadius,
                points.Max(point => point.Y) + cursorRadius), true),
            new SKRectI(0, 0, frameSize.Width, frameSize.Height));
        // A streak lying entirely outside the frame draws nothing.
        if (bounds.IsEmpty)
        {
            return;
        }

        var cursorCanvasSize = (int)Math.Ceiling(cursorRadius * 2);
        using var cursorSurface = SKSurface.Create(new SKImageInfo(cursorCanvasSize, cursorCanvasSize, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var blurSurface = SKSurface.Create(new SKImageInfo(bounds.Width, bounds.Height, SKColorType.RgbaF16, SKAlphaType.Premul));
        // Surface creation can fail and return null; in that case the streak, and so the cursor,
        // is not drawn this frame.
        if (cursorSurface is null || blurSurface is null)
        {
            return;
        }

        var local = new SKPoint(cursorRadius, cursorRadius);
        cursorSurface.Canvas.Clear(SKColors.Transparent);
        // The tilt is applied once to the stamp, about its hotspot, so every sub-frame copy shares
        // the same lean.
        cursorSurface.Canvas.RotateDegrees(tiltDegrees, cursorRadius, cursorRadius);
        DrawCursor(cursorSurface.Canvas, frameBitmap, local, style, shape, timestamp, scale);
        cursorSurface.Canvas.Flush();
        using var cursor = cursorSurface.Snapshot();

        blurSurface.Canvas.Clear(SKColors.Transparent);
        // The half-float target keeps each sample's small weighted share through
        // the additive composite.
        var weights = RecordingTemporalSampleRenderer.ResolveShutterWeights(points.Length, film);
        var sampling = new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None);
        using var blurPaint = new SKPaint { BlendMode = SKBlendMode.Plus };
        for (var index = 0; index < points.Length; index++)
        {
            // The paint's alpha scales each premultiplied stamp by its shutter weight.
            blurPaint.ColorF = new SKColorF(1, 1, 1, weights[index]);
            blurSurface.Canvas.DrawImage(cursor, points[index].X - cursorRadius - bounds.Left, points[index].Y - cursorRadius - bounds.Top, sampling, blurPaint);
        }

        blurSurface.Canvas.Flush();
        using var blur = blurSurface.Snapshot();
        // Cursor opacity is applied once to the composite rather than per stamp, so overlapping
        // stamps do not compound it.
        using var resultPaint = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(Math.Clamp(opacity, 0, 1) * 255)) };
        canvas.DrawImage(blur, bounds.Left, bounds.Top, sampling, resultPaint);
    }

    private static void DrawCursorWithOpacity(
        SKCanvas canvas,
        SKBitmap? bitmap,
        SKPoint point,
        RecordingCursorStyle style,
        RecordingTimelineCursorShape shape,
        long timestamp,
        float scale,
        double opacity)
    {
        // Full opacity draws directly and skips the offscreen layer.
        if (opacity >= 1)
        {
            DrawCursor(canvas, bitmap, point, style, shape, timestamp, scale);
            return;
        }

        using var fade = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(opacity * 255)) };
        // A layer of 160 × scale around the point fades the cursor as one image. Fading each
        // stroke, fill and shadow separately would let overlapping parts show through one another.
        var bounds = 160F * Math.Max(0.2F, scale);
        canvas.SaveLayer(new SKRect(point.X - bounds, point.Y - bounds, point.X + bounds, point.Y + bounds), fade);
        DrawCursor(canvas, bitmap, point, style, shape, timestamp, scale);
        canvas.Restore();
    }

    /// <summary>
    /// Source size and hotspot are in the artwork's own pixels; the hotspot is the pixel placed on
    /// the mapped point.
    /// </summary>
    private readonly record struct TahoeCursorAsset(
        string ResourceName,
        float SourceWidth,
        float SourceHeight,
        float HotspotX,
        float HotspotY);

    private static void DrawTahoeCursor(SKCanvas canvas, SKPoint hotspot, RecordingTimelineCursorShape shape, long timestamp100Nanoseconds, float scale)
    {
        // Wait and Busy use time-based frames; every other shape uses one fixed image.
        var descriptor = shape is RecordingTimelineCursorShape.Wait or RecordingTimelineCursorShape.Busy
            ? ResolveTahoeAnimatedCursorAsset(shape, timestamp100Nanoseconds)
            : ResolveTahoeCursorAsset(shape);
        DrawTahoeCursorAsset(canvas, hotspot, descriptor, scale);
    }

    private static void DrawGlenbrookCursor(SKCanvas canvas, SKPoint hotspot, RecordingTimelineCursorShape shape, float scale)
    {
        // The up-arrow mirrors the Glenbrook artwork instead of using separate art.
        var mirrored = shape == RecordingTimelineCursorShape.UpArrow;
        var renderedScale = GlenbrookCanvasPixels * scale / GlenbrookArtworkPixels;
        canvas.Save();
        // The up-arrow shape mirrors the artwork horizontally around the hotspot.
        canvas.Translate(hotspot.X, hotspot.Y);
        // The negative x scale flips the artwork about the hotspot. The next translate shifts the
        // artwork so its tip, near (2, 3) in artwork units, lands on the hotspot.
        canvas.Scale(mirrored ? -renderedScale : renderedScale, renderedScale);
        canvas.Translate(mirrored ? -3F : -2F, -3F);
        // A white StrokeAndFill 8 units wide puts a 4-unit outline outside the path; the black
        // fill drawn last covers its inside.
        using var stroke = new SKPaint { IsAntialias = true, Style = SKPaintStyle.StrokeAndFill, StrokeWidth = 8F, StrokeJoin = SKStrokeJoin.Round, Color = SKColors.White };
        using var blur = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 1.5F);
        using var shadow = stroke.Clone();
        // The shadow is a blurred, 72-alpha black copy of the outline, offset by (0.5, 1.5)
        // artwork units.
        shadow.Color = new SKColor(0, 0, 0, 72);
        shadow.MaskFilter = blur;
        using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = SKColors.Black };
        canvas.Save();
        canvas.Translate(0.5F, 1.5F);
        canvas.DrawPath(GlenbrookArrowPath.Value, shadow);
        canvas.Restore();
        canvas.DrawPath(GlenbrookArrowPath.Value, stroke);
        canvas.DrawPath(GlenbrookArrowPath.Value, fill);
        canvas.Restore();
    }

    private static void DrawTahoeCursorAsset(SKCanvas canvas, SKPoint hotspot, TahoeCursorAsset? descriptor, float scale)
    {
        if (descriptor is null || !TryGetTahoeCursorImage(descriptor.Value.ResourceName, out var image))
        {
            // Fall back to the vector arrow when the asset is missing.
            DrawMacCursor(canvas, hotspot, scale);
            return;
        }

        // Example: a 128 px source gives 66 / 128 ≈ 0.516 at scale 1, and a 96 px animated frame
        // gives 0.6875, so both appear 66 px tall.
        var scaleX = GlenbrookCanvasPixels * scale / descriptor.Value.SourceWidth;
        var scaleY = GlenbrookCanvasPixels * scale / descriptor.Value.SourceHeight;
        // Placed so the hotspot pixel lands on the mapped point. The Text hotspot (65, 62) at
        // scale 1 puts the left edge 65 × 0.516 ≈ 33.5 px left of the point.
        var destination = new SKRect(
            hotspot.X - (descriptor.Value.HotspotX * scaleX),
            hotspot.Y - (descriptor.Value.HotspotY * scaleY),
            hotspot.X + ((descriptor.Value.SourceWidth - descriptor.Value.HotspotX) * scaleX),
            hotspot.Y + ((descriptor.Value.SourceHeight - descriptor.Value.HotspotY) * scaleY));
        using var paint = new SKPaint { IsAntialias = true };
        canvas.DrawImage(
            image,
            new SKRect(0, 0, image.Width, image.Height),
            destination,
            new SKSamplingOptions(SKCubicResampler.CatmullRom),
            paint);
    }
    /// <summary>
    /// Draws the bundled cursor artwork for a shape into the destination rectangle.
    /// Returns false when the artwork is not available.
    /// </summary>
    public static bool TryDrawCursorArtwork(
        SKCanvas canvas,
        SKRect destination,
        RecordingTimelineCursorShape shape)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        // ResolveTahoeCursorAsset never returns null, so failure here only means the image is
        // missing. Wait and Busy fall back to the arrow, and the image is stretched to the
        // destination regardless of its hotspot.
        if (ResolveTahoeCursorAsset(shape) is not { } descriptor
            || !TryGetTahoeCursorImage(descriptor.ResourceName, out var image))
        {
            return false;
        }

        using var paint = new SKPaint { IsAntialias = true };
        canvas.DrawImage(
            image,
            new SKRect(0, 0, image.Width, image.Height),
            destination,
            new SKSamplingOptions(SKCubicResampler.CatmullRom),
            paint);
        return true;
    }

    /// <summary>
    /// Shapes without their own entry, including Wait and Busy, map to the arrow artwork.
    /// </summary>
    private static TahoeCursorAsset? ResolveTahoeCursorAsset(RecordingTimelineCursorShape shape) => shape switch
    {
        RecordingTimelineCursorShape.Arrow => new TahoeCursorAsset("Arrow", 128F, 128F, 2F, 3F),
        RecordingTimelineCursorShape.IBeam => new TahoeCursorAsset("Text", 128F, 128F, 65F, 62F),
        RecordingTimelineCursorShape.Hand => new TahoeCursorAsset("Link", 128F, 128F, 22F, 3F),
        RecordingTimelineCursorShape.Crosshair => new TahoeCursorAsset("Crosshair", 128F, 128F, 65F, 65F),
        RecordingTimelineCursorShape.Move => new TahoeCursorAsset("Move", 128F, 128F, 38F, 38F),
        RecordingTimelineCursorShape.ResizeHorizontal => new TahoeCursorAsset("ResizeHorizontal", 128F, 128F, 41F, 34F),
        RecordingTimelineCursorShape.ResizeVertical => new TahoeCursorAsset("ResizeVertical", 128F, 128F, 30F, 47F),
        RecordingTimelineCursorShape.ResizeDiagonalDown => new TahoeCursorAsset("ResizeNWSE", 128F, 128F, 34F, 34F),
        RecordingTimelineCursorShape.ResizeDiagonalUp => new TahoeCursorAsset("ResizeNESW", 128F, 128F, 34F, 35F),
        RecordingTimelineCursorShape.UpArrow => new TahoeCursorAsset("Up", 128F, 128F, 125F, 3F),
        RecordingTimelineCursorShape.No => new TahoeCursorAsset("No", 128F, 128F, 2F, 2F),
        RecordingTimelineCursorShape.Help => new TahoeCursorAsset("Help", 128F, 128F, 51F, 62F),
        RecordingTimelineCursorShape.Location => new TahoeCursorAsset("Location", 128F, 128F, 22F, 3F),
        RecordingTimelineCursorShape.Person => new TahoeCursorAsset("Person", 128F, 128F, 22F, 3F),
        RecordingTimelineCursorShape.Pen => new TahoeCursorAsset("Pen", 128F, 128F, 10F, 117F),
        _ => new TahoeCursorAsset("Arrow", 128F, 128F, 2F, 3F)
    };

    private static TahoeCursorAsset ResolveTahoeAnimatedCursorAsset(
        RecordingTimelineCursorShape shape,
        long timestamp100Nanoseconds)
    {
        // 16 frames, each shown for a thirtieth of a second.
        var frame = (int)(Math.Max(0, timestamp100Nanoseconds) / 333_333 % 16);
        var baseName = shape is RecordingTimelineCursorShape.Busy
            ? "Busy"
            : "Wait";
        // The two-digit name matches the Wait_NN and Busy_NN keys built in
        // CreateTahoeCursorResourceNames.
        return new TahoeCursorAsset($"{baseName}_{frame:00}", 96F, 96F, 1F, 2F);
    }

    private static bool TryGetTahoeCursorImage(string resourceName, out SKImage image)
    {
        // The first call triggers the one-time resource load.
        if (TahoeCursorImages.Value.TryGetValue(resourceName, out image!))
        {
            return true;
        }

        // On a miss image is null; callers must test the return value before using it.
        image = null!;
        return false;
    }

    private static Dictionary<string, SKImage> LoadTahoeCursorImages()
    {
        var assembly = typeof(RecordingCursorPresentationRenderer).Assembly;
        var resourceNames = assembly.GetManifestResourceNames();
        var result = new Dictionary<string, SKImage>(StringComparer.Ordinal);
        foreach (var name in TahoeCursorResourceNames)
        {
            // Matching by suffix ignores whatever namespace prefix the manifest adds. For example,
            // "Arrow" matches a name ending in ".MacOSTahoe.Arrow.png".
            var suffix = ".MacOSTahoe." + name + ".png";
            // If several resources share the suffix, the first one in manifest order wins.
            var resource = resourceNames.FirstOrDefault(value => value.EndsWith(suffix, StringComparison.Ordinal));
            if (resource is null)
            {
                // A missing resource is skipped, leaving its key absent so drawing falls back to
                // the vector arrow.
                continue;
            }

            using var stream = assembly.GetManifestResourceStream(resource);
            if (stream is null)
            {
                continue;
            }

            using var bitmap = SKBitmap.Decode(stream);
            if (bitmap is null)
            {
                // Unreadable image data is skipped in the same way.
                continue;
            }

            result[name] = SKImage.FromBitmap(bitmap);
        }

        return result;
    }

    private static string[] CreateTahoeCursorResourceNames()
    {
        // Seventeen fixed names plus sixteen Wait and sixteen Busy frames gives 49 keys to look
        // up.
        var names = new List<string>
        {
            "Arrow", "GlenbrookArrow", "GlenbrookUp", "Text", "Link", "Crosshair", "Move",
            "ResizeHorizontal", "ResizeVertical", "ResizeNWSE", "ResizeNESW", "Up", "No",
            "Help", "Location", "Person", "Pen"
        };
        for (var index = 0; index < 16; index++)
        {
            names.Add($"Wait_{index:00}");
            names.Add($"Busy_{index:00}");
        }

        return [.. names];
    }

    private static void DrawMacCursor(SKCanvas canvas, SKPoint hotspot, float scale)
    {
        // The path is built at the hotspot at 32 × scale px tall, so its tip is exactly on the
        // hotspot.
        using var path = CreateMacCursorPath(hotspot, BaseCursorHeightPixels * scale);
        // The shadow is the same path blurred and offset by (1.5, 2) × scale, drawn beneath.
        using var shadowFilter = SKImageFilter.CreateBlur(1.8F * scale, 1.8F * scale);
        using var shadow = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
            Color = new SKColor(0, 0, 0, 150),
            ImageFilter = shadowFilter
        };
        canvas.Save();
        canvas.Translate(1.5F * scale, 2F * scale);
        canvas.DrawPath(path, shadow);
        canvas.Restore();

        using var outline = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeJoin = SKStrokeJoin.Round,
            StrokeCap = SKStrokeCap.Round,
            StrokeWidth = Math.Max(1.8F, 2.6F * scale),
            Color = SKColors.White
        };
        using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = new SKColor(12, 12, 13) };
        // The outline is stroked before the fill, so the fill covers the inner half of the stroke
        // and leaves a white rim outside.
        canvas.DrawPath(path, outline);
        canvas.DrawPath(path, fill);
    }

    private static SKPath CreateMacCursorPath(SKPoint hotspot, float height)
    {
        // All offsets below are relative to the hotspot and authored for a 32 px height, then
        // scaled.
        var scale = height / BaseCursorHeightPixels;
        using var builder = new SKPathBuilder();
        builder.MoveTo(hotspot.X, hotspot.Y);
        builder.LineTo(hotspot.X + (0.3F * scale), hotspot.Y + (25.5F * scale));
        builder.LineTo(hotspot.X + (6.6F * scale), hotspot.Y + (19.4F * scale));
        builder.LineTo(hotspot.X + (11.4F * scale), hotspot.Y + (30.6F * scale));
        builder.LineTo(hotspot.X + (16.7F * scale), hotspot.Y + (28.2F * scale));
        builder.LineTo(hotspot.X + (11.8F * scale), hotspot.Y + (17.4F * scale));
        builder.LineTo(hotspot.X + (20.4F * scale), hotspot.Y + (17.1F * scale));
        builder.Close();
        return builder.Detach();
    }

    /// <summary>
    /// Runs a body with the given backdrop as the glass snapshot source, restoring
    /// any enclosing backdrop when it ends.
    /// </summary>
    public static void WithGlassBackdrop(Action<SKCanvas>? backdrop, Action body)
    {
        ArgumentNullException.ThrowIfNull(body);
        // The finally block restores the enclosing backdrop even if the body throws, so nested
        // calls unwind correctly.
        var previous = _glassBackdrop;
        // The field is ThreadStatic, so only a DrawGlassTouch running on this thread during the
        // body sees the backdrop.
        _glassBackdrop = backdrop;
        try
        {
            body();
        }
        finally
        {
            _glassBackdrop = previous;
        }
    }

    // The glass touch magnifies a snapshot of what lies beneath the pointer: the
    // active backdrop when one is set, otherwise the frame itself.
    private static void DrawGlassTouch(SKCanvas canvas, SKBitmap frameBitmap, SKPoint center, float scale)
    {
        // The touch radius is at least 12 px. The sampled area is 1.38 times smaller than the
        // drawn lens, which magnifies it: at scale 1 the lens is 22 px and the sampled radius ≈
        // 15.9 px.
        var touchRadius = Math.Max(12F, 22F * scale);
        var glassRadius = touchRadius / 1.38F;
        var sourceRect = new SKRect(center.X - glassRadius, center.Y - glassRadius, center.X + glassRadius, center.Y + glassRadius);
        // The snapshot resolution is clamped to 20–220 px; at scale 1 it is 44 px.
        var snapshotSize = Math.Clamp((int)Math.Ceiling(touchRadius * 2F), 20, 220);
        using var snapshot = new SKBitmap(new SKImageInfo(snapshotSize, snapshotSize, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        using (var target = new SKCanvas(snapshot))
        using (var paint = new SKPaint { IsAntialias = true })
        {
            if (_glassBackdrop is { } backdrop)
            {
                target.Clear(SKColors.Transparent);
                // The matrix translates the source rectangle to the origin, then scales it onto
                // the snapshot. The backdrop therefore draws in frame coordinates.
                target.SetMatrix(SKMatrix.CreateScale(
                        snapshotSize / sourceRect.Width,
                        snapshotSize / sourceRect.Height)
                    .PreConcat(SKMatrix.CreateTranslation(-sourceRect.Left, -sourceRect.Top)));
                backdrop(target);
            }
            else
            {
                // Without a backdrop, the current frame pixels under the pointer are resampled
                // into the snapshot.
                target.DrawBitmap(
                    frameBitmap,
                    sourceRect,
                    new SKRect(0, 0, snapshotSize, snapshotSize),
                    new SKSamplingOptions(SKCubicResampler.CatmullRom),
                    paint);
            }

            target.Flush();
        }

        var destinationRect = new SKRect(center.X - touchRadius, center.Y - touchRadius, center.X + touchRadius, center.Y + touchRadius);
        DrawGlassTouchShader(canvas, snapshot, center, touchRadius, snapshotSize, destinationRect);
    }

    private static void DrawGlassTouchShader(SKCanvas canvas, SKBitmap snapshot, SKPoint center, float radius, int snapshotSize, SKRect destinationRect)
    {
        var destination = new SKRect(0, 0, snapshotSize, snapshotSize);
        var localCenter = snapshotSize * .5F;
        canvas.Save();
        // Maps snapshot-pixel space onto the destination rectangle, so the steps below draw in
        // snapshot units.
        canvas.Translate(destinationRect.Left, destinationRect.Top);
        canvas.Scale(destinationRect.Width / Math.Max(1F, snapshotSize), destinationRect.Height / Math.Max(1F, snapshotSize));
        // The layer confines the DstIn mask in step 3 to the lens content, leaving the frame below
        // untouched.
        canvas.SaveLayer(destination, null);

        // 1. Snapshot of the real background under the touch point
        using (var imageShader = snapshot.ToShader(SKShaderTileMode.Clamp, SKShaderTileMode.Clamp, new SKSamplingOptions(SKCubicResampler.CatmullRom)))
        using (var imagePaint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Shader = imageShader })
        {
            canvas.DrawRect(destination, imagePaint);
        }

        // 2. Aero/Vista translucency wash: subtle blue-cyan tint
        using (var translucencyShader = SKShader.CreateRadialGradient(
            new SKPoint(localCenter * .7F, localCenter * .64F),
            localCenter * 1.36F,
            [
                new SKColor(255, 255, 255, 28),
                new SKColor(202, 224, 248, 11),
                SKColors.Transparent
            ],
            [0F, .54F, 1F],
            SKShaderTileMode.Clamp))
        using (var translucencyPaint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Shader = translucencyShader, BlendMode = SKBlendMode.SrcOver })
        {
            canvas.DrawRect(destination, translucencyPaint);
        }

        // 3. Soft circular fading edge mask
        using (var fadeShader = SKShader.CreateRadialGradient(
            new SKPoint(localCenter, localCenter),
            localCenter,
            [SKColors.White, SKColors.White, new SKColor(255, 255, 255, 0)],
            [0F, .82F, 1F],
            SKShaderTileMode.Clamp))
        using (var fadePaint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
            Shader = fadeShader,
            BlendMode = SKBlendMode.DstIn
        })
        {
            // DstIn multiplies the layer alpha by the gradient. The lens stays opaque to 82% of
            // its radius, fades to transparent at the edge, and the corners beyond the radius take
            // the clamped transparent colour.
            canvas.DrawRect(destination, fadePaint);
        }

        // This restore composites the masked layer onto the canvas; the next one undoes the
        // translate and scale.
        canvas.Restore();

        canvas.Restore();
    }

    /// <summary>Cubic ease out: decelerates to a stop.</summary>
    private static double EaseOutCubic(double value)
    {
        // Example: 0.5 gives 1 − 0.125 = 0.875, so most of the motion happens early.
        value = Math.Clamp(value, 0, 1);
        return 1 - Math.Pow(1 - value, 3);
    }

    /// <summary>The standard overshoot curve (s = 1.70158), for entering-and-settling transitions.</summary>
    private static double EaseOutBack(double value)
    {
        value = Math.Clamp(value, 0, 1);
        var shifted = value - 1;
        return 1 + ((2.70158 * shifted * shifted * shifted) + (1.70158 * shifted * shifted));
    }

    /// <summary>
    /// Unclamped, so amounts outside 0–1 extrapolate; callers clamp or pass eased values in 0–1.
    /// </summary>
    private static double Lerp(double from, double to, double amount)
        => from + ((to - from) * amount);


    /// <summary>
    /// A deferred overlay whose paint delegate carries everything Prepare resolved, so it can be
    /// painted without resolving again.
    /// </summary>
    internal sealed class Frame
    {
        private readonly int _width;
        private readonly int _height;
        private readonly Action<SKCanvas, SKBitmap?> _paint;

        internal Frame(int width, int height, bool drawsAnywhere, Action<SKCanvas, SKBitmap?> paint)
        {
            _width = width;
            _height = height;
            DrawsAnywhere = drawsAnywhere;
            _paint = paint;
        }

        /// <summary>
        /// False for the glass touch, which must read the pixels it is drawn over.
        /// </summary>
        public bool DrawsAnywhere { get; }

        public void Draw(SKCanvas canvas)
        {
            ArgumentNullException.ThrowIfNull(canvas);
            // Backdrop-dependent bodies grab a snapshot and cannot draw detached from a frame.
            if (DrawsAnywhere)
            {
                // A null bitmap is passed because no frame pixels exist here. When DrawsAnywhere
                // is false, nothing is drawn at all, click effects included.
                _paint(canvas, null);
            }
        }

        public unsafe void RenderInPlace(
            byte[] pixels,
            int stride,
            AeroBubbleLens.Cutout? glass = null)
        {
            ArgumentNullException.ThrowIfNull(pixels);
            // Each row needs at least 4 bytes per pixel; checked arithmetic throws on overflow
            // rather than wrapping.
            ArgumentOutOfRangeException.ThrowIfLessThan(stride, checked(_width * 4));
            // The buffer must hold stride × height bytes, so every row installed below lies inside
            // the array.
            if (pixels.Length < checked(stride * _height))
            {
                throw new ArgumentException("Recording cursor buffer is smaller than the declared BGRA frame.", nameof(pixels));
            }

            // Pinning keeps the array at a fixed address while the bitmap points into it; the
            // bitmap must not outlive this block.
            fixed (byte* firstByte = pixels)
            {
                // Pixels are read as unpremultiplied BGRA, matching the declared frame layout.
                var info = new SKImageInfo(_width, _height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
                using var bitmap = new SKBitmap();
                if (!bitmap.InstallPixels(info, (IntPtr)firstByte, stride))
                {
                    throw new InvalidOperationException("Could not map the recording frame for cursor presentation rendering.");
                }

                void PaintInto(SKCanvas canvas)
                {
                    // The cutout applies only to frames that can draw anywhere; a glass-touch
                    // frame is painted without it.
                    if (glass is { } cutout && DrawsAnywhere)
                    {
                        // Cut the glass lens outline out of the overlay so the lens shows through.
                        using var path = AeroBubbleLens.OutlinePath(
                            cutout.Center, cutout.RadiusX, cutout.RadiusY, cutout.Shape);
                        // DstOut with alpha scaled by the cutout opacity erases that share of the
                        // overlay inside the lens outline. An opacity of 0.5 removes half.
                        using var paint = new SKPaint
                        {
                            BlendMode = SKBlendMode.DstOut,
                            IsAntialias = true,
                            Color = SKColors.Black.WithAlpha(
                                (byte)Math.Round(Math.Clamp(cutout.Opacity, 0, 1) * 255))
                        };
                        // The layer makes DstOut erase only the overlay just painted, not the
                        // frame pixels already underneath.
                        canvas.SaveLayer();
                        _paint(canvas, bitmap);
                        canvas.DrawPath(path, paint);
                        canvas.Restore();
                    }
                    else
                    {
                        _paint(canvas, bitmap);
                    }
                }

                // When this frame is being composed on the GPU, paint there too so the
                // already-composed pixels are not overwritten.
                if (SkiaGpu.InFrame(pixels))
                {
                    // loadExisting keeps the already composed pixels as the base, so the overlay
                    // paints on top of them.
                    SkiaGpu.Draw(pixels, _width, _height, stride, SKAlphaType.Unpremul,
                        loadExisting: true, PaintInto, false);
                    return;
                }

                // On the CPU path the canvas writes straight through the installed bitmap into the
                // pinned array.
                using var skCanvas = new SKCanvas(bitmap);
                PaintInto(skCanvas);
                // Flush ensures every pending draw reaches the array before the pin is released.
                skCanvas.Flush();
            }
        }
    }
}
