using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using GaldaVio.Core;
using GaldaVio.Imaging;
using SkiaSharp;

namespace GaldaVio.Core;

/// <summary>
/// Turns a brand's colours into something to use. A kit is one complete visual identity:
/// the backdrop behind every capture, how shots sit on it (padding, corners, shadow and
/// lighting), the font, and the caption colours.
/// Everything it produces is plain, already present data, so applying a kit builds
/// exactly what a person who set each control by hand would get.
/// </summary>
internal static class BrandKits
{
    /// <summary>The kit files — one JSON document (<c>.galdaviokit</c>), shareable on its own.</summary>
    public const string FileExtension = ".galdaviokit";

    /// <summary>The dialogs' file filter.</summary>
    public const string FileFilter = "GaldaVio brand kit (*" + FileExtension + ")|*" + FileExtension;

    /// <summary>Identifies a kit file, so any other file is turned away.</summary>
    private const string FileFormat = "galdavio-brand-kit";

    /// <summary>The kit file shape's own version; older files stay loadable.</summary>
    private const int FileVersion = 1;

    /// <summary>Hard ceiling on a kit file, so a hostile one cannot exhaust memory.</summary>
    private const long MaximumKitFileBytes = 6 * 1024 * 1024 + 64 * 1024;

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() }
    };

    private static readonly object BackgroundCacheGate = new();

    private static (string Key, byte[] Png)? _backgroundCache;

    /// <summary>The kits folder, where each kit's stored backdrop lives.</summary>
    public static string Directory(AppPaths paths)
        => System.IO.Path.Combine(paths.LocalRoot, "BrandKits");

    /// <summary>Every backdrop a kit can bring, as PNG bytes — built-in, stored or rendered.</summary>
    public static byte[] LoadBackgroundPng(BrandKit kit, AppPaths paths, bool renderGradient)
    {
        ArgumentNullException.ThrowIfNull(kit);
        ArgumentNullException.ThrowIfNull(paths);

        return kit.BackgroundKind switch
        {
            BrandKitBackgroundKind.Picture => BuiltInBackgrounds.TryGetImageBytes(kit.PictureId) ?? [],
            BrandKitBackgroundKind.Image
                => kit.ImageFileName is { } file && System.IO.File.Exists(System.IO.Path.Combine(Directory(paths), file))
                    ? System.IO.File.ReadAllBytes(System.IO.Path.Combine(Directory(paths), file))
                    : [],
            BrandKitBackgroundKind.Gradient when renderGradient => RenderGradientPng(kit.GradientId),
            _ => []
        };
    }

    /// <summary>The default kit's backdrop as PNG bytes, or null when it brings none. The last one
    /// is kept, keyed by the kit, its backdrop and the stored file's write time, so captures and
    /// editors opened one after another don't read or render it again.</summary>
    public static byte[]? LoadDefaultBackground(BrandKit kit, AppPaths paths, bool renderGradient = false)
    {
        ArgumentNullException.ThrowIfNull(kit);
        ArgumentNullException.ThrowIfNull(paths);
        var stored = kit.ImageFileName is { } file ? System.IO.Path.Combine(Directory(paths), file) : null;
        var key = string.Join('|', kit.Id, kit.BackgroundKind, kit.PictureId, kit.GradientId, renderGradient, stored,
            stored is not null && System.IO.File.Exists(stored) ? System.IO.File.GetLastWriteTimeUtc(stored).Ticks : 0);
        lock (BackgroundCacheGate)
        {
            if (_backgroundCache is { } cached && cached.Key == key)
                return cached.Png;
        }

        var png = LoadBackgroundPng(kit, paths, renderGradient);
        if (png.Length == 0)
            return null;
        lock (BackgroundCacheGate)
            _backgroundCache = (key, png);
        return png;
    }

    private const int GradientPictureWidth = 1920;
    private const int GradientPictureHeight = 1200;

    private const int GeneratedArtWidth = 2560;
    private const int GeneratedArtHeight = 1600;

    /// <summary>Builds a kit from the screenshot currently being edited — its framing and backdrop.</summary>
    public static BrandKit FromScreenshot(
        string name,
        CanvasVisualStyle style,
        string fontFamily,
        AppPaths paths)
    {
        ArgumentNullException.ThrowIfNull(style);
        ArgumentNullException.ThrowIfNull(paths);

        var normalized = style.Normalize();
        var kit = new BrandKit(Guid.NewGuid().ToString("N"), name)
        {
            PaddingPixels = (int)Math.Round(normalized.InsetPixels),
            CornerRadiusPixels = (int)Math.Round(normalized.CornerRadius),
            Shadow = normalized.Shadow || normalized.Lighting.Enabled,
            Lighting = normalized.Lighting.Enabled ? normalized.Lighting : null,
            FontFamily = fontFamily
        };

        // The built-in picture is checked first; stored bytes count only when no built-in id is
        // set, and a colour only when neither is present.
        kit = normalized.BackgroundBuiltInId switch
        {
            string pictureId => kit with
            {
                BackgroundKind = BrandKitBackgroundKind.Picture,
                PictureId = pictureId
            },
            null when style.BackgroundImagePng.Length != 0 => kit with
            {
                BackgroundKind = BrandKitBackgroundKind.Image,
                ImageFileName = StoreImage(kit.Id, style.BackgroundImagePng, paths)
            },
            _ when normalized.BackgroundBgra is { } colour => kit with
            {
                BackgroundKind = BrandKitBackgroundKind.Solid,
                SolidBgra = colour
            },
            _ => kit with { BackgroundKind = BrandKitBackgroundKind.Transparent }
        };

        return kit.Normalize();
    }

    /// <summary>Folds a kit's framing and backdrop onto a screenshot canvas, keeping every part the kit does not claim.</summary>
    public static CanvasVisualStyle ToScreenshot(
        BrandKit kit,
        CanvasVisualStyle current,
        byte[] backgroundPng)
    {
        ArgumentNullException.ThrowIfNull(kit);
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(backgroundPng);

        var style = current;

        if (kit.Applies(BrandKitParts.Padding))
        {
            style = style with { InsetPixels = kit.PaddingPixels };
        }

        if (kit.Applies(BrandKitParts.Corners))
        {
            style = style with { CornerRadius = kit.CornerRadiusPixels };
        }

        if (kit.Applies(BrandKitParts.Shadow))
        {
            // A kit with lighting turns the plain shadow off and lets the lighting carry it; a kit
            // with neither shadow nor lighting turns both off.
            style = style with
            {
                Shadow = kit.Lighting is null && kit.Shadow,
                Lighting = kit.Lighting ?? SceneLighting.Off
            };
        }

        if (!kit.Applies(BrandKitParts.Background))
        {
            // Normalize may rebuild the style, so the picture bytes are put back afterwards; the
            // backdrop is left as it was.
            return style.Normalize() with { BackgroundImagePng = style.BackgroundImagePng };
        }

        style = style with
        {
            BackgroundBuiltInId = null,
            BackgroundImageAssetEntryName = null,
            BackgroundImagePng = []
        };

        style = kit.BackgroundKind switch
        {
            BrandKitBackgroundKind.Solid => style with { BackgroundBgra = kit.SolidBgra },
            BrandKitBackgroundKind.Transparent => style with { BackgroundBgra = null },
            // A backdrop with no picture bytes (a gradient, or a file that has gone missing)
            // falls back to the brand's own base colour — preview and saved output show the
            // same, and the backdrop never ends up empty.
            _ when backgroundPng.Length == 0 => style with { BackgroundBgra = kit.SolidBgra },
            BrandKitBackgroundKind.Picture => style with
            {
                BackgroundBuiltInId = kit.PictureId,
                BackgroundImageAssetEntryName = EditableProjectStore.GetBackgroundImageEntryName(),
                BackgroundImagePng = backgroundPng,
                BackgroundImageScaleMode = CanvasBackgroundImageScaleMode.Cover
            },
            _ => style with
            {
                BackgroundImageAssetEntryName = EditableProjectStore.GetBackgroundImageEntryName(),
                BackgroundImagePng = backgroundPng,
                BackgroundImageScaleMode = CanvasBackgroundImageScaleMode.Cover
            }
        };

        // Normalize may rebuild the style, so the picture bytes are put back afterwards exactly as
        // this method chose them.
        return style.Normalize() with { BackgroundImagePng = style.BackgroundImagePng };
    }

    /// <summary>Builds a kit from a recording's own framing — canvas, backdrop, lighting, captioning.</summary>
    public static BrandKit FromRecording(
        string name,
        RecordingEditState state,
        AppPaths paths)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(paths);

        var canvas = state.Canvas.Normalize();
        var background = state.Background;
        var kit = new BrandKit(Guid.NewGuid().ToString("N"), name)
        {
            PaddingPixels = canvas.PaddingPixels,
            CornerRadiusPixels = canvas.CornerRadiusPixels,
            Shadow = true,
            Lighting = state.Lighting.Enabled ? state.Lighting : null,
            FontFamily = state.Intro?.FontFamily ?? (state.Captions.Count > 0 ? state.Captions[0].FontFamily : null),
            CaptionColors = state.Captions.Count > 0
                ? new BrandCaptionColors(
                    state.Captions[0].AccentColorBgra,
                    state.Captions[0].BackgroundColorBgra,
                    state.Captions[0].TextColorBgra)
                : null
        };

        kit = background.Kind switch
        {
            RecordingBackgroundKind.Transparent => kit with { BackgroundKind = BrandKitBackgroundKind.Transparent },
            RecordingBackgroundKind.Solid => kit with
            {
                BackgroundKind = BrandKitBackgroundKind.Solid,
                SolidBgra = background.SolidBgra
            },
            RecordingBackgroundKind.Gradient => kit with
            {
                BackgroundKind = BrandKitBackgroundKind.Gradient,
                GradientId = background.GradientId
            },
            RecordingBackgroundKind.Image when background.BuiltInId is { } pictureId => kit with
            {
                BackgroundKind = BrandKitBackgroundKind.Picture,
                PictureId = pictureId
            },
            RecordingBackgroundKind.Image when background.ImagePng.Length != 0 => kit with
            {
                BackgroundKind = BrandKitBackgroundKind.Image,
                ImageFileName = StoreImage(kit.Id, background.ImagePng, paths)
            },
            _ => kit with { BackgroundKind = BrandKitBackgroundKind.Solid, SolidBgra = canvas.BackgroundColorBgra }
        };

        return kit.Normalize();
    }

    /// <summary>Folds a kit's framing, backdrop, lighting and captioning onto a recording, keeping every part the kit does not claim.</summary>
    public static RecordingEditState ToRecording(
        BrandKit kit,
        RecordingEditState state,
        byte[] backgroundPng)
    {
        ArgumentNullException.ThrowIfNull(kit);
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(backgroundPng);

        // Picture and Image fall through to a solid backdrop in the kit's colour when no bytes
        // were loaded, so the recording never shows an empty image.
        var background = kit.BackgroundKind switch
        {
            BrandKitBackgroundKind.Transparent => RecordingBackground.Transparent,
            BrandKitBackgroundKind.Gradient
                => new RecordingBackground(
                    RecordingBackgroundKind.Gradient,
                    0xFF1B1D24U,
                    kit.GradientId),
            BrandKitBackgroundKind.Picture when backgroundPng.Length != 0
                => new RecordingBackground(
                    RecordingBackgroundKind.Image,
                    0xFF1B1D24U)
                {
                    BuiltInId = kit.PictureId,
                    ImagePng = backgroundPng
                },
            BrandKitBackgroundKind.Image when backgroundPng.Length != 0
                => new RecordingBackground(
                    RecordingBackgroundKind.Image,
                    0xFF1B1D24U)
                {
                    ImagePng = backgroundPng
                },
            _ => new RecordingBackground(RecordingBackgroundKind.Solid, kit.SolidBgra)
        };

        // Padding and corners are always taken from the original state's canvas, so the canvas
        // chosen here does not depend on whether the backdrop changed.
        var next = kit.Applies(BrandKitParts.Background) ? state.WithBackground(background) : state;
        next = next.WithCanvas(state.Canvas with
        {
            PaddingPixels = kit.Applies(BrandKitParts.Padding) ? kit.PaddingPixels : state.Canvas.PaddingPixels,
            CornerRadiusPixels = kit.Applies(BrandKitParts.Corners) ? kit.CornerRadiusPixels : state.Canvas.CornerRadiusPixels
        });

        if (kit.Applies(BrandKitParts.Shadow))
        {
            // A kit without lighting leaves the recording's lighting as it is, unlike the
            // screenshot path, which turns it off.
            next = next.WithLighting(kit.Lighting ?? state.Lighting);
        }

        if (kit.Applies(BrandKitParts.Font) && kit.FontFamily is { } font)
        {
            // Only existing text changes font; a recording with no intro gains none and an empty
            // caption list stays empty.
            next = next with
            {
                Intro = next.Intro is { } intro ? intro with { FontFamily = font } : null,
                Captions = [.. next.Captions.Select(caption => caption with { FontFamily = font })]
            };
        }

        // Caption colours need the Captions part and a kit that carries colours; either one
        // missing leaves the captions unchanged.
        if (CaptionColorsOf(kit) is { } colors)
        {
            next = next with
            {
                Captions = [.. next.Captions.Select(caption => WithCaptionColors(caption, colors))]
            };
        }

        return next;
    }

    /// <summary>The colours a kit carries for captioning, when it carries any.</summary>
    public static BrandCaptionColors? CaptionColorsOf(BrandKit? kit)
        => kit is not null && kit.Applies(BrandKitParts.Captions) ? kit.CaptionColors : null;

    /// <summary>
    /// A caption's three colours from a brand: highlight and text fully opaque, and the
    /// panel taking the brand's colour while keeping the caption's own transparency.
    /// </summary>
    public static RecordingCaptionEdit WithCaptionColors(
        RecordingCaptionEdit caption,
        BrandCaptionColors colors)
    {
        ArgumentNullException.ThrowIfNull(caption);
        // Only the caption's own alpha survives; the brand supplies the panel's RGB. Example:
        // caption panel 0x80202020 with brand panel 0xB3112233 gives 0x80112233.
        var alpha = caption.BackgroundColorBgra & 0xFF000000U;
        return caption with
        {
            AccentColorBgra = colors.AccentBgra | 0xFF000000U,
            BackgroundColorBgra = (colors.PanelBgra & 0x00FFFFFFU) | alpha,
            TextColorBgra = colors.TextBgra | 0xFF000000U
        };
    }

    /// <summary>The brand used as the default, when one is saved and still exists.</summary>
    public static BrandKit? FindDefault(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // The settings object is also the lock, so reading the default id and searching the
        // library happen as one step.
        lock (settings)
        {
            if (settings.DefaultBrandKitId is not { } id)
            {
                return null;
            }

            return settings.BrandKitLibrary.FirstOrDefault(kit => string.Equals(kit.Id, id, StringComparison.Ordinal));
        }
    }

    /// <summary>Builds a full kit from the colours a color search produces.</summary>
    public static BrandKit CreateFromBrand(
        string name,
        IReadOnlyList<SKColor> colors,
        BrandArtStyle style,
        int seed,
        BrandKitParts parts,
        AppPaths paths)
    {
        ArgumentNullException.ThrowIfNull(colors);
        ArgumentNullException.ThrowIfNull(paths);

        var kit = new BrandKit(Guid.NewGuid().ToString("N"), name)
        {
            // The part filter decides what a canvas ever takes.
            Parts = parts,
            PaddingPixels = 64,
            CornerRadiusPixels = 18,
            Shadow = true,
            Lighting = SceneLightPresets.Create(SceneLightPreset.Overhead, null),
            CaptionColors = CaptionColorsFor(colors)
        };

        // The art is rendered only when the Background part is chosen; without it the kit keeps
        // its default backdrop kind.
        if ((parts & BrandKitParts.Background) != 0)
        {
            // One render, stored beside the kit, so the kit file stays whole.
            var generated = BrandArt.RenderJpeg(
                style,
                colors,
                seed,
                GeneratedArtWidth,
                GeneratedArtHeight);
            kit = kit with
            {
                BackgroundKind = BrandKitBackgroundKind.Image,
                ImageFileName = StoreImage(kit.Id, generated, paths)
            };
        }

        return kit.Normalize();
    }

    /// <summary>Three colours for a set of brand colours — highlight, panel, text.</summary>
    public static BrandCaptionColors CaptionColorsFor(IReadOnlyList<SKColor> colors)
    {
        static uint ToBgra(SKColor color)
            => 0xFF000000U
               | ((uint)color.Red << 16)
               | ((uint)color.Green << 8)
               | color.Blue;

        var palette = BrandArtPalette.From(colors);
        // A single-colour palette takes the highlight from the secondary colour instead of the
        // primary.
        var accent = palette.Monochrome ? palette.Secondary : palette.Primary;
        var ink = palette.Deep;

        // The panel is about 70% opaque (0xB3 is 179 of 255) in the palette's deep colour, and the
        // text is opaque white.
        return new BrandCaptionColors(
            AccentBgra: ToBgra(accent),
            PanelBgra: 0xB3000000U | (ToBgra(ink) & 0x00FFFFFFU),
            TextBgra: 0xFFFFFFFFU);
    }

    /// <summary>Writes a kit to a file its whole own — the backdrop carried inline.</summary>
    public static void Export(BrandKit kit, string path, AppPaths paths)
    {
        ArgumentNullException.ThrowIfNull(kit);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // Only an Image backdrop is embedded; built-in pictures and gradients travel as ids.
        var image = kit.BackgroundKind == BrandKitBackgroundKind.Image
            ? LoadBackgroundPng(kit, paths, renderGradient: false)
            : [];
        var document = new KitFile(
            FileFormat,
            FileVersion,
            kit with { ImageFileName = null },
            image.Length != 0 ? Convert.ToBase64String(image) : null);

        WriteFile(path, JsonSerializer.SerializeToUtf8Bytes(document, Options));
    }

    /// <summary>Reads a kit file into a kit of this machine's own — new id, backdrop stored alongside.</summary>
    public static BrandKit Import(string path, AppPaths paths)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(paths);

        var file = new FileInfo(path);
        if (!file.Exists)
        {
            throw new System.IO.FileNotFoundException("The brand kit file was not found.", path);
        }

        // This check runs before anything is read, so an oversized file is never loaded into
        // memory.
        if (file.Length > MaximumKitFileBytes)
        {
            throw new InvalidDataException("That brand kit file is too large.");
        }

        var document = JsonSerializer.Deserialize<KitFile>(System.IO.File.ReadAllBytes(path), Options);
        if (document is null
            || !string.Equals(document.Format, FileFormat, StringComparison.Ordinal)
            || document.Kit is null)
        {
            throw new InvalidDataException("That file is not a GaldaVio brand kit.");
        }

        // Older versions are accepted; only a newer version is refused.
        if (document.Version > FileVersion)
        {
            throw new InvalidDataException("That brand kit was made by a newer GaldaVio Pro.");
        }

        // Every import gets a fresh id, so importing the same file twice gives two separate kits
        // and never overwrites a stored picture.
        var kit = document.Kit with { Id = Guid.NewGuid().ToString("N"), ImageFileName = null };
        if (kit.BackgroundKind == BrandKitBackgroundKind.Image)
        {
            // A 6 MiB limit on the base64 text keeps the decoded picture below about 4.5 MiB; a
            // longer or empty string counts as missing.
            var image = document.ImagePngBase64 is { Length: > 0 and <= 6 * 1024 * 1024 }
                ? Convert.FromBase64String(document.ImagePngBase64)
                : [];
            // Only the header is decoded, which checks that the bytes are a readable picture
            // without decoding every pixel.
            if (image.Length == 0 || SKBitmap.DecodeBounds(image) is { Width: <= 0 } or { Height: <= 0 })
            {
                throw new InvalidDataException("The brand kit's background image is missing or damaged.");
            }

            kit = kit with { ImageFileName = StoreImage(kit.Id, image, paths) };
        }

        return kit.Normalize();
    }

    /// <summary>Removes a kit's stored backdrop, if it has one.</summary>
    public static void DeleteImage(BrandKit kit, AppPaths paths)
    {
        if (kit.ImageFileName is not { } file)
        {
            return;
        }

        // A missing or locked file is not an error here; the kit can be removed even when its
        // picture cannot.
        try
        {
            System.IO.File.Delete(System.IO.Path.Combine(Directory(paths), file));
        }
        catch (System.IO.IOException)
        {
        }
        catch (System.UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Stores a backdrop next to the kit's file and returns the name to record.</summary>
    private static string StoreImage(string kitId, byte[] png, AppPaths paths)
    {
        var folder = Directory(paths);
        System.IO.Directory.CreateDirectory(folder);
        // A JPEG keeps its own extension; everything else is stored as a PNG.
        var jpeg = png.Length > 3 && png[0] == 0xFF && png[1] == 0xD8 && png[2] == 0xFF;
        // The name comes from the kit id, so storing again for the same kit replaces its earlier
        // picture.
        var name = kitId + (jpeg ? ".jpg" : ".png");
        WriteFile(System.IO.Path.Combine(folder, name), png);
        return name;
    }

    private static void WriteFile(string path, byte[] bytes)
    {
        // Atomic, so a crash mid-save cannot leave a truncated file behind.
        GaldaVio.Imaging.AtomicFileWriter.WriteAsync(path, bytes, default).GetAwaiter().GetResult();
    }

    /// <summary>Renders a gradient to PNG bytes — the same picture the canvas and the export use.</summary>
    private static byte[] RenderGradientPng(string gradientId)
    {
        var rgba = GaldaVio.Imaging.RecordingBackgroundRenderer.RenderSwatch(
            new RecordingBackground(
                RecordingBackgroundKind.Gradient,
                0xFF1B1D24U,
                gradientId),
            GradientPictureWidth,
            GradientPictureHeight);
        using var image = new SKBitmap(new SKImageInfo(GradientPictureWidth, GradientPictureHeight, SKColorType.Bgra8888, SKAlphaType.Premul));
        // The copy is limited to the smaller of the two buffers, so a short render cannot run past
        // the bitmap and a long one is cut off.
        Marshal.Copy(rgba, 0, image.GetPixels(), Math.Min(rgba.Length, image.ByteCount));
        using var encoded = SKImage.FromBitmap(image);
        using var data = encoded.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>One kit file: the kit itself, the format's name and version, and an
    /// inline picture when the backdrop is a picture of their own.</summary>
    private sealed record KitFile(
        string Format,
        int Version,
        BrandKit Kit,
        string? ImagePngBase64);
}

// BuiltInBackground (Id, Name and a few words on the picture) is declared in GaldaVio.BuiltIn.cs.
