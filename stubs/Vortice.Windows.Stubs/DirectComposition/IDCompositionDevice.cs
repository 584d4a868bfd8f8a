// Stands in for the unserved Vortice.DirectComposition package: IDCompositionDevice called through its COM vtable (dcomp.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.DirectComposition;

[Guid("c37ea93a-e7aa-450d-b16f-9746cb0407f3")]
public unsafe class IDCompositionDevice : ComObject
{
    public IDCompositionDevice(IntPtr nativePtr) : base(nativePtr) { }

    /// <summary>
    /// Only some of the interface's creation methods are wrapped; translate transforms, surface
    /// factories and virtual surfaces, for example, have none here.
    /// </summary>
    public Result Commit() => ((delegate* unmanaged[Stdcall]<IntPtr, int>)this[3])(NativePointer);

    public Result CreateTargetForHwnd(IntPtr hwnd, bool topmost, out IDCompositionTarget? target) => Create(6, hwnd, topmost, out target);

    public Result CreateVisual(out IDCompositionVisual? visual) => Create(7, out visual);

    public Result CreateSurface(uint width, uint height, Vortice.DXGI.Format pixelFormat, Vortice.DXGI.AlphaMode alphaMode, out IDCompositionSurface? surface)
    {
        IntPtr pointer;
        Result result = ((delegate* unmanaged[Stdcall]<IntPtr, uint, uint, Vortice.DXGI.Format, Vortice.DXGI.AlphaMode, IntPtr*, int>)this[8])(NativePointer, width, height, pixelFormat, alphaMode, &pointer);
        surface = result.Success ? new IDCompositionSurface(pointer) : null;
        return result;
    }

    public Result CreateScaleTransform(out IDCompositionScaleTransform? scale) => Create(13, out scale);

    public Result CreateRotateTransform(out IDCompositionRotateTransform? rotation) => Create(14, out rotation);

    public Result CreateEffectGroup(out IDCompositionEffectGroup? effectGroup) => Create(23, out effectGroup);

    public Result CreateAnimation(out IDCompositionAnimation? animation) => Create(25, out animation);

    private Result Create<T>(int slot, out T? created) where T : ComObject
    {
        IntPtr pointer;
        Result result = ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, int>)this[slot])(NativePointer, &pointer);
        created = result.Success ? MarshallingHelpers.FromPointer<T>(pointer) : null;
        return result;
    }

    private Result Create<T>(int slot, IntPtr hwnd, bool topmost, out T? created) where T : ComObject
    {
        IntPtr pointer;
        Result result = ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int, IntPtr*, int>)this[slot])(NativePointer, hwnd, topmost ? 1 : 0, &pointer);
        created = result.Success ? MarshallingHelpers.FromPointer<T>(pointer) : null;
        return result;
    }
}
