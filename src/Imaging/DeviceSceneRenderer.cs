using System.Numerics;
using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Imaging;

/// <summary>
/// Places a picture on a device from the catalogue: the device plate is fitted into the frame
/// inside its margin, the picture is warped onto the plate's screen quad (contained by its aspect,
/// then zoomed and panned when framing is free), and the body, the screen and the parts over the
/// screen (glare, outline) are composed in that order. "Picture space" is the frame's own pixel
/// space with the picture stretched over the whole frame; <see cref="DeviceSceneLayers.PictureToFrame"/>
/// maps it onto the screen.
/// </summary>
internal static partial class DeviceSceneRenderer
{
    // Points per rounded screen corner in the outline.
    private const int CornerSegments = 8;

    /// <summary>Where the plate lands in the frame: its top-left corner and the plate-to-frame scale.</summary>
    internal readonly record struct Placement(float Left, float Top, float Scale)
    {
        public Vector2 Map(Vector2 plate) => new(Left + plate.X * Scale, Top + plate.Y * Scale);
    }

    /// <summary>The layers built for one key, kept while the key stays the same.</summary>
    internal sealed class LayerCache : IDisposable
    {
        private readonly object _gate = new();
        private object? _key;
        private DeviceSceneLayers? _layers;

        public DeviceSceneLayers? GetOrBuild(object? key, Func<DeviceSceneLayers?> build)
        {
            lock (_gate)
            {
                if (key is not null && _layers is not null && Equals(_key, key)) return _layers;
            }

            var built = build();
            lock (_gate)
            {
                _key = key;
                _layers = built;
            }

            return built;
        }

        public void Dispose()
        {
            lock (_gate)
            {
                _key = null;
                _layers = null;
            }
        }
    }

    /// <summary>The device and angle the settings pick for a picture of this aspect; null when the
    /// device frame is off, the aspect is unusable or the catalogue has no such device.</summary>
    public static (DeviceModel Model, DeviceAngle Angle)? Resolve(DeviceFrameSettings settings, double pictureAspect)
    {
        if (settings is null || !settings.Enabled || !double.IsFinite(pictureAspect) || pictureAspect <= 0) return null;
        settings = settings.Normalize();
        if (DeviceCatalog.Resolve(settings.DeviceId) is not { } listed) return null;
        var model = DeviceCatalog.Fit(listed, pictureAspect);
        var angle = model.Angles.FirstOrDefault(item => item.Id == settings.AngleId)
            ?? (model.Angles.Count > 0 ? model.Angles[0] : null);
        return angle is null ? null : (model, angle);
    }

    /// <summary>The plate fitted inside the frame's margin (a fraction of the frame width), centred.</summary>
    public static Placement Place(DeviceAngle angle, int width, int height, DeviceFrameSettings settings)
    {
        var margin = (float)(Math.Clamp(settings.Margin, 0, DeviceFrameSettings.MaxMargin) * width);
        var availableWidth = Math.Max(1f, width - margin * 2);
        var availableHeight = Math.Max(1f, height - margin * 2);
        var scale = Math.Min(availableWidth / Math.Max(1, angle.Width), availableHeight / Math.Max(1, angle.Height));
        return new Placement((width - angle.Width * scale) / 2f, (height - angle.Height * scale) / 2f, scale);
    }

    /// <summary>The frame size at which the screen shows the picture at its own pixel width, never
    /// smaller than the frame it starts from.</summary>
    public static (int Width, int Height) GrownSize(DeviceModel model, DeviceAngle angle, DeviceFrameSettings settings,
        int frameWidth, int frameHeight, int pictureWidth, int pictureHeight)
    {
        if (frameWidth <= 0 || frameHeight <= 0 || pictureWidth <= 0 || pictureHeight <= 0) return (frameWidth, frameHeight);
        var shown = ShownPictureWidth(model, angle, settings, frameWidth, frameHeight, (double)pictureWidth / pictureHeight);
        if (!(shown > 0)) return (frameWidth, frameHeight);
        // Capped so a tiny screen cannot ask for an unbounded card.
        var grow = Math.Clamp(pictureWidth / shown, 1, 16384.0 / Math.Max(frameWidth, frameHeight));
        return ((int)Math.Ceiling(frameWidth * grow - 1e-6), (int)Math.Ceiling(frameHeight * grow - 1e-6));
    }

    /// <summary>How many frame pixels wide the picture is drawn on the screen (the mean of its top
    /// and bottom edges, which differ under perspective).</summary>
    public static double ShownPictureWidth(DeviceModel model, DeviceAngle angle, DeviceFrameSettings settings,
        int width, int height, double pictureAspect)
    {
        var map = PictureUnitToFrame(model, angle, settings, width, height, pictureAspect);
        var top = SKPoint.Distance(map.MapPoint(0, 0), map.MapPoint(1, 0));
        var bottom = SKPoint.Distance(map.MapPoint(0, 1), map.MapPoint(1, 1));
        return (top + bottom) / 2.0;
    }

    /// <summary>The projective map taking the unit square's corners (0,0), (1,0), (1,1), (0,1) to
    /// the four points in that order.</summary>
    public static SKMatrix UnitSquareToQuad(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3)
    {
        double dx1 = p1.X - p2.X, dx2 = p3.X - p2.X, dx3 = p0.X - p1.X + p2.X - p3.X;
        double dy1 = p1.Y - p2.Y, dy2 = p3.Y - p2.Y, dy3 = p0.Y - p1.Y + p2.Y - p3.Y;
        double g = 0, h = 0;
        if (Math.Abs(dx3) > 1e-9 || Math.Abs(dy3) > 1e-9)
        {
            var denominator = dx1 * dy2 - dx2 * dy1;
            if (Math.Abs(denominator) > 1e-12)
            {
                g = (dx3 * dy2 - dx2 * dy3) / denominator;
                h = (dx1 * dy3 - dx3 * dy1) / denominator;
            }
        }

        var a = p1.X - p0.X + g * p1.X;
        var b = p3.X - p0.X + h * p3.X;
        var d = p1.Y - p0.Y + g * p1.Y;
        var e = p3.Y - p0.Y + h * p3.Y;
        return new SKMatrix((float)a, (float)b, p0.X, (float)d, (float)e, p0.Y, (float)g, (float)h, 1f);
    }

    /// <summary>A 2-D projective matrix as a 4x4 for row vectors (x, y, 0, 1): X and Y come out
    /// divided by W as Skia maps them.</summary>
    public static Matrix4x4 ToMatrix4x4(SKMatrix m) => new(
        m.ScaleX, m.SkewY, 0, m.Persp0,
        m.SkewX, m.ScaleY, 0, m.Persp1,
        0, 0, 1, 0,
        m.TransX, m.TransY, 0, m.Persp2);

    /// <summary>The device's layers for a frame of this size: body and over masks, the screen outline
    /// and the picture-to-frame map. Layers that only the lighting changes are taken from
    /// <paramref name="sharedFrom"/> when it is given.</summary>
    public static DeviceSceneLayers? BuildLayers(int width, int height, DeviceFrameSettings settings, SceneLighting? lighting,
        DeviceSceneLayers? sharedFrom, bool final)
    {
        if (width <= 0 || height <= 0 || Resolve(settings, (double)width / height) is not { } resolved) return null;
        settings = settings.Normalize();
        var (model, angle) = resolved;
        var placement = Place(angle, width, height, settings);
        var sampling = final ? new SKSamplingOptions(SKCubicResampler.Mitchell) : new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear);
        var (body, bodyBounds) = Layer(width, height, canvas => DrawBody(canvas, model, angle, settings, placement, lighting, sampling, final));
        byte[] over;
        SKRectI overBounds;
        if (sharedFrom is not null && sharedFrom.Width == width && sharedFrom.Height == height)
        {
            (over, overBounds) = (sharedFrom.Over, sharedFrom.OverBounds);
        }
        else
        {
            (over, overBounds) = Layer(width, height, canvas => DrawOver(canvas, model, angle, settings, placement, sampling));
        }

        var screen = ScreenToFrame(angle, placement);
        var outline = ScreenOutline(model, settings, screen);
        var all = outline.SelectMany(contour => contour).ToArray();
        var screenBounds = new SKRect(all.Min(point => point.X), all.Min(point => point.Y), all.Max(point => point.X), all.Max(point => point.Y));

        var pictureToFrame = Matrix4x4.CreateScale(1f / width, 1f / height, 1f)
            * ToMatrix4x4(PictureUnitToFrame(model, angle, settings, width, height, (double)width / height));
        return new DeviceSceneLayers(width, height, body, bodyBounds, over, overBounds, outline, screenBounds, pictureToFrame);
    }

    /// <summary>
    /// The whole device scene as straight-alpha BGRA: <paramref name="back"/> paints what stands
    /// behind the device, then the body, the picture on the screen (clipped to the screen outline)
    /// and the parts over it. Null when the settings place no device.
    /// </summary>
    public static byte[]? Render(Action<SKCanvas, int, int, DeviceFrameSettings>? back, int width, int height, BgraFrame picture,
        DeviceFrameSettings settings, LayerCache? cache, object? key, SceneLighting? lighting)
    {
        ArgumentNullException.ThrowIfNull(picture);
        if (width <= 0 || height <= 0 || picture.Width <= 0 || picture.Height <= 0) return null;
        var aspect = (double)picture.Width / picture.Height;
        if (Resolve(settings, aspect) is not { } resolved) return null;
        var (model, angle) = resolved;
        var layers = cache is not null
            ? cache.GetOrBuild(key, () => BuildLayers(width, height, settings, lighting, null, true))
            : BuildLayers(width, height, settings, lighting, null, true);
        if (layers is null) return null;

        using var surface = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(surface))
        {
            canvas.Clear(SKColors.Transparent);
            back?.Invoke(canvas, width, height, settings.Normalize());
            DrawLayer(canvas, layers.Body, layers.BodyBounds);

            // The picture, its own pixels mapped through its unit square onto the screen.
            var map = PictureUnitToFrame(model, angle, settings.Normalize(), width, height, aspect)
                .PreConcat(SKMatrix.CreateScale(1f / picture.Width, 1f / picture.Height));
            using var image = SKImage.FromPixelCopy(new SKImageInfo(picture.Width, picture.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul),
                picture.BgraPixels.Span);
            using var clip = OutlinePath(layers.Outline);
            canvas.Save();
            canvas.ClipPath(clip, SKClipOperation.Intersect, antialias: true);
            canvas.Concat(in map);
            canvas.DrawImage(image, 0, 0, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
            canvas.Restore();
            DrawLayer(canvas, layers.Over, layers.OverBounds);
            canvas.Flush();
        }

        var pixels = new byte[checked(width * height * 4)];
        var straight = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        using var drawn = surface.PeekPixels();
        unsafe
        {
            fixed (byte* destination = pixels)
            {
                if (drawn is null || !drawn.ReadPixels(straight, (nint)destination, straight.RowBytes, 0, 0)) return null;
            }
        }

        return pixels;
    }

    /// <summary>Zooms the picture on the screen about an anchor (fractions of the screen), keeping the
    /// picture point under the anchor where it is. Framing becomes free.</summary>
    public static DeviceFrameSettings ZoomFramingAbout(DeviceFrameSettings settings, double zoom, double anchorX, double anchorY)
    {
        var current = settings.Normalize();
        var next = Math.Clamp(double.IsFinite(zoom) ? zoom : 1, DeviceFrameSettings.MinZoom, DeviceFrameSettings.MaxZoom);
        double Pan(double offset, double anchor)
        {
            var left = 0.5 - current.Zoom / 2 + offset * current.Zoom;
            var under = (anchor - left) / current.Zoom;
            var moved = anchor - under * next;
            return Math.Clamp((moved - 0.5 + next / 2) / next, -DeviceFrameSettings.MaxOffset, DeviceFrameSettings.MaxOffset);
        }

        return current with
        {
            FreeFraming = true,
            Zoom = next,
            OffsetX = Pan(current.OffsetX, anchorX),
            OffsetY = Pan(current.OffsetY, anchorY),
        };
    }

    /// <summary>Pulls the pan back so the picture's centre stays on the screen.</summary>
    public static DeviceFrameSettings KeepFramingInView(DeviceFrameSettings settings, int width, int height)
    {
        if (width <= 0 || height <= 0) return settings;
        var current = settings.Normalize();
        var reach = Math.Min(DeviceFrameSettings.MaxOffset, 0.5 / current.Zoom);
        var x = Math.Clamp(current.OffsetX, -reach, reach);
        var y = Math.Clamp(current.OffsetY, -reach, reach);
        return x == current.OffsetX && y == current.OffsetY ? current : current with { OffsetX = x, OffsetY = y };
    }

    /// <summary>A frame point in picture space; false when no device is placed or the point projects
    /// behind the screen.</summary>
    public static bool TryFrameToPicture(DeviceFrameSettings settings, int width, int height, double aspect, Vector2 inFrame, out Vector2 inPicture)
    {
        inPicture = default;
        if (PictureToFrame(settings, width, height, aspect) is not { } map || !map.TryInvert(out var inverse)) return false;
        var point = inverse.MapPoint(inFrame.X, inFrame.Y);
        inPicture = new Vector2(point.X, point.Y);
        return float.IsFinite(point.X) && float.IsFinite(point.Y);
    }

    /// <summary>A picture-space point in the frame; false when no device is placed.</summary>
    public static bool TryPictureToFrame(DeviceFrameSettings settings, int width, int height, double aspect, Vector2 inPicture, out Vector2 inFrame)
    {
        inFrame = default;
        if (PictureToFrame(settings, width, height, aspect) is not { } map) return false;
        var point = map.MapPoint(inPicture.X, inPicture.Y);
        inFrame = new Vector2(point.X, point.Y);
        return float.IsFinite(point.X) && float.IsFinite(point.Y);
    }

    private static SKMatrix? PictureToFrame(DeviceFrameSettings settings, int width, int height, double aspect)
    {
        if (width <= 0 || height <= 0 || Resolve(settings, aspect) is not { } resolved) return null;
        return PictureUnitToFrame(resolved.Model, resolved.Angle, settings.Normalize(), width, height, aspect)
            .PreConcat(SKMatrix.CreateScale(1f / width, 1f / height));
    }

    /// <summary>The picture's unit square onto the frame: contained in the screen by aspect, zoomed
    /// and panned when framing is free, then through the screen quad.</summary>
    private static SKMatrix PictureUnitToFrame(DeviceModel model, DeviceAngle angle, DeviceFrameSettings settings,
        int width, int height, double pictureAspect)
    {
        var screen = ScreenToFrame(angle, Place(angle, width, height, settings));
        var quad = UnitSquareToQuad(screen[0], screen[1], screen[2], screen[3]);
        var screenAspect = model.ScreenAspect > 0 ? model.ScreenAspect : pictureAspect;
        double fitWidth = 1, fitHeight = 1;
        if (pictureAspect > screenAspect) fitHeight = screenAspect / pictureAspect;
        else if (pictureAspect < screenAspect) fitWidth = pictureAspect / screenAspect;
        var zoom = settings.FreeFraming ? settings.Zoom : 1;
        var pictureWidth = fitWidth * zoom;
        var pictureHeight = fitHeight * zoom;
        var left = 0.5 - pictureWidth / 2 + (settings.FreeFraming ? settings.OffsetX * pictureWidth : 0);
        var top = 0.5 - pictureHeight / 2 + (settings.FreeFraming ? settings.OffsetY * pictureHeight : 0);
        return quad.PreConcat(SKMatrix.CreateScaleTranslation((float)pictureWidth, (float)pictureHeight, (float)left, (float)top));
    }

    private static Vector2[] ScreenToFrame(DeviceAngle angle, Placement placement) =>
    [
        placement.Map(angle.TopLeft),
        placement.Map(angle.TopRight),
        placement.Map(angle.BottomRight),
        placement.Map(angle.BottomLeft),
    ];

    /// <summary>The screen's edge in frame pixels: the quad with the panel's rounded corners, or the
    /// bare quad when the footage fills the screen.</summary>
    private static Vector2[][] ScreenOutline(DeviceModel model, DeviceFrameSettings settings, Vector2[] screen)
    {
        var quad = UnitSquareToQuad(screen[0], screen[1], screen[2], screen[3]);
        if (settings.FillScreen || model.Panel is not { } panel) return [screen];
        var points = new List<Vector2>(CornerSegments * 4 + 4);
        void Corner(float cx, float cy, float rx, float ry, float from)
        {
            for (var step = 0; step <= CornerSegments; step++)
            {
                var angle = (from + 90f * step / CornerSegments) * MathF.PI / 180f;
                var mapped = quad.MapPoint(cx + rx * MathF.Cos(angle), cy + ry * MathF.Sin(angle));
                points.Add(new Vector2(mapped.X, mapped.Y));
            }
        }

        float topX = Math.Clamp(panel.CornerX, 0, 0.5f), topY = Math.Clamp(panel.CornerY, 0, 0.5f);
        float bottomX = Math.Clamp(panel.BottomCornerX, 0, 0.5f), bottomY = Math.Clamp(panel.BottomCornerY, 0, 0.5f);
        Corner(topX, topY, topX, topY, 180f);
        Corner(1 - topX, topY, topX, topY, 270f);
        Corner(1 - bottomX, 1 - bottomY, bottomX, bottomY, 0f);
        Corner(bottomX, 1 - bottomY, bottomX, bottomY, 90f);
        return [points.ToArray()];
    }

    private static SKPath OutlinePath(Vector2[][] outline)
    {
        var path = new SKPath();
        foreach (var contour in outline)
        {
            if (contour.Length < 3) continue;
            path.MoveTo(contour[0].X, contour[0].Y);
            for (var index = 1; index < contour.Length; index++) path.LineTo(contour[index].X, contour[index].Y);
            path.Close();
        }

        return path;
    }

    private static void DrawBody(SKCanvas canvas, DeviceModel model, DeviceAngle angle, DeviceFrameSettings settings,
        Placement placement, SceneLighting? lighting, SKSamplingOptions sampling, bool fine)
    {
        if (model.Drawn)
        {
            BrowserWindowDevice.DrawBody(canvas, model, angle, settings, placement, lighting);
            return;
        }

        var colour = model.Colours.FirstOrDefault(item => item.Id == settings.ColourId) ?? model.Colours.FirstOrDefault();
        if (colour is null) return;
        var rect = SKRect.Create(placement.Left, placement.Top, angle.Width * placement.Scale, angle.Height * placement.Scale);
        var plate = DeviceCatalog.Get(DeviceCatalog.PlateResource(model, angle, colour), placement.Scale, out var owned, keepFull: true, fine: fine);
        if (plate is null) return;
        try
        {
            if (lighting is not null && DeviceSceneLighting.Applies(angle, lighting)
                && DeviceSceneLighting.Draw(canvas, plate, rect, model, angle, lighting, placement, sampling, fine))
            {
                return;
            }

            canvas.DrawImage(plate, rect, sampling);
        }
        finally
        {
            if (owned) plate.Dispose();
        }
    }

    private static void DrawOver(SKCanvas canvas, DeviceModel model, DeviceAngle angle, DeviceFrameSettings settings,
        Placement placement, SKSamplingOptions sampling)
    {
        if (model.Drawn)
        {
            BrowserWindowDevice.DrawOver(canvas, model, angle, settings, placement);
            return;
        }

        if (settings.Glare <= 0 || angle.Glare.IsEmpty) return;
        var glare = DeviceCatalog.Get(DeviceCatalog.GlareResource(model, angle), placement.Scale, out var owned);
        if (glare is null) return;
        try
        {
            var rect = SKRect.Create(placement.Left + angle.Glare.Left * placement.Scale, placement.Top + angle.Glare.Top * placement.Scale,
                angle.Glare.Width * placement.Scale, angle.Glare.Height * placement.Scale);
            using var paint = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(Math.Clamp(settings.Glare, 0, 1) * 255)) };
            canvas.DrawImage(glare, rect, sampling, paint);
        }
        finally
        {
            if (owned) glare.Dispose();
        }
    }

    /// <summary>Draws into a frame-sized premultiplied BGRA layer and keeps only the drawn pixels'
    /// bounding box.</summary>
    private static (byte[] Pixels, SKRectI Bounds) Layer(int width, int height, Action<SKCanvas> draw)
    {
        using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Transparent);
            draw(canvas);
            canvas.Flush();
        }

        var pixels = bitmap.GetPixelSpan();
        int left = width, top = height, right = -1, bottom = -1;
        for (var y = 0; y < height; y++)
        {
            var row = pixels.Slice(y * bitmap.RowBytes, width * 4);
            for (var x = 0; x < width; x++)
            {
                if (row[x * 4 + 3] == 0) continue;
                left = Math.Min(left, x);
                right = Math.Max(right, x);
                top = Math.Min(top, y);
                bottom = Math.Max(bottom, y);
            }
        }

        if (right < 0) return ([], SKRectI.Empty);
        var bounds = new SKRectI(left, top, right + 1, bottom + 1);
        var cropped = new byte[bounds.Width * bounds.Height * 4];
        for (var y = 0; y < bounds.Height; y++)
        {
            pixels.Slice((top + y) * bitmap.RowBytes + left * 4, bounds.Width * 4).CopyTo(cropped.AsSpan(y * bounds.Width * 4));
        }

        return (cropped, bounds);
    }

    private static void DrawLayer(SKCanvas canvas, byte[] pixels, SKRectI bounds)
    {
        if (bounds.IsEmpty || pixels.Length == 0) return;
        using var image = SKImage.FromPixelCopy(new SKImageInfo(bounds.Width, bounds.Height, SKColorType.Bgra8888, SKAlphaType.Premul), pixels);
        canvas.DrawImage(image, bounds.Left, bounds.Top, new SKSamplingOptions(SKFilterMode.Nearest));
    }
}
