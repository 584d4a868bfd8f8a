using System;
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// Retained audio completion failure observed by the recorder.
/// </summary>
/// <param name="Kind">Result kind carried by <see cref="RecordingAudioStartupException" />.</param>
/// <param name="Message">Human-readable cause that must not become a success status.</param>
/// <param name="DetailCode">Stable detail diagnostic code.</param>
internal readonly record struct RecordingAudioFailure(
    CaptureResultKind Kind,
    string Message,
    string DetailCode);

/// <summary>
/// Typed native audio-completion failure carrying a <see cref="CaptureResultKind" /> classification.
/// </summary>
/// <param name="kind">Result kind that must not be collapsed to Success.</param>
/// <param name="message">Human-readable native failure cause.</param>
/// <param name="detailCode">Stable status category for structured diagnostics.</param>
/// <param name="innerException">Original native exception when available.</param>
internal sealed class RecordingAudioStartupException(
    CaptureResultKind kind,
    string message,
    string detailCode,
    Exception? innerException = null) : Exception(message, innerException)
{
    /// <summary>Result kind of the failure.</summary>
    public CaptureResultKind Kind { get; } = kind;

    /// <summary>Native failure category.</summary>
    public string DetailCode { get; } = detailCode;
}
