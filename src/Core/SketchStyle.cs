using System;
using System.Linq;
using System.Text.Json;
using System.Runtime.CompilerServices;

namespace GaldaVio.Core;

/// <summary>
/// How a sketch is drawn.
/// </summary>
internal sealed record SketchStyle {
    public const uint DefaultColorBgra = 0xFFFF_4D2A;   // #FF4D2A
    public const long DefaultDrawIn100Nanoseconds = 5_000_000;   // 0.5 s
    public const long DefaultHold100Nanoseconds = 25_000_000;    // 2.5 s
    public const long DefaultExit100Nanoseconds = 3_000_000;     // 0.3 s
    public const double MaximumThickness = 64;
    public const double MaximumRoughness = 2;

    // How often the line re-draws itself when Boil is on. A handful of stepped frames a second reads
    // as wobble; faster than that would only add motion without adding character.
    private const long BoilFrame100Nanoseconds = 1_250_000;

    public const int MaximumPathValues = 8192;

    public static SketchStyle Default { get; } = new();

    /// <summary>Which stroke kind the line follows along its path.</summary>
    public SketchShape Shape { get; init; } = SketchShape.Circle;
    public uint ColorBgra { get; init; } = DefaultColorBgra;
    /// <summary>Nominal centerline width in pixels at the shown scale, before the pen's own factor.</summary>
    public double Thickness { get; init; } = 7;
    /// <summary>0 is a perfectly geometric stroke, 1 a live hand's worth and 2 a shaky one.</summary>
    public double Roughness { get; init; } = 1;
    public SketchPen Pen { get; init; } = SketchPen.Marker;
    /// <summary>Fixes the hand-drawn irregularity of one annotation. Boil reuses it as its base and
    /// varies it wholly per draw, so the line redraws instead of jittering continuously.</summary>
    public int Seed { get; init; }
    /// <summary>How long the stroke takes to grow along its path.</summary>
    public long DrawIn100Nanoseconds { get; init; } = DefaultDrawIn100Nanoseconds;
    public SketchExit Exit { get; init; } = SketchExit.Fade;
    /// <summary>Uses the remaining time when fading out, and never starts before the draw-in has ended.</summary>
    public long Exit100Nanoseconds { get; init; } = DefaultExit100Nanoseconds;
    /// <summary>Stepped re-draw every few frames, as if the drawing hand were slightly unsteady.</summary>
    public bool Boil { get; init; }
    /// <summary>Perpendicular bow in waves along the stroke.</summary>
    public bool Wavy { get; init; }
    /// <summary>One slightly larger second stroke beneath the first, the classic two-pass pen look.</summary>
    public bool DoublePass { get; init; }
    /// <summary>Where the annotation hangs from.</summary>
    public SketchAnchor Anchor { get; init; } = SketchAnchor.TopLeft;
    /// <summary>(x, y) display pixels along the stroke, flattened.</summary>
    public double[]? Path { get; init; }
    /// <summary>0..1 along the span, one per point, when the pointer's own timing is kept;
    /// null keeps the uniform-length draw-in.</summary>
    public double[]? PathTimes { get; init; }

    public static long DefaultDuration100Nanoseconds => DefaultDrawIn100Nanoseconds + DefaultHold100Nanoseconds + DefaultExit100Nanoseconds;

    /// <summary>True when every field is within the range the overlay understands.</summary>
    public bool IsValid =>
        Enum.IsDefined(Shape) &&
        Enum.IsDefined(Exit) &&
        Enum.IsDefined(Pen) &&
        Enum.IsDefined(Anchor) &&
        double.IsFinite(Thickness) &&
        double.IsFinite(Roughness) &&
        DrawIn100Nanoseconds >= 0 &&
        Exit100Nanoseconds >= 0 &&
        PathIsValid;

    /// <summary>
    /// A missing Path requires PathTimes to be missing too; otherwise the path needs 2 to 4096
    /// finite points, and any times must be finite with exactly one per point.
    /// </summary>
    private bool PathIsValid => Path is null
        ? PathTimes is null
        : Path.Length is >= 4 and <= MaximumPathValues && Path.Length % 2 == 0 &&
            Path.All(double.IsFinite) && (PathTimes is null
                || PathTimes.Length == Path.Length / 2 && PathTimes.All(double.IsFinite));

    /// <summary>The number of (x, y) points in Path, 0 without one.</summary>
    public int PathPointCount => Path is null ? 0 : Path.Length / 2;

    public bool Equals(SketchStyle? other) =>
        other is not null &&
        Shape == other.Shape && ColorBgra == other.ColorBgra && Thickness == other.Thickness &&
        Roughness == other.Roughness && Pen == other.Pen && Seed == other.Seed &&
        DrawIn100Nanoseconds == other.DrawIn100Nanoseconds && Exit == other.Exit &&
        Exit100Nanoseconds == other.Exit100Nanoseconds && Boil == other.Boil && Wavy == other.Wavy &&
        DoublePass == other.DoublePass && Anchor == other.Anchor && SameValues(Path, other.Path) &&
        SameValues(PathTimes, other.PathTimes);

    /// <summary>
    /// Only some fields enter the hash and the arrays contribute only their lengths; equal styles
    /// still hash equally, because Equals compares a superset of these fields.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Shape, ColorBgra, Thickness, Seed,
        DrawIn100Nanoseconds, Exit100Nanoseconds, Path?.Length ?? -1, PathTimes?.Length ?? -1);

    /// <summary>Element-wise, so two styles with equal paths meet regardless of reference.</summary>
    private static bool SameValues(double[]? a, double[]? b) =>
        ReferenceEquals(a, b) || a is not null && b is not null && a.AsSpan().SequenceEqual(b);

    /// <summary>Clamps every field to the range the overlay understands rather than rejecting it.</summary>
    public SketchStyle Normalize() => this with {
        Shape = Enum.IsDefined(Shape) ? Shape : SketchShape.Circle,
        Exit = Enum.IsDefined(Exit) ? Exit : SketchExit.Fade,
        Pen = Enum.IsDefined(Pen) ? Pen : SketchPen.Marker,
        Anchor = Enum.IsDefined(Anchor) ? Anchor : SketchAnchor.TopLeft,
        Thickness = double.IsFinite(Thickness) ? Math.Clamp(Thickness, 1, MaximumThickness) : Default.Thickness,
        Roughness = double.IsFinite(Roughness) ? Math.Clamp(Roughness, 0, MaximumRoughness) : Default.Roughness,
        DrawIn100Nanoseconds = Math.Clamp(DrawIn100Nanoseconds, 0, 100_000_000),
        Exit100Nanoseconds = Math.Clamp(Exit100Nanoseconds, 0, 100_000_000),
        Path = PathIsValid ? Path : null,
        PathTimes = PathIsValid ? PathTimes : null,
    };

    /// <summary>The seed actually drawn at a given moment. With Boil off this is just Seed, so every
    /// style that does not ask for the effect draws exactly as it always did.</summary>
    public int SeedAt(long elapsed100Nanoseconds) => Boil
        ? Seed + 7919 * (int)(Math.Max(0, elapsed100Nanoseconds) / BoilFrame100Nanoseconds)
        : Seed;

    /// <summary>The physical stroke width in pixels, the pen factor applied to Thickness.</summary>
    public float StrokeWidth(double pixelScale) {
        double factor = Pen switch { SketchPen.FinePen => 0.5, SketchPen.Highlighter => 2.4, _ => 1 };
        // The width is kept between 0.75 and 512 pixels whatever the scale.
        return (float)Math.Clamp(Thickness * factor * pixelScale, 0.75, 512);
    }

    /// <summary>Chisel strokes: the highlighter and Highlight's own stroke.</summary>
    public bool IsChisel => Pen == SketchPen.Highlighter || Shape == SketchShape.Highlight;

    /// <summary>How far along the path's length the ink reaches at a fraction of the draw-in,
    /// following the pointer's own timing. Null unless this is a freehand path that carries times;
    /// 0 at the start, 1 once the drawing is complete.</summary>
    public double? FreehandInkAt(double timeFraction) {
        // Fewer than two timed points carry no pacing, so the uniform ease is used instead.
        if (Shape != SketchShape.Freehand || Path is null || PathTimes is null || PathTimes.Length < 2) return null;
        int count = PathTimes.Length;
        var lengths = new double[count];
        for (int i = 1; i < count; i++) {
            double dx = Path[i * 2] - Path[i * 2 - 2], dy = Path[i * 2 + 1] - Path[i * 2 - 1];
            lengths[i] = lengths[i - 1] + Math.Sqrt(dx * dx + dy * dy);
        }
        double total = lengths[^1];
        // A path with zero length has nothing to interpolate, so it snaps to full ink only once
        // the time fraction reaches 1.
        if (total <= 0) return timeFraction >= 1 ? 1 : 0;
        double epoch = Math.Clamp(timeFraction, 0, 1);
        // The first point whose time is not below the epoch bounds the segment; the negated
        // comparison also stops at a NaN time.
        for (int i = 1; i < count; i++) if (!(epoch > PathTimes[i])) {
            double span = PathTimes[i] - PathTimes[i - 1];
            // A zero or negative time span, from duplicate or out-of-order times, counts as
            // already complete.
            double local = span <= 0 ? 1 : (epoch - PathTimes[i - 1]) / span;
            return (lengths[i - 1] + (lengths[i] - lengths[i - 1]) * Math.Clamp(local, 0, 1)) / total;
        }
        return 1;
    }

}
internal readonly record struct SketchPhase(double Ink, double Opacity) {
    public bool Visible => Ink > 0 && Opacity > 0;

    /// <summary>Nothing drawn.</summary>
    public static SketchPhase Hidden => default;
}
internal static class SketchTiming {
    public static SketchPhase Evaluate(SketchStyle style, long elapsed, long duration) {
        // Outside the interval from 0 up to, but not including, duration, nothing is drawn.
        if (elapsed < 0 || duration <= 0 || elapsed >= duration) return SketchPhase.Hidden;
        // The draw-in never takes more than 60 % of the duration.
        long drawing = Math.Min(style.DrawIn100Nanoseconds, duration * 6 / 10);
        // The exit is capped at the time left after the draw-in, so it never starts before drawing
        // ends; Cut removes the stroke instantly.
        long exit = style.Exit == SketchExit.Cut ? 0 : Math.Min(style.Exit100Nanoseconds, duration - drawing);
        double ink = drawing <= 0 ? 1 : EaseOut(Math.Min(1, (double)elapsed / drawing));
        // A freehand trail that carries the pointer's timing inks at the pointer's own pace instead
        // of the uniform ease.
        if (drawing > 0 && style.FreehandInkAt((double)elapsed / drawing) is { } along) ink = along;
        double opacity = 1;
        long exitStart = duration - exit;
        if (exit > 0 && elapsed >= exitStart) {
            double progress = Math.Clamp((double)(elapsed - exitStart) / exit, 0, 1);
            // Erase retracts the ink along the path, while the other exits fade opacity instead.
            if (style.Exit == SketchExit.Erase) ink = Math.Min(ink, 1 - EaseInOut(progress));
            else opacity = 1 - EaseInOut(progress);
        }
        return new(ink, opacity);
    }
    private static double EaseOut(double t) => 1 - (1 - t) * (1 - t);
    /// <summary>
    /// Smoothstep curve: 0 at 0, 0.5 at 0.5, 1 at 1, with zero slope at both ends.
    /// </summary>
    private static double EaseInOut(double t) => t * t * (3 - 2 * t);
}
