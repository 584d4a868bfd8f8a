// Stands in for the unserved Vortice.MediaFoundation package: IMFMediaType called through its COM vtable (mfplat.dll); its attribute calls are those of IMFAttributes.
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

[Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555")]
public unsafe class IMFMediaType : IMFAttributes
{
    public IMFMediaType(IntPtr nativePtr) : base(nativePtr) { }
}
