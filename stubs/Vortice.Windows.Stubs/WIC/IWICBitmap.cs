// Stands in for the unserved Vortice.WIC package: IWICBitmap called through its COM vtable (windowscodecs.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.WIC;

[Guid("00000121-a8f2-4877-ba0a-fd2b6645fb94")]
public unsafe class IWICBitmap : IWICBitmapSource
{
    public IWICBitmap(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator IWICBitmap?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new IWICBitmap(nativePtr);
}
