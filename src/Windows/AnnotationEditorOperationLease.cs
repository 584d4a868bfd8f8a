/*
 * Signals the given completion source on first disposal; repeated Dispose calls do nothing.
 */
namespace GaldaVio.Windows;

internal sealed class AnnotationEditorOperationLease(TaskCompletionSource finished) : IDisposable
{
    private bool _disposed;

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        finished.TrySetResult();
    }
}
