/*
 * Startup failure for recording cameras that carries a detail code string and a native HRESULT,
 * which defaults to zero, alongside the message.
 */
namespace GaldaVio.Windows;

internal sealed class RecordingCameraStartupException : Exception
{
    public RecordingCameraStartupException(
        string message,
        string detailCode,
        int hResult = 0,
        Exception? innerException = null)
        : base(message, innerException)
    {
        DetailCode = detailCode;
        NativeHResult = hResult;
    }

    public string DetailCode { get; }
    public int NativeHResult { get; }
}
