// Stands in for the unserved Vortice.DirectWrite package: IDWriteTextLayout1 called through its COM vtable (dwrite.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.DirectWrite;

[Guid("9064d822-80a7-465c-a986-df65f78b8feb")]
public unsafe class IDWriteTextLayout1 : IDWriteTextLayout
{
    public IDWriteTextLayout1(IntPtr nativePtr) : base(nativePtr) { }

    public void SetCharacterSpacing(float leadingSpacing, float trailingSpacing, float minimumAdvanceWidth, TextRange textRange)
    {
        ((delegate* unmanaged[Stdcall]<IntPtr, float, float, float, TextRange, int>)this[69])(NativePointer, leadingSpacing, trailingSpacing, minimumAdvanceWidth, textRange).Check();
    }
}
