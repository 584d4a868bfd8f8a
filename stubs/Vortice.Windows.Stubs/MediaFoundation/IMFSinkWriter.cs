// Stands in for the unserved Vortice.MediaFoundation package: IMFSinkWriter called through its COM vtable (mfplat.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

[Guid("3137f1cd-fe5e-4805-a5d8-fb477448cb3d")]
public unsafe class IMFSinkWriter : ComObject
{
    public IMFSinkWriter(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator IMFSinkWriter?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new IMFSinkWriter(nativePtr);
}
