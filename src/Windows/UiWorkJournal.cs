/*
 * Awaits fire-and-forget UI tasks off the UI context and hands failures to Report. Report writes
 * them to a new DiagnosticsJournal on a thread-pool thread and ignores errors from that write.
 */
namespace GaldaVio.Windows;

using System.Threading.Tasks;
using GaldaVio.Core;
using GaldaVio.Diagnostics;

/// <summary>
/// Shared closure for fire-and-forget UI tasks. Failures are recorded in the diagnostics journal
/// on a thread-pool thread; cancellations are ignored.
/// </summary>
internal static class UiWorkJournal
{
    public static async Task ObserveAsync(Task work, string operation)
    {
        try { await work.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        catch (Exception failure) { Report(operation, failure); }
    }

    public static async Task DisposeAfterAsync(IDisposable resource, Task work, string operation)
    {
        // Unlike ObserveAsync, cancellations are reported here as well, and the resource is
        // disposed on the pool whether or not the work failed.
        try { await work.ConfigureAwait(false); }
        catch (Exception failure) { Report(operation, failure); }
        try { await Task.Run(resource.Dispose).ConfigureAwait(false); }
        catch (Exception failure) { Report(operation, failure); }
    }

    public static void Report(string operation, Exception exception)
    {
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try { using var journal = new DiagnosticsJournal(new AppPaths()); journal.RecordStartupFailure("ui-work/" + operation, exception); }
            catch (Exception) { }
        });
    }
}
