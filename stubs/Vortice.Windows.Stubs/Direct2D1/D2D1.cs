// Stands in for the unserved Vortice.Direct2D1 package: D2D1CreateFactory from d2d1.dll.
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.Direct2D1;

public static class D2D1
{
    [DllImport("d2d1.dll", ExactSpelling = true)]
    private static extern int D2D1CreateFactory(FactoryType factoryType, in Guid riid, IntPtr factoryOptions, out IntPtr factory);

    public static T D2D1CreateFactory<T>(FactoryType factoryType = FactoryType.SingleThreaded) where T : ID2D1Factory
    {
        // Passes no factory options, so unlike Vortice, whose overload also takes a debug level,
        // no debug level can be set.
        D2D1CreateFactory(factoryType, typeof(T).GUID, IntPtr.Zero, out IntPtr factory).Check();
        return MarshallingHelpers.FromPointer<T>(factory)!;
    }
}
