/*
 * Contracts for writing recordings, and enums for the recording editor. An encoder backend lists
 * capabilities and opens sessions for a path and frame size. A session takes video frames as CPU
 * byte arrays or Direct3D 11 textures, plus audio chunks, then finalizes the file. The remaining
 * enums name editor selections, tools, HUD placement, theme roles and timeline actions.
 */
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// A span cannot be stored past the call, so a sink that keeps pixels must copy them.
/// </summary>
internal delegate void RecordingCameraFrameSink(ReadOnlySpan<byte> pixels, RecordingCameraFrameInfo info, long systemTime100Nanoseconds);

internal interface IRecordingEncoderBackend
{
    string Id { get; }

    IReadOnlyList<RecordingEncoderCapability> Capabilities { get; }

    /// <summary>
    /// audioFormat defaults to null, so a caller that omits it passes no audio format.
    /// </summary>
    IRecordingEncoderSession CreateSession(string path, int width, int height, RecordingEncoderSettings settings, RecordingAudioOutputFormat? audioFormat = null);
}

internal interface IRecordingEncoderSession : IDisposable
{
    RecordingEncoderSettings Settings { get; }

    RecordingEncoderCapability Capability { get; }

    bool HardwareTransformsPermitted { get; }

    /// <summary>
    /// Tells callers whether the texture overload of WriteFrame may be used; the byte-array
    /// overload has no such flag.
    /// </summary>
    bool SupportsD3D11TextureSubmission { get; }

    /// <summary>
    /// In the 100-nanosecond units the parameter names give, a 30 fps stream advances 333,333 per
    /// frame.
    /// </summary>
    void WriteFrame(byte[] bgraPixels, long sampleTime100Ns, long sampleDuration100Ns);

    void WriteFrame(Vortice.Direct3D11.ID3D11Texture2D bgraTexture, long sampleTime100Ns, long sampleDuration100Ns);

    void WriteAudio(RecordingAudioChunk chunk);

    void FinalizeFile();
}

/// <summary>
/// Has the session's byte-array WriteFrame, WriteAudio and FinalizeFile, without its settings,
/// capability or texture input.
/// </summary>
internal interface IRecordingVideoFrameWriter : IDisposable
{
    void WriteFrame(byte[] bgraPixels, long sampleTime100Ns, long sampleDuration100Ns);

    void WriteAudio(RecordingAudioChunk chunk);

    void FinalizeFile();
}

internal enum RecordingEditorSelectionKind
{
    Zoom,
    Transition,
    Intro,
    RegionEffect,
    VideoClip,
    ShortcutBadge,
    Caption
}

internal enum RecordingEditorToolMode
{
    Select,
    Zoom,
    Caption,
    Transition,
    Draw,
    Highlight,
    Blur
}

internal enum RecordingHudPlacementSide
{
    Above,
    Below,
    Left,
    Right,
    SafeInset
}

internal enum RecordingThemeRole
{
    ShellTop,
    ShellBottom,
    PanelTop,
    PanelBottom,
    CanvasTop,
    CanvasBottom,
    Button,
    ButtonHover,
    ButtonActive,
    Card,
    Input,
    Badge,
    Accent,
    AccentHover,
    CheckerLight,
    CheckerDark,
    Texture,
    Text,
    MutedText,
    AccentText,
    AccentIndicator,
    TextDisabled
}

internal enum RecordingTimelineCutTargetKind
{
    None,
    VideoClip,
    Zoom,
    RegionEffect,
    Shortcut,
    Caption
}

internal enum RecordingTimelinePartLane
{
    Audio,
    Webcam
}

internal enum RecordingTimelineRangeEdge
{
    Start,
    End,
    Move
}

internal enum RecordingTimelineTrackAction
{
    Audio,
    Webcam,
    ZoomSettings,
    Captions,
    Shortcuts
}

internal enum RecordingTimelineZoomSuggestionAction
{
    Add,
    AddAll,
    Dismiss
}
