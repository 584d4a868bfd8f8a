/*
 * Immutable records describe a stitched screen capture: overall physical bounds, scale and DPI,
 * expected raw pixel size and a resample flag, with optional per-device pieces. A separate record
 * pairs source and session scale and DPI with sizes before and after normalization.
 */
using System.Collections.Generic;
using GaldaVio.Core;

namespace GaldaVio.Imaging;

internal readonly record struct StitchCapturePlan(
    DesktopPhysicalRect CaptureBounds,
    string SourceCaptureScaleMetadata,
    double SourceScale,
    double SourceDpiX,
    double SourceDpiY,
    int ExpectedRawWidth,
    int ExpectedRawHeight,
    bool RequiresResample,
    IReadOnlyList<StitchCapturePiece>? Pieces = null);

/// <summary>
/// Each piece maps one device's desktop-physical source rectangle onto a rectangle in the frame,
/// and keeps both SourceBounds and InitialSourceBounds.
/// </summary>
internal sealed record StitchCapturePiece(
    string DeviceName,
    DesktopPhysicalRect SourceBounds,
    FramePixelRect TargetFrameBounds,
    double SourceDpiX,
    double SourceDpiY,
    double SourceScale,
    DisplayRotation SourceRotation,
    DesktopPhysicalRect InitialSourceBounds);

internal readonly record struct StitchNormalizationObservation(
    string Mode,
    double SourceScale,
    double SessionScale,
    double SourceDpiX,
    double SourceDpiY,
    double SessionDpiX,
    double SessionDpiY,
    int SourceWidth,
    int SourceHeight,
    int NormalizedWidth,
    int NormalizedHeight);
