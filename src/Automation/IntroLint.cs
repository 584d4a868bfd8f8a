/*
 * Lints an intro style in two passes and appends every finding as plain text to one shared
 * warnings list. Measure renders the scene's hold-midpoint frame at 960×540 in several forms: with
 * and without titles, with a long headline, and with single elements hidden or stripped. Comparing
 * those pixel buffers gives text bounds, edge margins, luminance contrast and how far the brand
 * art's hues stray, and Measure returns these in a JSON report. It then scans top-level layer
 * opacity and travel over the whole clock, and calls CheckCraft, which flattens the layer tree
 * into LayerNode records and runs keyframe checks. Positions are judged in 1920×1080 design pixels
 * and speeds in pixels per frame at 30 fps.
 */
namespace GaldaVio.Automation;

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using GaldaVio.Core;
using GaldaVio.Imaging;
using SkiaSharp;

/// Measures what an introduction renders and how it is authored: where the title lands against the frame edges, how each title element stands out from what is behind it, whether the art keeps to the logo's hues, which layers never show and which move fastest, plus craft faults in the keyframes.
internal static class IntroLint
{
    /// The frame the transforms are authored for.
    private const int DesignWidth = 1920, DesignHeight = 1080;

    /// <summary>
    /// Size of every measurement render, half the design frame in each direction; each pixel buffer
    /// holds Width*Height*4 bytes in BGRA order.
    /// </summary>
    private const int Width = 960;
    private const int Height = 540;
    /// <summary>
    /// Swapped in for the headline so TextMetrics and MeasureLayout can see how the style wraps and
    /// where it overflows.
    /// </summary>
    private const string LongHeadline = "A much longer headline than usual, to see where this style wraps and overflows";
    /// <summary>
    /// Contrast ratios as computed by Contrast, from 1 to 21: the headline needs a median of 3 and
    /// a tenth percentile of 1.75, other text a median of 1.75, and strokes a median of 1.4.
    /// </summary>
    private const double HeadlineContrast = 3;
    private const double HeadlineLowContrast = 1.75;
    private const double TextContrast = 1.75;
    private const double StrokeContrast = 1.4;
    /// <summary>
    /// Any element except the headline whose tenth-percentile contrast falls below this is reported
    /// as vanishing in places.
    /// </summary>
    private const double PartContrast = 1.2;
    /// <summary>
    /// Lets a stroke's colour difference stand in for contrast: an Oklab distance of 0.1 counts as
    /// 1 + 5 × 0.1 = 1.5:1.
    /// </summary>
    private const double StrokeColourWeight = 5;
    /// <summary>
    /// A fraction of the frame height, the unit in which MeasureText reports text sizes.
    /// </summary>
    private const double SmallestHeadline = 0.07;
    /// <summary>
    /// A coloured art pixel whose hue lies more than this far from every logo hue counts as
    /// off-brand.
    /// </summary>
    private const double DriftDegrees = 40;
    /// <summary>
    /// Oklab chroma below which an art pixel counts as grey and is left out of the hue tally.
    /// </summary>
    private const float ColouredChroma = 0.05f;

    /// <summary>
    /// CheckBlur reads the largest of these three values at each moment.
    /// </summary>
    private static readonly string[] BlurTracks = { "blur", "blurX", "blurY" };
    /// <summary>
    /// Keys on a text layer, or in its animate object, that start with one of these prefixes (in
    /// any case) count as effects, and a LettersOnly render strips them.
    /// </summary>
    private static readonly string[] EffectPrefixes = { "glow", "shadow", "echo", "rgb" };

    // === Animation craft ====================================================

    private const double SampleStep = 1d / 120;
    /// <summary>
    /// A move must reach this speed on both sides of a dip, or before a step down, to count as a
    /// real move.
    /// </summary>
    private const double FastSpeed = 4; // px per frame at 1080p30
    /// <summary>
    /// A sample at or below this speed counts as still; 30 still samples in a row (a quarter
    /// second) end a Reach scan.
    /// </summary>
    private const double RestSpeed = 0.3;

    /// <summary>
    /// Runs the checks in a fixed order: background checks once over all nodes, ease checks on
    /// every node including the background, then per-node motion checks on non-background layers,
    /// and finally the sibling and headline checks across the whole list.
    /// </summary>
    public static void CheckCraft(IntroStyle style, IntroPhaseClock clock, RecordingIntroScene intro, List<string> warnings)
    {
        // Flatten the tree once, so every check below walks the whole catalogue.
        var nodes = new List<LayerNode>();
        // The root path "layers" and the empty ancestor list give paths such as
        // layers[1].layers[0], and top-level nodes get a null parent.
        Collect(style.Layers, "layers", Array.Empty<IntroLayer>(), null, nodes);
        CheckBackground(nodes, warnings);
        foreach (var node in nodes)
        {
            CheckEases(node, warnings);
            if (node.Layer.IsBackground) continue;
            CheckSlowdown(node, clock, warnings);
            CheckHold(node, clock, LastShift(node.Layer, intro, clock), warnings);
            CheckBlur(node, clock, warnings);
            if (node.Layer.Kind == IntroLayerKind.Group) CheckTilt(node, clock, warnings);
        }
        CheckSiblings(nodes, clock, warnings);
        CheckTitleScale(nodes, clock, warnings);
    }

    /// <summary>
    /// Depth-first pre-order, so each parent lands in the list before its children; the chain
    /// passed down grows by one layer per level.
    /// </summary>
    private static void Collect(IReadOnlyList<IntroLayer> layers, string path, IReadOnlyList<IntroLayer> ancestors, IntroLayer? parent, List<LayerNode> nodes)
    {
        for (int index = 0; index < layers.Count; index++)
        {
            var layer = layers[index];
            string locus = path + "[" + index + "]";
            nodes.Add(new LayerNode(layer, locus, ancestors, parent));
            if (layer.Children.Count > 0)
            {
                // A fresh array for each level, so siblings share one chain and a deeper level
                // never changes the chain a shallower node already holds.
                var below = new IntroLayer[ancestors.Count + 1];
                int position = 0;
                foreach (var ancestor in ancestors) below[position++] = ancestor;
                below[position] = layer;
                Collect(layer.Children, locus + ".layers", below, layer, nodes);
            }
        }
    }

    /// <summary>
    /// Lower-cases only the first letter, so BrandArt becomes brandArt, matching how kinds are
    /// written in the style.
    /// </summary>
    private static string KindName(IntroLayerKind kind)
    {
        string name = kind.ToString();
        return char.ToLowerInvariant(name[0]) + name.Substring(1);
    }

    /// The layer's kind with its name and path, so a fixer can see which of two like layers is which.
    private static string Describe(LayerNode node)
    {
        // Gives, for example, text "Title" (layers[0].layers[2]) when the layer has a name, or
        // shape layers[3] when it has none.
        string? name = node.Layer.Text("name");
        return !string.IsNullOrEmpty(name)
            ? KindName(node.Layer.Kind) + " \"" + name + "\" (" + node.Path + ")"
            : KindName(node.Layer.Kind) + " " + node.Path;
    }

    /// <summary>
    /// Same casing as KindName, so OutCubic becomes outCubic.
    /// </summary>
    private static string EaseName(IntroEase ease)
    {
        string name = ease.ToString();
        return char.ToLowerInvariant(name[0]) + name.Substring(1);
    }

    /// Samples a track at a moment; a track that scales is read as its logarithm.
    private static double Sample(IntroLayer layer, string track, double time, IntroPhaseClock clock, bool log, double shift = 0)
    {
        // The track defaults to 0 when absent, and the same shift goes into both offset arguments.
        // On a log scale, growing from 1 to 2 and from 2 to 4 are equal steps. The 1e-6 floor
        // keeps a zero or negative scale from producing an infinite or NaN logarithm.
        double value = layer.Value(track, 0, time, clock, shift, shift);
        return log ? Math.Log(Math.Max(1e-6, value)) : value;
    }

    /// How visibly a layer is shown at a moment: the product of what it and every ancestor show.
    private static double Visibility(LayerNode node, double time, IntroPhaseClock clock)
    {
        // Starts from 1, so a top-level layer gets just its own value; for example, opacity 0.5
        // inside a group at 0.5 gives 0.25.
        return node.Ancestors.Append(node.Layer).Aggregate(1d, (shown, layer) => shown * Shown(layer, time, clock));
    }

    /// One layer's opacity, times its reveal and write where it has them, times its scale (a tenth or more counts as fully drawn).
    private static double Shown(IntroLayer layer, double time, IntroPhaseClock clock)
    {
        // Opacity defaults to 1 when there is no track and is clamped to 0–1 before the product.
        double shown = Math.Clamp(layer.Value("opacity", 1, time, clock, 0, 0), 0, 1);
        foreach (string track in new[] { "reveal", "write" })
        {
            if (layer.HasTrack(track)) shown *= Math.Clamp(layer.Value(track, 1, time, clock, 0, 0), 0, 1);
        }
        // The absolute scale times 10, clamped to 0–1: a scale of 0.05 gives 0.5, and 0.1 or more
        // (mirrored too) gives 1.
        return layer.HasTrack("scale") ? shown * Math.Clamp(Math.Abs(layer.Value("scale", 1, time, clock, 0, 0)) * 10d, 0d, 1d) : shown;
    }

    /// The fastest travel of the layer or any of its ancestors, in pixels per frame at 1080p30.
    private static double MoveSpeed(LayerNode node, double time, IntroPhaseClock clock) =>
        node.Ancestors.Append(node.Layer).Max(layer => IntroMotion.PeakTravel(layer, clock, time, 1.0d / 30d, DesignWidth, DesignHeight));

    /// The staggered start of the last unit a layer splits into (0 when it splits into none), so its hold check also samples the last unit.
    private static double LastShift(IntroLayer layer, RecordingIntroScene intro, IntroPhaseClock clock)
    {
        // Counts the pieces the layer is split into for its staggered entrance.
        int units;
        if (layer.Kind == IntroLayerKind.Screens)
        {
            // Screens layers take their count from the "count" number, 3 when it is not set.
            units = (int)layer.Number("count", 3);
        }
        else if (layer.Kind == IntroLayerKind.Text)
        {
            // A slotted text layer shows the scene's own headline, subtitle or kicker; any other
            // takes its literal text, and a missing text becomes empty (0 characters, 0 words).
            string text = (layer.Text("slot")?.ToLowerInvariant() switch
            {
                "headline" => intro.Headline,
                "subtitle" => intro.Subtitle,
                "kicker" => intro.Kicker,
                _ => layer.Text("text"),
            }) ?? string.Empty;
            // Characters count only non-whitespace, words split on spaces (so "Make it clear"
            // gives 3), "lines" is taken as 2, and anything else is a single unit.
            units = layer.Text("split")?.ToLowerInvariant() switch
            {
                "chars" => text.Count(character => !char.IsWhiteSpace(character)),
                "words" => text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length,
                "lines" => 2,
                _ => 1,
            };
        }
        else
        {
            return 0;
        }
        // The last unit starts (units − 1) staggers after the first: with a 0.05 s stagger and 5
        // words, that is 0.2 s.
        return units <= 1
            ? 0
            : layer.UnitStagger(false, clock.Entrance, units, layer.Kind == IntroLayerKind.Screens ? 0.12 : 0) * (units - 1);
    }

    /// A move has to keep one speed: a slide that slows on the way and gathers speed again reads as two gestures.
    private static void CheckSlowdown(LayerNode node, IntroPhaseClock clock, List<string> warnings)
    {
        // Checks each track on its own and adds at most one warning per track, for its worst
        // slowdown.
        var layer = node.Layer;
        foreach (string track in layer.TrackNames)
        {
            // TrackScale gives pixels per track unit and whether to read the track on a log scale;
            // a scale of 0 or less means the track moves nothing, so it is skipped.
            var (scale, log) = IntroMotion.TrackScale(layer, track, DesignWidth, DesignHeight);
            if (scale <= 0) continue;
            // Tracks that author an overshoot, a bounce or a spring are left to the ease checks.
            var curve = layer.Track(track);
            if (curve != null && curve.Keyframes.Any(key => Overshoots(key.Ease))) continue;
            // A 3 s clock gives 360 speeds, where speeds[i] covers i × step to (i + 1) × step.
            int samples = (int)Math.Floor(clock.Duration / SampleStep);
            var speeds = new double[Math.Max(0, samples)];
            double previous = Sample(layer, track, 0, clock, log);
            for (int index = 0; index < speeds.Length; index++)
            {
                double next = Sample(layer, track, (index + 1) * SampleStep, clock, log);
                // The change times scale, divided by the step, gives pixels per second, and
                // dividing by 30 gives pixels per frame: a 0.5 px change over 1/120 s is 60 px/s,
                // or 2 px/frame.
                speeds[index] = (next - previous) * scale / SampleStep / 30;
                previous = next;
            }
            var slowdown = FindSlowdown(speeds);
            if (slowdown is { } found)
            {
                warnings.Add(Describe(node) + " slows down in the middle of a move: its " + track + " speed drops from " + found.Peak.ToString("0.#") + " to " +
                    found.Low.ToString("0.#") + " px/frame at " + found.Time.ToString("0.00") + " s and " + (found.PicksUp ? "then picks up again" : "carries on slower") +
                    ". Keep a move at one even pace: one keyframe span with one ease (for a dive, end the speed-up with inQuart and carry on linear at the speed it reached).");
            }
        }
    }

    /// The deepest slowdown found, a dip or a step down, by the ratio of its low speed to its peak.
    private static Slowdown? FindSlowdown(double[] speeds)
    {
        // Starts at 1 and stops one early because DipAt reads the neighbours on both sides. A
        // lower low-to-peak ratio is worse, so 1/8 replaces 2/5, and on a tie the earlier find
        // stays.
        Slowdown? worst = null;
        for (int index = 1; index < speeds.Length - 1; index++)
        {
            foreach (var candidate in new[] { DipAt(speeds, index), StepDownAt(speeds, index) })
            {
                if (candidate is not { } found) continue;
                if (worst is { } marked && !(found.Low / found.Peak < marked.Low / marked.Peak)) continue;
                worst = found;
            }
        }
        return worst;
    }

    /// A slow sample with fast motion in the same direction on both sides.
    private static Slowdown? DipAt(double[] speeds, int index)
    {
        // The sample must be slower than FastSpeed and no faster than either neighbour: a local
        // minimum of speed.
        double speed = Math.Abs(speeds[index]);
        if (speed >= FastSpeed || speed > Math.Abs(speeds[index - 1]) || speed > Math.Abs(speeds[index + 1])) return default;
        // Looks up to 72 samples each way from the neighbours, stopping at cuts, long rests or
        // reversals.
        var behind = Reach(speeds, index - 1, -1);
        var ahead = Reach(speeds, index + 1, 1);
        double reach = Math.Min(behind.Peak, ahead.Peak);
        // Both sides must reach FastSpeed in the same non-zero direction, and the dip must fall
        // below 70% of the lower peak: with peaks 6 and 5 and a dip of 3, 3 < 3.5 reports peak 5
        // and low 3.
        return reach >= FastSpeed && behind.Sign == ahead.Sign && behind.Sign != 0 && speed < 0.7 * reach
            ? new Slowdown(index * SampleStep, reach, speed, true)
            : default;
    }

    /// A steady fast pace that steps down to a steady slower one in the same direction.
    private static Slowdown? StepDownAt(double[] speeds, int index)
    {
        // Needs two samples behind and three ahead, and any cut in the six samples from index − 2
        // to index + 3 rules the step out, so a jump is never read as a pace change.
        if (index < 2 || index + 3 >= speeds.Length || Enumerable.Range(index - 2, 6).Any(sample => IsCut(speeds, sample))) return default;
        // Compares the pace at index − 2 and − 1 with the pace at index + 2 and + 3, leaving index
        // and index + 1 as the transition between them.
        double before = Math.Abs(speeds[index - 2]);
        double after = Math.Abs(speeds[index - 1]);
        double ahead = Math.Abs(speeds[index + 2]);
        double later = Math.Abs(speeds[index + 3]);
        // Steady means neither pair falls by more than 10% within itself.
        bool steady = after >= 0.9 * before && later >= 0.9 * ahead;
        // For example, 5, 5 and then 2.5, 2.5 in the same direction: 5 ≥ 4, and 2.5 lies above 0.6
        // and below 3.5, so it is reported as carrying on slower.
        if (!(after >= FastSpeed && ahead > 0.6 && ahead < 0.7 * after && steady) || Math.Sign(speeds[index - 1]) != Math.Sign(speeds[index + 2])) return default;
        return new Slowdown(index * SampleStep, after, ahead, false);
    }

    /// A single sample far faster than both its neighbours: a jump rather than a move.
    private static bool IsCut(double[] speeds, int index)
    {
        // Out-of-range indexes are never cuts, so callers can probe past the ends.
        if (index < 0 || index >= speeds.Length) return false;
        double around = Math.Max(index > 0 ? Math.Abs(speeds[index - 1]) : 0, index + 1 < speeds.Length ? Math.Abs(speeds[index + 1]) : 0);
        // A cut is over 50 px/frame and more than 8 times its faster neighbour: 60 next to 5
        // qualifies, because 60 > 50 and 60 > 40.
        return Math.Abs(speeds[index]) > 50 && Math.Abs(speeds[index]) > 8 * around;
    }

    /// The fastest speed reached from a sample in one direction of time and its sign, stopping at a cut, at a long rest or where the motion turns back.
    private static (double Peak, int Sign) Reach(double[] speeds, int from, int step)
    {
        // Scans at most 72 samples (0.6 s). The returned sign is the direction of the fastest
        // sample, 0 when nothing moved.
        double peak = 0;
        int sign = 0, quiet = 0;
        for (int index = from, scanned = 0; index >= 0 && index < speeds.Length && scanned < 72; index += step, scanned++)
        {
            double speed = speeds[index];
            quiet = Math.Abs(speed) <= RestSpeed ? quiet + 1 : 0;
            int direction = Math.Sign(speed);
            // A reversal only counts once a direction is set, and only for a sample faster than
            // RestSpeed.
            bool turned = sign != 0 && direction != 0 && direction != sign && Math.Abs(speed) > RestSpeed;
            // The stopping sample itself is not counted toward the peak.
            if (IsCut(speeds, index) || quiet >= 30 || turned) break;
            if (Math.Abs(speed) > peak) { peak = Math.Abs(speed); sign = direction; }
        }
        return (peak, sign);
    }

    /// Everything but the background should be at rest while the title is read.
    private static void CheckHold(LayerNode node, IntroPhaseClock clock, double lastShift, List<string> warnings)
    {
        // Holds shorter than 0.1 s are not checked.
        if (clock.Hold < 0.1) return;
        // Trims 20 ms at each end, so tracks that land exactly on the hold boundaries do not count
        // as moving.
        double start = clock.Entrance + 0.02;
        double end = clock.Entrance + clock.Hold - 0.02;
        // Visibility is tested only at the middle of the hold; a layer hidden there is skipped.
        if (Visibility(node, (start + end) / 2, clock) < 0.01) return;
        var layer = node.Layer;
        var moves = new List<string>();
        var effects = new List<string>();
        foreach (string track in layer.TrackNames)
        {
            var (scale, log) = IntroMotion.TrackScale(layer, track, DesignWidth, DesignHeight);
            double low = double.MaxValue, high = double.MinValue;
            // With staggered units, both the first unit (shift 0) and the last unit are sampled,
            // so a last word that lands late is caught.
            foreach (double shift in lastShift > 0 ? new[] { 0d, lastShift } : new[] { 0d })
            {
                // Steps at 60 Hz, with a small tolerance so the end of the window is included.
                for (double time = start; time <= end + 1e-9; time += 1d / 60)
                {
                    double value = Sample(layer, track, time, clock, log, shift);
                    low = Math.Min(low, value);
                    high = Math.Max(high, value);
                }
            }
            double range = high - low;
            if (scale > 0)
            {
                // Motion tracks warn when their range in design pixels exceeds 0.75: x going from
                // 100 to 101 at scale 1 moves 1 px and warns.
                if (range * scale > 0.75) moves.Add($"{track} moves it {range * scale:0.#} px");
            }
            else if (range > Math.Max(0.01, 0.01 * Math.Max(Math.Abs(high), Math.Abs(low))))
            {
                // Other tracks use a relative 1% threshold with a floor of 0.01: opacity from 0.5
                // to 0.506 passes, and blur from 20 to 21 (range 1 > 0.21) warns.
                effects.Add($"{track} {Math.Round(low, 3)} to {Math.Round(high, 3)}");
            }
        }
        if (moves.Count == 0 && effects.Count == 0) return;
        string joined = string.Join("; ", moves.Concat(effects));
        // Text, or a layer with any text below it, gets the text-specific message, but only when
        // something moves; effect-only changes fall through to the general message.
        if ((layer.Kind == IntroLayerKind.Text || layer.SelfAndDescendants.Any(child => child.Kind == IntroLayerKind.Text)) && moves.Count > 0)
        {
            warnings.Add(Describe(node) + " still moves text during the hold (" + joined + "): land every text track by the end of the entrance, so the title holds still while it is read.");
            return;
        }
        warnings.Add($"{Describe(node)} is still {(moves.Count > 0 ? "moving" : "animating")} during the hold ({joined}): finish moves and effects by the end of the entrance; only the background may keep drifting.");
    }

    /// <summary>
    /// The kinds CheckBlur exempts from its check.
    /// </summary>
    private static bool IsSoftKind(IntroLayerKind kind) => kind is IntroLayerKind.Fill or IntroLayerKind.Gradient or IntroLayerKind.Glow or IntroLayerKind.Rays
        or IntroLayerKind.Grain or IntroLayerKind.Vignette or IntroLayerKind.Particles or IntroLayerKind.Shader or IntroLayerKind.Noise
        or IntroLayerKind.BrandArt or IntroLayerKind.Stage;

    /// Blur on a layer that is not moving reads as out of focus.
    private static void CheckBlur(LayerNode node, IntroPhaseClock clock, List<string> warnings)
    {
        var layer = node.Layer;
        // Runs when a blur track exists or a static blur value is above 0.
        if (IsSoftKind(layer.Kind) || !BlurTracks.Any(name => layer.HasTrack(name) || layer.Number(name, 0) > 0)) return;
        // Samples at 30 fps through the entrance and the hold; the exit is not checked.
        for (double time = 0; time <= clock.Entrance + clock.Hold; time += 1d / 30)
        {
            double blur = BlurTracks.Max(name => layer.Value(name, 0, time, clock, 0, 0));
            // Warns on the first moment only: more than 1 px of blur, at least 5% visibility, and
            // under 0.5 px/frame of travel counting ancestors, so a layer carried by a moving
            // parent still passes.
            if (blur > 1 && Visibility(node, time, clock) >= 0.05 && MoveSpeed(node, time, clock) < 0.5)
            {
                warnings.Add($"{Describe(node)} is blurred ({blur:0.#} px) at {time:0.00} s while it isn't moving: on a still layer blur reads as out of focus, not as motion. Keep it crisp and bring it in with a fade, a scale or a move instead; the export's motion blur smears real moves on its own.");
                return;
            }
        }
    }

    /// A group that is turned or turning while it zooms reads as a wobbling camera.
    private static void CheckTilt(LayerNode node, IntroPhaseClock clock, List<string> warnings)
    {
        var layer = node.Layer;
        // Scale along both axes uses their geometric mean, so scaleX 2 with scaleY 0.5 gives 1 and
        // a stretch that keeps its area counts as no zoom.
        double Zoom(double time) =>
            layer.Value("zoom", 1, time, clock, 0, 0) * layer.Value("scale", 1, time, clock, 0, 0) *
            Math.Sqrt(Math.Abs(layer.Value("scaleX", 1, time, clock, 0, 0) * layer.Value("scaleY", 1, time, clock, 0, 0)));
        // In degrees: rotate plus roll.
        double Turn(double time) => layer.Value("rotate", 0, time, clock, 0, 0) + layer.Value("roll", 0, time, clock, 0, 0);

        bool turns = layer.HasTrack("rotate") || layer.HasTrack("roll") || layer.Number("rotate", 0) != 0 || layer.Number("roll", 0) != 0;
        bool zooms = layer.HasTrack("zoom") || layer.HasTrack("scale") || layer.HasTrack("scaleX") || layer.HasTrack("scaleY");
        // Both a possible turn and a zoom track are needed before any sampling.
        if (!turns || !zooms) return;
        const double step = 1d / 60;
        double? from = null;
        double to = 0, least = double.MaxValue, most = double.MinValue;
        for (double time = 0; time + step <= clock.Duration; time += step)
        {
            // Skips steps where the zoom changes by less than about 0.15% per 1/60 s: a zoom from
            // 1 to 1.0014 is skipped.
            if (Math.Abs(Math.Log(Math.Max(1e-6, Zoom(time + step)) / Math.Max(1e-6, Zoom(time)))) <= 0.0015) continue;
            double turn = Turn(time);
            // Counts a zooming step when the group is turned more than 0.1° or turning more than
            // 0.002° within the step.
            if (Math.Abs(turn) > 0.1 || Math.Abs(Turn(time + step) - turn) > 0.002)
            {
                // The first flagged step fixes the start; each later one extends the end and the
                // angle range.
                from ??= time;
                to = time + step;
                least = Math.Min(least, Math.Min(turn, Turn(time + step)));
                most = Math.Max(most, Math.Max(turn, Turn(time + step)));
            }
        }
        if (from is { } start)
        {
            // A range wider than 0.01° reads as turning; otherwise it is a fixed tilt.
            string how = Math.Abs(most - least) > 0.01 ? $"turns from {least:0.##}° to {most:0.##}°" : $"is turned {most:0.##}°";
            warnings.Add($"{Describe(node)} {how} while it zooms ({start:0.00}-{to:0.00} s): a camera that tilts or rolls during a zoom reads as a wobble. Keep rotate and roll at 0 on groups that zoom or scale.");
        }
    }

    /// Siblings of one role that enter staggered should share their duration and ease.
    private static void CheckSiblings(List<LayerNode> nodes, IntroPhaseClock clock, List<string> warnings)
    {
        // Groups by parent reference and role, so top-level layers (null parent) form one family
        // and nested siblings are compared only with each other.
        foreach (var parted in nodes
            .Where(node => !node.Layer.IsBackground)
            .GroupBy(node => (Parent: node.Parent, Role: SiblingRole(node.Layer))))
        {
            var siblings = parted.ToList();
            if (siblings.Count < 2) continue;
            // Every track name any sibling has, matched regardless of case.
            foreach (string track in siblings.SelectMany(node => node.Layer.TrackNames).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Only siblings whose first change of this track starts in the entrance take part.
                var moving = siblings.Select(node => (node, move: FirstMove(node.Layer, track, clock)))
                    .Where(item => item.move.HasValue)
                    .Select(item => (item.node, move: item.move!.Value))
                    .ToList();
                if (moving.Count < 2) continue;
                // Siblings that start together are not a stagger.
                if (moving.Max(item => item.move.Start) - moving.Min(item => item.move.Start) < 0.02) continue;
                // Warns when the longest move exceeds 1.25 × the shortest + 0.02 s, or when the
                // eases differ: 0.4 s and 0.5 s pass (0.5 ≤ 0.52) if eases match, while 0.4 s and
                // 0.6 s warn.
                double shortest = moving.Min(item => item.move.Duration);
                if (!(moving.Max(item => item.move.Duration) > shortest * 1.25 + 0.02) && moving.Select(item => item.move.Ease).Distinct().Count() <= 1) continue;
                warnings.Add("Staggered " + KindName(siblings[0].Layer.Kind) + " layers enter at different speeds (" + track + ": " +
                    string.Join(", ", moving.Select(item => Describe(item.node) + " " + item.move.Duration.ToString("0.00") + " s " + EaseName(item.move.Ease))) +
                    "): give siblings the same duration and ease and offset only their start times, so they read as one gesture.");
            }
        }
    }

    /// The first change of a track, when it starts in the entrance.
    private static Move? FirstMove(IntroLayer layer, string track, IntroPhaseClock clock)
    {
        // Returns null when the track is missing, has fewer than two keyframes or never changes
        // value.
        var curve = layer.Track(track);
        if (curve == null) return null;
        var keyframes = curve.Keyframes;
        for (int index = 1; index < keyframes.Count; index++)
        {
            // Pairs with the same value are holds, not moves, and are passed over.
            if (Math.Abs(keyframes[index].Value - keyframes[index - 1].Value) < 1e-9) continue;
            // A step snaps rather than arrives, so it gives nothing to be staggered against.
            if (keyframes[index].Ease == IntroEase.Step) return null;
            // Resolve turns each keyframe's time into seconds on this clock from the phase
            // lengths.
            double from = keyframes[index - 1].Time.Resolve(clock.Entrance, clock.Hold, clock.Exit);
            double to = keyframes[index].Time.Resolve(clock.Entrance, clock.Hold, clock.Exit);
            // Only a change that starts before the entrance ends counts; the duration is clamped
            // at 0.
            if (from < clock.Entrance) return new Move(from, Math.Max(0, to - from), keyframes[index].Ease);
            return null;
        }
        return null;
    }

    /// Text layers are siblings by slot and shapes by shape; everything else by kind.
    private static string SiblingRole(IntroLayer layer) => layer.Kind switch
    {
        IntroLayerKind.Text => "text:" + (layer.Text("slot") ?? "literal").ToLowerInvariant(),
        IntroLayerKind.Shape => "shape:" + (layer.Text("shape") ?? "rect").ToLowerInvariant(),
        _ => KindName(layer.Kind),
    };

    /// The headline should be drawn 1:1 and square in the hold.
    private static void CheckTitleScale(List<LayerNode> nodes, IntroPhaseClock clock, List<string> warnings)
    {
        // Takes only the first headline text layer in tree order.
        var headline = nodes.FirstOrDefault(node => node.Layer.Kind == IntroLayerKind.Text && string.Equals(node.Layer.Text("slot"), "headline", StringComparison.OrdinalIgnoreCase));
        if (headline == null) return;
        // The middle of the hold.
        double time = clock.Entrance + clock.Hold / 2;
        double scaleX = 1, scaleY = 1, turn = 0;
        var scaledBy = new List<string>();
        foreach (var layer in headline.Ancestors.Append(headline.Layer))
        {
            // Zoom is multiplied in only on groups; scale applies on every layer in the chain.
            double uniform = layer.Value("scale", 1, time, clock, 0, 0) * (layer.Kind == IntroLayerKind.Group ? layer.Value("zoom", 1, time, clock, 0, 0) : 1);
            double x = uniform * layer.Value("scaleX", 1, time, clock, 0, 0);
            double y = uniform * layer.Value("scaleY", 1, time, clock, 0, 0);
            if (Math.Abs(x - 1) > 0.001 || Math.Abs(y - 1) > 0.001)
            {
                string? name = layer.Text("name");
                scaledBy.Add(!string.IsNullOrEmpty(name) ? "\"" + name + "\"" : KindName(layer.Kind));
            }
            // Scales compound down the chain, while the turn adds rotate on every layer and roll
            // on groups only.
            scaleX *= x;
            scaleY *= y;
            turn += layer.Value("rotate", 0, time, clock, 0, 0) + (layer.Kind == IntroLayerKind.Group ? layer.Value("roll", 0, time, clock, 0, 0) : 0);
        }
        // A tolerance of 0.005, so an overall scale of 1.004 passes.
        if (Math.Abs(scaleX - 1) > 0.005 || Math.Abs(scaleY - 1) > 0.005)
        {
            // Reports the geometric mean of the two axis scales, with the layers that scaled it.
            warnings.Add($"The headline ({Describe(headline)}) is drawn at {Math.Sqrt(Math.Abs(scaleX * scaleY)):0.000}x in the hold (scaled by {string.Join(", ", scaledBy)}): let its scale and its groups' scale and zoom land at exactly 1, so the type is drawn 1:1 and as sharp as it gets.");
        }
        // Skew is read only from the headline layer itself, not from its ancestors.
        double skew = headline.Layer.Value("skewX", 0, time, clock, 0, 0);
        if (Math.Abs(turn) > 0.05 || Math.Abs(skew) > 0.05)
        {
            warnings.Add($"The headline ({Describe(headline)}) is {(Math.Abs(turn) > 0.05 ? $"turned {turn:0.##}°" : $"skewed {skew:0.##}°")} in the hold: land rotate and skewX at 0 so the title sits square.");
        }
    }

    /// <summary>
    /// The eases that pass their target; CheckSlowdown leaves tracks that use any of them to
    /// CheckEases.
    /// </summary>
    private static bool Overshoots(IntroEase ease) => ease is IntroEase.InBack or IntroEase.OutBack or IntroEase.InOutBack or IntroEase.OutBounce or IntroEase.OutElastic or IntroEase.OutSpring;

    /// Bounces, elastic wobbles and overshoots, except a logo that springs as it lands.
    private static void CheckEases(LayerNode node, List<string> warnings)
    {
        // Adds at most one warning per track, for the first offending keyframe.
        var layer = node.Layer;
        foreach (string track in layer.TrackNames)
        {
            var curve = layer.Track(track);
            if (curve == null) continue;
            // The first keyframe is skipped because a key's ease shapes the span that arrives at
            // it, and the first key has none.
            foreach (var key in curve.Keyframes.Skip(1))
            {
                // Bounce and elastic eases warn on every kind of layer, including logos.
                if (key.Ease is IntroEase.OutBounce or IntroEase.OutElastic)
                {
                    warnings.Add($"{Describe(node)} bounces ({track}, {EaseName(key.Ease)}): bounces and elastic wobbles read as cheap. Land it with outCubic, outQuart or outExpo.");
                    break;
                }
                // Back and spring eases are allowed only on a logo's scale or rotate track.
                bool heroSpring = layer.Kind == IntroLayerKind.Logo && (track == "scale" || track == "rotate");
                if ((key.Ease is IntroEase.InBack or IntroEase.OutBack or IntroEase.InOutBack or IntroEase.OutSpring) && !heroSpring)
                {
                    warnings.Add($"{Describe(node)} overshoots ({track}, {EaseName(key.Ease)}): it shoots past its place and comes back, a bounce from nowhere. Land it with outCubic or outQuart; only the hero logo's tile may spring as it lands.");
                    break;
                }
            }
        }
    }

    /// Glow orbs, drifting specks and a background made only of generated layers.
    private static void CheckBackground(List<LayerNode> nodes, List<string> warnings)
    {
        // Glow layers and radial gradients both count as orbs.
        var orbs = nodes.Where(node => node.Layer.Kind == IntroLayerKind.Glow ||
            node.Layer.Kind == IntroLayerKind.Gradient && string.Equals(node.Layer.Text("type"), "radial", StringComparison.OrdinalIgnoreCase)).ToList();
        if (orbs.Count > 0)
        {
            warnings.Add($"{string.Join(", ", orbs.Select(Describe))} {(orbs.Count == 1 ? "is a glow orb" : "are glow orbs")}: soft coloured blobs read as generated. Drop {(orbs.Count == 1 ? "it" : "them")}; light the frame with a stage layer, and let a brandArt layer carry the colour.");
        }
        var specks = nodes.Where(node => node.Layer.Kind == IntroLayerKind.Particles).ToList();
        if (specks.Count > 0)
        {
            warnings.Add(string.Join(", ", specks.Select(Describe)) + ": drifting specks read as clutter and fight the title. Drop " + (specks.Count == 1 ? "it" : "them") + "; let the art and grain give the frame texture.");
        }
        // Art is a brandArt or video layer, or an image with cover above 0.
        bool hasArt = nodes.Any(node => node.Layer.Kind is IntroLayerKind.BrandArt or IntroLayerKind.Video ||
            node.Layer.Kind == IntroLayerKind.Image && node.Layer.Number("cover", 0) > 0);
        bool hasStage = nodes.Any(node => node.Layer.Kind == IntroLayerKind.Stage);
        // Rays count as generated only when no stage layer is present.
        var generated = nodes.Where(node => node.Layer.Kind is IntroLayerKind.Shader or IntroLayerKind.Noise ||
            node.Layer.Kind == IntroLayerKind.Rays && !hasStage).ToList();
        // The generated-background warning needs no art and at least one generated layer or orb.
        if (!hasArt && (generated.Count > 0 || orbs.Count > 0))
        {
            warnings.Add("The background is generated (" + string.Join(", ", generated.Concat(orbs).Select(Describe)) + "): use the brand's own art instead, a brandArt layer (style silk, ribbon, drape...) in the brand colours, or start from logo-dive.");
        }
    }

    // === Rendered measurements ==============================================

    public static JsonObject Measure(IntroStyle style, RecordingIntroScene intro, List<string> warnings)
    {
        // Timings come in 100 ns ticks, and dividing by 1e7 gives seconds.
        var timing = intro.ResolveTiming();
        var clock = new IntroPhaseClock(timing.EntranceDuration100Nanoseconds / 1e7, timing.HoldDuration100Nanoseconds / 1e7, timing.ExitDuration100Nanoseconds / 1e7);
        // The tick at the middle of the hold: a 1.5 s entrance and a 2 s hold give 15,000,000 +
        // 10,000,000 ticks, which is 2.5 s.
        long hold = timing.EntranceDuration100Nanoseconds + timing.HoldDuration100Nanoseconds / 2;
        // The same frame with every title string empty is the baseline that shows where text
        // lands.
        byte[] bare = Render(intro with { Headline = string.Empty, Subtitle = string.Empty, Kicker = string.Empty }, hold);
        byte[] full = Render(intro, hold);
        // The with expression copies the scene with only the headline swapped.
        var longIntro = intro with { Headline = LongHeadline };
        var report = new JsonObject
        {
            ["text"] = TextMetrics(full, bare, "text", warnings),
            ["longHeadline"] = TextMetrics(Render(longIntro, hold), bare, "a long headline", warnings),
            ["contrast"] = MeasureContrast(style, intro, hold, full, warnings),
            ["layout"] = MeasureLayout(intro, warnings, true),
            ["longHeadlineLayout"] = MeasureLayout(longIntro, warnings, false),
            ["art"] = MeasureArt(intro, warnings),
        };

        // Takes the largest raw opacity over 11 samples across the hold and across every headline
        // layer; ancestors are not counted.
        double headlineOpacity = 0;
        foreach (var layer in style.AllLayers.Where(layer => layer.Kind == IntroLayerKind.Text && string.Equals(layer.Text("slot"), "headline", StringComparison.OrdinalIgnoreCase)))
        {
            for (int step = 0; step <= 10; step++)
            {
                double time = clock.Entrance + clock.Hold * step / 10d;
                headlineOpacity = Math.Max(headlineOpacity, layer.Value("opacity", 1, time, clock, 0, 0));
            }
        }
        report["headlineHoldOpacity"] = Math.Round(headlineOpacity, 3);
        // Warns only when the style uses the headline slot.
        if (style.UsesSlot("headline") && headlineOpacity < 0.6)
        {
            warnings.Add($"The headline peaks at opacity {headlineOpacity:0.00} during the hold; it will look faded.");
        }

        // Only top-level layers are scanned, at 30 fps over the whole clock, by their own opacity.
        var dead = new JsonArray();
        var fastest = new List<(int Index, IntroLayer Layer, double Speed, double At)>();
        for (int index = 0; index < style.Layers.Count; index++)
        {
            var layer = style.Layers[index];
            double maxOpacity = 0;
            (double Speed, double At) peak = (0, 0);
            for (double time = 0; time <= clock.Duration; time += 1d / 30)
            {
                maxOpacity = Math.Max(maxOpacity, layer.Value("opacity", 1, time, clock, 0, 0));
                if (!layer.IsBackground)
                {
                    double travel = IntroMotion.PeakTravel(layer, clock, time, 1d / 30, DesignWidth, DesignHeight);
                    // A strictly greater test keeps the earliest moment of the top speed.
                    if (travel > peak.Speed) peak = (travel, time);
                }
            }
            if (maxOpacity < 0.05)
            {
                dead.Add(new JsonObject { ["layer"] = index, ["kind"] = layer.Kind.ToString().ToLowerInvariant(), ["maxOpacity"] = Math.Round(maxOpacity, 3) });
                warnings.Add($"Layer {index} ({layer.Kind.ToString().ToLowerInvariant()}) never goes above opacity 0.05; it is invisible.");
            }
            // Layers slower than 0.5 px/frame stay out of the fastest list.
            if (peak.Speed > 0.5) fastest.Add((index, layer, peak.Speed, peak.At));
        }
        report["deadLayers"] = dead;
        // Craft warnings are added after the measurement warnings above.
        CheckCraft(style, clock, intro, warnings);
        // The five fastest top-level layers, fastest first.
        report["fastestLayers"] = new JsonArray(fastest
            .OrderByDescending(item => item.Speed)
            .Take(5)
            .Select(item => (JsonNode)new JsonObject
            {
                ["layer"] = item.Index,
                ["kind"] = item.Layer.Kind.ToString().ToLowerInvariant(),
                ["pxPerFrameAt1080p30"] = Math.Round(item.Speed, 1),
                ["atSeconds"] = Math.Round(item.At, 2),
            })
            .ToArray());
        return report;
    }

    /// <summary>
    /// Renders the frame at the given tick into a new BGRA buffer, with rows Width × 4 bytes apart.
    /// </summary>
    private static byte[] Render(RecordingIntroScene intro, long time)
    {
        var pixels = new byte[Width * Height * 4];
        RecordingAuthoredPresentationRenderer.RenderIntroFrame(pixels, Width, Height, Width * 4, time, intro, CancellationToken.None);
        return pixels;
    }

    /// Where the text lands, compared with the same frame drawn without it, and how close it comes to the frame edge.
    private static JsonObject TextMetrics(byte[] withText, byte[] without, string what, List<string> warnings)
    {
        // Sentinels: right stays −1 when no text pixel is found.
        int left = Width, top = Height, right = -1, bottom = -1;
        var contrasts = new List<double>();
        for (int y = 0; y < Height; y++)
        {
            for (int x = 0; x < Width; x++)
            {
                int offset = (y * Width + x) * 4;
                // The largest difference over the blue, green and red bytes; alpha is ignored.
                int difference = Math.Max(Math.Abs(withText[offset] - without[offset]),
                    Math.Max(Math.Abs(withText[offset + 1] - without[offset + 1]), Math.Abs(withText[offset + 2] - without[offset + 2])));
                // Differences under 48 are treated as noise rather than text.
                if (difference < 48) continue;
                left = Math.Min(left, x);
                right = Math.Max(right, x);
                top = Math.Min(top, y);
                bottom = Math.Max(bottom, y);
                // Only strongly changed pixels feed contrast, and one in three diagonals is
                // sampled to cut the cost.
                if (difference >= 96 && (x + y) % 3 == 0) contrasts.Add(Contrast(Luminance(withText, offset), Luminance(without, offset)));
            }
        }
        if (right < 0) return new JsonObject { ["visible"] = false };
        // With no strongly changed pixels, the contrast is taken as 1:1.
        if (contrasts.Count == 0) contrasts.Add(1);
        contrasts.Sort();
        // Indexes into the sorted list: with 50 values, the median is item 25 and the tenth
        // percentile item 5.
        double median = contrasts[contrasts.Count / 2];
        double low = contrasts[contrasts.Count / 10];
        // The smallest gap to any edge, as a fraction of the height: 10 px on the left gives
        // 10/540 ≈ 0.019, which reaches the edge.
        double margin = Math.Min(Math.Min(left, top), Math.Min(Width - 1 - right, Height - 1 - bottom)) / (double)Height;
        if (margin < 0.02)
        {
            warnings.Add($"With {what} the text reaches the frame edge (margin {margin:0.000} of the height); it may be cut off.");
        }
        else if (margin < 0.05)
        {
            warnings.Add($"With {what} the text comes within {margin:0.000} of the frame height from the edge: keep it inside the title-safe area (0.05 from every edge); lower size or maxWidth.");
        }
        return new JsonObject
        {
            ["visible"] = true,
            ["bounds"] = new JsonObject
            {
                ["x"] = Math.Round(left / (double)Width, 3),
                ["y"] = Math.Round(top / (double)Height, 3),
                ["width"] = Math.Round((right - left + 1) / (double)Width, 3),
                ["height"] = Math.Round((bottom - top + 1) / (double)Height, 3),
            },
            ["edgeMargin"] = Math.Round(margin, 3),
            ["contrastMedian"] = Math.Round(median, 1),
            ["contrastLow10"] = Math.Round(low, 1),
        };
    }

    /// Relative luminance of a BGRA pixel.
    private static double Luminance(byte[] bgra, int offset)
    {
        // Converts an 8-bit sRGB channel to linear light, as in the WCAG relative-luminance
        // formula.
        double Channel(byte value)
        {
            double channel = value / 255d;
            return channel <= 0.03928 ? channel / 12.92 : Math.Pow((channel + 0.055) / 1.055, 2.4);
        }
        // In BGRA, the red byte is at offset + 2 and blue at offset.
        return 0.2126 * Channel(bgra[offset + 2]) + 0.7152 * Channel(bgra[offset + 1]) + 0.0722 * Channel(bgra[offset]);
    }

    /// <summary>
    /// The WCAG contrast ratio, independent of argument order: white against black gives 1.05 /
    /// 0.05 = 21.
    /// </summary>
    private static double Contrast(double first, double second) => (Math.Max(first, second) + 0.05) / (Math.Min(first, second) + 0.05);

    /// How each title element stands out from what is behind it, by rendering the frame with the element hidden.
    private static JsonArray MeasureContrast(IntroStyle style, RecordingIntroScene intro, long hold, byte[] full, List<string> warnings)
    {
        var report = new JsonArray();
        // Works on the style's JSON so each element can be changed in a copy; a style without a
        // top-level layers array gives an empty report.
        if (JsonNode.Parse(style.Json) is not JsonObject root || root["layers"] is not JsonArray layers) return report;
        // Every copy RenderChanged re-parses is cloned from this root, so none carries variants.
        root.Remove("variants");
        var elements = new List<TitleElement>();
        FindElements(layers, "layers", Array.Empty<int>(), elements);
        foreach (var element in elements)
        {
            // Null when the element cannot be found or the changed style fails to parse, and then
            // the element is skipped.
            byte[]? hidden = RenderChanged(root, intro, hold, element.Path, Change.Hide);
            if (hidden == null) continue;
            if (!element.Text)
            {
                // Brackets are judged as strokes, masked by the pixels hiding them changes.
                Judge(element.Label, full, hidden, (full, hidden), Kind.Stroke, report, warnings);
                continue;
            }
            byte[] shown = full;
            // The underline is judged on its own; after that the letters are judged against the
            // frame without it.
            if (element.Underlined)
            {
                byte[]? bare = RenderChanged(root, intro, hold, element.Path, Change.HideUnderline);
                if (bare != null)
                {
                    Judge("the underline of " + element.Label, full, bare, (full, bare), Kind.Stroke, report, warnings);
                    shown = bare;
                }
            }
            // With effects or an underline, a letters-only render masks just the glyph pixels, so
            // glows and shadows do not widen the mask, while contrast is still read from shown
            // against hidden.
            byte[] letters = !element.Effects && !element.Underlined
                ? shown
                : RenderChanged(root, intro, hold, element.Path, Change.LettersOnly) ?? shown;
            Judge(element.Label, shown, hidden, (letters, hidden), element.Headline ? Kind.Headline : Kind.Text, report, warnings);
        }
        return report;
    }

    /// <summary>
    /// Walks the JSON tree as Collect walks the parsed one, keeping an index chain for
    /// RenderChanged. Only text and brackets layers become elements; groups are recursed into and
    /// other kinds are ignored.
    /// </summary>
    private static void FindElements(JsonArray layers, string path, int[] chain, List<TitleElement> elements)
    {
        for (int index = 0; index < layers.Count; index++)
        {
            if (layers[index] is not JsonObject layer) continue;
            string locus = $"{path}[{index}]";
            // A new array per layer, so each element keeps its own chain.
            int[] at = [.. chain, index];
            string? kind = IntroStyle.ReadString(layer, "kind")?.ToLowerInvariant();
            string? name = IntroStyle.ReadString(layer, "name");
            string label = !string.IsNullOrEmpty(name) ? $"{kind} \"{name}\" ({locus})" : kind + " " + locus;
            switch (kind)
            {
                case "group":
                    if (layer["layers"] is JsonArray children) FindElements(children, locus + ".layers", at, elements);
                    break;
                case "text":
                {
                    bool headline = string.Equals(IntroStyle.ReadString(layer, "slot"), "headline", StringComparison.OrdinalIgnoreCase);
                    var animate = layer["animate"] as JsonObject;
                    // Underlined when the underline is animated or its static value is above 0.
                    bool underlined = animate?.ContainsKey("underline") == true || IntroStyle.ReadDouble(layer, "underline") > 0;
                    // Has effects when any key on the layer or in its animate object starts with
                    // an effect prefix.
                    bool effects = layer.Select(pair => pair.Key)
                        .Concat(animate?.Select(pair => pair.Key) ?? Array.Empty<string>())
                        .Any(IsEffect);
                    elements.Add(new TitleElement(at, label, headline, underlined, effects, true));
                    break;
                }
                case "brackets":
                    elements.Add(new TitleElement(at, label, false, false, false, false));
                    break;
            }
        }
    }

    private static bool IsEffect(string key) => EffectPrefixes.Any(prefix => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

    /// Renders the hold frame with one element hidden, its underline hidden, or its letters alone.
    private static byte[]? RenderChanged(JsonObject root, RecordingIntroScene intro, long hold, int[] path, Change change)
    {
        // Deep-cloned, so the shared root is left as it was for the next element.
        var copy = (JsonObject)root.DeepClone();
        JsonObject? layer = null;
        var layers = copy["layers"] as JsonArray;
        // Follows the index chain through nested layers arrays; a missing step leaves the layer
        // null.
        foreach (int index in path)
        {
            layer = layers?[index] as JsonObject;
            layers = layer?["layers"] as JsonArray;
        }
        if (layer == null) return null;
        var animate = layer["animate"] as JsonObject;
        if (change == Change.Hide)
        {
            // Drops any opacity animation so the pinned 0 holds at the hold frame.
            animate?.Remove("opacity");
            layer["opacity"] = 0;
        }
        else
        {
            // Both HideUnderline and LettersOnly remove the underline, static and animated.
            animate?.Remove("underline");
            layer["underline"] = 0;
        }
        if (change == Change.LettersOnly)
        {
            // Keys are copied to a list first, because removing from a JsonObject while
            // enumerating it throws.
            foreach (string key in layer.Select(pair => pair.Key).Where(IsEffect).ToList()) layer.Remove(key);
            foreach (string key in animate?.Select(pair => pair.Key).Where(IsEffect).ToList() ?? new List<string>()) animate!.Remove(key);
        }
        // The changed copy is re-parsed and rendered in place of the scene's style; a parse
        // failure gives null.
        var changed = IntroStyle.Parse(copy.ToJsonString()).Style;
        return changed == null ? null : Render(intro with { PreviewStyle = changed }, hold);
    }

    /// Measures the contrast of the pixels the mask pair tells apart and warns when it is too low.
    private static void Judge(string label, byte[] shown, byte[] behind, (byte[] First, byte[] Second) mask, Kind kind, JsonArray report, List<string> warnings)
    {
        // A pixel is in the mask when the two mask frames differ by 2 or more in any channel.
        var covered = new bool[Width * Height];
        int count = 0;
        for (int pixel = 0; pixel < covered.Length; pixel++)
        {
            int offset = pixel * 4;
            if (Math.Max(Math.Abs(mask.First[offset] - mask.Second[offset]),
                Math.Max(Math.Abs(mask.First[offset + 1] - mask.Second[offset + 1]), Math.Abs(mask.First[offset + 2] - mask.Second[offset + 2]))) >= 2)
            {
                covered[pixel] = true;
                count++;
            }
        }
        // Fewer than 30 masked pixels is too little to judge, so nothing is reported.
        if (count < 30) return;
        var inner = new List<double>();
        var all = new List<double>();
        // Skips the border row and column so the four-neighbour lookups stay in bounds.
        for (int y = 1; y < Height - 1; y++)
        {
            for (int x = 1; x < Width - 1; x++)
            {
                int pixel = y * Width + x;
                if (!covered[pixel]) continue;
                double contrast = Contrast(Luminance(shown, pixel * 4), Luminance(behind, pixel * 4));
                // For strokes, colour difference can stand in for luminance: equal lightness but
                // an Oklab distance of 0.1 still scores 1.5:1.
                if (kind == Kind.Stroke) contrast = Math.Max(contrast, 1 + StrokeColourWeight * ColourDifference(shown, behind, pixel * 4));
                all.Add(contrast);
                // Inner pixels have all four neighbours masked, which keeps anti-aliased edges
                // out.
                if (covered[pixel - 1] && covered[pixel + 1] && covered[pixel - Width] && covered[pixel + Width]) inner.Add(contrast);
            }
        }
        // Thin marks with fewer than 20 inner pixels fall back to every masked pixel.
        var contrasts = inner.Count < 20 ? all : inner;
        if (contrasts.Count == 0) return;
        contrasts.Sort();
        double median = contrasts[contrasts.Count / 2];
        double low = contrasts[contrasts.Count / 10];
        report.Add(new JsonObject
        {
            ["element"] = label,
            ["measure"] = kind == Kind.Stroke ? "contrast or colour difference" : "contrast",
            ["contrastMedian"] = Math.Round(median, 2),
            ["contrastLow10"] = Math.Round(low, 2),
        });
        const string Remedy = "Give the art colors further from it (deeper under light text, paler under dark, or the art's tone deep or pastel), or raise its opacity; a dim layer over the art makes the frame jump in brightness where a logo tile showing the same art cuts to it.";
        double least = kind == Kind.Stroke ? StrokeContrast : TextContrast;
        // The headline has its own pair of thresholds and returns before the general checks.
        if (kind == Kind.Headline)
        {
            if (median < HeadlineContrast || low < HeadlineLowContrast)
            {
                warnings.Add($"The headline, {label}, stands out {median:0.0}:1 from what is behind it in the middle and under {low:0.0}:1 for 10% of it: aim for {HeadlineContrast:0}:1 and {HeadlineLowContrast:0.0#}:1. {Remedy}");
            }
            return;
        }
        // An element that vanishes overall gets only that warning, not the partial one as well.
        if (median < least)
        {
            warnings.Add($"{Capitalize(label)} all but vanishes: it stands out only {median:0.00}:1 from what is behind it (aim for {least:0.0#}:1 at least). {Remedy}");
            return;
        }
        if (low < PartContrast)
        {
            warnings.Add($"{Capitalize(label)} vanishes in places: a tenth of it stands out under {low:0.00}:1 from what is behind it, where it crosses art of its own lightness. {Remedy}");
        }
    }

    /// <summary>
    /// The Euclidean distance in Oklab between two BGRA pixels, read back into RGB order.
    /// </summary>
    private static double ColourDifference(byte[] first, byte[] second, int offset) =>
        Math.Sqrt(Oklab.From(new SKColor(first[offset + 2], first[offset + 1], first[offset]))
            .DistanceSquared(Oklab.From(new SKColor(second[offset + 2], second[offset + 1], second[offset]))));

    private static string Capitalize(string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);

    /// How each visible text layer is laid out in the hold: its size, its lines and its last line.
    private static JsonArray MeasureLayout(RecordingIntroScene intro, List<string> warnings, bool check)
    {
        // Resolves the scene into the style, inputs and clock it would render with.
        var (style, inputs, clock) = RecordingAuthoredPresentationRenderer.ResolveIntro(intro);
        var report = new JsonArray();
        double time = clock.Entrance + clock.Hold / 2;
        // Sizes are fractions of the frame height, and each line is a list of words.
        foreach (var text in IntroStyleRenderer.MeasureText(style, inputs, clock, DesignWidth, DesignHeight))
        {
            // Layers nearly invisible by their own opacity at the middle of the hold are skipped.
            if (text.Layer.Value("opacity", 1, time, clock, 0, 0) < 0.05) continue;
            string? name = text.Layer.Text("name");
            string label = !string.IsNullOrEmpty(name) ? "text \"" + name + "\"" : "the " + (text.Slot ?? "text") + " layer";
            var lastLine = text.Lines[text.Lines.Count - 1];
            report.Add(new JsonObject
            {
                ["layer"] = label,
                ["slot"] = text.Slot,
                ["size"] = Math.Round(text.Size, 4),
                ["lines"] = text.Lines.Count,
                ["lastLine"] = string.Join(' ', lastLine),
            });
            // The long-headline pass only reports; layers without a slot and slots still showing
            // their default text are not checked.
            if (!check || text.Slot == null || IsPlaceholder(text.Slot, intro)) continue;
            // Warns only when fitting shrank the headline (by more than 0.1%) below 0.07:
            // requested 0.09 shrunk to 0.06 warns, while 0.075 does not.
            if (text.Slot == "headline" && text.Size < text.RequestedSize * 0.999 && text.Size < SmallestHeadline)
            {
                string remedy = text.Layer.Number("singleLine", 0) > 0 ? "let it wrap (singleLine false)" : "give it a wider maxWidth";
                warnings.Add($"The headline ({label}) is shrunk to {text.Size:0.000} of the frame height to fit ({text.Lines.Count} line{(text.Lines.Count == 1 ? "" : "s")}): under {SmallestHeadline:0.00} a title reads small. Shorten the headline, or {remedy}.");
            }
            // A lone word on the last line of a multi-line block.
            if (text.Lines.Count >= 2 && lastLine.Count == 1)
            {
                warnings.Add($"{Capitalize(label)} leaves its last word, \"{lastLine[0]}\", alone on the last line: change its maxWidth or size so the last line carries two words or more, or reword the {text.Slot}.");
            }
        }
        return report;
    }

    /// <summary>
    /// An exact, case-sensitive match against the scene's default strings for each slot.
    /// </summary>
    private static bool IsPlaceholder(string slot, RecordingIntroScene intro) => slot switch
    {
        "headline" => intro.Headline == "Make every demo clear.",
        "subtitle" => intro.Subtitle == "A GaldaVio Pro intro",
        "kicker" => intro.Kicker == "Chapter one",
        _ => false,
    };

    /// How much of each brand art layer is coloured, and how much of that colour strays from the logo's hues.
    private static JsonArray MeasureArt(RecordingIntroScene intro, List<string> warnings)
    {
        // Resolves the scene the same way MeasureLayout does, so the art matches what renders.
        var (style, inputs, clock) = RecordingAuthoredPresentationRenderer.ResolveIntro(intro);
        var report = new JsonArray();
        double time = clock.Entrance + clock.Hold / 2;
        foreach (var art in IntroStyleRenderer.ResolveArt(style, inputs, clock))
        {
            // Art whose colours are kept as given is not judged, nor is art nearly invisible at
            // the middle of the hold.
            if (art.AsGiven || art.Layer.Value("opacity", 1, time, clock, 0, 0) < 0.05) continue;
            // Logo hues come only from logo colours with Oklab chroma of 0.045 or more; greys
            // contribute none.
            var hues = art.Colors.Select(color => Oklab.From(color)).Where(lab => lab.Chroma >= 0.045f).Select(lab => (double)lab.Hue).ToList();
            var drift = new HueDrift();
            // Both art images are pooled into one tally.
            drift.Add(art.A, hues);
            drift.Add(art.B, hues);
            string? name = art.Layer.Text("name");
            string label = !string.IsNullOrEmpty(name) ? "brandArt \"" + name + "\"" : "the brandArt layer";
            report.Add(new JsonObject
            {
                ["layer"] = label,
                ["logoColors"] = new JsonArray(art.Colors.Select(color => (JsonNode)Hex(color)).ToArray()),
                ["colouredShare"] = Math.Round(drift.ColouredShare, 3),
                ["offBrandShare"] = Math.Round(drift.OffShare, 3),
                ["offBrandColour"] = drift.OffShare > 0 ? Hex(drift.OffColour) : null,
            });
            const string OwnColours = "set its logoColors false and give colors (they are kept as they are: greys stay grey and no hues are added)";
            // With no logo hue, every coloured pixel counts as off-brand, so this warns once over
            // a quarter of the art is coloured.
            if (hues.Count == 0 && drift.ColouredShare > 0.25)
            {
                warnings.Add($"The logo has no colour of its own, so {label} is drawn in the ink look's blue ({drift.ColouredShare:P0} of it coloured, around {Hex(drift.OffColour)}). Unless the brand is blue, {OwnColours}.");
            }
            else if (hues.Count > 0 && drift.OffShare > 0.45)
            {
                // Warns when more than 45% of the chroma-weighted colour is off the logo's hues.
                warnings.Add($"{Capitalize(label)} drifts from the logo's colours: {drift.OffShare:P0} of its colour is in hues the logo doesn't have (around {Hex(drift.OffColour)}). To keep to the brand, {OwnColours}, or try another style or seed.");
            }
        }
        return report;
    }

    /// <summary>
    /// Red, green and blue as two uppercase hex digits each; alpha is dropped.
    /// </summary>
    private static string Hex(SKColor color) => string.Create(CultureInfo.InvariantCulture, $"#{color.Red:X2}{color.Green:X2}{color.Blue:X2}");

    /// <summary>
    /// Ancestors run from the outermost layer to the immediate parent, which Parent repeats; both
    /// are empty or null at the top level.
    /// </summary>
    private sealed record LayerNode(IntroLayer Layer, string Path, IReadOnlyList<IntroLayer> Ancestors, IntroLayer? Parent);

    /// <summary>
    /// Path is the index chain into the JSON layers; Text is false for brackets, which are judged
    /// as strokes.
    /// </summary>
    private sealed record TitleElement(int[] Path, string Label, bool Headline, bool Underlined, bool Effects, bool Text);

    /// <summary>
    /// Sums accumulate across Add calls, so several images pool into one share and one mean colour.
    /// </summary>
    private sealed class HueDrift
    {
        /// <summary>
        /// The number of grid samples taken.
        /// </summary>
        private double _samples;
        /// <summary>
        /// The number of samples at or above ColouredChroma.
        /// </summary>
        private double _coloured;
        /// <summary>
        /// The summed chroma of the coloured samples.
        /// </summary>
        private double _colouredWeight;
        /// <summary>
        /// The summed chroma of the off-brand samples.
        /// </summary>
        private double _offWeight;
        /// <summary>
        /// Chroma-weighted sums of the off-brand samples' Oklab L, a and b, divided by the off
        /// weight to give the mean.
        /// </summary>
        private double _offL;
        private double _offA;
        private double _offB;

        /// The share of the art picture's pixels that are coloured at all, on a 6 px grid: pure black renders with no hue and so reads as uncoloured.
        public double ColouredShare => _samples > 0 ? _coloured / _samples : 0;

        /// Of the coloured pixels, the chroma-weighted share whose hue is not near any of the logo's hues.
        public double OffShare => _colouredWeight > 0 ? _offWeight / _colouredWeight : 0;

        /// The mean of the off-brand pixels, grey when there are none.
        public SkiaSharp.SKColor OffColour => _offWeight > 0 ? new Oklab((float)(_offL / _offWeight), (float)(_offA / _offWeight), (float)(_offB / _offWeight)).ToColor() : SkiaSharp.SKColors.Gray;

        /// <summary>
        /// Images that cannot be peeked as BGRA8888 are skipped; the rest are sampled at the centre
        /// of each 6×6 cell.
        /// </summary>
        public void Add(SkiaSharp.SKImage image, IReadOnlyList<double> hues)
        {
            using var pixmap = image.PeekPixels();
            if (pixmap?.ColorType != SkiaSharp.SKColorType.Bgra8888) return;
            var span = pixmap.GetPixelSpan();
            for (int y = 3; y < pixmap.Height; y += 6)
                for (int x = 3; x < pixmap.Width; x += 6)
                {
                    // RowBytes is used rather than Width × 4, so row padding is respected.
                    int offset = y * pixmap.RowBytes + x * 4;
                    var lab = Oklab.From(new SkiaSharp.SKColor(span[offset + 2], span[offset + 1], span[offset]));
                    _samples++;
                    if (lab.Chroma < ColouredChroma) continue;
                    _coloured++;
                    _colouredWeight += lab.Chroma;
                    // The hue gap is wrapped into 0–180: 350° against 10° gives |((340 % 360 +
                    // 540) % 360) − 180| = |160 − 180| = 20.
                    double nearest = hues.Count == 0 ? 180 : hues.Min(hue => Math.Abs(((lab.Hue - hue) % 360 + 540) % 360 - 180));
                    // Weighted by chroma, so vivid off-hue pixels count more than faint ones.
                    if (nearest > DriftDegrees) { _offWeight += lab.Chroma; _offL += lab.L * lab.Chroma; _offA += lab.A * lab.Chroma; _offB += lab.B * lab.Chroma; }
                }
        }
    }

    /// <summary>
    /// Time is in seconds, Peak and Low in px/frame, and PicksUp is true for a dip and false for a
    /// step down.
    /// </summary>
    private readonly record struct Slowdown(double Time, double Peak, double Low, bool PicksUp);

    /// <summary>
    /// Start and Duration are in seconds; Ease is that of the keyframe the move arrives at.
    /// </summary>
    private readonly record struct Move(double Start, double Duration, IntroEase Ease);

    /// <summary>
    /// What RenderChanged does to one element before rendering.
    /// </summary>
    private enum Change
    {
        /// <summary>
        /// Opacity pinned to 0.
        /// </summary>
        Hide,
        /// <summary>
        /// Underline removed, letters and effects kept.
        /// </summary>
        HideUnderline,
        /// <summary>
        /// Underline and effects removed, only the glyphs drawn.
        /// </summary>
        LettersOnly,
    }

    /// <summary>
    /// Picks which thresholds Judge applies.
    /// </summary>
    private enum Kind
    {
        /// <summary>
        /// Median and tenth-percentile thresholds.
        /// </summary>
        Headline,
        Text,
        /// <summary>
        /// Colour difference can stand in for contrast.
        /// </summary>
        Stroke,
    }
}
