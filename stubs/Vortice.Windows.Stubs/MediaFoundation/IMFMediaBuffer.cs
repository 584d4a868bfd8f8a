// Stands in for the unserved Vortice.MediaFoundation package: IMFMediaBuffer called through its COM vtable (mfplat.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

[Guid("045fa593-8799-42b8-bc8d-8968c6453507")]
public unsafe class IMFMediaBuffer : ComObject
{
    public IMFMediaBuffer(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator IMFMediaBuffer?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new IMFMediaBuffer(nativePtr);
}
