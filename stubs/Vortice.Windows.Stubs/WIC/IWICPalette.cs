// Stands in for the unserved Vortice.WIC package: IWICPalette called through its COM vtable (windowscodecs.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.WIC;

[Guid("00000040-a8f2-4877-ba0a-fd2b6645fb94")]
public unsafe class IWICPalette : ComObject
{
    public IWICPalette(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator IWICPalette?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new IWICPalette(nativePtr);
}
