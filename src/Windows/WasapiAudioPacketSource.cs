using System.Runtime.InteropServices;
using static GaldaVio.Windows.WasapiNative;

namespace GaldaVio.Windows;

/// <summary>
/// Shared-mode WASAPI capture of one endpoint (a microphone, or a render endpoint's loopback) or of
/// one process tree's sound, on a capture thread of its own. Each packet Windows delivers is
/// copied and raised through <see cref="PacketAvailable"/> with its format, device position and
/// QPC time. Handlers run on the capture thread and must not block.
/// </summary>
internal sealed class WasapiAudioPacketSource : IDisposable
{
    /// <summary>The shared-mode buffer asked for: 200 ms in 100 ns units.</summary>
    private const long BufferDuration100Nanoseconds = 2_000_000;
    private const int ProcessLoopbackActivation = 1;
    private const int IncludeTargetProcessTree = 0;
    private const ushort VtBlob = 65;

    private readonly WasapiAudioSourceKind _kind;
    private readonly string _deviceId;
    private readonly uint _processId;
    private readonly int _processSampleRate;
    private readonly ManualResetEventSlim _started = new();
    private readonly AutoResetEvent _packetEvent = new(false);
    private Thread? _thread;
    private Exception? _startFailure;
    private volatile bool _stopping;
    private bool _disposed;

    public WasapiAudioPacketSource(WasapiAudioSourceKind kind, string? deviceId)
    {
        _kind = kind;
        _deviceId = deviceId ?? string.Empty;
    }

    private WasapiAudioPacketSource(uint processId, int sampleRate)
        : this(WasapiAudioSourceKind.SystemLoopback, "process:" + processId)
    {
        _processId = processId;
        _processSampleRate = sampleRate;
    }

    /// <summary>Captures the sound of one process and its children (Windows 11).</summary>
    public static WasapiAudioPacketSource ForProcess(int processId, int sampleRate)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(processId);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        return new WasapiAudioPacketSource((uint)processId, sampleRate);
    }

    public event EventHandler<WasapiAudioPacket>? PacketAvailable;

    /// <summary>The captured format; known once Start has returned.</summary>
    public WasapiAudioFormat Format { get; private set; } = new(0, 0, 0, 0, "unknown");

    /// <summary>Set when capture stopped on an error after a good start (device unplugged, ...).</summary>
    public Exception? Failure { get; private set; }

    /// <summary>False before Start, after Stop, and once capture ended on its own (device lost).</summary>
    public bool IsRunning => _thread is { IsAlive: true } && !_stopping && Failure is null;

    /// <summary>Stops capture and waits for the capture thread; the source can then be disposed.</summary>
    public void Stop()
    {
        if (_thread is null || _stopping) return;
        _stopping = true;
        _packetEvent.Set();
        _thread.Join(TimeSpan.FromSeconds(2));
    }

    /// <summary>Opens the device and starts capture; throws when either fails.</summary>
    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_thread is not null) throw new InvalidOperationException("The audio source is already started.");
        _thread = new Thread(Run) { IsBackground = true, Name = "GaldaVio WASAPI " + _kind };
        _thread.SetApartmentState(ApartmentState.MTA);
        _thread.Start();
        _started.Wait();
        if (_startFailure is not null)
        {
            _thread.Join();
            throw _startFailure;
        }
    }

    private void Run()
    {
        IAudioClient? client = null;
        IAudioCaptureClient? capture = null;
        try
        {
            try
            {
                client = _processId != 0 ? ActivateProcessLoopback() : ActivateEndpoint();
                capture = Initialize(client);
                Check(client.SetEventHandle(_packetEvent.SafeWaitHandle.DangerousGetHandle()), "SetEventHandle");
                Check(client.Start(), "Start");
            }
            catch (Exception exception)
            {
                _startFailure = exception;
                return;
            }
            finally
            {
                _started.Set();
            }

            while (!_stopping)
            {
                _packetEvent.WaitOne(100);
                Drain(capture);
            }

            client.Stop();
        }
        catch (Exception exception) when (exception is COMException or InvalidOperationException)
        {
            Failure = exception;
        }
        finally
        {
            if (capture is not null) Marshal.ReleaseComObject(capture);
            if (client is not null) Marshal.ReleaseComObject(client);
        }
    }

    private IAudioClient ActivateEndpoint()
    {
        var enumerator = CreateEnumerator();
        try
        {
            IMMDevice device;
            if (string.IsNullOrEmpty(_deviceId))
            {
                var flow = _kind == WasapiAudioSourceKind.Microphone ? DataFlowCapture : DataFlowRender;
                Check(enumerator.GetDefaultAudioEndpoint(flow, RoleConsole, out device), "GetDefaultAudioEndpoint");
            }
            else
            {
                Check(enumerator.GetDevice(_deviceId, out device), "GetDevice");
            }

            try
            {
                var iid = AudioClientIid;
                Check(device.Activate(ref iid, ClsctxAll, IntPtr.Zero, out var instance), "Activate");
                return (IAudioClient)instance;
            }
            finally
            {
                Marshal.ReleaseComObject(device);
            }
        }
        finally
        {
            Marshal.ReleaseComObject(enumerator);
        }
    }

    private IAudioClient ActivateProcessLoopback()
    {
        var parameters = new AudioClientActivationParams
        {
            ActivationType = ProcessLoopbackActivation,
            TargetProcessId = _processId,
            ProcessLoopbackMode = IncludeTargetProcessTree,
        };
        var handle = GCHandle.Alloc(parameters, GCHandleType.Pinned);
        try
        {
            var variant = new BlobPropVariant
            {
                VariantType = VtBlob,
                BlobSize = (uint)Marshal.SizeOf<AudioClientActivationParams>(),
                BlobData = handle.AddrOfPinnedObject(),
            };
            var iid = AudioClientIid;
            using var completion = new ActivationCompletion();
            Check(ActivateAudioInterfaceAsync(VirtualAudioDeviceProcessLoopback, ref iid, ref variant, completion, out var operation), "ActivateAudioInterfaceAsync");
            if (!completion.Done.Wait(TimeSpan.FromSeconds(10)))
            {
                throw new TimeoutException("Windows did not open the app's audio in time.");
            }

            Check(operation.GetActivateResult(out var result, out var activated), "GetActivateResult");
            Check(result, "ActivateAudioInterface");
            return (IAudioClient)activated!;
        }
        finally
        {
            handle.Free();
        }
    }

    private IAudioCaptureClient Initialize(IAudioClient client)
    {
        IntPtr format;
        var ownsFormat = false;
        uint flags = StreamFlagsEventCallback;
        if (_processId != 0)
        {
            // Process loopback has no mix format: PCM16 stereo at the asked rate is requested and
            // Windows converts to it.
            var pcm = new WaveFormatEx
            {
                FormatTag = 1,
                Channels = 2,
                SamplesPerSec = (uint)_processSampleRate,
                BitsPerSample = 16,
                BlockAlign = 4,
                AvgBytesPerSec = (uint)_processSampleRate * 4,
            };
            format = Marshal.AllocHGlobal(Marshal.SizeOf<WaveFormatEx>());
            Marshal.StructureToPtr(pcm, format, false);
            flags |= StreamFlagsLoopback | StreamFlagsAutoConvertPcm | StreamFlagsSrcDefaultQuality;
        }
        else
        {
            Check(client.GetMixFormat(out format), "GetMixFormat");
            ownsFormat = true;
            if (_kind == WasapiAudioSourceKind.SystemLoopback) flags |= StreamFlagsLoopback;
        }

        try
        {
            Format = ReadFormat(format);
            Check(client.Initialize(ShareModeShared, flags, BufferDuration100Nanoseconds, 0, format, IntPtr.Zero), "Initialize");
        }
        finally
        {
            if (ownsFormat) Marshal.FreeCoTaskMem(format);
            else Marshal.FreeHGlobal(format);
        }

        var iid = AudioCaptureClientIid;
        Check(client.GetService(ref iid, out var service), "GetService");
        return (IAudioCaptureClient)service;
    }

    /// <summary>Reads WAVEFORMATEX, looking through WAVEFORMATEXTENSIBLE to its sub-format.</summary>
    internal static WasapiAudioFormat ReadFormat(IntPtr format)
    {
        var header = Marshal.PtrToStructure<WaveFormatEx>(format);
        var tag = header.FormatTag;
        if (tag == 0xFFFE && header.ExtraSize >= 22)
        {
            var extensible = Marshal.PtrToStructure<WaveFormatExtensible>(format);
            tag = extensible.SubFormat == SubtypeIeeeFloat ? (ushort)3
                : extensible.SubFormat == SubtypePcm ? (ushort)1
                : tag;
        }

        var encoding = tag switch
        {
            1 => "pcm-integer",
            3 => "pcm-ieee-float",
            _ => "unsupported-0x" + tag.ToString("X4"),
        };
        return new WasapiAudioFormat((int)header.SamplesPerSec, header.Channels, header.BitsPerSample, header.BlockAlign, encoding);
    }

    private void Drain(IAudioCaptureClient capture)
    {
        while (true)
        {
            Check(capture.GetNextPacketSize(out var pending), "GetNextPacketSize");
            if (pending == 0) return;
            var hr = capture.GetBuffer(out var data, out var frames, out var flags, out var devicePosition, out var qpcPosition);
            if (hr == AudioClientBufferEmpty) return;
            Check(hr, "GetBuffer");
            try
            {
                var bytes = checked((int)frames * Format.BlockAlign);
                var silent = (flags & BufferFlagsSilent) != 0;
                var copy = new byte[bytes];
                // A silent packet's buffer is to be read as zeros whatever it holds.
                if (!silent && bytes > 0) Marshal.Copy(data, copy, 0, bytes);
                var position = Format.SampleRate > 0 ? devicePosition * 10_000_000UL / (ulong)Format.SampleRate : 0UL;
                ulong? qpc = (flags & BufferFlagsTimestampError) != 0 ? null : qpcPosition;
                PacketAvailable?.Invoke(this, new WasapiAudioPacket(
                    _kind,
                    _deviceId,
                    Format,
                    devicePosition,
                    position,
                    qpc,
                    silent,
                    (flags & BufferFlagsDataDiscontinuity) != 0,
                    copy));
            }
            finally
            {
                capture.ReleaseBuffer(frames);
            }
        }
    }

    private static void Check(int hr, string call)
    {
        if (hr < 0) throw new COMException("WASAPI " + call + " failed.", hr);
    }

    public void Dispose()
    {
        if (_disposed) return;
        Stop();
        _disposed = true;
        _packetEvent.Dispose();
        _started.Dispose();
    }

    private sealed class ActivationCompletion : IActivateAudioInterfaceCompletionHandler, IAgileObject, IDisposable
    {
        public ManualResetEventSlim Done { get; } = new();

        public int ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation)
        {
            Done.Set();
            return 0;
        }

        public void Dispose() => Done.Dispose();
    }
}
