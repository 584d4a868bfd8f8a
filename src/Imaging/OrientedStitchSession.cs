/*
 * Lets horizontal scrolling reuse VerticalStitchSession. In Horizontal mode each frame is checked
 * against the first frame's size, pixel format and packed byte count, then transposed so columns
 * become rows. Results and snapshots coming back have width and height swapped, along with
 * header/footer rows and left/right columns. The built frame is transposed back. In Vertical mode
 * every call passes straight through to the inner session.
 */
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using GaldaVio.Core;

namespace GaldaVio.Imaging;

/// <summary>
/// Runs a horizontal stitch through the vertical session by transposing the frames.  All pixel/result DTOs
/// are transposed back before returning to the caller, so Vertical and Horizontal remain independent modes.
/// </summary>
internal sealed class OrientedStitchSession
{
    private const int BytesPerPixel = 4;
    private readonly StitchDirection _direction;
    private readonly int _inputWidth, _inputHeight;
    private readonly string _pixelFormat;
    private readonly VerticalStitchSession _inner;

    /// <summary>
    /// Throws for a null frame. In Horizontal mode, GetRequiredByteCount also throws
    /// InvalidDataException for non-positive or oversized dimensions, and the inner session gets
    /// one frame's byte size as its last argument instead of 0.
    /// </summary>
    public OrientedStitchSession(AcquiredFrame firstFrame, StitchDirection direction,
        int memoryBudgetMegabytes, int maximumDimension)
    {
        ArgumentNullException.ThrowIfNull(firstFrame);
        _direction = direction;
        _inputWidth = firstFrame.Width; _inputHeight = firstFrame.Height; _pixelFormat = firstFrame.PixelFormat;
        var overlay = direction == StitchDirection.Horizontal ? GetRequiredByteCount(firstFrame.Width, firstFrame.Height) : 0;
        _inner = new VerticalStitchSession(
            direction == StitchDirection.Vertical ? firstFrame : Transpose(firstFrame),
            memoryBudgetMegabytes, maximumDimension, overlay);
    }

    public StitchDirection Direction => _direction;
    public StitchSessionSnapshot Snapshot => MapSnapshot(_inner.Snapshot);

    public StitchStepResult TryAppend(AcquiredFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // Vertical frames skip every check here.
        if (_direction == StitchDirection.Vertical) return _inner.TryAppend(frame);
        // In Horizontal mode, input problems are returned as failed steps rather than thrown, and
        // the inner session is never touched.
        if (frame.Width != _inputWidth || frame.Height != _inputHeight)
        {
            return InputFailure(StitchStepKind.AlignmentFailed,
                $"The scrolling viewport changed from {_inputWidth}×{_inputHeight} to {frame.Width}×{frame.Height}. Keep the source window and selected region at a stable size.");
        }
        if (!string.Equals(frame.PixelFormat, _pixelFormat, StringComparison.OrdinalIgnoreCase))
            return InputFailure(StitchStepKind.AlignmentFailed, "The capture pixel format changed during the Stitch Session.");
        int required;
        // An InvalidDataException is turned into a ResourceLimit step rather than thrown.
        try { required = GetRequiredByteCount(frame.Width, frame.Height); }
        catch (InvalidDataException ex) { return InputFailure(StitchStepKind.ResourceLimit, ex.Message); }
        if (frame.BgraPixels.Length != required)
            return InputFailure(StitchStepKind.AlignmentFailed, "The scrolling viewport did not provide tightly packed BGRA pixels.");

        return MapStep(_inner.TryAppend(Transpose(frame)));
    }

    public AcquiredFrame BuildFrame(long durationMilliseconds)
    {
        // For Horizontal, the inner image is transposed. Its buffer is transposed back, possibly
        // in place, and the frame is relabelled as a Stitch source with a null window and no
        // presentation.
        var transposed = _inner.BuildFrame(durationMilliseconds);
        if (_direction == StitchDirection.Vertical) return transposed;
        return new AcquiredFrame(
            TransposePixelsInPlace(transposed.BgraPixels, transposed.Width, transposed.Height),
            transposed.Height, transposed.Width,
            transposed.Source, transposed.PixelFormat, transposed.ColorSpace,
            transposed.AlphaMode, transposed.CursorIncluded,
            transposed.DurationMilliseconds, transposed.CaptureScaleMetadata,
            CaptureSourceKind.Stitch, null, transposed.CapturedBounds,
            presentation: null, captureAdapter: "stitch-session-horizontal");
    }

    private StitchStepResult MapStep(StitchStepResult result)
    {
        if (_direction == StitchDirection.Vertical) return result;
        // DisplacementPixels counts rows of the transposed frame, which are columns of the
        // caller's image, so the accepted message is reworded.
        var message = result.Kind == StitchStepKind.Accepted && result.DisplacementPixels is { } horizontalShift
            ? $"Added {horizontalShift:N0} new horizontal pixels."
            : result.Message;
        // A transposed frame's top rows are the original's left columns. For that reason the
        // header/footer and left/right pairs trade places along with width and height.
        return result with
        {
            Message = message,
            OutputWidth = result.OutputHeight,
            OutputHeight = result.OutputWidth,
            StaticHeaderRows = result.StaticLeftColumns,
            StaticFooterRows = result.StaticRightColumns,
            StaticLeftColumns = result.StaticHeaderRows,
            StaticRightColumns = result.StaticFooterRows
        };
    }

    private StitchSessionSnapshot MapSnapshot(StitchSessionSnapshot snapshot)
    {
        if (_direction == StitchDirection.Vertical) return snapshot;
        return snapshot with
        {
            OutputWidth = snapshot.OutputHeight,
            OutputHeight = snapshot.OutputWidth,
            StaticHeaderRows = snapshot.StaticLeftColumns,
            StaticFooterRows = snapshot.StaticRightColumns,
            StaticLeftColumns = snapshot.StaticHeaderRows,
            StaticRightColumns = snapshot.StaticFooterRows
        };
    }

    private StitchStepResult InputFailure(StitchStepKind kind, string message)
    {
        // Uses the already remapped snapshot, so the counts and output size describe the unchanged
        // session in the caller's orientation.
        var s = Snapshot;
        return new StitchStepResult(kind, message, s.AcceptedFrames, s.IgnoredFrames,
            s.OutputWidth, s.OutputHeight);
    }

    private static AcquiredFrame Transpose(AcquiredFrame frame) => new(
        TransposePixels(frame.BgraPixels.Span, frame.Width, frame.Height),
        frame.Height, frame.Width,
        frame.Source, frame.PixelFormat, frame.ColorSpace, frame.AlphaMode, frame.CursorIncluded,
        frame.DurationMilliseconds, frame.CaptureScaleMetadata, frame.SourceKind, frame.Window, frame.CapturedBounds,
        frame.Presentation, frame.CaptureAdapter);

    private static byte[] TransposePixels(ReadOnlySpan<byte> source, int width, int height)
    {
        var count = GetRequiredByteCount(width, height);
        if (source.Length != count) throw new InvalidDataException("Scrolling frame does not contain tightly packed BGRA pixels.");
        var output = new byte[count];
        // Each BGRA pixel moves as one uint; the length check guarantees a whole number of pixels.
        var sourcePixels = MemoryMarshal.Cast<byte, uint>(source);
        var outputPixels = MemoryMarshal.Cast<byte, uint>(output.AsSpan());
        var newWidth = height;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var sourceIndex = checked(y * width + x);
                // Pixel (x, y) lands at row x, column y of an image height pixels wide. With width
                // 3 and height 2, pixel (1, 0) moves from index 1 to index 2.
                var destinationIndex = checked(x * newWidth + y);
                outputPixels[destinationIndex] = sourcePixels[sourceIndex];
            }
        }
        return output;
    }

    private static byte[] TransposePixelsInPlace(ReadOnlyMemory<byte> source, int width, int height)
    {
        var count = GetRequiredByteCount(width, height);
        if (source.Length != count) throw new InvalidDataException("Scrolling frame does not contain tightly packed BGRA pixels.");
        // Reuses the backing array when the memory spans exactly one whole array, in which case
        // the input buffer is overwritten. Otherwise it works on a copy.
        var output = MemoryMarshal.TryGetArray(source, out var segment) && segment.Array is { } array
            && segment.Offset == 0 && segment.Count == array.Length
            ? array
            : source.ToArray();
        var outputPixels = MemoryMarshal.Cast<byte, uint>(output.AsSpan());
        // One bit per pixel marks positions already moved, so each permutation cycle is walked
        // once without a second pixel buffer.
        var visited = new BitArray(outputPixels.Length);
        for (var start = 0; start < outputPixels.Length; start++)
        {
            if (visited[start]) continue;
            var current = start;
            var saved = outputPixels[current];
            do
            {
                // The pixel at current belongs at index (current % width) * height + current /
                // width. For width 3 and height 2, the cycle starting at 1 runs 1 → 2 → 4 → 3 → 1,
                // while 0 and 5 map to themselves.
                var destination = checked(current % width * height + current / width);
                var displaced = outputPixels[destination];
                outputPixels[destination] = saved;
                visited[current] = true;
                current = destination;
                saved = displaced;
            } while (current != start);
        }
        return output;
    }

    private static int GetRequiredByteCount(int width, int height)
    {
        if (width <= 0 || height <= 0) throw new InvalidDataException("The scrolling viewport must have positive dimensions.");
        // The product is taken as a long so it cannot overflow before the limit check. That check
        // keeps the byte count within a single array.
        var required = (long)width * height;
        if (required > Array.MaxLength / BytesPerPixel)
            throw new InvalidDataException("The scrolling viewport dimensions exceed the supported in-memory BGRA frame size.");
        return checked((int)(required * BytesPerPixel));
    }
}
