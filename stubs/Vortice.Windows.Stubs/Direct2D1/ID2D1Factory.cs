// Stands in for the unserved Vortice.Direct2D1 package: ID2D1Factory called through its COM vtable (d2d1.dll).
using System.Numerics;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.DCommon;
using Vortice.Mathematics;
using VorticeStubs;

namespace Vortice.Direct2D1;

[Guid("06152247-6f50-465a-9245-118bfd3b6007")]
public unsafe class ID2D1Factory : ComObject
{
    public ID2D1Factory(IntPtr nativePtr) : base(nativePtr) { }

    public ID2D1PathGeometry CreatePathGeometry()
    {
        IntPtr geometry;
        ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, int>)this[10])(NativePointer, &geometry).Check();
        return new ID2D1PathGeometry(geometry);
    }

    public ID2D1StrokeStyle CreateStrokeStyle(StrokeStyleProperties properties, float[]? dashes = null)
    {
        IntPtr style;
        fixed (float* dashPointer = dashes)
        {
            ((delegate* unmanaged[Stdcall]<IntPtr, StrokeStyleProperties*, float*, uint, IntPtr*, int>)this[11])(
                NativePointer, &properties, dashes is { Length: > 0 } ? dashPointer : null, (uint)(dashes?.Length ?? 0), &style).Check();
        }
        return new ID2D1StrokeStyle(style);
    }

    public ID2D1RenderTarget CreateWicBitmapRenderTarget(Vortice.WIC.IWICBitmap target, RenderTargetProperties renderTargetProperties)
    {
        IntPtr renderTarget;
        ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, RenderTargetProperties*, IntPtr*, int>)this[13])(NativePointer, target.NativePointer, &renderTargetProperties, &renderTarget).Check();
        return new ID2D1RenderTarget(renderTarget);
    }
}
