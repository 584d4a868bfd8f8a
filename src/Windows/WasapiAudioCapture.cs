/*
 * Carries captured audio as event data: a format record giving rate, channels, sample width, block
 * alignment and encoding, and a packet pairing raw bytes with a device frame position, time
 * positions and silence and discontinuity flags.
 */
using System;
using System.Runtime.Versioning;
using System.Threading.Channels;

namespace GaldaVio.Windows;

internal sealed record WasapiAudioFormat(
    int SampleRate,
    int Channels,
    int BitsPerSample,
    int BlockAlign,
    string Encoding);

internal sealed class WasapiAudioPacket : EventArgs
{
    public WasapiAudioPacket(
        WasapiAudioSourceKind sourceKind,
        string deviceId,
        WasapiAudioFormat format,
        ulong devicePositionFrames,
        ulong position100Nanoseconds,
        ulong? qpcPosition100Nanoseconds,
        bool isSilent,
        bool hasDiscontinuity,
        ReadOnlyMemory<byte> data)
    {
        SourceKind = sourceKind;
        DeviceId = deviceId;
        Format = format;
        DevicePositionFrames = devicePositionFrames;
        Position100Nanoseconds = position100Nanoseconds;
        QpcPosition100Nanoseconds = qpcPosition100Nanoseconds;
        IsSilent = isSilent;
        HasDiscontinuity = hasDiscontinuity;
        Data = data;
    }

    public WasapiAudioSourceKind SourceKind { get; }
    public string DeviceId { get; }
    public WasapiAudioFormat Format { get; }
    public ulong DevicePositionFrames { get; }
    public ulong Position100Nanoseconds { get; }
    public ulong? QpcPosition100Nanoseconds { get; }
    public bool IsSilent { get; }
    public bool HasDiscontinuity { get; }
    public ReadOnlyMemory<byte> Data { get; }
    /// <summary>
    /// Counts whole frames only: 3840 bytes with a BlockAlign of 8 give 480, a trailing partial
    /// frame is dropped, and a BlockAlign of zero or less gives 0 instead of dividing by zero.
    /// </summary>
    public int FrameCount => Format.BlockAlign > 0 ? Data.Length / Format.BlockAlign : 0;
}
