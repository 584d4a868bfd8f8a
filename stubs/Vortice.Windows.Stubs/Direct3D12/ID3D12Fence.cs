// Stands in for the unserved Vortice.Direct3D12 package: ID3D12Fence called through its COM vtable (d3d12.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.Direct3D12;

[Guid("0a753dcf-c4d8-4b91-adf6-be5a60d95a76")]
public unsafe class ID3D12Fence : ComObject
{
    public ID3D12Fence(IntPtr nativePtr) : base(nativePtr) { }

    public ulong CompletedValue => ((delegate* unmanaged[Stdcall]<IntPtr, ulong>)this[8])(NativePointer);

    public void SetEventOnCompletion(ulong value, IntPtr eventHandle)
    {
        ((delegate* unmanaged[Stdcall]<IntPtr, ulong, IntPtr, int>)this[9])(NativePointer, value, eventHandle).Check();
    }
}
