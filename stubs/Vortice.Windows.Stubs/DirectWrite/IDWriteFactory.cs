// Stands in for the unserved Vortice.DirectWrite package: IDWriteFactory called through its COM vtable (dwrite.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.DirectWrite;

[Guid("b859ee5a-d838-4b5b-a2e8-1adc7d93db48")]
public unsafe class IDWriteFactory : ComObject
{
    public IDWriteFactory(IntPtr nativePtr) : base(nativePtr) { }

    public IDWriteFontCollection GetSystemFontCollection(bool checkForUpdates)
    {
        IntPtr collection;
        ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, int, int>)this[3])(NativePointer, &collection, checkForUpdates ? 1 : 0).Check();
        return new IDWriteFontCollection(collection);
    }

    public IDWriteTextFormat CreateTextFormat(string fontFamilyName, IDWriteFontCollection? fontCollection, FontWeight fontWeight,
        FontStyle fontStyle, FontStretch fontStretch, float fontSize, string localeName = "")
    {
        IntPtr format;
        fixed (char* family = fontFamilyName)
        fixed (char* locale = localeName)
        {
            ((delegate* unmanaged[Stdcall]<IntPtr, char*, IntPtr, FontWeight, FontStyle, FontStretch, float, char*, IntPtr*, int>)this[15])(
                NativePointer, family, fontCollection.Ptr(), fontWeight, fontStyle, fontStretch, fontSize, locale, &format).Check();
        }
        return new IDWriteTextFormat(format);
    }

    public IDWriteTextLayout CreateTextLayout(string text, IDWriteTextFormat textFormat, float maxWidth, float maxHeight)
    {
        IntPtr layout;
        fixed (char* value = text)
        {
            ((delegate* unmanaged[Stdcall]<IntPtr, char*, uint, IntPtr, float, float, IntPtr*, int>)this[18])(
                NativePointer, value, (uint)text.Length, textFormat.Ptr(), maxWidth, maxHeight, &layout).Check();
        }
        return new IDWriteTextLayout(layout);
    }
}
