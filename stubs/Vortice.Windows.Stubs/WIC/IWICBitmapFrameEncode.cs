// Stands in for the unserved Vortice.WIC package: IWICBitmapFrameEncode called through its COM vtable (windowscodecs.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using SharpGen.Runtime.Win32;
using VorticeStubs;

namespace Vortice.WIC;

[Guid("00000105-a8f2-4877-ba0a-fd2b6645fb94")]
public unsafe class IWICBitmapFrameEncode : ComObject
{
    public IWICBitmapFrameEncode(IntPtr nativePtr) : base(nativePtr) { }

    public Result Initialize(IPropertyBag2? encoderOptions)
    {
        return ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int>)this[3])(NativePointer, encoderOptions.Ptr());
    }

    public Result SetSize(uint width, uint height) => ((delegate* unmanaged[Stdcall]<IntPtr, uint, uint, int>)this[4])(NativePointer, width, height);

    /// <summary>Asks for a pixel format; WIC writes back the closest one it supports.</summary>
    public void SetPixelFormat(ref Guid pixelFormat)
    {
        fixed (Guid* format = &pixelFormat)
        {
            ((delegate* unmanaged[Stdcall]<IntPtr, Guid*, int>)this[6])(NativePointer, format).Check();
        }
    }

    public void SetColorContexts(IWICColorContext[] colorContexts)
    {
        IntPtr* pointers = stackalloc IntPtr[colorContexts.Length];
        for (int i = 0; i < colorContexts.Length; i++) pointers[i] = colorContexts[i].Ptr();
        ((delegate* unmanaged[Stdcall]<IntPtr, uint, IntPtr*, int>)this[7])(NativePointer, (uint)colorContexts.Length, pointers).Check();
    }

    public void SetPalette(IWICPalette palette) => ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int>)this[8])(NativePointer, palette.Ptr()).Check();

    public Result WritePixels(uint lineCount, uint stride, ReadOnlySpan<byte> pixels)
    {
        fixed (byte* data = pixels)
        {
            return ((delegate* unmanaged[Stdcall]<IntPtr, uint, uint, uint, byte*, int>)this[10])(NativePointer, lineCount, stride, (uint)pixels.Length, data);
        }
    }

    public void Commit() => ((delegate* unmanaged[Stdcall]<IntPtr, int>)this[12])(NativePointer).Check();

    public IWICMetadataQueryWriter MetadataQueryWriter
    {
        get
        {
            IntPtr writer;
            ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, int>)this[13])(NativePointer, &writer).Check();
            return new IWICMetadataQueryWriter(writer);
        }
    }
}
