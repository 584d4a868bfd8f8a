// Stands in for the unserved Vortice.DirectComposition package: IDCompositionScaleTransform called through its COM vtable (dcomp.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.DirectComposition;

[Guid("71fde914-40ef-45ef-bd51-68b037c339f9")]
public unsafe class IDCompositionScaleTransform : IDCompositionTransform
{
    public IDCompositionScaleTransform(IntPtr nativePtr) : base(nativePtr) { }

    public Result SetScaleX(IDCompositionAnimation animation) => Animate(3, animation);

    public Result SetScaleX(float scaleX) => Value(4, scaleX);

    public Result SetScaleY(IDCompositionAnimation animation) => Animate(5, animation);

    public Result SetScaleY(float scaleY) => Value(6, scaleY);

    /// <summary>
    /// The centre setters take fixed values only; the interface's overloads that take an animation
    /// for the centre have no wrapper here.
    /// </summary>
    public Result SetCenterX(float centerX) => Value(8, centerX);

    public Result SetCenterY(float centerY) => Value(10, centerY);

    private Result Animate(int slot, IDCompositionAnimation animation) => ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int>)this[slot])(NativePointer, animation.Ptr());

    private Result Value(int slot, float value) => ((delegate* unmanaged[Stdcall]<IntPtr, float, int>)this[slot])(NativePointer, value);
}
