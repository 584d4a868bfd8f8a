// Stands in for the unserved Vortice.MediaFoundation package: IMFSample called through its COM vtable (mfplat.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

[Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4")]
public unsafe class IMFSample : IMFAttributes
{
    public IMFSample(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator IMFSample?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new IMFSample(nativePtr);
}
