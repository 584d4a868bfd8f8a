// Stands in for the unserved Vortice.Direct2D1 package: ID2D1PathGeometry called through its COM vtable (d2d1.dll).
using System.Numerics;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.DCommon;
using Vortice.Mathematics;
using VorticeStubs;

namespace Vortice.Direct2D1;

[Guid("2cd906a5-12e2-11dc-9fed-001143a055f9")]
public unsafe class ID2D1PathGeometry : ID2D1Geometry
{
    public ID2D1PathGeometry(IntPtr nativePtr) : base(nativePtr) { }

    public ID2D1GeometrySink Open()
    {
        IntPtr sink;
        ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, int>)this[17])(NativePointer, &sink).Check();
        return new ID2D1GeometrySink(sink);
    }
}
