// Stands in for the unserved Vortice.DirectWrite package: IDWriteFontFace called through its COM vtable (dwrite.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.DirectWrite;

[Guid("5f49804d-7024-4d43-bfa9-d25984f53849")]
public unsafe class IDWriteFontFace : ComObject
{
    public IDWriteFontFace(IntPtr nativePtr) : base(nativePtr) { }

    public FontMetrics Metrics
    {
        get
        {
            FontMetrics metrics;
            ((delegate* unmanaged[Stdcall]<IntPtr, FontMetrics*, void>)this[8])(NativePointer, &metrics);
            return metrics;
        }
    }
}
