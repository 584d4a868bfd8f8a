namespace GaldaVio.Diagnostics;

internal sealed partial class DiagnosticsJournal
{
    /// <summary>
    /// Longest wait for the writer to drain the queue at shutdown.
    /// </summary>
    private static readonly TimeSpan DrainTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Stops taking entries, completes the queue and waits (up to five seconds) for the writer to
    /// append what is already queued. Calling it again does nothing.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _ = _entries.Writer.TryComplete();
        }

        try
        {
            _ = _writerTask.Wait(DrainTimeout);
        }
        catch (AggregateException)
        {
            // A faulted writer already lost its entries; shutdown goes on.
        }
    }
}
