// Stands in for the unserved Vortice.WIC package: IWICBitmapSource called through its COM vtable (windowscodecs.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.WIC;

[Guid("00000120-a8f2-4877-ba0a-fd2b6645fb94")]
public unsafe class IWICBitmapSource : ComObject
{
    public IWICBitmapSource(IntPtr nativePtr) : base(nativePtr) { }
}
