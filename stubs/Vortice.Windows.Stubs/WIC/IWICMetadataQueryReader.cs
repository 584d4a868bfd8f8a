// Stands in for the unserved Vortice.WIC package: IWICMetadataQueryReader called through its COM vtable (windowscodecs.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.WIC;

[Guid("30989668-e1c9-4597-b395-458eedb808df")]
public unsafe class IWICMetadataQueryReader : ComObject
{
    public IWICMetadataQueryReader(IntPtr nativePtr) : base(nativePtr) { }
}
