// Stands in for the unserved Vortice.WIC package: IWICPalette called through its COM vtable (windowscodecs.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using SharpGen.Runtime.Win32;
using VorticeStubs;

namespace Vortice.WIC;

[Guid("00000040-a8f2-4877-ba0a-fd2b6645fb94")]
public unsafe class IWICPalette : ComObject
{
    public IWICPalette(IntPtr nativePtr) : base(nativePtr) { }

    /// <summary>Colors are 0xAARRGGBB WICColor values.</summary>
    public void InitializeCustom(uint[] colors, uint colorCount)
    {
        fixed (uint* pointer = colors)
        {
            ((delegate* unmanaged[Stdcall]<IntPtr, uint*, uint, int>)this[4])(NativePointer, pointer, colorCount).Check();
        }
    }
}
