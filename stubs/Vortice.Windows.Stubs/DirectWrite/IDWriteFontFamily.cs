// Stands in for the unserved Vortice.DirectWrite package: IDWriteFontFamily called through its COM vtable (dwrite.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.DirectWrite;

[Guid("da20d8ef-812a-4c43-9802-62ec4abd7add")]
public unsafe class IDWriteFontFamily : ComObject
{
    public IDWriteFontFamily(IntPtr nativePtr) : base(nativePtr) { }

    public uint FontCount => ((delegate* unmanaged[Stdcall]<IntPtr, uint>)this[4])(NativePointer);

    public IDWriteFont GetFont(uint index)
    {
        IntPtr font;
        ((delegate* unmanaged[Stdcall]<IntPtr, uint, IntPtr*, int>)this[5])(NativePointer, index, &font).Check();
        return new IDWriteFont(font);
    }

    public IDWriteFont GetFirstMatchingFont(FontWeight weight, FontStretch stretch, FontStyle style)
    {
        IntPtr font;
        ((delegate* unmanaged[Stdcall]<IntPtr, FontWeight, FontStretch, FontStyle, IntPtr*, int>)this[7])(NativePointer, weight, stretch, style, &font).Check();
        return new IDWriteFont(font);
    }
}
