// Stands in for the unserved Vortice.DirectWrite package: IDWriteFont called through its COM vtable (dwrite.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.DirectWrite;

[Guid("acd16696-8c14-4f5d-877e-fe3fc1d32737")]
public unsafe class IDWriteFont : ComObject
{
    public IDWriteFont(IntPtr nativePtr) : base(nativePtr) { }

    public FontWeight Weight => ((delegate* unmanaged[Stdcall]<IntPtr, FontWeight>)this[4])(NativePointer);

    public FontStretch Stretch => ((delegate* unmanaged[Stdcall]<IntPtr, FontStretch>)this[5])(NativePointer);

    public FontStyle Style => ((delegate* unmanaged[Stdcall]<IntPtr, FontStyle>)this[6])(NativePointer);

    public bool IsSymbolFont => ((delegate* unmanaged[Stdcall]<IntPtr, int>)this[7])(NativePointer) != 0;

    public FontSimulations Simulations => ((delegate* unmanaged[Stdcall]<IntPtr, FontSimulations>)this[10])(NativePointer);

    public IDWriteFontFace CreateFontFace()
    {
        IntPtr face;
        ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, int>)this[13])(NativePointer, &face).Check();
        return new IDWriteFontFace(face);
    }
}
