// Stands in for the unserved Vortice.MediaFoundation package: IMFDXGIBuffer called through its COM vtable (mfplat.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

[Guid("e7174cfa-1c9e-48b1-8866-626226bfc258")]
public unsafe class IMFDXGIBuffer : ComObject
{
    public IMFDXGIBuffer(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator IMFDXGIBuffer?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new IMFDXGIBuffer(nativePtr);
}
