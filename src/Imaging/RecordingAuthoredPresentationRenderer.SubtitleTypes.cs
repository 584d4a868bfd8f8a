/*
 * Declares immutable subtitle records for style settings, word positions and lines, which the
 * partial SubtitleLayout record combines.
 */
using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Imaging;

internal static partial class RecordingAuthoredPresentationRenderer {
    /// <summary>
    /// BoxStyle, HighlightMode and Motion are kept as plain strings rather than enums.
    /// </summary>
    private sealed record SubtitleStyle(SKTypeface Typeface, bool Embolden, float FontSize, SKColor Text, SKColor Outline, float OutlineWidth, bool Shadow, SKColor Box, string BoxStyle, string HighlightMode, SKColor HighlightColor, bool LeftAligned, string Motion);

    /// <summary>
    /// As a readonly record struct, each word layout is copied and compared by value.
    /// </summary>
    private readonly record struct SubtitleWordLayout(string Text, float X, float Width, int TimingIndex);

    /// <summary>
    /// Holds a growable List while a line is being built; SubtitleLine keeps a fixed array instead.
    /// </summary>
    private sealed record SubtitleLineBuild(List<SubtitleWordLayout> Words, float Width);
    private sealed record SubtitleLine(SubtitleWordLayout[] Words, float Width, float Left, float Baseline, SKRect BoxRect);

    private sealed partial record SubtitleLayout(SubtitleStyle Style, float FontSize, float Ascent, float Descent, SubtitleLine[] Lines, SKRect BoxRect, SKRect DirtyRect, IReadOnlyList<RecordingSubtitleWord> Timing);
}
