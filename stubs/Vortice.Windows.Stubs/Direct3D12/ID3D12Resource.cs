// Stands in for the unserved Vortice.Direct3D12 package: ID3D12Resource called through its COM vtable (d3d12.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.Direct3D12;

[Guid("696442be-a72e-4059-bc79-5b5c98040fad")]
public unsafe class ID3D12Resource : ID3D12Pageable
{
    public ID3D12Resource(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator ID3D12Resource?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new ID3D12Resource(nativePtr);
}
