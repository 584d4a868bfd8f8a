// Stands in for the unserved Vortice.MediaFoundation package: IMFSourceReader called through its COM vtable (mfplat.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

[Guid("70ae66f2-c809-4e4f-8915-bdcb406b7993")]
public unsafe class IMFSourceReader : ComObject
{
    public IMFSourceReader(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator IMFSourceReader?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new IMFSourceReader(nativePtr);
}
