/*
 * Builds privacy-redaction boxes for a capture selection, one per text line whose bounds overlap
 * the selected area. Each box is the union of the line's overlapping words, or the line's own
 * bounds when it has no words. Each box is then padded within the image bounds by
 * SensitiveTextClassifier.Pad.
 */
using GaldaVio.Core;

namespace GaldaVio.Imaging.Redaction;

/// <summary>
/// Selects text boxes for privacy redaction.
/// </summary>
internal static class RedactionAreaSelector
{
    /// <summary>Returns text boxes that overlap an explicit capture selection.</summary>
    public static IReadOnlyList<ImagePixelRect> SelectTextBoxes(
        CapturedTextAnalysis analysis,
        ImagePixelRect area,
        ImagePixelRect imageBounds,
        int padPixels)
    {
        ArgumentNullException.ThrowIfNull(analysis);

        List<ImagePixelRect> boxes = [];
        // An empty selection returns an empty list without examining any lines.
        if (area.IsEmpty)
        {
            return boxes;
        }

        foreach (CapturedTextLine line in analysis.Lines)
        {
            if (!Intersects(line.Bounds, area))
            {
                continue;
            }

            // A line with words starts with no box, so only overlapping words contribute, and a
            // line whose words all miss the area adds nothing.
            ImagePixelRect? selected = line.Words.Count == 0
                ? line.Bounds
                : null;
            foreach (CapturedTextWord word in line.Words)
            {
                if (Intersects(word.Bounds, area))
                {
                    // The first overlapping word seeds the union, and later words widen it.
                    ImagePixelRect current = selected ?? word.Bounds;
                    selected = new ImagePixelRect(
                        Math.Min(current.Left, word.Bounds.Left),
                        Math.Min(current.Top, word.Bounds.Top),
                        Math.Max(current.Right, word.Bounds.Right),
                        Math.Max(current.Bottom, word.Bounds.Bottom));
                }
            }

            if (selected is { } value)
            {
                boxes.Add(SensitiveTextClassifier.Pad(value, imageBounds, padPixels));
            }
        }

        return boxes;
    }

    private static bool Intersects(ImagePixelRect left, ImagePixelRect right)
    {
        // The strict comparisons mean rectangles that only share an edge do not intersect: Right
        // 10 against Left 10 gives 10 < 10, which is false.
        return left.Left < right.Right && right.Left < left.Right
            && left.Top < right.Bottom && right.Top < left.Bottom;
    }
}
