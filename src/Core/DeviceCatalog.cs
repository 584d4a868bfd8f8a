/*
 * Loads the device catalogue from JSON embedded in the assembly and serves the images each device
 * needs: plates, retina copies, reflection layers, normal maps, shadows and thumbnails. Resource
 * names are built from device, angle and colour ids and read under a shared prefix. Drawn devices
 * take their model and thumbnails from BrowserWindowDevice instead. Decoded images sit in small
 * most-recent-first lists, all guarded by one lock, so a repeated key returns the same image
 * without decoding it again. Get reports through owned whether the image it returns is held by a
 * cache or left to the caller.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Numerics;
using GaldaVio.Imaging;
using SkiaSharp;

namespace GaldaVio.Core;

// The device library, read once from the JSON resources embedded in the assembly
// (Devices.). The ordinal order of the resource names is the order shown.
internal static partial class DeviceCatalog
{
    /// <summary>
    /// Built by Load on the first read of All; later reads return the same list.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<DeviceModel>> Models = new(Load);
    /// <summary>
    /// One lock for the three image caches and the cached normal map; each is read or changed only
    /// while it is held.
    /// </summary>
    private static readonly object Gate = new();

    // The last normal map decoded, with the resource it came from.
    private static (string Resource, NormalMap Maps)? _normals;
    /// <summary>
    /// Every resource the catalogue reads is named with this prefix in front of its file name.
    /// </summary>
    private const string Prefix = "Devices.";
    /// <summary>
    /// How many downscaled plates Get keeps, counting each scale of the same plate separately.
    /// </summary>
    private const int PreviewCacheEntries = 6;
    /// <summary>
    /// Ordered most recently used first, so Remember trims from the end.
    /// </summary>
    private static readonly LinkedList<(string Key, SKImage Image)> PreviewCache = new();
    /// <summary>
    /// Holds full-size plates that callers asked to keep; Get allows two.
    /// </summary>
    private static readonly LinkedList<(string Key, SKImage Image)> FullCache = new();

    /// <summary>
    /// All manifest resource names, gathered once so that Fine can check for a retina copy without
    /// opening a stream.
    /// </summary>
    private static readonly Lazy<HashSet<string>> Resources = new(() =>
        typeof(DeviceCatalog).Assembly.GetManifestResourceNames().ToHashSet(StringComparer.Ordinal));

    public static IReadOnlyList<DeviceModel> All => Models.Value;

    // Past this factor of the standard plate, a retina copy is decoded where
    // there is one.
    public const float FineFromScale = 1.02f;

    /// <summary>
    /// An unknown id falls back to the first model. Load appends a model after its loop, so the
    /// list it returns is not empty. The id phone-6-3 is answered with the model for phone-6-9.
    /// </summary>
    public static DeviceModel Resolve(string id)
    {
        if (id == "phone-6-3")
            id = "phone-6-9";
        return All.FirstOrDefault(item => item.Id == id) ?? (All.Count > 0 ? All[0] : null!);
    }

    // Which of the device's framings fits an image: a drawn device is shaped
    // around the picture's aspect, a real one stays as it is.
    public static DeviceModel Fit(DeviceModel device, double pictureAspect)
        => device.Drawn ? BrowserWindowDevice.ForAspect(pictureAspect) : device;

    /// <summary>
    /// A real device decodes its plate for the chosen angle and colour, downsampled to maxSide. A
    /// drawn one is rendered by BrowserWindowDevice, so no plate resource is read.
    /// </summary>
    public static SKBitmap Thumbnail(DeviceModel device, DeviceAngle angle, DeviceColour colour, int maxSide)
        => !device.Drawn
            ? DecodeThumbnail(PlateResource(device, angle, colour), maxSide)
            : BrowserWindowDevice.Thumbnail(angle.Id, colour.Id, maxSide);

    /// <summary>
    /// For device tab, angle front and colour blue this gives tab-front-blue.webp, without the
    /// prefix; ReadResource adds it.
    /// </summary>
    public static string PlateResource(DeviceModel device, DeviceAngle angle, DeviceColour colour)
        => $"{device.Id}-{angle.Id}-{colour.Id}.webp";

    /// <summary>
    /// One glare texture per angle, shared by every colour, for example tab-front-glare.webp.
    /// </summary>
    public static string GlareResource(DeviceModel device, DeviceAngle angle)
        => device.Id + "-" + angle.Id + "-glare.webp";

    // The other reflection texture: a broad whitish sheen, stored per angle.
    public static string MatteResource(DeviceModel device, DeviceAngle angle)
        => device.Id + "-" + angle.Id + "-matte.webp";

    // The coating's normal map, stored per angle.
    public static string NormalsResource(DeviceModel device, DeviceAngle angle)
        => device.Id + "-" + angle.Id + "-normals.webp";

    // The device's shadow on its bench, one WebP per light layer.
    public static string ShadowResource(DeviceModel device, DeviceAngle angle, string layer)
        => $"{device.Id}-{angle.Id}-shadow-{layer}.webp";

    // The layer name of a bench: elevation and three-digit azimuth.
    public static string ShadowLayer(int degrees, int azimuth)
        => string.Create(CultureInfo.InvariantCulture, $"e{degrees}-a{azimuth:000}");

    // The retina copy of a device plate (`{name}@2x.webp`). Null when there is
    // none, and then the standard one is all there is.
    public static string? Fine(string resource)
    {
        string sharp = Path.GetFileNameWithoutExtension(resource) + "@2x" + Path.GetExtension(resource);
        return Resources.Value.Contains(Prefix + sharp) ? sharp : null;
    }

    // A reflection texture as SkiaSharp wants one: 8-bit, as alpha or as
    // greyscale.
    private static LinkedList<(string Key, SKImage Image)> LightCache { get; } = new();
    /// <summary>
    /// Light layers are asked for per angle and in two forms, so this cache holds more entries than
    /// the others.
    /// </summary>
    private const int LightCacheEntries = 14;
    /// <summary>
    /// The same resource is cached separately as alpha and as grey through the key suffix. Alpha8
    /// is premultiplied, so the byte acts as coverage; Gray8 is opaque. Returns null when the
    /// resource can't be decoded or the image can't be made.
    /// </summary>
    public static SKImage? GetLightLayer(string resource, bool alpha)
    {
        string key = resource + (alpha ? "#alpha" : "#grey");
        var cached = Cached(LightCache, key);
        if (cached is not null)
            return cached;
        var pixels = DecodeBgra(resource);
        if (pixels is null)
            return null;
        // The layer takes the red channel only, not repacked as bgra.
        var layer = new byte[pixels.Width * pixels.Height];
        // Pixel i's red byte sits at 4i + 2, so p starts at 2 and steps by four; pixel 3 reads
        // byte 14.
        for (int i = 0, p = 2; i < layer.Length; i++, p += 4)
            layer[i] = pixels.Bgra[p];
        var image = SKImage.FromPixelCopy(
            new SKImageInfo(pixels.Width, pixels.Height,
                alpha ? SKColorType.Alpha8 : SKColorType.Gray8,
                alpha ? SKAlphaType.Premul : SKAlphaType.Opaque), layer);
        if (image is null)
            return null;
        Remember(LightCache, key, image, LightCacheEntries);
        return image;
    }

    // The coating's raw normal map, kept decoded as BGRA.
    internal sealed record NormalMap(byte[] Bgra, int Width, int Height);
    /// <summary>
    /// Only one decoded map is held, and a request for another resource replaces it. The decode
    /// runs outside the lock, so two threads may both decode the same map; the last one to finish
    /// is kept.
    /// </summary>
    public static NormalMap? GetNormals(string resource)
    {
        lock (Gate)
            if (_normals is var normals && normals?.Resource == resource)
                return normals.Value.Maps;
        var map = DecodeBgra(resource);
        if (map is null)
            return null;
        lock (Gate)
            _normals = (resource, map);
        return map;
    }

    /// <summary>
    /// Four paths are tried in order: a retina decode, a shared full-size image, a full-size image
    /// for the caller, or a cached downscale. owned is set only on the two uncached paths. Cached
    /// images stay in their list and leave owned false.
    /// </summary>
    public static SKImage? Get(string resource, double neededScale, out bool owned, bool keepFull = false,
        bool fine = false)
    {
        // Set first because an out parameter must be assigned on every return, including the early
        // null ones.
        owned = false;
        // Retina, where it is asked for and the standard plate would otherwise
        // be upscaled.
        if (fine && neededScale > FineFromScale && Fine(resource) is { } sharp)
        {
            // With fine set and neededScale 1.5, a plate that has an @2x copy is decoded at full
            // size. If that decode fails, the standard plate is used below.
            var detail = Decode(sharp, 1.0);
            if (detail is not null)
            {
                owned = true;
                return detail;
            }
        }
        // The full image, shared through a small cache when it is to be kept;
        // only small scales pay for a downscale.
        if (neededScale > 0.5 && keepFull)
        {
            // Only two full plates are kept at a time, trimmed by Remember.
            var shared = Cached(FullCache, resource);
            if (shared is not null)
                return shared;
            var full = Decode(resource, 1.0);
            if (full is null)
                return null;
            Remember(FullCache, resource, full, 2);
            return full;
        }
        // Without keepFull, the full plate is decoded afresh on every call and handed over with
        // owned set.
        if (neededScale > 0.5)
        {
            owned = true;
            return Decode(resource, 1.0);
        }
        double targetScale = neededScale <= 0.25 ? 0.25 : 0.5;
        string key = resource + "@" + targetScale.ToString(CultureInfo.InvariantCulture);
        var cachedPreview = Cached(PreviewCache, key);
        if (cachedPreview is not null)
            return cachedPreview;
        var preview = Decode(resource, targetScale);
        if (preview is null)
            return null;
        Remember(PreviewCache, key, preview, PreviewCacheEntries);
        return preview;
    }

    /// <summary>
    /// Linear search under the lock. A hit is moved to the front so it is the last to be trimmed; a
    /// miss returns null.
    /// </summary>
    private static SKImage? Cached(LinkedList<(string Key, SKImage Image)> cache, string key)
    {
        lock (Gate)
            for (var node = cache.First; node is not null; node = node.Next)
                if (node.Value.Key == key)
                {
                    cache.Remove(node);
                    cache.AddFirst(node);
                    return node.Value.Image;
                }
        return null;
    }

    /// <summary>
    /// Adds to the front without checking for an existing key, then drops the oldest entries until
    /// at most entries remain.
    /// </summary>
    private static void Remember(LinkedList<(string Key, SKImage Image)> cache, string key, SKImage image, int entries)
    {
        lock (Gate)
        {
            cache.AddFirst((key, image));
            while (cache.Count > entries)
                cache.RemoveLast();
        }
    }

    /// <summary>
    /// Returns null when the resource is missing, can't be read by a codec, or fails to decode.
    /// </summary>
    public static SKBitmap? DecodeThumbnail(string resource, int maxSide)
    {
        var bytes = ReadResource(resource);
        if (bytes is null)
            return null;
        using var data = SKData.CreateCopy(bytes);
        using var codec = SKCodec.Create(data);
        if (codec is null)
            return null;
        // Downsampled while decoding, with the codec's own size rule:
        // the strip never asks for the full plate just to display a thumbnail.
        var size = codec.GetScaledDimensions(
            (float)Math.Min(1d, maxSide / (double)Math.Max(codec.Info.Width, codec.Info.Height)));
        // The ratio is capped at 1, so small plates are never enlarged. For a 1200 by 2400 plate
        // and maxSide 300 the ratio is 0.125, and the codec answers with a size it supports.
        var info = new SKImageInfo(size.Width, size.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        var bitmap = new SKBitmap(info);
        var result = codec.GetPixels(info, bitmap.GetPixels());
        // IncompleteInput is still accepted, keeping whatever was decoded.
        if (result is not (SKCodecResult.Success or SKCodecResult.IncompleteInput))
        {
            bitmap.Dispose();
            return null;
        }
        return bitmap;
    }

    /// <summary>
    /// A scale of 1 or more returns the image at its own size; below that it is resampled with
    /// linear filtering and mipmaps. Example: 1179 by 2556 at 0.25 rounds to 295 by 639, and each
    /// side stays at least 1 pixel.
    /// </summary>
    private static SKImage? Decode(string resource, double scale)
    {
        var bytes = ReadResource(resource);
        if (bytes is null)
            return null;
        using var original = SKBitmap.Decode(bytes);
        if (original is null)
            return null;
        if (scale >= 1)
            return SKImage.FromBitmap(original);
        var info = new SKImageInfo(
            Math.Max(1, (int)Math.Round(original.Width * scale)),
            Math.Max(1, (int)Math.Round(original.Height * scale)),
            SKColorType.Bgra8888,
            SKAlphaType.Premul);
        using var resized = original.Resize(info, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        return resized is null ? null : SKImage.FromBitmap(resized);
    }

    /// <summary>
    /// Reads each JSON resource under the prefix in ordinal name order, which sets the order of
    /// All. A file that throws one of the caught exceptions, such as malformed JSON or a missing
    /// property, is skipped and the others still load. A null from Parse skips it too.
    /// </summary>
    private static List<DeviceModel> Load()
    {
        var assembly = typeof(DeviceCatalog).Assembly;
        var models = new List<DeviceModel>();
        foreach (var name in assembly.GetManifestResourceNames()
                     .Where(item => item.StartsWith(Prefix, StringComparison.Ordinal)
                         && item.EndsWith(".json", StringComparison.Ordinal))
                     .Order(StringComparer.Ordinal))
        {
            try
            {
                using var stream = assembly.GetManifestResourceStream(name);
                if (stream is null)
                    continue;
                using var document = JsonDocument.Parse(stream);
                if (Parse(document.RootElement) is { } model)
                    models.Add(model);
            }
            catch (JsonException) { }
            catch (InvalidOperationException) { }
            catch (FormatException) { }
            catch (KeyNotFoundException) { }
            catch (ArgumentException) { }
            catch (IndexOutOfRangeException) { }
        }
        // The browser window model is appended after every loaded device, so it is always last.
        models.Add(BrowserWindowDevice.Model);
        return models;
    }

    /// <summary>
    /// Returns null when the device has no angles or no colours. A missing required property
    /// throws, and Load then skips the file.
    /// </summary>
    private static DeviceModel? Parse(JsonElement root)
    {
        // A shared screen outline, where the device has one.
        JsonElement? panel = root.TryGetProperty("panel", out var shared) ? shared : null;
        var angles = root.GetProperty("angles").EnumerateArray().Select(angle =>
        {
            // An angle's own panel outline is used only when the root has a shared panel.
            // Otherwise, or when the angle has none, its screen corners are read.
            var corners = panel is { } p && angle.TryGetProperty("panel", out var own) ? own : angle.GetProperty("screen");
            var glare = angle.GetProperty("glare");
            DeviceLightLayers? lightLayers = null;
            if (angle.TryGetProperty("light", out var light))
            {
                var shadow = light.GetProperty("shadow");
                // Only the levels with a bench (a positive step) are real choices,
                // ordered by elevation.
                var benches = light.GetProperty("elevations").EnumerateArray()
                    .Select(level => new DeviceLightLevel(level.GetProperty("degrees").GetInt32(),
                        level.GetProperty("step").GetInt32()))
                    .Where(level => level.Step > 0).OrderBy(level => level.Degrees).ToArray();
                // A light block whose levels all have step 0 or less leaves the angle without
                // light layers. Example: levels at 45 degrees step 0 and 20 degrees step 2 keep
                // only the 20 degree bench. The shadow array is read as x, y, width, height.
                if (benches.Length > 0)
                    lightLayers = new(SKRect.Create(
                        (float)shadow[0].GetDouble(), (float)shadow[1].GetDouble(),
                        (float)shadow[2].GetDouble(), (float)shadow[3].GetDouble()), benches);
            }
            // The glare array is likewise x, y, width, height, read as integers.
            return new DeviceAngle(
                angle.GetProperty("id").GetString()!,
                angle.GetProperty("name").GetString()!,
                angle.GetProperty("width").GetInt32(),
                angle.GetProperty("height").GetInt32(),
                Corner(corners, "topLeft"), Corner(corners, "topRight"),
                Corner(corners, "bottomRight"), Corner(corners, "bottomLeft"),
                SKRectI.Create(
                    glare[0].GetInt32(), glare[1].GetInt32(), glare[2].GetInt32(), glare[3].GetInt32()),
                lightLayers);
        }).ToArray();
        var colours = root.GetProperty("colours").EnumerateArray().Select(colour =>
            new DeviceColour(colour.GetProperty("id").GetString()!,
                colour.GetProperty("name").GetString()!,
                SKColor.Parse(colour.GetProperty("swatch").GetString()!))).ToArray();
        if (angles.Length == 0 || colours.Length == 0)
            return null;

        DevicePanel? doubleScreen = null;
        // screenAspect is required even when the panel's own aspect replaces it below.
        double aspect = root.GetProperty("screenAspect").GetDouble();
        // The panel shape is built only when the root panel exists and every angle supplies its
        // own panel corners. If any angle lacks one, the device keeps screenAspect and gets no
        // panel shape.
        if (panel is { } screen && root.GetProperty("angles").EnumerateArray()
                .All(angle => angle.TryGetProperty("panel", out _)))
        {
            var corner = screen.GetProperty("corner");
            var notch = screen.TryGetProperty("notch", out var shape)
                ? shape.EnumerateArray().Select(point =>
                    new Vector2((float)point[0].GetDouble(), (float)point[1].GetDouble())).ToArray()
                : Array.Empty<Vector2>();
            // A missing bottomCorner gives 0 for both of its values, and a missing notch gives an
            // empty point list.
            JsonElement? facing = screen.TryGetProperty("bottomCorner", out var face) ? face : null;
            SKRect? island = screen.TryGetProperty("island", out var hole)
                ? SKRect.Create((float)hole[0].GetDouble(), (float)hole[1].GetDouble(),
                    (float)hole[2].GetDouble(), (float)hole[3].GetDouble()) : null;
            doubleScreen = new((float)corner[0].GetDouble(), (float)corner[1].GetDouble(), notch,
                facing is { } f ? (float)f[0].GetDouble() : 0f, facing is { } f2 ? (float)f2[1].GetDouble() : 0f, island);
            aspect = screen.GetProperty("aspect").GetDouble();
        }
        return new(
            root.GetProperty("id").GetString()!,
            root.GetProperty("name").GetString()!,
            aspect,
            angles,
            colours,
            doubleScreen,
            false);
    }

    /// <summary>
    /// Reads a named corner as a two-number array, x then y.
    /// </summary>
    internal static Vector2 Corner(JsonElement corners, string name)
    {
        var corner = corners.GetProperty(name);
        return new((float)corner[0].GetDouble(), (float)corner[1].GetDouble());
    }

    /// <summary>
    /// Returns null when no resource has this name. The buffer is sized from the stream's length
    /// and filled in one call.
    /// </summary>
    private static byte[]? ReadResource(string fileName)
    {
        using var stream = typeof(DeviceCatalog).Assembly.GetManifestResourceStream(Prefix + fileName);
        if (stream is null)
            return null;
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }
}
