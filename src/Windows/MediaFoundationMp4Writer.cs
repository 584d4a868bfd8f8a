/*
 * Records video, and optionally audio, into an MP4 file through a Media Foundation sink writer.
 * There are three video paths: NVENC encodes CPU frames on a background worker, NVENC or a Media
 * Foundation hardware encoder reads D3D11 textures directly, or the sink writer's own encoder
 * takes raw BGRA frames. The static factories choose the path, build the sink writer streams and
 * hand ownership of the encoder, device manager and one Media Foundation startup reference to the
 * writer instance. Callers write frames and audio and then call FinalizeFile. Dispose drains the
 * worker, makes a best-effort finalize if none was attempted, and releases everything.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.MediaFoundation;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

internal sealed class MediaFoundationMp4Writer : IRecordingEncoderSession, IRecordingVideoFrameWriter
{
    public RecordingEncoderSettings Settings { get; }
    public RecordingEncoderCapability Capability { get; }
    private static readonly Guid H264VideoFormat = new("34363248-0000-0010-8000-00aa00389b71");
    private static readonly Guid Av1VideoFormat = new("31305641-0000-0010-8000-00aa00389b71");
    private const int AacAverageBytesPerSecond = 20_000;
    /// <summary>
    /// Guards the process-wide count of Media Foundation users, so startup and shutdown happen once
    /// for overlapping writers.
    /// </summary>
    private static readonly object MediaFoundationSync = new();
    private static int _mediaFoundationUsers;
    private static readonly Guid VideoEncoderCategory = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
    private readonly IMFSinkWriter _writer;
    private readonly int _videoStreamIndex;
    private readonly int? _audioStreamIndex;
    /// <summary>
    /// Set before finalization work begins, so a failed FinalizeFile cannot be retried and Dispose
    /// does not finalize a second time.
    /// </summary>
    private bool _finalizeAttempted;
    private bool _finalized;
    private bool _disposed;
    private readonly NvencH264Encoder? _nvenc;
    /// <summary>
    /// Non-null only on the Media Foundation texture path, where raw textures are wrapped as
    /// samples for a hardware encoder MFT.
    /// </summary>
    private MediaFoundationTextureInput? _textureInput;
    private IMFDXGIDeviceManager? _deviceManager;
    // Hardware encoding and file muxing run off the capture thread: a full queue backpressures
    // capture.
    private readonly System.Collections.Concurrent.BlockingCollection<Job>? _queue;
    /// <summary>
    /// Exists only when NVENC takes CPU frames; it is the single thread that calls the sink writer
    /// for that writer.
    /// </summary>
    private readonly Thread? _worker;
    /// <summary>
    /// Written by the worker when it stops, and rethrown on the capture thread by
    /// ThrowIfWorkerFailed.
    /// </summary>
    private Exception? _workerFailure;
    /// <summary>
    /// The context from the most recent WriteTexture; RepeatLastFrame does nothing until one has
    /// been recorded.
    /// </summary>
    private ID3D11DeviceContext? _gpuContext;
    public bool HardwareTransformsPermitted => Capability.HardwareTransformsCanBeRequested;
    public bool SupportsD3D11TextureSubmission => Capability.SupportedFrameInputs.Contains(
        RecordingEncoderFrameInputKind.D3D11Bgra32Texture);

    /// <summary>
    /// Takes ownership of the sink writer and encoder; the worker and its bounded queue are started
    /// only for an NVENC encoder that takes CPU frames.
    /// </summary>
    private MediaFoundationMp4Writer(
        IMFSinkWriter writer,
        int videoStreamIndex,
        int? audioStreamIndex,
        RecordingEncoderSettings settings,
        RecordingEncoderCapability capability,
        NvencH264Encoder? nvenc)
    {
        _nvenc = nvenc;
        _writer = writer;
        if (nvenc is not null && !nvenc.TakesTextures)
        {
            // Add blocks once four jobs are pending, which is what makes capture wait on a slow
            // encoder.
            _queue = new System.Collections.Concurrent.BlockingCollection<Job>(boundedCapacity: 4);
            _worker = new Thread(RunEncoder) { IsBackground = true, Name = "GaldaVio NVENC encoder" };
            _worker.Start();
        }
        _videoStreamIndex = videoStreamIndex;
        _audioStreamIndex = audioStreamIndex;
        Settings = settings;
        Capability = capability;
    }

    /// <summary>
    /// Read at submission time: the queued path captures it into each job, and the direct path
    /// applies it while copying.
    /// </summary>
    public bool FlattenAlphaOverBlack { get; set; }

    /// <summary>
    /// Normalizes the options and resolves encoder settings from the frame size. AV1 first tries an
    /// NVENC CPU-frame encoder; if none can be created, or the codec is not AV1, the backend
    /// factory builds the session.
    /// </summary>
    public static MediaFoundationMp4Writer Create(
        string path,
        int width,
        int height,
        RecordingOptions options,
        RecordingAudioOutputFormat? audioFormat = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        options = options.Normalize();
        var settings = options.ResolveEncoderSettings(width, height);
        if (settings.Codec == RecordingVideoCodec.Av1
            && TryCreateAv1(path, width, height, settings, audioFormat) is { } av1Writer)
        {
            return av1Writer;
        }

        return MediaFoundationRecordingEncoderBackend.CreateMediaFoundationSession(
            path, width, height, settings, audioFormat);
    }

    /// <summary>
    /// Returns null when no NVENC AV1 encoder exists. Once CreateValidated succeeds, the local is
    /// cleared so the finally block does not dispose an encoder the writer now owns.
    /// </summary>
    private static MediaFoundationMp4Writer? TryCreateAv1(
        string path,
        int width,
        int height,
        RecordingEncoderSettings settings,
        RecordingAudioOutputFormat? audioFormat)
    {
        var gpuEncoder = NvencH264Encoder.TryCreateAv1ForFrames(width, height, settings);
        try
        {
            if (gpuEncoder is null)
                return null;

            var writer = CreateValidated(path, width, height, settings,
                MediaFoundationRecordingEncoderBackend.Av1CapabilityForFrames, audioFormat, gpuEncoder);
            gpuEncoder = null;
            return writer;
        }
        finally
        {
            gpuEncoder?.Dispose();
        }
    }

    // The zero-copy capture path encodes from the capture device's own GPU memory: frames go
    // straight from capture textures into the encoder, never through the CPU.
    internal static MediaFoundationMp4Writer? TryCreateForGpu(
        string path,
        int width,
        int height,
        RecordingEncoderSettings settings,
        RecordingAudioOutputFormat? audioFormat,
        ID3D11Device device,
        bool variableBitrate = false)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Without AV1 support the request is switched to H.264 before any encoder session is
        // attempted.
        if (settings.Codec == RecordingVideoCodec.Av1 && !NvencH264Encoder.SupportsAv1)
            settings = settings with { Codec = RecordingVideoCodec.H264 };
        var gpuEncoder = NvencH264Encoder.TryCreateForDevice(
            device, width, height, settings, variableBitrate);
        if (gpuEncoder is null && settings.Codec == RecordingVideoCodec.Av1)
        {
            // Keep GPU capture by falling back to H.264 when no AV1 encoder session could be created.
            settings = settings with { Codec = RecordingVideoCodec.H264 };
            gpuEncoder = NvencH264Encoder.TryCreateForDevice(device, width, height, settings, variableBitrate);
        }

        try
        {
            if (gpuEncoder is null)
                return null;

            // The capability follows the codec the encoder actually produced, which can differ
            // from the requested one after a fallback.
            var capability = gpuEncoder.Codec == RecordingVideoCodec.Av1
                ? MediaFoundationRecordingEncoderBackend.Av1CapabilityForGpu
                : MediaFoundationRecordingEncoderBackend.H264CapabilityForGpu;
            var writer = CreateValidated(path, width, height, settings, capability, audioFormat, gpuEncoder);
            gpuEncoder = null;
            return writer;
        }
        finally
        {
            gpuEncoder?.Dispose();
        }
    }

    /// <summary>
    /// Builds a writer whose stream is encoded by a Media Foundation MFT bound to the given D3D11
    /// device. It returns null when the chosen encoder is not hardware, or when any Media
    /// Foundation call fails. In that case the partial writer is disposed and its file deleted.
    /// </summary>
    internal static MediaFoundationMp4Writer? TryCreateForGpuMediaFoundation(
        string path,
        int width,
        int height,
        RecordingEncoderSettings settings,
        RecordingAudioOutputFormat? audioFormat,
        ID3D11Device device)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (settings.Codec == RecordingVideoCodec.Av1)
            settings = settings with { Codec = RecordingVideoCodec.H264 };

        // This reference only keeps Media Foundation running for the setup. The writer takes its
        // own reference inside CreateValidated, so the release in finally leaves exactly that one.
        AcquireMediaFoundation();
        IMFDXGIDeviceManager? deviceManager = null;
        MediaFoundationMp4Writer? writer = null;
        try
        {
            deviceManager = MediaFactory.MFCreateDXGIDeviceManager();
            deviceManager.ResetDevice(device).CheckError();
            writer = CreateValidated(path, width, height, settings,
                MediaFoundationRecordingEncoderBackend.H264CapabilityForGpu, audioFormat,
                gpuEncoder: null, deviceManager);
            // The sink writer may choose a software MFT; that case is rejected so callers can fall
            // back to another path.
            if (!IsHardwareEncoder(writer._writer, writer._videoStreamIndex))
                return null;

            using var inputType = CreateVideoType(VideoFormatGuids.Argb32, width, height,
                settings.FrameRate, settings.VideoBitrate, uncompressed: true);
            // The texture input's ARGB32 type matches the input type AddVideoStream sets when a
            // device manager is present.
            writer._textureInput = MediaFoundationTextureInput.Create(deviceManager, inputType, width, height);
            writer._deviceManager = deviceManager;
            // Clearing the locals hands the device manager and the writer to the caller and keeps
            // the finally block from disposing them.
            deviceManager = null;
            var created = writer;
            writer = null;
            return created;
        }
        catch (SharpGen.Runtime.SharpGenException)
        {
            return null;
        }
        finally
        {
            if (writer is not null)
            {
                writer.Dispose();
                TryDelete(path);
            }
            deviceManager?.Dispose();
            ReleaseMediaFoundation();
        }
    }

    /// <summary>
    /// Deletion is best effort; IO and access errors are ignored so the original outcome is
    /// preserved.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Walks at most eight transforms in the stream's chain. The first one in the video encoder
    /// category decides the result, and any error from the query yields false.
    /// </summary>
    private static bool IsHardwareEncoder(IMFSinkWriter writer, int streamIndex)
    {
        using var sinkWriterEx = writer.QueryInterface<IMFSinkWriterEx>();
        for (var index = 0; index < 8; index++)
        {
            IMFTransform? transform = null;
            try
            {
                sinkWriterEx.GetTransformForStream(streamIndex, index, out var category, out transform);
                if (category != VideoEncoderCategory)
                    continue;
                // A hardware encoder MFT carries a hardware URL in its attributes.
                return !string.IsNullOrEmpty(transform.Attributes.GetString(
                    TransformAttributeKeys.MftEnumHardwareUrlAttribute));
            }
            catch (SharpGen.Runtime.SharpGenException)
            {
                return false;
            }
            finally
            {
                transform?.Dispose();
            }
        }
        return false;
    }

    /// <summary>
    /// Starts Media Foundation, creates the sink writer at the path, adds the video stream and an
    /// optional AAC stream, and begins writing. On failure it disposes the sink writer and releases
    /// the reference. Ownership of gpuEncoder passes in: it is disposed on failure and moved into
    /// the writer on success.
    /// </summary>
    internal static MediaFoundationMp4Writer CreateValidated(
        string path,
        int width,
        int height,
        RecordingEncoderSettings settings,
        RecordingEncoderCapability capability,
        RecordingAudioOutputFormat? audioFormat = null,
        NvencH264Encoder? gpuEncoder = null,
        IMFDXGIDeviceManager? deviceManager = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(capability);
        AcquireMediaFoundation();

        // A supplied encoder wins. Otherwise a CPU-frame NVENC encoder is tried only when there is
        // no device manager, so the device-manager path always uses a Media Foundation encoder.
        var gpu = gpuEncoder ?? (deviceManager is null
            ? NvencH264Encoder.TryCreate(width, height, settings)
            : null);
        try
        {
            using var attributes = MediaFactory.MFCreateAttributes(4);
            if (deviceManager is not null)
                attributes.Set(SinkWriterAttributeKeys.D3DManager, deviceManager);
            attributes.Set(SinkWriterAttributeKeys.ReadwriteEnableHardwareTransforms, 1u);
            attributes.Set(SinkWriterAttributeKeys.DisableThrottling, 1u);
            attributes.Set(SinkWriterAttributeKeys.LowLatency, settings.UseLowLatencyEncoding ? 1u : 0);

            var writer = MediaFactory.MFCreateSinkWriterFromURL(path, null, attributes);
            try
            {
                // An NVENC stream takes already-encoded samples. Otherwise the sink writer encodes
                // from uncompressed RGB32 frames, or ARGB32 textures when a device manager is
                // present.
                var videoStreamIndex = gpu is not null
                    ? AddEncodedVideoStream(writer, gpu, width, height, settings.FrameRate)
                    : AddVideoStream(writer, width, height, settings,
                        deviceManager is null ? VideoFormatGuids.Rgb32 : VideoFormatGuids.Argb32);
                int? audioStreamIndex = null;
                if (audioFormat is { } format)
                {
                    // Audio input arrives as 16-bit PCM and is encoded into an AAC stream.
                    using var aacType = CreateAudioType(AudioFormatGuids.Aac, format, compressed: true);
                    audioStreamIndex = writer.AddStream(aacType);
                    using var pcmType = CreateAudioType(AudioFormatGuids.Pcm, format, compressed: false);
                    // The input type must be set after AddStream; the sink writer then converts
                    // PCM to AAC itself.
                    writer.SetInputMediaType(audioStreamIndex.Value, pcmType, null);
                }
                // After BeginWriting no more streams can be added, so all streams are configured
                // before this call.
                writer.BeginWriting();
                var result = new MediaFoundationMp4Writer(writer, videoStreamIndex, audioStreamIndex,
                    settings, capability, gpu);
                // Cleared so the finally block does not dispose the encoder now owned by the
                // writer.
                gpu = null;
                return result;
            }
            catch
            {
                writer.Dispose();
                throw;
            }
        }
        catch
        {
            ReleaseMediaFoundation();
            throw;
        }
        finally
        {
            gpu?.Dispose();
        }
    }

    /// <summary>
    /// Creates a stream whose input and output types are the same compressed type, so encoded NVENC
    /// frames pass through to the muxer unchanged. The encoder's sequence header is attached so the
    /// container can describe the stream.
    /// </summary>
    private static int AddEncodedVideoStream(
        IMFSinkWriter writer,
        NvencH264Encoder nvenc,
        int width,
        int height,
        int frameRate)
    {
        var isAv1 = nvenc.Codec == RecordingVideoCodec.Av1;
        using var outputType = CreateVideoType(
            isAv1 ? Av1VideoFormat : H264VideoFormat,
            width,
            height,
            frameRate,
            nvenc.Bitrate,
            uncompressed: false);
        if (!isAv1)
            outputType.Set(MediaTypeAttributeKeys.Mpeg2Profile, 100u);
        outputType.SetBlob(MediaTypeAttributeKeys.MpegSequenceHeader, nvenc.SequenceHeader);
        var stream = writer.AddStream(outputType);
        // Reusing the output type as input means no encoding transform is needed on this stream.
        writer.SetInputMediaType(stream, outputType, null);
        return stream;
    }

    /// <summary>
    /// Output is H.264 at the configured bitrate, and the sink writer encodes from the given
    /// uncompressed subtype.
    /// </summary>
    private static int AddVideoStream(
        IMFSinkWriter writer,
        int width,
        int height,
        RecordingEncoderSettings settings,
        Guid inputSubtype)
    {
        using var outputType = CreateVideoType(
            H264VideoFormat,
            width,
            height,
            settings.FrameRate,
            settings.VideoBitrate,
            uncompressed: false);
        // Only the High and Ultra presets set explicit profile and level attributes; other presets
        // leave them to the encoder.
        if (settings.QualityPreset is
            RecordingQualityPreset.High or
            RecordingQualityPreset.Ultra)
        {
            outputType.Set(MediaTypeAttributeKeys.Mpeg2Profile, 100u);
            outputType.Set(MediaTypeAttributeKeys.Mpeg2Level, 52u);
        }

        var streamIndex = writer.AddStream(outputType);
        using var inputType = CreateVideoType(
            inputSubtype,
            width,
            height,
            settings.FrameRate,
            settings.VideoBitrate,
            uncompressed: true);
        SetVideoInput(writer, streamIndex, inputType);
        return streamIndex;
    }

    /// <summary>
    /// True when frames should be sent as D3D11 textures through WriteTexture rather than as byte
    /// arrays.
    /// </summary>
    public bool TakesTextures => _nvenc is { TakesTextures: true } || _textureInput is not null;

    /// <summary>
    /// Sends one BGRA frame, with its time and duration in 100-ns units. With a worker it queues a
    /// pooled copy and returns; otherwise it copies, optionally flattening alpha, into a Media
    /// Foundation buffer and writes a raw sample synchronously.
    /// </summary>
    public unsafe void WriteFrame(byte[] bgraPixels, long sampleTime100Ns, long sampleDuration100Ns)
    {
        ArgumentNullException.ThrowIfNull(bgraPixels);
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_finalized) throw new InvalidOperationException("The MP4 writer has already been finalized.");

        if (_queue is not null)
        {
            ThrowIfWorkerFailed();
            // The capture buffer is reused for the next frame the moment this returns, so the
            // frame is copied into a pooled buffer.
            var pixels = ArrayPool<byte>.Shared.Rent(bgraPixels.Length);
            bgraPixels.AsSpan().CopyTo(pixels);
            // Blocks while four jobs are pending.
            _queue.Add(new Job(pixels, bgraPixels.Length, FlattenAlphaOverBlack, null,
                sampleTime100Ns, sampleDuration100Ns));
            return;
        }

        using var buffer = MediaFactory.MFCreateMemoryBuffer(bgraPixels.Length);
        buffer.Lock(out var data, out _, out _);
        try
        {
            if (FlattenAlphaOverBlack)
                RecordingAlpha.CopyFlattenOverBlack(bgraPixels, new Span<byte>((void*)data, bgraPixels.Length));
            else
                bgraPixels.AsSpan().CopyTo(new Span<byte>((void*)data, bgraPixels.Length));
        }
        finally
        {
            buffer.Unlock();
        }
        // The buffer's valid length must be set explicitly after the copy, or the sample carries
        // no data.
        buffer.CurrentLength = bgraPixels.Length;

        using var mediaSample = MediaFactory.MFCreateSample();
        mediaSample.AddBuffer(buffer);
        mediaSample.SampleTime = sampleTime100Ns;
        mediaSample.SampleDuration = sampleDuration100Ns;
        _writer.WriteSample(_videoStreamIndex, mediaSample);
    }

    /// <summary>
    /// Submits a GPU texture region. The Media Foundation texture path writes the sample Fill
    /// returns, which may be none. The NVENC texture path writes every encoded frame the call
    /// yields, which can be zero or several.
    /// </summary>
    public void WriteTexture(
        ID3D11DeviceContext context,
        ID3D11Texture2D source,
        int cropLeft,
        int cropTop,
        int contentWidth,
        int contentHeight,
        long sampleTime100Ns,
        long sampleDuration100Ns)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_finalized) throw new InvalidOperationException("The MP4 writer has already been finalized.");
        // Stored so RepeatLastFrame can reuse the context without a new texture.
        _gpuContext = context;
        if (_textureInput is { } textureInput)
        {
            using var sample = textureInput.Fill(context, source, cropLeft, cropTop,
                contentWidth, contentHeight, sampleTime100Ns, sampleDuration100Ns);
            if (sample is not null)
                _writer.WriteSample(_videoStreamIndex, sample);
            return;
        }
        if (_nvenc is not { TakesTextures: true })
            throw new InvalidOperationException("This writer takes CPU frames.");
        foreach (var encoded in _nvenc.EncodeTexture(context, source, cropLeft, cropTop,
            contentWidth, contentHeight, sampleTime100Ns, sampleDuration100Ns))
            WriteEncoded(encoded);
    }

    /// <summary>
    /// Writes out whatever NVENC returns from CollectWhenFull; it does nothing on paths that are
    /// not NVENC texture paths.
    /// </summary>
    public void CollectWhenFull()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_nvenc is not { TakesTextures: true })
            return;
        foreach (var encoded in _nvenc.CollectWhenFull())
            WriteEncoded(encoded);
    }

    /// <summary>
    /// Writes the previous frame again at a new time. It does nothing before the first
    /// WriteTexture, and does nothing on CPU-frame paths.
    /// </summary>
    public void RepeatLastFrame(long sampleTime100Ns, long sampleDuration100Ns)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_textureInput is { } textureInput && _gpuContext is not null)
        {
            using var repeated = textureInput.Repeat(_gpuContext, sampleTime100Ns, sampleDuration100Ns);
            if (repeated is not null)
                _writer.WriteSample(_videoStreamIndex, repeated);
            return;
        }
        if (_nvenc is not { TakesTextures: true } || _gpuContext is null)
            return;
        foreach (var encoded in _nvenc.RepeatLast(_gpuContext, sampleTime100Ns, sampleDuration100Ns))
            WriteEncoded(encoded);
    }

    /// <summary>
    /// Runs on the worker thread and processes jobs in submission order. Audio and video therefore
    /// reach the sink writer from one thread, interleaved as they were queued.
    /// </summary>
    private void RunEncoder()
    {
        try
        {
            foreach (var job in _queue!.GetConsumingEnumerable())
            {
                if (job.Audio is { } chunk)
                {
                    WriteAudioNow(chunk);
                    continue;
                }
                try
                {
                    foreach (var encoded in _nvenc!.Encode(
                        job.Pixels.AsSpan(0, job.Length), job.Time, job.Duration, job.Flatten))
                        WriteEncoded(encoded);
                }
                finally
                {
                    // The pooled array is returned even when encoding throws.
                    ArrayPool<byte>.Shared.Return(job.Pixels);
                }
            }
        }
        catch (Exception ex)
        {
            // The capture thread sees the failure at its next WriteFrame; the queue keeps
            // draining so a full queue never deadlocks the failing worker.
            _workerFailure = ex;
            // Audio jobs have null pixels, so only video buffers are returned to the pool here.
            foreach (var job in _queue!.GetConsumingEnumerable())
            {
                if (job.Pixels is { } pixels)
                    ArrayPool<byte>.Shared.Return(pixels);
            }
        }
    }

    private void ThrowIfWorkerFailed()
    {
        if (_workerFailure is { } ex)
            throw new InvalidOperationException("The video encoder stopped: " + ex.Message, ex);
    }

    /// <summary>
    /// Repeated calls are harmless because of the IsAddingCompleted check. Join waits until every
    /// job queued before CompleteAdding has been written.
    /// </summary>
    private void DrainWorker()
    {
        if (_queue is null || _worker is null || _queue.IsAddingCompleted)
            return;
        _queue.CompleteAdding();
        _worker.Join();
    }

    /// <summary>
    /// Copies one encoded frame into a Media Foundation buffer and writes it with the encoder's own
    /// timestamps. Keyframes are marked as clean points so the muxer can index them.
    /// </summary>
    private unsafe void WriteEncoded(NvencH264Encoder.EncodedFrame encoded)
    {
        var sampleTime = encoded.Time100Ns;
        var duration = encoded.Duration100Ns;
        using var output = MediaFactory.MFCreateMemoryBuffer(encoded.Data.Length);
        output.Lock(out var data, out _, out _);
        try
        {
            encoded.Data.AsSpan().CopyTo(new Span<byte>((void*)data, encoded.Data.Length));
        }
        finally
        {
            output.Unlock();
        }
        output.CurrentLength = encoded.Data.Length;

        using var sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(output);
        sample.SampleTime = sampleTime;
        sample.SampleDuration = duration;
        if (encoded.Keyframe)
            sample.Set(SampleAttributeKeys.CleanPoint, 1u);
        _writer.WriteSample(_videoStreamIndex, sample);
    }

    /// <summary>
    /// Always throws after the argument and disposal checks; textures go through WriteTexture
    /// instead.
    /// </summary>
    public void WriteFrame(ID3D11Texture2D bgraTexture, long sampleTime100Ns, long sampleDuration100Ns)
    {
        ArgumentNullException.ThrowIfNull(bgraTexture);
        ObjectDisposedException.ThrowIf(_disposed, this);
        throw new NotSupportedException(Capability.D3D11TextureSubmissionUnavailableReason
            ?? "D3D11 texture submission is unavailable for this recording encoder session.");
    }

    /// <summary>
    /// Empty chunks or chunks with non-positive duration are silently dropped. When a worker
    /// exists, audio is queued behind the pending video so the sink writer is only called from the
    /// worker.
    /// </summary>
    public void WriteAudio(RecordingAudioChunk chunk)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_finalized) throw new InvalidOperationException("The MP4 writer has already been finalized.");
        if (_audioStreamIndex is not { } audioStreamIndex)
            throw new InvalidOperationException("This MP4 writer was created without an audio stream.");
        if (chunk.Pcm16.Length == 0 || chunk.SampleDuration100Nanoseconds <= 0) return;
        if (_queue is not null)
        {
            ThrowIfWorkerFailed();
            // An audio job carries no pixel buffer; RunEncoder checks Audio before touching
            // Pixels.
            _queue.Add(new Job(null!, 0, false, chunk, 0, 0));
            return;
        }
        WriteAudioNow(chunk);
    }

    private unsafe void WriteAudioNow(RecordingAudioChunk chunk)
    {
        var audioStreamIndex = _audioStreamIndex!.Value;
        using var buffer = MediaFactory.MFCreateMemoryBuffer(chunk.Pcm16.Length);
        buffer.Lock(out var data, out _, out _);
        try
        {
            chunk.Pcm16.AsSpan().CopyTo(new Span<byte>((void*)data, chunk.Pcm16.Length));
        }
        finally
        {
            buffer.Unlock();
        }
        buffer.CurrentLength = chunk.Pcm16.Length;

        using var sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buffer);
        sample.SampleTime = chunk.SampleTime100Nanoseconds;
        sample.SampleDuration = chunk.SampleDuration100Nanoseconds;
        _writer.WriteSample(audioStreamIndex, sample);
    }

    /// <summary>
    /// Drains the worker and surfaces any worker failure, then flushes frames NVENC still holds,
    /// and only then finalizes the sink writer. A second call after success returns; a second call
    /// after a failure throws.
    /// </summary>
    public void FinalizeFile()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_finalized)
            return;
        if (_finalizeAttempted)
            throw new InvalidOperationException("The MP4 writer finalization attempt already failed.");

        _finalizeAttempted = true;
        DrainWorker();
        ThrowIfWorkerFailed();
        if (_nvenc is not null)
        {
            foreach (var encoded in _nvenc.Flush())
                WriteEncoded(encoded);
        }
        _writer.Finalize();
        _finalized = true;
    }

    private static void SetVideoInput(IMFSinkWriter writer, int streamIndex, IMFMediaType inputType)
    {
        writer.SetInputMediaType(streamIndex, inputType, null);
    }

    /// <summary>
    /// Builds a progressive video type with square pixels. For a 1920x1080 uncompressed frame the
    /// stride is 1920*4 = 7680 and the sample size is 1920*1080*4 = 8,294,400 bytes. Checked casts
    /// throw on overflow; compressed types carry the bitrate and color attributes instead.
    /// </summary>
    private static IMFMediaType CreateVideoType(
        Guid subtype,
        int width,
        int height,
        int frameRate,
        int bitrate,
        bool uncompressed)
    {
        var type = MediaFactory.MFCreateMediaType();
        type.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        type.Set(MediaTypeAttributeKeys.Subtype, subtype);
        type.Set(MediaTypeAttributeKeys.FrameSize, PackPair(width, height));
        type.Set(MediaTypeAttributeKeys.FrameRate, PackPair(frameRate, 1));
        type.Set(MediaTypeAttributeKeys.PixelAspectRatio, PackPair(1, 1));
        type.Set(MediaTypeAttributeKeys.InterlaceMode, 2u);
        if (uncompressed)
        {
            type.Set(MediaTypeAttributeKeys.DefaultStride, checked((uint)(width * 4)));
            type.Set(MediaTypeAttributeKeys.FixedSizeSamples, 1u);
            type.Set(MediaTypeAttributeKeys.AllSamplesIndependent, 1u);
            type.Set(MediaTypeAttributeKeys.SampleSize, checked((uint)(width * height * 4)));
        }
        else
        {
            type.Set(MediaTypeAttributeKeys.AvgBitrate, checked((uint)bitrate));
            type.Set(MediaTypeAttributeKeys.VideoPrimaries, 2u);
            type.Set(MediaTypeAttributeKeys.TransferFunction, 5u);
            type.Set(MediaTypeAttributeKeys.YuvMatrix, 1u);
            type.Set(MediaTypeAttributeKeys.VideoNominalRange, 2u);
        }

        return type;
    }

    /// <summary>
    /// Both types declare 16-bit samples. AAC gets a fixed average rate of 20,000 bytes per second,
    /// while PCM takes block alignment and byte rate from the format.
    /// </summary>
    private static IMFMediaType CreateAudioType(Guid subtype, RecordingAudioOutputFormat format, bool compressed)
    {
        var type = MediaFactory.MFCreateMediaType();
        type.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
        type.Set(MediaTypeAttributeKeys.Subtype, subtype);
        type.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, checked((uint)format.SampleRate));
        type.Set(MediaTypeAttributeKeys.AudioNumChannels, checked((uint)format.Channels));
        type.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
        type.Set(MediaTypeAttributeKeys.AllSamplesIndependent, 1u);
        if (compressed)
        {
            type.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, (uint)AacAverageBytesPerSecond);
        }
        else
        {
            type.Set(MediaTypeAttributeKeys.AudioBlockAlignment, checked((uint)format.BlockAlign));
            type.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, checked((uint)format.AverageBytesPerSecond));
            type.Set(MediaTypeAttributeKeys.FixedSizeSamples, 1u);
        }

        return type;
    }

    /// <summary>
    /// Packs two 32-bit values into one attribute value, high part first: for 1920 and 1080 the
    /// result is (1920 &lt;&lt; 32) | 1080 = 8246337209400.
    /// </summary>
    private static ulong PackPair(int high, int low)
    {
        return (ulong)(uint)high << 32 | (uint)low;
    }

    /// <summary>
    /// Reference counted: only the first user starts Media Foundation, and each call must be paired
    /// with one ReleaseMediaFoundation.
    /// </summary>
    private static void AcquireMediaFoundation()
    {
        lock (MediaFoundationSync)
        {
            if (_mediaFoundationUsers == 0)
                MediaFactory.MFStartup(fullStartup: false).CheckError();
            _mediaFoundationUsers++;
        }
    }

    private static void ReleaseMediaFoundation()
    {
        lock (MediaFoundationSync)
        {
            // An unpaired release is ignored, so the count never goes negative and shutdown is not
            // repeated.
            if (_mediaFoundationUsers <= 0)
                return;
            _mediaFoundationUsers--;
            if (_mediaFoundationUsers == 0)
                MediaFactory.MFShutdown();
        }
    }

    /// <summary>
    /// Disposes at most once. Errors from the drain and from the implicit finalize are swallowed so
    /// every resource is still released, and the finally block drops the writer's Media Foundation
    /// reference last.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        try
        {
            try { DrainWorker(); }
            catch (Exception ex) when (ex is InvalidOperationException or ThreadStateException) { }
            _queue?.Dispose();
            if (!_finalized && !_finalizeAttempted)
            {
                _finalizeAttempted = true;
                try { _writer.Finalize(); }
                catch { /* Explicit file finalization reports actionable failures to the caller. */ }
            }
        }
        finally
        {
            _writer.Dispose();
            _nvenc?.Dispose();
            _textureInput?.Dispose();
            _deviceManager?.Dispose();
            ReleaseMediaFoundation();
        }
    }

    /// <summary>
    /// Pixels is the rented array, which may be longer than Length; it is null for audio jobs,
    /// which carry Audio instead.
    /// </summary>
    private readonly record struct Job(
        byte[] Pixels,
        int Length,
        bool Flatten,
        RecordingAudioChunk? Audio,
        long Time,
        long Duration);
}
