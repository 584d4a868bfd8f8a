// Stands in for the unserved Vortice.MediaFoundation package: IMFSinkWriterEx called through its COM vtable (mfplat.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

[Guid("588d72ab-5bc1-496a-8714-b70617141b25")]
public unsafe class IMFSinkWriterEx : IMFSinkWriter
{
    public IMFSinkWriterEx(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator IMFSinkWriterEx?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new IMFSinkWriterEx(nativePtr);
}
