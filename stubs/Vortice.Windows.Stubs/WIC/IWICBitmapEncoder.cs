// Stands in for the unserved Vortice.WIC package: IWICBitmapEncoder called through its COM vtable (windowscodecs.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using SharpGen.Runtime.Win32;
using VorticeStubs;

namespace Vortice.WIC;

[Guid("00000103-a8f2-4877-ba0a-fd2b6645fb94")]
public unsafe class IWICBitmapEncoder : ComObject
{
    public IWICBitmapEncoder(IntPtr nativePtr) : base(nativePtr) { }

    private ComStreamProxy? _streamProxy;

    internal void Initialize(Stream stream, BitmapEncoderCacheOption cacheOption)
    {
        _streamProxy = new ComStreamProxy(stream);
        IntPtr nativeStream = MarshallingHelpers.ToCallbackPtr<IStream>(_streamProxy);
        ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, BitmapEncoderCacheOption, int>)this[3])(NativePointer, nativeStream, cacheOption).Check();
    }

    public void SetPalette(IWICPalette palette) => ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int>)this[7])(NativePointer, palette.Ptr()).Check();

    public IWICBitmapFrameEncode CreateNewFrame(out IPropertyBag2 encoderOptions)
    {
        IntPtr frame, options;
        ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, IntPtr*, int>)this[10])(NativePointer, &frame, &options).Check();
        encoderOptions = new IPropertyBag2(options);
        return new IWICBitmapFrameEncode(frame);
    }

    public void Commit() => ((delegate* unmanaged[Stdcall]<IntPtr, int>)this[11])(NativePointer).Check();

    public IWICMetadataQueryWriter MetadataQueryWriter
    {
        get
        {
            IntPtr writer;
            ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, int>)this[12])(NativePointer, &writer).Check();
            return new IWICMetadataQueryWriter(writer);
        }
    }

    protected override void DisposeCore(IntPtr nativePointer, bool disposing)
    {
        base.DisposeCore(nativePointer, disposing);
        if (disposing)
        {
            _streamProxy?.Dispose();
            _streamProxy = null;
        }
    }
}
