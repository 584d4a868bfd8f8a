/*
 * Opens a camera as a DirectShow filter graph of source, sample grabber and null renderer, and
 * turns each buffer the grabber hands over into top-down BGRA for a caller's handler. Start first
 * lets the grabber accept any video type. If Build reports an unreadable format, or throws a COM,
 * not-supported or cast error, Start tears that graph down and builds a second one asking for
 * RGB32. Build reads the connected size and subtype into the Callback before registering it and
 * running the graph. Callback reuses one output buffer under a lock that serializes conversion,
 * the handler call and Close, while CameraPixels does the per-format conversion.
 */
using System.Diagnostics;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace GaldaVio.Windows;

/// <summary>
/// Captures one camera through DirectShow and hands on each frame as tightly packed top-down BGRA,
/// converting the YUV formats cameras commonly serve.
/// </summary>
internal sealed class RecordingDirectShowCapture : IDisposable
{
    /// <summary>Largest frame accepted; anything beyond is taken as a bogus size.</summary>
    private const int MaximumWidth = 3840;
    /// <summary>
    /// Together with MaximumWidth this bounds the reused BGRA buffer; at the maximum it is 3840 *
    /// 2160 * 4 = 33,177,600 bytes, well inside the checked int multiply in SetLayout.
    /// </summary>
    private const int MaximumHeight = 2160;

    /// <summary>
    /// Create instantiates the first four identifiers as COM classes; the rest are matched against
    /// or written into media types and pin categories.
    /// </summary>
    private static readonly Guid FilterGraph = new("E436EBB3-524F-11CE-9F53-0020AF0BA770");
    private static readonly Guid CaptureGraphBuilder2 = new("BF87B6E1-8C27-11D0-B3F0-00AA003761C5");
    private static readonly Guid SampleGrabber = new("C1F400A0-3F08-11D3-9F0B-006008039E37");
    private static readonly Guid NullRenderer = new("C1F400A4-3F08-11D3-9F0B-006008039E37");
    private static readonly Guid MediaTypeVideo = new("73646976-0000-0010-8000-00AA00389B71");
    private static readonly Guid MediaSubtypeRgb32 = new("E436EB7E-524F-11CE-9F53-0020AF0BA770");
    private static readonly Guid PinCategoryCapture = new("FB6C4281-0353-11D1-905F-0000C0CC16BA");
    private static readonly Guid FormatVideoInfo = new("05589F80-C356-11CE-BF01-00AA0055595A");
    private static readonly Guid FormatVideoInfo2 = new("F72A76A0-EB0A-11D0-ACE4-0000C0CC16BA");

    /// <summary>What the graph built, for the recording diagnostic.</summary>
    internal static string DebugGraph { get; private set; } = "none";

    /// <summary>
    /// Created once per instance and handed to SetCallback; the field keeps a managed reference for
    /// as long as the graph may call it.
    /// </summary>
    private readonly Callback _callback;
    private IMediaControl? _control;
    private ISampleGrabber? _grabber;
    /// <summary>
    /// Every COM object Create makes, plus the bound camera source, in creation order so Dispose
    /// can release them in reverse.
    /// </summary>
    private readonly List<object> _owned = new();
    private bool _disposed;

    /// <summary>
    /// The span points at the callback's single frame buffer, which the next frame overwrites, so a
    /// handler that keeps pixels must copy them before returning.
    /// </summary>
    internal delegate void FrameHandler(ReadOnlySpan<byte> bgra, int width, int height, long systemTime100Nanoseconds);

    private RecordingDirectShowCapture(FrameHandler handler) => _callback = new Callback(handler);

    /// <summary>
    /// Tries the camera's own format first; when that cannot be read, the graph is built again asking for RGB32.
    /// </summary>
    public static RecordingDirectShowCapture Start(string deviceId, FrameHandler handler)
    {
        // A NotSupportedException from the size check in Build is caught here too, so an
        // out-of-range size also falls through to the RGB32 attempt.
        var attempt = new RecordingDirectShowCapture(handler);
        try
        {
            if (attempt.Build(deviceId, ownFormat: true))
            {
                return attempt;
            }
        }
        catch (Exception exception) when (exception is COMException or NotSupportedException or InvalidCastException)
        {
        }

        // Releases the first graph's COM objects before the second graph binds the same device
        // again.
        attempt.Dispose();
        var fallback = new RecordingDirectShowCapture(handler);
        try
        {
            // Exceptions from the second attempt are not filtered; they reach the caller after its
            // objects are released.
            fallback.Build(deviceId, ownFormat: false);
            return fallback;
        }
        catch
        {
            fallback.Dispose();
            throw;
        }
    }

    /// <returns>False when the camera serves a picture format this cannot read.</returns>
    private bool Build(string deviceId, bool ownFormat)
    {
        // Each Create call adds its object to _owned, so a throw anywhere below still leaves
        // everything built so far for Dispose to release.
        var graph = (IGraphBuilder)Create(FilterGraph);
        var builder = (ICaptureGraphBuilder2)Create(CaptureGraphBuilder2);
        Check(builder.SetFiltergraph(graph));

        var source = RecordingDirectShowCameras.Bind(deviceId);
        _owned.Add(source);
        Check(graph.AddFilter(source, "Camera"));

        var sample = (IBaseFilter)Create(SampleGrabber);
        _grabber = (ISampleGrabber)sample;
        // With ownFormat only the major type is set, so the grabber accepts whatever video subtype
        // the camera offers; otherwise it insists on RGB32 with a VIDEOINFOHEADER format block.
        var wanted = ownFormat
            ? new AmMediaType { MajorType = MediaTypeVideo }
            : new AmMediaType { MajorType = MediaTypeVideo, SubType = MediaSubtypeRgb32, FormatType = FormatVideoInfo };
        // The grabber's accepted type must be set before RenderStream connects pins, because it is
        // consulted during connection.
        Check(_grabber!.SetMediaType(wanted));
        Check(graph.AddFilter(sample, "Grabber"));
        var renderer = (IBaseFilter)Create(NullRenderer);
        Check(graph.AddFilter(renderer, "Null"));

        // The capture pin first, then any video pin.
        if (RenderStream(builder, PinCategoryCapture, source, sample, renderer) < 0)
        {
            // A null category lets the builder use any output pin carrying video, for sources
            // without a pin in the capture category.
            Check(RenderStream(builder, null, source, sample, renderer));
        }

        var connected = new AmMediaType();
        // The connected type's format block is allocated on the caller's behalf, so the finally
        // below frees it on every path, including the early return and the size exception.
        Check(_grabber.GetConnectedMediaType(connected));
        string Name;
        try
        {
            ReadSize(connected, out int width, out int height, out bool bottomUp);
            // Example: a camera reporting 4096 x 2160 exceeds MaximumWidth and throws, which Start
            // treats like an unreadable format.
            if (width <= 0 || height <= 0 || width > MaximumWidth || height > MaximumHeight)
            {
                throw new NotSupportedException($"The camera streams {width} x {height}, outside the supported sizes.");
            }

            if (CameraPixels.LayoutOf(connected.SubType, width, height) is not { } layout)
            {
                return false;
            }

            _callback.SetLayout(width, height, layout, bottomUp);
            Name = $"{layout} {width}x{height}";
        }
        finally
        {
            FreeMediaType(connected);
        }

        // Buffering off and one-shot off mean every sample goes straight to the callback and the
        // graph keeps running after the first.
        Check(_grabber.SetBufferSamples(false));
        Check(_grabber.SetOneShot(false));
        // Method 1 selects BufferCB, which receives a pointer to the sample data and its length;
        // SampleCB is then never used.
        Check(_grabber.SetCallback(_callback, whichMethod: 1));
        // With no reference clock the null renderer does not wait on presentation times, so frames
        // reach the callback as soon as they arrive.
        Check(((IMediaFilter)graph).SetSyncSource(IntPtr.Zero));
        _control = (IMediaControl)graph;
        int runResult = _control.Run();
        Check(runResult);
        // A zero timeout only samples the current state for the diagnostic string; it does not
        // wait for the graph to finish starting.
        int stateResult = _control.GetState(0, out int state);
        DebugGraph = $"{Name}, run {runResult:X8}, state {state} ({stateResult:X8})";
        return true;
    }

    private object Create(Guid clsid)
    {
        var instance = Activator.CreateInstance(Type.GetTypeFromCLSID(clsid, throwOnError: true)!)!;
        _owned.Add(instance);
        return instance;
    }

    /// <summary>
    /// Returns the raw HRESULT instead of throwing, so Build can test the capture-pin attempt and
    /// fall back to any video pin.
    /// </summary>
    private static int RenderStream(ICaptureGraphBuilder2 builder, Guid? category, IBaseFilter source, IBaseFilter grabber, IBaseFilter renderer)
    {
        IntPtr categoryPointer = IntPtr.Zero;
        // RenderStream takes the media type and category as GUID pointers; 16 bytes is the size of
        // a Guid, and a zero category pointer means no category filter.
        IntPtr any = Marshal.AllocCoTaskMem(16);
        try
        {
            Marshal.StructureToPtr(MediaTypeVideo, any, fDeleteOld: false);
            if (category is { } value)
            {
                categoryPointer = Marshal.AllocCoTaskMem(16);
                Marshal.StructureToPtr(value, categoryPointer, fDeleteOld: false);
            }

            return builder.RenderStream(categoryPointer, any, source, grabber, renderer);
        }
        finally
        {
            Marshal.FreeCoTaskMem(any);
            if (categoryPointer != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(categoryPointer);
            }
        }
    }

    private static void ReadSize(AmMediaType type, out int width, out int height, out bool bottomUp)
    {
        // The offset at which the bitmap header starts inside each known format block; any other
        // format type gets -1 and is rejected. For a VIDEOINFOHEADER the width is read at byte 52
        // and the height at byte 56, so FormatSize must be at least 60.
        int width0 = type.FormatType == FormatVideoInfo ? 48 : type.FormatType == FormatVideoInfo2 ? 72 : -1;
        if (width0 < 0 || type.Format == IntPtr.Zero || type.FormatSize < width0 + 12)
        {
            throw new NotSupportedException("The camera did not describe its picture size.");
        }

        width = Marshal.ReadInt32(type.Format, width0 + 4);
        int height0 = Marshal.ReadInt32(type.Format, width0 + 8);
        // BITMAPINFOHEADER: biWidth at +4, biHeight at +8 - a negative height means rows run top down.
        bottomUp = height0 > 0;
        // Example: a height of -480 gives bottomUp false and height 480, while +480 gives bottomUp
        // true.
        height = Math.Abs(height0);
    }

    /// <summary>
    /// Frees the format block and releases the optional interface pointer, then zeroes both so a
    /// repeated call does nothing.
    /// </summary>
    private static void FreeMediaType(AmMediaType type)
    {
        if (type.Format != IntPtr.Zero)
        {
            Marshal.FreeCoTaskMem(type.Format);
        }

        if (type.Unknown != IntPtr.Zero)
        {
            Marshal.Release(type.Unknown);
        }

        type.Format = IntPtr.Zero;
        type.Unknown = IntPtr.Zero;
    }

    /// <summary>
    /// The COM interfaces here keep their HRESULTs, so any negative value is turned into the
    /// matching exception here.
    /// </summary>
    private static void Check(int result)
    {
        if (result < 0)
        {
            Marshal.ThrowExceptionForHR(result);
        }
    }

    public void Dispose()
    {
        // The guard keeps COM objects from being released twice when Start disposes an attempt
        // that is later disposed again.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        try
        {
            // Stopping first and then detaching the callback keeps the graph from delivering
            // frames into objects that are about to be released.
            _control?.Stop();
        }
        catch (COMException)
        {
        }

        try
        {
            _grabber?.SetCallback(null, 1);
        }
        catch (COMException)
        {
        }

        // Close waits for the callback lock, so a frame being converted finishes first and any
        // later BufferCB call is rejected.
        _callback.Close();
        // Released in reverse creation order, so the grabber, renderer and source go before the
        // graph that holds them.
        for (int index = _owned.Count - 1; index >= 0; index--)
        {
            if (Marshal.IsComObject(_owned[index]))
            {
                Marshal.ReleaseComObject(_owned[index]);
            }
        }

        _owned.Clear();
    }

    /// <summary>Invoked on the graph's callback thread with tightly packed top-down BGRA.</summary>
    public sealed class Callback : ISampleGrabberCallback
    {
        private readonly FrameHandler _handler;
        private readonly object _sync = new();
        private byte[] _frame = Array.Empty<byte>();
        private int _width;
        private int _height;
        private CameraPixels.Layout _layout;
        private bool _bottomUp;
        private bool _closed;

        internal Callback(FrameHandler handler) => _handler = handler;

        /// <summary>
        /// The buffer is sized for tightly packed BGRA; for 1920x1080 that is 8,294,400 bytes.
        /// </summary>
        internal void SetLayout(int width, int height, CameraPixels.Layout layout, bool bottomUp)
        {
            lock (_sync)
            {
                _width = width;
                _height = height;
                _layout = layout;
                _bottomUp = bottomUp;
                // Shared by every Callback instance, so the diagnostic shows the last layout set
                // by any capture.
                s_layout = $"{layout} {width}x{height}{(bottomUp ? " bottom-up" : "")}";
                _frame = new byte[checked(width * height * 4)];
            }
        }

        internal void Close()
        {
            lock (_sync)
            {
                _closed = true;
            }
        }

        /// <summary>
        /// Unused because SetCallback selects BufferCB; returning 0 reports success.
        /// </summary>
        public int SampleCB(double sampleTime, IntPtr sample) => 0;

        /// <summary>
        /// Static and shared across instances; updated with Interlocked because callbacks from
        /// different graphs may run concurrently.
        /// </summary>
        private static int s_calls;
        private static int s_rejected;
        private static string s_layout = "none";

        internal static string DebugCounts => $"callbacks {s_calls}, rejected {s_rejected}, layout {s_layout}";

        public int BufferCB(double sampleTime, IntPtr buffer, int bufferLength)
        {
            Interlocked.Increment(ref s_calls);
            // Converts Stopwatch ticks to 100-nanosecond units before taking the lock, so time
            // spent waiting on the lock is not added to the timestamp. With a frequency of
            // 10,000,000 the factor is exactly 1.
            long systemTime = (long)(Stopwatch.GetTimestamp() * (10_000_000.0 / Stopwatch.Frequency)); // QueryPerformanceCounter
            lock (_sync)
            {
                // _width stays 0 until SetLayout runs. The length check guards against short
                // buffers; for NV12 at 640x480 fewer than 460,800 bytes are rejected.
                if (_closed || buffer == IntPtr.Zero || _width == 0 || bufferLength < CameraPixels.SourceBytes(_layout, _width, _height))
                {
                    Interlocked.Increment(ref s_rejected);
                    return 0;
                }

                CameraPixels.ToBgra(buffer, _layout, _width, _height, _bottomUp, _frame);
                try
                {
                    // The handler runs inside the lock, so a slow handler delays later frames and
                    // Close; an InvalidOperationException it throws is dropped, while other
                    // exceptions propagate to the caller of BufferCB.
                    _handler(_frame, _width, _height, systemTime);
                }
                catch (InvalidOperationException)
                {
                }
            }

            return 0;
        }
    }

    /// <summary>DirectShow AM_MEDIA_TYPE, marshalled by hand.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private sealed class AmMediaType
    {
        public Guid MajorType;
        public Guid SubType;
        public int FixedSizeSamples;
        public int TemporalCompression;
        public int SampleSize;
        public Guid FormatType;
        public IntPtr Unknown;
        public int FormatSize;
        public IntPtr Format;
    }

    #region COM

    /// <summary>
    /// COM interop maps declared methods to vtable slots in order, so methods that are never called
    /// are still declared to keep later slots in place. PreserveSig returns each HRESULT for Check
    /// to inspect.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("93E5A4E0-2D50-11D2-ABFA-00A0C9C6E38D")]
    private interface ICaptureGraphBuilder2
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetFiltergraph(IGraphBuilder graph);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetFiltergraph(out IGraphBuilder graph);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetOutputFileName(IntPtr type, IntPtr file, out IBaseFilter multiplexer, out IntPtr sink);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int FindInterface(IntPtr category, IntPtr type, IBaseFilter filter, ref Guid iid, [MarshalAs(UnmanagedType.IUnknown)] out object found);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int RenderStream(IntPtr category, IntPtr type, [MarshalAs(UnmanagedType.IUnknown)] object source, IBaseFilter compressor, IBaseFilter renderer);
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("56A868A9-0AD4-11CE-B03A-0020AF0BA770")]
    private interface IGraphBuilder
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int AddFilter(IBaseFilter filter, [MarshalAs(UnmanagedType.LPWStr)] string name);
    }

    /// <summary>
    /// Declared as dual, so the dispatch methods come before Run in the vtable.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("56A868B1-0AD4-11CE-B03A-0020AF0BA770")]
    private interface IMediaControl
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Run();

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Pause();

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Stop();

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetState(int timeoutMilliseconds, out int state);
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("56A86899-0AD4-11CE-B03A-0020AF0BA770")]
    private interface IMediaFilter
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetClassID(out Guid classId);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Stop();

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Pause();

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Run(long start);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetState(int timeoutMilliseconds, out int state);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetSyncSource(IntPtr clock);
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("6B652FFF-11FE-4FCE-92AD-0266B5D7C78F")]
    private interface ISampleGrabber
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetOneShot([MarshalAs(UnmanagedType.Bool)] bool oneShot);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetMediaType([In] AmMediaType type);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetConnectedMediaType([In][Out] AmMediaType type);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetBufferSamples([MarshalAs(UnmanagedType.Bool)] bool bufferThem);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetCurrentBuffer(ref int size, IntPtr buffer);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetCurrentSample(out IntPtr sample);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetCallback(ISampleGrabberCallback callback, int whichMethod);
    }

    #endregion
}

/// <summary>
/// Converts the formats a camera actually serves to BGRA, through limited-range BT.709/BT.601 weights.
/// </summary>
internal static class CameraPixels
{
    /// <summary>
    /// Subtypes that LayoutOf maps directly to packed RGB layouts before trying the
    /// four-character-code form.
    /// </summary>
    private static readonly Guid Rgb32 = new("E436EB7E-524F-11CE-9F53-0020AF0BA770");
    private static readonly Guid Argb32 = new("773C9AC0-3274-11D0-B724-00AA006C1A01");
    private static readonly Guid Rgb24 = new("E436EB7D-524F-11CE-9F53-0020AF0BA770");

    /// <summary>BT.709 limited range, used at 720 lines and above.</summary>
    private static readonly Matrix Bt709 = new(459, 55, 136, 541);
    /// <summary>
    /// BT.601 limited range, used below 720 lines.
    /// </summary>
    private static readonly Matrix Bt601 = new(409, 100, 208, 516);

    /// <summary>Null for a format that cannot be read.</summary>
    public static Layout? LayoutOf(Guid subtype, int width, int height)
    {
        if (subtype == Rgb32 || subtype == Argb32)
        {
            return Layout.Bgra;
        }

        if (subtype == Rgb24)
        {
            return Layout.Bgr;
        }

        // Takes the first four GUID bytes as a little-endian code, accepted only when the
        // remaining bytes match the fixed tail checked on the next line.
        int code = BitConverter.ToInt32(subtype.ToByteArray(), 0);
        Layout? layout = subtype == new Guid(code, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71) ? code switch
        {
            0x3231564E => Layout.Nv12,      // NV12
            0x30323449 or 0x56555949 => Layout.I420, // I420 / IYUV
            0x32315659 => Layout.Yv12,      // YV12
            0x32595559 or 0x56595559 => Layout.Yuy2, // YUY2 / YUYV
            0x59565955 => Layout.Uyvy,      // UYVY
            _ => null,
        } : null;

        // Even dimensions: interleaved pairs and quarter-size chroma planes cannot describe odd edges.
        if (layout is Layout.Yuy2 or Layout.Uyvy && width % 2 != 0
            || layout is Layout.Nv12 or Layout.I420 or Layout.Yv12 && (width % 2 != 0 || height % 2 != 0))
        {
            // Example: YUY2 at 641 wide returns null, so Build returns false and Start retries
            // with RGB32.
            return null;
        }

        return layout;
    }

    /// <summary>Bytes one frame of the layout needs: packed strides pad to a 4-byte boundary.</summary>
    public static long SourceBytes(Layout layout, int width, int height) => layout switch
    {
        Layout.Bgra => 4L * width * height,
        Layout.Bgr => (long)BgrStride(width) * height,
        Layout.Yuy2 or Layout.Uyvy => 2L * width * height,
        _ => 3L * width * height / 2, // NV12, I420 and YV12 all occupy 12 bits a pixel.
    };

    /// <summary>
    /// Converts a frame the camera wrote into tightly packed top-down BGRA; <c>bottomUp</c> flips RGB frames
    /// whose rows are stored bottom first.
    /// </summary>
    public static unsafe void ToBgra(IntPtr source, Layout layout, int width, int height, bool bottomUp, byte[] destination)
    {
        // Example: 1280x720 uses BT.709 and 640x480 uses BT.601.
        Matrix matrix = height >= 720 ? Bt709 : Bt601;
        bool flip = bottomUp && layout is Layout.Bgra or Layout.Bgr;
        // Only frames of at least a million pixels are split. 1280x720 (921,600) stays in one
        // band, while 1920x1080 gets between 1 and 4 bands, one fewer than the processor count.
        int bands = (long)width * height >= 1_000_000L ? Math.Clamp(Environment.ProcessorCount - 1, 1, 4) : 1;
        // The pin holds until Parallel.For returns, which is after every band has finished, so the
        // raw target pointer stays valid throughout.
        fixed (byte* target = destination)
        {
            IntPtr to = (IntPtr)target;
            if (bands == 1)
            {
                // Each band writes only its own output rows and reads the source without writing
                // it. With 1080 rows and 4 bands the ranges are 0, 270, 540, 810 and 1080.
                Rows(source, to, layout, width, height, flip, matrix, 0, height);
            }
            else
            {
                // Whole 2x2 blocks per band, so every chroma sample is read by one band only.
                System.Threading.Tasks.Parallel.For(0, bands, band =>
                    Rows(source, to, layout, width, height, flip, matrix,
                        height * band / bands, height * (band + 1) / bands));
            }
        }
    }

    /// <summary>
    /// Converts rows firstRow up to endRow. Output rows are always packed at width * 4 bytes, and
    /// each case locates its source row from the layout.
    /// </summary>
    private static unsafe void Rows(IntPtr source, IntPtr target, Layout layout, int width, int height, bool flip, Matrix matrix, int firstRow, int endRow)
    {
        byte* input = (byte*)source;
        long planes = (long)width * height;
        for (int row = firstRow; row < endRow; row++)
        {
            uint* output = (uint*)(target + (nint)((long)row * width * 4));
            switch (layout)
            {
                case Layout.Bgra:
                {
                    // When flipping, output row 0 reads the last stored row, which turns a
                    // bottom-up source into top-down output.
                    var pixels = (uint*)(input + (flip ? (long)(height - 1 - row) * width * 4 : (long)row * width * 4));
                    for (int x = 0; x < width; x++)
                    {
                        output[x] = pixels[x] | 0xFF000000; // The fourth byte is forced opaque.
                    }

                    break;
                }

                case Layout.Bgr:
                {
                    byte* pixel = input + (flip ? (long)(height - 1 - row) * BgrStride(width) : (long)row * BgrStride(width));
                    for (int x = 0; x < width; x++, pixel += 3)
                    {
                        // BGR byte order is kept: byte 2 goes to bits 16-23 (red) and byte 0 to
                        // bits 0-7 (blue), so memory reads B, G, R, A.
                        output[x] = 0xFF000000u | (uint)pixel[2] << 16 | (uint)pixel[1] << 8 | pixel[0];
                    }

                    break;
                }

                case Layout.Nv12:
                {
                    byte* luma = input + (long)row * width;
                    // The UV plane starts right after the luma plane. Each chroma row serves two
                    // luma rows and holds U,V pairs, so pixel x and x+1 share the pair at byte x.
                    byte* chroma = input + planes + (long)(row / 2) * width; // Interleaved U and V.
                    for (int x = 0; x < width; x += 2)
                    {
                        int u = chroma[x] - 128;
                        int v = chroma[x + 1] - 128;
                        output[x] = matrix.Pixel(luma[x], u, v);
                        output[x + 1] = matrix.Pixel(luma[x + 1], u, v);
                    }

                    break;
                }

                case Layout.I420:
                case Layout.Yv12:
                {
                    byte* luma = input + (long)row * width;
                    // The two quarter-size chroma planes follow luma, each planes/4 bytes. For
                    // 640x480 they start at 307,200 and 384,000, with U first for I420 and V first
                    // for YV12.
                    byte* first = input + planes + (long)(row / 2) * (width / 2);
                    byte* second = first + planes / 4;
                    byte* u = layout == Layout.I420 ? first : second;
                    byte* v = layout == Layout.I420 ? second : first;
                    for (int x = 0; x < width; x += 2)
                    {
                        int cb = u[x / 2] - 128;
                        int cr = v[x / 2] - 128;
                        output[x] = matrix.Pixel(luma[x], cb, cr);
                        output[x + 1] = matrix.Pixel(luma[x + 1], cb, cr);
                    }

                    break;
                }

                default:
                {
                    // Each 4-byte group covers two pixels: Y0 U Y1 V for YUY2, and U Y0 V Y1 for
                    // UYVY.
                    byte* pair = input + (long)row * width * 2;
                    bool yuyv = layout == Layout.Yuy2;
                    for (int x = 0; x < width; x += 2, pair += 4)
                    {
                        int u = (yuyv ? pair[1] : pair[0]) - 128;
                        int v = (yuyv ? pair[3] : pair[2]) - 128;
                        output[x] = matrix.Pixel(yuyv ? pair[0] : pair[1], u, v);
                        output[x + 1] = matrix.Pixel(yuyv ? pair[2] : pair[3], u, v);
                    }

                    break;
                }
            }
        }
    }

    /// <summary>
    /// Rounds 3 bytes per pixel up to a multiple of 4. Example: width 641 gives 1923, which rounds
    /// up to 1924.
    /// </summary>
    private static int BgrStride(int width) => (width * 3 + 3) & ~3;

    private readonly record struct Matrix(int Rv, int Gu, int Gv, int Bu)
    {
        public uint Pixel(int luma, int u, int v)
        {
            // Fixed point with 8 fractional bits, where +128 rounds the final shift. Luma 16 with
            // zero chroma gives 128 >> 8 = 0. Luma 235 gives (219 * 298 + 128) >> 8 = 65390 >> 8 =
            // 255.
            int c = (luma - 16) * 298 + 128;
            return 0xFF000000u
                | (uint)Clamp(c + Rv * v >> 8) << 16
                | (uint)Clamp(c - Gu * u - Gv * v >> 8) << 8
                | (uint)Clamp(c + Bu * u >> 8);
        }

        /// <summary>
        /// Saturates results outside the byte range, such as strongly saturated chroma pushing a
        /// channel negative or above 255.
        /// </summary>
        private static int Clamp(int value) => value < 0 ? 0 : value > 255 ? 255 : value;
    }

    /// <summary>
    /// Bgra and Bgr are the RGB layouts whose rows may be flipped; the YUV layouts are always read
    /// top down.
    /// </summary>
    internal enum Layout
    {
        Bgra,
        Bgr,
        Nv12,
        I420,
        Yv12,
        Yuy2,
        Uyvy,
    }
}
