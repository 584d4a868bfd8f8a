// Stands in for the unserved Vortice.Direct2D1 package: ID2D1Device called through its COM vtable (d2d1.dll).
using System.Numerics;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.DCommon;
using Vortice.Mathematics;
using VorticeStubs;

namespace Vortice.Direct2D1;

[Guid("47dd575d-ac05-4cdd-8049-9b02cd16f44c")]
public unsafe class ID2D1Device : ID2D1Resource
{
    public ID2D1Device(IntPtr nativePtr) : base(nativePtr) { }

    public ID2D1DeviceContext CreateDeviceContext(DeviceContextOptions options)
    {
        IntPtr context;
        ((delegate* unmanaged[Stdcall]<IntPtr, DeviceContextOptions, IntPtr*, int>)this[4])(NativePointer, options, &context).Check();
        return new ID2D1DeviceContext(context);
    }
}
