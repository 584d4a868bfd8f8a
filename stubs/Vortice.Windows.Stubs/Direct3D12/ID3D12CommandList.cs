// Stands in for the unserved Vortice.Direct3D12 package: ID3D12CommandList called through its COM vtable (d3d12.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.Direct3D12;

[Guid("7116d91c-e7e4-47ce-b8c6-ec8168f437e5")]
public unsafe class ID3D12CommandList : ID3D12DeviceChild
{
    public ID3D12CommandList(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator ID3D12CommandList?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new ID3D12CommandList(nativePtr);
}
