/*
 * Static tables and flags for the studio UI: choice-list labels, preset values, durations and a
 * word set. Where a choice control's index selects an entry, array order carries meaning, so
 * reordering an array changes what an index picks. VideoDeviceBackdrops and GpuScenesDisabled are
 * set once at type initialization but are not declared readonly.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm : ModernChromeForm
{
    /// <summary>
    /// Volume percentages. The track variant puts 0 first, so the same step sits one index later
    /// there than in StudioAudioVolumeSteps.
    /// </summary>
    private static readonly int[] StudioAudioVolumeSteps =
        [IntroLengthStepMilliseconds, 75, RecordingHistoryLimit, 125, 150, 200];

    private static readonly int[] StudioAudioTrackVolumeSteps =
        [0, IntroLengthStepMilliseconds, 75, RecordingHistoryLimit, 125, 150, 200];

    private static readonly string[] BackgroundColorItems =
        ["Black", "Graphite", "Warm light", "Indigo", "Custom color…", "Transparent", "Gradient", "Image"];

    private static readonly string[] BackgroundScaleItems = ["Fill", "Fit", "Stretch", "Tile"];

    private static readonly string[] BackgroundAlignItems =
        ["Center", "Top left", "Top", "Top right", "Left", "Right", "Bottom left", "Bottom", "Bottom right"];

    private static readonly (decimal Zoom, decimal Offset)[] CaptionMotionPresets =
    [
        (0.4m, 0.2m),
        (0.5m, 0.25m),
        (0.6m, 0.35m),
    ];

    /// <summary>
    /// Copied from DeviceBackdrops.All when the type initializes.
    /// </summary>
    private static DeviceBackdrop[] VideoDeviceBackdrops = [.. DeviceBackdrops.All];
    /// <summary>
    /// True only when the variable is exactly "0" under ordinal comparison. An unset or different
    /// value leaves scenes on. It is read once, so later changes to the environment are not seen.
    /// </summary>
    private static bool GpuScenesDisabled = string.Equals(
        Environment.GetEnvironmentVariable("GALDAVIO_VIDEO_PREVIEW_SCENE"),
        "0",
        StringComparison.Ordinal);
    private static readonly string[] StudioExportLabels = ["Export", "Exporting…"];

    private static readonly string[] IntroBackgroundSourceItems =
        ["Style's own", "Same as video", "Solid color", "Transparent", "Gradient", "Image"];

    /// <summary>
    /// LINQ Distinct keeps the first occurrence, so groups appear in the order they first occur in
    /// BuiltIns.
    /// </summary>
    private static readonly string[] IntroBuiltInGroupNames =
        IntroStyleLibrary.BuiltIns.Select(style => style.Group).Distinct().ToArray();

    /// <summary>
    /// The saved group always comes after every built-in group.
    /// </summary>
    private static readonly string[] IntroGalleryGroupNames = [.. IntroBuiltInGroupNames, IntroSavedGroupName];

    private static readonly double[] IntroPaceFactors = [0.6, 1d, StudioDeviceZoomPresetScale];

    private static readonly SceneShadowTint[] VideoLightTints = [SceneShadowTint.Neutral, SceneShadowTint.Warm];

    private static readonly SketchShape[] SketchShapes =
    [
        SketchShape.Rectangle,
        SketchShape.RoundedRectangle,
        SketchShape.Ellipse,
        SketchShape.Arrow,
        SketchShape.Line,
        SketchShape.Underline,
        SketchShape.Check,
        SketchShape.Cross,
    ];

    private static readonly SketchPen[] SketchPens = [SketchPen.Marker, SketchPen.Pencil, SketchPen.Highlighter];

    private static readonly SketchExit[] SketchExits = [SketchExit.Fade, SketchExit.Erase, SketchExit.Hold];

    private static readonly string[] StudioStatusErrorMarks =
    [
        "could not",
        "couldn't",
        "failed",
        "unavailable",
        "not available",
        "stopped:",
        "not imported",
        "not exported",
        "not saved",
        "error",
    ];

    /// <summary>
    /// Lazy defers loading until Value is first read. Its default thread-safety mode runs the
    /// loader once even if several threads race.
    /// </summary>
    private static readonly Lazy<string[]> StudioPresentationFontFamilies = new(LoadStudioPresentationFontFamilies);

    private static readonly int[] SubtitleLineLengths = [32, 42, 56];

    private static readonly (Tilt3DPresetId Id, string Name)[] Tilt3DVideoPresets =
    [
        (Tilt3DPresetId.Off, "Off"),
        (Tilt3DPresetId.Subtle, "Subtle"),
        (Tilt3DPresetId.Hero, "Hero"),
        (Tilt3DPresetId.IsoLeft, "Iso left"),
        (Tilt3DPresetId.IsoRight, "Iso right"),
        (Tilt3DPresetId.TiltUp, "Tilt up"),
        (Tilt3DPresetId.SideLeft, "Side left"),
        (Tilt3DPresetId.SideRight, "Side right"),
        (Tilt3DPresetId.LowAngle, "Low angle"),
        (Tilt3DPresetId.Dramatic, "Dramatic"),
        (Tilt3DPresetId.Float, "Float"),
    ];

    /// <summary>
    /// Case-insensitive, so "Um" and "UHM" match as well as the lower-case forms.
    /// </summary>
    private static readonly HashSet<string> TranscriptFillerWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "um", "umm", "uh", "uhh", "uhm", "erm", "er", "ah", "hmm", "mm", "mhm",
    };

    private static readonly string[] TransitionDirectionChips = ["→", "←", "↓", "↑"];
    private static readonly string[] TransitionEasingChips = ["Linear", "Out", "In-out", "In"];

    /// <summary>
    /// The last two entries are in 100-nanosecond units: 8,000,000 is 0.8 s and 12,000,000 is 1.2
    /// s.
    /// </summary>
    private static readonly long[] StudioTransitionMenuDurations =
        [MinimumCinematicZoomHold100Nanoseconds, MediaPlaybackClockMaximumDrift100Nanoseconds, 8000000, 12000000];

    private static readonly (string Label, double Size)[] StudioWebcamSizes =
        [("Small", 0.2), ("Medium", 0.3), ("Large", 0.42)];
    private static readonly string[] StudioWebcamCornerNames =
        ["Bottom right", "Bottom left", "Top right", "Top left"];
    private static readonly string[] StudioWebcamShapeNames =
        ["Circle", "Rounded square", "Wide 16:9"];

    /// <summary>
    /// TimeSpan ticks are 100 ns, so 500 ms is 5,000,000.
    /// </summary>
    private static readonly long StudioZoomMinimumRoom100Nanoseconds = TimeSpan.FromMilliseconds(500).Ticks;

    private static readonly StudioZoomAreaPart[] StudioZoomAreaCorners =
    [
        StudioZoomAreaPart.TopLeft,
        StudioZoomAreaPart.TopRight,
        StudioZoomAreaPart.BottomRight,
        StudioZoomAreaPart.BottomLeft,
    ];
}
