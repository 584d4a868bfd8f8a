// Stands in for the unserved Vortice.MediaFoundation package: IMFVideoSampleAllocator called through its COM vtable (mfplat.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

[Guid("86cbc910-e533-4751-8e3b-f19b5b806a03")]
public unsafe class IMFVideoSampleAllocator : ComObject
{
    public IMFVideoSampleAllocator(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator IMFVideoSampleAllocator?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new IMFVideoSampleAllocator(nativePtr);
}
