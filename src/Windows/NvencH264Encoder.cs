/*
 * Wraps a native hardware encoder session reached through a table of function pointers and feeds
 * it frames through a ring of Depth slots. The static factories check the environment switches,
 * the codec settings and, for device sessions, the adapter vendor before calling Open. A GPU
 * session's EncodeTexture and RepeatLast copy a frame into the next slot's texture and then call
 * Submit. Two counters, _submitted and _collected, govern the ring: a slot is filled again only
 * after the frame in it has been collected. Finished frames come back from those calls, from
 * CollectWhenFull and from Flush, and Check turns native failures into NvencException.
 */
using GaldaVio.Core;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

using Vortice.Mathematics;
namespace GaldaVio.Windows;

/// <summary>
/// A hardware H.264 / AV1 encoder for recording, driven through the raw
/// NVENC function table of <c>nvEncodeAPI64.dll</c>.
///
/// A session opened on a caller-supplied Direct3D 11 NVIDIA device takes
/// captured textures: each frame is copied into one of the input textures
/// the encoder owns. A session opened without a device takes CPU frames.
/// </summary>
internal sealed partial class NvencH264Encoder : IDisposable
{
    /// <summary>
    /// These version tags, sizes and offsets are passed to the native structures and the function
    /// table, or used to address them, so they must match the layout the loaded library expects;
    /// none can be changed on its own.
    /// </summary>
    private const uint ApiVersion = 16777228u;
    private const uint FunctionListVer = 1895956492u;
    private const uint OpenSessionVer = 1895890956u;
    private const uint PresetConfigVer = 4043571212u;
    private const uint ConfigVer = 4043833356u;
    private const uint InitializeVer = 4043702284u;
    private const uint CreateInputVer = 1895890956u;
    private const uint CreateBitstreamVer = 1895890956u;
    private const uint LockInputVer = 1895890956u;
    private const uint PicParamsVer = 4043702284u;
    private const uint LockBitstreamVer = 4043374604u;
    private const uint SequencePayloadVer = 1895890956u;
    private const int SizeFunctionList = 2552;
    private const int FnOpenEncodeSessionEx = 240;
    private const int FnGetEncodePresetConfigEx = 320;
    private const int FnInitializeEncoder = 96;
    private const int FnCreateInputBuffer = 104;
    private const int FnDestroyInputBuffer = 112;
    private const int FnCreateBitstreamBuffer = 120;
    private const int FnDestroyBitstreamBuffer = 128;
    private const int FnEncodePicture = 136;
    private const int FnLockBitstream = 144;
    private const int FnUnlockBitstream = 152;
    private const int FnLockInputBuffer = 160;
    private const int FnUnlockInputBuffer = 168;
    private const int FnGetSequenceParams = 184;
    private const int FnDestroyEncoder = 224;
    private const int FnMapInputResource = 208;
    private const int FnUnmapInputResource = 216;
    private const int FnRegisterResource = 248;
    private const int FnUnregisterResource = 256;
    private const uint RegisterResourceVer = 1896087564u;
    private const uint MapInputResourceVer = 1896087564u;
    private const int SizeRegisterResource = 1536;
    private const int RegResourceType = 4;
    private const int RegWidth = 8;
    private const int RegHeight = 12;
    private const int RegResource = 24;
    private const int RegRegistered = 32;
    private const int RegBufferFormat = 40;
    private const int RegBufferUsage = 44;
    private const int SizeMapInputResource = 1544;
    private const int MapRegistered = 16;
    private const int MapMapped = 24;
    private const int MapBufferFormat = 32;
    private const uint BufferFormatArgb = 16777216u;
    private const int SizeOpenSession = 1552;
    private const int SizePresetConfig = 5128;
    private const int PresetConfigOffset = 8;
    private const int SizeConfig = 3584;
    private const int ConfigProfileGuid = 4;
    private const int ConfigGopLength = 20;
    private const int ConfigFrameIntervalP = 24;
    private const int RcMode = 44;
    private const int RcAverageBitRate = 60;
    private const int RcMaxBitRate = 64;
    private const int RcVbvBufferSize = 68;
    private const int RcVbvInitialDelay = 72;
    private const int RcFlagsByte = 76;
    private const int RcMinQp = 80;
    private const int RcMultiPass = 140;
    private const int H264RepeatSpsPpsByte = 169;
    private const int H264IdrPeriod = 176;
    private const int H264ChromaFormatIdc = 360;
    private const int VuiSignalTypePresent = 248;
    private const int VuiVideoFormat = 252;
    private const int VuiFullRange = 256;
    private const int VuiColourDescriptionPresent = 260;
    private const int VuiColourPrimaries = 264;
    private const int VuiTransfer = 268;
    private const int VuiColourMatrix = 272;
    private const int Av1FlagsByte = 184;
    private const int Av1IdrPeriod = 188;
    private const int Av1ColourPrimaries = 236;
    private const int Av1Transfer = 240;
    private const int Av1ColourMatrix = 244;
    private const int Av1ColourRange = 248;
    private const int FnGetEncodeGuidCount = 16;
    private const int FnGetEncodeGuids = 40;
    private const int SizeInitialize = 1808;
    private const int InitEncodeGuid = 4;
    private const int InitPresetGuid = 20;
    private const int InitWidth = 36;
    private const int InitHeight = 40;
    private const int InitDarWidth = 44;
    private const int InitDarHeight = 48;
    private const int InitFrameRateNum = 52;
    private const int InitFrameRateDen = 56;
    private const int InitEnablePtd = 64;
    private const int InitEncodeConfig = 88;
    private const int InitMaxWidth = 96;
    private const int InitMaxHeight = 100;
    private const int InitTuningInfo = 136;
    private const int SizeCreateBuffer = 776;
    private const int CreateInputWidth = 4;
    private const int CreateInputHeight = 8;
    private const int CreateInputFormat = 16;
    private const int CreateInputBuffer = 24;
    private const int CreateBitstreamBuffer = 16;
    private const int SizeLockInput = 1544;
    private const int LockInputBuffer = 8;
    private const int LockInputData = 16;
    private const int LockInputPitch = 24;
    private const int SizePicParams = 3360;
    private const int PicInputWidth = 4;
    private const int PicInputHeight = 8;
    private const int PicInputPitch = 12;
    private const int PicFlags = 16;
    private const int PicFrameIdx = 20;
    private const int PicTimeStamp = 24;
    private const int PicDuration = 32;
    private const int PicInputBuffer = 40;
    private const int PicOutputBitstream = 48;
    private const int PicBufferFormat = 64;
    private const int PicPictureStruct = 68;
    private const int SizeLockBitstream = 1552;
    private const int LockBitsOutput = 8;
    private const int LockBitsSize = 36;
    private const int LockBitsData = 56;
    private const int LockBitsPictureType = 64;
    private const int SizeSequencePayload = 1544;
    private const int SeqInBufferSize = 4;
    private const int SeqBuffer = 16;
    private const int SeqOutSize = 24;
    private const uint BufferFormatNv12 = 1u;
    private const uint RcVbr = 1u;
    private const uint RcCbr = 2u;
    private const uint TuningHighQuality = 1u;
    private const uint PicStructFrame = 1u;
    private const uint PicTypeIdr = 3u;
    private const uint DeviceDirectX = 0u;
    private const uint PicFlagEos = 8u;
    private const uint NvidiaVendorId = 4318u;
    /// <summary>
    /// Number of slots in the ring, so it is also the most frames that can be in flight at once;
    /// with 4, the fifth submit first collects one frame so that slot 4 % 4 = 0 can be filled
    /// again.
    /// </summary>
    private const int Depth = 4;

    /// <summary>
    /// Off by default; GALDAVIO_NVENC=1 turns the CPU-frame sessions on.
    /// </summary>
    internal static bool Enabled { get; set; }
        = Environment.GetEnvironmentVariable("GALDAVIO_NVENC") == "1";

    /// <summary>
    /// Whether sessions on the capture device are allowed. On by default;
    /// GALDAVIO_NVENC_GPU=0 turns them off.
    /// </summary>
    internal static bool GpuEnabled { get; set; }
        = Environment.GetEnvironmentVariable("GALDAVIO_NVENC_GPU") != "0";

    /// <summary>The H.264 codec GUID.</summary>
    private static readonly Guid CodecH264 = new("6bc82762-4e63-4ca4-aa85-1e50f321f6bf");

    /// <summary>The AV1 codec GUID.</summary>
    private static readonly Guid CodecAv1 = new("0a352289-0aa7-4759-862d-5d15cd16d254");

    /// <summary>AV1 Main profile.</summary>
    private static readonly Guid ProfileAv1Main = new("5f2a39f5-f14e-4f95-9a9e-b76d568fcf97");

    /// <summary>H.264 High profile.</summary>
    private static readonly Guid ProfileH264High = new("e7cbc309-4f7a-4b89-af2a-d537c92be310");

    /// <summary>Preset P5.</summary>
    private static readonly Guid PresetP5 = new("21c6e6b4-297a-4cba-998f-b6cbde72ade3");

    /// <summary>Whether the driver offers an AV1 encoder, probed once.</summary>
    private static readonly Lazy<bool> Av1Encoder = new(ProbeAv1);

    /// <summary>
    /// Preset and Tuning are fixed properties, so every session uses preset P5 with high-quality
    /// tuning whatever the settings say.
    /// </summary>
    private static Guid Preset => PresetP5;

    /// <summary>High-quality tuning.</summary>
    private static uint Tuning => TuningHighQuality;

    /// <summary>
    /// Function reads entries through _functions, so the library handle and the table must stay
    /// valid for as long as the session lives.
    /// </summary>
    private readonly nint _library;
    private readonly unsafe byte* _functions;
    private readonly Vortice.Direct3D11.ID3D11Device _device;
    private readonly bool _ownsDevice;
    /// <summary>
    /// Set when the session takes textures; EncodeTexture throws and RepeatLast returns nothing
    /// when it is false.
    /// </summary>
    private readonly bool _gpu;
    private readonly nint _encoder;
    private readonly Slot[] _slots;
    private readonly int _width;
    private readonly int _height;
    private uint _frameIndex;
    /// <summary>
    /// _submitted counts frames handed to the encoder and _collected counts frames taken back;
    /// their difference is the number in flight, from 0 to Depth, and _submitted % Depth picks the
    /// next slot.
    /// </summary>
    private int _submitted;
    private int _collected;
    private bool _disposed;

    /// <summary>
    /// One ring entry, holding the input surface or texture, the output bitstream and the timing of
    /// the frame last placed in it.
    /// </summary>
    private sealed class Slot
    {
        /// <summary>CPU input surface.</summary>
        public nint Input;
        public nint Bitstream;
        /// <summary>GPU input texture when registered, else null.</summary>
        public Vortice.Direct3D11.ID3D11Texture2D? Texture;
        /// <summary>Live registered/mapped input handle.</summary>
        public nint Mapped;
        /// <summary>
        /// Copied from the caller's time100Ns and duration100Ns each time the slot is filled,
        /// before Submit runs.
        /// </summary>
        public long Time;
        public long Duration;
    }

    /// <summary>
    /// Only stores an encoder and buffers that are already open; no native call happens here.
    /// </summary>
    private unsafe NvencH264Encoder(
        nint library,
        byte* functions,
        Vortice.Direct3D11.ID3D11Device device,
        bool ownsDevice,
        bool gpu,
        nint encoder,
        Slot[] slots,
        int width,
        int height,
        byte[]? sequenceHeader,
        int bitrate,
        RecordingVideoCodec codec)
    {
        Codec = codec;
        _library = library;
        _functions = functions;
        _device = device;
        _ownsDevice = ownsDevice;
        _gpu = gpu;
        _encoder = encoder;
        _slots = slots;
        _width = width;
        _height = height;
        SequenceHeader = sequenceHeader;
        Bitrate = bitrate;
    }

    /// <summary>
    /// Whether this session encodes straight off GPU textures rather than
    /// taking CPU frames.
    /// </summary>
    public bool TakesTextures => _gpu;

    public RecordingVideoCodec Codec { get; }

    /// <summary>
    /// Null when no header was passed in when the session was opened.
    /// </summary>
    public byte[]? SequenceHeader { get; }

    public int Bitrate { get; }

    /// <summary>
    /// Opens a CPU-frame encoder, or returns null when it is disabled or the
    /// settings are not supported.
    /// </summary>
    public static NvencH264Encoder? TryCreate(int width, int height, RecordingEncoderSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // CPU-frame path: returns null unless Enabled (off by default) and Supports both pass, and
        // it always opens with variableBitrate false and no device.
        return !Enabled || !Supports(width, height, settings) ? null : Open(null, width, height, settings, variableBitrate: false);
    }

    /// <summary>
    /// AV1 sibling of <see cref="TryCreate"/>: null unless the caller
    /// requested AV1 and the driver supports it.
    /// </summary>
    public static NvencH264Encoder? TryCreateAv1ForFrames(int width, int height, RecordingEncoderSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Accepts only an AV1 request. Unlike TryCreate it is gated on SupportsAv1, which needs
        // GpuEnabled and the probed AV1 encoder, rather than on Enabled, and it opens with
        // variable bitrate.
        return settings.Codec == RecordingVideoCodec.Av1 && SupportsAv1 && Supports(width, height, settings)
            ? Open(null, width, height, settings, variableBitrate: true)
            : null;
    }

    /// <summary>
    /// Opens an encoder on the given Direct3D 11 device. A device that is not
    /// on an NVIDIA adapter is rejected, so the caller can take another path.
    /// </summary>
    public static NvencH264Encoder? TryCreateForDevice(Vortice.Direct3D11.ID3D11Device device, int width, int height, RecordingEncoderSettings settings, bool variableBitrate = false)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(settings);
        // The cheap checks come first, so the adapter is queried through IsNvidia only once the
        // switch and the settings pass.
        return !GpuEnabled || !Supports(width, height, settings) || !IsNvidia(device)
            ? null
            : Open(device, width, height, settings, variableBitrate);
    }

    /// <summary>
    /// Example: 1920x1080, 8-bit, 4:2:0 H.264 passes. A width of 1921 fails the even test and a
    /// height of 62 fails the 64 minimum. Any hardware preference other than SoftwareOnly is
    /// accepted.
    /// </summary>
    private static bool Supports(int width, int height, RecordingEncoderSettings settings) =>
        settings.Codec is RecordingVideoCodec.H264 or RecordingVideoCodec.Av1
        && settings.HardwareAccelerationPreference != RecordingHardwareAccelerationPreference.SoftwareOnly
        && settings.BitDepth == RecordingVideoBitDepth.EightBit
        && settings.ChromaSubsampling == RecordingChromaSubsampling.Yuv420
        && width >= 64 && height >= 64 && (width & 1) == 0 && (height & 1) == 0;

    /// <summary>
    /// Whether an AV1-capable encoder exists on this machine.
    /// </summary>
    public static bool SupportsAv1 => GpuEnabled && Av1Encoder.Value;

    /// <summary>
    /// Whether the device sits on an NVIDIA adapter.
    /// </summary>
    private static bool IsNvidia(Vortice.Direct3D11.ID3D11Device device)
    {
        // The using declarations release only the DXGI interfaces obtained here; the device passed
        // in is left alone.
        using var dxgiDevice = device.QueryInterface<Vortice.DXGI.IDXGIDevice>();
        using var adapter = dxgiDevice.GetAdapter();
        return adapter.Description.VendorId == NvidiaVendorId;
    }

    /// <summary>
    /// Encodes one captured texture: the crop region is copied into the next
    /// input texture, and any padding is filled from the last content column
    /// and row.
    /// </summary>
    public IReadOnlyList<EncodedFrame> EncodeTexture(Vortice.Direct3D11.ID3D11DeviceContext context, Vortice.Direct3D11.ID3D11Texture2D source, int cropLeft, int cropTop, int contentWidth, int contentHeight, long time100Ns, long duration100Ns)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Only GPU sessions have slot textures to copy into, so a CPU session throws instead of
        // carrying on.
        if (!_gpu)
        {
            throw new InvalidOperationException("This encoder takes CPU frames.");
        }

        var finished = new List<EncodedFrame>(1);
        // When Depth frames are in flight, the oldest is collected before its slot is overwritten,
        // so a call returns at most one frame.
        if (_submitted - _collected >= Depth)
        {
            finished.Add(Collect());
        }

        // Example: _submitted 6 selects slot 2; with _collected at 2 there were 4 in flight, so
        // one frame was collected just above.
        var slot = _slots[_submitted % Depth];
        slot.Time = time100Ns;
        slot.Duration = duration100Ns;
        var texture = slot.Texture!;
        // right and bottom are exclusive ends of the crop. cropLeft 8 with contentWidth 1280
        // copies source columns 8 through 1287 into texture columns starting at 0.
        var right = cropLeft + contentWidth;
        var bottom = cropTop + contentHeight;
        context.CopySubresourceRegion(texture, 0, 0, 0, 0, source, 0, new Vortice.Mathematics.Box(cropLeft, cropTop, 0, right, bottom, 1));
        if (_width > contentWidth) // right pad: last content column
        {
            // A single column one pixel wide, the last content column, lands at x = contentWidth,
            // which is the first column past the content.
            context.CopySubresourceRegion(texture, 0, (uint)contentWidth, 0, 0, source, 0, new Vortice.Mathematics.Box(right - 1, cropTop, 0, right, bottom, 1));
        }
        if (_height > contentHeight) // bottom pad: last content row
        {
            // A single row one pixel high, the last content row, lands at y = contentHeight.
            context.CopySubresourceRegion(texture, 0, 0, (uint)contentHeight, 0, source, 0, new Vortice.Mathematics.Box(cropLeft, bottom - 1, 0, right, bottom, 1));
        }
        // Neither one-sided copy reaches the pixel at (contentWidth, contentHeight), so when both
        // pads exist it takes the last content pixel.
        if (_width > contentWidth && _height > contentHeight)
        {
            context.CopySubresourceRegion(texture, 0, (uint)contentWidth, (uint)contentHeight, 0, source, 0, new Vortice.Mathematics.Box(right - 1, bottom - 1, 0, right, bottom, 1));
        }

        // Submit is issued only after all copies into the slot texture have been queued on the
        // context.
        Submit(slot, time100Ns, duration100Ns);
        return finished;
    }

    /// <summary>
    /// Encodes the most recently submitted frame again, copying its input
    /// texture into the next slot.
    /// </summary>
    public IReadOnlyList<EncodedFrame> RepeatLast(Vortice.Direct3D11.ID3D11DeviceContext context, long time100Ns, long duration100Ns)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // There is nothing to repeat before the first submit, and CPU sessions have no textures,
        // so both cases return an empty list instead of throwing.
        if (!_gpu || _submitted == 0)
        {
            return Array.Empty<EncodedFrame>();
        }

        var finished = new List<EncodedFrame>(1);
        if (_submitted - _collected >= Depth)
        {
            finished.Add(Collect());
        }

        // The source is the slot of the previous submission; with _submitted 5, slot 0 is copied
        // into slot 1. Because Depth is 4, source and target are always different slots.
        var source = _slots[(_submitted - 1) % Depth];
        var slot = _slots[_submitted % Depth];
        slot.Time = time100Ns;
        slot.Duration = duration100Ns;
        // Copies the whole texture, so the padding filled for the earlier frame is carried over as
        // well.
        context.CopyResource(slot.Texture!, source.Texture!);
        Submit(slot, time100Ns, duration100Ns);
        return finished;
    }

    /// <summary>Collects the oldest frame only once the pipeline is full.</summary>
    public IReadOnlyList<EncodedFrame> CollectWhenFull()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Returns one frame only when exactly Depth frames are in flight, so a caller can keep the
        // ring moving without submitting.
        return _submitted - _collected < Depth ? Array.Empty<EncodedFrame>() : [Collect()];
    }

    /// <summary>Returns the frames still in flight.</summary>
    public IReadOnlyList<EncodedFrame> Flush()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var finished = new List<EncodedFrame>(Depth);
        // Collects until the two counters meet, so nothing is left in flight afterwards; an empty
        // ring gives an empty list.
        while (_collected < _submitted)
        {
            finished.Add(Collect());
        }

        return finished;
    }

    /// <summary>
    /// Walks the adapters from index 0 and returns a device on the first NVIDIA adapter where
    /// creation succeeds. It returns null once enumeration fails or runs out.
    /// </summary>
    private static Vortice.Direct3D11.ID3D11Device? CreateNvidiaDevice()
    {
        using var factory = Vortice.DXGI.DXGI.CreateDXGIFactory1<Vortice.DXGI.IDXGIFactory1>();
        for (uint index = 0; ; index++)
        {
            Vortice.DXGI.IDXGIAdapter1? candidate = null;
            try
            {
                var found = factory.EnumAdapters1(index, out candidate);
                if (found.Failure || candidate is null)
                {
                    return null;
                }

                using var adapter = candidate;
                // The using variable now owns the adapter, and clearing candidate stops the
                // finally block from disposing it a second time.
                candidate = null;
                if (adapter.Description1.VendorId != NvidiaVendorId)
                {
                    continue;
                }

                // Passing an explicit adapter requires DriverType.Unknown. Feature level 11.1 is
                // tried before 11.0.
                var created = Vortice.Direct3D11.D3D11.D3D11CreateDevice(
                    adapter.NativePointer,
                    Vortice.Direct3D.DriverType.Unknown,
                    Vortice.Direct3D11.DeviceCreationFlags.None,
                    [FeatureLevel.Level_11_1, FeatureLevel.Level_11_0],
                    out var device,
                    out var context);
                // Only the device is returned, so the immediate context is released at once.
                context?.Dispose();
                if (created.Success && device is not null)
                {
                    return device;
                }

                // A failed creation moves on to the next adapter instead of ending the search.
                device?.Dispose();
            }
            finally
            {
                candidate?.Dispose();
            }
        }
    }

    /// <summary>
    /// Minimum QP for AV1 by quality preset.
    /// </summary>
    private static uint Av1MinQp(RecordingQualityPreset quality) => quality switch
    {
        RecordingQualityPreset.Balanced => 30,
        RecordingQualityPreset.Ultra => 10,
        _ => 14,
    };

    /// <summary>
    /// Reads the pointer-sized entry at the given byte offset from the start of the table. Nothing
    /// checks the offset, so it must be one that matches the native layout.
    /// </summary>
    private static unsafe nint Function(byte* functions, int offset) =>
        *(nint*)(functions + offset);

    /// <summary>
    /// Zero means success and any other value throws. For example, action "lock the bitstream" with
    /// status 8 gives "NVENC could not lock the bitstream (status 8)."
    /// </summary>
    private static void Check(int status, string action)
    {
        if (status != 0)
        {
            throw new NvencException($"NVENC could not {action} (status {status}).");
        }
    }

    /// <summary>
    /// The type is private, so code outside this class can catch it only as Exception.
    /// </summary>
    private sealed class NvencException(string message) : Exception(message);

    /// <summary>One encoded frame.</summary>
    /// <param name="Data">The encoded sample.</param>
    /// <param name="Keyframe">Whether it is an IDR frame.</param>
    /// <param name="Time100Ns">Presentation time.</param>
    /// <param name="Duration100Ns">Duration.</param>
    public readonly record struct EncodedFrame(
        byte[] Data,
        bool Keyframe,
        long Time100Ns,
        long Duration100Ns)
    {
    }
}
