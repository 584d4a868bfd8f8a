/*
 * Turns an auto-zoom sensitivity setting into a fixed set of timing thresholds and flags, with
 * each duration held in TimeSpan ticks. Fewer gets longer holds and rests and disables
 * LoneActionsZoom; More gets shorter ones and is the only preset with PointerRestsWithClicks set.
 */
using GaldaVio.Core;
using System;

namespace GaldaVio.Imaging;

/// <summary>
/// Maps an auto-zoom sensitivity level to concrete timing values.
/// </summary>
internal sealed record RecordingAutoZoomProfile(
    long Hold,
    long MinimumZoomedOut,
    long MinimumShot,
    double MinimumShotScale,
    bool LoneActionsZoom,
    bool PointerRestsWithClicks,
    long PointerRest,
    long FollowDelay)
{
    /// <summary>
    /// One millisecond in ticks (10,000), so 2600 * Millisecond is 26,000,000 ticks, or 2.6
    /// seconds.
    /// </summary>
    private const long Millisecond = TimeSpan.TicksPerMillisecond;

    /// <summary>
    /// The discard arm takes every value other than Fewer and More, including undefined enum
    /// values, so this switch never throws.
    /// </summary>
    public static RecordingAutoZoomProfile For(RecordingAutoZoomSensitivity sensitivity) => sensitivity switch {
        RecordingAutoZoomSensitivity.Fewer => new(
            Hold: 2600 * Millisecond,
            MinimumZoomedOut: 3000 * Millisecond,
            MinimumShot: 1500 * Millisecond,
            MinimumShotScale: 1.3,
            LoneActionsZoom: false,
            PointerRestsWithClicks: false,
            PointerRest: 1200 * Millisecond,
            FollowDelay: 500 * Millisecond),
        RecordingAutoZoomSensitivity.More => new(
            Hold: 1600 * Millisecond,
            MinimumZoomedOut: 800 * Millisecond,
            MinimumShot: 700 * Millisecond,
            MinimumShotScale: 1.5,
            LoneActionsZoom: true,
            PointerRestsWithClicks: true,
            PointerRest: 600 * Millisecond,
            FollowDelay: 250 * Millisecond),
        _ => new(
            Hold: 2000 * Millisecond,
            MinimumZoomedOut: 1500 * Millisecond,
            MinimumShot: 1000 * Millisecond,
            MinimumShotScale: 1.4,
            LoneActionsZoom: true,
            PointerRestsWithClicks: false,
            PointerRest: 900 * Millisecond,
            FollowDelay: 350 * Millisecond),
    };
}
