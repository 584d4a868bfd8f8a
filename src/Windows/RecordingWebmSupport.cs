using System.Runtime.InteropServices;

namespace GaldaVio.Windows;

internal static class RecordingWebmSupport
{
    public static string? TryGetUnavailableReason() => LibvpxShim.Availability();
}

/// <summary>
/// Managed bindings to the bundled <c>galdavio_rnnoise.dll</c> (RNNoise noise
/// suppression). The DLL is checked against a pinned SHA-256 before it is loaded;
/// when it is missing, altered or unloadable, <see cref="Availability"/> returns
/// the reason.
/// </summary>
internal static unsafe class RNNoiseInterop
{
    public const string FileName = "galdavio_rnnoise.dll";

    /// <summary>SHA-256 of the pinned build.</summary>
    public const string ExpectedSha256 =
        "E06E0F528A5652EEA28CD677F9A44465B1DB388BDCAB7A3F99E959A243907BEE";

    public const int SampleRate = 48_000;
    public const int FrameSize = 480;
    /// <summary>
    /// Reported delay is two 480-sample frames, 960 samples, which is 20 ms at 48 kHz.
    /// </summary>
    public const int LatencySamples = 2 * FrameSize;

    private static readonly object Gate = new();
    private static bool _attempted;
    private static string? _failure;
    private static delegate* unmanaged[Cdecl]<nint, nint> _create;
    private static delegate* unmanaged[Cdecl]<nint, float*, float*, float> _process;
    private static delegate* unmanaged[Cdecl]<nint, void> _destroy;

    /// <summary>null when the pinned DLL loaded and all three entry points resolved.</summary>
    public static string? Availability()
    {
        // The lock makes the hash check and load run only once across threads; every later call
        // returns the cached result, including a failure.
        lock (Gate)
        {
            if (!_attempted)
            {
                _attempted = true;
                _failure = TryLoad();
            }
            return _failure;
        }
    }

    /// <summary>
    /// Denoises 48 kHz mono samples (16-bit scale) in place, one 480-sample frame at a time.
    /// The input is followed by <see cref="LatencySamples"/> of silence and the output is read
    /// that far ahead, so each cleaned sample stays at the index of the sample it came from.
    /// </summary>
    public static void DenoiseInPlace(float[] samples, CancellationToken cancellation)
    {
        string? unavailable = Availability();
        if (unavailable is not null) throw new NotSupportedException(unavailable);
        nint state = _create(0);
        if (state == 0) throw new InvalidOperationException("RNNoise could not create a denoise state.");
        try
        {
            float* input = stackalloc float[FrameSize];
            float* output = stackalloc float[FrameSize];
            long total = (long)samples.Length + LatencySamples;
            for (long position = 0; position < total; position += FrameSize)
            {
                cancellation.ThrowIfCancellationRequested();
                for (int i = 0; i < FrameSize; i++)
                {
                    long source = position + i;
                    input[i] = source < samples.Length ? samples[source] : 0f;
                }
                _process(state, output, input);
                // Written indices trail the read position by the latency, so no sample is
                // overwritten before it has been read.
                for (int i = 0; i < FrameSize; i++)
                {
                    long target = position + i - LatencySamples;
                    if (target >= 0 && target < samples.Length) samples[target] = output[i];
                }
            }
        }
        finally
        {
            _destroy(state);
        }
    }

    private static string? TryLoad()
    {
        string dll = Path.Combine(AppContext.BaseDirectory, FileName);
        if (!File.Exists(dll))
            return "Voice cleanup unavailable: " + FileName + " is missing from the application folder.";

        try
        {
            using FileStream file = File.OpenRead(dll);
            // The hash is computed on a stream that is closed before NativeLibrary.Load, so the
            // file is read twice.
            string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(file));
            // Case-insensitive comparison, since the expected hex digest is uppercase but any
            // casing is accepted.
            if (!string.Equals(hash, ExpectedSha256, StringComparison.OrdinalIgnoreCase))
                return "Voice cleanup unavailable: " + FileName + " does not match the pinned build (SHA-256 mismatch).";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "Voice cleanup unavailable: " + ex.Message;
        }

        try
        {
            // All three exports must resolve; a missing one reports unavailable rather than
            // leaving a null function pointer to be called.
            nint module = NativeLibrary.Load(dll);
            _create = (delegate* unmanaged[Cdecl]<nint, nint>)NativeLibrary.GetExport(module, "rnnoise_create");
            _process = (delegate* unmanaged[Cdecl]<nint, float*, float*, float>)NativeLibrary.GetExport(module, "rnnoise_process_frame");
            _destroy = (delegate* unmanaged[Cdecl]<nint, void>)NativeLibrary.GetExport(module, "rnnoise_destroy");
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or BadImageFormatException or EntryPointNotFoundException or DllNotFoundException)
        {
            return "Voice cleanup unavailable: " + ex.Message;
        }
    }
}
