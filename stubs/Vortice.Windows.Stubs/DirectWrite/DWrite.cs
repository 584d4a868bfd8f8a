// Stands in for the unserved Vortice.DirectWrite package: DWriteCreateFactory from dwrite.dll.
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.DirectWrite;

public static class DWrite
{
    [DllImport("dwrite.dll", ExactSpelling = true)]
    private static extern int DWriteCreateFactory(FactoryType factoryType, in Guid iid, out IntPtr factory);

    public static T DWriteCreateFactory<T>(FactoryType factoryType = FactoryType.Shared) where T : IDWriteFactory
    {
        DWriteCreateFactory(factoryType, typeof(T).GUID, out IntPtr factory).Check();
        return MarshallingHelpers.FromPointer<T>(factory)!;
    }
}
