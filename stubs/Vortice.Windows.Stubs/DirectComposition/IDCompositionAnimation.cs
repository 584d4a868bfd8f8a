// Stands in for the unserved Vortice.DirectComposition package: IDCompositionAnimation called through its COM vtable (dcomp.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.DirectComposition;

[Guid("cbfd91d9-51b2-45e4-b3de-d19ccfb863c5")]
public unsafe class IDCompositionAnimation : ComObject
{
    public IDCompositionAnimation(IntPtr nativePtr) : base(nativePtr) { }

    /// <summary>
    /// Only AddCubic and End are offered; the interface's Reset, AddSinusoidal and AddRepeat have
    /// no wrapper here.
    /// </summary>
    public Result AddCubic(double beginOffset, float constantCoefficient, float linearCoefficient, float quadraticCoefficient, float cubicCoefficient)
    {
        return ((delegate* unmanaged[Stdcall]<IntPtr, double, float, float, float, float, int>)this[5])(NativePointer, beginOffset, constantCoefficient, linearCoefficient, quadraticCoefficient, cubicCoefficient);
    }

    public Result End(double endOffset, float endValue) => ((delegate* unmanaged[Stdcall]<IntPtr, double, float, int>)this[8])(NativePointer, endOffset, endValue);
}
