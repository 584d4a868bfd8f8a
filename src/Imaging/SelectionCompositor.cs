/*
 * Stitches the frozen per-display frames of a multi-monitor selection into one frame covering the
 * selection's bounds. Compose checks the selection, looks frames up by monitor handle, and copies
 * each slice's rows into an 8-bit BGRA buffer. When any contributing frame has high-precision
 * pixels, it also fills a 16-bit float RGBA buffer, converting SDR frames to fill it. Along the
 * way it sums frame durations and settles a color-space label. Areas no slice covers are left
 * zeroed and the frame is reported as having transparent gaps.
 */
using GaldaVio.Core;

namespace GaldaVio.Imaging;

internal static class SelectionCompositor
{
  public static AcquiredFrame Compose(
    Selection selection,
    IReadOnlyList<AcquiredFrame> frozenFrames
  )
  {
    ValidateSelection(selection);

    // ToDictionary throws if two frozen frames share a monitor handle.
    var framesByMonitor = frozenFrames.ToDictionary(frame => frame.Source.MonitorHandle);
    // ValidateSelection caps each side at 16,384, so the largest buffer is 16384 × 16384 × 4 =
    // 1,073,741,824 bytes, which still fits in an int. New arrays start zeroed, so pixels outside
    // every slice keep alpha 0.
    var pixels = new byte[checked(selection.Bounds.Width * selection.Bounds.Height * 4)];
    // A single high-precision display switches the whole composite to the float format.
    var useHighPrecision = selection.Slices.Any(slice =>
      framesByMonitor.TryGetValue(slice.Display.MonitorHandle, out var frame)
      && frame.HasHighPrecisionPixels
    );
    var highPrecisionPixels = useHighPrecision
      ? new byte[checked(selection.Bounds.Width * selection.Bounds.Height * 8)]
      : null;
    long duration = 0;
    var colorSpace = useHighPrecision ? "scRGB-linear" : "sRGB";

    foreach (var slice in selection.Slices)
    {
      if (!framesByMonitor.TryGetValue(slice.Display.MonitorHandle, out var frame))
        throw new InvalidDataException(
          "The frozen frame set no longer contains every selected display."
        );
      ValidateFrame(frame, slice.Display);
      CopySlice(pixels, selection.Bounds, frame, slice);
      if (highPrecisionPixels is not null)
      {
        // SDR frames are converted to linear float so that every slice in the high-precision
        // buffer has the same 8-byte pixel layout.
        var sourcePixels = frame.HasHighPrecisionPixels
          ? frame.LinearRgba16FloatPixels!.Value.ToArray()
          : HdrToneMapper.SdrBgraToLinearRgba16Float(
            frame.BgraPixels.Span,
            frame.Width,
            frame.Height
          );
        CopyHighPrecisionSlice(
          highPrecisionPixels,
          selection.Bounds,
          sourcePixels,
          frame.Width,
          slice
        );
      }
      duration = checked(duration + frame.DurationMilliseconds);
      // The label starts as sRGB and becomes "mixed" once any frame reports a different color
      // space. In high-precision mode it stays scRGB-linear whatever the sources report.
      if (!useHighPrecision && !string.Equals(frame.ColorSpace, colorSpace, StringComparison.Ordinal))
        colorSpace = "mixed";
    }

    var source = CreateCompositeSource(selection);
    var pixelState = HasVirtualDesktopGap(selection)
      ? "transparent-virtual-gaps"
      : "opaque";
    return new AcquiredFrame(
      pixels,
      selection.Bounds.Width,
      selection.Bounds.Height,
      source,
      useHighPrecision ? "R16G16B16A16_FLOAT" : "B8G8R8A8_UNORM",
      colorSpace,
      pixelState,
      false,
      duration,
      selection.CaptureScaleMetadata,
      CaptureSourceKind.Display,
      null,
      selection.Bounds,
      null,
      "selection-compositor",
      highPrecisionPixels,
      selection
        .Slices.Select(slice => new CaptureScaleRegion(
          new FramePixelRect(
            slice.DestinationBounds.Left - selection.Bounds.Left,
            slice.DestinationBounds.Top - selection.Bounds.Top,
            slice.DestinationBounds.Right - selection.Bounds.Left,
            slice.DestinationBounds.Bottom - selection.Bounds.Top
          ),
          slice.DestinationBounds,
          slice.Display.DeviceName,
          slice.Display.DpiX,
          slice.Display.DpiY,
          slice.Display.CaptureScale,
          slice.Display.Rotation
        ))
        .ToArray()
    );
  }

  private static void ValidateSelection(Selection selection)
  {
    // An empty area or a selection without slices would yield a zero-length frame, so it is
    // rejected before any allocation.
    if (selection.Bounds.Width <= 0 || selection.Bounds.Height <= 0 || selection.Slices.Count == 0)
      throw new InvalidDataException(
        "The selected area does not contain any display pixels."
      );
    if (selection.Bounds.Width > 16_384 || selection.Bounds.Height > 16_384)
      throw new InvalidDataException(
        "The selected area exceeds the supported physical dimension limit."
      );
  }

  private static void ValidateFrame(AcquiredFrame frame, DisplayDescriptor display)
  {
    // Matching the frame to its display's physical size keeps the slice row offsets computed in
    // CopySlice inside the source buffer.
    if (frame.Width != display.PhysicalBounds.Width || frame.Height != display.PhysicalBounds.Height)
      throw new InvalidDataException(
        "A frozen display frame no longer matches its physical display bounds."
      );
    if (frame.BgraPixels.Length != checked(frame.Width * frame.Height * 4))
      throw new InvalidDataException("A frozen display frame has an invalid byte count.");
  }

  private static void CopySlice(
    byte[] output,
    DesktopPhysicalRect selectionBounds,
    AcquiredFrame frame,
    SelectionSlice slice
  )
  {
    var source = frame.BgraPixels.Span;
    var outputRowBytes = selectionBounds.Width * 4;
    var sourceRowBytes = checked(frame.Width * 4);
    var copyBytes = checked(slice.SourceBounds.Width * 4);
    for (var row = 0; row < slice.SourceBounds.Height; row++)
    {
      // For example, a slice at Left 100, Top 50 in a 1920-wide frame starts row 0 at 50 × 7680 +
      // 100 × 4 = 384,400 bytes.
      var sourceOffset = checked(
        (slice.SourceBounds.Top + row) * sourceRowBytes + slice.SourceBounds.Left * 4
      );
      // Destination coordinates are desktop-physical, so subtracting the selection's top-left
      // turns them into positions inside the output buffer.
      var outputY = slice.DestinationBounds.Top - selectionBounds.Top + row;
      var outputX = slice.DestinationBounds.Left - selectionBounds.Left;
      var outputOffset = checked(outputY * outputRowBytes + outputX * 4);
      source
        .Slice(sourceOffset, copyBytes)
        .CopyTo(output.AsSpan(outputOffset, copyBytes));
    }
  }

  private static void CopyHighPrecisionSlice(
    byte[] output,
    DesktopPhysicalRect selectionBounds,
    ReadOnlySpan<byte> source,
    int frameWidth,
    SelectionSlice slice
  )
  {
    const int Channels = 4;
    const int Bytes = 2;
    // Each pixel holds four 2-byte half-float channels, 8 bytes in all, twice the BGRA row width.
    var outputRowBytes = selectionBounds.Width * Channels * Bytes;
    var sourceRowBytes = checked(frameWidth * Channels * Bytes);
    var copyBytes = checked(slice.SourceBounds.Width * Channels * Bytes);
    for (var row = 0; row < slice.SourceBounds.Height; row++)
    {
      var sourceOffset = checked(
        (slice.SourceBounds.Top + row) * sourceRowBytes
          + slice.SourceBounds.Left * Channels * Bytes
      );
      var outputY = slice.DestinationBounds.Top - selectionBounds.Top + row;
      var outputX = slice.DestinationBounds.Left - selectionBounds.Left;
      var outputOffset = checked(outputY * outputRowBytes + outputX * Channels * Bytes);
      source
        .Slice(sourceOffset, copyBytes)
        .CopyTo(output.AsSpan(outputOffset, copyBytes));
    }
  }

  private static DisplayDescriptor CreateCompositeSource(Selection selection)
  {
    var first = selection.Slices[0].Display;
    var devices = selection
      .Slices.Select(slice => slice.Display.DeviceName)
      .Distinct(StringComparer.Ordinal)
      .ToArray();
    // When every slice comes from the same device, that display's own descriptor is reused
    // unchanged.
    if (devices.Length == 1)
      return first;
    // A selection spanning several devices gets a synthetic descriptor. It has a zero handle, a
    // name joining the device names, and the first slice's DPI and scale.
    return new DisplayDescriptor(
      IntPtr.Zero,
      "virtual-desktop:" + string.Join("+", devices),
      selection.Bounds,
      first.DpiX,
      first.DpiY,
      first.CaptureScale,
      false,
      null,
      DisplayRotation.Unknown
    );
  }

  private static bool HasVirtualDesktopGap(Selection selection)
  {
    // Areas are multiplied as long so that large bounds cannot overflow. For example, 3840 × 1080
    // bounds with a single 1920 × 1080 slice give 2,073,600 against 4,147,200, so the frame is
    // marked as having gaps.
    var areaBounds = (long)selection.Bounds.Width * selection.Bounds.Height;
    var onScreen = selection.Slices.Sum(slice =>
      (long)slice.DestinationBounds.Width * slice.DestinationBounds.Height
    );
    return onScreen != areaBounds;
  }
}
