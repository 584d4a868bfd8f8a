// Stands in for the unserved Vortice.DirectComposition package: DCompositionCreateDevice from
// dcomp.dll, and the bitmap interpolation mode (dcomptypes.h).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.DirectComposition;

public enum BitmapInterpolationMode { NearestNeighbor = 0, Linear = 1 }

public static class DComp
{
    [DllImport("dcomp.dll", ExactSpelling = true, EntryPoint = "DCompositionCreateDevice")]
    private static extern int DCompositionCreateDeviceNative(IntPtr dxgiDevice, in Guid iid, out IntPtr device);

    /// <summary>Creates a composition device on <paramref name="dxgiDevice"/> (null: DirectComposition picks one).</summary>
    public static T DCompositionCreateDevice<T>(Vortice.DXGI.IDXGIDevice? dxgiDevice) where T : ComObject
    {
        DCompositionCreateDeviceNative(dxgiDevice.Ptr(), typeof(T).GUID, out IntPtr device).Check();
        return MarshallingHelpers.FromPointer<T>(device)!;
    }
}
