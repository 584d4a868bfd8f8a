// Stands in for the unserved Vortice.WIC package: IWICMetadataQueryWriter called through its COM vtable (windowscodecs.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.WIC;

[Guid("a721791a-0def-4d06-bd91-2118bf1db10b")]
public unsafe class IWICMetadataQueryWriter : IWICMetadataQueryReader
{
    public IWICMetadataQueryWriter(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator IWICMetadataQueryWriter?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new IWICMetadataQueryWriter(nativePtr);
}
