// Stands in for the unserved Vortice.DirectWrite package: IDWriteFactory2 called through its COM vtable (dwrite.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.DirectWrite;

[Guid("0439fc60-ca44-4994-8dee-3a9af7b732ec")]
public unsafe class IDWriteFactory2 : IDWriteFactory1
{
    public IDWriteFactory2(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator IDWriteFactory2?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new IDWriteFactory2(nativePtr);
}
