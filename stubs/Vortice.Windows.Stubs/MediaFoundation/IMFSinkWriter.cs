// Stands in for the unserved Vortice.MediaFoundation package: IMFSinkWriter called through its COM vtable (mfreadwrite.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.MediaFoundation;

[Guid("3137f1cd-fe5e-4805-a5d8-fb477448cb3d")]
public unsafe class IMFSinkWriter : ComObject
{
    public IMFSinkWriter(IntPtr nativePtr) : base(nativePtr) { }

    public int AddStream(IMFMediaType targetMediaType)
    {
        uint index;
        ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, uint*, int>)this[3])(NativePointer, targetMediaType.Ptr(), &index).Check();
        return (int)index;
    }

    public void SetInputMediaType(int streamIndex, IMFMediaType inputMediaType, IMFAttributes? encodingParameters)
    {
        ((delegate* unmanaged[Stdcall]<IntPtr, uint, IntPtr, IntPtr, int>)this[4])(NativePointer, (uint)streamIndex, inputMediaType.Ptr(), encodingParameters.Ptr()).Check();
    }

    public void BeginWriting() => ((delegate* unmanaged[Stdcall]<IntPtr, int>)this[5])(NativePointer).Check();

    public void WriteSample(int streamIndex, IMFSample sample)
    {
        ((delegate* unmanaged[Stdcall]<IntPtr, uint, IntPtr, int>)this[6])(NativePointer, (uint)streamIndex, sample.Ptr()).Check();
    }

    /// <summary>IMFSinkWriter::Finalize: completes the file.</summary>
#pragma warning disable CS0465 // The COM method is named Finalize; this class has no destructor of its own.
    public void Finalize() => ((delegate* unmanaged[Stdcall]<IntPtr, int>)this[11])(NativePointer).Check();
#pragma warning restore CS0465
}
