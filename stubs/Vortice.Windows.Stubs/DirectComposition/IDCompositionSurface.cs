// Stands in for the unserved Vortice.DirectComposition package: IDCompositionSurface called through its COM vtable (dcomp.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.DirectComposition;

[Guid("bb8a4953-2c99-4f5a-96f5-4819027fa3ac")]
public unsafe class IDCompositionSurface : ComObject
{
    public IDCompositionSurface(IntPtr nativePtr) : base(nativePtr) { }

    /// <summary>Starts drawing into <paramref name="updateRect"/> (null: the whole surface); returns the drawing object as <typeparamref name="T"/>.</summary>
    public T BeginDraw<T>(RawRect? updateRect, out Vortice.Mathematics.Int2 updateOffset) where T : ComObject
    {
        RawRect rect = updateRect ?? default;
        Guid iid = typeof(T).GUID;
        IntPtr drawing;
        Vortice.Mathematics.Int2 offset;
        ((delegate* unmanaged[Stdcall]<IntPtr, RawRect*, Guid*, IntPtr*, Vortice.Mathematics.Int2*, int>)this[3])(
            NativePointer, updateRect.HasValue ? &rect : null, &iid, &drawing, &offset).Check();
        updateOffset = offset;
        return MarshallingHelpers.FromPointer<T>(drawing)!;
    }

    public Result EndDraw() => ((delegate* unmanaged[Stdcall]<IntPtr, int>)this[4])(NativePointer);
}
