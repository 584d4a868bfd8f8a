// Stands in for the unserved Vortice.DirectWrite package: IDWriteTextFormat called through its COM vtable (dwrite.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.DirectWrite;

[Guid("9c906818-31d7-4fd3-a151-7c5e225db55a")]
public unsafe class IDWriteTextFormat : ComObject
{
    public IDWriteTextFormat(IntPtr nativePtr) : base(nativePtr) { }

    public TextAlignment TextAlignment
    {
        set => ((delegate* unmanaged[Stdcall]<IntPtr, TextAlignment, int>)this[3])(NativePointer, value).Check();
    }

    public ParagraphAlignment ParagraphAlignment
    {
        set => ((delegate* unmanaged[Stdcall]<IntPtr, ParagraphAlignment, int>)this[4])(NativePointer, value).Check();
    }
}
