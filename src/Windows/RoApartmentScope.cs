using System.Runtime.InteropServices;

namespace GaldaVio.Windows;

/// <summary>Initializes the calling thread as a multi-threaded Windows Runtime
/// apartment. RoUninitialize is paired with every successful RoInitialize, S_FALSE
/// included; RPC_E_CHANGED_MODE (a thread already in another apartment) is tolerated
/// and never balanced by us, so unrelated callers keep their own lifetime.</summary>
internal readonly struct RoApartmentScope : IDisposable
{
    private const uint RoInitMultiThreaded = 0x1;
    private const int SOk = 0;
    private const int SFalse = 1;
    private const int RpcEChangedMode = unchecked((int)0x80010106);
    private readonly bool _ownsApartment;

    public RoApartmentScope()
    {
        int result = NativeMethods.RoInitialize(RoInitMultiThreaded);
        // RPC_E_CHANGED_MODE means the thread already belongs to another apartment; that is
        // tolerated instead of thrown.
        if (result is < 0 and not RpcEChangedMode)
            Marshal.ThrowExceptionForHR(result);
        // S_FALSE still increments the initialization count, so it is balanced like S_OK.
        _ownsApartment = result is SOk or SFalse;
    }

    public void Dispose()
    {
        if (_ownsApartment)
            NativeMethods.RoUninitialize();
    }
}
