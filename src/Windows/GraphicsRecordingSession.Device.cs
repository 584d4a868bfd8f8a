using Vortice.Direct3D;
using Vortice.Direct3D11;

namespace GaldaVio.Windows;

internal static partial class GraphicsRecordingSession
{
    /// <summary>
    /// A hardware device for recording: BGRA for capture frames, video support for the GPU scaler
    /// and the encoder, and multithread protection because capture, scaling and encoding touch it
    /// from different threads.
    /// </summary>
    private static DeviceResources CreateDevice()
    {
        D3D11.D3D11CreateDevice(
            IntPtr.Zero,
            DriverType.Hardware,
            DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport,
            [FeatureLevel.Level_11_1, FeatureLevel.Level_11_0],
            out var device,
            out var context).CheckError();
        using (var multithread = device!.QueryInterface<ID3D11Multithread>())
        {
            multithread.SetMultithreadProtected(true);
        }

        return new DeviceResources(device, context!);
    }
}
