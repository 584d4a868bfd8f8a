// Stands in for the unserved Vortice.Direct2D1 package: ID2D1GeometrySink called through its COM vtable (d2d1.dll).
using System.Numerics;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.DCommon;
using Vortice.Mathematics;
using VorticeStubs;

namespace Vortice.Direct2D1;

[Guid("2cd9069f-12e2-11dc-9fed-001143a055f9")]
public unsafe class ID2D1GeometrySink : ID2D1SimplifiedGeometrySink
{
    public ID2D1GeometrySink(IntPtr nativePtr) : base(nativePtr) { }

    public void AddLine(Vector2 point) => ((delegate* unmanaged[Stdcall]<IntPtr, Vector2, void>)this[10])(NativePointer, point);

    public void AddBezier(BezierSegment bezier) => ((delegate* unmanaged[Stdcall]<IntPtr, BezierSegment*, void>)this[11])(NativePointer, &bezier);

    public void AddArc(ArcSegment arc) => ((delegate* unmanaged[Stdcall]<IntPtr, ArcSegment*, void>)this[14])(NativePointer, &arc);
}
