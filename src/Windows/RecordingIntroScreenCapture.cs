/*
 * Captures still frames from a recording's source file for two uses: a few sample PNGs spread
 * across the trimmed range, and a single handoff frame at the start of an intro or the end of an
 * outro. The handoff path first renders a short composed segment through the export session,
 * keeping only one frame via a private writer, and falls back to decoding the raw source frame
 * when that yields nothing. Redaction is applied to every source-decoded frame before encoding.
 * Listed read and codec exceptions are caught, so a failed frame is skipped or turned into null.
 */
using System.Runtime.InteropServices;
using GaldaVio.Core;
using GaldaVio.Imaging;
using SkiaSharp;

namespace GaldaVio.Windows;

internal static class RecordingIntroScreenCapture
{
    /// <summary>
    /// Size limits passed to the preview reader for the sample frames.
    /// </summary>
    private const int MaximumWidth = 1600;
    private const int MaximumHeight = 1000;
    /// <summary>
    /// 2,000,000 units of 100 ns is 0.2 seconds, the length of the segment rendered for a composed
    /// handoff.
    /// </summary>
    private static readonly long HandoffWindow100Nanoseconds = 2_000_000;
    private const int HandoffMaximumWidth = 1920;
    private const int HandoffMaximumHeight = 1200;
    /// <summary>
    /// Encoded handoff frames larger than 4 MiB are discarded and null is returned instead.
    /// </summary>
    private const int MaximumHandoffFrameBytes = 4 * 1024 * 1024;

    public static IReadOnlyList<byte[]>? Capture(RecordingEditState state, int count = 3)
    {
        var path = state.Source.FilePath;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path) || count <= 0)
        {
            return null;
        }

        var trim = state.Trim;
        // When no trim is set, the samples span the whole source starting at zero.
        long start = trim.Duration100Nanoseconds > 0 ? trim.Start100Nanoseconds : 0;
        long duration = trim.Duration100Nanoseconds > 0 ? trim.Duration100Nanoseconds : state.Source.Duration100Nanoseconds;
        var output = new List<byte[]>(count);
        for (var index = 0; index < count; index++)
        {
            // Spreads samples between 20% and 80% of the range. With count 3, the fractions are
            // 0.20, 0.50 and 0.80, and a single sample uses the midpoint.
            var fraction = count == 1 ? 0.5 : 0.20 + 0.60 * index / (count - 1);
            try
            {
                // Redaction is painted before encoding, so the returned images never contain
                // unredacted pixels.
                var frame = RecordingRedactionPainter.Apply(
                    MediaFoundationRecordingReader.ReadPreviewFrame(
                        path,
                        start + (long)(duration * fraction),
                        MaximumWidth,
                        MaximumHeight),
                    state);
                var encoded = Encode(frame);
                if (encoded is not null)
                {
                    output.Add(encoded);
                }
            }
            catch (Exception exception) when (exception is IOException
                or InvalidOperationException
                or InvalidDataException
                or COMException
                or ArgumentException)
            {
            }
        }

        // Returns null rather than an empty list when every frame failed.
        return output.Count > 0 ? output : null;
    }

    public static byte[]? CaptureHandoff(RecordingEditState state, bool outro)
    {
        var path = state.Source.FilePath;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return null;
        }

        // Normalizing against the source duration keeps the trim inside the file before the
        // handoff window is derived from it.
        var trim = state.Trim.Normalize(state.Source.Duration100Nanoseconds);
        try
        {
            // The composed render reflects edits such as background and layout; the raw source
            // frame is used only when that render yields nothing.
            return CaptureComposedHandoff(state, trim, outro)
                ?? CaptureSourceHandoff(state, path, trim, outro);
        }
        catch (Exception exception) when (exception is IOException
            or InvalidOperationException
            or InvalidDataException
            or COMException
            or ArgumentException
            or NotSupportedException
            or UnauthorizedAccessException
            or SharpGen.Runtime.SharpGenException)
        {
            return null;
        }
    }

    /// <summary>
    /// Leaves the state unchanged unless an enabled intro uses video and a frame was actually
    /// captured.
    /// </summary>
    public static RecordingEditState WithCurrentHandoff(RecordingEditState state)
    {
        var intro = state.Intro;
        if (intro is null || !intro.IsEnabled || !intro.ResolveStyle().UsesVideo)
        {
            return state;
        }

        var frame = CaptureHandoff(state, intro.IsOutro);
        return frame is null ? state : state with { Intro = intro with { HandoffFrame = frame } };
    }

    private static byte[]? CaptureComposedHandoff(RecordingEditState state, RecordingTrimRange trim, bool outro)
    {
        // Takes the shorter of 0.2 s and the trim, so a 0.1 s trim renders all 0.1 s.
        long duration = Math.Min(HandoffWindow100Nanoseconds, trim.Duration100Nanoseconds);
        // An outro takes the window ending at the trim end; an intro takes the window starting at
        // the trim start.
        var singleFrame = outro
            ? state.WithTrim(trim.End100NanosecondsExclusive - duration, trim.End100NanosecondsExclusive)
            : state.WithTrim(trim.Start100Nanoseconds, trim.Start100Nanoseconds + duration);
        // Removing the intro and turning off motion blur means the render covers only the
        // recording itself.
        var composed = singleFrame
            .WithIntro(null)
            .WithMotionBlur(RecordingTemporalMotionBlurSettings.Off);
        HandoffFrameWriter? writer = null;
        var result = MediaFoundationRecordingExportSession.RenderFrames(
            composed,
            plan =>
            {
                // The writer is created inside the callback because the encode size is only known
                // from the export plan. An intro keeps the first frame, and an outro lets each
                // later frame overwrite it, so the last frame remains.
                writer = new HandoffFrameWriter(plan.EncodeWidth, plan.EncodeHeight, keepFirst: !outro);
                return writer;
            },
            CancellationToken.None);
        if (!result.Succeeded || writer?.Pixels is not { } pixels)
        {
            return null;
        }

        return EncodeHandoff(
            pixels,
            writer.Width,
            writer.Height,
            keepAlpha: !state.Background.IsLegacy && !state.Background.IsOpaque);
    }

    private static byte[]? CaptureSourceHandoff(
        RecordingEditState state,
        string path,
        RecordingTrimRange trim,
        bool outro)
    {
        // An outro samples 1,000,000 units (0.1 s) before the trim end, clamped to the trim start
        // for shorter trims.
        long sampleTime = outro ? trim.Start100Nanoseconds + Math.Max(0, trim.Duration100Nanoseconds - 1_000_000) : trim.Start100Nanoseconds;
        var frame = RecordingRedactionPainter.Apply(
            MediaFoundationRecordingReader.ReadPreviewFrame(
                path,
                sampleTime,
                HandoffMaximumWidth,
                HandoffMaximumHeight),
            state);
        var encoded = Encode(frame, SKEncodedImageFormat.Jpeg, 90);
        return encoded is { Length: <= MaximumHandoffFrameBytes } ? encoded : null;
    }

    private static byte[]? EncodeHandoff(byte[] pixels, int width, int height, bool keepAlpha)
    {
        using var source = SKImage.FromPixelCopy(
            new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul),
            pixels,
            width * 4);
        if (source is null)
        {
            return null;
        }

        // Only ever shrinks to fit. For example, 3840x2160 gives min(0.5, 0.556) = 0.5, which
        // produces 1920x1080.
        var scale = Math.Min(1d, Math.Min(HandoffMaximumWidth / (double)width, HandoffMaximumHeight / (double)height));
        var outputInfo = new SKImageInfo(
            Math.Max(1, (int)Math.Round(width * scale)),
            Math.Max(1, (int)Math.Round(height * scale)),
            SKColorType.Bgra8888,
            keepAlpha ? SKAlphaType.Premul : SKAlphaType.Opaque);
        using var surface = SKSurface.Create(outputInfo);
        if (surface is null)
        {
            return null;
        }

        // Without alpha, the surface is cleared to black so that transparent pixels in the source
        // do not encode as undefined colour.
        surface.Canvas.Clear(keepAlpha ? SKColors.Transparent : SKColors.Black);
        surface.Canvas.DrawImage(
            source,
            new SKRect(0, 0, outputInfo.Width, outputInfo.Height),
            new SKSamplingOptions(SKCubicResampler.Mitchell));
        using var snapshot = surface.Snapshot();
        // PNG preserves transparency, while JPEG at quality 90 is used for opaque frames.
        using var data = snapshot.Encode(keepAlpha ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, 90);
        var encoded = data?.ToArray();
        return encoded is { Length: <= MaximumHandoffFrameBytes } ? encoded : null;
    }

    private static byte[]? Encode(
        RecordingPreviewFrame frame,
        SKEncodedImageFormat format = SKEncodedImageFormat.Png,
        int quality = 100)
    {
        if (frame.Width <= 0 || frame.Height <= 0)
        {
            return null;
        }

        using var bitmap = new SKBitmap(new SKImageInfo(
            frame.Width,
            frame.Height,
            SKColorType.Bgra8888,
            SKAlphaType.Opaque));
        // Copies row by row because the source stride and the bitmap's RowBytes may include
        // padding beyond width times 4.
        int rowLength = frame.Width * 4;
        IntPtr destination = bitmap.GetPixels();
        for (int y = 0; y < frame.Height; y++)
        {
            Marshal.Copy(frame.BgraPixels, y * frame.Stride, destination + y * bitmap.RowBytes, rowLength);
        }

        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(format, quality);
        return data?.ToArray();
    }

    private sealed class HandoffFrameWriter(int width, int height, bool keepFirst)
        : IRecordingVideoFrameWriter
    {
        public int Width { get; } = width;

        public int Height { get; } = height;

        public byte[]? Pixels { get; private set; }

        /// <summary>
        /// Collects BGRA frames from the export render; audio, finalization and disposal do nothing
        /// because only pixels are kept.
        /// </summary>
        public void WriteFrame(byte[] bgraPixels, long sampleTime100Ns, long sampleDuration100Ns)
        {
            if (keepFirst && Pixels is not null)
            {
                return;
            }

            // The buffer is allocated once at the plan size, and only the first Width*Height*4
            // bytes of each frame are copied.
            Pixels ??= new byte[Width * Height * 4];
            bgraPixels.AsSpan(0, Pixels.Length).CopyTo(Pixels);
        }

        public void WriteAudio(RecordingAudioChunk chunk)
        {
        }

        public void FinalizeFile()
        {
        }

        public void Dispose()
        {
        }
    }
}
