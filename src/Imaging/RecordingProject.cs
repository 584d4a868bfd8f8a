namespace GaldaVio.Imaging;

/// <summary>The recording project's timeline clock.</summary>
internal static class RecordingProject
{
    /// <summary>Timeline positions count 100-nanosecond ticks, ten million to the second.</summary>
    public const long TimelineTicksPerSecond = 10_000_000;
}
