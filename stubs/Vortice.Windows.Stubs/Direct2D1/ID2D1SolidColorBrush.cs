// Stands in for the unserved Vortice.Direct2D1 package: ID2D1SolidColorBrush called through its COM vtable (d2d1.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.Direct2D1;

[Guid("2cd906a9-12e2-11dc-9fed-001143a055f9")]
public unsafe class ID2D1SolidColorBrush : ID2D1Brush
{
    public ID2D1SolidColorBrush(IntPtr nativePtr) : base(nativePtr) { }
}
