// Stands in for the unserved Vortice.Direct3D12 package: ID3D12Object called through its COM vtable (d3d12.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.Direct3D12;

[Guid("c4fec28f-7966-4e95-9f94-f431cb56c3b8")]
public unsafe class ID3D12Object : ComObject
{
    public ID3D12Object(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator ID3D12Object?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new ID3D12Object(nativePtr);
}
