using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.MediaFoundation;

namespace GaldaVio.Windows;

internal static partial class MediaFoundationHardwareDecode
{
    /// <summary>
    /// The shared DXGI device manager over a video-capable hardware device, made on first use;
    /// null once GPU decoding is off (by the environment switch or an earlier failure) or when no
    /// such device can be made.
    /// </summary>
    public static IMFDXGIDeviceManager? TryGetManager()
    {
        if (DisabledByEnvironment) return null;
        lock (Gate)
        {
            if (_failed) return null;
            if (_manager is not null) return _manager;
            ID3D11Device? device = null;
            IMFDXGIDeviceManager? manager = null;
            try
            {
                D3D11.D3D11CreateDevice(
                    IntPtr.Zero,
                    DriverType.Hardware,
                    DeviceCreationFlags.VideoSupport | DeviceCreationFlags.BgraSupport,
                    [FeatureLevel.Level_11_1, FeatureLevel.Level_11_0],
                    out device,
                    out var context).CheckError();
                context?.Dispose();
                // The decoder and the app use the device from several threads.
                using (var multithread = device!.QueryInterface<ID3D11Multithread>())
                {
                    multithread.SetMultithreadProtected(true);
                }

                manager = MediaFactory.MFCreateDXGIDeviceManager();
                manager.ResetDevice(device).CheckError();
                _device = device;
                _manager = manager;
                return manager;
            }
            catch (Exception exception) when (exception is SharpGen.Runtime.SharpGenException or System.Runtime.InteropServices.COMException or DllNotFoundException)
            {
                manager?.Dispose();
                device?.Dispose();
                _failed = true;
                return null;
            }
        }
    }
}
