// Stands in for the unserved Vortice.Direct3D12 package: D3D12CreateDevice from d3d12.dll.
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.Direct3D;
using VorticeStubs;

namespace Vortice.Direct3D12;

public static class D3D12
{
    [DllImport("d3d12.dll", ExactSpelling = true, EntryPoint = "D3D12CreateDevice")]
    private static extern int D3D12CreateDeviceNative(IntPtr adapter, FeatureLevel minimumFeatureLevel, in Guid riid, out IntPtr device);

    /// <summary>Creates a device on <paramref name="adapter"/> (null: the default adapter); the failure comes back as the result.</summary>
    public static Result D3D12CreateDevice<T>(ComObject? adapter, FeatureLevel minimumFeatureLevel, out T? device) where T : ID3D12Device
    {
        Result result = D3D12CreateDeviceNative(adapter.Ptr(), minimumFeatureLevel, typeof(T).GUID, out IntPtr pointer);
        device = result.Success ? MarshallingHelpers.FromPointer<T>(pointer) : null;
        return result;
    }
}
