// Stands in for the unserved Vortice.Direct2D1 package: ID2D1Properties called through its COM vtable (d2d1.dll).
using System.Numerics;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.DCommon;
using Vortice.Mathematics;
using VorticeStubs;

namespace Vortice.Direct2D1;

[Guid("483473d7-cd46-4f9d-9d3a-3112aa80159d")]
public unsafe class ID2D1Properties : ComObject
{
    public ID2D1Properties(IntPtr nativePtr) : base(nativePtr) { }

    private void SetRaw(uint index, void* data, uint size)
    {
        // D2D1_PROPERTY_TYPE_UNKNOWN (0): the effect checks the size against the property's own type.
        ((delegate* unmanaged[Stdcall]<IntPtr, uint, int, void*, uint, int>)this[9])(NativePointer, index, 0, data, size).Check();
    }

    public void SetValue(uint index, int value) => SetRaw(index, &value, 4);

    public void SetValue(uint index, float value) => SetRaw(index, &value, 4);

    public void SetValue(uint index, bool value)
    {
        int native = value ? 1 : 0;
        SetRaw(index, &native, 4);
    }

    public void SetValue(uint index, Vector2 value) => SetRaw(index, &value, (uint)sizeof(Vector2));

    public void SetValue(uint index, Vector4 value) => SetRaw(index, &value, (uint)sizeof(Vector4));

    public void SetValue(uint index, Matrix4x4 value) => SetRaw(index, &value, (uint)sizeof(Matrix4x4));
}
