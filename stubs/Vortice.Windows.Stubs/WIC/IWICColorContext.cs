// Stands in for the unserved Vortice.WIC package: IWICColorContext called through its COM vtable (windowscodecs.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using SharpGen.Runtime.Win32;
using VorticeStubs;

namespace Vortice.WIC;

[Guid("3c613a02-34b2-44ea-9a7c-45aea9c6fd6d")]
public unsafe class IWICColorContext : ComObject
{
    public IWICColorContext(IntPtr nativePtr) : base(nativePtr) { }

    public Result InitializeFromExifColorSpace(uint value) => ((delegate* unmanaged[Stdcall]<IntPtr, uint, int>)this[5])(NativePointer, value);
}
