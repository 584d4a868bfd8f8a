// Stands in for the unserved Vortice.Direct3D12 package: ID3D12CommandQueue called through its COM vtable (d3d12.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.Direct3D12;

[Guid("0ec870a6-5d7e-4c22-8cfc-5baae07616ed")]
public unsafe class ID3D12CommandQueue : ID3D12Pageable
{
    public ID3D12CommandQueue(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator ID3D12CommandQueue?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new ID3D12CommandQueue(nativePtr);
}
