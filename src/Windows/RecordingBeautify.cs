/*
 * Applies Beautify's chosen presets to an immutable edit state by chaining its With methods. It
 * returns the final state and a list of labels naming each change. The steps run in a fixed order,
 * and later ones read what earlier ones set: rounded corners size the radius by whether 3D is now
 * on, and cinematic smoothing touches 3D motion only when 3D is enabled. The caller's Random picks
 * a 3D preset and a background that differ from the current ones.
 */
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>Which look-shaping presets Beautify applies.</summary>
internal readonly record struct BeautifyOptions(
    bool ThreeD, bool Background, bool RoundCorners,
    bool LargeCursor, bool Cinematic, bool MotionBlur)
{
    /// <summary>Beautify with every preset on.</summary>
    public static BeautifyOptions All { get; } = new(true, true, true, true, true, true);

    /// <summary>True when at least one preset is selected.</summary>
    public bool Any => ThreeD || Background || RoundCorners || LargeCursor || Cinematic || MotionBlur;
}

/// <summary>
/// Beautify applies the selected <b>look-shaping presets</b> to a recording's edit state:
/// 3D view, background pick, rounded corners, large cursor emphasis, cinematic motion, and
/// high-quality motion blur.
/// </summary>
internal static class RecordingBeautify
{
    /// <summary>
    /// Enum values and gradient ids are computed once, when the type is first used.
    /// </summary>
    static readonly Tilt3DPresetId[] Presets = Enum.GetValues<Tilt3DPresetId>();
    static readonly string[] Gradients = BackgroundGradientPresets.All.Select(p => p.Id).ToArray();

    /// <summary>Apply each selected preset in a stable order, recording what was applied.</summary>
    public static RecordingEditState Apply(
        RecordingEditState state, BeautifyOptions options, int sourceWidth, int sourceHeight,
        GaldaVio.Imaging.RecordingEditTimelineAnalysis analysis, Random random, out List<string> applied)
    {
        applied = new List<string>();
        bool hasCameraMoves = state.CameraTrack.Keyframes.Count > 0;
        // The cursor steps need recorded cursor samples and a baked presentation that does not
        // include the cursor. A null BakedPresentation counts as not visible.
        bool realCursorIsVisible = analysis.CursorSamples.Count > 0
            && analysis.BakedPresentation is { } presentation
            && !presentation.HasFlag(RecordingTimelineBakedPresentation.Cursor);

        // 1. 3D viewport: a fresh preset, with shadow.
        if (options.ThreeD)
        {
            // Passing the current preset makes PickDifferent avoid repeating it; when 3D was off,
            // nothing is excluded.
            Tilt3DPresetId? current = state.Tilt3D.Base.Enabled ? state.Tilt3D.Base.Preset : null;
            Tilt3DPresetId preset = PickDifferent(Presets, current, random);
            // Existing base settings are passed to Create only when 3D was already on; shadow is
            // forced on either way.
            var settings = Tilt3DPresets.Create(preset,
                state.Tilt3D.Base.Enabled ? state.Tilt3D.Base : null) with { Shadow = true };
            state = state.WithTilt3D(state.Tilt3D with
            {
                Base = settings,
                Motion = state.Tilt3D.Motion with { Enabled = true },
                ZoomTarget = Tilt3DZoomTarget.SceneContents
            });
            applied.Add("3D " + (Tilt3DPresets.All.FirstOrDefault(item => item.Id == preset).Label
                ?? "camera"));
        }

        // 2. Background: a fresh gradient or built-in image, avoiding the one already selected.
        if (options.Background)
        {
            RecordingBackground background =
                PickBackground(state.Background, random, out string backgroundName);
            state = state.WithBackground(background);
            applied.Add(backgroundName + " background");
        }

        if (options.RoundCorners)
        {
            // The source's short side, at least 1, sets the sizes. Example for 1080p: radius 22
            // (2%, within 8..32) with 3D on or 76 (7%, within 24..96) without, and padding 38
            // (3.5%, within 14..48).
            int shortSide = Math.Max(1, Math.Min(sourceWidth, sourceHeight));
            // Read after step 1, so a 3D view applied just now gets the smaller radius.
            int radius = state.Tilt3D.Enabled
                ? Math.Clamp((int)Math.Round(shortSide * 0.02), 8, 32)
                : Math.Clamp((int)Math.Round(shortSide * 0.07), 24, 96);
            int padding = Math.Clamp((int)Math.Round(shortSide * 0.035), 14, 48);
            // Max keeps any larger padding or radius already set, so Beautify only grows them.
            state = state.WithCanvas(state.Canvas with
            {
                PaddingPixels = Math.Max(state.Canvas.PaddingPixels, padding),
                CornerRadiusPixels = Math.Max(state.Canvas.CornerRadiusPixels, radius)
            });
            applied.Add("rounded corners");
            // Rounded corners also add a desk lamp light, but only when lighting is off.
            state = WithBeautifyLight(state, applied);
        }

        // 3. 200% cursor: pick a cursor style when the pointer was off and set the size to 200%.
        bool realCursorPresent = realCursorIsVisible;
        if (options.LargeCursor && realCursorPresent)
        {
            RecordingCursorEditSettings cursor = state.Cursor;
            // A disabled cursor is given the Glenbrook style, while an enabled one keeps its own.
            if (!cursor.IsEnabled) cursor = cursor with { Style = RecordingCursorStyle.Glenbrook };
            state = state.WithCursor(cursor with { SizePercent = 200 });
            applied.Add("200% cursor");
        }

        // 4. Cinematic: slow cursor motion, cinematic camera keyframes and smoothed 3D motion.
        if (options.Cinematic)
        {
            // Speed is slowed only for an enabled recorded cursor, which step 3 may have just
            // changed.
            if (realCursorPresent && state.Cursor.IsEnabled)
                state = state.WithCursor(state.Cursor with { Speed = RecordingMotionSpeed.Slow });
            if (hasCameraMoves)
            {
                // Each existing keyframe is rewritten to cinematic motion with cubic ease-in-out,
                // and the track is switched on. No keyframes are added.
                var camera = state.CameraTrack.Keyframes
                    .Select(keyframe => keyframe with
                    {
                        MotionSemantics = RecordingCameraMotionSemantics.Cinematic,
                        Easing = RecordingCameraEasing.EaseInOutCubic
                    }).ToArray();
                state = state.WithCameraKeyframes(camera).WithCameraTrackEnabled(true);
            }
            // Read after step 1, so choosing ThreeD and Cinematic together smooths the new 3D
            // motion.
            if (state.Tilt3D.Enabled)
                state = state.WithTilt3D(state.Tilt3D with
                {
                    Motion = state.Tilt3D.Motion with { Enabled = true, Strength = 0.65, SmoothingSeconds = 0.8 }
                });
            applied.Add(hasCameraMoves ? "cinematic camera" : "smooth motion");
        }

        // 5. Motion blur: the Cinematic 256 sample preset.
        if (options.MotionBlur)
        {
            state = state.WithMotionBlur(RecordingTemporalMotionBlurSettings.Cinematic256);
            applied.Add("best motion blur");
        }

        return state;
    }

    static RecordingEditState WithBeautifyLight(
        RecordingEditState state, List<string> applied)
    {
        // Lighting that is already enabled is left as it is and not reported.
        if (state.Lighting.Enabled) return state;
        applied.Add("desk lamp light");
        return state.WithLighting(SceneLightPresets.Create(
            SceneLightPreset.DeskLamp));
    }

    /// <summary>A background that is not the current one: a gradient, or a built-in image.</summary>
    static RecordingBackground PickBackground(
        RecordingBackground current, Random random, out string name)
    {
        // Gradient tokens start with g: and image tokens with i:, so ids from the two sets can't
        // collide when compared with the current background.
        var choices = new List<(string Token, string Label)>();
        choices.AddRange(Gradients.Select(id =>
            ("g:" + id, BackgroundGradientPresets.Find(id).Label)));
        choices.AddRange(BuiltInBackgrounds.All.Select(item => ("i:" + item.Id, item.Name)));
        string? currentToken = current.Kind switch
        {
            RecordingBackgroundKind.Gradient => "g:" + current.GradientId,
            RecordingBackgroundKind.Image when current.BuiltInId is { } id => "i:" + id,
            _ => null
        };
        // Up to eight random draws. A draw matching the current background, or an image whose
        // bytes are unavailable, is retried. Draws can repeat, so this is not an exhaustive
        // search.
        for (int attempt = 0; attempt < 8; attempt++)
        {
            var (token, label) = choices[random.Next(choices.Count)];
            if (token == currentToken) continue;
            if (token.StartsWith("g:", StringComparison.Ordinal))
            {
                name = label;
                // token[2..] strips the prefix to give the gradient id.
                return new RecordingBackground(RecordingBackgroundKind.Gradient, 0xFF1B1D24, token[2..]);
            }
            if (BuiltInBackgrounds.TryGetImageBytes(token[2..]) is { } png)
            {
                name = label;
                return new RecordingBackground(RecordingBackgroundKind.Image,
                    0xFF1B1D24, "aurora") { BuiltInId = token[2..], ImagePng = png };
            }
        }
        // Fallback after eight unsuccessful attempts.
        name = "Aurora";
        return new RecordingBackground(RecordingBackgroundKind.Gradient, 0xFF1B1D24, "aurora");
    }

    /// <summary>
    /// If the draw hits current, it steps forward by a random 1 to Count-1, which always lands on
    /// another index and leaves the other items equally likely. Example: 4 items with current at 2
    /// becomes (3 + r) % 4 for r in 0..2, giving 3, 0 or 1. With one item, that item is returned
    /// even if current.
    /// </summary>
    static T PickDifferent<T>(IReadOnlyList<T> items, T? current, Random random) where T : struct
    {
        int index = random.Next(items.Count);
        if (current is { } value && EqualityComparer<T>.Default.Equals(items[index], value))
            index = (index + 1 + random.Next(items.Count - 1)) % items.Count;
        return items[index];
    }
}
