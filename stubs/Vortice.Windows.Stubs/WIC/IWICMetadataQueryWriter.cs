// Stands in for the unserved Vortice.WIC package: IWICMetadataQueryWriter called through its COM vtable (windowscodecs.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using SharpGen.Runtime.Win32;
using VorticeStubs;

namespace Vortice.WIC;

[Guid("a721791a-0def-4d06-bd91-2118bf1db10b")]
public unsafe class IWICMetadataQueryWriter : IWICMetadataQueryReader
{
    public IWICMetadataQueryWriter(IntPtr nativePtr) : base(nativePtr) { }

    /// <summary>Sets a metadata item; SharpGen's Variant has the PROPVARIANT layout.</summary>
    public void SetMetadataByName(string name, Variant value)
    {
        fixed (char* text = name)
        {
            ((delegate* unmanaged[Stdcall]<IntPtr, char*, Variant*, int>)this[7])(NativePointer, text, &value).Check();
        }
    }
}
