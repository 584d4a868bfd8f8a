// Stands in for the unserved Vortice.Direct3D12 package: ID3D12GraphicsCommandList called through its COM vtable (d3d12.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.Direct3D12;

[Guid("5b160d0f-ac1b-4185-8ba8-b3ae42a5a455")]
public unsafe class ID3D12GraphicsCommandList : ID3D12CommandList
{
    public ID3D12GraphicsCommandList(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator ID3D12GraphicsCommandList?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new ID3D12GraphicsCommandList(nativePtr);
}
