// Stands in for the unserved Vortice.Direct2D1 package: ID2D1SimplifiedGeometrySink called through its COM vtable (d2d1.dll).
using System.Numerics;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.DCommon;
using Vortice.Mathematics;
using VorticeStubs;

namespace Vortice.Direct2D1;

[Guid("2cd9069e-12e2-11dc-9fed-001143a055f9")]
public unsafe class ID2D1SimplifiedGeometrySink : ComObject
{
    public ID2D1SimplifiedGeometrySink(IntPtr nativePtr) : base(nativePtr) { }

    public void SetFillMode(FillMode fillMode) => ((delegate* unmanaged[Stdcall]<IntPtr, FillMode, void>)this[3])(NativePointer, fillMode);

    public void BeginFigure(Vector2 startPoint, FigureBegin figureBegin) => ((delegate* unmanaged[Stdcall]<IntPtr, Vector2, FigureBegin, void>)this[5])(NativePointer, startPoint, figureBegin);

    public void EndFigure(FigureEnd figureEnd) => ((delegate* unmanaged[Stdcall]<IntPtr, FigureEnd, void>)this[8])(NativePointer, figureEnd);

    public void Close() => ((delegate* unmanaged[Stdcall]<IntPtr, int>)this[9])(NativePointer).Check();
}
