// Stands in for the unserved Vortice.MediaFoundation package: IMFVideoSampleAllocator called through its COM vtable (mfplat.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.MediaFoundation;

[Guid("86cbc910-e533-4751-8e3b-f19b5b806a03")]
public unsafe class IMFVideoSampleAllocator : ComObject
{
    public IMFVideoSampleAllocator(IntPtr nativePtr) : base(nativePtr) { }

    public void SetDirectXManager(ComObject? manager) => ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int>)this[3])(NativePointer, manager.Ptr()).Check();

    public void UninitializeSampleAllocator() => ((delegate* unmanaged[Stdcall]<IntPtr, int>)this[4])(NativePointer).Check();

    /// <summary>Takes a sample from the pool; MF_E_SAMPLEALLOCATOR_EMPTY throws when all are in use.</summary>
    public IMFSample AllocateSample()
    {
        IntPtr sample;
        ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, int>)this[6])(NativePointer, &sample).Check();
        return new IMFSample(sample);
    }
}
