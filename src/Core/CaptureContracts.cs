/*
 * Holds the metadata records for one capture. WindowDescriptor describes a target window and picks
 * the rectangle to capture from it. AcquiredFrame pairs a BGRA pixel buffer, and an optional
 * linear 16-bit float buffer, with its source display, format details and scale data. When the
 * caller omits values, the constructor derives them from the display descriptor: scale text,
 * captured bounds and a single scale region.
 */
using System.Globalization;

namespace GaldaVio.Core;

internal sealed record WindowDescriptor(
    nint Handle,
    uint ProcessId,
    string ProcessName,
    string Title,
    string ClassName,
    DisplayDescriptor Display,
    DesktopPhysicalRect WindowBounds,
    DesktopPhysicalRect ExtendedFrameBounds,
    DesktopPhysicalRect ContentBounds,
    bool IsMaximized,
    bool HasRoundedCorners,
    int CornerRadiusPixels)
{
    /// <summary>
    /// Extended frame bounds win only when both sides are positive; a 0×0 extended frame falls back
    /// to WindowBounds.
    /// </summary>
    public DesktopPhysicalRect CaptureBounds =>
        ExtendedFrameBounds.Width > 0 && ExtendedFrameBounds.Height > 0
            ? ExtendedFrameBounds
            : WindowBounds;
    /// <summary>
    /// A blank or whitespace title yields just the process name; otherwise "process — title".
    /// </summary>
    public string DisplayLabel => string.IsNullOrWhiteSpace(Title) ? ProcessName : $"{ProcessName} — {Title}";
}

internal sealed class AcquiredFrame : IPixelFrame
{
    public AcquiredFrame(
        byte[] bgraPixels,
        int width,
        int height,
        DisplayDescriptor source,
        string pixelFormat,
        string colorSpace,
        string alphaMode,
        bool cursorIncluded,
        long durationMilliseconds,
        string? captureScaleMetadata = null,
        CaptureSourceKind sourceKind = CaptureSourceKind.Display,
        WindowDescriptor? window = null,
        DesktopPhysicalRect? capturedBounds = null,
        WindowCaptureOptions? presentation = null,
        string captureAdapter = "windows-graphics-capture",
        byte[]? linearRgba16FloatPixels = null,
        IReadOnlyList<CaptureScaleRegion>? captureScaleRegions = null)
    {
        BgraPixels = bgraPixels;
        Width = width;
        Height = height;
        Source = source;
        PixelFormat = pixelFormat;
        ColorSpace = colorSpace;
        AlphaMode = alphaMode;
        CursorIncluded = cursorIncluded;
        DurationMilliseconds = durationMilliseconds;
        // The default scale text has at most three decimals in the invariant culture, so 1.25
        // gives "1.25", 1.3333 gives "1.333" and 2.0 gives "2".
        CaptureScaleMetadata = captureScaleMetadata ?? source.CaptureScale.ToString("0.###", CultureInfo.InvariantCulture);
        SourceKind = sourceKind;
        Window = window;
        // This must be assigned before the region default below, which reads CapturedBounds.
        CapturedBounds = capturedBounds ?? source.PhysicalBounds;
        Presentation = presentation;
        CaptureAdapter = captureAdapter;
        LinearRgba16FloatPixels = linearRgba16FloatPixels;
        // A supplied list is copied into a new array, so later edits to the caller's list do not
        // reach the frame. Without one, a single region covers the whole frame with the display's
        // name, DPI, scale and rotation.
        CaptureScaleRegions = captureScaleRegions?.ToArray() ?? new CaptureScaleRegion[]
        {
            new(new FramePixelRect(0, 0, width, height), CapturedBounds, source.DeviceName, source.DpiX, source.DpiY, source.CaptureScale, source.Rotation)
        };
    }

    public ReadOnlyMemory<byte> BgraPixels { get; }

    public int Width { get; }

    public int Height { get; }

    public DisplayDescriptor Source { get; }

    public string PixelFormat { get; }

    public string ColorSpace { get; }

    public string AlphaMode { get; }

    public bool CursorIncluded { get; }

    public long DurationMilliseconds { get; }

    public string CaptureScaleMetadata { get; }

    public CaptureSourceKind SourceKind { get; }

    public WindowDescriptor? Window { get; }

    public DesktopPhysicalRect CapturedBounds { get; }

    public WindowCaptureOptions? Presentation { get; }

    public string CaptureAdapter { get; }

    public ReadOnlyMemory<byte>? LinearRgba16FloatPixels { get; }

    public IReadOnlyList<CaptureScaleRegion> CaptureScaleRegions { get; }

    /// <summary>
    /// Eight bytes per pixel (four 16-bit floats), so 1920×1080 needs exactly 16,588,800 bytes;
    /// checked makes an overflowing product throw rather than wrap.
    /// </summary>
    public bool HasHighPrecisionPixels => LinearRgba16FloatPixels is { } pixels && pixels.Length == checked(Width * Height * 8);

    /// <summary>
    /// "mixed" is shown unchanged; numeric text gets a trailing ×, so "1.5" becomes "1.5×".
    /// </summary>
    public string CaptureScaleLabel => CaptureScaleMetadata == "mixed" ? CaptureScaleMetadata : $"{CaptureScaleMetadata}×";
}
