/*
 * Builds transition previews by rendering two synthetic storyboard cards, running them through the
 * presentation renderer's video-boundary transition, and rounding the result into GDI+ bitmaps.
 * Posters and 18-frame loops are cached per recipe id, and all cached entries share one card size
 * and one corner radius. Paint is the entry point: it draws whatever is already cached and queues
 * thread-pool bakes for anything missing. Baked fires after each result is stored, and a later
 * Paint picks that result up. A new size or radius, or Dispose, empties the cache and bumps a
 * generation counter so that bakes still in flight throw away their output. All shared state is
 * guarded by _gate.
 */
using System.Runtime.InteropServices;
using GaldaVio.Core;
using GaldaVio.Imaging;
using SkiaSharp;

namespace GaldaVio.Windows;

/// <summary>Caches poster stills and baked 18-frame loops per recipe and card size.</summary>
internal sealed class RecordingTransitionThumbnailCache : IDisposable
{
    /// <summary>
    /// Raised on the thread-pool thread that finished the bake, after the lock is released, so a
    /// handler that touches UI must marshal to its own thread.
    /// </summary>
    public event EventHandler? Baked;
    public const int FrameCount = 18;
    /// <summary>
    /// With 18 frames and holds of 4 and 7 ticks, one loop lasts 29 ticks.
    /// </summary>
    public static int LoopTicks => FrameCount + HoldStartTicks + HoldEndTicks;

    /// <summary>
    /// Wraps the tick into 0..28, including negative ticks, then shifts it by the start hold and
    /// clamps it to a frame. Tick -1 wraps to 28, shifts to 24 and clamps to frame 17. Ticks 0 to 4
    /// all show frame 0, and ticks 21 to 28 all hold frame 17.
    /// </summary>
    public static int FrameForTick(int tick)
        => Math.Clamp((((tick % LoopTicks) + LoopTicks) % LoopTicks) - HoldStartTicks,
            0, FrameCount - 1);
    const int HoldStartTicks = 4;
    const int HoldEndTicks = 7;

    readonly object _gate = new();
    /// <summary>
    /// Both bitmap maps are keyed by recipe id and hold bitmaps baked at _size and _radius only.
    /// </summary>
    readonly Dictionary<string, Bitmap> _posters = new(StringComparer.Ordinal);
    readonly Dictionary<string, Bitmap[]> _frames = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the "loop:" and "poster:" keys already queued in the current generation, so each one
    /// is baked at most once until a reset.
    /// </summary>
    readonly HashSet<string> _requested = new(StringComparer.Ordinal);
    Size _size;
    float _radius;
    /// <summary>
    /// Captured by each bake when it is queued; a bake whose captured value no longer matches on
    /// return disposes its bitmaps instead of storing them.
    /// </summary>
    int _generation;
    bool _disposed;

    /// <summary>Paints the recipe's looping frame, else its poster, inside the art rect;
    /// returns false until a bake is ready.</summary>
    public bool Paint(Graphics graphics, RectangleF art, float radius,
        RecordingTransitionRecipe recipe, int frame, bool allowLoop)
    {
        // Rounds the art rect to whole pixels, with at least 1×1, so the card size used as the
        // cache key is an integer size.
        var size = new Size(Math.Max(1, (int)MathF.Round(art.Width)),
            Math.Max(1, (int)MathF.Round(art.Height)));
        Bitmap? bitmap = null;
        lock (_gate)
        {
            if (_disposed) return false;
            // A change in size, or a change in radius of more than 0.01, throws away every cached
            // bitmap, because each one was baked at the old geometry.
            if (size != _size || Math.Abs(radius - _radius) > 0.01f) ResetLocked(size, radius);
            // A negative frame asks for the poster only; otherwise the frame index is clamped into
            // 0..17 before the lookup.
            if (frame >= 0 && _frames.TryGetValue(recipe.Id, out var bakedFrames)
                && bakedFrames[Math.Clamp(frame, 0, FrameCount - 1)] is { } ready)
                bitmap = ready;
            else
            {
                // A loop request runs alongside the poster fallback, so the still is shown until
                // the 18 frames are ready.
                if (frame >= 0 && allowLoop) Request(recipe, loop: true);
                if (_posters.TryGetValue(recipe.Id, out var poster)) bitmap = poster;
                else Request(recipe, loop: false);
            }
            // Drawing happens inside the lock so that a concurrent reset or Dispose cannot dispose
            // this bitmap while it is being drawn.
            if (bitmap is not null)
                graphics.DrawImage(bitmap, new Rectangle(
                    (int)MathF.Round(art.X), (int)MathF.Round(art.Y), size.Width, size.Height));
        }
        return bitmap is not null;
    }

    /// <summary>
    /// Callers must hold _gate. Clearing _requested lets the next Paint queue fresh bakes at the
    /// new geometry.
    /// </summary>
    void ResetLocked(Size size, float radius)
    {
        _generation++;
        _size = size;
        _radius = radius;
        foreach (var bitmap in _posters.Values) bitmap.Dispose();
        foreach (var bitmaps in _frames.Values)
            foreach (var bitmap in bitmaps) bitmap?.Dispose();
        _posters.Clear();
        _frames.Clear();
        _requested.Clear();
    }

    void Request(RecordingTransitionRecipe recipe, bool loop)
    {
        // The prefix keeps a recipe's loop request and poster request apart, so one request does
        // not block the other.
        var key = (loop ? "loop:" : "poster:") + recipe.Id;
        if (!_requested.Add(key)) return;
        // Generation, size and radius are copied before Task.Run, so the bake works from the
        // geometry in effect when it was requested.
        var generation = _generation;
        var size = _size;
        var radius = _radius;
        Task.Run(() => Bake(recipe, loop, size, radius, generation));
    }

    internal static RecordingTransitionEdit CreatePreviewEdit(RecordingTransitionRecipe recipe)
    {
        // Builds a standalone boundary that is not tied to any real clip, so the recipe can be
        // drafted outside a project.
        var boundary = new RecordingResolvedTransitionBoundary(
            RecordingTransitionBoundaryKind.VideoClipEntrance, Guid.Empty,
            null, null, 0, long.MaxValue);
        return recipe.CreateDraft(boundary);
    }

    void Bake(RecordingTransitionRecipe recipe, bool loop, Size size, float radius, int generation)
    {
        // Collects finished bitmaps so that a failure or a stale result can dispose the ones
        // already made.
        var baked = new List<Bitmap>();
        try
        {
            int width = size.Width, height = size.Height, stride = width * 4, length = stride * height;
            // Both cards are rendered once and reused; the composed buffer is overwritten for each
            // frame before it is rounded into its own bitmap.
            var outgoing = RenderCard(width, height, incoming: false);
            var incoming = RenderCard(width, height, incoming: true);
            var composed = new byte[length];
            var edit = CreatePreviewEdit(recipe);
            if (loop)
                for (int frame = 0; frame < FrameCount; frame++)
                {
                    RecordingAuthoredPresentationRenderer.ComposeVideoBoundaryTransition(
                        composed, outgoing, incoming, width, height, stride,
                        transitionProgress: frame / (double)(FrameCount - 1), edit);
                    baked.Add(BakeRounded(composed, width, height, radius));
                }
            else
            {
                RecordingAuthoredPresentationRenderer.ComposeVideoBoundaryTransition(
                    composed, outgoing, incoming, width, height, stride,
                    transitionProgress: PosterProgress(recipe.Kind), edit);
                baked.Add(BakeRounded(composed, width, height, radius));
            }
        }
        catch (Exception ex)
        {
            // After a failure the key stays in _requested, so the same bake is not queued again
            // until the next reset.
            UiWorkJournal.Report("transition-thumbnail", ex);
            foreach (var bitmap in baked) bitmap.Dispose();
            return;
        }
        lock (_gate)
        {
            // A result is stored only if the cache is still live and has not been reset since this
            // bake was queued.
            if (_disposed || generation != _generation)
            {
                foreach (var bitmap in baked) bitmap.Dispose();
                return;
            }
            if (loop) _frames[recipe.Id] = baked.Cast<Bitmap>().ToArray();
            else _posters[recipe.Id] = baked[0];
        }
        Baked?.Invoke(this, EventArgs.Empty);
    }

    // Mid-transition moment for each kind: the dip's swatch, a crossfade's blend,
    // a blinds wipe split between the two cards.
    static double PosterProgress(RecordingTransitionKind kind) => kind switch
    {
        RecordingTransitionKind.DipToColor => 0.34,
        RecordingTransitionKind.Crossfade => 0.5,
        RecordingTransitionKind.Blinds => 0.55,
        _ => 0.5,
    };

    /// <summary>A storyboard poster for the recipe picker, same pipeline as the live cards.</summary>
    public static Bitmap CreateMenuPoster(RecordingTransitionRecipe recipe, int width, int height,
        float radius)
    {
        int stride = width * 4;
        var outgoing = RenderCard(width, height, incoming: false);
        var incoming = RenderCard(width, height, incoming: true);
        var composed = new byte[stride * height];
        RecordingAuthoredPresentationRenderer.ComposeVideoBoundaryTransition(
            composed, outgoing, incoming, width, height, stride,
            transitionProgress: PosterProgress(recipe.Kind), CreatePreviewEdit(recipe));
        return BakeRounded(composed, width, height, radius);
    }

    /// <summary>One side of the thumbnail's abstract storyboard, as straight BGRA for the
    /// compositor: the outgoing side is a window wireframe on indigo, the incoming side a
    /// panel with colored bars on a warm gradient.</summary>
    internal static byte[] RenderCard(int width, int height, bool incoming)
    {
        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        // Pins the managed array so Skia draws straight into it as unpremultiplied BGRA, and the
        // pin is released in the finally block.
        var pixels = new byte[width * 4 * height];
        using var bitmap = new SKBitmap();
        var pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            bitmap.InstallPixels(info, pin.AddrOfPinnedObject(), width * 4);
            using var canvas = new SKCanvas(bitmap);
            float w = width, h = height;
            using var paint = new SKPaint { IsAntialias = true };
            if (!incoming)
            {
                // App window on indigo with a title bar, three block rows and an accent dot.
                using (var gradient = SKShader.CreateLinearGradient(
                    new SKPoint(0, 0), new SKPoint(w, h),
                    new[] { new SKColor(29, 43, 83), new SKColor(58, 78, 156) }, SKShaderTileMode.Clamp))
                {
                    paint.Shader = gradient;
                    canvas.DrawRect(0, 0, w, h, paint);
                    // The shader is cleared so that the solid colors set afterwards are not
                    // replaced by the gradient.
                    paint.Shader = null;
                    // Layout is proportional to the card. On a 160×90 card the panel spans (22.4,
                    // 16.2) to (137.6, 75.6) with a corner radius of 4.5.
                    var panel = new SKRect(w * 0.14f, h * 0.18f, w * 0.86f, h * 0.84f);
                    paint.Color = new SKColor(244, 246, 251);
                    canvas.DrawRoundRect(panel, h * 0.05f, h * 0.05f, paint);
                    paint.Color = new SKColor(39, 45, 63);
                    // The clip keeps the dark title strip, the top 16% of the panel, inside the
                    // panel's rounded top corners, and Restore removes the clip again before the
                    // rows are drawn.
                    canvas.Save();
                    using var clip = new SKRoundRect(panel, h * 0.05f, h * 0.05f);
                    canvas.ClipRoundRect(clip, antialias: true);
                    canvas.DrawRect(panel.Left, panel.Top, panel.Width, panel.Height * 0.16f, paint);
                    canvas.Restore();
                    paint.Color = new SKColor(201, 207, 221);
                    for (int row = 0; row < 3; row++)
                    {
                        // The rows start at 34%, 51% and 68% of the panel height, and the third
                        // row is shorter at 38% of the panel width.
                        float y = panel.Top + panel.Height * (0.34f + row * 0.17f);
                        float rowWidth = panel.Width * (row == 2 ? 0.38f : 0.62f);
                        canvas.DrawRoundRect(new SKRect(panel.Left + panel.Width * 0.08f, y,
                            panel.Left + panel.Width * 0.08f + rowWidth, y + panel.Height * 0.08f),
                            2, 2, paint);
                    }
                    paint.Color = new SKColor(255, 140, 66);
                    canvas.DrawCircle(panel.Right - panel.Width * 0.16f,
                        panel.Top + panel.Height * 0.62f, panel.Height * 0.14f, paint);
                }
            }
            else
            {
                // Light panel on a warm gradient with three colored bars along its bottom edge.
                using (var gradient = SKShader.CreateLinearGradient(
                    new SKPoint(0, h), new SKPoint(w, 0),
                    new[] { new SKColor(240, 106, 74), new SKColor(255, 192, 110) }, SKShaderTileMode.Clamp))
                {
                    paint.Shader = gradient;
                    canvas.DrawRect(0, 0, w, h, paint);
                    paint.Shader = null;
                    var panel = new SKRect(w * 0.2f, h * 0.16f, w * 0.8f, h * 0.84f);
                    paint.Color = new SKColor(255, 255, 255, 242);
                    canvas.DrawRoundRect(panel, h * 0.06f, h * 0.06f, paint);
                    var bars = new[] { new SKColor(47, 181, 166), new SKColor(76, 91, 212),
                        new SKColor(240, 106, 74) };
                    float[] barHeights = { 0.42f, 0.66f, 0.30f };
                    float barWidth = panel.Width * 0.16f;
                    for (int i = 0; i < bars.Length; i++)
                    {
                        paint.Color = bars[i];
                        // Bar left edges fall at 17%, 42% and 67% of the panel width. Every bar
                        // ends 14% of the panel height above the bottom, and the bars rise by 42%,
                        // 66% and 30%.
                        float left = panel.Left + panel.Width * (0.17f + i * 0.25f);
                        float barTop = panel.Bottom - panel.Height * (0.14f + barHeights[i]);
                        canvas.DrawRoundRect(new SKRect(left, barTop, left + barWidth,
                            panel.Bottom - panel.Height * 0.14f), 2, 2, paint);
                    }
                }
            }
            canvas.Flush();
        }
        finally { pin.Free(); }
        return pixels;
    }

    /// <summary>Clips the straight-alpha composite to rounded corners and copies it,
    /// premultiplied, into a GDI+ bitmap.</summary>
    static unsafe Bitmap BakeRounded(byte[] straightBgra, int width, int height, float radius)
    {
        // Uses premultiplied ARGB so the premultiplied Skia surface can be copied in byte for
        // byte, without any conversion.
        var bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        try
        {
            fixed (byte* source = straightBgra)
            using (var straight = new SKBitmap())
            {
                straight.InstallPixels(
                    new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul),
                    (IntPtr)source, width * 4);
                using var surface = SKSurface.Create(new SKImageInfo(
                    width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
                var std = surface.Canvas;
                std.Clear(SKColors.Transparent);
                using var clip = new SKRoundRect(new SKRect(0, 0, width, height), radius, radius);
                std.ClipRoundRect(clip, antialias: true);
                // Nearest sampling at a 1:1 scale copies the pixels unfiltered, and only the
                // antialiased rounded clip changes any alpha values.
                std.DrawBitmap(straight, 0, 0, new SKSamplingOptions(SKFilterMode.Nearest), null);
                using var pixmap = surface.PeekPixels();
                var data = bitmap.LockBits(new Rectangle(0, 0, width, height),
                    System.Drawing.Imaging.ImageLockMode.WriteOnly, bitmap.PixelFormat);
                try
                {
                    // Rows are copied one at a time because Skia's row bytes and GDI+'s stride can
                    // differ. Each copy moves width×4 bytes, with the offsets computed in long.
                    for (int row = 0; row < height; row++)
                        Buffer.MemoryCopy((void*)(pixmap.GetPixels() + row * (long)pixmap.RowBytes),
                            (void*)(data.Scan0 + row * (long)data.Stride),
                            data.Stride, width * 4L);
                }
                finally { bitmap.UnlockBits(data); }
            }
            return bitmap;
        }
        catch { bitmap.Dispose(); throw; }
    }

    /// <summary>
    /// Once the flag is set, Paint returns false and any bake still running disposes its own result
    /// rather than storing it.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            ResetLocked(Size.Empty, 0);
        }
    }
}
