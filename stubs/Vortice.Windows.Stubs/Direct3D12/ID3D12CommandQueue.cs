// Stands in for the unserved Vortice.Direct3D12 package: ID3D12CommandQueue called through its COM vtable (d3d12.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.Direct3D12;

[Guid("0ec870a6-5d7e-4c22-8cfc-5baae07616ed")]
public unsafe class ID3D12CommandQueue : ComObject
{
    public ID3D12CommandQueue(IntPtr nativePtr) : base(nativePtr) { }

    /// <summary>
    /// Submits exactly one list and takes any ComObject, where Vortice's ExecuteCommandList takes
    /// an ID3D12CommandList.
    /// </summary>
    public void ExecuteCommandList(ComObject commandList)
    {
        IntPtr list = commandList.NativePointer;
        ((delegate* unmanaged[Stdcall]<IntPtr, uint, IntPtr*, void>)this[10])(NativePointer, 1, &list);
    }

    public Result Signal(ID3D12Fence fence, ulong value) => ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, ulong, int>)this[14])(NativePointer, fence.Ptr(), value);

    public Result Wait(ID3D12Fence fence, ulong value) => ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, ulong, int>)this[15])(NativePointer, fence.Ptr(), value);
}
