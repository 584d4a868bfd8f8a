// Stands in for the unserved Vortice.DirectWrite package: IDWriteFactory5 called through its COM vtable (dwrite.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.DirectWrite;

[Guid("958db99a-be2a-4f09-af7d-65189803d1d3")]
public unsafe class IDWriteFactory5 : IDWriteFactory4
{
    public IDWriteFactory5(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator IDWriteFactory5?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new IDWriteFactory5(nativePtr);

    /// <summary>IDWriteFactory5::CreateFontSetBuilder: a builder that also takes font files.</summary>
    public new IDWriteFontSetBuilder1 CreateFontSetBuilder()
    {
        IntPtr builder;
        ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, int>)this[43])(NativePointer, &builder).Check();
        return new IDWriteFontSetBuilder1(builder);
    }
}
