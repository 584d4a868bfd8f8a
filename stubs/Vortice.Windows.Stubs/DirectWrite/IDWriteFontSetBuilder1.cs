// Stands in for the unserved Vortice.DirectWrite package: IDWriteFontSetBuilder1 called through its COM vtable (dwrite.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.DirectWrite;

[Guid("3ff7715f-3cdc-4dc6-9b72-ec5621dccafd")]
public unsafe class IDWriteFontSetBuilder1 : IDWriteFontSetBuilder
{
    public IDWriteFontSetBuilder1(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator IDWriteFontSetBuilder1?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new IDWriteFontSetBuilder1(nativePtr);

    /// <summary>Adds every face of the font file.</summary>
    public void AddFontFile(IDWriteFontFile fontFile) => ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int>)this[7])(NativePointer, fontFile.Ptr()).Check();
}
