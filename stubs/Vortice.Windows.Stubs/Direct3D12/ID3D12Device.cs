// Stands in for the unserved Vortice.Direct3D12 package: ID3D12Device called through its COM vtable (d3d12.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.Direct3D12;

[Guid("189819f1-1db6-4b57-be54-1821339b85f7")]
public unsafe class ID3D12Device : ID3D12Object
{
    public ID3D12Device(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator ID3D12Device?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new ID3D12Device(nativePtr);
}
