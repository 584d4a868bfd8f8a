using Vortice.Direct3D11;
using Vortice.MediaFoundation;
using static Vortice.Direct3D11.D3D11;

namespace GaldaVio.Windows;

/// <summary>
/// GPU video decoding through Media Foundation with a shared D3D11 device and DXGI device manager.
/// Once it fails, it is turned off for the rest of the process.
/// </summary>
internal static partial class MediaFoundationHardwareDecode
{
    private static readonly object Gate = new();
    private static ID3D11Device? _device;
    private static IMFDXGIDeviceManager? _manager;
    /// <summary>
    /// Once set, it is never cleared in the shown code, so a failure disables GPU decoding until
    /// the process restarts.
    /// </summary>
    private static bool _failed;

    /// <summary>Opt-out switch: GALDAVIO_VIDEO_DECODE_GPU=0 turns GPU decoding off.</summary>
    private static readonly bool DisabledByEnvironment =
        string.Equals(
            System.Environment.GetEnvironmentVariable("GALDAVIO_VIDEO_DECODE_GPU"),
            "0",
            StringComparison.Ordinal);

    /// <summary>
    /// Turns GPU decoding off for the rest of the process and reports the failure, once.
    /// </summary>
    public static void Disable(Exception failure)
    {
        lock (Gate)
        {
            // Only the first failure is reported; later calls return silently.
            if (_failed)
            {
                return;
            }

            _failed = true;
        }

        // Reported outside the lock so journal work never holds the gate.
        UiWorkJournal.Report("video-decode-gpu-fallback", failure);
    }
}
