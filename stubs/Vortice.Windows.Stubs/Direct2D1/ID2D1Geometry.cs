// Stands in for the unserved Vortice.Direct2D1 package: ID2D1Geometry called through its COM vtable (d2d1.dll).
using System.Numerics;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.DCommon;
using Vortice.Mathematics;
using VorticeStubs;

namespace Vortice.Direct2D1;

[Guid("2cd906a1-12e2-11dc-9fed-001143a055f9")]
public unsafe class ID2D1Geometry : ID2D1Resource
{
    public ID2D1Geometry(IntPtr nativePtr) : base(nativePtr) { }

    /// <summary>
    /// Fixes the world transform to none and the flattening tolerance to 0.25, unlike Vortice,
    /// which lets callers pass both.
    /// </summary>
    public RawRectF GetWidenedBounds(float strokeWidth, ID2D1StrokeStyle? strokeStyle = null)
    {
        RawRectF bounds;
        ((delegate* unmanaged[Stdcall]<IntPtr, float, IntPtr, Matrix3x2*, float, RawRectF*, int>)this[5])(NativePointer, strokeWidth, strokeStyle.Ptr(), null, 0.25f, &bounds).Check();
        return bounds;
    }

    public float ComputeLength(Matrix3x2? worldTransform = null, float flatteningTolerance = 0.25f)
    {
        Matrix3x2 transform = worldTransform ?? default;
        float length;
        ((delegate* unmanaged[Stdcall]<IntPtr, Matrix3x2*, float, float*, int>)this[14])(NativePointer, worldTransform.HasValue ? &transform : null, flatteningTolerance, &length).Check();
        return length;
    }
}
