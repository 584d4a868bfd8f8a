// Stands in for the unserved Vortice.DirectComposition package: IDCompositionVisual called through its COM vtable (dcomp.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.DirectComposition;

[Guid("4d93059d-097b-4651-9a60-f0f25116e2f3")]
public unsafe class IDCompositionVisual : ComObject
{
    public IDCompositionVisual(IntPtr nativePtr) : base(nativePtr) { }

    public Result SetOffsetX(IDCompositionAnimation animation) => Animate(3, animation);

    public Result SetOffsetX(float offsetX) => Value(4, offsetX);

    public Result SetOffsetY(IDCompositionAnimation animation) => Animate(5, animation);

    public Result SetOffsetY(float offsetY) => Value(6, offsetY);

    /// <summary>
    /// Accepts only a transform object; the interface's overload that takes a 3x2 matrix is not
    /// offered.
    /// </summary>
    public Result SetTransform(IDCompositionTransform? transform) => ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int>)this[7])(NativePointer, transform.Ptr());

    public Result SetEffect(IDCompositionEffect? effect) => ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int>)this[10])(NativePointer, effect.Ptr());

    public Result SetBitmapInterpolationMode(BitmapInterpolationMode interpolationMode)
    {
        return ((delegate* unmanaged[Stdcall]<IntPtr, BitmapInterpolationMode, int>)this[11])(NativePointer, interpolationMode);
    }

    /// <summary>
    /// Clips only to a fixed rectangle; the interface's overload that takes a clip object has no
    /// counterpart here.
    /// </summary>
    public Result SetClip(RawRectF rect) => ((delegate* unmanaged[Stdcall]<IntPtr, RawRectF*, int>)this[14])(NativePointer, &rect);

    /// <summary>Sets the content: a composition surface, a swap chain or null.</summary>
    public Result SetContent(ComObject? content) => ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int>)this[15])(NativePointer, content.Ptr());

    public Result AddVisual(IDCompositionVisual visual, bool insertAbove, IDCompositionVisual? referenceVisual)
    {
        return ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int, IntPtr, int>)this[16])(NativePointer, visual.Ptr(), insertAbove ? 1 : 0, referenceVisual.Ptr());
    }

    public Result RemoveVisual(IDCompositionVisual? visual) => ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int>)this[17])(NativePointer, visual.Ptr());

    public Result RemoveAllVisuals() => ((delegate* unmanaged[Stdcall]<IntPtr, int>)this[18])(NativePointer);

    private Result Animate(int slot, IDCompositionAnimation animation) => ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int>)this[slot])(NativePointer, animation.Ptr());

    private Result Value(int slot, float value) => ((delegate* unmanaged[Stdcall]<IntPtr, float, int>)this[slot])(NativePointer, value);
}
