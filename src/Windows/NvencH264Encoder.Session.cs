/*
 * Runs an NVENC H.264 or AV1 session through the driver's function table. Open loads the library,
 * opens a session on a Direct3D 11 device, configures rate control and builds a ring of Depth
 * slots. Each slot holds an input, either a registered texture or an NV12 buffer, plus a bitstream
 * buffer. Submit queues frames and Collect returns them in submission order; the counters
 * _submitted and _collected pick the slot at each end. Encode converts CPU BGRA to NV12 itself and
 * collects the oldest frame before a slot would be reused. ProbeAv1 asks a throw-away session for
 * AV1, and Release and Dispose undo everything in reverse order.
 */
using System.Runtime.InteropServices;
using GaldaVio.Core;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace GaldaVio.Windows;

/// <summary>
/// The NVENC session itself: opening and configuring the encoder, the input and bitstream slots,
/// submitting and collecting frames, the CPU-frame path and teardown. Struct fields are written at
/// the byte offsets declared with the other constants.
/// </summary>
internal sealed partial class NvencH264Encoder
{
    /// <summary>
    /// Loaded by name with NativeLibrary.TryLoad in Open and ProbeAv1, so CreateInstance, which
    /// binds to the same file, runs only after the load succeeded.
    /// </summary>
    private const string LibraryName = "nvEncodeAPI64.dll";
    /// <summary>
    /// Encode-picture status meaning the driver accepted the frame but has no output yet; Submit
    /// treats it as success and leaves the output to Collect.
    /// </summary>
    private const int StatusNeedMoreInput = 17;
    /// <summary>
    /// Key-frame interval in seconds; at 60 fps it gives a GOP and IDR period of 120 frames.
    /// </summary>
    private const int GopSeconds = 2;

    /// <summary>
    /// Fills the function table, whose first uint must already hold FunctionListVer. Returns 0 on
    /// success.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "NvEncodeAPICreateInstance")]
    private static extern unsafe int CreateInstance(byte* functionList);

    /// <summary>
    /// Loads the driver's encoder library and opens a session: on <paramref name="device"/> for
    /// texture input, else on a device of its own NVIDIA adapter for CPU frames. Null when there
    /// is no NVIDIA encoder; a session that fails half-way is torn down.
    /// </summary>
    private static unsafe NvencH264Encoder? Open(
        ID3D11Device? device,
        int width,
        int height,
        RecordingEncoderSettings settings,
        bool variableBitrate)
    {
        // A missing encoder library means there is no NVIDIA encoder; that case is reported as
        // null, not as an exception.
        if (!NativeLibrary.TryLoad(LibraryName, out var library)) return null;
        // Whether the device is created here decides two things: the slot kind (CPU-frame slots)
        // and who disposes the device.
        var ownsDevice = device is null;
        device ??= CreateNvidiaDevice();
        // No NVIDIA adapter was found, so the library loaded above is released before returning.
        if (device is null)
        {
            NativeLibrary.Free(library);
            return null;
        }

        // Zeroed native memory, because the driver reads the version and every unused field of the
        // table. On success it outlives Open and is freed in Dispose.
        var functions = (byte*)NativeMemory.AllocZeroed(SizeFunctionList);
        nint encoder = 0;
        // Filled one slot at a time, so a failure leaves later entries null, and Release skips
        // those.
        var slots = new Slot[Depth];
        try
        {
            *(uint*)functions = FunctionListVer;
            Check(CreateInstance(functions), "load its function table");
            encoder = OpenSession(functions, device);
            // Any codec other than AV1 falls back to H.264.
            var codec = settings.Codec == RecordingVideoCodec.Av1 ? RecordingVideoCodec.Av1 : RecordingVideoCodec.H264;
            var bitrate = Configure(functions, encoder, width, height, settings, codec, variableBitrate);
            var gpu = !ownsDevice;
            for (var index = 0; index < Depth; index++)
            {
                slots[index] = gpu
                    ? CreateTextureSlot(functions, encoder, device, width, height)
                    : CreateFrameSlot(functions, encoder, width, height);
            }

            // Only H.264 reads its SPS and PPS here; an AV1 session carries a null header.
            var sequenceHeader = codec == RecordingVideoCodec.H264 ? ReadSequenceHeader(functions, encoder) : null;
            return new NvencH264Encoder(library, functions, device, ownsDevice, gpu, encoder, slots, width, height, sequenceHeader, bitrate, codec);
        }
        catch (Exception exception) when (exception is NvencException or SharpGen.Runtime.SharpGenException or EntryPointNotFoundException)
        {
            // encoder is still 0 when the session never opened, and Release then only disposes
            // textures.
            Release(functions, encoder, slots);
            NativeMemory.Free(functions);
            // A device supplied by the caller is left alone; only a device created above is
            // disposed.
            if (ownsDevice) device.Dispose();
            NativeLibrary.Free(library);
            return null;
        }
    }

    private static unsafe nint OpenSession(byte* functions, ID3D11Device device)
    {
        // The parameters are built on the stack and zeroed, so every reserved field reads as zero.
        var parameters = stackalloc byte[SizeOpenSession];
        new Span<byte>(parameters, SizeOpenSession).Clear();
        *(uint*)parameters = OpenSessionVer;
        *(uint*)(parameters + 4) = DeviceDirectX;
        *(nint*)(parameters + 8) = device.NativePointer;
        *(uint*)(parameters + 24) = ApiVersion;
        nint encoder;
        // The driver writes the session handle through &encoder. Check throws on any nonzero
        // status, so an unset handle is never returned.
        var open = (delegate* unmanaged<byte*, nint*, int>)Function(functions, FnOpenEncodeSessionEx);
        Check(open(parameters, &encoder), "open an encode session");
        return encoder;
    }

    /// <summary>
    /// Starts from preset P5 with high-quality tuning, then sets the profile, a two-second GOP
    /// with no B-frames, the rate control and BT.709 signalling. Returns the bitrate used.
    /// </summary>
    private static unsafe int Configure(
        byte* functions,
        nint encoder,
        int width,
        int height,
        RecordingEncoderSettings settings,
        RecordingVideoCodec codec,
        bool variableBitrate)
    {
        var codecGuid = codec == RecordingVideoCodec.Av1 ? CodecAv1 : CodecH264;
        // Zeroed native blocks for the preset and initialise structs, freed in the finally however
        // the method exits.
        var preset = (byte*)NativeMemory.AllocZeroed(SizePresetConfig);
        var initialize = (byte*)NativeMemory.AllocZeroed(SizeInitialize);
        try
        {
            *(uint*)preset = PresetConfigVer;
            *(uint*)(preset + PresetConfigOffset) = ConfigVer;
            // The driver fills the preset, including its embedded configuration, for the chosen
            // preset and tuning. The configuration's own version is then written again before any
            // field is changed.
            var getPreset = (delegate* unmanaged<nint, Guid, Guid, uint, byte*, int>)Function(functions, FnGetEncodePresetConfigEx);
            Check(getPreset(encoder, codecGuid, Preset, Tuning, preset), "read its preset");
            var config = preset + PresetConfigOffset;
            *(uint*)config = ConfigVer;
            *(Guid*)(config + ConfigProfileGuid) = codec == RecordingVideoCodec.Av1 ? ProfileAv1Main : ProfileH264High;
            // Clamped to 1..240 fps. For example, 60 fps gives gop = 120, used both as GOP length
            // and as IDR period; a P-frame interval of 1 means no B-frames.
            var frameRate = Math.Clamp(settings.FrameRate, 1, 240);
            var gop = (uint)(frameRate * GopSeconds);
            *(uint*)(config + ConfigGopLength) = gop;
            *(int*)(config + ConfigFrameIntervalP) = 1;
            // Floored at 100,000 bps. VBR peaks at twice the average with a one-second VBV buffer.
            // For CBR at 8,000,000 bps and 60 fps, vbv = 8,000,000 / 60 * 2 = 266,666 bits,
            // written as both buffer size and initial delay.
            var bitrate = Math.Max(100_000, settings.VideoBitrate);
            *(uint*)(config + RcMode) = variableBitrate ? RcVbr : RcCbr;
            *(uint*)(config + RcAverageBitRate) = (uint)bitrate;
            *(uint*)(config + RcMaxBitRate) = (uint)(variableBitrate ? bitrate * 2 : bitrate);
            // One second of buffer for VBR, a frame's worth of smoothing for CBR.
            var vbv = (uint)(variableBitrate ? bitrate : Math.Max(bitrate / frameRate * 2, 1));
            *(uint*)(config + RcVbvBufferSize) = vbv;
            *(uint*)(config + RcVbvInitialDelay) = vbv;
            // Both branches signal colour primaries, transfer and matrix as 1 (BT.709) and limited
            // range (range 0), which matches what ConvertToNv12 produces. AV1 also writes the same
            // QP floor into all three fields of the QP triple, and H.264 signals 4:2:0 chroma.
            if (codec == RecordingVideoCodec.Av1)
            {
                // enableMinQP is the first bit of the rate-control flags; the QP floor keeps
                // flat screens from spending bits they do not need.
                *(config + RcFlagsByte) |= 1;
                var minQp = Av1MinQp(settings.QualityPreset);
                *(uint*)(config + RcMinQp) = minQp;
                *(uint*)(config + RcMinQp + 4) = minQp;
                *(uint*)(config + RcMinQp + 8) = minQp;
                *(config + Av1FlagsByte) |= 0x20; // repeatSeqHdr, so every key frame can start playback
                *(uint*)(config + Av1IdrPeriod) = gop;
                *(uint*)(config + Av1ColourPrimaries) = 1;
                *(uint*)(config + Av1Transfer) = 1;
                *(uint*)(config + Av1ColourMatrix) = 1;
                *(uint*)(config + Av1ColourRange) = 0;
            }
            else
            {
                // repeatSPSPPS, so every IDR can start playback.
                *(config + H264RepeatSpsPpsByte) |= 0x10;
                *(uint*)(config + H264IdrPeriod) = gop;
                *(uint*)(config + H264ChromaFormatIdc) = 1;
                *(uint*)(config + VuiSignalTypePresent) = 1;
                *(uint*)(config + VuiVideoFormat) = 5;
                *(uint*)(config + VuiFullRange) = 0;
                *(uint*)(config + VuiColourDescriptionPresent) = 1;
                *(uint*)(config + VuiColourPrimaries) = 1;
                *(uint*)(config + VuiTransfer) = 1;
                *(uint*)(config + VuiColourMatrix) = 1;
            }

            *(uint*)initialize = InitializeVer;
            *(Guid*)(initialize + InitEncodeGuid) = codecGuid;
            *(Guid*)(initialize + InitPresetGuid) = Preset;
            *(uint*)(initialize + InitWidth) = (uint)width;
            *(uint*)(initialize + InitHeight) = (uint)height;
            *(uint*)(initialize + InitDarWidth) = (uint)width;
            *(uint*)(initialize + InitDarHeight) = (uint)height;
            *(uint*)(initialize + InitFrameRateNum) = (uint)frameRate;
            *(uint*)(initialize + InitFrameRateDen) = 1;
            *(uint*)(initialize + InitEnablePtd) = 1;
            *(nint*)(initialize + InitEncodeConfig) = (nint)config;
            *(uint*)(initialize + InitMaxWidth) = (uint)width;
            *(uint*)(initialize + InitMaxHeight) = (uint)height;
            *(uint*)(initialize + InitTuningInfo) = Tuning;
            // Before this call the initialise struct holds a display aspect equal to the frame
            // size, a frame rate of fps/1, picture-type decision left to the encoder, and a config
            // pointer into the preset block, which the finally frees only after InitializeEncoder
            // has returned.
            var initializeEncoder = (delegate* unmanaged<nint, byte*, int>)Function(functions, FnInitializeEncoder);
            Check(initializeEncoder(encoder, initialize), "initialise the encoder");
            // Returns the bitrate after the floor, the value actually given to the encoder.
            return bitrate;
        }
        finally
        {
            // Both blocks are freed even when a Check throws.
            NativeMemory.Free(initialize);
            NativeMemory.Free(preset);
        }
    }

    private static unsafe Slot CreateTextureSlot(byte* functions, nint encoder, ID3D11Device device, int width, int height)
    {
        // Each texture slot owns a BGRA render target at the encoder size. It is registered under
        // BufferFormatArgb, the same format Submit declares for texture input.
        var slot = new Slot
        {
            Texture = device.CreateTexture2D(new Texture2DDescription(
                Format.B8G8R8A8_UNorm, (uint)width, (uint)height, 1, 1,
                BindFlags.RenderTarget, ResourceUsage.Default, CpuAccessFlags.None)),
        };
        var register = stackalloc byte[SizeRegisterResource];
        new Span<byte>(register, SizeRegisterResource).Clear();
        *(uint*)register = RegisterResourceVer;
        *(uint*)(register + RegResourceType) = DeviceDirectX;
        *(uint*)(register + RegWidth) = (uint)width;
        *(uint*)(register + RegHeight) = (uint)height;
        *(nint*)(register + RegResource) = slot.Texture.NativePointer;
        *(uint*)(register + RegBufferFormat) = BufferFormatArgb;
        *(uint*)(register + RegBufferUsage) = 0;
        var registerResource = (delegate* unmanaged<nint, byte*, int>)Function(functions, FnRegisterResource);
        // Registration happens once per slot; for each frame, Submit maps the registered handle
        // and Collect unmaps it.
        Check(registerResource(encoder, register), "register an input texture");
        // The registered handle is kept in Input so teardown can unregister it.
        slot.Input = *(nint*)(register + RegRegistered);
        slot.Bitstream = CreateBitstream(functions, encoder);
        return slot;
    }

    /// <summary>
    /// CPU slots use an NV12 input buffer allocated by the driver, which Encode locks to write
    /// converted pixels.
    /// </summary>
    private static unsafe Slot CreateFrameSlot(byte* functions, nint encoder, int width, int height)
    {
        var create = stackalloc byte[SizeCreateBuffer];
        new Span<byte>(create, SizeCreateBuffer).Clear();
        *(uint*)create = CreateInputVer;
        *(uint*)(create + CreateInputWidth) = (uint)width;
        *(uint*)(create + CreateInputHeight) = (uint)height;
        *(uint*)(create + CreateInputFormat) = BufferFormatNv12;
        var createInput = (delegate* unmanaged<nint, byte*, int>)Function(functions, FnCreateInputBuffer);
        Check(createInput(encoder, create), "create an input buffer");
        return new Slot { Input = *(nint*)(create + CreateInputBuffer), Bitstream = CreateBitstream(functions, encoder) };
    }

    /// <summary>
    /// Used by both slot kinds; the driver returns the new buffer's handle inside the struct.
    /// </summary>
    private static unsafe nint CreateBitstream(byte* functions, nint encoder)
    {
        var create = stackalloc byte[SizeCreateBuffer];
        new Span<byte>(create, SizeCreateBuffer).Clear();
        *(uint*)create = CreateBitstreamVer;
        var createBitstream = (delegate* unmanaged<nint, byte*, int>)Function(functions, FnCreateBitstreamBuffer);
        Check(createBitstream(encoder, create), "create a bitstream buffer");
        return *(nint*)(create + CreateBitstreamBuffer);
    }

    /// <summary>The SPS and PPS, which the MP4 sample description needs before the first frame.</summary>
    private static unsafe byte[]? ReadSequenceHeader(byte* functions, nint encoder)
    {
        // A 1 KiB stack buffer receives the header, and the driver reports how many bytes it wrote
        // through the size pointer.
        const int Capacity = 1024;
        var buffer = stackalloc byte[Capacity];
        uint size = 0;
        var payload = stackalloc byte[SizeSequencePayload];
        new Span<byte>(payload, SizeSequencePayload).Clear();
        *(uint*)payload = SequencePayloadVer;
        *(uint*)(payload + SeqInBufferSize) = Capacity;
        *(nint*)(payload + SeqBuffer) = (nint)buffer;
        *(nint*)(payload + SeqOutSize) = (nint)(&size);
        var getSequence = (delegate* unmanaged<nint, byte*, int>)Function(functions, FnGetSequenceParams);
        Check(getSequence(encoder, payload), "read the sequence header");
        // A zero length gives null; Math.Min keeps the copy inside the stack buffer.
        return size == 0 ? null : new ReadOnlySpan<byte>(buffer, (int)Math.Min(size, Capacity)).ToArray();
    }

    /// <summary>Whether the driver lists the AV1 codec, asked of a throw-away session.</summary>
    private static unsafe bool ProbeAv1()
    {
        // Same loading steps as Open, except that every failure answers false. Any session it
        // opens is destroyed in the finally.
        if (!NativeLibrary.TryLoad(LibraryName, out var library)) return false;
        var device = CreateNvidiaDevice();
        var functions = (byte*)NativeMemory.AllocZeroed(SizeFunctionList);
        nint encoder = 0;
        try
        {
            // Returning here still runs the finally, which skips the null device and frees the
            // library.
            if (device is null) return false;
            *(uint*)functions = FunctionListVer;
            // The status is tested directly instead of through Check, so a failure returns false
            // rather than throwing.
            if (CreateInstance(functions) != 0) return false;
            encoder = OpenSession(functions, device);
            uint count = 0;
            var getCount = (delegate* unmanaged<nint, uint*, int>)Function(functions, FnGetEncodeGuidCount);
            if (getCount(encoder, &count) != 0 || count == 0) return false;
            // At most 32 GUIDs are read onto the stack, whatever count the driver reports.
            var guids = stackalloc Guid[(int)Math.Min(count, 32u)];
            uint written = 0;
            var getGuids = (delegate* unmanaged<nint, Guid*, uint, uint*, int>)Function(functions, FnGetEncodeGuids);
            if (getGuids(encoder, guids, Math.Min(count, 32u), &written) != 0) return false;
            // Only the entries the driver actually wrote are scanned.
            for (var index = 0; index < written; index++)
            {
                if (guids[index] == CodecAv1) return true;
            }

            return false;
        }
        catch (NvencException)
        {
            // OpenSession throws NvencException through Check; that also counts as no AV1.
            return false;
        }
        finally
        {
            // The destroy call still goes through the function table, so the table is freed only
            // after it.
            if (encoder != 0) ((delegate* unmanaged<nint, int>)Function(functions, FnDestroyEncoder))(encoder);
            NativeMemory.Free(functions);
            device?.Dispose();
            NativeLibrary.Free(library);
        }
    }

    /// <summary>
    /// Encodes one CPU frame: BGRA is converted to BT.709 limited-range NV12 in the slot's input
    /// buffer. With <paramref name="flatten"/> the frame is first laid over black, so transparent
    /// pixels do not leak their hidden colour.
    /// </summary>
    public unsafe IReadOnlyList<EncodedFrame> Encode(ReadOnlySpan<byte> bgraPixels, long time100Ns, long duration100Ns, bool flatten)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_gpu) throw new InvalidOperationException("This encoder takes textures.");
        // The span must hold width * height * 4 bytes, e.g. 8,294,400 for 1920x1080. checked
        // throws OverflowException for sizes past int.
        if (bgraPixels.Length < checked(_width * _height * 4)) throw new ArgumentException("The frame is smaller than the encoder size.", nameof(bgraPixels));
        var finished = new List<EncodedFrame>(1);
        // With Depth frames in flight, the oldest is collected first so that its slot can be
        // reused. The returned list therefore holds at most one frame, and none while the pipeline
        // is filling.
        if (_submitted - _collected >= Depth) finished.Add(Collect());
        // Slots rotate by submission count: frame n goes to slot n % Depth, the same slot Collect
        // reads once _collected reaches n.
        var slot = _slots[_submitted % Depth];
        var lockInput = stackalloc byte[SizeLockInput];
        new Span<byte>(lockInput, SizeLockInput).Clear();
        *(uint*)lockInput = LockInputVer;
        *(nint*)(lockInput + LockInputBuffer) = slot.Input;
        var lockBuffer = (delegate* unmanaged<nint, byte*, int>)Function(_functions, FnLockInputBuffer);
        // Locking returns the buffer address and its row pitch, which can be larger than the
        // width.
        Check(lockBuffer(_encoder, lockInput), "lock an input buffer");
        try
        {
            var data = *(byte**)(lockInput + LockInputData);
            var pitch = (int)*(uint*)(lockInput + LockInputPitch);
            // The unlock in the finally runs even if the conversion throws, so the buffer never
            // stays locked.
            ConvertToNv12(bgraPixels, _width, _height, data, pitch, flatten);
        }
        finally
        {
            ((delegate* unmanaged<nint, nint, int>)Function(_functions, FnUnlockInputBuffer))(_encoder, slot.Input);
        }

        // Submission comes after the unlock; the driver encodes from the buffer that was just
        // filled.
        Submit(slot, time100Ns, duration100Ns);
        return finished;
    }

    /// <summary>BT.709 limited range, chroma averaged over each 2x2 block.</summary>
    private static unsafe void ConvertToNv12(ReadOnlySpan<byte> bgra, int width, int height, byte* destination, int pitch, bool flatten)
    {
        // NV12 layout: a luma plane of height rows at the locked pitch, followed by one
        // interleaved U/V plane of height / 2 rows at the same pitch.
        var chroma = destination + (long)pitch * height;
        // Walks the frame in 2x2 blocks, writing four luma bytes and one chroma pair for each
        // block.
        for (var y = 0; y < height; y += 2)
        {
            for (var x = 0; x < width; x += 2)
            {
                int sumR = 0, sumG = 0, sumB = 0;
                for (var dy = 0; dy < 2; dy++)
                {
                    for (var dx = 0; dx < 2; dx++)
                    {
                        var index = ((y + dy) * width + x + dx) * 4;
                        int b = bgra[index], g = bgra[index + 1], r = bgra[index + 2];
                        if (flatten)
                        {
                            // Composites over black by scaling each channel by alpha: alpha 128
                            // turns b = 200 into 200 * 128 / 255 = 100, and alpha 0 gives black.
                            int alpha = bgra[index + 3];
                            b = b * alpha / 255;
                            g = g * alpha / 255;
                            r = r * alpha / 255;
                        }

                        // Fixed-point luma: the weights sum to 220, and 128 is added before the
                        // shift for rounding, since the shift binds looser than +. White gives
                        // (220 * 255 + 128 >> 8) + 16 = 235 and black gives 16, the limited range.
                        destination[(long)(y + dy) * pitch + x + dx] = (byte)((47 * r + 157 * g + 16 * b + 128 >> 8) + 16);
                        sumR += r;
                        sumG += g;
                        sumB += b;
                    }
                }

                // Chroma comes from the block's average colour, after any flattening.
                int red = sumR / 4, green = sumG / 4, blue = sumB / 4;
                var row = chroma + (long)(y / 2) * pitch + x;
                // U comes before V, as NV12 orders them, and the clamp keeps rounding inside a
                // byte. Grey gives 127 or 128; pure blue (0, 0, 255) gives U = (112 * 255 + 128 >>
                // 8) + 128 = 240.
                row[0] = (byte)Math.Clamp((-26 * red - 87 * green + 112 * blue + 128 >> 8) + 128, 0, 255);
                row[1] = (byte)Math.Clamp((112 * red - 102 * green - 10 * blue + 128 >> 8) + 128, 0, 255);
            }
        }
    }

    /// <summary>Queues one slot's input for encoding; its output is collected later in order.</summary>
    private unsafe void Submit(Slot slot, long time100Ns, long duration100Ns)
    {
        // For CPU slots, Input is the NV12 buffer itself; texture slots must be mapped first.
        nint input = slot.Input;
        if (_gpu)
        {
            var map = stackalloc byte[SizeMapInputResource];
            new Span<byte>(map, SizeMapInputResource).Clear();
            *(uint*)map = MapInputResourceVer;
            *(nint*)(map + MapRegistered) = slot.Input;
            var mapResource = (delegate* unmanaged<nint, byte*, int>)Function(_functions, FnMapInputResource);
            Check(mapResource(_encoder, map), "map an input texture");
            // The mapped handle stays valid until Collect unmaps it, so it is kept on the slot.
            slot.Mapped = *(nint*)(map + MapMapped);
            input = slot.Mapped;
        }

        var picture = stackalloc byte[SizePicParams];
        new Span<byte>(picture, SizePicParams).Clear();
        *(uint*)picture = PicParamsVer;
        *(uint*)(picture + PicInputWidth) = (uint)_width;
        *(uint*)(picture + PicInputHeight) = (uint)_height;
        *(uint*)(picture + PicInputPitch) = (uint)_width;
        *(uint*)(picture + PicFrameIdx) = _frameIndex++;
        *(ulong*)(picture + PicTimeStamp) = (ulong)Math.Max(0, time100Ns);
        *(ulong*)(picture + PicDuration) = (ulong)Math.Max(0, duration100Ns);
        *(nint*)(picture + PicInputBuffer) = input;
        *(nint*)(picture + PicOutputBitstream) = slot.Bitstream;
        *(uint*)(picture + PicBufferFormat) = _gpu ? BufferFormatArgb : BufferFormatNv12;
        *(uint*)(picture + PicPictureStruct) = PicStructFrame;
        var encode = (delegate* unmanaged<nint, byte*, int>)Function(_functions, FnEncodePicture);
        var status = encode(_encoder, picture);
        // Any nonzero status other than need-more-input throws, before _submitted advances.
        if (status != 0 && status != StatusNeedMoreInput) Check(status, "encode a frame");
        // Time and duration are stored on the slot so that Collect can attach them to the encoded
        // output.
        slot.Time = time100Ns;
        slot.Duration = duration100Ns;
        _submitted++;
    }

    /// <summary>Waits for the oldest submitted frame and copies its bitstream out.</summary>
    private unsafe EncodedFrame Collect()
    {
        // The oldest frame in flight lives at _collected % Depth.
        var slot = _slots[_collected % Depth];
        var lockBits = stackalloc byte[SizeLockBitstream];
        new Span<byte>(lockBits, SizeLockBitstream).Clear();
        *(uint*)lockBits = LockBitstreamVer;
        *(nint*)(lockBits + LockBitsOutput) = slot.Bitstream;
        var lockBitstream = (delegate* unmanaged<nint, byte*, int>)Function(_functions, FnLockBitstream);
        // The lock returns once the frame is encoded; size, data and picture type are read while
        // it is held.
        Check(lockBitstream(_encoder, lockBits), "read an encoded frame");
        byte[] data;
        bool keyframe;
        try
        {
            var size = (int)*(uint*)(lockBits + LockBitsSize);
            // The data is copied to a managed array because the locked memory is reused after the
            // unlock.
            data = new ReadOnlySpan<byte>(*(void**)(lockBits + LockBitsData), size).ToArray();
            // Only IDR pictures count as key frames.
            keyframe = *(uint*)(lockBits + LockBitsPictureType) == PicTypeIdr;
        }
        finally
        {
            ((delegate* unmanaged<nint, nint, int>)Function(_functions, FnUnlockBitstream))(_encoder, slot.Bitstream);
        }

        // A texture slot is unmapped only after its output has been read, which frees the texture
        // for the next frame.
        if (slot.Mapped != 0)
        {
            ((delegate* unmanaged<nint, nint, int>)Function(_functions, FnUnmapInputResource))(_encoder, slot.Mapped);
            slot.Mapped = 0;
        }

        _collected++;
        return new EncodedFrame(data, keyframe, slot.Time, slot.Duration);
    }

    /// <summary>
    /// Tears down each slot in order: unmap, then unregister the texture or destroy the input
    /// buffer, then the bitstream. The session goes last because every other handle belongs to it.
    /// </summary>
    private static unsafe void Release(byte* functions, nint encoder, Slot[] slots)
    {
        // Without a session the driver never registered or created anything, so only the textures
        // need disposing.
        if (encoder == 0)
        {
            foreach (var slot in slots) slot?.Texture?.Dispose();
            return;
        }

        foreach (var slot in slots)
        {
            // Null entries come from an Open that failed part way.
            if (slot is null) continue;
            if (slot.Mapped != 0) ((delegate* unmanaged<nint, nint, int>)Function(functions, FnUnmapInputResource))(encoder, slot.Mapped);
            if (slot.Texture is not null)
            {
                // Texture slots keep their registration handle in Input and are unregistered. CPU
                // slots keep a driver buffer there, which is destroyed instead.
                if (slot.Input != 0) ((delegate* unmanaged<nint, nint, int>)Function(functions, FnUnregisterResource))(encoder, slot.Input);
                slot.Texture.Dispose();
            }
            else if (slot.Input != 0)
            {
                ((delegate* unmanaged<nint, nint, int>)Function(functions, FnDestroyInputBuffer))(encoder, slot.Input);
            }

            if (slot.Bitstream != 0) ((delegate* unmanaged<nint, nint, int>)Function(functions, FnDestroyBitstreamBuffer))(encoder, slot.Bitstream);
        }

        ((delegate* unmanaged<nint, int>)Function(functions, FnDestroyEncoder))(encoder);
    }

    public unsafe void Dispose()
    {
        // Later calls return at once.
        if (_disposed) return;
        _disposed = true;
        // An end-of-stream picture lets the driver finish its pipeline before teardown.
        var picture = stackalloc byte[SizePicParams];
        new Span<byte>(picture, SizePicParams).Clear();
        *(uint*)picture = PicParamsVer;
        *(uint*)(picture + PicFlags) = PicFlagEos;
        ((delegate* unmanaged<nint, byte*, int>)Function(_functions, FnEncodePicture))(_encoder, picture);
        // The status of the end-of-stream picture is ignored and teardown goes ahead either way.
        // Frames still in flight are not collected here.
        Release(_functions, _encoder, _slots);
        NativeMemory.Free(_functions);
        if (_ownsDevice) _device.Dispose();
        // The library is freed last, after the final call through its function table.
        NativeLibrary.Free(_library);
    }
}
