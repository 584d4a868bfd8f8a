/*
 * Holds the immutable settings and result objects for still-image export and GIF recording.
 * ExportRecipe is usually built from AppSettings through FromSettings, which ends in Normalize, so
 * undefined enum values, a blank file-name template and out-of-range JPEG quality are replaced
 * before use. RenderedFrame pairs BGRA pixels and their size with a render graph and a recipe, and
 * reads its upscale and fringe-cleanup flags from that recipe rather than from the pixels.
 * EncodedImage carries encoded bytes with their format details, and GifRecordingOptions clamps its
 * limits the same way and derives a palette size from Quality.
 */
namespace GaldaVio.Core;

/// <summary>
/// Immutable export settings; the two trailing parameters default to Original and Fsr1 when callers
/// omit them.
/// </summary>
internal sealed record ExportRecipe(
    ExportImageFormat Format,
    ExportScale Scale,
    ExportColorMode ColorMode,
    bool TextFringeCleanup,
    int JpegQuality,
    string FileNameTemplate,
    CaptureScaleSuffixPolicy CaptureScaleSuffixPolicy,
    RenderVariant RenderVariant = RenderVariant.Original,
    RasterUpscaleBackend RasterUpscaleBackend = RasterUpscaleBackend.Fsr1)
{
    public static ExportRecipe Default { get; } = new(
        ExportImageFormat.Png,
        ExportScale.OneX,
        ExportColorMode.SdrSrgb,
        TextFringeCleanup: false,
        JpegQuality: 95,
        "GaldaVio_{yyyyMMdd}_{HHmmss}_{width}x{height}{scaleSuffix}{exportScaleSuffix}",
        CaptureScaleSuffixPolicy.WhenNotOneX,
        RenderVariant.Original,
        RasterUpscaleBackend.Fsr1);

    public bool FlatTilt3DPreview { get; init; }

    public bool HoldAnnotationShadows { get; init; }

    public int ScaleFactor => (int)Scale;

    public ExportRecipe Normalize()
    {
        // Enum.IsDefined rejects any numeric value that is not a named member, such as a value
        // cast from an integer, and falls back to the same choices Default uses.
        ExportImageFormat format = Enum.IsDefined(Format) ? Format : ExportImageFormat.Png;
        ExportScale scale = Enum.IsDefined(Scale) ? Scale : ExportScale.OneX;
        ExportColorMode colorMode = Enum.IsDefined(ColorMode) ? ColorMode : ExportColorMode.SdrSrgb;
        CaptureScaleSuffixPolicy scaleSuffixPolicy = Enum.IsDefined(CaptureScaleSuffixPolicy)
            ? CaptureScaleSuffixPolicy
            : CaptureScaleSuffixPolicy.WhenNotOneX;
        RenderVariant renderVariant = Enum.IsDefined(RenderVariant) ? RenderVariant : RenderVariant.Original;
        RasterUpscaleBackend rasterUpscaleBackend = Enum.IsDefined(RasterUpscaleBackend)
            ? RasterUpscaleBackend
            : RasterUpscaleBackend.Fsr1;
        // A null, empty or whitespace-only template reverts to the default pattern, and any other
        // template loses surrounding whitespace.
        string fileNameTemplate = string.IsNullOrWhiteSpace(FileNameTemplate)
            ? Default.FileNameTemplate
            : FileNameTemplate.Trim();
        // The with-copy keeps TextFringeCleanup and the init-only flags unchanged, while
        // JpegQuality is clamped to 85..100, so 70 becomes 85 and 120 becomes 100.
        return this with
        {
            Format = format,
            Scale = scale,
            ColorMode = colorMode,
            JpegQuality = Math.Clamp(JpegQuality, 85, 100),
            FileNameTemplate = fileNameTemplate,
            CaptureScaleSuffixPolicy = scaleSuffixPolicy,
            RenderVariant = renderVariant,
            RasterUpscaleBackend = rasterUpscaleBackend
        };
    }

    /// <summary>
    /// RenderVariant is fixed to Original here whatever the settings hold, and the result is
    /// already normalized.
    /// </summary>
    public static ExportRecipe FromSettings(AppSettings settings)
    {
        return new ExportRecipe(
            settings.ExportFormat,
            settings.ExportScale,
            settings.ExportColorMode,
            settings.TextFringeCleanup,
            settings.JpegQuality,
            settings.FileNameTemplate,
            settings.CaptureScaleSuffixPolicy,
            RenderVariant.Original,
            settings.RasterUpscaleBackend).Normalize();
    }
}

internal sealed class RenderedFrame
{
    public RenderedFrame(
        byte[] bgraPixels,
        int width,
        int height,
        EnhancedRenderGraph renderGraph,
        ExportRecipe recipe,
        string colorSpace,
        string transformLabel)
    {
        BgraPixels = bgraPixels;
        Width = width;
        Height = height;
        RenderGraph = renderGraph;
        // Source is read through renderGraph, so passing a null graph throws here.
        Source = renderGraph.Original.Frame;
        Recipe = recipe;
        ColorSpace = colorSpace;
        TransformLabel = transformLabel;
    }

    /// <summary>
    /// The array is wrapped without copying, so later writes to the original array still show
    /// through this view.
    /// </summary>
    public ReadOnlyMemory<byte> BgraPixels { get; }

    public int Width { get; }

    public int Height { get; }

    public EnhancedRenderGraph RenderGraph { get; }

    public AcquiredFrame Source { get; }

    public ExportRecipe Recipe { get; }

    public string ColorSpace { get; }

    public string TransformLabel { get; }

    /// <summary>
    /// Only TwoX counts as upscaled, and the answer comes from the recipe, not from Width or
    /// Height.
    /// </summary>
    public bool IsUpscaled => Recipe.Scale == ExportScale.TwoX;

    public bool FringeCleanupApplied => Recipe.TextFringeCleanup;
}

internal sealed record EncodedImage(
    byte[] Bytes,
    ExportImageFormat Format,
    string Extension,
    string MimeType,
    bool IsLossy,
    string? Warning = null);

internal sealed record GifRecordingOptions(
    int FrameRate,
    RecordingResolutionPreset ResolutionPreset,
    int Quality,
    GifContentMode ContentMode,
    GifDitherMode DitherMode,
    bool Optimize,
    long MaximumSpoolBytes,
    int MaximumFrames)
{
    /// <summary>
    /// 2 GiB, inside the 16 MiB to 8 GiB range that Normalize enforces.
    /// </summary>
    public const long DefaultMaximumSpoolBytes = 2L * 1024 * 1024 * 1024;
    public const int DefaultMaximumFrames = 120_000;

    public static GifRecordingOptions Default { get; } = new(
        FrameRate: 30,
        ResolutionPreset: RecordingResolutionPreset.Max1080p,
        Quality: 100,
        ContentMode: GifContentMode.Auto,
        DitherMode: GifDitherMode.Auto,
        Optimize: true,
        MaximumSpoolBytes: DefaultMaximumSpoolBytes,
        MaximumFrames: DefaultMaximumFrames);

    public GifRecordingOptions Normalize()
    {
        // Frame rate is clamped to 1..60, quality to 1..100, spool size to 16 MiB..8 GiB and frame
        // count to 1..500,000. Undefined enum values fall back to the defaults, and Optimize
        // passes through unchanged.
        return this with
        {
            FrameRate = Math.Clamp(FrameRate, 1, 60),
            ResolutionPreset = Enum.IsDefined(ResolutionPreset)
                ? ResolutionPreset
                : RecordingResolutionPreset.Max1080p,
            Quality = Math.Clamp(Quality, 1, 100),
            ContentMode = Enum.IsDefined(ContentMode)
                ? ContentMode
                : GifContentMode.Auto,
            DitherMode = Enum.IsDefined(DitherMode)
                ? DitherMode
                : GifDitherMode.Auto,
            MaximumSpoolBytes = Math.Clamp(
                MaximumSpoolBytes,
                16L * 1024 * 1024,
                8L * 1024 * 1024 * 1024),
            MaximumFrames = Math.Clamp(
                MaximumFrames,
                1,
                500_000)
        };
    }

    /// <summary>
    /// Maps Quality linearly from 1→32 to 100→256 colors; for example, Quality 50 gives 32 +
    /// round(49 × 224 / 99) = 32 + 111 = 143. The outer clamp keeps the result in range even when
    /// Normalize has not been called.
    /// </summary>
    public int TargetPaletteColorCount => Math.Clamp(
        32 + (int)Math.Round((Quality - 1) * (224.0 / 99.0)),
        32,
        256);
}
