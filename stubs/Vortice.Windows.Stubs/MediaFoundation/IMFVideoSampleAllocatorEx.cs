// Stands in for the unserved Vortice.MediaFoundation package: IMFVideoSampleAllocatorEx called through its COM vtable (mfplat.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.MediaFoundation;

[Guid("545b3a48-3283-4f62-866f-a62d8f598f9f")]
public unsafe class IMFVideoSampleAllocatorEx : IMFVideoSampleAllocator
{
    public IMFVideoSampleAllocatorEx(IntPtr nativePtr) : base(nativePtr) { }

    public void InitializeSampleAllocatorEx(int initialSamples, int maximumSamples, IMFAttributes? attributes, IMFMediaType mediaType)
    {
        ((delegate* unmanaged[Stdcall]<IntPtr, uint, uint, IntPtr, IntPtr, int>)this[7])(NativePointer, (uint)initialSamples, (uint)maximumSamples, attributes.Ptr(), mediaType.Ptr()).Check();
    }
}
