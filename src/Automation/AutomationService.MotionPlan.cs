using System.Text.Json;
using GaldaVio.Core;
using GaldaVio.Windows;

namespace GaldaVio.Automation;

sealed partial class AutomationService : IDisposable
{
    /// <summary>A path made to survive being republished as a Markdown link.</summary>
    private static string MarkdownLink(string path) => path
        .Replace(" ", "%20", StringComparison.Ordinal)
        .Replace("(", "%28", StringComparison.Ordinal)
        .Replace(")", "%29", StringComparison.Ordinal);
    /// <summary>
    /// This copies the shared options, so turning on indentation leaves AutomationJson.Options
    /// unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJson = new(AutomationJson.Options) { WriteIndented = true };
    private static readonly string[] RunOnlyKeys =
        ["steps", "folder", "template", "stopOnError", "retries", "background", "name", "path", "before"];

    /// <summary>
    /// The walkthrough vocabulary an agent writes when it asks for a run back as one. A step that
    /// does not name an action defaults to a click, so only a verb that means nothing inside a
    /// walkthrough is turned away.
    /// </summary>
    private static readonly string[] WalkthroughActions =
        ["click", "doubleClick", "rightClick", "drag", "type", "key", "scroll"];

    /// <summary>One run, either still going or waiting to be collected.</summary>
    private sealed class SequenceJob : IDisposable
    {
        public SequenceJob(AutomationSequenceManifest manifest, string? manifestPath, CancellationToken lifetime)
        {
            Manifest = manifest;
            ManifestPath = manifestPath;
            // Linked so that leaving the server, or the client hanging up, stops it too
            // rather than leaving a run to be nobody supervising.
            Stop = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        }

        public AutomationSequenceManifest Manifest { get; set; }
        public string? ManifestPath { get; }
        public CancellationTokenSource Stop { get; }
        public Task<AutomationSequenceManifest>? Run { get; set; }
        /// <summary>
        /// A job counts as running from creation, before its Run task has been assigned.
        /// </summary>
        public bool IsRunning => Run is null || !Run.IsCompleted;
        public int? Current { get; set; }
        public void Dispose() => Stop.Dispose();
    }

    /// <summary>
    /// Everything a walkthrough has to decide once: what it is about, which window it happens
    /// in, and which part of the desktop it records.
    /// </summary>
    private sealed record VideoTarget(
        WindowDescriptor Window,
        DisplayDescriptor Display,
        DesktopPhysicalRect Bounds,
        string Label);

    /// <summary>
    /// The pair an encoding writes together: the video itself and, when what was asked for is a
    /// project, the .sarec beside it. Every response that names the outputs names them from
    /// this one value, so a caller never has to reassemble the pair — and never has to ask
    /// whether that which it reports already exists on disk.
    /// </summary>
    private sealed record VideoOutput(
        string Path,
        string Stem,
        string RawPath,
        string? KeptSourcePath,
        string Format,
        RecordingExportContainer Container)
    {
        public bool KeepProject => KeptSourcePath is not null;
    }

    /// <summary>
    /// The story a walkthrough has been telling so far, in the recording's own clock: where the
    /// camera has been pulled in, what has been sketched around, and which captions were shown.
    ///
    /// It is an editor document being filled in while the steps run, so finishing it is no
    /// different to handing one over. Everything it produces is an edit — camera keyframes,
    /// sketches and captions — which is what makes it possible to change any of them afterwards
    /// rather than only at the moment the run shot it.
    /// </summary>
    private sealed partial class MotionPlan
    {
        private readonly List<(long At, AutomationRect? Target, double Scale)> _zooms = [];
        private readonly List<(long At, string Shape, AutomationRect Target, uint Color, long Hold)> _sketches = [];
        private readonly List<(long At, string Text, long Duration, uint? Color)> _captions = [];
        /// <summary>
        /// This tracks the last booked scale so that Finish knows whether the run ended zoomed in.
        /// </summary>
        private double _currentScale = 1;
        private uint? _color;

        public MotionPlan(DesktopPhysicalRect bounds, uint? color)
        {
            _color = color;
            Bounds = bounds;
        }

        /// <summary>The full overlay window, in the same desktop points the steps name things in.</summary>
        public DesktopPhysicalRect Bounds { get; }

        /// <summary>True once the camera has actually been pulled in to anything.</summary>
        public bool HasZooms => _zooms.Count > 0;

        public string? BookZoom(JsonElement step, AutomationFindMatch? target, long at)
        {
            double scale;
            // A "zoom" of true reads "scale" (default 2), a number is the scale itself, and "out"
            // means 1. Any other value books nothing.
            if (step.ValueKind == JsonValueKind.Object && step.TryGetProperty("zoom", out var zoom))
            {
                if (zoom.ValueKind == JsonValueKind.True) scale = ReadDouble(step, "scale") ?? 2;
                else if (zoom.ValueKind == JsonValueKind.Number && zoom.TryGetDouble(out var number)) scale = number;
                else if (zoom.ValueKind == JsonValueKind.String &&
                         string.Equals(zoom.GetString(), "out", StringComparison.OrdinalIgnoreCase)) scale = 1;
                else return null;
            }
            else if (ReadStepAction(step) == "zoom") scale = ReadDouble(step, "scale") ?? 2;
            else return null;

            // Anything at or below 1.0001 counts as zooming out to 1. Larger values are clamped to
            // 1.25–4, so 1.1 becomes 1.25 and 6 becomes 4.
            scale = scale <= 1.0001 ? 1 : Math.Clamp(scale, 1.25, 4);
            // Only a zoom-in needs a target; zooming out is always allowed.
            if (scale > 1 && target is null)
                throw new AutomationAbortException("bad-step", "A zoom needs the step's target to zoom on.");

            // A zoom-out stores no target, so CameraKeyframes keeps the previous centre and the
            // camera pulls straight back instead of panning.
            _zooms.Add((at, scale > 1 ? target!.DesktopBounds : null, scale));
            _currentScale = scale;
            return scale > 1 ? $"{scale:0.##}×" : "out";
        }

        public string? BookSketch(JsonElement step, string action, AutomationFindMatch? target, long at)
        {
            JsonElement sketch;
            // An explicit "sketch" property wins over a "sketch" action, whatever the step's
            // action is.
            if (step.ValueKind == JsonValueKind.Object && step.TryGetProperty("sketch", out var explicitSketch))
                sketch = explicitSketch;
            else if (action == "sketch")
                sketch = step;
            else
                return null;

            // A string sketch is the shape name itself, while an object reads "shape". Both are
            // trimmed and lower-cased, and both default to circle.
            var shape = (sketch.ValueKind == JsonValueKind.String ? sketch.GetString() : ReadString(sketch, "shape") ?? "circle")?.Trim().ToLowerInvariant() ?? "circle";
            if (shape is not ("circle" or "box" or "underline" or "highlight" or "arrow" or "check" or "cross"))
                throw new AutomationAbortException("bad-step", $"'{shape}' is not a sketch shape (circle, box, underline, arrow, check, cross, highlight).");
            if (target is null)
                throw new AutomationAbortException("bad-step", "A sketch needs the step's target to draw around.");

            // The colour is taken from the sketch object first, then the step, then the plan, then
            // a fixed fallback.
            var color = (sketch.ValueKind == JsonValueKind.Object ? ReadColor(sketch, "color") : null)
                        ?? ReadColor(step, "color") ?? _color ?? 0xFFFF4D2Au;
            // The hold defaults to 2500 ms and is clamped to 300 ms–30 s.
            var hold = TimeSpan.FromMilliseconds(Math.Clamp((sketch.ValueKind == JsonValueKind.Object ? ReadInt(sketch, "holdMs") : null) ?? 2500, 300, 30_000)).Ticks;
            _sketches.Add((at, shape, target.DesktopBounds, color, hold));
            return shape;
        }

        public string? BookCaption(JsonElement step, long at)
        {
            var text = step.ValueKind == JsonValueKind.Object && step.TryGetProperty("caption", out var caption) && caption.ValueKind == JsonValueKind.String ? caption.GetString()
                       : ReadStepAction(step) == "caption" ? ReadString(step, "text") : null;
            if (string.IsNullOrWhiteSpace(text)) return null;

            var explicitDuration = ReadInt(step, "captionMs");
            // A captionMs is used only when it is positive, capped at 60 s. Otherwise the duration
            // is derived from the text.
            var duration = explicitDuration is > 0
                ? TimeSpan.FromMilliseconds(Math.Min(explicitDuration.Value, 60_000)).Ticks
                : RecordingCaptionEdit.ResolveRecommendedLowerThirdDuration100Nanoseconds(text);
            _captions.Add((at, text.Trim(), duration, ReadColor(step, "color") ?? _color));
            return text.Trim();
        }

        public void Finish(long at)
        {
            // If a run ends while still zoomed in, the camera is pulled back out 700 ms before the
            // end, but never sooner than one second after the last zoom. For example, a zoom at 5
            // s and an end at 5.5 s give a zoom-out at 6 s, which CameraKeyframes then clamps to
            // the last tick. Reading _zooms[^1] is safe here because _currentScale only rises
            // above 1 after an entry has been added.
            if (_currentScale > 1) _zooms.Add((Math.Max(_zooms[^1].At + 10_000_000, at - TimeSpan.FromMilliseconds(700).Ticks), null, 1));
        }

        public List<RecordingCameraKeyframe> CameraKeyframes(DesktopPhysicalRect frame, long duration)
        {
            var keyframes = new List<RecordingCameraKeyframe>(_zooms.Count);
            var previousCenterX = 0.5;
            var previousCenterY = 0.5;
            var previousZoom = 1d;
            foreach (var (at, target, zoom) in _zooms)
            {
                // Centres are fractions of the frame, from 0 to 1. The chain starts from the
                // middle (0.5, 0.5) at zoom 1.
                var centerX = target is null ? previousCenterX : Normalize(target.X + target.Width / 2.0, frame.Left, frame.Width);
                var centerY = target is null ? previousCenterY : Normalize(target.Y + target.Height / 2.0, frame.Top, frame.Height);
                var profile = RecordingCameraMotionProfiles.Resolve(
                    RecordingMotionSpeed.Medium,
                    previousCenterX,
                    previousCenterY,
                    previousZoom,
                    centerX,
                    centerY,
                    zoom);
                var zoomingOut = zoom < previousZoom;
                // Each keyframe is kept inside the recording, between 0 and duration - 1. Its
                // transition is cut to the time that remains, with a minimum of one tick, so it
                // never runs past the end.
                var endAt = Math.Clamp(at, 0, Math.Max(0, duration - 1));
                keyframes.Add(new RecordingCameraKeyframe(Guid.NewGuid(), endAt,
                                                          Math.Min(zoomingOut
                                                                       ? profile.ZoomOutDuration100Nanoseconds
                                                                       : profile.ZoomInDuration100Nanoseconds,
                                                                   Math.Max(1, duration - endAt)),
                                                          centerX, centerY, zoom,
                                                          RecordingCameraKeyframeOrigin.Manual,
                                                          zoomingOut ? profile.ZoomOutEasing : profile.ZoomInEasing)
                {
                    // Agent-authored walkthrough targets are often named Chromium accessibility
                    // regions larger than the thing being pointed at. Keep the pull-in legible;
                    // the caption and sketch now carry the precise explanatory context.
                    Speed = RecordingMotionSpeed.Medium,
                    MotionSemantics = RecordingCameraMotionSemantics.Cinematic
                });
                (previousCenterX, previousCenterY, previousZoom) = (centerX, centerY, zoom);
            }
            return keyframes;
        }

        public List<RecordingRegionEffect> Sketches(DesktopPhysicalRect frame)
        {
            var effects = new List<RecordingRegionEffect>(_sketches.Count);
            // Pixel pads are written for a 1080-high frame and scaled to the real one. A 2160-high
            // frame gives a scale of 2, which doubles every pad.
            var scale = Math.Max(1, frame.Height) / 1080d;
            foreach (var (at, shape, target, color, hold) in _sketches)
            {
                var sketchShape = shape switch
                {
                    "box" => SketchShape.Box,
                    "underline" => SketchShape.Underline,
                    "arrow" => SketchShape.ArrowLoop,
                    "check" => SketchShape.Check,
                    "cross" => SketchShape.Cross,
                    "highlight" => SketchShape.Highlighter,
                    _ => SketchShape.Circle
                };
                // Only the arrow moves its anchor; every other shape keeps TopEnd.
                var anchor = SketchAnchor.TopEnd;
                double left = target.X;
                double top = target.Y;
                double right = target.X + target.Width;
                double bottom = target.Y + target.Height;
                switch (sketchShape)
                {
                    case SketchShape.Circle:
                    {
                        // A circle grows with its target. For a 100×40 target at scale 1, padX is
                        // 18 + 12 = 30 and padY is 14 + 10 = 24.
                        var padX = 18 * scale + target.Width * 0.12;
                        var padY = 14 * scale + target.Height * 0.25;
                        (left, top, right, bottom) = (left - padX, top - padY, right + padX, bottom + padY);
                        break;
                    }
                    case SketchShape.Box or SketchShape.Highlighter:
                    {
                        var pad = (sketchShape == SketchShape.Box ? 8 : 3) * scale;
                        (left, top, right, bottom) = (left - pad, top - pad, right + pad, bottom + pad);
                        break;
                    }
                    case SketchShape.Underline:
                        (top, bottom) = (bottom + 2 * scale, bottom + 16 * scale);
                        break;
                    case SketchShape.Check or SketchShape.Cross:
                    {
                        // Both use a square stroke footprint, not the target's rectangle.
                        var size = Math.Max(target.Height * 1.4, 40 * scale);
                        (left, top, right, bottom) = (right + 10 * scale, (top + bottom) / 2 - size / 2,
                                                      right + 10 * scale + size, (top + bottom) / 2 + size / 2);
                        break;
                    }
                    case SketchShape.ArrowLoop:
                    {
                        var length = 150 * scale;
                        var height = 110 * scale;
                        // The arrow goes on the left when 150 scaled px fit inside the frame, and
                        // below when 110 fit; otherwise it takes the right or the top. The anchor
                        // names the corner that touches the target.
                        var outside = left - length >= frame.Left;
                        var below = bottom + height <= frame.Bottom;
                        // The tip reaches into the target by at most a quarter of its width, so a
                        // narrow target is not overshot.
                        var inset = outside ? left + Math.Min(12 * scale, target.Width / 4) : right - Math.Min(12 * scale, target.Width / 4);
                        var y = below ? bottom : top;
                        if (outside)
                        {
                            (left, right) = (inset - length, inset);
                            anchor = below ? SketchAnchor.BottomEnd : SketchAnchor.TopEnd;
                        }
                        else
                        {
                            (left, right) = (inset, inset + length);
                            anchor = below ? SketchAnchor.BottomStart : SketchAnchor.TopStart;
                        }
                        if (below) (top, bottom) = (y, y + height);
                        else (top, bottom) = (y - height, y);
                        break;
                    }
                }
                var style = SketchStyle.Default with
                {
                    Shape = sketchShape,
                    ColorBgra = color,
                    Anchor = anchor,
                    Seed = Random.Shared.Next(),
                    Pen = sketchShape == SketchShape.Highlighter ? SketchPen.Marker : SketchPen.Round
                };
                var settle = Normalize(left, frame.Left, frame.Width);
                var settleTop = Normalize(top, frame.Top, frame.Height);
                effects.Add(new RecordingRegionEffect(Guid.NewGuid(), at,
                                                      at + style.DrawIn100Nanoseconds + hold + style.Exit100Nanoseconds,
                                                      settle, settleTop,
                                                      Math.Max(0.002, Normalize(right, frame.Left, frame.Width) - settle),
                                                      Math.Max(0.002, Normalize(bottom, frame.Top, frame.Height) - settleTop),
                                                      RecordingRegionEffectKind.Annotation)
                {
                    Sketch = style
                });
            }
            return effects;
        }

        public RecordingCaptionEdit[] Captions(int videoWidth, int videoHeight)
        {
            // The band is sized by what fits: a portrait crop takes a wider, taller band that
            // sits a little higher above the bottom edge.
            var aspect = (double)Math.Max(1, videoWidth) / Math.Max(1, videoHeight);
            var portrait = aspect < 0.9;
            // A wide frame takes a narrower band; a taller one needs more of its width for the
            // same text.
            var width = aspect >= 1.4 ? 0.62 : portrait ? 0.84 : 0.78;
            var height = portrait ? 0.15 : 0.14;
            var top = 1 - (portrait ? 0.08 : 0.07) - height;

            return _captions.Select(item => new RecordingCaptionEdit(Guid.NewGuid(), item.At, item.At + item.Duration,
                                                                item.Text,
                                                                (1 - width) / 2, top,
                                                                width, height,
                                                                100,
                                                                RecordingPresentationAnimation.FadeRise,
                                                                RecordingPresentationEasing.EaseOutCubic, uint.MaxValue,
                                                                0xB31C1C24)
            {
                Treatment = RecordingCaptionTreatment.SoftPanel,
                EnterDuration100Nanoseconds = DoubleClickTicks,
                ExitDuration100Nanoseconds = TimeSpan.FromMilliseconds(250).Ticks,
                AccentColorBgra = item.Color ?? 0xFFFF8A3Du
            }).ToArray();
        }

        /// <summary>
        /// The extent is at least 1, so an empty frame cannot divide by zero. Results are clamped
        /// to 0–1.
        /// </summary>
        private static double Normalize(double value, int origin, int extent) =>
            Math.Clamp((value - origin) / Math.Max(1, extent), 0, 1);
    }

    /// <summary>Settled for the current view of the app, or not.</summary>
    private readonly partial record struct ConsentDecision(bool Settled, long Generation);
}
