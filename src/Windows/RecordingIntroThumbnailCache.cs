using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Windows;

/// <summary>
/// Live thumbnails for the Intro library tiles: the authored presentation
/// renderer's frames, animated only while the tile is hovered. They are the same
/// bytes the recording renders, so a tile's motion is the finished video shrunk,
/// not an approximation of it.
/// Eighteen frames are kept per preset, and only a few presets keep their animated
/// frames at once. Only the hold frame is rendered until the preset is first
/// hovered; a new hold frame dissolves in over the previous one rather than
/// snapping. A frame that fails to render stays blank.
/// </summary>
internal sealed class RecordingIntroThumbnailCache : IDisposable
{
    /// <summary>Frames in one animation loop.</summary>
    public const int FrameCount = 18;
    /// <summary>At most this many presets animate at once; earlier frames are released.</summary>
    private const int MaximumAnimatedPresets = 3;
    private const int AnimationIntervalMs = 83; // FrameCount frames span a 1.5 s loop
    private const string SampleHeadline = "Make it clear.";
    private const string SampleSubtitle = "A short subtitle";

    private readonly object _gate = new();
    private readonly Dictionary<string, Bitmap[]> _frames = [];
    private readonly HashSet<(string Preset, bool Animated)> _requested = [];
    private readonly List<string> _animatedOrder = [];
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = AnimationIntervalMs };
    /// <summary>The previous replay's last frame per preset, held under a new signature.</summary>
    private readonly Dictionary<string, Bitmap> _stale = [];
    /// <summary>Stopwatch timestamp of each adopted hold frame, awaiting its fade-in.</summary>
    private readonly Dictionary<string, long> _arrivedAt = [];
    /// <summary>The incoming hold drawn over the preserved old one until it settles.</summary>
    private readonly Dictionary<string, Bitmap> _fadingFrom = [];
    /// <summary>Tiles whose incoming frame is still fading.</summary>
    private readonly Dictionary<string, (Control Owner, Rectangle Rect)> _fadingTiles = [];
    private UiAnimation? _arrivalFade;
    private IntroThumbnailStyle? _style;
    private Size _size;
    private float _radius;
    private int _generation;
    private bool _disposed;
    private Control? _hoverOwner;
    private Rectangle _hoverRect;
    private long _lastHoverPaint;
    private int _tick;

    /// <summary>Test hook: animate and repaint every live tile regardless of hover.</summary>
    public static bool DebugAnimateAll { get; set; }

    public RecordingIntroThumbnailCache()
    {
        _timer.Tick += (_, _) => OnTick();
    }

    public void SetStyle(IntroThumbnailStyle style)
    {
        lock (_gate)
        {
            if (_style == style) { return; }
            _style = style;
            ResetLocked(true);
        }
    }

    public void Reset()
    {
        lock (_gate) { ResetLocked(true); }
    }

    /// <summary>Draws one tile, animating while <paramref name="hover"/> is set.
    /// Callers own and reuse <paramref name="graphics"/>; this never disposes it.</summary>
    public void Paint(Graphics graphics, Control owner, RectangleF art, float radius, string preset, bool hover)
    {
        // Clamped to at least one pixel so a collapsed tile never asks for a zero-sized bitmap.
        var size = new Size(Math.Max(1, (int)MathF.Round(art.Width)), Math.Max(1, (int)MathF.Round(art.Height)));
        // With motion disabled or in high contrast, only the hold frame is drawn and no animated
        // frames are requested.
        var animate = (hover || DebugAnimateAll) && UiMotion.MovementEnabled && !SystemInformation.HighContrast;
        var fading = false;
        lock (_gate)
        {
            if (_disposed || _style is null) { return; }
            // Frames baked for the old size or corner radius would be stretched or clipped
            // wrongly, so this reset drops the stale holds too.
            if (size != _size || MathF.Abs(radius - _radius) > 0.01f)
            {
                _size = size;
                _radius = radius;
                ResetLocked();
            }
            if (!_frames.TryGetValue(preset, out var frames))
            {
                frames = new Bitmap[FrameCount];
                _frames[preset] = frames;
            }
            var index = animate ? _tick % FrameCount : HoldFrameIndex;
            // Falls back from the wanted frame to this generation's hold, then to the previous
            // generation's hold, so a tile keeps showing something while a re-render is pending.
            var current = frames[index] ?? frames[HoldFrameIndex] ?? _stale.GetValueOrDefault(preset);
            // The set of requests removes duplicates, so each generation queues at most one hold
            // and one animated render per preset.
            RequestLocked(preset, animate && frames[index] is null);
            // A hover request renders every frame including the hold, but the hold is requested on
            // its own as well so a still appears without waiting for the full loop.
            if (frames[HoldFrameIndex] is null) { RequestLocked(preset, false); }
            if (current is not null)
            {
                var destination = new Rectangle(
                    (int)MathF.Round(art.X), (int)MathF.Round(art.Y), size.Width, size.Height);
                var alpha = ArrivalAlphaLocked(preset);
                if (alpha < 1f)
                {
                    fading = true;
                    if (_fadingFrom.TryGetValue(preset, out var older))
                    {
                        graphics.DrawImage(older, destination);
                    }
                    using var fadeAttributes = new ImageAttributes();
                    // Matrix33 scales the alpha channel, so the new frame is drawn at the current
                    // fade progress over the old one.
                    fadeAttributes.SetColorMatrix(new ColorMatrix { Matrix33 = alpha });
                    graphics.DrawImage(
                        current, destination, 0, 0, current.Width, current.Height,
                        GraphicsUnit.Pixel, fadeAttributes);
                }
                else
                {
                    graphics.DrawImage(current, destination);
                    // Once fully faded in, the arrival stamp and the old frame underneath are no
                    // longer needed.
                    _arrivedAt.Remove(preset);
                    if (_fadingFrom.Remove(preset, out var older)) { older.Dispose(); }
                }
            }
        }
        if (fading)
        {
            // TryAdd fails when the tile is already fading; if the shared fade is still running it
            // keeps its lifetime.
            if (!_fadingTiles.TryAdd(preset,
                    (owner, Rectangle.Inflate(Rectangle.Round(art), 2, 2)))
                && _arrivalFade is { IsRunning: true })
            {
                // Tiles stagger within the same layout pass. Keep one lifetime for the
                // group instead of restarting it on each intermediate finish edge.
            }
            else
            {
                _arrivalFade?.Cancel();
                _arrivalFade = UiAnimation.Run(owner, 120, MotionEasing.Linear,
                    _ => InvalidateFadingTiles());
            }
        }
        else { _fadingTiles.Remove(preset); }
        if (animate)
        {
            _hoverOwner = owner;
            // Debug mode repaints the whole client area, since every tile animates.
            _hoverRect = DebugAnimateAll ? owner.ClientRectangle
                : Rectangle.Inflate(Rectangle.Round(art), 2, 2);
            _lastHoverPaint = Environment.TickCount64;
            if (!_timer.Enabled) { _timer.Start(); }
        }
    }

    /// <summary>Fade-in progress for a preset's just-adopted hold frame.</summary>
    private float ArrivalAlphaLocked(string preset)
    {
        // High contrast skips the dissolve and draws the frame fully opaque.
        if (!_arrivedAt.TryGetValue(preset, out var startedAt) ||
            SystemInformation.HighContrast)
        {
            return 1f;
        }
        var durationMs = UiMotion.Duration(120);
        // A zero duration from reduced motion settings shows the new frame at once.
        if (durationMs <= 0) { return 1f; }
        // For a 120 ms fade, 60 ms after arrival gives alpha 0.5; anything past the duration
        // clamps to 1.
        var t = Math.Clamp(Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds / durationMs, 0, 1);
        return (float)t;
    }

    private void InvalidateFadingTiles()
    {
        foreach (var (owner, rect) in _fadingTiles.Values)
        {
            if (!owner.IsDisposed) { owner.Invalidate(rect); }
        }
    }

    /// <summary>The held frame: the finished preview's still for this tile.</summary>
    private static int HoldFrameIndex => FrameCount / 2;

    private void OnTick()
    {
        // The timer ticks on the UI thread and reads these fields without the lock, as Paint
        // writes them only outside it.
        if (_disposed) { return; }
        var owner = _hoverOwner;
        // Hover paints refresh this stamp on every tick; if none arrives for 400 ms, the pointer
        // has left or the tile stopped repainting, so the loop stops.
        if (owner is null || owner.IsDisposed || !owner.Visible
            || Environment.TickCount64 - _lastHoverPaint > 400)
        {
            _timer.Stop();
            _hoverOwner = null;
            return;
        }
        _tick++;
        // Debug mode repaints every live tile each frame; normal hover repaints only
        // its own rectangle. The cache itself is identical in both.
        if (DebugAnimateAll) { InvalidateOwners?.Invoke(); }
        else { owner.Invalidate(_hoverRect); }
    }

    private void ResetLocked(bool keepStale = false)
    {
        // Bumping the generation makes every in-flight render discard its results at the next
        // IsStale or Store check, without having to cancel any task.
        _generation++;
        if (!keepStale) { ClearStaleLocked(); }
        foreach (var old in _fadingFrom.Values) { old.Dispose(); }
        _fadingFrom.Clear();
        _arrivedAt.Clear();
        foreach (var (preset, frames) in _frames)
        {
            for (var i = 0; i < frames.Length; i++)
            {
                // The hold frame outlives the rebake: it becomes the stale
                // replacement while the new render of the same preset is pending.
                if (keepStale && i == HoldFrameIndex && frames[i] is { } incoming)
                {
                    // A hold kept over from an earlier reset is disposed before it is replaced, so
                    // each preset holds at most one stale bitmap.
                    if (_stale.Remove(preset, out var previous)) { previous.Dispose(); }
                    _stale[preset] = incoming;
                    continue;
                }
                frames[i]?.Dispose();
            }
        }
        _frames.Clear();
        _requested.Clear();
        _animatedOrder.Clear();
    }

    private void ClearStaleLocked()
    {
        foreach (var frame in _stale.Values) { frame.Dispose(); }
        _stale.Clear();
    }

    /// <summary>Fire-and-forget render of one preset's frame(s) on a .NET task.
    /// At most <see cref="MaximumAnimatedPresets"/> presets keep their animated
    /// frames; the hold frame of every cached preset always survives.</summary>
    private void RequestLocked(string preset, bool animated)
    {
        if (_style is null || !_requested.Add((preset, animated))) { return; }
        if (animated)
        {
            // Moving the preset to the end keeps the list in least-recently-requested order, so
            // the front entry is the one evicted.
            _animatedOrder.Remove(preset);
            _animatedOrder.Add(preset);
            // The visual review animates every tile on purpose; live hover keeps the
            // small least-recently-used window. The hold frame always survives.
            while (_animatedOrder.Count > (DebugAnimateAll ? int.MaxValue : MaximumAnimatedPresets))
            {
                var oldest = _animatedOrder[0];
                _animatedOrder.RemoveAt(0);
                // Dropping the request lets a later hover on the evicted preset queue its animated
                // render again.
                _requested.Remove((oldest, true));
                if (_frames.TryGetValue(oldest, out var frames))
                {
                    for (var i = 0; i < frames.Length; i++)
                    {
                        if (i == HoldFrameIndex) { continue; }
                        frames[i]?.Dispose();
                        frames[i] = null;
                    }
                }
            }
        }
        // The job snapshots style, size, radius and generation under the lock, because the render
        // runs off the lock and these fields can change meanwhile.
        var job = new RenderJob(preset, animated, _style, _size, _radius, _generation);
        Task.Run(() => Render(job));
    }
    private void Render(RenderJob job)
    {
        try
        {
            var scene = BuildScene(job.Preset, job.Style);
            var timing = scene.ResolveTiming();
            var width = job.Size.Width;
            var height = job.Size.Height;
            var stride = width * 4;
            // One buffer is reused for every frame; Bake copies it into a new bitmap before the
            // next frame overwrites it.
            var pixels = new byte[stride * height];
            var logoPng = scene.LogoPng;
            using var decodedLogo = logoPng is { Length: > 0 } ? SKBitmap.Decode(logoPng) : null;
            var background = scene.ResolveRenderBackground();
            var opaque = background is null || background.IsOpaque;
            for (var i = 0; i < FrameCount; i++)
            {
                if (!job.Animated && i != HoldFrameIndex) { continue; }
                // Checked before each frame so a superseded job stops early instead of rendering
                // all 18.
                if (IsStale(job)) { return; }
                long t;
                if (i == HoldFrameIndex)
                {
                    // The held still is taken a third of the way into the hold.
                    t = timing.HoldStart100Nanoseconds + timing.HoldDuration100Nanoseconds / 3;
                }
                else
                {
                    // Frame i is taken at i/18 of the scene; for a 3 s scene, frame 1 is at about
                    // 0.167 s and frame 17 at about 2.83 s.
                    t = (long)(timing.Duration100Nanoseconds * (i / (double)FrameCount));
                }
                GaldaVio.Imaging.RecordingAuthoredPresentationRenderer.RenderIntroFrameWithDecodedLogo(
                    pixels, width, height, stride,
                    Math.Min(t, timing.Duration100Nanoseconds - 1), scene, decodedLogo);
                // A false Store means the job's generation is over; the remaining frames would be
                // thrown away anyway.
                if (!Store(job, i, Bake(pixels, width, height, job.Radius, opaque))) { return; }
            }
        }
        catch (Exception ex)
        {
            // Throwing inside Task.Run would drop off the UI thread with no trace
            // at all; a frame that fails to render just stays blank.
            UiWorkJournal.Report("intro-thumbnail", ex);
        }
    }

    private bool IsStale(RenderJob job)
    {
        lock (_gate) { return _disposed || job.Generation != _generation; }
    }

    private bool Store(RenderJob job, int index, Bitmap baked)
    {
        lock (_gate)
        {
            // A missing entry means a reset cleared the dictionary after this job was queued, so
            // the frame is discarded.
            if (_disposed || job.Generation != _generation
                || !_frames.TryGetValue(job.Preset, out var frames))
            {
                baked.Dispose();
                return false;
            }
            frames[index]?.Dispose();
            frames[index] = baked;
            if (index == HoldFrameIndex)
            {
                // The old hold stays on screen beneath the new one and dissolves only
                // after the replacement has been adopted, so a changed subtitle fades
                // rather than snapping.
                if (_stale.Remove(job.Preset, out var previous))
                {
                    if (_fadingFrom.Remove(job.Preset, out var older)) { older.Dispose(); }
                    _fadingFrom[job.Preset] = previous;
                }
                _arrivedAt[job.Preset] = Stopwatch.GetTimestamp();
            }
        }
        // Animated frames of a non-animated job are never stored, so this repaints for every
        // stored frame.
        if (index == HoldFrameIndex || job.Animated) { InvalidateOwners?.Invoke(); }
        return true;
    }

    /// <summary>Invalidates every live Intro tile. Set by the owning window.</summary>
    public Action? InvalidateOwners { get; set; }

    /// <summary>The sample scene a tile renders for a preset: the style's settings
    /// (accent, motion, background, logo) with fixed sample text.</summary>
    internal static RecordingIntroScene BuildScene(string styleId, IntroThumbnailStyle style)
    {
        var resolved = IntroStyleLibrary.Resolve(styleId);
        byte[]? png = null;
        if (resolved.UsesLogo)
        {
            var ownedLogo = style.LogoPng;
            png = ownedLogo is { Length: > 0 } ? ownedLogo : PlaceholderLogoPng.Value;
        }
        // A tile always carries the title and its supporting line so every stage fades
        // into the text it is known for, and mixed presets read as one set.
        var entrance = (long)(resolved.EntranceSeconds * 10_000_000);
        var hold = (long)(resolved.HoldSeconds * 10_000_000);
        var exit = (long)(resolved.ExitSeconds * 10_000_000);
        return new RecordingIntroScene(
            Guid.Empty,
            entrance + hold + exit,
            SampleHeadline,
            SampleSubtitle,
            resolved.Id,
            style.Animation,
            png,
            style.BackgroundColorBgra)
        {
            EntranceDuration100Nanoseconds = entrance,
            HoldDuration100Nanoseconds = hold,
            ExitDuration100Nanoseconds = exit,
            ScreenPngs = resolved.UsesScreens ? style.ScreenPngs : null,
            FontFamily = style.FontFamily,
            AccentColorBgra = style.AccentColorBgra,
            TextColorBgra = style.TextColorBgra,
            Kicker = resolved.UsesSlot("kicker") ? "Chapter one" : string.Empty,
            KeywordSelection = resolved.UsesSlot("keyword") ? "clear" : string.Empty,
            BackgroundSource = style.BackgroundSource == "style" ? style.BackgroundSource
                : style.Background is null ? null : "custom",
            Background = style.Background
        }.Normalize();
    }

    /// <summary>Clips a rendered frame to the tile's rounded corners, over a
    /// checkerboard where the background is not opaque.</summary>
    private static unsafe Bitmap Bake(byte[] pixels, int width, int height, float radius, bool opaque)
    {
        // Premultiplied ARGB has the same byte layout as Skia's premultiplied Bgra8888, so rows
        // are copied straight across with no conversion.
        var shared = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
        try
        {
            using var surface = SKSurface.Create(new SKImageInfo(width, height,
                SKColorType.Bgra8888, SKAlphaType.Premul));
            var canvas = surface.Canvas;
            canvas.Clear(SKColors.Transparent);
            using var rounded = new SKRoundRect(
                new SKRect(0, 0, width, height), radius, radius);
            canvas.ClipRoundRect(rounded, SKClipOperation.Intersect, antialias: true);
            if (!opaque) { DrawChecker(canvas, width, height); }
            fixed (byte* buffer = pixels)
            using (var image = SKImage.FromPixels(
                new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul),
                (IntPtr)buffer, width * 4))
            {
                // Source and destination are the same size, so nearest sampling copies pixels one
                // to one.
                canvas.DrawImage(image, 0, 0, new SKSamplingOptions(SKFilterMode.Nearest), null);
                canvas.Flush();
            }
            using var raster = surface.PeekPixels();
            var data = shared.LockBits(new Rectangle(0, 0, width, height),
                ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
            try
            {
                for (var y = 0; y < height; y++)
                {
                    var source = raster.GetPixels() + (nint)y * raster.RowBytes;
                    var target = (byte*)data.Scan0 + (nint)y * data.Stride;
                    // Copies only width * 4 bytes per row, because the bitmap's stride and Skia's
                    // row bytes may both be padded and need not match.
                    Buffer.MemoryCopy((void*)source, target, data.Stride, width * 4L);
                }
            }
            finally { shared.UnlockBits(data); }
            return shared;
        }
        catch
        {
            // The bitmap belongs to the caller only on success; on failure it is freed here before
            // the exception is rethrown.
            shared.Dispose();
            throw;
        }
    }

    private static void DrawChecker(SKCanvas canvas, int width, int height)
    {
        using var lightPaint = new SKPaint { Color = new SKColor(58, 61, 70) };
        using var darkPaint = new SKPaint { Color = new SKColor(42, 44, 51) };
        canvas.DrawRect(0, 0, width, height, lightPaint);
        for (var y = 0; y < height; y += 6)
        {
            // Odd rows start 6 px in, so the 6 px dark squares alternate into a checkerboard.
            for (var x = (y / 6 % 2) * 6; x < width; x += 12)
            {
                canvas.DrawRect(x, y, 6, 6, darkPaint);
            }
        }
    }

    /// <summary>A flat 128x128 monogram for presets with no logo yet. Cached per process.</summary>
    private static readonly Lazy<byte[]> PlaceholderLogoPng = new(CreatePlaceholderLogo);

    private static byte[] CreatePlaceholderLogo()
    {
        using var surface = SKSurface.Create(new SKImageInfo(128, 128, SKColorType.Bgra8888, SKAlphaType.Premul));
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.Transparent);
        using var roundRect = new SKRoundRect(new SKRect(8, 8, 120, 120), 28, 28);
        using var background = new SKPaint { Color = new SKColor(111, 140, 255), IsAntialias = true };
        canvas.DrawRoundRect(roundRect, background);
        using var inner = new SKPaint { Color = SKColors.White.WithAlpha(230), IsAntialias = true };
        canvas.DrawCircle(64, 64, 26, inner);
        using var image = surface.Snapshot();
        using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
        return encoded.ToArray();
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) { return; }
            _disposed = true;
            // Disposing also releases the stale holds, since nothing will draw them again.
            ResetLocked();
        }
        _arrivalFade?.Cancel();
        _fadingTiles.Clear();
        _timer.Dispose();
    }

    private sealed record RenderJob(
        string Preset, bool Animated, IntroThumbnailStyle Style,
        Size Size, float Radius, int Generation);
}
