// Stands in for the unserved Vortice.DirectWrite package: IDWriteFontCollection called through its COM vtable (dwrite.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.DirectWrite;

[Guid("a84cee02-3eea-4eee-a827-87c1a02a0fcc")]
public unsafe class IDWriteFontCollection : ComObject
{
    public IDWriteFontCollection(IntPtr nativePtr) : base(nativePtr) { }

    public IDWriteFontFamily GetFontFamily(uint index)
    {
        IntPtr family;
        ((delegate* unmanaged[Stdcall]<IntPtr, uint, IntPtr*, int>)this[4])(NativePointer, index, &family).Check();
        return new IDWriteFontFamily(family);
    }

    public bool FindFamilyName(string familyName, out uint index)
    {
        uint found;
        int exists;
        fixed (char* name = familyName)
        {
            ((delegate* unmanaged[Stdcall]<IntPtr, char*, uint*, int*, int>)this[5])(NativePointer, name, &found, &exists).Check();
        }
        index = found;
        return exists != 0;
    }
}
