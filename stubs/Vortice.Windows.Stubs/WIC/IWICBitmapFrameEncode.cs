// Stands in for the unserved Vortice.WIC package: IWICBitmapFrameEncode called through its COM vtable (windowscodecs.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.WIC;

[Guid("00000105-a8f2-4877-ba0a-fd2b6645fb94")]
public unsafe class IWICBitmapFrameEncode : ComObject
{
    public IWICBitmapFrameEncode(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator IWICBitmapFrameEncode?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new IWICBitmapFrameEncode(nativePtr);
}
