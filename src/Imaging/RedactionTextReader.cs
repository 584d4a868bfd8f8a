using System.Diagnostics.CodeAnalysis;
using GaldaVio.Core;
using GaldaVio.Imaging.Redaction;
using GaldaVio.Windows;

namespace GaldaVio.Imaging;

/// <summary>Runs text recognition over a redaction session's still frame with both engines, Rapid OCR and Windows, and merges their results so that text found by both engines is kept only once.</summary>
[SuppressMessage(
  "Design",
  "CA1031",
  Justification = "Classifier failures are session-local and never claim prepared or partial state."
)]
internal static class RedactionTextReader
{
  /// <summary>
  /// Two boxes count as the same text when their intersection covers at least half of the smaller
  /// box.
  /// </summary>
  private const double SameBoxOverlap = .5;

  /// <summary>Runs both recognizers concurrently, Rapid OCR started first, and returns the Windows result followed by the Rapid OCR result.</summary>
  public static async Task<CapturedTextAnalysisResult[]> ReadAsync(
    BgraFrame frame,
    string languageTag,
    CancellationToken cancellation
  )
  {
    ArgumentNullException.ThrowIfNull(frame);
    // Rapid OCR starts on the thread pool before the Windows analyzer is called, so both engines
    // run at the same time.
    var rapid = Task.Run(() => RapidOcrPpOcrProvider.Analyze(frame, cancellation), cancellation);
    var windows = new WindowsCapturedTextAnalyzer().AnalyzeWithRecallAsync(
      frame,
      languageTag,
      cancellation
    );
    // The Windows result comes first in the array, so on cross-engine duplicates the later merge
    // keeps the Windows copy.
    return await Task.WhenAll([windows, rapid]).ConfigureAwait(false);
  }

  /// <summary>
  /// Runs the recognizer other than the primary one over the frame.
  /// </summary>
  public static Task<CapturedTextAnalysisResult> ReadOtherAsync(
    BgraFrame frame,
    bool primaryIsRapid,
    string languageTag,
    CancellationToken cancellation
  )
  {
    ArgumentNullException.ThrowIfNull(frame);
    return primaryIsRapid
      ? new WindowsCapturedTextAnalyzer().AnalyzeWithRecallAsync(frame, languageTag, cancellation)
      : Task.Run(() => RapidOcrPpOcrProvider.Analyze(frame, cancellation), cancellation);
  }

  /// <summary>Sensitive-text findings across every successful analysis, deduplicated across engines: a finding is dropped when a kept finding of the same kind already covers all of its boxes.</summary>
  public static List<SensitiveTextMatch> Classify(
    IEnumerable<CapturedTextAnalysisResult> results,
    ImagePixelRect imageBounds,
    int padPixels
  )
  {
    ArgumentNullException.ThrowIfNull(results);
    var kept = new List<SensitiveTextMatch>();
    foreach (var analysis in Succeeded(results))
      foreach (
        var match in SensitiveTextClassifier.Classify(analysis, imageBounds, padPixels)
      )
        if (
          match.Boxes.Count > 0
          && !kept.Any(other => other.Kind == match.Kind && Covers(other.Boxes, match.Boxes))
        )
          kept.Add(match);
    return kept;
  }

  /// <summary>Text lines an area selection picks across every successful analysis, a box being dropped when a kept box already overlaps it by at least half.</summary>
  public static List<ImagePixelRect> SelectTextBoxes(
    IEnumerable<CapturedTextAnalysisResult> results,
    ImagePixelRect area,
    ImagePixelRect imageBounds,
    int padPixels
  )
  {
    ArgumentNullException.ThrowIfNull(results);
    var kept = new List<ImagePixelRect>();
    foreach (var analysis in Succeeded(results))
      foreach (
        var box in RedactionAreaSelector.SelectTextBoxes(analysis, area, imageBounds, padPixels)
      )
        if (!kept.Any(other => Overlap(other, box) >= SameBoxOverlap))
          kept.Add(box);
    return kept;
  }

  /// <summary>Whether any engine produced a successful analysis.</summary>
  public static bool AnySucceeded(IEnumerable<CapturedTextAnalysisResult> results) =>
    Succeeded(results).Any();

  private static IEnumerable<CapturedTextAnalysis> Succeeded(
    IEnumerable<CapturedTextAnalysisResult> results
  ) =>
    results
      .Where(result =>
        result != null
        && result.Status == CapturedTextAnalysisStatus.Succeeded
        && result.Analysis != null
      )
      .Select(result => result.Analysis!);

  /// <summary>Whether the kept boxes cover every one of the candidate's.</summary>
  private static bool Covers(
    IReadOnlyList<ImagePixelRect> kept,
    IReadOnlyList<ImagePixelRect> boxes
  ) => boxes.All(box => kept.Any(other => Overlap(other, box) >= SameBoxOverlap));

  /// <summary>Intersection's share of the smaller box.</summary>
  private static double Overlap(ImagePixelRect a, ImagePixelRect b)
  {
    var width = Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left);
    var height = Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top);
    // Boxes that only touch, or are disjoint or empty, score 0. Checking for empty boxes also
    // keeps the division from being by zero.
    if (width <= 0 || height <= 0 || a.IsEmpty || b.IsEmpty)
      return 0;
    // The areas are computed as doubles so wide boxes don't overflow int. A 10x10 box inside a
    // 100x10 box scores 1.0.
    var smaller = Math.Min((double)a.Width * a.Height, (double)b.Width * b.Height);
    return (double)width * height / smaller;
  }
}
