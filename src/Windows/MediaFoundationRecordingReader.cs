/*
 * Opens recording files through the Media Foundation source reader to answer metadata questions
 * and to decode scaled BGRA preview frames. The four metadata methods each enter a Windows Runtime
 * apartment scope and start Media Foundation. Each reads only what it needs and turns the expected
 * failure types into a fallback value or a silent return. Once startup has succeeded, each shuts
 * Media Foundation down in a finally block. PreviewDecoder keeps its own apartment, startup and
 * reader alive across calls, so scrubbing can decode forward sequentially and reuse a cached frame
 * instead of seeking. Decoded samples go through CopyDecodedFrame into compact managed buffers,
 * using CopyRows when a 2D buffer is available, and are forced opaque when the hardware path
 * produced them.
 */
using System;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using SharpGen.Runtime;
using Vortice.MediaFoundation;
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// Decodes a finalized local recording to bounded RGB frames for the
/// non-destructive recording editor.
/// </summary>
/// <remarks>
/// No AV1 decoder is installed here. Windows must already provide the media
/// stack's AV1 support; the user is told to obtain the Microsoft Store's free
/// AV1 Video Extension when it is missing.
/// </remarks>
internal static class MediaFoundationRecordingReader
{
    /// <summary>
    /// Upper bound for either source dimension; ValidateSourceSize also rejects anything below 2
    /// pixels.
    /// </summary>
    private const int MaximumSourceDimension = 16_384;

    /// <summary>
    /// Cap in bytes on one decoded BGRA frame, checked in CopyDecodedFrame before any allocation; a
    /// 1280x720 preview needs 3,686,400 bytes, far below it.
    /// </summary>
    private const long MaximumDecodedFrameBytes = 268_435_456L;

    /// <summary>
    /// Bounds how many samples ReadFrameCore reads while looking for the requested position;
    /// running out throws instead of decoding indefinitely.
    /// </summary>
    private const int MaximumSeekDecodeSamples = 900;

    /// <summary>
    /// In 100-ns ticks this is one second; a forward jump larger than this from the cached frame
    /// makes ReadFrameCore seek instead of decoding sequentially.
    /// </summary>
    private const long MaximumSequentialDecodeGap100Nanoseconds = 10_000_000L;

    /// <summary>
    /// Bounds the tail sampling so that probing the final video sample never
    /// turns into a whole-file walk.
    /// </summary>
    private const int MaximumTailProbeSamples = 4_096;

    /// <summary>
    /// Length of the ten-second tail window probed for the final decodable
    /// video sample. The probe is additionally capped at MaximumTailProbeSamples.
    /// </summary>
    private const long TailProbeWindow100Nanoseconds = 100_000_000L;

    /// <summary>
    /// Subtype that ThrowIfAv1CannotBeDecoded compares against the native media type of the first
    /// video stream.
    /// </summary>
    private static readonly Guid Av1VideoFormat = new Guid("31305641-0000-0010-8000-00AA00389B71");

    /// <summary>
    /// Returns the presentation duration advertised by the native container.
    /// </summary>
    /// <param name="path">Finalized local WebM, MKV, or MP4 recording.</param>
    /// <param name="fallbackDuration100Nanoseconds">Duration to use if native metadata is absent or unavailable.</param>
    /// <returns>The available duration in 100-nanosecond ticks.</returns>
    internal static long ReadPresentationDuration100Nanoseconds(string path, long fallbackDuration100Nanoseconds)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Clamps the fallback to at least one tick, so a zero or negative argument still yields a
        // positive duration.
        long fallback = Math.Max(1, fallbackDuration100Nanoseconds);
        // A missing file returns before any apartment or Media Foundation startup takes place.
        if (!File.Exists(path))
        {
            return fallback;
        }

        // The using declaration disposes the apartment at method exit, after the finally below has
        // already called MFShutdown.
        using var apartment = new RoApartmentScope();
        // CheckError throws on a failed startup; because this sits before the try, no unmatched
        // MFShutdown runs in that case.
        MediaFactory.MFStartup(false).CheckError();
        try
        {
            using IMFSourceReader reader = MediaFactory.MFCreateSourceReaderFromURL(path);
            // The duration comes from the media source's presentation descriptor as unsigned
            // 100-ns ticks.
            ulong nativeDuration = reader.GetPresentationAttribute<ulong>(
                SourceReaderIndex.MediaSource,
                new MediaAttributeKey<ulong>(PresentationDescriptionAttributeKeys.Duration));
            // Zero means the container advertised no duration, and values above long.MaxValue
            // cannot be cast safely, so both cases use the fallback.
            return nativeDuration == 0uL || nativeDuration > long.MaxValue ? fallback : (long)nativeDuration;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException or COMException or SharpGenException)
        {
            // Unreadable files, missing attributes and COM errors all degrade to the fallback;
            // other exception types propagate.
            return fallback;
        }
        finally
        {
            MediaFactory.MFShutdown();
        }
    }

    /// <summary>
    /// Proves the decoder-accepted finish of the final video sample and returns
    /// a conservative editable duration. Audio-only tail remains allowed; video
    /// samples beyond the verified end are not.
    /// </summary>
    internal static long ReadDecodableVideoDuration100Nanoseconds(string path, long fallbackDuration100Nanoseconds)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        long fallback = Math.Max(1, fallbackDuration100Nanoseconds);
        if (!File.Exists(path))
        {
            return fallback;
        }

        using var apartment = new RoApartmentScope();
        MediaFactory.MFStartup(false).CheckError();
        try
        {
            using IMFSourceReader reader = MediaFactory.MFCreateSourceReaderFromURL(path);
            // Deselecting every stream and then selecting only the first video stream makes
            // ReadSample deliver video samples alone.
            reader.SetStreamSelection(SourceReaderIndex.AllStreams, false);
            reader.SetStreamSelection(SourceReaderIndex.FirstVideoStream, true);

            ulong nativeDuration = reader.GetPresentationAttribute<ulong>(
                SourceReaderIndex.MediaSource,
                new MediaAttributeKey<ulong>(PresentationDescriptionAttributeKeys.Duration));
            // The advertised duration bounds the result below; when it is absent or out of range,
            // the fallback takes its place.
            long nativeMaximum = nativeDuration == 0uL || nativeDuration > long.MaxValue ? fallback : (long)nativeDuration;
            // Probing starts ten seconds before the advertised end, or at zero for shorter files;
            // an advertised 250,000,000 ticks starts the probe at 150,000,000.
            long tailStart = Math.Max(0, nativeMaximum - TailProbeWindow100Nanoseconds);
            reader.SetCurrentPosition(tailStart);

            // Minus one marks that no sample has been seen yet, and the stride defaults to one
            // tick until a spacing or duration is observed.
            long lastStart = -1;
            long lastFinish = -1;
            long sampleStride = 1;
            bool reachedEndOfStream = false;
            for (int samples = 0; samples < MaximumTailProbeSamples; samples++)
            {
                using IMFSample? sample = reader.ReadSample(
                    SourceReaderIndex.FirstVideoStream,
                    SourceReaderControlFlag.None,
                    out int actualStreamIndex,
                    out SourceReaderFlag flags,
                    out long timestamp);

                // An error flag ends the probe with InvalidOperationException, which the catch
                // below turns into the fallback.
                if ((flags & SourceReaderFlag.Error) != 0)
                {
                    throw new InvalidOperationException("Windows Media Foundation reported an error while probing the recording video duration.");
                }

                if (sample != null)
                {
                    // Negative timestamps and durations are clamped to zero so they cannot pull
                    // the start or finish backwards.
                    long sampleStart = Math.Max(0, timestamp);
                    long sampleDuration = Math.Max(0, sample.SampleDuration);
                    // The gap between consecutive starts becomes the stride; for example, starts
                    // at 1,000,000 and 1,333,333 give 333,333.
                    if (lastStart >= 0 && sampleStart > lastStart)
                    {
                        sampleStride = sampleStart - lastStart;
                    }

                    // A sample's own positive duration overrides the gap-based stride.
                    if (sampleDuration > 0)
                    {
                        sampleStride = sampleDuration;
                    }

                    // Taking the maximum keeps the latest start and finish even if samples arrive
                    // out of timestamp order; a sample without a duration contributes only its
                    // start as a finish.
                    lastStart = Math.Max(lastStart, sampleStart);
                    lastFinish = Math.Max(lastFinish, sampleDuration > 0 ? checked(sampleStart + sampleDuration) : sampleStart);
                }

                // The probe needs end of stream to prove that the last sample seen is really the
                // final one.
                if ((flags & SourceReaderFlag.EndOfStream) != 0)
                {
                    reachedEndOfStream = true;
                    break;
                }
            }

            // Without end of stream inside the sample cap, or with no video sample at all, the
            // finish is unproven, so the smaller of the fallback and the advertised duration is
            // returned.
            if (!reachedEndOfStream || lastStart < 0)
            {
                return Math.Min(fallback, Math.Max(1, nativeMaximum));
            }

            // When no duration extends past the last start, one stride is added to it; a last
            // start of 9,666,667 with a stride of 333,333 gives 10,000,000.
            long finish = lastFinish > lastStart ? lastFinish : checked(lastStart + Math.Max(1, sampleStride));
            // The result is capped at the advertised duration and is at least one tick.
            return Math.Max(1, Math.Min(finish, Math.Max(1, nativeMaximum)));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException or COMException or SharpGenException)
        {
            return fallback;
        }
        finally
        {
            MediaFactory.MFShutdown();
        }
    }

    /// <summary>
    /// Throws when the recording is AV1 video and no installed decoder can
    /// produce NV12 frames from it. Other or unreadable media is left alone.
    /// </summary>
    internal static void ThrowIfAv1CannotBeDecoded(string path)
    {
        // Blank or missing paths return quietly instead of throwing, unlike the other query
        // methods.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }

        using var apartment = new RoApartmentScope();
        MediaFactory.MFStartup(false).CheckError();
        try
        {
            using IMFSourceReader reader = MediaFactory.MFCreateSourceReaderFromURL(path);
            reader.SetStreamSelection(SourceReaderIndex.AllStreams, false);
            reader.SetStreamSelection(SourceReaderIndex.FirstVideoStream, true);
            using IMFMediaType? native = reader.GetNativeMediaType(SourceReaderIndex.FirstVideoStream, 0);
            // Media with no video stream or a non-AV1 subtype is not this method's concern and
            // returns without further checks.
            if (native is null || native.GetGUID(MediaTypeAttributeKeys.Subtype) != Av1VideoFormat)
            {
                return;
            }

            // Requesting NV12 output makes the reader look for a decoder; SetCurrentMediaType
            // fails when no installed transform can decode the stream.
            try
            {
                using IMFMediaType target = MediaFactory.MFCreateMediaType();
                target.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
                target.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.NV12);
                reader.SetCurrentMediaType(SourceReaderIndex.FirstVideoStream, target);
            }
            catch (Exception error) when (error is COMException or SharpGenException)
            {
                // NotSupportedException is outside the outer catch filter, so this message reaches
                // the caller while every other listed failure returns quietly.
                throw new NotSupportedException(
                    "This recording is AV1 video, and this PC cannot play AV1. Install the free \"AV1 Video Extension\" from the Microsoft Store, then open the recording again.",
                    error);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException or COMException or SharpGenException)
        {
            // Any other read failure leaves the question unanswered without blocking the caller.
            return;
        }
        finally
        {
            MediaFactory.MFShutdown();
        }
    }

    /// <summary>
    /// Reads Media Foundation's exact native frame-rate ratio. Returns the
    /// fallback (zero unless it is a positive finite rate) when the stream
    /// exposes no usable rate.
    /// </summary>
    internal static double ReadNativeVideoFrameRate(string path, double fallbackFrameRate = 0)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Non-finite, zero or negative fallbacks become zero, so callers can treat zero as "no
        // known rate".
        double fallback = double.IsFinite(fallbackFrameRate) && fallbackFrameRate > 0 ? fallbackFrameRate : 0;
        if (!File.Exists(path))
        {
            return fallback;
        }

        using var apartment = new RoApartmentScope();
        MediaFactory.MFStartup(false).CheckError();
        try
        {
            using IMFSourceReader reader = MediaFactory.MFCreateSourceReaderFromURL(path);
            reader.SetStreamSelection(SourceReaderIndex.AllStreams, false);
            reader.SetStreamSelection(SourceReaderIndex.FirstVideoStream, true);
            using IMFMediaType? media = reader.GetNativeMediaType(SourceReaderIndex.FirstVideoStream, 0);
            if (media is null)
            {
                return fallback;
            }

            // The frame-rate attribute packs the numerator into the high 32 bits and the
            // denominator into the low 32 bits; 30000/1001 gives about 29.97.
            ulong packed = media.GetUInt64(MediaTypeAttributeKeys.FrameRate);
            uint numerator = unchecked((uint)(packed >> 32));
            uint denominator = unchecked((uint)(packed & 0xffffffffUL));
            // A zero part means no usable ratio and also avoids dividing by zero.
            if (numerator == 0 || denominator == 0)
            {
                return fallback;
            }

            double rate = (double)numerator / denominator;
            // Rates above 240 are treated as unusable and replaced by the fallback.
            return double.IsFinite(rate) && rate > 0 && rate <= 240 ? rate : fallback;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException or COMException or SharpGenException)
        {
            return fallback;
        }
        finally
        {
            MediaFactory.MFShutdown();
        }
    }

    /// <summary>
    /// Reads one BGRA preview frame showing
    /// <paramref name="requestedTimestamp100Nanoseconds"/>.
    /// </summary>
    public static RecordingPreviewFrame ReadPreviewFrame(
        string path,
        long requestedTimestamp100Nanoseconds,
        int maximumWidth = 1_280,
        int maximumHeight = 720)
    {
        using PreviewDecoder decoder = OpenPreviewDecoder(path, maximumWidth, maximumHeight);
        // A fresh decoder has no cached frame, so forceSeek positions the reader at the request;
        // the using disposes the decoder, and so shuts Media Foundation down, whether the read
        // succeeds or throws.
        return decoder.ReadFrame(requestedTimestamp100Nanoseconds, forceSeek: true, CancellationToken.None);
    }

    /// <summary>Cancellable variant of <see cref="ReadPreviewFrame(string, long, int, int)"/>.</summary>
    internal static RecordingPreviewFrame ReadPreviewFrameCancellable(
        string path,
        long requestedTimestamp100Nanoseconds,
        CancellationToken cancellationToken,
        int maximumWidth = 1_280,
        int maximumHeight = 720)
    {
        using PreviewDecoder decoder = OpenPreviewDecoder(path, maximumWidth, maximumHeight);
        // The token is checked between decode steps, so cancellation surfaces as
        // OperationCanceledException, and the using still releases the decoder.
        return decoder.ReadFrame(requestedTimestamp100Nanoseconds, forceSeek: true, cancellationToken);
    }

    /// <summary>
    /// Allows the editor to keep a decoder across non-critical scrub frames. One
    /// instance must be disposed where it was created; Media Foundation COM and
    /// Windows Runtime apartment ownership deliberately stay thread-bound.
    /// </summary>
    internal static PreviewDecoder OpenPreviewDecoder(string path, int maximumWidth = 1_280, int maximumHeight = 720, bool allowHardware = true)
    {
        // Hardware decoding is attempted only when allowHardware is true; the constructor falls
        // back to software when no device manager is available or the hardware open fails.
        return new PreviewDecoder(path, maximumWidth, maximumHeight, allowHardware);
    }

    /// <summary>
    /// Copies one BGRA32 sample into a stride-compact managed buffer.
    /// </summary>
    internal static RecordingPreviewFrame CopyDecodedFrame(IMFSample sample, int width, int height, long timestamp100Nanoseconds)
    {
        // No reusable buffer is passed, so this overload always allocates a new pixel array.
        return CopyDecodedFrame(sample, width, height, timestamp100Nanoseconds, null);
    }

    /// <summary>Avoids allocating a second preview buffer of up to 256 MiB during scrubbing; callers own buffer reuse.</summary>
    internal static RecordingPreviewFrame CopyDecodedFrame(IMFSample sample, int width, int height, long timestamp100Nanoseconds, byte[]? reusablePixels)
    {
        // Sizes use checked arithmetic before allocating; 1280x720 gives 5,120 bytes per row and
        // 3,686,400 bytes in all.
        int rowBytes = checked(width * 4);
        long requiredBytes = checked((long)rowBytes * height);
        if (requiredBytes <= 0 || requiredBytes > MaximumDecodedFrameBytes)
        {
            throw new NotSupportedException("The decoded recording frame is too large to preview safely.");
        }

        int length = checked((int)requiredBytes);
        // A supplied buffer is reused only when its length matches exactly. Otherwise an
        // uninitialized array is allocated, and both copy paths below overwrite every byte of it.
        byte[] pixels = reusablePixels is not null && reusablePixels.Length == length ? reusablePixels : GC.AllocateUninitializedArray<byte>(length);
        using IMFMediaBuffer buffer = sample.GetBufferByIndex(0);
        // A SharpGenException raised anywhere in the 2D path sends the copy to the contiguous
        // buffer in the catch below.
        try
        {
            using IMF2DBuffer buffer2d = buffer.QueryInterface<IMF2DBuffer>();
            // Lock2D yields the first scanline and its pitch, which can differ from the compact
            // row size, so rows are copied one at a time.
            buffer2d.Lock2D(out nint scanline0, out int pitch);
            try
            {
                CopyRows(scanline0, pitch, width, height, pixels);
            }
            finally
            {
                // Unlocking in finally keeps the buffer from staying locked when a row copy
                // throws.
                buffer2d.Unlock2D();
            }
        }
        catch (SharpGenException)
        {
            using IMFMediaBuffer contiguous = sample.ConvertToContiguousBuffer();
            // The contiguous path assumes tightly packed rows, so it copies exactly the compact
            // frame length after checking that the buffer holds at least that many bytes.
            contiguous.Lock(out nint scanline0, out int _, out int currentLength);
            try
            {
                if (currentLength < requiredBytes)
                {
                    throw new InvalidOperationException("The decoded recording frame buffer was shorter than expected.");
                }

                Marshal.Copy(scanline0, pixels, 0, pixels.Length);
            }
            finally
            {
                contiguous.Unlock();
            }
        }

        // The returned row stride is always width times four, whatever pitch the decoder used.
        return new RecordingPreviewFrame(width, height, rowBytes, timestamp100Nanoseconds, pixels);
    }

    /// <summary>
    /// Each four-byte pixel is read as a uint, so OR-ing with 0xff000000 sets the alpha byte of
    /// little-endian BGRA data without touching the colour bytes.
    /// </summary>
    private static void ForceOpaque(byte[] bgraPixels)
    {
        // Sets the alpha byte of every BGRA pixel so that hardware-decoded
        // preview frames never show through as transparent.
        Span<uint> pixels = MemoryMarshal.Cast<byte, uint>(bgraPixels.AsSpan());
        // The index is shared: the vector loop advances it by whole vectors, and the scalar loop
        // finishes from there.
        int index = 0;
        if (Vector.IsHardwareAccelerated)
        {
            // Every lane carries the alpha mask, so one OR sets alpha for Vector<uint>.Count
            // pixels at once.
            var opaque = new Vector<uint>(0xff000000);
            int vectorLength = Vector<uint>.Count;
            for (; index + vectorLength <= pixels.Length; index += vectorLength)
            {
                Span<uint> segment = pixels.Slice(index, vectorLength);
                (new Vector<uint>(segment) | opaque).CopyTo(segment);
            }
        }

        // Handles the remainder, or every pixel when vectors are not accelerated; 10 pixels with 8
        // lanes take one vector step and two scalar steps.
        for (; index < pixels.Length; index++)
        {
            pixels[index] |= 0xff000000u;
        }
    }

    /// <summary>Copies the locked rows into the compact destination, in parallel bands for large frames.</summary>
    private static void CopyRows(nint scanline0, int pitch, int width, int height, byte[] destination)
    {
        int rowBytes = checked(width * 4);
        // The magnitude is compared because a negative pitch marks bottom-up rows; row * pitch
        // then walks backwards through memory.
        if (Math.Abs((long)pitch) < rowBytes)
        {
            throw new InvalidOperationException("The decoded recording frame stride is smaller than one pixel row.");
        }

        // Frames of at least 2,097,152 bytes, such as 1024x512 BGRA, are split into up to four
        // bands, limited by processor count.
        int bands = (long)rowBytes * height >= 2_097_152L
            ? Math.Min(4, Environment.ProcessorCount)
            : 1;
        // Ceiling division covers every row; height 721 over 4 bands gives 181 rows per band, with
        // the last band holding 178.
        int rowsPerBand = (height + bands - 1) / bands;
        System.Threading.Tasks.Parallel.For(
            0,
            bands,
            new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = bands },
            band =>
            {
                // Bands write disjoint row ranges of the destination, so they can run in parallel
                // without locking.
                int firstRow = band * rowsPerBand;
                int lastRowExclusive = Math.Min(height, firstRow + rowsPerBand);
                for (int row = firstRow; row < lastRowExclusive; row++)
                {
                    checked
                    {
                        // Checked arithmetic makes an overflowing row offset throw instead of
                        // wrapping to a wrong address.
                        Marshal.Copy(nint.Add(scanline0, row * pitch), destination, row * rowBytes, rowBytes);
                    }
                }
            });
    }

    /// <summary>
    /// Scales uniformly to fit both limits and never upscales; 5120x1024 into 1280x720 takes the
    /// scale 0.25 and gives 1280x256, and each side is at least 2.
    /// </summary>
    private static (int Width, int Height) FitWithin(int width, int height, int maximumWidth, int maximumHeight)
    {
        double scale = Math.Min(1.0, Math.Min(maximumWidth / (double)width, maximumHeight / (double)height));
        int fittedWidth = Math.Max(2, (int)Math.Floor(width * scale));
        int fittedHeight = Math.Max(2, (int)Math.Floor(height * scale));
        return (fittedWidth, fittedHeight);
    }

    /// <summary>
    /// Runs before FitWithin, which would otherwise divide by a zero width or height.
    /// </summary>
    private static void ValidateSourceSize(int width, int height)
    {
        if (width < 2 || height < 2 || width > MaximumSourceDimension || height > MaximumSourceDimension)
        {
            throw new NotSupportedException("The recording has unsupported video dimensions.");
        }
    }

    /// <summary>
    /// Packs high into the upper 32 bits and low into the lower 32 bits, as FrameSize and
    /// PixelAspectRatio expect; (1280, 720) becomes 0x00000500000002D0.
    /// </summary>
    private static ulong PackPair(int high, int low) => ((ulong)unchecked((uint)high) << 32) | unchecked((uint)low);

    /// <summary>
    /// Owns one source reader plus its own apartment and Media Foundation startup for its whole
    /// lifetime, and caches the last decoded frame so that nearby scrub requests avoid decoding
    /// again.
    /// </summary>
    internal sealed class PreviewDecoder : IDisposable
    {
        private readonly RoApartmentScope _apartment;
        private readonly string _path;
        private readonly int _maximumWidth;
        private readonly int _maximumHeight;
        /// <summary>
        /// Replaced by OpenReader, both when opening and when falling back from hardware to
        /// software.
        /// </summary>
        private IMFSourceReader? _reader;
        private int _previewWidth;
        private int _previewHeight;
        private bool _hardware;
        /// <summary>
        /// The cached frame and its end tick let CanReuseLastFrame answer requests without a read;
        /// both are cleared whenever the reader's position stops following them.
        /// </summary>
        private RecordingPreviewFrame? _lastFrame;
        private long _lastFrameEnd100Nanoseconds;
        /// <summary>
        /// Records a successful startup, so Dispose calls MFShutdown only when a startup actually
        /// happened.
        /// </summary>
        private bool _mediaFoundationStarted;
        private bool _disposed;
        /// <summary>
        /// Used both to throw at end of content and to recognise that case in ReadFrame's filter,
        /// which keeps it from triggering a software fallback.
        /// </summary>
        private const string BeyondDecodableContent = "The requested preview position is beyond the decodable video content.";

        /// <summary>
        /// Opens one preview decoder, preferring the hardware decoder when a
        /// device manager is available and falling back to software decoding.
        /// </summary>
        internal PreviewDecoder(string path, int maximumWidth, int maximumHeight, bool allowHardware = true)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(path);
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("The recording preview source could not be found.", path);
            }

            if (maximumWidth < 2 || maximumHeight < 2)
            {
                throw new ArgumentOutOfRangeException(nameof(maximumWidth));
            }

            _path = path;
            _maximumWidth = maximumWidth;
            _maximumHeight = maximumHeight;
            // The apartment is created before Media Foundation starts and is released last in
            // Dispose.
            _apartment = new RoApartmentScope();
            try
            {
                MediaFactory.MFStartup(false).CheckError();
                _mediaFoundationStarted = true;
                if (allowHardware)
                {
                    // A null manager leaves _hardware false, so the software open below runs.
                    IMFDXGIDeviceManager? manager = MediaFoundationHardwareDecode.TryGetManager();
                    if (manager is not null)
                    {
                        try
                        {
                            OpenReader(manager);
                            _hardware = true;
                        }
                        catch (Exception error) when (IsDecoderFailure(error))
                        {
                            // Fall back to the software decoder and remember
                            // the failure so later opens skip the hardware path.
                            MediaFoundationHardwareDecode.Disable(error);
                        }
                    }
                }

                // Reached when hardware is disallowed, unavailable, or failed above.
                if (!_hardware)
                {
                    OpenReader();
                }
            }
            catch
            {
                // Dispose copes with a partly built decoder: a null reader and an unstarted Media
                // Foundation are both skipped.
                Dispose();
                throw;
            }
        }

        internal bool IsHardware => _hardware;

        /// <summary>
        /// NotSupportedException from size validation or a missing video stream is not counted
        /// here, so it propagates instead of triggering the software fallback.
        /// </summary>
        private static bool IsDecoderFailure(Exception failure)
            => failure is SharpGenException or COMException or InvalidOperationException;

        private void OpenReader(IMFDXGIDeviceManager? manager = null)
        {
            // Releasing the previous reader first lets a software reopen replace the hardware
            // reader without leaking it.
            _reader?.Dispose();
            _reader = null;
            using IMFAttributes attributes = MediaFactory.MFCreateAttributes(3u);
            // Advanced video processing lets the reader itself resize and convert to the RGB32
            // output requested below.
            attributes.Set(SourceReaderAttributeKeys.EnableAdvancedVideoProcessing, 1u);
            if (manager is not null)
            {
                attributes.Set(SourceReaderAttributeKeys.D3DManager, manager);
                // Lets the source reader place the decoder on the supplied device.
                attributes.Set(SinkWriterAttributeKeys.ReadwriteEnableHardwareTransforms, 1u);
            }

            IMFSourceReader reader = MediaFactory.MFCreateSourceReaderFromURL(_path, attributes);
            try
            {
                reader.SetStreamSelection(SourceReaderIndex.AllStreams, false);
                reader.SetStreamSelection(SourceReaderIndex.FirstVideoStream, true);
                using IMFMediaType native = reader.GetNativeMediaType(
                    SourceReaderIndex.FirstVideoStream,
                    0) ?? throw new NotSupportedException("The recording does not contain a readable video stream.");
                // The native frame size carries the width in the high 32 bits and the height in
                // the low 32; the checked casts throw on values above int.MaxValue.
                ulong frameSize = native.GetUInt64(MediaTypeAttributeKeys.FrameSize);
                int width = checked((int)(frameSize >> 32));
                int height = checked((int)(frameSize & 0xffffffffu));
                ValidateSourceSize(width, height);
                (_previewWidth, _previewHeight) = FitWithin(width, height, _maximumWidth, _maximumHeight);

                using IMFMediaType output = MediaFactory.MFCreateMediaType();
                output.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
                output.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32);
                // Asking for the fitted size, square pixels and progressive output makes the
                // reader do the scaling and deinterlacing, so CopyDecodedFrame receives frames
                // already at preview size.
                output.Set(MediaTypeAttributeKeys.FrameSize, PackPair(_previewWidth, _previewHeight));
                output.Set(MediaTypeAttributeKeys.PixelAspectRatio, PackPair(1, 1));
                output.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
                reader.SetCurrentMediaType(SourceReaderIndex.FirstVideoStream, output);
                // Ownership passes to the field; clearing the local stops the finally from
                // disposing it, so a reader is disposed only when setup failed before this point.
                _reader = reader;
                reader = null!;
            }
            finally
            {
                reader?.Dispose();
            }
        }

        /// <param name="forceSeek">True for a genuine seek: opening or jumping outside what sequential
        /// decoding can reach cheaply and accurately. False — the scrubber's steady-state request — lets a
        /// decoder already past the target serve the frame its decode-ahead delivered instead of paying a
        /// seek to reposition it.</param>
        internal RecordingPreviewFrame ReadFrame(long requestedTimestamp100Nanoseconds, bool forceSeek, CancellationToken cancellationToken)
        {
            // The software path has no retry, so its failures reach the caller unchanged.
            if (!_hardware)
            {
                return ReadFrameCore(requestedTimestamp100Nanoseconds, forceSeek, cancellationToken);
            }

            try
            {
                return ReadFrameCore(requestedTimestamp100Nanoseconds, forceSeek, cancellationToken);
            }
            // A decoder failure on the hardware path switches this decoder to
            // software decoding; reaching the end of the content does not.
            catch (Exception error)
            when (IsDecoderFailure(error) && !_disposed && error.Message != BeyondDecodableContent)
            {
                // Remember the failure too, so future previews start on the
                // software decoder instead of retrying the same doomed path.
                MediaFoundationHardwareDecode.Disable(error);
                // Frames from the hardware reader do not describe the new reader's position, so
                // the cache is cleared and the retry seeks.
                _hardware = false;
                _lastFrame = null;
                _lastFrameEnd100Nanoseconds = 0;
                OpenReader();
                // This retry is outside the try, so a second failure now propagates to the caller.
                return ReadFrameCore(requestedTimestamp100Nanoseconds, forceSeek: true, cancellationToken);
            }
        }

        private RecordingPreviewFrame ReadFrameCore(long requestedTimestamp100Nanoseconds, bool forceSeek, CancellationToken cancellationToken)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            IMFSourceReader reader = _reader ?? throw new ObjectDisposedException(nameof(PreviewDecoder));
            cancellationToken.ThrowIfCancellationRequested();
            // Negative requests are clamped to the start of the stream.
            long requested = Math.Max(0, requestedTimestamp100Nanoseconds);
            if (!forceSeek && CanReuseLastFrame(requested))
            {
                return _lastFrame!;
            }

            // Holds requested minus the cached timestamp, or zero with no cache; a cache at
            // 10,000,000 and a request at 25,000,000 give 15,000,000, above the one-second gap, so
            // the reader seeks.
            long backstep = _lastFrame is null ? 0 : requested - _lastFrame.Timestamp100Nanoseconds;
            // Seeks on request, on any move backwards from the cached frame, or on a forward jump
            // too large to decode cheaply; anything else keeps decoding from the current position.
            if (forceSeek || (_lastFrame is not null && requested < _lastFrame.Timestamp100Nanoseconds)
                || backstep > MaximumSequentialDecodeGap100Nanoseconds)
            {
                cancellationToken.ThrowIfCancellationRequested();
                reader.SetCurrentPosition(requested);
                // After a seek the cached frame no longer matches the reader's position.
                _lastFrame = null;
                _lastFrameEnd100Nanoseconds = 0;
            }

            for (int samples = 0; samples < MaximumSeekDecodeSamples; samples++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                using IMFSample? sample = reader.ReadSample(
                    SourceReaderIndex.FirstVideoStream,
                    SourceReaderControlFlag.None,
                    out int actualStreamIndex,
                    out SourceReaderFlag flags,
                    out long timestamp);
                // Checked again after the blocking read so a cancelled request does not go on to
                // copy a frame.
                cancellationToken.ThrowIfCancellationRequested();

                if ((flags & SourceReaderFlag.Error) != 0)
                {
                    throw new InvalidOperationException("Windows Media Foundation reported an error while decoding the recording preview.");
                }

                // End of stream with no sample means the request lies past the last decodable
                // frame.
                if ((flags & SourceReaderFlag.EndOfStream) != 0 && sample is null)
                {
                    throw new InvalidOperationException(BeyondDecodableContent);
                }

                // A null sample without end of stream is skipped but still counts toward the
                // sample cap.
                if (sample is null)
                {
                    continue;
                }

                long sampleDuration = sample.SampleDuration;
                // Skips samples that end at or before the request; a request at 1,000,000 skips
                // 600,000 lasting 333,333 but keeps 933,333 lasting 333,333. Samples without a
                // duration are kept.
                if (timestamp < requested && sampleDuration > 0 && timestamp + sampleDuration <= requested)
                {
                    continue;
                }

                cancellationToken.ThrowIfCancellationRequested();
                var frame = CopyDecodedFrame(sample, _previewWidth, _previewHeight, timestamp);
                // Frames from the hardware path get full alpha before they are cached or returned.
                if (_hardware)
                {
                    ForceOpaque(frame.BgraPixels);
                }

                cancellationToken.ThrowIfCancellationRequested();
                // Caching happens only after the final cancellation check, so a cancelled call
                // leaves the cache cleared or at the previous frame.
                _lastFrame = frame;
                // A zero or negative duration records an end equal to the start, so
                // CanReuseLastFrame answers only a request at exactly that timestamp.
                _lastFrameEnd100Nanoseconds = sampleDuration > 0 ? checked(timestamp + sampleDuration) : timestamp;
                return frame;
            }

            throw new InvalidOperationException("The requested preview position could not be reached within the bounded decode window.");
        }

        private bool CanReuseLastFrame(long requestedTimestamp100Nanoseconds)
        {
            if (_lastFrame is null)
            {
                return false;
            }

            // A request at or up to one frame duration before the cached frame is answered with
            // it; this is the decode-ahead case described for forceSeek. Earlier requests seek.
            if (requestedTimestamp100Nanoseconds <= _lastFrame.Timestamp100Nanoseconds
                && _lastFrame.Timestamp100Nanoseconds - requestedTimestamp100Nanoseconds
                    <= _lastFrameEnd100Nanoseconds - _lastFrame.Timestamp100Nanoseconds)
            {
                return true;
            }

            // Otherwise the cached frame serves requests from its timestamp up to its end; a frame
            // at 1,000,000 ending at 1,333,333 serves 1,200,000 but not 1,333,333.
            return _lastFrameEnd100Nanoseconds > _lastFrame.Timestamp100Nanoseconds
                && requestedTimestamp100Nanoseconds < _lastFrameEnd100Nanoseconds;
        }

        public void Dispose()
        {
            // Repeated calls return at once, which also makes the constructor's cleanup call
            // harmless.
            if (_disposed)
            {
                return;
            }

            // Setting the flag first makes ReadFrameCore throw ObjectDisposedException and keeps
            // ReadFrame's filter from reopening a reader.
            _disposed = true;
            _lastFrame = null;
            _reader?.Dispose();
            _reader = null;
            // Balance this decoder's own Media Foundation startup.
            if (_mediaFoundationStarted)
            {
                _mediaFoundationStarted = false;
                MediaFactory.MFShutdown();
            }

            // The apartment is released last, after the reader and Media Foundation have been shut
            // down inside it.
            _apartment.Dispose();
        }
    }
}
