// Stands in for the unserved Vortice.DirectComposition package: IDCompositionAnimation called through its COM vtable (dcomp.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.DirectComposition;

[Guid("cbfd91d9-51b2-45e4-b3de-d19ccfb863c5")]
public unsafe class IDCompositionAnimation : ComObject
{
    public IDCompositionAnimation(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator IDCompositionAnimation?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new IDCompositionAnimation(nativePtr);

    public Result Reset() => ((delegate* unmanaged[Stdcall]<IntPtr, int>)this[3])(NativePointer);

    public Result SetAbsoluteBeginTime(long beginTime) => ((delegate* unmanaged[Stdcall]<IntPtr, long, int>)this[4])(NativePointer, beginTime);

    public Result AddCubic(double beginOffset, float constantCoefficient, float linearCoefficient, float quadraticCoefficient, float cubicCoefficient)
    {
        return ((delegate* unmanaged[Stdcall]<IntPtr, double, float, float, float, float, int>)this[5])(NativePointer, beginOffset, constantCoefficient, linearCoefficient, quadraticCoefficient, cubicCoefficient);
    }

    public Result End(double endOffset, float endValue) => ((delegate* unmanaged[Stdcall]<IntPtr, double, float, int>)this[8])(NativePointer, endOffset, endValue);
}
