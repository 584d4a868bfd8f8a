// Stands in for the unserved Vortice.MediaFoundation package: IMFAttributes called through its COM vtable (mfplat.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

[Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3")]
public unsafe class IMFAttributes : ComObject
{
    public IMFAttributes(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator IMFAttributes?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new IMFAttributes(nativePtr);
}
