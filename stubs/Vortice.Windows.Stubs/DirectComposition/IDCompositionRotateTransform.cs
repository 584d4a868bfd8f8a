// Stands in for the unserved Vortice.DirectComposition package: IDCompositionRotateTransform called through its COM vtable (dcomp.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.DirectComposition;

[Guid("641ed83c-ae96-46c5-90dc-32774cc5c6d5")]
public unsafe class IDCompositionRotateTransform : IDCompositionTransform
{
    public IDCompositionRotateTransform(IntPtr nativePtr) : base(nativePtr) { }

    public Result SetAngle(IDCompositionAnimation animation) => Animate(3, animation);

    public Result SetAngle(float angle) => Value(4, angle);

    /// <summary>
    /// The centre setters take fixed values only; the interface's overloads that take an animation
    /// for the centre are not offered.
    /// </summary>
    public Result SetCenterX(float centerX) => Value(6, centerX);

    public Result SetCenterY(float centerY) => Value(8, centerY);

    private Result Animate(int slot, IDCompositionAnimation animation) => ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int>)this[slot])(NativePointer, animation.Ptr());

    private Result Value(int slot, float value) => ((delegate* unmanaged[Stdcall]<IntPtr, float, int>)this[slot])(NativePointer, value);
}
