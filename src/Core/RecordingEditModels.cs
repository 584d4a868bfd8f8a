using System;
using System.IO;

namespace GaldaVio.Core;

/// <summary>
/// Completed recording metadata supplied by the capture host when the post-
/// recording editor is launched. The editor treats recordings as immutable
/// sources; edits are rendered to a new output without changing the source.
/// </summary>
/// <param name="FilePath">Absolute path to an existing .mp4 recording.</param>
/// <param name="Duration100Nanoseconds">Container/recording duration in 100ns units.</param>
/// <param name="Width">Encoded picture width in pixels.</param>
/// <param name="Height">Encoded picture height in pixels.</param>
/// <param name="FileSizeBytes">Current source file size in bytes.</param>
internal sealed record RecordingEditSourceInfo(string FilePath, long Duration100Nanoseconds, int Width, int Height, long FileSizeBytes)
{
    public string TimelinePath { get; init; }
    public double SourceFrameRate { get; init; }

    /// <summary>Returns duration as a managed TimeSpan.</summary>
    public TimeSpan Duration => TimeSpan.FromTicks(Math.Max(0L, Duration100Nanoseconds));

    /// <summary>
    /// Throws for a null, unsuccessful, path-less, missing or non-MP4 result. A missing timeline
    /// only leaves TimelinePath null.
    /// </summary>
    public static RecordingEditSourceInfo FromRecordingResult(RecordingResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (result.Kind != CaptureResultKind.Success || string.IsNullOrWhiteSpace(result.FilePath))
            throw new ArgumentException("A successful recording result with a file path is required.", nameof(result));

        string fullPath = Path.GetFullPath(result.FilePath);
        if (!File.Exists(fullPath))
            throw new FileNotFoundException("The completed recording could not be found.", fullPath);
        if (!string.Equals(Path.GetExtension(fullPath), ".mp4", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("The post-recording editor currently accepts MP4 recordings only.", nameof(result));
        // Milliseconds become 100ns ticks with a floor of 1 ms (10,000 ticks). Overflow throws
        // OverflowException instead of wrapping.
        long durationTicks = checked(Math.Max(1L, result.DurationMilliseconds) * 10000L);
        var fileInfo = new FileInfo(fullPath);
        string timelinePath = ResolveTimelinePath(result, fullPath);
        return new RecordingEditSourceInfo(fullPath, durationTicks, result.Width, result.Height, fileInfo.Length)
        {
            TimelinePath = timelinePath,
            SourceFrameRate = result.FrameRate > 0 ? result.FrameRate : 0
        };
    }

    private static string ResolveTimelinePath(RecordingResult result, string recordingPath)
    {
        // An explicit timeline path that no longer exists falls through to the checks below
        // instead of failing.
        if (!string.IsNullOrWhiteSpace(result.TimelinePath))
        {
            string timelinePath = Path.GetFullPath(result.TimelinePath);
            if (File.Exists(timelinePath))
                return timelinePath;
        }

        // Timeline sidecar failure must not discard a completed video. The
        // editor can still load the MP4 without a timeline.
        if (!string.IsNullOrWhiteSpace(result.DetailCode)
            && result.DetailCode.StartsWith("recording-timeline-", StringComparison.Ordinal))
        {
            // A timeline-related detail code means no sidecar is used, even if a file exists at
            // the conventional path.
            return null;
        }

        // For "clip.mp4" the sidecar is looked up as "clip.mp4.galdavio-timeline".
        string conventionalPath = recordingPath + ".galdavio-timeline";
        return File.Exists(conventionalPath) ? conventionalPath : null;
    }
}

/// <summary>
/// Renderer-owned temporal antialiasing settings for a recording edit.  This
/// is deliberately an output setting, not part of the source timeline model: it
/// changes only future frames selected by a full render.
/// </summary>
internal readonly record struct RecordingTemporalMotionBlurSettings(bool Enabled, int SampleCount, int ShutterAngleDegrees)
{
    public bool Film { get; init; }

    /// <summary>The deliberately bounded shutter integration budget.</summary>
    public const int MaximumSamples = 256;

    private const double FilmTaper = 0.25d;

  public static RecordingTemporalMotionBlurSettings Off { get; } = new(false, 1, 180);

  /// <summary>48-sample preset.</summary>
  public static RecordingTemporalMotionBlurSettings High48 { get; } = new(true, 48, 180);

  /// <summary>64-sample preset.</summary>
  public static RecordingTemporalMotionBlurSettings Ultra64 { get; } = new(true, 64, 180);

  /// <summary>256-sample cinematic preset.</summary>
  public static RecordingTemporalMotionBlurSettings Cinematic256 { get; } = new(true, MaximumSamples, 180);

  /// <summary>256-sample film exposure preset.</summary>
  public static RecordingTemporalMotionBlurSettings Film256 { get; } = new(true, MaximumSamples, 180) { Film = true };

    public RecordingTemporalMotionBlurSettings Normalize()
    {
        // Disabled settings always collapse to Off, which also discards any Film flag.
        if (!Enabled)
            return Off;

        return new RecordingTemporalMotionBlurSettings(
            true,
            Math.Clamp(SampleCount, 1, MaximumSamples),
            Math.Clamp(ShutterAngleDegrees, 1, 360))
        {
            Film = Film && SampleCount >= MaximumSamples
        };
    }

    public RecordingTemporalMotionBlurSettings WithShutterAngle(int shutterAngleDegrees)
    {
        var value = this with { ShutterAngleDegrees = shutterAngleDegrees };
        // Normalizing after the change clamps the angle to 1..360 and returns Off if disabled.
        return value.Normalize();
    }

    /// <summary>Width represented by this shutter at a real source-frame duration.</summary>
    public double ShutterWindow100Nanoseconds(double frameDuration100Nanoseconds)
    {
        if (!Film)
            return frameDuration100Nanoseconds * ShutterAngleDegrees / 360d;

        // Film mode integrates over a fixed 1/24 s film frame, widened so the
        // tapered shoulders leave the full shutter angle open.
        return (10_000_000d / 24d) * ShutterAngleDegrees / 360d / (1d - FilmTaper);
    }

    /// <summary>Window width as a fraction of the current source interval. Values above one extrapolate.</summary>
    public double ShutterFraction(double frameDuration100Nanoseconds)
        => ShutterWindow100Nanoseconds(frameDuration100Nanoseconds) / Math.Max(1d, frameDuration100Nanoseconds);

    /// <summary>
    /// Exposure weight across a source interval. Ordinary mode is open at the
    /// centre and smoothly closes toward both ends.  Film mode has a flat core
    /// with raised-cosine shoulders.
    /// </summary>
    public double ShutterWeight(double position)
    {
        // Distance maps position 0..1 to 0 at the centre and 1 at either end.
        double distance = Math.Abs((position * 2d) - 1d);
        if (!Film)
        {
            // Ordinary weight falls from 1 at the centre to 0.3 at either end, so no sample is
            // dropped entirely.
            return 1d - (0.7d * Math.Pow(distance, 4d));
        }

        // Film shoulders cover only the outer half on each side. Distance 0.5 or less stays at
        // weight 1, distance 0.75 gives 0.5, and the very ends give 0.
        double fromEnd = (1d - distance) / 0.5d;
        return fromEnd >= 1d
            ? 1d
            : 0.5d - (0.5d * Math.Cos(Math.PI * Math.Max(0d, fromEnd)));
    }
}

/// <summary>
/// A speaking interval within the edited recording timeline. Gain is an
/// integer percent.
/// </summary>
internal readonly record struct RecordingAudioPart(long Start100Nanoseconds, long End100Nanoseconds, int GainPercent);
