// Stands in for the unserved Vortice.MediaFoundation package: IMFSinkWriterEx called through its COM vtable (mfreadwrite.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.MediaFoundation;

[Guid("588d72ab-5bc1-496a-8714-b70617141b25")]
public unsafe class IMFSinkWriterEx : IMFSinkWriter
{
    public IMFSinkWriterEx(IntPtr nativePtr) : base(nativePtr) { }

    public void GetTransformForStream(int streamIndex, int transformIndex, out Guid category, out IMFTransform transform)
    {
        Guid found;
        IntPtr pointer;
        ((delegate* unmanaged[Stdcall]<IntPtr, uint, uint, Guid*, IntPtr*, int>)this[14])(NativePointer, (uint)streamIndex, (uint)transformIndex, &found, &pointer).Check();
        category = found;
        transform = new IMFTransform(pointer);
    }
}
