// Stands in for the unserved Vortice.MediaFoundation package: IMF2DBuffer called through its COM vtable (mfplat.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

[Guid("7dc9d5f9-9ed9-44ec-9bbf-0600bb589fbb")]
public unsafe class IMF2DBuffer : ComObject
{
    public IMF2DBuffer(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator IMF2DBuffer?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new IMF2DBuffer(nativePtr);
}
