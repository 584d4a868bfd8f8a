// Stands in for the unserved Vortice.MediaFoundation package: IMFVideoSampleAllocatorEx called through its COM vtable (mfplat.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

[Guid("545b3a48-3283-4f62-866f-a62d8f598f9f")]
public unsafe class IMFVideoSampleAllocatorEx : IMFVideoSampleAllocator
{
    public IMFVideoSampleAllocatorEx(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator IMFVideoSampleAllocatorEx?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new IMFVideoSampleAllocatorEx(nativePtr);
}
