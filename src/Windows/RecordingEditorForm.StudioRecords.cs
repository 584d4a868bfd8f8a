/*
 * Declares small immutable value records for the editor's studio rendering: a zoom phase
 * descriptor that times a keyframe's in, hold and out segments in 100-nanosecond ticks, a pair of
 * motion durations with a clamp flag, a System.Numerics 4x4 matrix paired with a pixel width and
 * height, and a byte buffer paired with an exclusivity flag. Each positional parameter is
 * explicitly re-declared as an init property, so copies can be altered with `with`.
 */
using System.Buffers.Binary;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm : ModernChromeForm
{
    private sealed partial record StudioIntroEditors;

    private readonly record struct StudioZoomPhaseDescriptor(
        Guid PrimaryKeyframeId,
        Guid IncomingOwnerKeyframeId,
        Guid? ResetKeyframeId,
        long InStart100Nanoseconds,
        long Arrival100Nanoseconds,
        long HoldEnd100Nanoseconds,
        long OutEnd100Nanoseconds,
        bool LinkedIncoming,
        bool LinkedOutgoing)
    {
        public Guid PrimaryKeyframeId { get; init; } = PrimaryKeyframeId;
        public Guid IncomingOwnerKeyframeId { get; init; } = IncomingOwnerKeyframeId;
        public Guid? ResetKeyframeId { get; init; } = ResetKeyframeId;
        public long InStart100Nanoseconds { get; init; } = InStart100Nanoseconds;
        public long Arrival100Nanoseconds { get; init; } = Arrival100Nanoseconds;
        public long HoldEnd100Nanoseconds { get; init; } = HoldEnd100Nanoseconds;
        public long OutEnd100Nanoseconds { get; init; } = OutEnd100Nanoseconds;
        public bool LinkedIncoming { get; init; } = LinkedIncoming;
        public bool LinkedOutgoing { get; init; } = LinkedOutgoing;
        /// <summary>
        /// Floors the in segment at one tick, so an arrival at or before its start (start 500,
        /// arrival 500) yields 1 rather than zero or a negative length.
        /// </summary>
        public long InDuration100Nanoseconds => Math.Max(1L, Arrival100Nanoseconds - InStart100Nanoseconds);
        /// <summary>
        /// Clamps to zero, so a hold end before arrival (arrival 1000, hold end 800) gives no hold
        /// at all.
        /// </summary>
        public long HoldDuration100Nanoseconds => Math.Max(0L, HoldEnd100Nanoseconds - Arrival100Nanoseconds);
        /// <summary>
        /// With no reset keyframe the out segment is zero whatever OutEnd holds; otherwise it is at
        /// least one tick.
        /// </summary>
        public long OutDuration100Nanoseconds => ResetKeyframeId is null
            ? 0L
            : Math.Max(1L, OutEnd100Nanoseconds - HoldEnd100Nanoseconds);
    }

    private readonly record struct StudioZoomMotionTuning(
        long IncomingDuration100Nanoseconds,
        long ResetDuration100Nanoseconds,
        bool WasClamped)
    {
        public long IncomingDuration100Nanoseconds { get; init; } = IncomingDuration100Nanoseconds;
        public long ResetDuration100Nanoseconds { get; init; } = ResetDuration100Nanoseconds;
        public bool WasClamped { get; init; } = WasClamped;
    }

    private readonly record struct StudioPreviewTilt3D(
        System.Numerics.Matrix4x4 PlateToOutput,
        int Width,
        int Height)
    {
        public System.Numerics.Matrix4x4 PlateToOutput { get; init; } = PlateToOutput;

        public int Width { get; init; } = Width;

        public int Height { get; init; } = Height;
    }

    private readonly record struct StudioRenderBuffer(byte[] Pixels, bool Exclusive)
    {
        public byte[] Pixels { get; init; } = Pixels;

        public bool Exclusive { get; init; } = Exclusive;
    }
}
