namespace GaldaVio.Core;

/// <summary>
/// One named look for the burned-in captions of a recording: the ready-made subtitle styling
/// with which an author solves one design instead of composing many.
/// </summary>
/// <remarks>
/// <para>
/// Colours are packed 8 bits per channel with alpha in the most significant byte. A zero alpha
/// means fully transparent: the outline, box and highlight are each optional, and the preset says
/// so by answering zero rather than by a flag that could fall out of step with the colour.
/// </para>
/// </remarks>
internal sealed record RecordingSubtitleStylePreset(
    string Id,
    string Label,
    string Description,
    uint TextBgra,
    uint OutlineBgra,
    float OutlineWidth,
    bool Shadow,
    uint BoxBgra,
    string BoxStyle,
    bool Bold,
    float SizeScale,
    string HighlightMode,
    uint HighlightBgra,
    bool LeftAligned,
    string Motion);

/// <summary>
/// The ready-made caption looks, and the one they fall back to when an id does not name a look
/// the build has. Resolution never returns null and never throws: an old config or a typo must
/// reach a working style, not an empty string or an exception in a start-recording path.
/// </summary>
internal static class RecordingSubtitleStylePresets
{
    /// <summary>Caption box styles.</summary>
    public const string BoxNone = "none";
    /// <summary>
    /// A line box sits behind each caption line; Boxed uses it.
    /// </summary>
    public const string BoxLine = "line";
    /// <summary>
    /// A block box is one panel behind the whole cue; Lower third uses it.
    /// </summary>
    public const string BoxBlock = "block";

    /// <summary>How cues enter and leave.</summary>
    public const string MotionFade = "fade";
    /// <summary>
    /// Pop-in words is the only preset that uses this motion, paired with its "pop" highlight mode.
    /// </summary>
    public const string MotionPopWords = "pop-words";

    /// <summary>
    /// The known looks in the order the picker lists them. The first entry is the fallback, so
    /// it must always be a look that renders plainly: a white caption with a soft shadow is the
    /// safest thing to put on any footage.
    /// </summary>
    public static IReadOnlyList<RecordingSubtitleStylePreset> All { get; } = new[]
    {
        new RecordingSubtitleStylePreset(
            Id: CleanId,
            Label: "Clean",
            Description: "White text with a soft shadow",
            TextBgra: 0xFFFFFFFFu, OutlineBgra: 0x00000000u, OutlineWidth: 0f, Shadow: true,
            BoxBgra: 0x00000000u, BoxStyle: BoxNone, Bold: false, SizeScale: 1f,
            HighlightMode: "off", HighlightBgra: 0xFFFFD42Cu, LeftAligned: false,
            Motion: MotionFade),
        new RecordingSubtitleStylePreset(
            Id: BoldOutlineId,
            Label: "Bold outline",
            Description: "Heavy white text with a black outline",
            TextBgra: 0xFFFFFFFFu, OutlineBgra: 0xFF000000u, OutlineWidth: 0.16f, Shadow: false,
            BoxBgra: 0x00000000u, BoxStyle: BoxNone, Bold: true, SizeScale: 1.08f,
            HighlightMode: "off", HighlightBgra: 0xFFFFD42Cu, LeftAligned: false,
            Motion: MotionFade),
        new RecordingSubtitleStylePreset(
            Id: KaraokeId,
            Label: "Karaoke",
            Description: "The spoken word lights up",
            TextBgra: 0xFFFFFFFFu, OutlineBgra: 0xE6000000u, OutlineWidth: 0.13f, Shadow: false,
            BoxBgra: 0x00000000u, BoxStyle: BoxNone, Bold: true, SizeScale: 1.04f,
            HighlightMode: "color", HighlightBgra: 0xFFFFD42Cu, LeftAligned: false,
            Motion: MotionFade),
        new RecordingSubtitleStylePreset(
            Id: BoxedId,
            Label: "Boxed",
            Description: "Broadcast style box behind each line",
            TextBgra: 0xFFFFFFFFu, OutlineBgra: 0x00000000u, OutlineWidth: 0f, Shadow: false,
            BoxBgra: 0xC8101014u, BoxStyle: BoxLine, Bold: false, SizeScale: 0.96f,
            HighlightMode: "off", HighlightBgra: 0xFFFFD42Cu, LeftAligned: false,
            Motion: MotionFade),
        new RecordingSubtitleStylePreset(
            Id: LowerThirdId,
            Label: "Lower third",
            Description: "Left-aligned text in a rounded panel",
            TextBgra: 0xFFFFFFFFu, OutlineBgra: 0x00000000u, OutlineWidth: 0f, Shadow: false,
            BoxBgra: 0xD81E1A16u, BoxStyle: BoxBlock, Bold: false, SizeScale: 0.92f,
            HighlightMode: "off", HighlightBgra: 0xFFFFD42Cu, LeftAligned: true,
            Motion: MotionFade),
        new RecordingSubtitleStylePreset(
            Id: PopInId,
            Label: "Pop-in words",
            Description: "Words pop in as they are spoken",
            TextBgra: 0xFFFFFFFFu, OutlineBgra: 0xF0000000u, OutlineWidth: 0.14f, Shadow: false,
            BoxBgra: 0x00000000u, BoxStyle: BoxNone, Bold: true, SizeScale: 1.1f,
            HighlightMode: "pop", HighlightBgra: 0xFFFFD42Cu, LeftAligned: false,
            Motion: MotionPopWords),
        new RecordingSubtitleStylePreset(
            Id: MinimalId,
            Label: "Minimal",
            Description: "Small light text, no box",
            TextBgra: 0xF2FFFFFFu, OutlineBgra: 0x00000000u, OutlineWidth: 0f, Shadow: true,
            BoxBgra: 0x00000000u, BoxStyle: BoxNone, Bold: false, SizeScale: 0.82f,
            HighlightMode: "off", HighlightBgra: 0xFFFFD42Cu, LeftAligned: false,
            Motion: MotionFade)
    };

    /// <summary>
    /// These ids are what Resolve matches against and what a saved setting holds, so renaming one
    /// sends an older value to the fallback look.
    /// </summary>
    public const string CleanId = "clean";
    public const string BoldOutlineId = "bold-outline";
    public const string KaraokeId = "karaoke";
    public const string BoxedId = "boxed";
    public const string LowerThirdId = "lower-third";
    public const string PopInId = "pop-in";
    public const string MinimalId = "minimal";

    /// <summary>
    /// Resolves a look by id, case-insensitively. An unknown or missing id resolves to the
    /// <see cref="All">default</see> look rather than to <c>null</c>: every caller wants a usable
    /// style and none of them wants to special-case a typo.
    /// </summary>
    public static RecordingSubtitleStylePreset Resolve(string? id)
    {
        // An id of null matches no preset, since every preset has a non-null id, and so reaches
        // the fallback. The ordinal ignore-case compare makes "Karaoke" and "KARAOKE" resolve to
        // the same look.
        RecordingSubtitleStylePreset? match = All.FirstOrDefault(
            preset => string.Equals(preset.Id, id, StringComparison.OrdinalIgnoreCase));
        // All[0] is the Clean look; moving another entry to the front changes what every unknown
        // id renders as.
        return match ?? All[0];
    }
}
