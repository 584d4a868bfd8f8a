/*
 * Holds a fixed table of named background gradient presets, each with an angle, a list of stops
 * and an optional glow, plus a lookup that falls back to the first preset. It also defines
 * immutable records that carry text found in a captured image as lines and words with pixel
 * bounds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Numerics;

namespace GaldaVio.Core;

/// <summary>
/// In the preset table, the center and radius values lie between 0 and 1, and Rgb holds a 24-bit
/// value with alpha kept in its own byte.
/// </summary>
internal readonly record struct BackgroundGradientGlow(
    float CenterX,
    float CenterY,
    float Radius,
    uint Rgb,
    byte Alpha);

internal sealed record BackgroundGradientPreset(
    string Id,
    string Label,
    float AngleDegrees,
    IReadOnlyList<BackgroundGradientStop> Stops,
    BackgroundGradientGlow? Glow = null);

internal static class BackgroundGradientPresets
{
    /// <summary>
    /// Find rejects ids longer than this before any search, so they resolve to Default.
    /// </summary>
    public const int MaximumIdLength = 64;

    public static IReadOnlyList<BackgroundGradientPreset> All { get; } =
    [
        new("aurora", "Aurora", 135,
            [new(0.0f, 0x0F2027), new(0.5f, 0x2C5364), new(1.0f, 0x2BC0A4)],
            new(0.80f, 0.15f, 0.70f, 0x7CFFCB, 70)),
        new("sunset", "Sunset", 150,
            [new(0.0f, 0xFF512F), new(0.55f, 0xDD2476), new(1.0f, 0x4B1D6B)],
            new(0.20f, 0.10f, 0.60f, 0xFFD27A, 80)),
        new("ocean", "Ocean", 160,
            [new(0.0f, 0x00C6FF), new(1.0f, 0x0047AB)]),
        new("mint", "Mint", 135,
            [new(0.0f, 0xD4FC79), new(1.0f, 0x2EC4B6)]),
        new("grape", "Grape", 135,
            [new(0.0f, 0x7F00FF), new(1.0f, 0xE100FF)],
            new(0.85f, 0.90f, 0.60f, 0x2A004F, 90)),
        new("peach", "Peach", 120,
            [new(0.0f, 0xFFECD2), new(1.0f, 0xFCB69F)]),
        new("midnight", "Midnight", 170,
            [new(0.0f, 0x0B1026), new(0.6f, 0x1B2A5E), new(1.0f, 0x3A2A78)],
            new(0.50f, 0.00f, 0.80f, 0x5B6CFF, 55)),
        new("slate", "Slate", 145,
            [new(0.0f, 0x2B3340), new(1.0f, 0x596677)]),
        new("candy", "Candy", 125,
            [new(0.0f, 0xFF9A9E), new(0.5f, 0xFAD0C4), new(1.0f, 0xA18CD1)]),
        new("mono", "Mono", 180,
            [new(0.0f, 0x3A3A3A), new(1.0f, 0x0A0A0A)])
    ];

    public static BackgroundGradientPreset Default => All[0];

    /// <summary>
    /// Null, empty or over-long ids and ids with no case-insensitive match all yield Default, so
    /// callers never get null; for example "OCEAN" returns the ocean preset and "none" returns
    /// aurora.
    /// </summary>
    public static BackgroundGradientPreset Find(string? id) =>
        id is { Length: > 0 and <= MaximumIdLength }
            ? All.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase)) ?? Default
            : Default;
}

internal sealed record CapturedTextWord(string Text, ImagePixelRect Bounds);

internal sealed record CapturedTextLine(string Text, ImagePixelRect Bounds, IReadOnlyList<CapturedTextWord> Words);

internal sealed record CapturedTextAnalysis(
    string Provider,
    string RecognizerLanguage,
    double? TextAngleDegrees,
    IReadOnlyList<CapturedTextLine> Lines)
{
    /// <summary>
    /// Recomputed on each access by summing every line's word list; an analysis with no lines gives
    /// zero.
    /// </summary>
    public int WordCount => Lines.Sum(line => line.Words.Count);
}
