namespace GaldaVio.Windows;

internal sealed partial class RecordingCinematicGpuAccumulator
{
    /// <summary>
    /// Checks an identity accumulation before anything touches the GPU: 1 to 16 frames, each with
    /// a live source handle, a full buffer and a finite, non-negative weight that together are
    /// positive, and a destination that holds the frame. Returns the failure reason or null.
    /// </summary>
    private static string? ValidateArguments(
        IReadOnlyList<RecordingCinematicGpuWeightedFrame> frames,
        int width,
        int height,
        int stride,
        byte[] destinationBgra)
    {
        ArgumentNullException.ThrowIfNull(frames);
        ArgumentNullException.ThrowIfNull(destinationBgra);
        if (frames.Count is < 1 or > MaximumFrames)
        {
            return "cinematic-gpu-frame-count";
        }

        if (width <= 0 || height <= 0 || width > 16384 || height > 16384 || stride < width * 4L)
        {
            return "cinematic-gpu-dimensions";
        }

        long requiredLength = checked((long)stride * height);
        if (requiredLength > int.MaxValue || destinationBgra.Length < requiredLength)
        {
            return "cinematic-gpu-destination-buffer";
        }

        Span<long> slotGenerations = stackalloc long[MaximumFrames];
        var totalWeight = 0d;
        foreach (var frame in frames)
        {
            if (ValidateSourceHandle(frame.Source, slotGenerations) is { } handleFailure)
            {
                return handleFailure;
            }

            if (frame.BgraPixels is null || frame.BgraPixels.Length < requiredLength)
            {
                return "cinematic-gpu-source-buffer";
            }

            if (!float.IsFinite(frame.Weight) || frame.Weight < 0)
            {
                return "cinematic-gpu-weight";
            }

            totalWeight += frame.Weight;
        }

        return totalWeight > 0 ? null : "cinematic-gpu-weight";
    }
}
