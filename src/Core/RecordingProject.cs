/*
 * Holds a recording's edit data: transition edits that can produce a cleaned copy of themselves,
 * ripple cuts merged into sorted ranges that never overlap or touch, and plain time segments. All
 * times are in 100-nanosecond ticks, and cut and segment ends are exclusive. Transition Normalize
 * returns a new record and leaves the original unchanged. Cut normalization clamps every cut
 * against a source duration supplied by the caller.
 */
using System;
using System.Linq;

namespace GaldaVio.Core;

internal sealed record RecordingTransitionEdit(
    Guid Id,
    RecordingTransitionBoundaryKind BoundaryKind,
    RecordingTransitionKind Kind,
    long Duration100Nanoseconds,
    RecordingWipeDirection Direction,
    int FeatherPercent,
    RecordingPresentationEasing Easing)
{
    public const int MinimumIntensityPercent = 0;
    public const int MaximumIntensityPercent = 100;
    public const int DefaultIntensityPercent = 65;
    public const uint DefaultColorBgra = 0xFF000000;
    public const int DefaultSeed = 0;

    public Guid? TargetClipId { get; init; }

    public int IntensityPercent { get; init; } = DefaultIntensityPercent;

    public uint ColorBgra { get; init; } = DefaultColorBgra;

    public int Seed { get; init; }

    public double FocalX { get; init; } = 0.5D;

    public double FocalY { get; init; } = 0.5D;

    public RecordingTransitionMotionProfile MotionProfile { get; init; }

    public RecordingTransitionColorMode ColorMode { get; init; }

    public const int MaximumRecipeIdLength = 96;

    public string? RecipeId { get; init; }

    /// <summary>
    /// Support is judged by the underlying numeric value, 0 through 19, rather than by
    /// Enum.IsDefined.
    /// </summary>
    public static bool IsSupportedKind(RecordingTransitionKind kind) => (int)kind is >= 0 and <= 19;

    public static bool IsSupported(RecordingTransitionEdit transition)
    {
        ArgumentNullException.ThrowIfNull(transition);
        // Only the enum fields are validated here; numeric ranges such as duration, feather and
        // focal point are left for Normalize to correct.
        return Enum.IsDefined(transition.BoundaryKind)
            && IsSupportedKind(transition.Kind)
            && Enum.IsDefined(transition.Direction)
            && Enum.IsDefined(transition.Easing)
            && Enum.IsDefined(transition.MotionProfile)
            && Enum.IsDefined(transition.ColorMode);
    }

    public RecordingTransitionEdit Normalize()
    {
        var Boundary = Enum.IsDefined(BoundaryKind) ? BoundaryKind : RecordingTransitionBoundaryKind.PrimaryVideoEntrance;
        // The check uses the already-defaulted boundary, so a target id survives only for clip
        // entrance or exit boundaries and only when it is non-empty. A primary-video entrance
        // carrying a target id ends up with null.
        var NormalizedTargetClipId = Boundary is RecordingTransitionBoundaryKind.VideoClipEntrance or RecordingTransitionBoundaryKind.VideoClipExit
            && TargetClipId is { } TargetId
            && TargetId != Guid.Empty
            ? TargetId
            : (Guid?)null;
        // An empty Id gets a fresh Guid, so normalizing the same edit twice gives different ids.
        // Feather shares the 0–100 intensity bounds. A NaN or infinite focal point becomes the 0.5
        // centre before clamping. Seed and ColorBgra pass through unchanged.
        return this with
        {
            Id = Id == Guid.Empty ? Guid.NewGuid() : Id,
            BoundaryKind = Boundary,
            Duration100Nanoseconds = Math.Max(0, Duration100Nanoseconds),
            Direction = Enum.IsDefined(Direction) ? Direction : RecordingWipeDirection.LeftToRight,
            FeatherPercent = Math.Clamp(FeatherPercent, MinimumIntensityPercent, MaximumIntensityPercent),
            Easing = Enum.IsDefined(Easing) ? Easing : RecordingPresentationEasing.EaseInOutCubic,
            IntensityPercent = Math.Clamp(IntensityPercent, MinimumIntensityPercent, MaximumIntensityPercent),
            FocalX = Math.Clamp(double.IsFinite(FocalX) ? FocalX : 0.5D, 0D, 1D),
            FocalY = Math.Clamp(double.IsFinite(FocalY) ? FocalY : 0.5D, 0D, 1D),
            MotionProfile = Enum.IsDefined(MotionProfile) ? MotionProfile : RecordingTransitionMotionProfile.Legacy,
            ColorMode = Enum.IsDefined(ColorMode) ? ColorMode : RecordingTransitionColorMode.LegacyAutoWhenBlack,
            TargetClipId = NormalizedTargetClipId,
            RecipeId = NormalizeRecipeId(RecipeId),
        };
    }

    private static string? NormalizeRecipeId(string? recipeId)
    {
        if (string.IsNullOrWhiteSpace(recipeId))
            return null;
        var Normalized = recipeId.Trim();
        // Truncation happens after trimming, so an id of 100 characters keeps only its first 96.
        return Normalized.Length > MaximumRecipeIdLength ? Normalized[..MaximumRecipeIdLength] : Normalized;
    }
}

internal sealed record RecordingRippleCut(long Start100Nanoseconds, long End100NanosecondsExclusive)
{
    public const int MaximumCount = 20_000;

    public long Duration100Nanoseconds => Math.Max(0, End100NanosecondsExclusive - Start100Nanoseconds);

    /// <summary>
    /// Start is inclusive and end is exclusive: the cut [10, 20) contains 10 and 19 but not 20.
    /// </summary>
    public bool Contains(long source) => source >= Start100Nanoseconds && source < End100NanosecondsExclusive;

    public static RecordingRippleCut[] Normalize(
        System.Collections.Generic.IEnumerable<RecordingRippleCut>? cuts,
        long sourceDuration)
    {
        var Normalized = new System.Collections.Generic.List<RecordingRippleCut>();
        if (cuts is null)
            return [];
        // sourceDuration must be non-negative, or Math.Clamp throws. Each cut is clamped into [0,
        // sourceDuration], empty or inverted cuts are dropped, and the rest are sorted by start so
        // that merging only needs to look at the last kept cut.
        foreach (var Cut in cuts
            .Select(item => new RecordingRippleCut(
                Math.Clamp(item.Start100Nanoseconds, 0, sourceDuration),
                Math.Clamp(item.End100NanosecondsExclusive, 0, sourceDuration)))
            .Where(item => item.End100NanosecondsExclusive > item.Start100Nanoseconds)
            .OrderBy(item => item.Start100Nanoseconds))
        {
            // Touching cuts merge as well as overlapping ones. [0,10) followed by [10,15) becomes
            // [0,15). [0,10) followed by [5,8) stays [0,10) because of Math.Max.
            if (Normalized.Count > 0 && Cut.Start100Nanoseconds <= Normalized[^1].End100NanosecondsExclusive)
            {
                var Previous = Normalized[^1];
                Normalized[^1] = Previous with
                {
                    End100NanosecondsExclusive = Math.Max(Previous.End100NanosecondsExclusive, Cut.End100NanosecondsExclusive),
                };
                continue;
            }
            // Merges never grow the count. Once 20,000 separate cuts are kept, the first cut that
            // cannot merge ends the loop. Sorting means every later cut starts even further along,
            // so all remaining cuts are dropped.
            if (Normalized.Count >= MaximumCount)
                break;
            Normalized.Add(Cut);
        }
        return [.. Normalized];
    }
}

internal readonly record struct RecordingProjectSegment(long Start100Nanoseconds, long End100NanosecondsExclusive)
{
    /// <summary>
    /// An inverted segment reports zero duration instead of a negative one.
    /// </summary>
    public long Duration100Nanoseconds => Math.Max(0, End100NanosecondsExclusive - Start100Nanoseconds);
}
