// Stands in for the unserved Vortice.DirectWrite package: IDWriteFactory3 called through its COM vtable (dwrite.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.DirectWrite;

[Guid("9a1b41c3-d3bb-466a-87fc-fe67556a3b65")]
public unsafe class IDWriteFactory3 : IDWriteFactory2
{
    public IDWriteFactory3(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator IDWriteFactory3?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new IDWriteFactory3(nativePtr);

    public IDWriteFontSet GetSystemFontSet()
    {
        IntPtr fontSet;
        ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, int>)this[35])(NativePointer, &fontSet).Check();
        return new IDWriteFontSet(fontSet);
    }

    public IDWriteFontSetBuilder CreateFontSetBuilder()
    {
        IntPtr builder;
        ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, int>)this[36])(NativePointer, &builder).Check();
        return new IDWriteFontSetBuilder(builder);
    }

    public IDWriteFontCollection1 CreateFontCollectionFromFontSet(IDWriteFontSet fontSet)
    {
        IntPtr collection;
        ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, IntPtr*, int>)this[37])(NativePointer, fontSet.Ptr(), &collection).Check();
        return new IDWriteFontCollection1(collection);
    }
}
