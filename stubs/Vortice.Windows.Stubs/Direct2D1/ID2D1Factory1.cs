// Stands in for the unserved Vortice.Direct2D1 package: ID2D1Factory1 called through its COM vtable (d2d1.dll).
using System.Numerics;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.DCommon;
using Vortice.Mathematics;
using VorticeStubs;

namespace Vortice.Direct2D1;

[Guid("bb12d362-daee-4b9a-aa1d-14ba401cfa1f")]
public unsafe class ID2D1Factory1 : ID2D1Factory
{
    public ID2D1Factory1(IntPtr nativePtr) : base(nativePtr) { }

    public ID2D1Device CreateDevice(Vortice.DXGI.IDXGIDevice dxgiDevice)
    {
        IntPtr device;
        ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, IntPtr*, int>)this[17])(NativePointer, dxgiDevice.NativePointer, &device).Check();
        return new ID2D1Device(device);
    }
}
