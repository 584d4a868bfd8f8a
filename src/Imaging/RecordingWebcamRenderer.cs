/*
 * Turns one camera frame into a sprite for a single layer and blends sprites into a BGRA frame.
 * Render returns its cached sprite while the frame object, layer and frame size are unchanged;
 * otherwise Draw runs. Draw asks PreparePicture to crop, scale, smooth and grade the camera into
 * _work, then draws the shadow, the clipped picture and the border into a buffer covering the
 * layer plus shadow bleed. Sprite buffers come from a ring of four, so a sprite's pixels are
 * overwritten once the ring comes back to its buffer. Fade keeps a second ring of four, and
 * Composite draws a sprite onto a frame.
 */
using GaldaVio.Core;

namespace GaldaVio.Imaging;

internal sealed class RecordingWebcamRenderer
{
    /// <summary>
    /// Size of both buffer rings, which is how many later draws (or fades) a returned sprite's
    /// pixels survive before reuse.
    /// </summary>
    private const int BufferRotation = 4;

    /// <summary>
    /// Alpha is 0.6 times the layer's shadow percentage, Sigma is the blur spread and OffsetY the
    /// downward shift, all in pixels.
    /// </summary>
    private readonly record struct Shadow(double Alpha, double Sigma, double OffsetY);

    private readonly record struct Picture(byte[] Pixels, int Width, int Height);

    private readonly byte[][] _buffers = new byte[BufferRotation][];
    private readonly byte[][] _fadeBuffers = new byte[BufferRotation][];
    private int _nextFadeBuffer;
    private readonly RecordingWebcamSmoothing _smoothing = new();
    /// <summary>
    /// Grown only, never shrunk; every Picture aliases it, so a picture is only valid until the
    /// next PreparePicture.
    /// </summary>
    private byte[] _work = [];
    private int _nextBuffer;

    /// <summary>
    /// Compared by reference, so only the same frame object counts as a cache hit.
    /// </summary>
    private object? _frameIdentity;
    private RecordingWebcamLayer? _layer;
    private (int X, int Y) _frameSize;
    private RecordingWebcamSprite? _sprite;
    /// <summary>
    /// The cube text that produced _lut, compared by reference in ResolveLut.
    /// </summary>
    private string? _lutText;
    private RecordingCubeLut? _lut;

    public RecordingWebcamSprite? Render(RecordingPreviewFrame camera, RecordingWebcamLayer layer, int frameWidth, int frameHeight)
    {
        ArgumentNullException.ThrowIfNull(camera);
        ArgumentNullException.ThrowIfNull(layer);
        // Anything under 2 pixels on a side draws nothing and leaves the cache as it was.
        if (frameWidth < 2 || frameHeight < 2 || camera.Width < 2 || camera.Height < 2)
        {
            return null;
        }

        if (_sprite is not null && ReferenceEquals(_frameIdentity, camera) && Equals(_layer, layer) &&
            _frameSize == (frameWidth, frameHeight))
        {
            return _sprite;
        }

        // A null result is stored too, and the next call redraws because the hit test needs a
        // non-null _sprite.
        _sprite = Draw(camera, layer, frameWidth, frameHeight);
        _frameIdentity = camera;
        _layer = layer;
        _frameSize = (frameWidth, frameHeight);
        return _sprite;
    }

    private RecordingWebcamSprite? Draw(RecordingPreviewFrame camera, RecordingWebcamLayer layer, int frameWidth, int frameHeight)
    {
        RecordingWebcamRect bounds = layer.Bounds(frameWidth, frameHeight);
        Shadow shadow = ShadowOf(layer, bounds);
        // Three sigma covers the visible blur plus the offset; e.g. bounds 200x150 give basis 150,
        // sigma 10.5, offset 5.25, bleed 36.75.
        double bleed = shadow.Alpha > 0 ? shadow.Sigma * 3 + Math.Abs(shadow.OffsetY) : 0;

        // The sprite's extent is clamped to the frame, so Left and Top are never negative.
        int x0 = Math.Max(0, (int)Math.Floor(bounds.Left - bleed));
        int y0 = Math.Max(0, (int)Math.Floor(bounds.Top - bleed));
        int x1 = Math.Min(frameWidth, (int)Math.Ceiling(bounds.Right + bleed));
        int y1 = Math.Min(frameHeight, (int)Math.Ceiling(bounds.Bottom + bleed));
        if (x1 - x0 < 2 || y1 - y0 < 2)
        {
            return null;
        }

        int width = x1 - x0;
        int height = y1 - y0;
        Picture picture = PreparePicture(camera, layer, bounds);
        // The buffer may still hold an older sprite, so it is cleared to transparent before Skia
        // draws only the shadow and shape.
        byte[] pixels = TakeBuffer(checked(width * height * 4));
        Array.Clear(pixels, 0, width * height * 4);

        SkiaSharp.SKImageInfo info = new(width, height, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul);
        // Pinned so the surface can render straight into the managed array; freed in finally even
        // if mapping throws.
        System.Runtime.InteropServices.GCHandle pinned = System.Runtime.InteropServices.GCHandle.Alloc(pixels, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            using SkiaSharp.SKSurface surface = SkiaSharp.SKSurface.Create(info, pinned.AddrOfPinnedObject(), width * 4)
                                               ?? throw new InvalidOperationException("Could not map the camera layer.");
            SkiaSharp.SKCanvas canvas = surface.Canvas;
            // Layer bounds moved into sprite-local coordinates by subtracting the sprite origin.
            SkiaSharp.SKRect shape = new((float)(bounds.Left - x0), (float)(bounds.Top - y0), (float)(bounds.Right - x0), (float)(bounds.Bottom - y0));
            float radius = (float)layer.CornerRadius(bounds.Width, bounds.Height);
            using SkiaSharp.SKRoundRect rect = new(shape, radius, radius);

            // Drawn first so the picture covers it; Save/Restore keeps the offset from reaching
            // the picture.
            if (shadow.Alpha > 0)
            {
                using SkiaSharp.SKPaint ink = new()
                {
                    IsAntialias = true,
                    Color = new SkiaSharp.SKColor(0, 0, 0, (byte)Math.Round(255 * shadow.Alpha)),
                    MaskFilter = SkiaSharp.SKMaskFilter.CreateBlur(SkiaSharp.SKBlurStyle.Normal, (float)shadow.Sigma)
                };
                canvas.Save();
                canvas.Translate(0, (float)shadow.OffsetY);
                canvas.DrawRoundRect(rect, ink);
                canvas.Restore();
            }

            canvas.Save();
            // Anti-aliased clip gives the picture its rounded corners.
            canvas.ClipRoundRect(rect, SkiaSharp.SKClipOperation.Intersect, true);
            DrawPicture(canvas, picture, shape);
            canvas.Restore();

            // Drawn last so the stroke sits over the picture's edge.
            DrawBorder(canvas, layer, shape, radius, frameHeight);
            canvas.Flush();
        }
        finally
        {
            pinned.Free();
        }

        // Pixels are premultiplied BGRA with a row stride of width times 4.
        return new RecordingWebcamSprite(pixels, x0, y0, width, height, layer.TakesSceneLook);
    }

    private static Shadow ShadowOf(RecordingWebcamLayer layer, RecordingWebcamRect bounds)
    {
        double basis = Math.Min(bounds.Width, bounds.Height);
        // E.g. Shadow 50 on a 150-pixel basis gives alpha 0.3, sigma 10.5 and offset 5.25; sigma
        // never drops below 1.
        return new(0.6 * layer.Shadow / 100.0, Math.Max(1, basis * 0.07), basis * 0.035);
    }

    private Picture PreparePicture(RecordingPreviewFrame camera, RecordingWebcamLayer layer, RecordingWebcamRect bounds)
    {
        double aspect = layer.Aspect;
        double cropWidth = camera.Width;
        double cropHeight = camera.Height;
        // Takes the largest centred crop of the layer's aspect, then narrows it by Zoom; e.g.
        // 1280x720 at aspect 1 and zoom 2 gives a 360x360 crop at (460,180).
        if (cropWidth / cropHeight > aspect)
        {
            cropWidth = cropHeight * aspect;
        }
        else
        {
            cropHeight = cropWidth / aspect;
        }

        cropWidth /= layer.Zoom;
        cropHeight /= layer.Zoom;
        SkiaSharp.SKRect crop = SkiaSharp.SKRect.Create(
            (float)((camera.Width - cropWidth) / 2), (float)((camera.Height - cropHeight) / 2), (float)cropWidth, (float)cropHeight);

        // The picture is never larger than the crop, so any upscaling to the layer happens later
        // in DrawPicture; e.g. 200-pixel bounds and a 360-pixel crop give 200.
        int width = Math.Max(2, (int)Math.Round(Math.Min(bounds.Width, cropWidth)));
        int height = Math.Max(2, (int)Math.Round(Math.Min(bounds.Height, cropHeight)));
        int length = checked(width * height * 4);
        if (_work.Length < length)
        {
            _work = new byte[length];
        }

        System.Runtime.InteropServices.GCHandle input = System.Runtime.InteropServices.GCHandle.Alloc(camera.BgraPixels, System.Runtime.InteropServices.GCHandleType.Pinned);
        System.Runtime.InteropServices.GCHandle output = System.Runtime.InteropServices.GCHandle.Alloc(_work, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            using SkiaSharp.SKImage source = SkiaSharp.SKImage.FromPixels(
                new SkiaSharp.SKImageInfo(camera.Width, camera.Height, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Opaque),
                input.AddrOfPinnedObject(), camera.Stride);
            using SkiaSharp.SKSurface surface = SkiaSharp.SKSurface.Create(
                                                    new SkiaSharp.SKImageInfo(width, height, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul),
                                                    output.AddrOfPinnedObject(), width * 4)
                                               ?? throw new InvalidOperationException("Could not map the camera picture.");
            SkiaSharp.SKCanvas canvas = surface.Canvas;
            // A horizontal flip around the picture's centre.
            if (layer.Mirror)
            {
                canvas.Translate(width, 0);
                canvas.Scale(-1, 1);
            }

            // Shrinking by more than 1.5 times uses mipmapped linear sampling, otherwise Mitchell
            // cubic.
            bool oversampled = cropWidth / width > 1.5;
            canvas.DrawImage(source, crop, SkiaSharp.SKRect.Create(width, height),
                oversampled
                    ? new SkiaSharp.SKSamplingOptions(SkiaSharp.SKFilterMode.Linear, SkiaSharp.SKMipmapMode.Linear)
                    : new SkiaSharp.SKSamplingOptions(SkiaSharp.SKCubicResampler.Mitchell));
            canvas.Flush();
        }
        finally
        {
            output.Free();
            input.Free();
        }

        // Smoothing and the LUT run in place on _work only after the surface is gone and the pins
        // are freed.
        if (layer.Smoothing > 0)
        {
            _smoothing.Apply(_work, width, height, layer.Smoothing);
        }
        // Grading applies only when the layer uses its own look, has cube text and a positive
        // amount.
        if (layer.Look == RecordingWebcamLook.Own && layer.LutCube is string cube && layer.LutAmount > 0)
        {
            ApplyLut(_work, width, height, ResolveLut(cube), layer.LutAmount);
        }
        return new Picture(_work, width, height);
    }

    private static void DrawPicture(SkiaSharp.SKCanvas canvas, Picture picture, SkiaSharp.SKRect shape)
    {
        System.Runtime.InteropServices.GCHandle handle = System.Runtime.InteropServices.GCHandle.Alloc(picture.Pixels, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            using SkiaSharp.SKImage image = SkiaSharp.SKImage.FromPixels(
                new SkiaSharp.SKImageInfo(picture.Width, picture.Height, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Opaque),
                handle.AddrOfPinnedObject(), picture.Width * 4);
            // Stretches the whole picture onto the shape; the caller's clip supplies the corners.
            canvas.DrawImage(image, SkiaSharp.SKRect.Create(picture.Width, picture.Height), shape,
                new SkiaSharp.SKSamplingOptions(SkiaSharp.SKCubicResampler.Mitchell));
        }
        finally
        {
            handle.Free();
        }
    }

    private static void DrawBorder(SkiaSharp.SKCanvas canvas, RecordingWebcamLayer layer, SkiaSharp.SKRect shape, float radius, int frameHeight)
    {
        if (layer.BorderWidth <= 0)
        {
            return;
        }

        // BorderWidth is given for a 1080-line frame; e.g. 4 at 720 lines strokes 2.67 pixels.
        float stroke = (float)(layer.BorderWidth * frameHeight / 1080.0);
        // Insetting by half the stroke keeps the whole stroke inside the shape; a border wider
        // than the shape draws nothing.
        SkiaSharp.SKRect inset = SkiaSharp.SKRect.Inflate(shape, -stroke / 2, -stroke / 2);
        if (inset.Width <= 0 || inset.Height <= 0)
        {
            return;
        }

        // Read with alpha in the top byte, then red, green and blue.
        uint argb = layer.BorderColorBgra;
        using SkiaSharp.SKPaint paint = new()
        {
            IsAntialias = true,
            Style = SkiaSharp.SKPaintStyle.Stroke,
            StrokeWidth = stroke,
            Color = new SkiaSharp.SKColor((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb, (byte)(argb >> 24))
        };
        // Shrinking the radius by half the stroke keeps the stroke's outer edge on the shape's
        // corner.
        float joinRadius = Math.Max(0, radius - stroke / 2);
        using SkiaSharp.SKRoundRect rect = new(inset, joinRadius, joinRadius);
        canvas.DrawRoundRect(rect, paint);
    }

    private RecordingCubeLut ResolveLut(string cube)
    {
        // A different string instance is parsed again even if its text is the same.
        if (!ReferenceEquals(_lutText, cube) || _lut is null)
        {
            _lut = RecordingCubeLut.Parse(cube);
            _lutText = cube;
        }
        return _lut;
    }

    private static void ApplyLut(byte[] pixels, int width, int height, RecordingCubeLut lut, int amount)
    {
        // Each parallel iteration touches only its own row, so rows need no locking.
        float mix = amount / 100f;
        Parallel.For(0, height, y =>
        {
            int offset = y * width * 4;
            for (int x = 0; x < width; x++)
            {
                int at = offset + x * 4;
                // Bytes are BGRA, so the vector holds red, green, blue scaled to 0..1.
                System.Numerics.Vector3 original = new System.Numerics.Vector3(pixels[at + 2], pixels[at + 1], pixels[at]) / 255;
                System.Numerics.Vector3 graded = System.Numerics.Vector3.Lerp(original, lut.Sample(original), mix) * 255;
                pixels[at] = (byte)Math.Clamp((int)(graded.Z + 0.5f), 0, 255);
                pixels[at + 1] = (byte)Math.Clamp((int)(graded.Y + 0.5f), 0, 255);
                pixels[at + 2] = (byte)Math.Clamp((int)(graded.X + 0.5f), 0, 255);
            }
        });
    }

    private byte[] TakeBuffer(int length)
    {
        int rotation = _nextBuffer;
        _nextBuffer = (_nextBuffer + 1) % BufferRotation;
        byte[]? buffer = _buffers[rotation];
        // Reallocates on any size change, not only growth, so buffer length always equals the
        // sprite size.
        if (buffer is null || buffer.Length != length)
        {
            buffer = new byte[length];
            _buffers[rotation] = buffer;
        }
        return buffer;
    }

    /// <summary>
    /// Scales all four premultiplied channels by opacity, which fades the sprite without changing
    /// its colours. Opacity 1 or more returns the same sprite, and 0 or less clears it; e.g. 0.5
    /// gives factor 128, turning 200 into (25600+128)&gt;&gt;8 = 100.
    /// </summary>
    public RecordingWebcamSprite Fade(RecordingWebcamSprite sprite, double opacity)
    {
        ArgumentNullException.ThrowIfNull(sprite);
        if (opacity >= 1)
        {
            return sprite;
        }

        int length = checked(sprite.Width * sprite.Height * 4);
        ref byte[]? buffer = ref _fadeBuffers[_nextFadeBuffer];
        _nextFadeBuffer = (_nextFadeBuffer + 1) % BufferRotation;
        // Grows only, so the buffer may be longer than this sprite.
        if (buffer is null || buffer.Length < length)
        {
            buffer = new byte[length];
        }

        int factor = (int)Math.Round(Math.Clamp(opacity, 0d, 1d) * 256d);
        byte[] source = sprite.Pixels;
        byte[] faded = buffer;
        for (int at = 0; at < length; at++)
        {
            faded[at] = (byte)((source[at] * factor + 128) >> 8);
        }

        return new RecordingWebcamSprite(faded, sprite.Left, sprite.Top, sprite.Width, sprite.Height, sprite.TakesSceneLook);
    }

    /// <summary>
    /// Blends a premultiplied sprite over a frame whose rows are stride bytes apart, clipped to the
    /// frame's right and bottom edges.
    /// </summary>
    public static void Composite(byte[] frame, int width, int height, int stride, RecordingWebcamSprite sprite)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(sprite);
        int right = Math.Min(width, sprite.Left + sprite.Width);
        int bottom = Math.Min(height, sprite.Top + sprite.Height);
        if (right <= sprite.Left || bottom <= sprite.Top)
        {
            return;
        }

        Parallel.For(sprite.Top, bottom, y =>
        {
            // Minus Left*4 so the column x can index the sprite row directly.
            int overlayRow = (y - sprite.Top) * sprite.Width * 4 - sprite.Left * 4;
            int frameRow = y * stride;
            for (int x = sprite.Left; x < right; x++)
            {
                int source = overlayRow + x * 4;
                int alpha = sprite.Pixels[source + 3];
                if (alpha == 0)
                {
                    continue;
                }

                int destination = frameRow + x * 4;
                int remainder = 255 - alpha;
                int backdropAlpha = frame[destination + 3];

                // With an opaque backdrop or sprite this is plain premultiplied over; e.g. alpha
                // 128 over 200 gives remainder 127 and (25400+127)/255 = 100, plus the sprite
                // value.
                if (backdropAlpha == 255 || remainder == 0)
                {
                    frame[destination] = (byte)(sprite.Pixels[source] + (frame[destination] * remainder + 127) / 255);
                    frame[destination + 1] = (byte)(sprite.Pixels[source + 1] + (frame[destination + 1] * remainder + 127) / 255);
                    frame[destination + 2] = (byte)(sprite.Pixels[source + 2] + (frame[destination + 2] * remainder + 127) / 255);
                    frame[destination + 3] = (byte)(alpha + (backdropAlpha * remainder + 127) / 255);
                    continue;
                }

                // With a partly transparent backdrop, frame colours are treated as straight,
                // weighted by their alpha, and divided back out by the combined weight, so the
                // frame stays straight alpha.
                int carried = backdropAlpha * remainder;
                int weight = alpha * 255 + carried;
                for (int channel = 0; channel < 3; channel++)
                {
                    int blended = sprite.Pixels[source + channel] * 255 + frame[destination + channel] * carried / 255;
                    frame[destination + channel] = (byte)Math.Min(255, (blended * 255 + weight / 2) / Math.Max(1, weight));
                }
                frame[destination + 3] = (byte)((weight + 127) / 255);
            }
        });
    }
}
