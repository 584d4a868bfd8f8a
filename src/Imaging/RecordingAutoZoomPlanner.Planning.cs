/*
 * Defines the working types that grouping uses. FocusInput is a timed point with an optional area
 * and flags that control whether it may open a moment, count as an action or only bridge. Shot
 * keeps the earliest time and the bounding box of the inputs framed together, and computes the
 * zoom scale that fits that box or a union with another. Moment holds the ordered shots of one
 * stretch of activity, along with its last times, action count, input kinds and the scene-cut time
 * it must leave by.
 */
using GaldaVio.Core;

namespace GaldaVio.Imaging;

internal static partial class RecordingAutoZoomPlanner
{
    private readonly record struct FocusInput(
        long Time,
        int X,
        int Y,
        FocusKind Kind)
    {
        /// <summary>
        /// When set, the area's corners take the place of the point in a shot's box.
        /// </summary>
        public RecordingTimelineBounds? Area { get; init; }
        /// <summary>
        /// An input with CanStart false can join an open moment but never opens one.
        /// </summary>
        public bool CanStart { get; init; } = true;
        /// <summary>
        /// Moments with fewer than two counted actions are dropped unless the profile zooms lone
        /// actions or they contain typing.
        /// </summary>
        public bool CountsAsAction { get; init; } = true;
        // Scroll-bridge samples extend a moment without adding to its shots.
        public bool Bridge { get; init; }
    }

    // One approach to an area.
    private sealed partial class Shot
    {
        public long FirstTime { get; private set; }
        public int MinX { get; private set; }
        public int MinY { get; private set; }
        public int MaxX { get; private set; }
        public int MaxY { get; private set; }
        public bool HasArea { get; private set; }

        /// <summary>
        /// Unions the boxes, keeps the earlier start and keeps HasArea if either had one.
        /// </summary>
        public void Absorb(Shot other)
        {
            FirstTime = Math.Min(FirstTime, other.FirstTime);
            Include(other.MinX, other.MinY);
            Include(other.MaxX, other.MaxY);
            HasArea |= other.HasArea;
        }

        public double FitScale(RecordingTimelineBounds bounds) => FitScale(bounds, MinX, MinY, MaxX, MaxY);

        /// <summary>
        /// Scale for the union of this shot and the input's box, leaving the shot unchanged.
        /// </summary>
        public double FitScaleWith(RecordingTimelineBounds bounds, FocusInput input)
        {
            (int left, int top, int right, int bottom) = Box(input);
            return FitScale(bounds, Math.Min(MinX, left), Math.Min(MinY, top), Math.Max(MaxX, right), Math.Max(MaxY, bottom));
        }

        public double FitScaleWith(RecordingTimelineBounds bounds, Shot other) =>
            FitScale(bounds, Math.Min(MinX, other.MinX), Math.Min(MinY, other.MinY),
                Math.Max(MaxX, other.MaxX), Math.Max(MaxY, other.MaxY));

        private void Include(int x, int y)
        {
            MinX = Math.Min(MinX, x);
            MinY = Math.Min(MinY, y);
            MaxX = Math.Max(MaxX, x);
            MaxY = Math.Max(MaxY, y);
        }

        private static (int Left, int Top, int Right, int Bottom) Box(FocusInput input) =>
            input.Area is { } area ? (area.Left, area.Top, area.Right, area.Bottom) : (input.X, input.Y, input.X, input.Y);

        /// <summary>
        /// Each axis fills its span's share of the screen plus 7% margin on both sides, and the
        /// scale is the inverse of the fuller axis. Example on 1920x1080: a 480x135 box gives 0.39
        /// and 0.265, so the scale is about 2.56; a single point gives 1/0.14, about 7.1.
        /// </summary>
        public static double FitScale(RecordingTimelineBounds bounds, int minX, int minY, int maxX, int maxY)
        {
            double fillX = (maxX - minX) / (double)bounds.Width + 2 * FrameMargin;
            double fillY = (maxY - minY) / (double)bounds.Height + 2 * FrameMargin;
            return 1 / Math.Max(fillX, fillY);
        }
    }

    private sealed class Moment(FocusInput first)
    {
        public List<Shot> Shots { get; } = new(1) { new Shot(first) };
        /// <summary>
        /// Bridges advance LastTime; only real inputs advance LastActionTime, which times the
        /// reset.
        /// </summary>
        public long LastTime { get; set; } = first.Time;
        public long LastActionTime { get; set; } = first.Time;
        public int ActionCount { get; set; } = 1;
        public bool HasTyping { get; set; } = first.Kind == FocusKind.Typing;
        /// <summary>
        /// Stays false only while every input is a pointer rest, and it chooses the keyframe
        /// reason.
        /// </summary>
        public bool HasUserInput { get; set; } = first.Kind != FocusKind.PointerRest;
        // Nothing after this may be framed with it: a later moment that
        // still fits past the moment's own motion would put the camera
        // back over an application the system is about to raise.
        public long ExitBy { get; set; } = long.MaxValue;
    }
}
