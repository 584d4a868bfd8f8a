// Stands in for the unserved Vortice.Direct2D1 package: ID2D1SolidColorBrush called through its COM vtable (d2d1.dll).
using System.Numerics;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.DCommon;
using Vortice.Mathematics;
using VorticeStubs;

namespace Vortice.Direct2D1;

[Guid("2cd906a9-12e2-11dc-9fed-001143a055f9")]
public unsafe class ID2D1SolidColorBrush : ID2D1Brush
{
    public ID2D1SolidColorBrush(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator ID2D1SolidColorBrush?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new ID2D1SolidColorBrush(nativePtr);

    public Color4 Color
    {
        get
        {
            Color4 color;
            ((delegate* unmanaged[Stdcall]<IntPtr, Color4*, Color4*>)this[9])(NativePointer, &color);
            return color;
        }
        set => ((delegate* unmanaged[Stdcall]<IntPtr, Color4*, void>)this[8])(NativePointer, &value);
    }
}
