// Stands in for the unserved Vortice.WIC package: IWICBitmapEncoder called through its COM vtable (windowscodecs.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.WIC;

[Guid("00000103-a8f2-4877-ba0a-fd2b6645fb94")]
public unsafe class IWICBitmapEncoder : ComObject
{
    public IWICBitmapEncoder(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator IWICBitmapEncoder?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new IWICBitmapEncoder(nativePtr);
}
