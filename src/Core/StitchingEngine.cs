/*
 * Immutable records reporting one stitching step's outcome and a session's running state: frame
 * counts, output size, latest displacement and match difference, and the static edge rows and
 * columns.
 */
using System.Numerics;

namespace GaldaVio.Core;

/// <summary>
/// Optional match values default to null and edge counts to zero, so steps without matching can
/// leave them out.
/// </summary>
internal sealed record StitchStepResult(
    StitchStepKind Kind,
    string Message,
    int AcceptedFrames,
    int IgnoredFrames,
    int OutputWidth,
    int OutputHeight,
    int? DisplacementPixels = null,
    double? MatchDifference = null,
    int StaticHeaderRows = 0,
    int StaticFooterRows = 0,
    int StaticLeftColumns = 0,
    int StaticRightColumns = 0)
{
    public bool Appended => Kind == StitchStepKind.Appended;
}

internal sealed record StitchSessionSnapshot(
    int AcceptedFrames,
    int IgnoredFrames,
    int OutputWidth,
    int OutputHeight,
    int MemoryBudgetMegabytes,
    int MaximumDimension,
    int? LastDisplacementPixels = null,
    double? LastMatchDifference = null,
    int StaticHeaderRows = 0,
    int StaticFooterRows = 0,
    int StaticLeftColumns = 0,
    int StaticRightColumns = 0);
