// Stands in for the unserved Vortice.Direct2D1 package: ID2D1Effect called through its COM vtable (d2d1.dll).
using System.Numerics;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.DCommon;
using Vortice.Mathematics;
using VorticeStubs;

namespace Vortice.Direct2D1;

[Guid("28211a43-7d89-476f-8181-2d6159b220ad")]
public unsafe class ID2D1Effect : ID2D1Properties
{
    public ID2D1Effect(IntPtr nativePtr) : base(nativePtr) { }

    /// <summary>Takes over the reference another wrapper holds (callers wrap CreateEffect's result).</summary>
    public ID2D1Effect(ID2D1Effect effect) : base(effect.NativePointer)
    {
        effect.NativePointer = IntPtr.Zero;
    }

    public void SetInput(int index, ID2D1Image? input, bool invalidate = true)
    {
        ((delegate* unmanaged[Stdcall]<IntPtr, uint, IntPtr, int, void>)this[14])(NativePointer, (uint)index, input.Ptr(), invalidate ? 1 : 0);
    }

    /// <summary>Sets the output of another effect as input, as the d2d1_1.h helper of that name does.</summary>
    public void SetInputEffect(int index, ID2D1Effect? inputEffect, bool invalidate = true)
    {
        if (inputEffect == null)
        {
            SetInput(index, null, invalidate);
            return;
        }
        using ID2D1Image output = inputEffect.Output;
        SetInput(index, output, invalidate);
    }

    public int InputCount
    {
        set => ((delegate* unmanaged[Stdcall]<IntPtr, uint, int>)this[15])(NativePointer, (uint)value).Check();
    }

    public ID2D1Image Output
    {
        get
        {
            IntPtr image;
            ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, void>)this[18])(NativePointer, &image);
            return new ID2D1Image(image);
        }
    }
}
