// Stands in for the unserved Vortice.DirectWrite package: IDWriteFontSetBuilder called through its COM vtable (dwrite.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.DirectWrite;

[Guid("2f642afe-9c68-4f40-b8be-457401afcb3d")]
public unsafe class IDWriteFontSetBuilder : ComObject
{
    public IDWriteFontSetBuilder(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator IDWriteFontSetBuilder?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new IDWriteFontSetBuilder(nativePtr);

    public void AddFontSet(IDWriteFontSet fontSet) => ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int>)this[5])(NativePointer, fontSet.Ptr()).Check();

    public IDWriteFontSet CreateFontSet()
    {
        IntPtr fontSet;
        ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, int>)this[6])(NativePointer, &fontSet).Check();
        return new IDWriteFontSet(fontSet);
    }
}
